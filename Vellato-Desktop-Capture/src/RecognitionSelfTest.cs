/*
 * Drives RecognitionWindow with fake OCR delegates (one pending, one failing, one returning text
 * at once) and checks its behaviour through controls found by accessible name. The checks cover:
 * OCR not overlapping, cancellation on dispose, release of the worker image, text kept after
 * failure, export by selection, absence of translation controls, and a saved off-screen UI render.
 * It then opens and closes a CaptureChoiceButton menu twenty times to check reuse, commit counting
 * and disposal. Await pumps WinForms messages while polling so the windows' continuations can run
 * on this thread.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class RecognitionSelfTest
{
    internal static void Run(string folder, Action<bool, string> check)
    {
        // The reply task stays pending until set, so the first recognition is still running while
        // the next checks run.
        var reply=new TaskCompletionSource<string>(); CancellationToken ocrToken = CancellationToken.None;
        Bitmap workerImage=null; int ocrCalls=0;
        using(var window=new RecognitionWindow(new Bitmap(80,60),"查看",
            (picture,languages,token)=>{workerImage=picture;ocrToken=token;ocrCalls++;return reply.Task;},false,true)){
            var textBox=(TextBox)Find(window,"识别原文");
            var language=(CaptureChoiceButton)Find(window,"识别语言");
            textBox.Text="Previous editable text";
            // The first call is kept pending. Awaiting a second call while it runs must not start
            // another OCR, so ocrCalls stays 1.
            var running=window.Recognize();
            Await(window.Recognize());
            check(ocrCalls==1 && textBox.ReadOnly && !language.Enabled,"OCR cannot overlap or change language while running");
            // The window is disposed while OCR is still pending, which lets the test check
            // cancellation and image handling mid-run.
            window.Dispose();
            check(ocrToken.IsCancellationRequested && workerImage.Width==80,"Closing OCR cancels work but retains the worker image until completion");
            // Completing the reply after disposal lets the pending recognition finish.
            reply.SetResult("late"); Await(running);
            // A disposed GDI+ Bitmap throws ArgumentException when a property is read, so the
            // exception shows the copy was released.
            bool released=false; try{ GC.KeepAlive(workerImage.Width);}catch(ArgumentException){ released=true;}
            check(released,"Completed OCR releases its independent copied image");
        }
        using(var window=new RecognitionWindow(new Bitmap(80,60),"查看",
            (image,languages,token)=>{var failed=new TaskCompletionSource<string>();
                failed.SetException(new IOException("synthetic OCR failure"));return failed.Task;},false,true)){
            var textBox=(TextBox)Find(window,"识别原文");textBox.Text="Keep this source";
            Await(window.Recognize());
            check(textBox.Text=="Keep this source" && !textBox.ReadOnly && Find(window,"识别文字").Enabled,
                "OCR failure preserves source and restores editing");
        }
        using(var window=new RecognitionWindow(new Bitmap(460,180),"识字",
            (image,languages,token)=>Task.FromResult("订单 A1850"),false,true))
        {
            // Placing the window at -32000,-32000 keeps it off screen while it still shows and
            // lays out.
            window.StartPosition=FormStartPosition.Manual; window.Location=new Point(-32000,-32000);
            window.ShowInTaskbar=false; window.Show(); Application.DoEvents();
            check(window.HasSourceText && window.ExportValue()=="订单 A1850","First OCR action displays local text without browser or account");
            // Selecting the first two characters shows that the export follows the current
            // selection rather than the full text.
            var editor=(TextBox)Find(window,"识别原文"); editor.Select(0,2);
            check(window.ExportValue()=="订单","OCR export respects current selection");
            check(Find(window,"翻译结果")==null && Find(window,"翻译服务")==null &&
                Find(window,"翻译操作")==null && Find(window,"连接翻译账号")==null,"Screenshot translation controls are absent");
            using(var rendered=new Bitmap(window.Width,window.Height)){
                window.DrawToBitmap(rendered,new Rectangle(Point.Empty,rendered.Size));
                rendered.Save(Path.Combine(folder,"recognition-window-ui.png"));
            }
            window.Close();
        }
        using (var owner = new Form{
            StartPosition=FormStartPosition.Manual,
            Location=new Point(-32000,-32000), ShowInTaskbar=false }) {
            using (var button = new CaptureChoiceButton()) {
                // The button gets three items and starts at index 0.
                button.Items.AddRange(new object[] { "简体中文 + 英语", "英语", "日语 + 英语" });
                button.SelectedIndex=0; owner.Controls.Add(button); owner.Show(); Application.DoEvents();

                int committed=0;
                button.SelectionChangeCommitted += delegate { committed++; };
                var menu=button.ChoiceMenu;
                // Clicks cycle through indexes 1, 2, 0, 1, and so on. Each click therefore picks
                // an item other than the current one, so all 20 clicks should count as commits.
                for(int i=0;i<20;i++) {
                    menu.Show(button,new Point(0,button.Height)); Application.DoEvents();
                    menu.Close(); Application.DoEvents();
                    check(!menu.IsDisposed,"Closing a choice menu does not dispose it while WinForms is still using it");
                    ((ToolStripMenuItem)menu.Items[(i+1)%3]).PerformClick();
                    Application.DoEvents();
                    check(button.SelectedIndex==(i+1)%3 && ReferenceEquals(menu,button.ChoiceMenu),
                        "Reopening and choosing reuses a live owned menu");
                }
                check(committed==20,"Repeated menu selections commit exactly once");
                // The button is disposed before its using block ends, so the menu's disposal can
                // be checked here.
                button.Dispose();
                check(menu.IsDisposed,"Button disposal releases its owned menu");
                owner.Close();
            }
        }
    }
    /// <summary>
    /// Searches depth-first through child controls and returns the first one whose AccessibleName
    /// matches, or null if none does.
    /// </summary>
    private static Control Find(Control root,string name)
    {
        foreach(Control child in root.Controls){
            if(child.AccessibleName==name)return child;
            var result=Find(child,name); if(result!=null)return result;
        }
        return null;
    }
    /// <summary>
    /// Polls instead of blocking, so UI-thread continuations can run. It times out after 5 seconds,
    /// and GetResult rethrows any exception from the task.
    /// </summary>
    private static void Await(Task task)
    {
        var timeout=Stopwatch.StartNew();
        while(!task.IsCompleted){
            if(timeout.ElapsedMilliseconds>5000)
                throw new TimeoutException("Recognition test timed out");
            Application.DoEvents(); Thread.Sleep(1);
        }
        task.GetAwaiter().GetResult();
    }
}
