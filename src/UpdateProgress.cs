/*
 * Shows update progress in a fixed dialog that cannot be closed until Finish is called. Report is
 * safe to call from a worker thread. The Cancel button, or closing the window when cancelling is
 * allowed, signals Cancellation, which the worker is expected to observe.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
namespace HouseholdLedger
{
    public sealed class UpdateProgress : Form
    {
        private readonly ProgressBar bar; private readonly Label label; private readonly Button cancel; private bool finished;
        public readonly CancellationTokenSource Cancellation;
        public UpdateProgress(string title,bool canCancel)
        {
            Text=title;ClientSize=new Size(620,235);Font=new Font("Yu Gothic UI",11F);BackColor=Theme.Background;ForeColor=Theme.Ink;StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;
            TableLayoutPanel p=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),ColumnCount=1,RowCount=4};
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));p.RowStyles.Add(new RowStyle(SizeType.AutoSize));p.RowStyles.Add(new RowStyle(SizeType.Percent,100F));p.RowStyles.Add(new RowStyle(SizeType.Absolute,26F));p.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            p.Controls.Add(Theme.Label(title,16F,true),0,0);label=Theme.Label("準備しています",11F,false);label.Dock=DockStyle.Fill;label.AutoSize=false;p.Controls.Add(label,0,1);
            bar=new ProgressBar{Dock=DockStyle.Top,Height=18,Maximum=100};p.Controls.Add(bar,0,2);
            cancel=Theme.Button("中止する",false);cancel.Enabled=canCancel;Cancellation=new CancellationTokenSource();
            cancel.Click+=delegate{Cancellation.Cancel();cancel.Enabled=false;label.Text="中止しています。現在の版を保持します。";};
            p.Controls.Add(cancel,0,3);Controls.Add(p);
            // Closing is refused until Finish; when cancelling is allowed, the close attempt also
            // requests cancellation.
            FormClosing+=(s,e)=>{if(!finished){if(canCancel)Cancellation.Cancel();e.Cancel=true;}};
        }
        public void Report(int percent,string text)
        {
            if(IsDisposed)return;
            // BeginInvoke queues the update to the UI thread without blocking the worker.
            if(InvokeRequired){BeginInvoke(new Action(()=>Report(percent,text)));return;}
            // Out-of-range values are clamped, so 120 shows as 100.
            bar.Value=Math.Max(0,Math.Min(100,percent));label.Text=text;
        }
        public void Finish(){finished=true;Close();}
        protected override void Dispose(bool disposing){if(disposing)Cancellation.Dispose();base.Dispose(disposing);}
    }
}
