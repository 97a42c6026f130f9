/*
 * Custom WinForms controls and two secondary windows for a radio receiver display. These include
 * an analog VU meter, twin segmented level bars, a timer-driven scrolling text band, a message log
 * window that hides rather than closes, and a history browser that turns saved PNGs into
 * thumbnails. They also include a logo image control and a skull emblem drawn from vectors.
 * VuMeter keeps two values: SetLevel stores a target, and the needle only moves when the caller
 * keeps calling Advance. Colors and label helpers come from Theme, and file locations from
 * Settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace GartaNia {
 public sealed class VuMeter:Control {
  /// <summary>
  /// dB values printed on the meter face, spaced evenly around the arc no matter how far apart
  /// their dB values are; PositionFor interpolates between neighbouring marks.
  /// </summary>
  static readonly int[] marks=new int[]{-40,-20,-10,-7,-5,-3,0,3};
  float target,value;public string Channel="LEFT";
  public VuMeter(){DoubleBuffered=true;}
  /// <summary>
  /// Turns RMS into dB plus 18, then interpolates linearly inside the matching segment and divides
  /// by the 7 segments to get 0..1. Example: rms 0.1 gives -20+18 = -2 dB, which falls between -3
  /// and 0, so the result is (5 + 1/3)/7 ≈ 0.762. NaN, zero or negative input gives 0, and anything
  /// above +3 dB gives 1.
  /// </summary>
  static float PositionFor(float rms){if(float.IsNaN(rms)||rms<=0)return 0;double db=20*Math.Log10(rms)+18;if(db<=marks[0])return 0;for(int i=1;i<marks.Length;i++)if(db<=marks[i])return(float)((i-1+(db-marks[i-1])/(marks[i]-marks[i-1]))/(marks.Length-1));return 1;}
  /// <summary>
  /// Only the target changes here; the displayed value catches up over later Advance calls.
  /// </summary>
  public void SetLevel(float rms,float peakValue){target=PositionFor(rms);}
  /// <summary>
  /// Each call closes 38% of the remaining gap when rising and 9% when falling, so the needle rises
  /// fast and falls slowly. When the target is zero, the value snaps to 0 once it is tiny, so the
  /// needle stops.
  /// </summary>
  public void Advance(){value+=(target-value)*(target>value?0.38f:.09f);if(value<0.0001f&&target==0)value=0;Invalidate();}
  /// <summary>
  /// Everything is drawn on a 280×185 design canvas, scaled evenly and centered. The needle pivots
  /// at (140,151) with radius 108.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;float scale=Math.Min(Width/280f,Height/185f);g.TranslateTransform((Width-280*scale)/2,(Height-185*scale)/2);g.ScaleTransform(scale,scale);using(var border=new Pen(Color.FromArgb(91,102,108),2))g.DrawRectangle(border,2,2,275,151);using(var back=new LinearGradientBrush(new Rectangle(6,6,268,144),Color.FromArgb(237,207,142),Color.FromArgb(186,140,63),90))g.FillRectangle(back,6,6,268,144);float cx=140,cy=151,r=108;
   // 39 ticks sit 2.65° apart, from -140° to about -39°, with y pointing down. Every fifth tick is
   // longer and thicker, and ticks after index 29 are red.
   for(int i=0;i<=38;i++){double a=(-140+i*2.65)*Math.PI/180;bool major=i%5==0;using(var p=new Pen(i>29?Color.FromArgb(154,39,23):Color.FromArgb(34,30,24),major?2:1))g.DrawLine(p,cx+(float)Math.Cos(a)*(r-(major?11:6)),cy+(float)Math.Sin(a)*(r-(major?11:6)),cx+(float)Math.Cos(a)*r,cy+(float)Math.Sin(a)*r);}
   // Labels sit at radius 125, spread evenly over 93.6° and centered on their measured size.
   // Positive values get a leading plus sign.
   using(var small=new Font("Segoe UI",12,FontStyle.Regular,GraphicsUnit.Pixel))using(var black=new SolidBrush(Color.FromArgb(34,30,24))){for(int j=0;j<marks.Length;j++){double a=(-140+j*93.6/(marks.Length-1))*Math.PI/180;string label=marks[j]>0?"+"+marks[j]:marks[j].ToString();SizeF sz=g.MeasureString(label,small);g.DrawString(label,small,black,cx+(float)Math.Cos(a)*125-sz.Width/2,cy+(float)Math.Sin(a)*125-sz.Height/2);}using(var brand=new Font("Segoe UI",19,FontStyle.Bold,GraphicsUnit.Pixel))g.DrawString("VU",brand,black,125,93);}
   // The needle maps value 0..1 onto the same 93.6° span as the labels, so a PositionFor result
   // lands on the matching dB label. The channel name is centered below the dial at y 161.
   double angle=(-140+value*93.6)*Math.PI/180;using(var needle=new Pen(Color.FromArgb(28,27,24),2))g.DrawLine(needle,cx,cy,cx+(float)Math.Cos(angle)*103,cy+(float)Math.Sin(angle)*103);using(var hub=new SolidBrush(Color.FromArgb(29,31,31)))g.FillEllipse(hub,cx-15,cy-9,30,18);using(var channelFont=new Font("Segoe UI",13,FontStyle.Regular,GraphicsUnit.Pixel))using(var letters=new SolidBrush(Theme.Text)){SizeF z=g.MeasureString(Channel,channelFont);g.DrawString(Channel,channelFont,letters,(280-z.Width)/2,161);}}
 }
 public sealed class LevelBars:Control{public float LeftLevel,RightLevel;public LevelBars(){DoubleBuffered=true;}
  /// <summary>
  /// Each row has 30 segments covering -50 to 0 dB. The level is clamped to 0.0001 before the
  /// logarithm so that zero does not produce negative infinity. Example: level 0.1 is -20 dB, and
  /// (−20+50)/50·30 lights 18 segments, all green. Segments above index 21 are gold and above 26
  /// are red. Segment width never drops below 2 px.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e){int count=30,gap=3,w=Math.Max(2,(Width-20)/count-gap);for(int c=0;c<2;c++)for(int i=0;i<count;i++){float level=c==0?LeftLevel:RightLevel;bool active=i<Math.Max(0,(20*Math.Log10(Math.Max(.0001,level))+50)/50*count);var col=active?(i>26?Color.FromArgb(233,62,41):i>21?Theme.Gold:Color.FromArgb(113,205,39)):Color.FromArgb(44,51,53);using(var b=new SolidBrush(col))e.Graphics.FillRectangle(b,10+i*(w+gap),8+c*16,w,12);}}}
 /// <summary>
 /// x is the current left edge of the scrolling text in pixels.
 /// </summary>
 public sealed class MessageTicker:Control{readonly Timer timer=new Timer{Interval=30};float x;string message="Waiting for station messages";public int Speed=55;public bool EnabledMessages=true;
  /// <summary>
  /// Each 30 ms tick moves the text left by Speed·0.03 px. Once the text is fully off the left
  /// side, it restarts at the right edge. Scrolling pauses while EnabledMessages is false.
  /// </summary>
  public MessageTicker(){DoubleBuffered=true;timer.Tick+=delegate{if(!EnabledMessages)return;x-=Speed*0.03f;if(x+TextRenderer.MeasureText(message,Font).Width<0)x=Width;Invalidate();};timer.Start();Font=new Font("Segoe UI",11);Height=68;}
  /// <summary>
  /// A new message starts scrolling in from the right edge.
  /// </summary>
  public void SetMessage(string s){message=s;x=Width;Invalidate();}
  /// <summary>
  /// Text narrower than the control minus 24 px stays still at x 12, and only longer text uses the
  /// scroll position. The clip keeps the moving text inside the band below the header.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e){using(var b=new SolidBrush(Color.FromArgb(3,8,12)))e.Graphics.FillRectangle(b,ClientRectangle);using(var pen=new Pen(Color.FromArgb(76,103,124)))e.Graphics.DrawRectangle(pen,0,0,Width-1,Height-1);using(var small=new Font("Segoe UI",9,FontStyle.Bold))using(var gold=new SolidBrush(Theme.Gold))e.Graphics.DrawString("GARTANIA / LIVE TEXT",small,gold,12,7);Rectangle clip=new Rectangle(10,29,Width-20,30);e.Graphics.SetClip(clip);using(var b=new SolidBrush(Theme.Gold)){string m=EnabledMessages?message:"Station message display disabled";var w=TextRenderer.MeasureText(m,Font).Width;e.Graphics.DrawString(m,Font,b,w<Width-24?12:x,33);}e.Graphics.ResetClip();}
  /// <summary>
  /// The timer is owned here, so it is disposed together with the control.
  /// </summary>
  protected override void Dispose(bool d){if(d)timer.Dispose();base.Dispose(d);}}
 public sealed class MessageForm:Form{readonly ListBox list=new ListBox{Dock=DockStyle.Fill,BackColor=Color.FromArgb(7,15,20),ForeColor=Theme.Text,HorizontalScrollbar=true,IntegralHeight=false};readonly TextBox full=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BackColor=Theme.Panel,ForeColor=Theme.Text,BorderStyle=BorderStyle.FixedSingle};
  /// <summary>
  /// Closing by the user only hides the window, so the same instance and its message list survive.
  /// Other close reasons go ahead normally.
  /// </summary>
  public MessageForm(){Text="Text Messages / Announcements";Theme.Apply(this);ClientSize=new Size(620,320);MinimumSize=new Size(420,280);var panel=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(10),RowCount=2,ColumnCount=1};panel.RowStyles.Add(new RowStyle(SizeType.Percent,55));panel.RowStyles.Add(new RowStyle(SizeType.Percent,45));panel.Controls.Add(list,0,0);panel.Controls.Add(full,0,1);Controls.Add(panel);list.SelectedIndexChanged+=delegate{if(list.SelectedItem!=null)full.Text=list.SelectedItem.ToString();};FormClosing+=delegate(object s,FormClosingEventArgs e){if(e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();}};}
  /// <summary>
  /// Newest entries go on top with a time stamp, and the list is capped at 200 by dropping the
  /// bottom entry. Selecting index 0 fires SelectedIndexChanged, which shows the new text in the
  /// lower box.
  /// </summary>
  public void Add(string text){list.Items.Insert(0,DateTime.Now.ToString("HH:mm:ss")+"  "+text);if(list.Items.Count>200)list.Items.RemoveAt(list.Items.Count-1);list.SelectedIndex=0;} }
 /// <summary>
 /// PNGs are listed newest first by write time. Each is stretched to 160×120 on black, copied, and
 /// tracked in owned so the form can dispose it later. Files that fail to load are logged and
 /// skipped. The caption adds partial or damaged based on the file name. The item Tag stores the
 /// full path that double-click passes to open. A hint label appears when nothing loaded.
 /// </summary>
 public sealed class HistoryForm:Form{readonly List<Bitmap> owned=new List<Bitmap>();readonly ImageList thumbnails=new ImageList{ImageSize=new Size(160,120),ColorDepth=ColorDepth.Depth32Bit};public HistoryForm(Action<string> open){Theme.Apply(this);Text="Transmission History";ClientSize=new Size(640,450);MinimumSize=new Size(420,320);var list=new ListView{Dock=DockStyle.Fill,View=View.LargeIcon,LargeImageList=thumbnails,BackColor=Theme.Background,ForeColor=Theme.Text,MultiSelect=false};Controls.Add(list);string folder=Path.Combine(Settings.DataFolder,"History");if(Directory.Exists(folder)){var files=new DirectoryInfo(folder).GetFiles("*.png");Array.Sort(files,delegate(FileInfo a,FileInfo b){return b.LastWriteTime.CompareTo(a.LastWriteTime);});foreach(var file in files){try{using(var original=Image.FromFile(file.FullName))using(var thumb=new Bitmap(160,120)){using(var g=Graphics.FromImage(thumb)){g.Clear(Color.Black);g.InterpolationMode=InterpolationMode.HighQualityBicubic;g.DrawImage(original,new Rectangle(0,0,160,120));}var copy=new Bitmap(thumb);owned.Add(copy);thumbnails.Images.Add(copy);list.Items.Add(new ListViewItem(file.LastWriteTime.ToString("MMM d  HH:mm:ss")+"\nRobot 36"+(file.Name.Contains("partial")?" · partial":file.Name.Contains("damaged")?" · damaged":""),thumbnails.Images.Count-1){Tag=file.FullName});}}catch(Exception ex){Log.Write("History thumbnail: "+ex.Message);}}}if(list.Items.Count==0){var empty=Theme.Label("Received images appear here. The latest 50 pictures are kept locally.",10);empty.Dock=DockStyle.Top;empty.Height=60;empty.Padding=new Padding(12);Controls.Add(empty);empty.BringToFront();}list.DoubleClick+=delegate{if(list.SelectedItems.Count>0)open((string)list.SelectedItems[0].Tag);};}
  /// <summary>
  /// Disposes the image list and every thumbnail copy created in the constructor.
  /// </summary>
  protected override void Dispose(bool d){if(d){thumbnails.Dispose();foreach(var bitmap in owned)bitmap.Dispose();}base.Dispose(d);}}
 /// <summary>
 /// Image.FromFile keeps the file open until the image is disposed.
 /// </summary>
 public sealed class StationLogo:Control{readonly Image logo;public StationLogo(string path){SetStyle(ControlStyles.SupportsTransparentBackColor,true);DoubleBuffered=true;BackColor=Color.Transparent;logo=Image.FromFile(path);AccessibleName="GartaNia logo";}
  /// <summary>
  /// The logo keeps its aspect ratio and fits inside a 2 px inset. It is left-aligned at x 2 and
  /// vertically centered. Math.Max(1,…) keeps the scale positive when the control is tiny.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e){float scale=Math.Min((float)Math.Max(1,Width-4)/logo.Width,(float)Math.Max(1,Height-4)/logo.Height);e.Graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;e.Graphics.DrawImage(logo,new RectangleF(2,(Height-logo.Height*scale)/2,logo.Width*scale,logo.Height*scale));}
  protected override void Dispose(bool d){if(d)logo.Dispose();base.Dispose(d);}}

 // Vector skull and earphones drawn in code at any size; no separately maintained bitmap.
 public sealed class PirateEmblem:Control{
  public PirateEmblem(){SetStyle(ControlStyles.SupportsTransparentBackColor,true);DoubleBuffered=true;BackColor=Color.Transparent;AccessibleName="Pirate radio skull with headphones and crossbones";}
  /// <summary>
  /// Drawn on an 80×90 design canvas, scaled evenly and centered in the control.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;float scale=Math.Min(Width/80f,Height/90f);g.TranslateTransform((Width-80*scale)/2,(Height-90*scale)/2);g.ScaleTransform(scale,scale);
   // Two crossing strokes with round caps form the crossbones below the skull.
   using(var pen=new Pen(Color.FromArgb(220,228,235),4)){pen.StartCap=pen.EndCap=LineCap.Round;g.DrawLine(pen,17,72,63,85);g.DrawLine(pen,17,85,63,72);}
   // A small disc at each of the four stroke ends forms the bone knobs.
   using(var bone=new SolidBrush(Color.FromArgb(227,235,242)))foreach(var p in new Point[]{new Point(17,72),new Point(63,85),new Point(17,85),new Point(63,72)})g.FillEllipse(bone,p.X-3,p.Y-3,6,6);
   // A Bézier dome for the cranium narrows through two curves into a rectangular jaw from y 55 to
   // 67.
   using(var skull=new GraphicsPath()){skull.AddBezier(20,43,13,12,67,12,60,43);skull.AddBezier(60,43,58,51,54,53,51,55);skull.AddLine(51,55,51,67);skull.AddLine(51,67,29,67);skull.AddLine(29,67,29,55);skull.AddBezier(29,55,23,53,21,49,20,43);skull.CloseFigure();using(var fill=new SolidBrush(Color.FromArgb(231,237,242)))g.FillPath(fill,skull);}
   using(var dark=new SolidBrush(Color.FromArgb(5,10,15))){g.FillEllipse(dark,25,35,13,11);g.FillEllipse(dark,43,35,13,11);g.FillPolygon(dark,new Point[]{new Point(40,46),new Point(35,54),new Point(45,54)});}
   using(var lines=new Pen(Color.FromArgb(35,48,57),1.4f)){g.DrawLine(lines,29,59,51,59);for(int tooth=33;tooth<51;tooth+=5)g.DrawLine(lines,tooth,58,tooth,67);}
   // The headband is the upper half of a 64 px circle, from 180° through 180°.
   using(var band=new Pen(Color.FromArgb(140,199,226),4))g.DrawArc(band,8,8,64,64,180,180);
   using(var cups=new SolidBrush(Color.FromArgb(49,72,89))){g.FillRectangle(cups,7,34,11,24);g.FillRectangle(cups,62,34,11,24);}
   // The ear cups are outlined in Theme.Signal after filling, so the outline stays on top.
   using(var signal=new Pen(Theme.Signal,1.3f)){g.DrawRectangle(signal,7,34,11,24);g.DrawRectangle(signal,62,34,11,24);}}}
}
