/*
 * Builds a single reusable home window whose grid buttons hide it and hand work to PasteApp, and
 * keeps the keyboard shortcuts in an XML file under local application data. Shortcuts are checked,
 * loaded and saved through one definition table. A read-only text box records a key combination. A
 * small helper registers the capture and pin shortcuts under ids 1 and 2 through delegates it is
 * given.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Xml;

sealed class CaptureHome:Form{
 static CaptureHome instance;
 internal static void Open(){
  // A window that still exists is restored, shown and activated instead of building a second one.
  if(instance!=null&&!instance.IsDisposed){
   instance.WindowState=FormWindowState.Normal;instance.Show();instance.Activate();
   return;
  }
  instance=new CaptureHome();instance.Show();
 }
 internal CaptureHome(){
  Text="青尖截图";ClientSize=new Size(570,460);Font=new Font("Microsoft YaHei",10);
  BackColor=Color.FromArgb(246,247,252);
  StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedSingle;
  MaximizeBox=false;try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}
  var title=new Label{Text="青尖截图",Font=new Font("Microsoft YaHei",21,FontStyle.Bold),ForeColor=Color.FromArgb(37,32,66),Location=new Point(76,28),AutoSize=true};
  var logo=new PictureBox{Image=Icon.ToBitmap(),SizeMode=PictureBoxSizeMode.Zoom,Location=new Point(26,26),Size=new Size(40,40)};
  Controls.Add(title);Controls.Add(logo);
  Controls.Add(new Label{Text="截图、标注、识字和贴图，随手完成。",Location=new Point(28,82),AutoSize=true,ForeColor=Color.FromArgb(101,100,120)});
  var grid=new TableLayoutPanel{Location=new Point(22,126),Size=new Size(526,218),ColumnCount=3,RowCount=2};
  for(int c=0;c<3;c++)grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.33f));
  for(int r=0;r<2;r++)grid.RowStyles.Add(new RowStyle(SizeType.Percent,50));
  string[] names={"普通截图","长截图","贴到桌面","截图识字","截图识图","录屏"};
  foreach(string name in names){
   // Each click handler captures its own copy of the button label.
   string action=name;
   // Only the first and third buttons show a shortcut; without a host they fall back to F1 and F3,
   // the same values as the defaults.
   var b=new Button{Dock=DockStyle.Fill,Margin=new Padding(5),Text=name+(name=="普通截图"?"\n"+(PasteApp.host==null?"F1":PasteApp.host.CaptureShortcut):name=="贴到桌面"?"\n"+(PasteApp.host==null?"F3":PasteApp.host.PinShortcut):""),BackColor=Color.White,ForeColor=Color.FromArgb(78,50,168),FlatStyle=FlatStyle.Flat};b.FlatAppearance.BorderColor=Color.FromArgb(218,218,235);
   b.Click+=(s,e)=>{
    Hide();
    if(action=="贴到桌面")PasteApp.ClipboardPin();
    else PasteApp.Capture(action=="普通截图"?null:action=="截图识字"?"识字":action=="截图识图"?"识图":action);
   };
   grid.Controls.Add(b);
  }
  Controls.Add(grid);
  var settings=new Button{Text="应用设置",Location=new Point(28,360),Size=new Size(118,34)};
  settings.Click+=(s,e)=>AppSettingsWindow.Open();Controls.Add(settings);
  var folder=new Button{Text="截图文件夹",Location=new Point(156,360),Size=new Size(118,34)};
  folder.Click+=(s,e)=>AppPreferences.OpenScreenshots();Controls.Add(folder);
  var help=new Button{Text="使用帮助 ↗",Location=new Point(284,360),Size=new Size(118,34)};
  help.Click+=(s,e)=>{try{AppSettingsWindow.Official("help");}catch(Exception ex){MessageBox.Show(this,ex.Message,"青尖截图");}};
  Controls.Add(help);
  Controls.Add(new Label{Text="关闭主窗口仍在托盘运行；右键托盘可退出。",Location=new Point(28,411),Size=new Size(460,26),ForeColor=Color.FromArgb(101,100,120)});
  Resize+=(s,e)=>{if(WindowState==FormWindowState.Minimized&&AppPreferences.Current.MinimizeToTray)Hide();};
  // A user close only hides the window outside test mode, so the app keeps running; other close
  // reasons go ahead.
  FormClosing+=(s,e)=>{if(e.CloseReason==CloseReason.UserClosing&&!PasteApp.testing){e.Cancel=true;Hide();}};
  // Shortcut text is refreshed on every activation, which relies on the grid keeping controls in
  // the same order as the names array (index 0 plain capture, index 2 pin).
  Activated+=(s,e)=>{if(PasteApp.host!=null){grid.Controls[0].Text="普通截图\n"+PasteApp.host.CaptureShortcut;grid.Controls[2].Text="贴到桌面\n"+PasteApp.host.PinShortcut;}};
 }
}
sealed class ShortcutSettings{
 internal Keys Capture=Keys.F1,Pin=Keys.F3;
 internal static readonly string ConfigPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"VellatoDesktopCapture","shortcuts.xml");
 /// <summary>
 /// The "paste" id is stored under the XML attribute name "pin" on both load and save.
 /// </summary>
 internal static readonly ShortcutDefinition[] Definitions={new ShortcutDefinition(1,"capture","普通截图",null,Keys.F1),new ShortcutDefinition(2,"paste","贴到桌面","paste",Keys.F3),new ShortcutDefinition(3,"long","滚动长截图","长截图",Keys.Control|Keys.Alt|Keys.L),new ShortcutDefinition(4,"ocr","截图识字","识字",Keys.Control|Keys.Alt|Keys.O),new ShortcutDefinition(6,"search","截图识图","识图",Keys.Control|Keys.Alt|Keys.I),new ShortcutDefinition(7,"record","区域录屏","录屏",Keys.Control|Keys.Alt|Keys.R),new ShortcutDefinition(8,"recordPause","暂停 / 继续录屏","recordPause",Keys.Control|Keys.Alt|Keys.F8),new ShortcutDefinition(9,"recordStop","结束并保存录屏","recordStop",Keys.Control|Keys.Alt|Keys.F9)};
 /// <summary>
 /// Holds values for ids other than capture and paste; ids missing here fall back to their
 /// definition default.
 /// </summary>
 readonly System.Collections.Generic.Dictionary<string,Keys> extras=new System.Collections.Generic.Dictionary<string,Keys>();
 internal static bool Valid(Keys value){
  // Extra flag bits fail. F1–F12 pass with any modifiers; A–Z pass only with Ctrl or Alt, so
  // Shift+A fails but Ctrl+Shift+A passes.
  int key=(int)value&0xffff;if((value&~(Keys.KeyCode|Keys.Shift|Keys.Control|Keys.Alt))!=0)return false;
  return (key>=(int)Keys.F1&&key<=(int)Keys.F12)||((value&(Keys.Control|Keys.Alt))!=0&&key>=(int)Keys.A&&key<=(int)Keys.Z);
 }
 internal static string Label(Keys value){
  // Modifiers always appear in Ctrl, Alt, Shift order, e.g. Control|Alt|L gives "Ctrl+Alt+L".
  return ((value&Keys.Control)!=0?"Ctrl+":"") + ((value&Keys.Alt)!=0?"Alt+":"") + ((value&Keys.Shift)!=0?"Shift+":"")+(value&Keys.KeyCode);
 }
 internal static uint Modifiers(Keys value){
  // The bits are Alt=1, Ctrl=2, Shift=4, plus the constant 0x4000, so Ctrl+Alt gives 0x4003.
  return 0x4000u|((value&Keys.Alt)==0?0u:1u)|((value&Keys.Control)==0?0u:2u)|((value&Keys.Shift)==0?0u:4u);
 }
 /// <summary>
 /// Any failure, such as a missing file, bad XML, a non-number, or an invalid or duplicate key,
 /// drops all partial values and returns the defaults.
 /// </summary>
 internal static ShortcutSettings Load(string file){
  var settings=new ShortcutSettings();
  try{
   XmlDocument document=new XmlDocument{XmlResolver=null};
   using(XmlReader reader=XmlReader.Create(file,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null}))document.Load(reader);
   foreach(ShortcutDefinition definition in Definitions){
    // An absent attribute reads as empty, so that shortcut keeps its default.
    string value=document.DocumentElement.GetAttribute(definition.Id=="paste"?"pin":definition.Id);
    if(value.Length>0){int key;if(!int.TryParse(value,out key))throw new InvalidDataException();settings.Set(definition.Id,(Keys)key);}
   }
   settings.Validate();return settings;
  }catch{return new ShortcutSettings();}
 }
 internal void Save(string file){
  // Validation runs first, so bad settings throw before anything is written.
  Validate();Directory.CreateDirectory(Path.GetDirectoryName(file));
  XmlDocument document=new XmlDocument{XmlResolver=null};XmlElement root=document.CreateElement("shortcuts");
  foreach(ShortcutDefinition definition in Definitions)root.SetAttribute(definition.Id=="paste"?"pin":definition.Id,((int)Get(definition.Id)).ToString());
  // The temporary name sits beside the target and is unique, so it cannot clash with an earlier
  // run.
  document.AppendChild(root);string temporary=file+"."+Guid.NewGuid().ToString("N")+".tmp";
  try{document.Save(temporary);if(File.Exists(file))File.Replace(temporary,file,null);else File.Move(temporary,file);}
  finally{if(File.Exists(temporary))File.Delete(temporary);}
 }
 internal Keys Get(string id){
  // Unknown ids throw, so Set calls this first as an id check.
  if(id=="capture")return Capture;if(id=="paste")return Pin;
  Keys value;if(extras.TryGetValue(id,out value))return value;
  foreach(ShortcutDefinition definition in Definitions)if(definition.Id==id)return definition.Default;
  throw new ArgumentException("未知快捷键。");
 }
 internal void Set(string id,Keys value){
  // Set checks only the key itself; duplicates are caught later by Validate.
  Get(id);if(!Valid(value))throw new ArgumentException("请使用 F1–F12，或 Ctrl / Alt 加字母的组合。");
  if(id=="capture")Capture=value;else if(id=="paste")Pin=value;else extras[id]=value;
 }
 internal void Validate(){
  var seen=new System.Collections.Generic.HashSet<Keys>();
  // Every definition's effective key, defaults included, must be valid and unique; setting OCR to
  // F1 while capture is F1 throws a duplicate error.
  foreach(ShortcutDefinition definition in Definitions){
   Keys value=Get(definition.Id);
   if(!Valid(value))throw new ArgumentException("按键无效："+definition.Name);
   if(!seen.Add(value))throw new ArgumentException("快捷键重复："+Label(value));
  }
 }
}
class ShortcutField:TextBox{
 internal Keys Value;
 internal ShortcutField(Keys value){
  Value=value;Text=ShortcutSettings.Label(value);ReadOnly=true;TabStop=true;BackColor=Color.White;
 }
 protected override bool ProcessCmdKey(ref Message message,Keys value){
  // Tab, Shift+Tab and Escape keep their normal navigation; every other key is swallowed.
  if(value==Keys.Tab||value==Keys.Escape||value==(Keys.Tab|Keys.Shift))return base.ProcessCmdKey(ref message,value);
  // Invalid combinations are ignored and the previous value stays.
  if(ShortcutSettings.Valid(value)){Value=value;Text=ShortcutSettings.Label(value);}
  return true;
 }
}
sealed class ShortcutRegistration{
 /// <summary>
 /// Records whether ids 1 and 2 are currently registered, so only those get released.
 /// </summary>
 internal bool Capture,Pin;
 readonly Func<int,uint,uint,bool> register;readonly Action<int> unregister;
 internal ShortcutRegistration(Func<int,uint,uint,bool> add,Action<int> remove){register=add;unregister=remove;}
 internal bool Apply(ShortcutSettings settings){
  // Releasing first keeps old combinations from staying registered after a change.
  Release();
  // The key code is the low 16 bits of the Keys value; the modifiers are passed separately.
  Capture=register(1,ShortcutSettings.Modifiers(settings.Capture),((uint)settings.Capture)&0xffff);
  Pin=register(2,ShortcutSettings.Modifiers(settings.Pin),((uint)settings.Pin)&0xffff);
  return Capture&&Pin;
 }
 internal bool Retry(ShortcutSettings settings){
  // Only registrations that failed earlier are tried again.
  if(!Capture)Capture=register(1,ShortcutSettings.Modifiers(settings.Capture),((uint)settings.Capture)&0xffff);
  if(!Pin)Pin=register(2,ShortcutSettings.Modifiers(settings.Pin),((uint)settings.Pin)&0xffff);
  return Capture&&Pin;
 }
 internal void Release(){
  if(Capture)unregister(1);if(Pin)unregister(2);Capture=Pin=false;
 }
}
