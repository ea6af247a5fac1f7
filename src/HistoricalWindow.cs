/*
 * Provides a dialog for entering, listing, editing and deleting past amounts per comparison item,
 * for one month or a twelve-month fiscal total, all held in the shared LedgerStore. The
 * constructor builds the input row, the buttons and a grid whose rows carry their HistoricalAmount
 * in Tag; selecting a row copies it into the inputs and records its Id in editing, so Save updates
 * that record rather than adding one. Four flags coordinate the handlers: loading mutes change
 * events during programmatic updates, dirty marks unsaved input that LeaveInput asks to discard,
 * editing holds the selected Id, and changed decides the dialog result on close.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace HouseholdLedger{
/// <summary>
/// LastSaved holds the last amount written by Save; SelectOnShown names an amount Id whose row is
/// selected, and so loaded for editing, once the window is shown.
/// </summary>
public sealed class HistoricalWindow:Form{readonly LedgerStore store;readonly ComboBox unit=Theme.Combo(),item=Theme.Combo(),periodMonth=Theme.Combo();readonly NumericUpDown periodYear=new NumericUpDown{Minimum=1900,Maximum=9997,Dock=DockStyle.Fill};readonly TextBox amount=Theme.TextBox(),memo=Theme.TextBox();readonly DataGridView grid=Theme.Grid();readonly Label hint=Theme.Label("",10,false);bool loading,dirty,changed;string editing;public HistoricalAmount LastSaved;public string SelectOnShown;
 /// <summary>
 /// Switching to fiscal total moves the month to the store's fiscal start month, but not while
 /// loading, so a selected row keeps its stored month.
 /// </summary>
 public HistoricalWindow(LedgerStore value){store=value;Text="過去の金額を入力・編集";Font=new Font("Yu Gothic UI",10*Theme.UiScale);BackColor=Theme.Background;StartPosition=FormStartPosition.CenterParent;ClientSize=new Size(1030,720);MinimumSize=new Size(900,650);ShowInTaskbar=false;HistoricalUi.ScaleGrid(grid);var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(22),ColumnCount=1,RowCount=6};root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));for(int i=0;i<6;i++)root.RowStyles.Add(new RowStyle(i==4?SizeType.Percent:SizeType.AutoSize,i==4?100:0));root.Controls.Add(Theme.Label("使い始める前の金額を残す",18,true),0,0);var intro=Theme.Label("電気代・水道代などを、月別または年度合計で入力できます。日々の支出や予算には加算しません。\n空欄は未入力です。実際に0円だった場合は「0」を保存してください。年度合計と月別の重複入力はできません。",10,false);intro.MaximumSize=new Size(970,0);root.Controls.Add(intro,0,1);var form=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=5};foreach(var width in new[]{19,15,17,27,22})form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,width));unit.Items.AddRange(new object[]{"月別","年度合計"});unit.SelectedIndex=0;periodMonth.Items.AddRange(Enumerable.Range(1,12).Select(i=>(object)(i+"月")).ToArray());periodYear.Value=DateTime.Today.Year;periodMonth.SelectedIndex=DateTime.Today.Month-1;unit.SelectedIndexChanged+=(s,e)=>{if(!loading&&unit.SelectedIndex==1)periodMonth.SelectedIndex=store.Settings.FiscalStartMonth-1;};var controls=new Control[]{unit,periodYear,periodMonth,item,amount};var labels=new[]{"入力する単位","年（開始年）","月（開始月）","項目","金額（円）"};for(int i=0;i<5;i++){form.Controls.Add(Theme.Label(labels[i],9,false),i,0);controls[i].AccessibleName=labels[i];controls[i].Margin=new Padding(0,3,12,6);form.Controls.Add(controls[i],i,1);}form.Controls.Add(Theme.Label("メモ（任意）",9,false),0,2);form.Controls.Add(memo,1,2);form.SetColumnSpan(memo,4);root.Controls.Add(form,0,2);
  var buttons=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Top};Button save=Theme.Button("金額を保存",true),clear=Theme.Button("新しい入力"),remove=Theme.Button("選んだ金額を削除"),addItem=Theme.Button("比較項目を追加・編集");buttons.Controls.AddRange(new Control[]{save,clear,remove,addItem});root.Controls.Add(buttons,0,3);
  Theme.Column(grid,"period","対象の期間",30,false);Theme.Column(grid,"item","項目",20,false);Theme.Column(grid,"amount","金額",19);Theme.Column(grid,"note","メモ",31,false);root.Controls.Add(grid,0,4);
  var footer=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Top};var back=Theme.Button("比較画面へ戻る",true);footer.Controls.Add(back);hint.MaximumSize=new Size(760,0);footer.Controls.Add(hint);root.Controls.Add(footer,0,5);Controls.Add(root);
  HistoricalUi.Help(this,store,new Control[]{save,clear,remove,back},new[]{"選んだ月または年度の金額を保存します。行を選んで編集中の場合は、その1件を更新します。","新しい過去の金額を入力します。編集中の入力は先に保存するか、確認して破棄します。","選んだ行の比較用金額を削除します。日々の支出や現在の記録は残ります。","比較画面へ戻ります。保存した金額で比較できます。未保存の入力があれば確認します。"});
  // Only user edits set dirty; code that fills the inputs runs with loading set, so it never marks
  // the input unsaved.
  foreach(var c in new Control[]{unit,periodYear,periodMonth,item,amount,memo})c.TextChanged+=(s,e)=>{if(!loading)dirty=true;};periodYear.ValueChanged+=(s,e)=>{if(!loading)dirty=true;};
  HistoricalUi.Help(this,store,new Control[]{unit,periodYear,periodMonth,item,amount,memo,addItem},new[]{"月別は1か月分、年度合計は開始月から12か月分です。月別と年度合計を重ねて保存することはできません。","金額が分かっている過去の年を入力します。年度合計では、年度が始まる年を選びます。","月別は対象の月、年度合計は12か月の期間が始まる月を選びます。","電気代・水道代などを選びます。自由項目は比較項目の追加・編集で作れます。","0円だった場合は0を入れます。空欄のままは保存できません。未入力の金額は比較で0円にしません。","任意のメモです。過去の金額の一覧とバックアップに保存します。","項目を追加し、今の家計簿のどの記録をその項目として比べるか設定できます。"});
  // The item editor may add or change items, so items and grid are reloaded and changed is set,
  // but only when it returns OK.
  save.Click+=(s,e)=>Safe(Save);clear.Click+=(s,e)=>{if(LeaveInput())Clear();};remove.Click+=(s,e)=>Safe(Remove);back.Click+=(s,e)=>Close();addItem.Click+=(s,e)=>{if(!LeaveInput())return;using(var d=new HistoricalItemWindow(store))if(d.ShowDialog(this)==DialogResult.OK){changed=true;ReloadItems();ReloadGrid();}};
  // The row's fields are copied inside a loading block so no handler marks them dirty; Months of
  // 12 selects fiscal total, and the amount is written with no decimals.
  grid.SelectionChanged+=(s,e)=>{if(loading||grid.SelectedRows.Count==0||!LeaveInput())return;var r=(HistoricalAmount)grid.SelectedRows[0].Tag;loading=true;editing=r.Id;unit.SelectedIndex=r.Months==12?1:0;periodYear.Value=r.Begin.Year;periodMonth.SelectedIndex=r.Begin.Month-1;item.SelectedItem=item.Items.Cast<HistoricalItem>().First(i=>i.Id==r.ItemId);amount.Text=r.Amount.ToString("0");memo.Text=r.Note;loading=false;dirty=false;hint.Text="選んだ金額を編集しています。保存すると、この1件を更新します。";};
  // Closing is cancelled when the user keeps unsaved input; otherwise OK reports that something
  // was saved, deleted or items were edited.
  FormClosing+=(s,e)=>{if(!LeaveInput()){e.Cancel=true;return;}DialogResult=changed?DialogResult.OK:DialogResult.Cancel;};ReloadItems();ReloadGrid();Clear();Shown+=(s,e)=>{if(SelectOnShown==null)Clear();else foreach(DataGridViewRow row in grid.Rows)if(((HistoricalAmount)row.Tag).Id==SelectOnShown){row.Selected=true;break;}};}
 /// <summary>
 /// Any exception from Save or Remove, including their own InvalidOperationException checks, is
 /// shown as its message, and the window stays open.
 /// </summary>
 void Safe(Action action){try{action();}catch(Exception error){MessageBox.Show(this,error.Message,"確認してください",MessageBoxButtons.OK,MessageBoxIcon.Information);}}
 /// <summary>
 /// Returns true without asking when nothing is dirty; otherwise only a Yes answer allows the input
 /// to be dropped.
 /// </summary>
 bool LeaveInput(){return !dirty||MessageBox.Show(this,"入力中の金額やメモはまだ保存されていません。保存せずに進みますか？","入力中の内容",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes;}
 /// <summary>
 /// Items are matched by Id because the list is rebuilt from the store, and the first item is
 /// chosen when the previous one no longer exists.
 /// </summary>
 void ReloadItems(){loading=true;var id=(item.SelectedItem as HistoricalItem??new HistoricalItem()).Id;item.Items.Clear();item.Items.AddRange(store.Data.HistoricalItems.Cast<object>().ToArray());item.SelectedItem=store.Data.HistoricalItems.FirstOrDefault(i=>i.Id==id);if(item.SelectedIndex<0&&item.Items.Count>0)item.SelectedIndex=0;loading=false;}
 /// <summary>
 /// Rows are sorted newest start first, then by ItemId; loading keeps the rebuild and cleared
 /// selection from loading a row into the inputs.
 /// </summary>
 void ReloadGrid(){loading=true;grid.Rows.Clear();foreach(var a in store.Data.HistoricalAmounts.OrderByDescending(a=>a.Begin).ThenBy(a=>a.ItemId)){int row=grid.Rows.Add(HistoricalComparison.Period(a),store.Data.HistoricalItems.First(i=>i.Id==a.ItemId).Name,Theme.Yen(a.Amount),a.Note);grid.Rows[row].Tag=a;}grid.ClearSelection();loading=false;}
 /// <summary>
 /// Unit, year, month and item are left as they were, so the next entry reuses them; only the
 /// amount, memo and edit target are reset.
 /// </summary>
 void Clear(){loading=true;editing=null;amount.Clear();memo.Clear();grid.ClearSelection();loading=false;dirty=false;hint.Text="年度合計は開始する年・月を選びます。保存後の行を選ぶと修正できます。";}
 /// <summary>
 /// Month index 3 gives the 1st of month 4 of the chosen year, stored as yyyy-MM-dd; a null editing
 /// value gets a new Guid, so only a selected row is overwritten.
 /// </summary>
 void Save(){var chosen=item.SelectedItem as HistoricalItem;if(chosen==null)throw new InvalidOperationException("比較項目を追加または選んでください。");var begin=new DateTime((int)periodYear.Value,periodMonth.SelectedIndex+1,1);var a=new HistoricalAmount{Id=editing??Guid.NewGuid().ToString("N"),ItemId=chosen.Id,Start=begin.ToString("yyyy-MM-dd"),Months=unit.SelectedIndex==1?12:1,Amount=HistoricalComparison.ParseAmount(amount.Text),Note=memo.Text.Trim()};HistoricalComparison.Put(store,a);LastSaved=a;changed=true;ReloadGrid();Clear();hint.Text=HistoricalComparison.Period(a)+" ／ "+chosen.Name+" を保存しました。";}
 /// <summary>
 /// editing is set only by selecting a row, so it identifies the amount to delete; only that Id is
 /// removed from HistoricalAmounts.
 /// </summary>
 void Remove(){if(editing==null)throw new InvalidOperationException("削除する金額の行を選んでください。");if(MessageBox.Show(this,"選んだ過去の金額を削除しますか？日々の支出はそのまま残ります。","過去の金額",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;store.Change(d=>d.HistoricalAmounts.RemoveAll(a=>a.Id==editing));changed=true;ReloadGrid();Clear();}
}}
