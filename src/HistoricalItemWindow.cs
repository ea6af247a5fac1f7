/*
 * Lists, adds, edits and deletes the comparison items that past amounts and records are matched to.
 * Every change goes through store.Change, so HistoricalComparison.Validate's refusals reach the user
 * as messages and leave the data as it was; the dialog result is OK when something changed.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace HouseholdLedger{
/// <summary>
/// Keeps the comparison-item list on the left and an edit form on the right. Selecting an item
/// copies its name, category and keywords into the form, and the add and change buttons copy the
/// form back through Fill. Each button action runs inside Safe, which shows any exception as an
/// information box. After a store change, Change calls Reload, which rebuilds the category choices
/// and the list and reselects an item by Id. The None constant stands for an empty Category in the
/// combo.
/// </summary>
public sealed class HistoricalItemWindow:Form{readonly LedgerStore store;readonly ListBox list=new ListBox{Dock=DockStyle.Fill,BorderStyle=BorderStyle.FixedSingle,IntegralHeight=false};readonly TextBox name=Theme.TextBox(),words=Theme.TextBox(true);readonly ComboBox category=Theme.Combo();bool changed;const string None="（使い道で絞らない）";
 /// <summary>
 /// The title spans both columns, and the middle row splits 40/60 between the list and the edit
 /// form.
 /// </summary>
 public HistoricalItemWindow(LedgerStore value){store=value;Text="比較項目を追加・編集";Font=new Font("Yu Gothic UI",10*Theme.UiScale);BackColor=Theme.Background;StartPosition=FormStartPosition.CenterParent;ClientSize=new Size(820,600);MinimumSize=new Size(720,520);ShowInTaskbar=false;var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(22),ColumnCount=2,RowCount=3};root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,40));root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,60));root.RowStyles.Add(new RowStyle(SizeType.AutoSize));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.AutoSize));var title=Theme.Label("比較項目と、対応させる記録の条件",16,true);root.Controls.Add(title,0,0);root.SetColumnSpan(title,2);root.Controls.Add(list,0,1);
  var form=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,Padding=new Padding(16,0,0,0)};name.MaxLength=60;name.AccessibleName="項目名";category.AccessibleName="使い道";words.AccessibleName="キーワード";words.Height=120;words.Dock=DockStyle.Top;foreach(var c in new Control[]{Theme.Label("項目名（60文字まで）",9),name,Theme.Label("使い道（その使い道の記録だけを対応させます）",9),category,Theme.Label("キーワード（, 、 | または改行で区切ります。購入内容・店名・使い道から探します）",9),words})ActivationWindow.Add(form,c);root.Controls.Add(form,1,1);
  var add=Theme.Button("項目を追加",true);var save=Theme.Button("選んだ項目を変更");var remove=Theme.Button("選んだ項目を削除");var back=Theme.Button("閉じる");root.Controls.Add(ActivationWindow.Actions(add,save,remove,back),0,2);root.SetColumnSpan(root.GetControlFromPosition(0,2),2);Controls.Add(root);
  // The descriptions follow the order of the controls array: name, category, then keywords.
  HistoricalUi.Help(this,store,new Control[]{name,category,words},new[]{"比較画面や過去の金額の一覧に表示する名前です。","選ぶと、その使い道の記録だけをこの項目に対応させます。キーワードもある場合は両方に当てはまる記録です。","購入内容・店名・使い道にどれかの言葉を含む記録を対応させます。使い道かキーワードのどちらかが必要です。"});
  // With no selection the handler returns without touching the form, which is why Reload clears
  // name and words itself.
  list.SelectedIndexChanged+=(s,e)=>{var i=list.SelectedItem as HistoricalItem;if(i==null)return;name.Text=i.Name;category.SelectedItem=string.IsNullOrEmpty(i.Category)?None:i.Category;words.Text=i.Words;};
  // The Id is created before the change so that Reload can select the newly added item.
  add.Click+=(s,e)=>Safe(()=>{var item=new HistoricalItem{Id=Guid.NewGuid().ToString("N")};Change(item.Id,d=>d.HistoricalItems.Add(Fill(item)));});
  // The item is looked up by Id inside the data handed to the change, rather than edited through
  // the list's own object.
  save.Click+=(s,e)=>Safe(()=>{var id=Selected().Id;Change(id,d=>Fill(d.HistoricalItems.First(i=>i.Id==id)));});
  // Passing null as the selection leaves nothing selected after removal, so Reload empties the
  // form.
  remove.Click+=(s,e)=>Safe(()=>{var item=Selected();if(MessageBox.Show(this,"比較項目「"+item.Name+"」を削除しますか？","比較項目",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;Change(null,d=>d.HistoricalItems.RemoveAll(i=>i.Id==item.Id));});
  back.Click+=(s,e)=>Close();FormClosing+=(s,e)=>DialogResult=changed?DialogResult.OK:DialogResult.Cancel;Reload(null);}
 void Safe(Action action){try{action();}catch(Exception error){MessageBox.Show(this,error.Message,"確認してください",MessageBoxButtons.OK,MessageBoxIcon.Information);}}
 /// <summary>
 /// With no row selected, the exception's message reaches the user through Safe.
 /// </summary>
 HistoricalItem Selected(){return list.SelectedItem as HistoricalItem??throw new InvalidOperationException("一覧から比較項目を選んでください。");}
 /// <summary>
 /// Choosing None stores an empty Category, so the item then matches by its keywords alone.
 /// </summary>
 HistoricalItem Fill(HistoricalItem item){item.Name=name.Text.Trim();item.Category=Convert.ToString(category.SelectedItem)==None?"":Convert.ToString(category.SelectedItem);item.Words=words.Text.Trim();return item;}
 /// <summary>
 /// The changed flag and Reload are reached only when store.Change returns; if it throws, the list
 /// keeps its previous contents.
 /// </summary>
 void Change(string select,Action<LedgerData> action){store.Change(action);changed=true;Reload(select);}
 /// <summary>
 /// Rebuilds the list and the category choices from the store and selects the item with the given Id.
 /// </summary>
 void Reload(string select){category.Items.Clear();category.Items.Add(None);category.Items.AddRange(store.Data.Categories.Cast<object>().ToArray());category.SelectedIndex=0;list.Items.Clear();list.Items.AddRange(store.Data.HistoricalItems.Cast<object>().ToArray());list.SelectedItem=store.Data.HistoricalItems.FirstOrDefault(i=>i.Id==select);if(list.SelectedIndex<0){name.Clear();words.Clear();}}
}}
