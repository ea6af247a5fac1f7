/*
 * Draws a horizontal bar chart of percentage changes around a central zero axis, one row per
 * ComparisonRow. Each row gets a name on the left, a bar scaled against the largest absolute rate
 * (never less than 100), and the signed percentage in a right-hand column. Rows with no rate get a
 * muted note instead of a bar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace HouseholdLedger {
  public sealed class RateBars : Control {
    public List<ComparisonRow> Rows=new List<ComparisonRow>();
    public RateBars(){DoubleBuffered=true;BackColor=Color.White;Dock=DockStyle.Top;Height=300;}
    protected override void OnPaint(PaintEventArgs e){
      base.OnPaint(e);
      var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;
      if(Rows.Count==0){g.DrawString("比較する記録がまだありません。",Font,Brushes.Gray,20,25);return;}
      const int rowH=42;
      int labelW=150;
      int valueW=120;
      float leftRight=labelW+12;
      float rightLeft=Width-valueW;
      float mid=(leftRight+rightLeft)/2;
      float half=(rightLeft-leftRight)/2-12;
      // The floor of 100 keeps small changes from filling the whole half-width, while a rate of
      // 250 raises the scale so that row reaches the edge. Example: at width 800, mid is 421 and
      // half is 247, so +50 against a peak of 100 draws a 123.5 px bar.
      decimal peak=Math.Max(100,Rows.Where(r=>r.Rate.HasValue).Select(r=>Math.Abs(r.Rate.Value)).DefaultIfEmpty(100).Max());
      using(var p=new Pen(Theme.Line))g.DrawLine(p,mid,12,mid,Rows.Count*rowH+12);
      using(var nameBrush=new SolidBrush(Theme.Ink))using(var mutedBrush=new SolidBrush(Theme.Muted)){
        using(var sf=new StringFormat{Trimming=StringTrimming.EllipsisCharacter,FormatFlags=StringFormatFlags.NoWrap}){
          for(int i=0;i<Rows.Count;i++){
            var r=Rows[i];
            float y=12+i*rowH;
            g.DrawString(r.Name,Font,nameBrush,new RectangleF(8,y+6,labelW-8,30),sf);
            if(r.Rate.HasValue){
              // Math.Max(0,half) keeps a very narrow control from producing a negative width.
              float w=(float)(Math.Abs(r.Rate.Value)/peak)*Math.Max(0,half);
              using(var brush=new SolidBrush(r.Rate.Value>0?Color.FromArgb(205,137,104):Color.FromArgb(91,146,124)))
                g.FillRectangle(brush,r.Rate.Value<0?mid-w:mid,y+5,Math.Max(w,1),23);
              string text=(r.Rate.Value>0?"+":"")+r.Rate.Value.ToString("0.0")+" %";
              g.DrawString(text,Font,nameBrush,rightLeft+8,y+6);
            }else g.DrawString("比較元0円：算出不可",Font,mutedBrush,new RectangleF(mid+8,y+6,Width-mid-12,32));
          }
        }
      }
    }
  }
}
