/*
 * The small controls the windows are built from: pages switched by a row of buttons, and the soft
 * button, card, toggle, radio choice, memo box and picture that Theme and the windows create.
 */
namespace HouseholdLedger;
using System; using System.Drawing; using System.Windows.Forms;
/// <summary>
/// A tab control whose tabs are drawn as buttons; the selected page is pale with accent text, and with
/// PrimaryFirst the first button is drawn in the accent colour. RefreshButtons resizes the buttons after
/// the font changes.
/// </summary>
public class ButtonPages:TabControl{public bool PrimaryFirst;public ButtonPages(){DrawMode=TabDrawMode.OwnerDrawFixed;SizeMode=TabSizeMode.Normal;RefreshButtons();}
 public void RefreshButtons(){ItemSize=new Size(0,Font.Height+Padding.Y*2);Invalidate();}
 protected override void OnFontChanged(EventArgs e){base.OnFontChanged(e);RefreshButtons();}
 protected override void OnDrawItem(DrawItemEventArgs e){bool selected=e.Index==SelectedIndex,primary=PrimaryFirst&&e.Index==0;using(var back=new SolidBrush(primary?Theme.Accent:selected?Theme.Pale:Color.White))e.Graphics.FillRectangle(back,e.Bounds);TextRenderer.DrawText(e.Graphics,TabPages[e.Index].Text,Font,e.Bounds,primary?Color.White:selected?Theme.Accent:Theme.Ink,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);}}
public class ButtonPage:TabPage{public ButtonPage(string text):base(text){}}
public class SoftButton:Button{}
public class SoftCard:Panel{}
public class SoftToggle:CheckBox{}
public class SoftRadio:RadioButton{}
/// <summary>
/// A multi-line box that shows its vertical scroll bar only while the text is taller than the box.
/// </summary>
public class AutoScrollMemo:TextBox{
 void Fit(){if(!Multiline)return;int height=TextRenderer.MeasureText(Text+" ",Font,new Size(Math.Max(1,ClientSize.Width-4),int.MaxValue),TextFormatFlags.WordBreak|TextFormatFlags.TextBoxControl).Height;var bars=height>ClientSize.Height?ScrollBars.Vertical:ScrollBars.None;if(ScrollBars!=bars)ScrollBars=bars;}
 protected override void OnTextChanged(EventArgs e){base.OnTextChanged(e);Fit();}
 protected override void OnResize(EventArgs e){base.OnResize(e);Fit();}}
/// <summary>
/// A small soft picture named by Art; a name with no drawing stays a blank placeholder.
/// </summary>
public class GentleArt:Control{public readonly string Art;public GentleArt(string art){Art=art;DoubleBuffered=true;}
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);var g=e.Graphics;g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;int s=Math.Min(Width,Height)-8;if(s<8)return;float x=(Width-s)/2f,y=(Height-s)/2f;using(var pale=new SolidBrush(Theme.Pale))g.FillEllipse(pale,x,y,s,s);using(var accent=new SolidBrush(Theme.Accent)){if(Art=="wallet"){g.FillRectangle(accent,x+s*.22f,y+s*.34f,s*.56f,s*.36f);using(var white=new SolidBrush(Color.White))g.FillEllipse(white,x+s*.6f,y+s*.47f,s*.1f,s*.1f);}else if(Art=="shopping"){g.FillRectangle(accent,x+s*.28f,y+s*.4f,s*.44f,s*.34f);using(var pen=new Pen(Theme.Accent,Math.Max(2,s/20f)))g.DrawArc(pen,x+s*.38f,y+s*.26f,s*.24f,s*.28f,180,180);}}}}
