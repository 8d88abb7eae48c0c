/*
 * Stitches same-size screenshots of a scrolling region into one tall image. Each new capture is
 * compared with the copy of the last accepted screen: FindMatch finds how far the content moved
 * and any stationary header and footer bands, and Append stores only the newly revealed strip.
 * Once a footer is found, the first frame is split so the footer is drawn once, after every strip.
 * Undo drops the last strip and rebuilds the reference screen from the stitched parts, so matching
 * resumes from the rolled-back view. Render, Thumbnail and Dispose all walk the same ordered
 * parts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;

internal sealed class ScrollStitcher : IDisposable
{
/// <summary>
/// Height of each captured screen; every accepted image must match the first one's size.
/// </summary>
readonly int frameHeight;
/// <summary>
/// Stitched parts from top to bottom: the first frame (whole, or without its footer once split),
/// then one strip per append. Owned and disposed here.
/// </summary>
readonly List<Bitmap> frames=new List<Bitmap>();
/// <summary>
/// previous is a private copy of the last accepted screen and is the reference for matching; footer
/// is the bottom band split off the first frame.
/// </summary>
Bitmap previous,footer;
/// <summary>
/// Heights of the stationary header and footer bands, locked once a second strip is stored.
/// </summary>
int fixedTop,fixedBottom;
internal int Height{get;private set;}
internal int Width{get;private set;}
internal int Count{get{return frames.Count;}}
/// <summary>
/// Example: a 1000x600 screen with two 1000x100 strips and no footer gives 600000 for previous,
/// plus 600000 and 200000 for the parts.
/// </summary>
internal long StoredPixelCount{get{long pixels=(long)previous.Width*previous.Height;foreach(Bitmap part in OutputParts())pixels+=(long)part.Width*part.Height;return pixels;}}
internal ScrollStitcher(Bitmap first)
{frames.Add(new Bitmap(first));previous=new Bitmap(first);frameHeight=first.Height;Width=first.Width;Height=first.Height;}
static int[] Pixels(Bitmap image)
{BitmapData data=image.LockBits(new Rectangle(Point.Empty,image.Size),ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);
 try{int[] pixels=new int[image.Width*image.Height];for(int y=0;y<image.Height;y++)Marshal.Copy(IntPtr.Add(data.Scan0,y*data.Stride),pixels,y*image.Width,image.Width);return pixels;}
 finally{image.UnlockBits(data);}}
/// <summary>
/// Sum of the absolute blue, green and red differences with alpha ignored, from 0 to 765.
/// </summary>
static int Diff(int a,int b){return Math.Abs((a&255)-(b&255))+Math.Abs((a>>8&255)-(b>>8&255))+Math.Abs((a>>16&255)-(b>>16&255));}
internal Bitmap AlignmentSnapshot(){return new Bitmap(previous);}
internal static int FindShift(Bitmap previous,Bitmap next,CancellationToken cancellation=default(CancellationToken)){return FindMatch(previous,next,cancellation).Shift;}
/// <summary>
/// Shift -1 means no reliable match, 0 means the screen did not move, and a positive value is how
/// many rows the content moved up.
/// </summary>
internal static ScrollMatch FindMatch(Bitmap previous,Bitmap next,CancellationToken cancellation=default(CancellationToken))
{cancellation.ThrowIfCancellationRequested();
if(previous.Size!=next.Size)return new ScrollMatch(-1,0,0);
int width=next.Width,height=next.Height;if(height<64||width<24)return new ScrollMatch(-1,0,0);
int[] a=Pixels(previous),b=Pixels(next);
long identical=0;int samples=0;
// Samples about 80 rows by 32 columns across the middle 80% of the width; an average difference
// below 1 counts as an unchanged screen.
for(int y=6;y<height-6;y+=Math.Max(1,height/80))for(int x=width/10;x<width*9/10;x+=Math.Max(1,width/32)){identical+=Diff(a[y*width+x],b[y*width+x]);samples++;}
if(samples>0&&(double)identical/samples<1.0)return new ScrollMatch(0,0,0);
int fixedTop=StationaryEdge(a,b,width,height,false),fixedBottom=StationaryEdge(a,b,width,height,true);
return new ScrollMatch(MatchShift(a,b,width,height,fixedTop,fixedBottom,cancellation),fixedTop,fixedBottom);}
/// <summary>
/// Returns 0 for bands under 8 rows or reaching a third of the height, and for bands with no pixel
/// differing by more than 30 from the edge's centre pixel, so plain unchanged background is not
/// taken for a toolbar.
/// </summary>
static int StationaryEdge(int[] a,int[] b,int w,int h,bool bottom)
{int count=0;
 for(int d=0;d<h/3;d++)
 {int y=bottom?h-1-d:d;long diff=0;int n=0;for(int x=w/12;x<w*11/12;x+=Math.Max(1,w/32)){diff+=Diff(a[y*w+x],b[y*w+x]);n++;}if(n==0||(double)diff/n>1)break;count=d+1;}
 if(count<8||count>=h/3)return 0;
 int marker=a[(bottom?h-1:0)*w+w/2];bool distinct=false;
 for(int d=0;d<count&&!distinct;d++)for(int x=w/12;x<w*11/12;x+=Math.Max(1,w/32))if(Diff(a[(bottom?h-1-d:d)*w+x],marker)>30){distinct=true;break;}
 return distinct?count:0;}
static int MatchShift(int[] a,int[] b,int w,int h,int top,int bottom,CancellationToken cancellation)
{double best=double.MaxValue,second=double.MaxValue;int bestShift=-1;
 // Only columns that changed by more than 20 in total take part, so static side areas do not pull
 // the score toward small shifts.
 List<int> columns=new List<int>();
 for(int x=w/12;x<w*11/12;x+=Math.Max(1,w/48))
 {long motion=0;for(int y=top+2;y<h-bottom-2;y+=Math.Max(1,(h-top-bottom)/96))motion+=Diff(a[y*w+x],b[y*w+x]);if(motion>20)columns.Add(x);}
 // Keeps at least max(40, h/8) rows of overlap; with h=600 and no bands, shifts run up to 525.
 int maximum=h-top-bottom-Math.Max(40,h/8);
 for(int shift=1;shift<=maximum;shift++)
 {cancellation.ThrowIfCancellationRequested();
  double sum=0,weights=0;int n=0,step=Math.Max(1,(h-top-bottom-shift)/96);
  // Previous row y+shift is compared with next row y, because scrolling down moves content up.
  for(int y=top+2;y+shift<h-bottom-2;y+=step)foreach(int x in columns)
  {int ao=(y+shift)*w+x,bo=y*w+x;
   double energy=Math.Max(Math.Max(Diff(a[ao],a[ao+1]),Diff(a[ao],a[ao+w])),Math.Max(Diff(b[bo],b[bo+1]),Diff(b[bo],b[bo+w])));
   // Pixels with no edge in either image are skipped, since flat areas match at any shift.
   if(energy<6)continue;
   // Textured pixels weigh up to 7; the difference blends the pixel with its lower, upper and
   // right neighbours.
   double weight=1+Math.Min(6,energy/30),difference=(Diff(a[ao],b[bo])+Diff(a[ao+w],b[bo+w])*0.75+Diff(a[ao-w],b[bo-w])*0.75+Diff(a[ao+1],b[bo+1])*0.5)/3;
   sum+=difference*weight;weights+=weight;n++;
  }
  double score=n>=24&&weights>0?sum/weights:double.MaxValue;
  if(score<best){second=best;best=score;bestShift=shift;}else if(score<second)second=score;
 }
 // The best shift is kept only if its score is under 18 and beats the runner-up by more than 0.75.
 return best<18&&second-best>0.75?bestShift:-1;}

// Returns the scroll distance. A no-repeat result may be zero/negative.
internal int Add(Bitmap image,int manualOverlap=-1)
{if(image.Size!=previous.Size)throw new InvalidOperationException("窗口尺寸改变，请完成本次长截图后重新框选。");
 if(manualOverlap>=image.Height||manualOverlap<-1)throw new ArgumentOutOfRangeException("manualOverlap");
 ScrollMatch match=manualOverlap<0?FindMatch(previous,image):new ScrollMatch(image.Height-manualOverlap,fixedTop,fixedBottom);
 return Append(image,match);}
internal int Append(Bitmap image,ScrollMatch match)
{if(image.Size!=previous.Size)throw new InvalidOperationException("窗口尺寸改变，请重新框选。");
 // Zero or negative shifts leave all state untouched.
 int shift=match.Shift;if(shift<=0)return shift;
 if(match.Top<0||match.Bottom<0||shift>image.Height-match.Top-match.Bottom)throw new ArgumentOutOfRangeException("match");
 if(frames.Count>1&&(match.Top!=fixedTop||match.Bottom!=fixedBottom))throw new InvalidOperationException("固定栏发生变化，请滚回重试或保存已有截图。");
 // Caps the result at 80 million pixels and 30000 rows.
 if((long)Width*(Height+shift)>80000000L||Height+shift>30000)throw new InvalidOperationException("已达到本次长截图大小上限，请先保存这一部分。");
 Bitmap held=null,slice=null,firstTop=null,firstFooter=null;
 // The new strip is the shift rows just above the footer band.
 try{held=new Bitmap(image);slice=image.Clone(new Rectangle(0,image.Height-match.Bottom-shift,Width,shift),PixelFormat.Format32bppArgb);
  if(frames.Count==1&&footer==null&&match.Bottom>0){firstTop=frames[0].Clone(new Rectangle(0,0,Width,frameHeight-match.Bottom),PixelFormat.Format32bppArgb);firstFooter=previous.Clone(new Rectangle(0,frameHeight-match.Bottom,Width,match.Bottom),PixelFormat.Format32bppArgb);}
  // A local is set to null once a field owns it, so finally disposes only what was not kept,
  // including on exceptions.
  frames.Add(slice);slice=null;
  if(firstTop!=null){frames[0].Dispose();frames[0]=firstTop;firstTop=null;footer=firstFooter;firstFooter=null;}fixedTop=match.Top;fixedBottom=match.Bottom;
  previous.Dispose();previous=held;held=null;Height+=shift;return shift;
 }
 finally{if(held!=null)held.Dispose();if(slice!=null)slice.Dispose();if(firstTop!=null)firstTop.Dispose();if(firstFooter!=null)firstFooter.Dispose();}}
/// <summary>
/// With frameHeight 600, bands 50 and 40 and target 1500, the body is stitched rows 950 to 1460,
/// which end where the remaining strips stop.
/// </summary>
internal void Undo()
{if(frames.Count<2)return;
 int last=frames.Count-1,target=Height-frames[last].Height;
 Bitmap rolledBack=new Bitmap(Width,frameHeight,PixelFormat.Format32bppArgb);
 try{using(Bitmap visible=RenderSlice(target-frameHeight+fixedTop,frameHeight-fixedTop-fixedBottom))
 using(Graphics g=Graphics.FromImage(rolledBack))
 {if(fixedTop>0)g.DrawImage(frames[0],new Rectangle(0,0,Width,fixedTop),new Rectangle(0,0,Width,fixedTop),GraphicsUnit.Pixel);
  g.DrawImageUnscaled(visible,0,fixedTop);
  if(footer!=null)g.DrawImageUnscaled(footer,0,frameHeight-fixedBottom);}}
 catch{rolledBack.Dispose();throw;}
 Height=target;frames[last].Dispose();frames.RemoveAt(last);
 previous.Dispose();previous=rolledBack;
 // With one frame left, it becomes a whole unsplit screen again and the bands reset.
 if(frames.Count==1){Bitmap merged=new Bitmap(previous);frames[0].Dispose();frames[0]=merged;if(footer!=null){footer.Dispose();footer=null;}fixedTop=fixedBottom=0;}
}
IEnumerable<Bitmap> OutputParts()
{foreach(Bitmap part in frames)yield return part;
 if(footer!=null)yield return footer;}
/// <summary>
/// Copies rows top to top+height, clipping each part to that window and stopping once past it.
/// </summary>
Bitmap RenderSlice(int top,int height)
{Bitmap output=new Bitmap(Width,height,PixelFormat.Format32bppArgb);
 try{using(Graphics g=Graphics.FromImage(output))
 {int y=0;
  foreach(Bitmap part in OutputParts())
  {int a=Math.Max(top,y),b=Math.Min(top+height,y+part.Height);
   if(b>a)g.DrawImage(part,new Rectangle(0,a-top,Width,b-a),new Rectangle(0,a-y,Width,b-a),GraphicsUnit.Pixel);
   y+=part.Height;if(y>=top+height)break;}}
 return output;}catch{output.Dispose();throw;}}
internal Bitmap Render(){return RenderSlice(0,Height);}
internal Bitmap Thumbnail(Size limit)
{if(limit.Width<1||limit.Height<1)throw new ArgumentOutOfRangeException("limit");
 // Never scales up.
 double scale=Math.Min(1,Math.Min(limit.Width/(double)Width,limit.Height/(double)Height));
 Bitmap output=new Bitmap(Math.Max(1,(int)Math.Round(Width*scale)),Math.Max(1,(int)Math.Round(Height*scale)),PixelFormat.Format32bppArgb);
 try{using(Graphics g=Graphics.FromImage(output))
 {g.Clear(Color.White);g.InterpolationMode=InterpolationMode.HighQualityBilinear;g.PixelOffsetMode=PixelOffsetMode.Half;
  int y=0;
  foreach(Bitmap part in OutputParts())
  {int top=(int)Math.Round(y*(double)output.Height/Height);y+=part.Height;
   int bottom=(int)Math.Round(y*(double)output.Height/Height);
   if(bottom>top)g.DrawImage(part,new Rectangle(0,top,output.Width,bottom-top),0,0,part.Width,part.Height,GraphicsUnit.Pixel);}}
 return output;}catch{output.Dispose();throw;}}
public void Dispose(){foreach(Bitmap part in OutputParts())part.Dispose();previous.Dispose();}
}
