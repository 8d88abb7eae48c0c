using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
// Long screenshot: while the page under the region scrolls, frames of the region are grabbed on a timer, matched off
// the UI thread and stitched; finishing takes one last frame and hands the whole image on (the viewer by default).
internal sealed class ScrollCaptureWindow : Form {
    const string Hint="请在选区内滚动页面，新出现的内容会自动拼接。\n滚到需要的位置后点击「完成」。";
    readonly Rectangle region;readonly ScrollStitcher stitcher;readonly Func<Bitmap> frames;readonly Action<Bitmap> complete;
    readonly Func<Bitmap,Bitmap,CancellationToken,Task<int>> match;
    readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=200};
    readonly CancellationTokenSource cancel=new CancellationTokenSource();
    readonly Thumbnail preview=new Thumbnail();readonly Label status=new Label(),size=new Label();readonly Button undo=new Button(),finish=new Button();
    // version changes on undo, so a frame matched against the older alignment is dropped instead of appended.
    Task pending;bool finishing,closed,excluded;int version;
    internal ScrollCaptureWindow(Bitmap image, Rectangle region) : this(image, region, null, null, null) { }
    internal ScrollCaptureWindow(Bitmap image, Rectangle region, Func<Bitmap> frames, Func<Bitmap, Bitmap, CancellationToken, Task<int>> match, Action<Bitmap> complete) {
        this.region=region;this.frames=frames??(()=>CaptureServices.Grab(region));this.match=match;this.complete=complete??CaptureServices.Edit;
        // The stitcher keeps its own copy, so the handed-over image is released at once.
        stitcher=new ScrollStitcher(image);image.Dispose();
        Text="青尖 · 长截图";ClientSize=new Size(430,250);Font=new Font("Microsoft YaHei",9F);TopMost=true;
        StartPosition=FormStartPosition.Manual;FormBorderStyle=FormBorderStyle.FixedToolWindow;
        Location=CaptureControlWindow.Place(region,Size,Screen.FromRectangle(region).WorkingArea).Location;
        preview.Size=new Size(150,ClientSize.Height);preview.Dock=DockStyle.Left;
        var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(12)};
        status.Size=new Size(250,110);status.Text=Hint;size.Size=new Size(250,24);
        undo.Text="撤销上一段";undo.Width=110;undo.Click+=delegate{Undo();};
        finish.Text="完成";finish.Width=110;finish.Click+=delegate{RequestFinish();};
        panel.Controls.AddRange(new Control[]{status,size,undo,finish});Controls.Add(panel);Controls.Add(preview);
        timer.Tick+=delegate{CaptureFrame();};Shown+=delegate{timer.Start();};
        FormClosed+=delegate{closed=true;timer.Stop();cancel.Cancel();};Changed();
    }
    internal int CapturedHeight{get{return stitcher.Height;}}
    internal Thumbnail Preview{get{return preview;}}
    internal bool Busy{get{return finishing||pending!=null&&!pending.IsCompleted;}}
    // Re-showing the window after a hidden grab must not take the keyboard from the page being scrolled.
    protected override bool ShowWithoutActivation{get{return true;}}
    protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);excluded=CaptureControlWindow.Exclude(Handle);}
    void Changed(){preview.Draw(stitcher);size.Text="已拼接 "+stitcher.Width+" × "+stitcher.Height+" 像素";undo.Enabled=!finishing&&stitcher.Count>1;}
    void Undo(){if(finishing||closed)return;version++;stitcher.Undo();status.Text=Hint;Changed();}
    /// <summary>
    /// One frame at a time: a call while a frame is under way returns that frame's task.
    /// </summary>
    internal Task CaptureFrame(){if(!closed&&!finishing&&!Busy)pending=Frame();return pending??Task.FromResult(0);}
    async Task Frame(){
        Bitmap frame=null,alignment=null;CancellationToken token=cancel.Token;int seen=version;
        try{
            frame=await Grab(token);if(closed)return;alignment=stitcher.AlignmentSnapshot();int shift;
            if(match==null){ScrollMatch found=await Task.Run(()=>ScrollStitcher.FindMatch(alignment,frame,token),token);
             if(closed||seen!=version)return;shift=stitcher.Append(frame,found);}
            else{shift=await match(alignment,frame,token);if(closed||seen!=version)return;
             // A match function gives only the shift, so the strip goes in as that overlap and keeps the bars found so far.
             if(shift>0)shift=stitcher.Add(frame,frame.Height-shift);}
            if(shift>0){status.Text=Hint;Changed();}
            else if(shift<0)status.Text="这一屏未能对齐：请放慢滚动，或滚回上一位置。";
        }catch(OperationCanceledException){}
        catch(Exception error){if(!closed)status.Text=error.Message+"\n已拼接的内容仍保留。";}
        finally{if(frame!=null)frame.Dispose();if(alignment!=null)alignment.Dispose();}
    }
    async Task<Bitmap> Grab(CancellationToken token){
        // Where the window cannot be excluded from capture, it hides while it covers the region.
        if(excluded||!Visible||!Bounds.IntersectsWith(region))return frames();
        Hide();try{await CaptureControlWindow.FlushHidden(token);return frames();}finally{if(!closed)Show();}
    }
    internal async void RequestFinish(){
        if(finishing||closed)return;finishing=true;timer.Stop();finish.Enabled=undo.Enabled=false;status.Text="正在拼接最后一屏…";
        Bitmap result=null;
        try{
            // A frame already under way is appended first, so the last frame is matched against it.
            if(pending!=null)await pending;
            await (pending=Frame());if(closed)return;
            result=stitcher.Render();complete(result);result=null;Close();
        }catch(Exception error){if(!closed)status.Text="完成未成功，已拼接的内容仍保留。\n"+error.Message;}
        finally{if(result!=null)result.Dispose();finishing=false;if(!closed){finish.Enabled=true;Changed();if(Visible)timer.Start();}}
    }
    protected override void Dispose(bool disposing){if(disposing){closed=true;timer.Dispose();cancel.Cancel();stitcher.Dispose();}base.Dispose(disposing);}
    /// <summary>
    /// The stitched image scaled into the control; Revision counts each redraw.
    /// </summary>
    internal sealed class Thumbnail : Control {
        Bitmap image;internal int Revision;
        internal Thumbnail(){DoubleBuffered=true;BackColor=Color.FromArgb(35,35,43);AccessibleName="长截图预览";}
        internal void Draw(ScrollStitcher stitcher){
            Bitmap next=stitcher.Thumbnail(new Size(Math.Max(1,ClientSize.Width-8),Math.Max(1,ClientSize.Height-8)));
            if(image!=null)image.Dispose();image=next;Revision++;Invalidate();}
        protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);if(image!=null)e.Graphics.DrawImageUnscaled(image,(ClientSize.Width-image.Width)/2,(ClientSize.Height-image.Height)/2);}
        protected override void Dispose(bool disposing){if(disposing&&image!=null)image.Dispose();base.Dispose(disposing);}
    }
}
