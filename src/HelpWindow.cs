/*
 * Provides a read-only help dialog and a donut chart control that draws each row's share of a
 * total; both take their colours from Theme.
 */
namespace HouseholdLedger;
using System; using System.Collections.Generic; using System.Drawing; using System.Windows.Forms;
/// <summary>
/// Three rows: the title and close button size to their content while the text box takes the rest;
/// the close button is both Accept and Cancel button, so Enter and Esc close the dialog.
/// </summary>
public sealed class HelpWindow:Form{public HelpWindow(string title,string text){Text=title;Font=new Font("Yu Gothic UI",10F*Theme.UiScale);BackColor=Color.White;ForeColor=Theme.Ink;StartPosition=FormStartPosition.CenterParent;ClientSize=new Size((int)(540F*Theme.UiScale),(int)(330F*Theme.UiScale));MinimumSize=new Size(450,280);ShowInTaskbar=false;MinimizeBox=false;MaximizeBox=false;var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),ColumnCount=1,RowCount=3};root.RowStyles.Add(new RowStyle(SizeType.AutoSize));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.AutoSize));root.Controls.Add(Theme.Label(title,15,true),0,0);var body=new TextBox{Text=text,ReadOnly=true,Multiline=true,Dock=DockStyle.Fill,BorderStyle=BorderStyle.None,BackColor=Color.White,ForeColor=Theme.Ink,ScrollBars=ScrollBars.Vertical,Margin=new Padding(0,14,0,14),TabStop=false};root.Controls.Add(body,0,1);var close=Theme.Button("閉じる",true);close.Anchor=AnchorStyles.Right;close.Click+=(s,e)=>Close();root.Controls.Add(close,0,2);Controls.Add(root);AcceptButton=close;CancelButton=close;}}
/// <summary>
/// Callers set Total and Rows directly; setting them does not repaint, so the control must be
/// invalidated afterwards.
/// </summary>
public sealed class Donut:Control{public decimal Total;public List<TotalRow>Rows=new List<TotalRow>();public Donut(){DoubleBuffered=true;BackColor=Color.White;Dock=DockStyle.Fill;MinimumSize=new Size(220,170);}
 /// <summary>
 /// Each slice sweeps Amount/Total×360 degrees clockwise from twelve o'clock, e.g. 2500 of 10000
 /// gives 90; colours cycle through the eight palette entries, and a Total that is not positive
 /// skips the slices, leaving only the base ring and avoiding a division by zero.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);Graphics g=e.Graphics;g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;float size=Math.Max(80,Math.Min(Width-36,Height-44));float x=(Width-size)/2;float y=(Height-size)/2;RectangleF r=new RectangleF(x,y,size,size);using(SolidBrush ring=new SolidBrush(Theme.Line))g.FillEllipse(ring,r);if(Total>0){float start=-90F;for(int i=0;i<Rows.Count;i++){float sweep=(float)(Rows[i].Amount/Total*360m);using(SolidBrush b=new SolidBrush(Theme.Palette[i%Theme.Palette.Length]))g.FillPie(b,x,y,size,size,start,sweep);start+=sweep;}}
  // A white circle 66% of the diameter turns the disc into a ring; when Total is not positive,
  // EmptyText and EmptyCaption replace the amount, with built-in text when they are null.
  float hole=size*0.66F;using(SolidBrush center=new SolidBrush(Color.White))g.FillEllipse(center,x+((size-hole)/2),y+((size-hole)/2),hole,hole);using(StringFormat f=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center})using(SolidBrush ink=new SolidBrush(Theme.Ink))using(SolidBrush sub=new SolidBrush(Theme.Muted))using(Font bold=new Font("Yu Gothic UI",size<280?14:18,FontStyle.Bold))using(Font small=new Font("Yu Gothic UI",10)){g.DrawString(Total>0?Theme.Yen(Total):EmptyText??"記録はまだありません",bold,ink,new RectangleF(x,y+size*.38F,size,size*.22F),f);g.DrawString(Total>0?"選択した期間の支出":EmptyCaption??"入力するとグラフが表示されます",small,sub,new RectangleF(x,y+size*.55F,size,size*.14F),f);}}
 public string EmptyText,EmptyCaption;}
