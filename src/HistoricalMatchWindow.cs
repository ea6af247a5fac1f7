/*
 * Lists the records in [begin, end) with what HistoricalComparison.Resolve makes of each, and lets the
 * user assign a record to a comparison item, exclude it, or return it to automatic matching. Only
 * HistoricalAssignments changes (record id to item id, "" for excluded, no key for automatic); the
 * records themselves stay as they are. The dialog result is OK when something changed.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace HouseholdLedger{
public sealed class HistoricalMatchWindow:Form{readonly LedgerStore store;readonly DateTime begin,end;readonly DataGridView grid=Theme.Grid();readonly ComboBox item=Theme.Combo();bool changed;
 public HistoricalMatchWindow(LedgerStore value,DateTime from,DateTime to){store=value;begin=from;end=to;Text="記録との対応を確認";Font=new Font("Yu Gothic UI",10*Theme.UiScale);BackColor=Theme.Background;StartPosition=FormStartPosition.CenterParent;ClientSize=new Size(1030,680);MinimumSize=new Size(900,600);ShowInTaskbar=false;HistoricalUi.ScaleGrid(grid);var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(22),ColumnCount=1,RowCount=4};root.RowStyles.Add(new RowStyle(SizeType.AutoSize));root.RowStyles.Add(new RowStyle(SizeType.AutoSize));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.AutoSize));root.Controls.Add(Theme.Label("記録と比較項目の対応（"+begin.ToString("yyyy/M")+"～"+end.AddDays(-1).ToString("yyyy/M")+"）",16,true),0,0);var intro=Theme.Label("未対応や複数の項目に当たる記録は、項目を選んで対応させるか、比較から除外します。元の記録は変更しません。",10);intro.MaximumSize=new Size(970,0);root.Controls.Add(intro,0,1);
  Theme.Column(grid,"date","日付",14,false);Theme.Column(grid,"merchant","店名",20,false);Theme.Column(grid,"content","購入内容",24,false);Theme.Column(grid,"amount","金額",14,true);Theme.Column(grid,"state","対応",28,false);root.Controls.Add(grid,0,2);
  item.Dock=DockStyle.None;item.Width=220;item.AccessibleName="対応させる比較項目";var assign=Theme.Button("この項目に対応させる",true);var exclude=Theme.Button("比較から除外");var automatic=Theme.Button("自動の対応に戻す");var back=Theme.Button("閉じる");root.Controls.Add(ActivationWindow.Actions(item,assign,exclude,automatic,back),0,3);Controls.Add(root);
  assign.Click+=(s,e)=>Safe(()=>{var chosen=item.SelectedItem as HistoricalItem??throw new InvalidOperationException("対応させる比較項目を選んでください。");Assign(chosen.Id);});exclude.Click+=(s,e)=>Safe(()=>Assign(""));automatic.Click+=(s,e)=>Safe(()=>Assign(null));
  back.Click+=(s,e)=>Close();FormClosing+=(s,e)=>DialogResult=changed?DialogResult.OK:DialogResult.Cancel;item.Items.AddRange(store.Data.HistoricalItems.Cast<object>().ToArray());if(item.Items.Count>0)item.SelectedIndex=0;Reload();}
 void Safe(Action action){try{action();}catch(Exception error){MessageBox.Show(this,error.Message,"確認してください",MessageBoxButtons.OK,MessageBoxIcon.Information);}}
 /// <summary>
 /// An item id assigns the record, "" excludes it and null removes the key, so the record is matched
 /// automatically again.
 /// </summary>
 void Assign(string itemId){if(grid.SelectedRows.Count==0)throw new InvalidOperationException("対応を変える記録の行を選んでください。");var id=(string)grid.SelectedRows[0].Tag;store.Change(d=>{if(itemId==null)d.HistoricalAssignments.Remove(id);else d.HistoricalAssignments[id]=itemId;});changed=true;Reload();foreach(DataGridViewRow row in grid.Rows)row.Selected=(string)row.Tag==id;}
 /// <summary>
 /// A manual entry shows as 手動 or 除外; otherwise one matching item is 自動, none is 未対応 and
 /// several are listed as 複数の項目に該当.
 /// </summary>
 void Reload(){grid.Rows.Clear();foreach(var e in store.Data.Expenses.Where(x=>x.Day>=begin&&x.Day<end).OrderBy(x=>x.Date)){bool excluded;var found=HistoricalComparison.Resolve(store.Data,e,out excluded);var matches=store.Data.HistoricalItems.Where(i=>HistoricalComparison.Matches(i,e)).ToList();string state=store.Data.HistoricalAssignments.ContainsKey(e.Id)?(excluded?"除外（比較に含めない）":found==null?"未対応":"手動："+found.Name):found!=null?"自動："+found.Name:matches.Count==0?"未対応":"要確認：複数の項目に該当（"+string.Join("・",matches.Select(m=>m.Name))+"）";int row=grid.Rows.Add(e.Date,e.Merchant,e.Content,Theme.Yen(e.Amount),state);grid.Rows[row].Tag=e.Id;}grid.ClearSelection();}
}}
