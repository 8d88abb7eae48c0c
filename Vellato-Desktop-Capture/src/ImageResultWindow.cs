/*
 * Shows a captured bitmap in a zoomable, draggable viewport, with a toolbar and keyboard shortcuts
 * for zoom, rotate and flip with undo and redo, copy, save, pin, text recognition and fullscreen.
 * ImageViewport holds the scale and the drawing offset, and raises ViewChanged after every change;
 * the window uses that event to refresh its zoom percentage label. ImageResultWindow edits the
 * bitmap in place, records each rotate or flip so it can be reversed, and refits the view
 * afterwards. The text panel is created in the right split pane the first time text is requested,
 * and the window disposes the bitmap it was given.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Forms;
using Tesseract;
sealed class ImageViewport:Control{
    /// <summary>
    /// offset is the top-left corner of the drawn image in client coordinates; fit stays true until
    /// a manual zoom, so resizing keeps refitting; panStart and panOrigin are snapshots taken at
    /// mouse down.
    /// </summary>
    Image image;double scale=1;bool fit=true,panning;Point panStart;PointF offset;PointF panOrigin;
    internal event Action ViewChanged;
    internal ImageViewport(){DoubleBuffered=true;BackColor=Color.FromArgb(35,35,43);TabStop=true;AccessibleName="截图预览：滚轮缩放，拖动查看，双击适应窗口";}
    /// <summary>
    /// Assigning a new image always resets the zoom to fit.
    /// </summary>
    internal Image Image{get{return image;}set{image=value;Fit();}}
    internal double Scale{get{return scale;}}
    internal RectangleF ImageBounds{get{return image==null?RectangleF.Empty:new RectangleF(offset.X,offset.Y,(float)(image.Width*scale),(float)(image.Height*scale));}}
    /// <summary>
    /// Scale is the smaller of the two axis ratios, capped at 1 so small images are never enlarged,
    /// with a 12px margin per side; e.g. a 2000x1000 image in a 1024x600 client gives
    /// min(1000/2000, 576/1000) = 0.5. The Max(1,…) keeps a tiny client from producing zero or
    /// negative ratios.
    /// </summary>
    internal void Fit(){fit=true;if(image!=null){scale=Math.Min(1,Math.Min((double)Math.Max(1,ClientSize.Width-24)/image.Width,(double)Math.Max(1,ClientSize.Height-24)/image.Height));Center();}Changed();}
    void Center(){if(image!=null)offset=new PointF((ClientSize.Width-(float)(image.Width*scale))/2,(ClientSize.Height-(float)(image.Height*scale))/2);}
    internal void SetScale(double value){SetScale(value,new Point(ClientSize.Width/2,ClientSize.Height/2));}
    void SetScale(double value,Point anchor){
        // Clamps to 1%–800%, then moves the offset so the image point under the anchor stays put:
        // with the anchor at x=100, offset 0 and scale 1→2, the offset becomes 100-(100-0)*2 =
        // -100, and image x=100 still lands at -100+100*2 = 100.
        if(image==null)return;fit=false;double next=Math.Max(.01,Math.Min(8,value));double ratio=next/scale;
        offset=new PointF((float)(anchor.X-(anchor.X-offset.X)*ratio),(float)(anchor.Y-(anchor.Y-offset.Y)*ratio));
        scale=next;Constrain();Changed();
    }
    void Constrain(){
        // An axis smaller than the control is centred; a larger one is clamped between Width-width
        // and 0, so no gap opens at either edge. For example, a 1500px-wide image in a 1000px
        // control keeps offset.X within [-500, 0].
        if(image==null)return;float width=(float)(image.Width*scale),height=(float)(image.Height*scale);
        // Keep images larger than the viewport from becoming disconnected from the visible area
        offset.X=width<=Width?(Width-width)/2:Math.Max(Width-width,Math.Min(0,offset.X));
        offset.Y=height<=Height?(Height-height)/2:Math.Max(Height-height,Math.Min(0,offset.Y));
    }
    /// <summary>
    /// The handler is copied to a local first, so an unsubscribe between the null check and the
    /// call cannot cause a null invocation.
    /// </summary>
    void Changed(){Invalidate();Action handler=ViewChanged;if(handler!=null)handler();}
    /// <summary>
    /// In fit mode a resize recomputes the scale; after a manual zoom the scale is kept and only
    /// the position is re-clamped.
    /// </summary>
    protected override void OnResize(EventArgs e){base.OnResize(e);if(fit)Fit();else{Constrain();Changed();}}
    /// <summary>
    /// At exactly 100% nearest-neighbour draws pixels without blur; any other scale uses bicubic
    /// smoothing.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);if(image==null)return;e.Graphics.InterpolationMode=scale==1?InterpolationMode.NearestNeighbor:InterpolationMode.HighQualityBicubic;e.Graphics.PixelOffsetMode=PixelOffsetMode.Half;e.Graphics.DrawImage(image,ImageBounds);}
    /// <summary>
    /// Only the sign of Delta matters, so each wheel event zooms by one 1.15 step around the
    /// cursor.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e){SetScale(scale*(e.Delta>0?1.15:1/1.15),e.Location);base.OnMouseWheel(e);}
    /// <summary>
    /// Capturing the mouse keeps the drag going when the pointer leaves the control; this is
    /// skipped when PasteApp.testing is set.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);Focus();if(e.Button==MouseButtons.Left){panning=true;panStart=e.Location;panOrigin=offset;if(!PasteApp.testing)Capture=true;Cursor=Cursors.SizeAll;}}
    /// <summary>
    /// The new offset is the offset at mouse down plus the total drag distance, so rounding errors
    /// do not accumulate across moves.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e){if(panning){offset=new PointF(panOrigin.X+e.X-panStart.X,panOrigin.Y+e.Y-panStart.Y);Constrain();Changed();}base.OnMouseMove(e);}
    protected override void OnMouseUp(MouseEventArgs e){panning=false;if(!PasteApp.testing)Capture=false;Cursor=Cursors.Default;base.OnMouseUp(e);}
    protected override void OnMouseDoubleClick(MouseEventArgs e){Fit();base.OnMouseDoubleClick(e);}
    // Test hook that runs the same handlers as a real mouse gesture.
    internal void TestPan(Point from,Point to){OnMouseDown(new MouseEventArgs(MouseButtons.Left,1,from.X,from.Y,0));OnMouseMove(new MouseEventArgs(MouseButtons.Left,0,to.X,to.Y,0));OnMouseUp(new MouseEventArgs(MouseButtons.Left,1,to.X,to.Y,0));}
}
sealed class ImageResultWindow:Form{
    readonly Bitmap image;readonly ImageViewport view;readonly SplitContainer split;readonly Label zoomLabel;
    /// <summary>
    /// The stacks hold operations rather than bitmap copies; undo keeps at most 80 entries.
    /// </summary>
    readonly List<RotateFlipType> undo=new List<RotateFlipType>(),redo=new List<RotateFlipType>();
    /// <summary>
    /// If initialAction is non-null, the text panel opens once the window is shown. recognition is
    /// handed to the RecognitionWindow unchanged.
    /// </summary>
    readonly Func<Bitmap,string,CancellationToken,Task<string>> recognition;readonly string initialAction;RecognitionWindow textPanel;
    readonly ToolTip tips=new ToolTip{InitialDelay=180,ReshowDelay=60,AutoPopDelay=10000};
    bool fullScreen;Task initialRecognition;Rectangle normalBounds;FormWindowState normalState;
    internal ImageResultWindow(Bitmap value,string action=null,Func<Bitmap,string,CancellationToken,Task<string>> recognize=null){
        image=value;initialAction=action;recognition=recognize;Text="青尖 · 截图视图";Size=new Size(1040,740);MinimumSize=new Size(760,520);KeyPreview=true;Font=new Font("Microsoft YaHei",9);BackColor=Color.FromArgb(22,23,29);StartPosition=FormStartPosition.CenterScreen;
        try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}
        // Panel2 is fixed, so window resizes change only the image side; it stays collapsed until
        // text is first shown.
        split=new SplitContainer{Dock=DockStyle.Fill,BackColor=BackColor,SplitterWidth=1,FixedPanel=FixedPanel.Panel2,Panel2Collapsed=true};
        view=new ImageViewport{Image=image,Dock=DockStyle.Fill,BackColor=BackColor};split.Panel1.Controls.Add(view);
        FlowLayoutPanel tools=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Padding=new Padding(8),BackColor=Color.FromArgb(29,30,37),AccessibleName="截图视图工具栏"};
        zoomLabel=new Label{AutoSize=true,ForeColor=Color.FromArgb(232,234,244),Margin=new Padding(5,8,5,0)};
        view.ViewChanged+=delegate{zoomLabel.Text=Math.Round(view.Scale*100)+"%";};
        // Pinning receives a copy of the bitmap because this window disposes its own bitmap when
        // it closes.
        Add(tools,"缩小","−",delegate{view.SetScale(view.Scale/1.15);});tools.Controls.Add(zoomLabel);Add(tools,"放大","+",delegate{view.SetScale(view.Scale*1.15);});Add(tools,"原始大小","100%",delegate{view.SetScale(1);});Add(tools,"适应窗口","适应",delegate{view.Fit();});Add(tools,"旋转","旋转",delegate{Transform(RotateFlipType.Rotate90FlipNone,true);});Add(tools,"水平翻转","翻转",delegate{Transform(RotateFlipType.RotateNoneFlipX,true);});Add(tools,"撤销","撤销",new Action(Undo));Add(tools,"重做","重做",new Action(Redo));Add(tools,"复制图片","复制",delegate{PasteApp.Copy(image);});Add(tools,"保存图片","保存",delegate{PasteApp.Save(image);});Add(tools,"贴到桌面","贴图",delegate{PasteApp.Show(new Bitmap(image));});Add(tools,"识别文字","识字",delegate{ShowText("识字");});Add(tools,"隐藏文字结果","收起文字",delegate{HideText();});Add(tools,"全屏视图","全屏",new Action(ToggleFullScreen));
        // The split is added before the toolbar so the bottom-docked toolbar claims its space
        // first. The view is refitted on Shown because the client size is final only then.
        Controls.Add(split);Controls.Add(tools);Shown+=delegate{view.Fit();if(initialAction!=null)ShowText(initialAction);};
    }
    void Add(Control parent,string name,string label,Action click){
        // Exceptions from any toolbar action are caught and reported in a message box, so the
        // window and the image stay open.
        var button=new CaptureToolButton(label){Dark=true,AccessibleName=name,AccessibleDescription=name};tips.SetToolTip(button,name);button.Click+=delegate{try{click();}catch(Exception error){MessageBox.Show(this,"操作未完成，截图已保留。\n"+error.Message,"青尖截图");}};parent.Controls.Add(button);
    }
    /// <summary>
    /// The panel is built once and reused. The splitter gives the text side max(320, width/3) with
    /// at least 240 for the image; at width 1040 that is a distance of 1040-346 = 694. Recognition
    /// starts only on the first call; later calls await the same task.
    /// </summary>
    internal async void ShowText(string action){if(textPanel==null){textPanel=new RecognitionWindow(image,"查看",recognition,true,false){Dock=DockStyle.Fill};split.Panel2.Controls.Add(textPanel);}split.Panel2Collapsed=false;split.Panel1MinSize=240;split.Panel2MinSize=300;split.SplitterDistance=Math.Max(240,split.ClientSize.Width-Math.Max(320,split.ClientSize.Width/3));textPanel.Show();if(initialRecognition==null)initialRecognition=textPanel.Recognize();await initialRecognition;}
    internal void HideText(){split.Panel2Collapsed=true;view.Focus();}
    // Borderless fullscreen keeps the viewer visible while removing Windows chrome
    internal void ToggleFullScreen(){if(!fullScreen){normalBounds=Bounds;normalState=WindowState;WindowState=FormWindowState.Normal;FormBorderStyle=FormBorderStyle.None;Bounds=Screen.FromControl(this).Bounds;fullScreen=true;return;}fullScreen=false;FormBorderStyle=FormBorderStyle.Sizable;Bounds=normalBounds;WindowState=normalState;}
    /// <summary>
    /// remember is true for user edits, which clear redo; undo and redo replay with false so they
    /// manage the stacks themselves.
    /// </summary>
    internal void Transform(RotateFlipType operation,bool remember){
        // Apply the same operation to preserve the stored pixels and the on-screen image.
        RotateFlip(image, operation);
        if(remember){undo.Add(operation);if(undo.Count>80)undo.RemoveAt(0);redo.Clear();}
        view.Fit();
    }
    /// <summary>
    /// libgdiplus (Mono on Unix) leaves a flip without rotation undone, so there a flip is made as a quarter
    /// turn with the flip followed by a quarter turn back, which gives the same pixels.
    /// </summary>
    internal static void RotateFlip(Bitmap image,RotateFlipType op){if(Environment.OSVersion.Platform!=PlatformID.Unix||(op!=RotateFlipType.RotateNoneFlipX&&op!=RotateFlipType.RotateNoneFlipY)){image.RotateFlip(op);return;}image.RotateFlip(RotateFlipType.Rotate90FlipX);image.RotateFlip(op==RotateFlipType.RotateNoneFlipX?RotateFlipType.Rotate90FlipNone:RotateFlipType.Rotate270FlipNone);}
    /// <summary>
    /// Quarter turns swap direction; flips and other operations are returned unchanged as their own
    /// inverse.
    /// </summary>
    internal static RotateFlipType Inverse(RotateFlipType op){if(op==RotateFlipType.Rotate90FlipNone)return RotateFlipType.Rotate270FlipNone;if(op==RotateFlipType.Rotate270FlipNone)return RotateFlipType.Rotate90FlipNone;return op;}
    /// <summary>
    /// Applies the inverse without recording it, then moves the original operation onto redo.
    /// </summary>
    internal void Undo(){if(undo.Count==0)return;RotateFlipType op=undo[undo.Count-1];undo.RemoveAt(undo.Count-1);Transform(Inverse(op),false);redo.Add(op);}
    /// <summary>
    /// Pushes back onto undo directly, bypassing the 80-entry cap and leaving the remaining redo
    /// entries intact.
    /// </summary>
    internal void Redo(){if(redo.Count==0)return;RotateFlipType op=redo[redo.Count-1];redo.RemoveAt(redo.Count-1);Transform(op,false);undo.Add(op);}
    // Exposed so regression tests can verify the edited pixels.
    internal Bitmap TestImage(){return new Bitmap(image);}
    internal RecognitionWindow TextPanel{get{return textPanel;}}
    internal bool TextVisible{get{return !split.Panel2Collapsed;}}
    internal ImageViewport View{get{return view;}}
    /// <summary>
    /// Runs the shortcut handling with an empty message.
    /// </summary>
    internal bool TestKey(Keys key){Message message=new Message();return ProcessCmdKey(ref message,key);}
    /// <summary>
    /// F11 and Escape are checked before the focus test so they work everywhere; Escape leaves
    /// fullscreen first and closes only when windowed. While the text panel has focus, all other
    /// keys go to it, so Ctrl+C there is not taken as copying the image.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message message,Keys key){if(key==Keys.F11){ToggleFullScreen();return true;}if(key==Keys.Escape){if(fullScreen)ToggleFullScreen();else Close();return true;}if(textPanel!=null&&textPanel.ContainsFocus)return base.ProcessCmdKey(ref message,key);if(key==(Keys.Z|Keys.Control)){Undo();return true;}if(key==(Keys.Y|Keys.Control)){Redo();return true;}if(key==(Keys.C|Keys.Control)){PasteApp.Copy(image);return true;}if(key==(Keys.S|Keys.Control)){PasteApp.Save(image);return true;}if(key==(Keys.T|Keys.Control)){PasteApp.Show(new Bitmap(image));return true;}if(key==Keys.Oemplus||key==Keys.Add){view.SetScale(view.Scale*1.15);return true;}if(key==Keys.OemMinus||key==Keys.Subtract){view.SetScale(view.Scale/1.15);return true;}if(key==Keys.D0||key==Keys.NumPad0){view.Fit();return true;}return base.ProcessCmdKey(ref message,key);}
    /// <summary>
    /// The bitmap passed to the constructor is disposed here, so callers must not use it after the
    /// window closes.
    /// </summary>
    protected override void Dispose(bool disposing){if(disposing){tips.Dispose();if(textPanel!=null)textPanel.Dispose();image.Dispose();}base.Dispose(disposing);}
}
/// <summary>
/// An immutable holder for a shift value and top and bottom values, which default to 0.
/// </summary>
sealed class ScrollMatch{internal readonly int Shift;internal readonly int Top;internal readonly int Bottom;internal ScrollMatch(int shift,int top=0,int bottom=0){Shift=shift;Top=top;Bottom=bottom;}}
