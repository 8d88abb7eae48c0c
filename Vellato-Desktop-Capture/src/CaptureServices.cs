/*
 * Routes a captured screen region to one of several follow-up actions and hosts a window that
 * reads text from a bitmap on the local machine. CaptureServices.Open picks a path from an action
 * string: scroll capture, recording, a result window or a web image search. Each path either hands
 * the bitmap on or disposes it. Grab copies screen pixels into a new bitmap, Recognize runs
 * Tesseract OCR on a PNG copy, and ImageSearchPage writes a self-submitting HTML form.
 * RecognitionWindow shows the bitmap beside editable text, runs recognition when shown and on
 * demand through a replaceable delegate, and cancels pending work on close.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Tesseract;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

static class CaptureServices {
    /// <summary>
    /// Takes ownership of image: the recording and image-search paths dispose it here, the window
    /// paths pass it on, and any exception, including an unknown action, disposes it and shows the
    /// message instead of propagating.
    /// </summary>
    internal static void Open(string action, Bitmap image, Rectangle region) {
        try {
            if (action == "长截图") { new ScrollCaptureWindow(image, region).Show(); return; }
            // Recording needs only the region, so the still bitmap is released before the window
            // opens.
            if (action == "录屏") { image.Dispose(); new RecordingWindow(region).Show(); return; }
            if (action == "识字" || action == "查看截图") {
              // Viewing passes null as the mode so the result window opens without one; the
              // recognize action passes its own name.
              new ImageResultWindow(image,action=="查看截图"?null:action,null).Show();return; }
            if (action == "识图") {
                try {
                    // The page opens with the shell's default handler for .html files; the finally
                    // disposes the bitmap whether or not the launch succeeds.
                    Process.Start(new ProcessStartInfo(ImageSearchPage(image,Path.Combine(Path.GetTempPath(),
                     "VellatoImageSearch"))){UseShellExecute=true});
                } finally { image.Dispose(); }
                return;
            }
            throw new ArgumentException("未知截图操作。");
        } catch (Exception exception) {
            image.Dispose();MessageBox.Show("操作未完成："+exception.Message,"青尖截图");
        }
    }
    internal static Bitmap Grab(Rectangle region) {
        // Refuses to touch the screen in test mode, so tests must supply their own bitmaps.
        if(PasteApp.testing)throw new InvalidOperationException("Synthetic tests cannot capture the desktop");
        // CopyFromScreen reads from region.Location in screen coordinates into the bitmap origin.
        // The counter rises only after a successful copy. On failure the bitmap is disposed and
        // the exception rethrown, so callers never get a half-built image.
        var image=new Bitmap(region.Width,region.Height,PixelFormat.Format32bppArgb);
        try{using(var graphics=Graphics.FromImage(image))
         graphics.CopyFromScreen(region.Location,Point.Empty,region.Size);
         PasteApp.screenCaptureCount++;return image;}
        catch{image.Dispose();throw;}
    }
    /// <summary>
    /// Round-trips the bitmap through PNG bytes so Pix can load it from memory. A new engine is
    /// built per call from the tessdata folder beside the executable, with languages in plus-joined
    /// form such as "chi_sim+eng"; trimming means an image with no text yields an empty string.
    /// </summary>
    internal static string Recognize(Bitmap image, string languages) {
        using (var stream = new MemoryStream()) {
            image.Save(stream, ImageFormat.Png);
            using (var engine = new TesseractEngine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tessdata"), languages, EngineMode.LstmOnly))
            using (var pix = Pix.LoadFromMemory(stream.ToArray()))
            using (var page = engine.Process(pix, PageSegMode.Auto)) return page.GetText().Trim();
        }
    }
    internal static void Edit(Bitmap image) { new ImageResultWindow(image, null, null).Show(); }
    /// <summary>
    /// Creates directory if needed and writes a uniquely named file; the "N" format gives 32 hex
    /// digits with no dashes. Base64 uses only letters, digits, +, / and =, so it sits unescaped
    /// inside the quoted value attribute. On load the page POSTs the JPEG as multipart form data,
    /// and the referrer meta asks the browser to send no Referer header.
    /// </summary>
    internal static string ImageSearchPage(Bitmap image,string directory){
        Directory.CreateDirectory(directory);
        var path=Path.Combine(directory,"search-"+Guid.NewGuid().ToString("N")+".html");
        using(var stream=new MemoryStream()){
            image.Save(stream,ImageFormat.Jpeg);
            var data=Convert.ToBase64String(stream.ToArray());
            var page="<!doctype html><html lang=\"zh-CN\"><meta charset=\"utf-8\">"+
             "<meta name=\"referrer\" content=\"no-referrer\"><title>青尖 · Bing 识图</title><body>"+
             "<p>正在把你选择的截图提交到 Bing 识图。</p>"+
             "<form id=\"search\" method=\"post\" enctype=\"multipart/form-data\" "+
             "action=\"https://www.bing.com/images/search?view=detailv2&amp;iss=sbiupload&amp;FORM=SBIHMP\">"+
             "<input type=\"hidden\" name=\"imageBin\" value=\""+data+"\"><button>继续识图</button></form>"+
             "<script>document.getElementById('search').submit();</script></body></html>";
            // UTF-8 without a byte order mark, matching the page's meta charset.
            File.WriteAllText(path,page,new System.Text.UTF8Encoding(false));
        }
        return path;
    }
}
class RecognitionWindow:Form {
    /// <summary>
    /// Must stay in the same order as the picker's display names, because Recognize indexes this
    /// array by SelectedIndex; index 0, the default, is simplified Chinese plus English.
    /// </summary>
    static readonly string[] LanguageCodes={"chi_sim+eng","eng","chi_tra+eng","jpn+eng","kor+eng",
      "deu+eng","fra+eng","spa+eng","por+eng","rus+eng","ara+eng"};
    readonly Bitmap image;readonly TextBox source;readonly Label status;readonly CaptureChoiceButton language;
    readonly Button ocr;readonly CancellationTokenSource cancel=new CancellationTokenSource();readonly bool ownsImage;
    /// <summary>
    /// closed makes teardown one-way; recognizing blocks overlapping runs and drives which controls
    /// are enabled.
    /// </summary>
    readonly Func<Bitmap,string,CancellationToken,Task<string>> recognizeText;bool closed,recognizing;
    internal RecognitionWindow(Bitmap value,string mode):this(value,mode,null,false,true){}
    /// <summary>
    /// A null recognition falls back to CaptureServices.Recognize on the thread pool, where the
    /// token only stops a task that has not yet started. compact builds a borderless, dark,
    /// non-top-level panel with no preview. ownImage decides whether Dispose releases the bitmap.
    /// </summary>
    internal RecognitionWindow(Bitmap value,string mode,Func<Bitmap,string,CancellationToken,Task<string>>
     recognition,bool compact=false,bool ownImage=true) {
        image=value;ownsImage=ownImage;
        recognizeText=recognition??delegate(Bitmap bitmap,string languages,CancellationToken token){
            return Task.Run(()=>CaptureServices.Recognize(bitmap,languages),token);};
        Text="青尖 · 截图识字"; Size=new Size(940,660);MinimumSize=new Size(640,480); StartPosition=FormStartPosition.CenterScreen;
        Font=new Font("Microsoft YaHei",9);BackColor=Color.FromArgb(248,248,253);
        try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}
        language=new CaptureChoiceButton();
        language.Items.AddRange(new object[]{"简体中文 + 英语","英语","繁体中文 + 英语","日语 + 英语","韩语 + 英语",
          "德语 + 英语","法语 + 英语","西语 + 英语","葡语 + 英语","俄语 + 英语","阿拉伯语 + 英语"});
        language.SelectedIndex=0;language.AccessibleName="识别语言";language.Dock=DockStyle.Fill;
        source=new TextBox();source.AccessibleName="识别原文";
        status=new Label();status.AccessibleName="识别状态";
        ocr=new CaptureTextButton();ocr.AccessibleName="识别文字";ocr.Text="重新识别";ocr.Dock=DockStyle.Fill;
        ocr.Click+=async delegate { await Recognize(); };
        source.Multiline=true;source.AcceptsReturn=true;source.ScrollBars=ScrollBars.Vertical;
        source.Dock=DockStyle.Fill;source.Font=new Font("Microsoft YaHei",11);source.BorderStyle=BorderStyle.None;
        source.KeyDown+=delegate(object s,KeyEventArgs e){
            // Ctrl+A selects all the text; SuppressKeyPress stops the keystroke from also being
            // handled as input.
            if(e.Control&&!e.Alt&&e.KeyCode==Keys.A){source.SelectAll();e.SuppressKeyPress=true;}};
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=6,Padding=new Padding(16)};
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        // A negative entry marks the one row that takes the remaining height at 100 percent. The
        // others are fixed pixel heights: heading 36, language 40, buttons 40, caption 26, status
        // 48.
        foreach(var size in new[]{36f,40f,40f,26f,-1f,48f})
         layout.RowStyles.Add(new RowStyle(size<0?SizeType.Percent:SizeType.Absolute,size<0?100:size));
        var heading=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Margin=Padding.Empty};
        heading.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));heading.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,58));
        heading.Controls.Add(new Label{Text="截图识字",Font=new Font("Microsoft YaHei",11,FontStyle.Bold),
         Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},0,0);
        var copyHeading=new CaptureTextButton{Text="复制",Dock=DockStyle.Fill,Cursor=Cursors.Hand,AccessibleName="复制原文"};
        copyHeading.Click+=delegate{Copy();};heading.Controls.Add(copyHeading,1,0);
        var actions=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Margin=Padding.Empty};
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
        actions.Controls.Add(ocr);
        var export=new CaptureTextButton{Text="导出文字",Dock=DockStyle.Fill,AccessibleName="导出原文"};
        export.Click+=delegate{try{ExportText();}catch(Exception exception){status.Text=exception.Message;}};
        actions.Controls.Add(export);
        var sourcePanel=new Panel{Dock=DockStyle.Fill,Padding=new Padding(10),Margin=new Padding(0,0,0,8)};
        sourcePanel.Controls.Add(source);layout.Controls.Add(heading,0,0);layout.Controls.Add(language,0,1);
        layout.Controls.Add(actions,0,2);layout.Controls.Add(new Label{Text="识别文字 · 可编辑",Dock=DockStyle.Fill,
         TextAlign=ContentAlignment.MiddleLeft},0,3);
        layout.Controls.Add(sourcePanel,0,4);status.Dock=DockStyle.Fill;status.Font=new Font("Microsoft YaHei",8);
        layout.Controls.Add(status,0,5);
        if(compact){
            MinimumSize=Size.Empty;
            FormBorderStyle=FormBorderStyle.None;TopLevel=false;ShowInTaskbar=false;
            BackColor=layout.BackColor=Color.FromArgb(28,29,36);Controls.Add(layout);StyleSidebar(layout);
        } else {
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=2,Padding=new Padding(12)};
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,48)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,52));
            root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
            var preview=new ImageViewport {Image=image,Dock=DockStyle.Fill}; root.Controls.Add(preview,0,0);root.Controls.Add(layout,1,0);root.SetRowSpan(layout,2);
            var tools=new FlowLayoutPanel{Dock=DockStyle.Fill};Add(tools,"适应窗口",preview.Fit);Add(tools,"100%",delegate{preview.SetScale(1);});Add(tools,"保存图片",delegate{PasteApp.Save(image);});
            // Pastes a new copy so the pasted window gets its own bitmap, apart from this window's
            // image.
            Add(tools,"贴到桌面",delegate{PasteApp.Show(new Bitmap(image),null);});root.Controls.Add(tools,0,1);Controls.Add(root);
        }
        // Recognition starts once the form is shown unless mode is "查看"; closing cancels any
        // pending run.
        Shown+=async delegate { if(mode!="查看") await Recognize(); };FormClosed+=delegate{CloseOperations();};
    }
    /// <summary>
    /// Wraps the action so an exception shows in a message box rather than escaping the click
    /// handler.
    /// </summary>
    static void Add(Control parent,string label,Action click){
        var button=new CaptureTextButton{Text=label,AutoSize=true,Height=30};
        button.Click+=delegate{try{click();}catch(Exception exception){
         MessageBox.Show(exception.Message,"青尖截图");}};parent.Controls.Add(button);
    }
    /// <summary>
    /// Recurses through every descendant. A text box's parent also takes the box colour, so the
    /// panel padding around it blends in.
    /// </summary>
    static void StyleSidebar(Control root){foreach(Control child in root.Controls){
     child.ForeColor=Color.FromArgb(228,230,240);child.BackColor=Color.FromArgb(28,29,36);
     if(child is TextBox boxControl){boxControl.BackColor=Color.FromArgb(38,40,49);
      if(boxControl.Parent!=null)boxControl.Parent.BackColor=boxControl.BackColor;}
     if(child is Button button){button.FlatStyle=FlatStyle.Flat;
      button.FlatAppearance.BorderColor=Color.FromArgb(47,49,61);button.Cursor=Cursors.Hand;}
     StyleSidebar(child);}}
    /// <summary>
    /// A selection takes precedence over the whole text; empty or whitespace-only text throws, so
    /// callers never export blanks.
    /// </summary>
    internal string ExportValue(){string text=source.SelectionLength>0?source.SelectedText:source.Text;
     if(string.IsNullOrWhiteSpace(text))throw new InvalidOperationException(
      "暂无文字可导出，请先识别或输入文字。");return text;}
    internal bool HasSourceText{get{return !string.IsNullOrWhiteSpace(source.Text);}}
    /// <summary>
    /// Does nothing when there is no text; a clipboard failure is reported in the status line and
    /// the text stays as it was.
    /// </summary>
    void Copy(){try{if(HasSourceText)Clipboard.SetText(ExportValue());}catch(Exception exception){
     status.Text="复制未完成，原文已保留："+exception.Message;}}
    /// <summary>
    /// ExportValue throws before the dialog opens when there is nothing to save; the export
    /// button's handler shows that message. The file is written as UTF-8 with a byte order mark.
    /// </summary>
    void ExportText(){string content=ExportValue();
     using(var save=new SaveFileDialog{Filter="文本文件 (*.txt)|*.txt",DefaultExt="txt",AddExtension=true,
      OverwritePrompt=true,FileName="青尖-识别原文.txt"}){if(save.ShowDialog(this)==DialogResult.OK){
       File.WriteAllText(save.FileName,content,new System.Text.UTF8Encoding(true));
       status.Text="原文已导出，截图已保留。";}}}
    /// <summary>
    /// Skips control updates once the form has closed.
    /// </summary>
    void RefreshActions(){if(closed)return;ocr.Enabled=!recognizing;language.Enabled=!recognizing;
     // Idempotent, so both FormClosed and Dispose can call it.
     source.ReadOnly=recognizing;}void CloseOperations(){if(closed)return;closed=true;cancel.Cancel();}
    /// <summary>
    /// Returns at once if a run is active or the form is closed. The language is read before the
    /// await, and the delegate gets a copy of the bitmap, disposed afterwards, so the shown image
    /// is never handed out. ConfigureAwait(true) resumes on the UI thread so controls can be
    /// updated. A result arriving after close is dropped, and the finally re-enables the controls.
    /// </summary>
    internal async Task Recognize() {
        if(closed||recognizing)return;
        recognizing=true;RefreshActions();status.Text="正在本机识别，图片不会上传。";
        var languages=LanguageCodes[language.SelectedIndex];
        try{
            string text;
            using(var bitmap=new Bitmap(image))
             text=await recognizeText(bitmap,languages,cancel.Token).ConfigureAwait(true);
            if(closed)return;
            source.Text=text;
            status.Text=HasSourceText?"识别完成，可编辑、复制或导出。":"没有识别出文字，请调整选区或识别语言。";
        }catch(Exception exception){if(!closed)status.Text="识别未完成，原文已保留："+exception.Message;}
        finally{recognizing=false;RefreshActions();}
    }
    /// <summary>
    /// Cancels pending recognition, then releases the token source, and the bitmap only when this
    /// window owns it.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if(disposing){CloseOperations();cancel.Dispose();if(ownsImage)image.Dispose();}
        base.Dispose(disposing);}
}
