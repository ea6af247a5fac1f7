/*
 * Shows a delayed help card beside registered controls within the host form. Entering a control
 * arms a 550 ms timer, and leaving it arms a 180 ms timer. The shared tick either shows the card
 * through ShowNow or hides it. The card, its close button and its fonts are built once and reused,
 * and resizing or deactivating the host hides the card.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
namespace HouseholdLedger {
public sealed class InAppHelp : IDisposable {
  private readonly Dictionary<Control,Tip> descriptions=new Dictionary<Control,Tip>();
  /// <summary>
  /// One timer serves both delays, and hidePending tells the tick which one has elapsed.
  /// </summary>
  private readonly Timer timer=new Timer{Interval=550};
  private readonly Form host; private Control target; private Tip current; private Panel popup; private Label titleLabel; private TextBox body; private bool enabled=true; private bool hidePending;
  private System.Drawing.Font titleFont;
  private System.Drawing.Font bodyFont;
  private readonly EventHandler hostHide, enter, leave;
  /// <summary>
  /// On a hide tick, the card stays open while the pointer is over it or back over the target, so
  /// moving from the control onto the card does not close it.
  /// </summary>
  public InAppHelp(Form form){host=form;hostHide=delegate{Hide();};enter=(s,e)=>{Tip t;if(descriptions.TryGetValue((Control)s,out t))Arm((Control)s,t.Title,t.Text);};leave=delegate{ScheduleHide();};host.Resize+=hostHide;host.Deactivate+=hostHide;timer.Tick+=delegate{timer.Stop();if(hidePending){var pt=host.PointToClient(Cursor.Position); if(popup!=null&&popup.Visible && popup.Bounds.Contains(pt))return; if(target!=null&&!target.IsDisposed && target.ClientRectangle.Contains(target.PointToClient(Cursor.Position)))return; Hide();}else ShowNow(target,current==null?"":current.Title,current==null?"":current.Text);};}
  public bool Active { get { return enabled; } set { enabled=value; if(!value)Hide(); } }
  public void SetToolTip(Control control,string text){ SetToolTip(control,string.IsNullOrWhiteSpace(control.AccessibleName)?control.Text:control.AccessibleName,text); }
  /// <summary>
  /// Mouse handlers are attached only on the first registration. Later calls just replace the
  /// entry, which MouseEnter reads afresh each time.
  /// </summary>
  public void SetToolTip(Control control,string title,string text){ if(!descriptions.ContainsKey(control)){control.MouseEnter+=enter;control.MouseLeave+=leave;} descriptions[control]=new Tip{Title=title,Text=text}; }
  public string GetToolTip(Control control){Tip t;return descriptions.TryGetValue(control,out t)?t.Text:"";}
  /// <summary>
  /// Blank text never arms the timer. Re-arming restarts the full 550 ms and cancels any pending
  /// hide.
  /// </summary>
  public void Arm(Control control,string title,string text){if(!enabled||string.IsNullOrWhiteSpace(text))return;target=control;current=new Tip{Title=title,Text=text};hidePending=false;timer.Stop();timer.Interval=550;timer.Start();}
  public void ScheduleHide(){hidePending=true;timer.Stop();timer.Interval=180;timer.Start();}
  public void Hide(){timer.Stop();if(popup!=null)popup.Visible=false;}
  /// <summary>
  /// force shows the card even when Active is off. The card is built on first use and added to the
  /// host's controls.
  /// </summary>
  public void ShowNow(Control control,string title,string text,bool force=false){if(!enabled&&!force||control==null||control.IsDisposed||host.IsDisposed||string.IsNullOrWhiteSpace(text))return;timer.Stop();hidePending=false;target=control;if(popup==null){popup=new SoftCard{Visible=false,Padding=new Padding(18),BackColor=Color.FromArgb(255,254,252)};var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2};layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));titleLabel=new Label{AutoSize=true,MaximumSize=new Size(400,0),ForeColor=Theme.Accent,Margin=new Padding(0,0,0,12)};body=new TextBox{ReadOnly=true,Multiline=true,WordWrap=true,ScrollBars=ScrollBars.Vertical,BorderStyle=BorderStyle.None,Dock=DockStyle.Fill,BackColor=popup.BackColor,ForeColor=Theme.Ink,TabStop=false};layout.Controls.Add(titleLabel,0,0);layout.Controls.Add(body,0,1);popup.Controls.Add(layout);popup.MouseLeave+=delegate{ScheduleHide();};body.MouseLeave+=delegate{ScheduleHide();};host.Controls.Add(popup);}
      // Right after creation the card holds only the layout, so the close button is added exactly
      // once.
      if (popup.Controls.Count == 1)
      {
        var close = new SoftButton { Text = "×", Width = 28, Height = 28, BackColor = popup.BackColor, ForeColor = Theme.Muted, FlatStyle = FlatStyle.Flat, TabStop=false };
        close.Click += delegate { Hide(); }; popup.Controls.Add(close); close.BringToFront();
        popup.Resize += delegate { close.Location = new Point(popup.Width - 40, 10); };
      }
      if (titleFont == null || Math.Abs(titleFont.Size - 13f * Theme.UiScale) > 0.01F)
      {
        var oldTitleFont=titleFont;
        titleFont = new Font("Yu Gothic UI", 13f * Theme.UiScale, FontStyle.Bold);
        titleLabel.Font = titleFont;
        // The old font is disposed only once the label no longer refers to it.
        if (oldTitleFont!=null&&!ReferenceEquals(titleLabel.Font,oldTitleFont)) oldTitleFont.Dispose();
      }
      if (bodyFont == null || Math.Abs(bodyFont.Size - 12f * Theme.UiScale) > 0.01F)
      {
        var oldBodyFont=bodyFont;
        bodyFont = new Font("Yu Gothic UI", 12f * Theme.UiScale);
        body.Font = bodyFont;
        if (oldBodyFont!=null&&!ReferenceEquals(body.Font,oldBodyFont)) oldBodyFont.Dispose();
      }
      // For example, a client width of 1000 and a UiScale of 1.5 cap the scale at 1.25, giving
      // width min(968, 462) = 462 and textWidth 420.
      int width=Math.Min(host.ClientSize.Width-32,(int)(370f*Math.Min(Theme.UiScale,1.25f))), textWidth=width-42;
      int titleHeight=TextRenderer.MeasureText(title,titleFont,new Size(textWidth,1000),TextFormatFlags.WordBreak).Height, bodyHeight=TextRenderer.MeasureText(text,bodyFont,new Size(textWidth-20,2000),TextFormatFlags.WordBreak).Height;
      // Height is at least 140 and at most 460, but the outer Min lets a short window shrink it
      // below 140.
      int height=Math.Min(Math.Min(460,host.ClientSize.Height-40),Math.Max(140,titleHeight+bodyHeight+64));
      popup.Size=new Size(width,height); titleLabel.MaximumSize=new Size(textWidth-30,0);
      titleLabel.Text=title; body.Text=text;
      Point p=host.PointToClient(control.PointToScreen(Point.Empty));
      // The card goes right of the control first. If that passes the 16 px margin, it goes to the
      // left. If that passes the left margin, it is placed against the right edge.
      int x=p.X+control.Width+12; if(x+width>host.ClientSize.Width-16)x=p.X-width-12; if(x<16)x=Math.Max(16,host.ClientSize.Width-width-16);
      // The top aligns with the control, clamped to stay 16 px inside the client area.
      int y=Math.Max(16,Math.Min(p.Y,host.ClientSize.Height-height-16));
      popup.Location=new Point(x,y); popup.Visible=true; popup.BringToFront(); }
  /// <summary>
  /// The handlers on the host and the registered controls are removed first, so a form that outlives
  /// the helper no longer reaches its disposed timer and card.
  /// </summary>
  public void Dispose(){host.Resize-=hostHide;host.Deactivate-=hostHide;foreach(var c in descriptions.Keys){c.MouseEnter-=enter;c.MouseLeave-=leave;}timer.Dispose();if(popup!=null)popup.Dispose();if(titleFont!=null)titleFont.Dispose();if(bodyFont!=null)bodyFont.Dispose();}
  private sealed class Tip { public string Title; public string Text; }
}}
