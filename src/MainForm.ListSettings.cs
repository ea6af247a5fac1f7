/*
 * Builds the settings screens for spending categories, payment methods and point or e-payment
 * kinds, and applies text scaling, high contrast and window sizing to every control on the form.
 * The Build methods create the cards and wire their buttons to ChangeCategory, ChangePayment or
 * ChangeKind. Those methods check the input, then edit the saved data inside store.Change and
 * refresh the views. ApplyDisplay keeps each control's unscaled font, colors and table sizes so
 * every later pass works from those values and not from already scaled ones.
 * ReleaseUnusedDisplayFonts then disposes the fonts that no control still uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace HouseholdLedger
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns a panel of button-style radio toggles that stays in two-way sync with selector.
        /// Checking a toggle sets the combo's index, and changing the combo re-checks the matching
        /// toggle. When labels is given, it must have at least as many entries as selector has
        /// items. With compact set, the minimum toggle width drops from 96 to 54.
        /// </summary>
        private Control RadioChoices(ComboBox selector, string[] labels = null, bool compact = false)
        {
            var panel = new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true,AutoScroll=false,Margin=Padding.Empty,Padding=new Padding(0,4,0,0)};
            var radios = new List<RadioButton>();
            for(int index=0;index<selector.Items.Count;index++)
            {
                // The loop variable is copied because a for loop shares one variable across
                // iterations, so every handler would otherwise see the final count.
                int captured=index; string text=labels==null?Convert.ToString(selector.Items[index]):labels[index];
                var radio=new SoftRadio{Text=text,Appearance=Appearance.Button,AutoSize=true,TextAlign=ContentAlignment.MiddleCenter,MinimumSize=new Size(compact?54:96,34),FlatStyle=FlatStyle.Flat,Margin=new Padding(0,0,8,8),Padding=new Padding(8,3,8,3),Checked=index==selector.SelectedIndex,Cursor=Cursors.Hand,AccessibleName=text};
                radio.FlatAppearance.BorderColor=Theme.Line;
                // This fires for both the toggle being checked and the one being unchecked, so
                // both are restyled; only a checked toggle writes back to the combo.
                radio.CheckedChanged+=delegate{if(radio.Checked)selector.SelectedIndex=captured;StyleChoice((RadioButton)radio);};
                StyleChoice(radio); radios.Add(radio); panel.Controls.Add(radio);
            }
            selector.SelectedIndexChanged+=delegate{for(int i=0;i<radios.Count;i++)radios[i].Checked=i==selector.SelectedIndex;};
            return panel;
        }

        private void StyleChoice(RadioButton radio)
        {
            // A checked toggle gets white text on the accent color, or on a fixed darker color
            // when contrast is on; an unchecked toggle stays white.
            radio.BackColor=radio.Checked?(store.Settings.ClearContrast?Color.FromArgb(0,79,68):Theme.Accent):Color.White;
            radio.ForeColor=radio.Checked?Color.White:(store.Settings.ClearContrast?Color.Black:Theme.Ink);
        }

        /// <summary>
        /// Rescales fonts, table sizes and grid rows by the stored text percentage and swaps in
        /// contrast colors. It can run repeatedly, because each control's unscaled values are
        /// cached on first sight in displayFonts, displayColors and displayTables.
        /// </summary>
        private void ApplyDisplay()
        {
            int percent=store.Settings.TextPercent;
            // Any percentage outside the allowed set falls back to 110. For example, 120 becomes
            // 110 and gives a scale of 1.1.
            if(!new[]{100,110,115,130,150}.Contains(percent)) percent=110;
            float scale=percent/100f;
            bool contrast=store.Settings.ClearContrast;
            var controls=AllControls(this).ToList();
            // The fonts from the last pass are kept aside so they can be disposed once nothing
            // references them.
            Font[] previous=scaledFonts.ToArray(); scaledFonts.Clear();
            foreach(Control c in controls)
            {
                // A control first seen after an earlier pass already carries scaled fonts and
                // sizes, so dividing by previousScale recovers its base value. At scale 1.1, an
                // 11pt font is stored as 10pt.
                if(!displayFonts.ContainsKey(c)) displayFonts[c]=new Font(c.Font.FontFamily,c.Font.Size/previousScale,c.Font.Style);
                if(!displayColors.ContainsKey(c)) displayColors[c]=new[]{c.ForeColor,c.BackColor};
                // Only absolute row and column sizes are cached; -1 marks percent or auto entries,
                // which are left alone when scaling.
                if(c is TableLayoutPanel table&&!displayTables.ContainsKey(table)) displayTables[table]=new[]{table.RowStyles.Cast<RowStyle>().Select(r=>r.SizeType==SizeType.Absolute?r.Height/previousScale:-1f).ToArray(),table.ColumnStyles.Cast<ColumnStyle>().Select(r=>r.SizeType==SizeType.Absolute?r.Width/previousScale:-1f).ToArray()};
                // Layout is suspended on every control before any change, so the form does not
                // re-layout once per property.
                c.SuspendLayout();
            }
            foreach(Control c in controls)
            {
                Font stored=displayFonts[c]; var scaledFont=new Font(stored.FontFamily,stored.Size*scale,stored.Style); scaledFonts.Add(scaledFont); c.Font=scaledFont;
                Color[] colors=displayColors[c]; c.ForeColor=contrast?ContrastColor(colors[0],false):colors[0]; c.BackColor=contrast?ContrastColor(colors[1],true):colors[1];
                if(c is TableLayoutPanel table)
                {
                    float[][] sizes=displayTables[table];
                    for(int row=0;row<sizes[0].Length&&row<table.RowStyles.Count;row++) if(sizes[0][row]>=0)table.RowStyles[row].Height=sizes[0][row]*scale;
                    for(int column=0;column<sizes[1].Length&&column<table.ColumnStyles.Count;column++) if(sizes[1][column]>=0)table.ColumnStyles[column].Width=sizes[1][column]*scale;
                }
                if(c is DataGridView grid)
                {
                    // Grid header and row heights come from a base of 38 pixels, so at scale 1.1
                    // they become (int)41.8 = 41.
                    grid.DefaultCellStyle.Font=scaledFont;grid.ColumnHeadersDefaultCellStyle.Font=scaledFont;grid.ColumnHeadersHeight=(int)(38*scale);grid.RowTemplate.Height=(int)(38*scale);
                    foreach(DataGridViewRow row in grid.Rows)row.Height=(int)(38*scale);
                    grid.DefaultCellStyle.ForeColor=contrast?Color.Black:Theme.Ink;grid.GridColor=contrast?Color.Gray:Theme.Line;grid.ColumnHeadersDefaultCellStyle.ForeColor=contrast?Color.Black:Theme.Muted;
                }
            }
            foreach(Button help in helpButtons) help.Size=new Size((int)(29*scale),(int)(29*scale));
            foreach(Control suggestion in suggestions.Controls) suggestion.Height=(int)(66*scale);
            foreach(RadioButton radio in controls.OfType<RadioButton>()) StyleChoice(radio);
            // previousScale must be updated before the next pass, because the base-value recovery
            // above divides by it.
            previousScale=scale; Theme.UiScale=scale;
            // Layout resumes in the reverse of the collected order.
            foreach(Control c in controls.AsEnumerable().Reverse()) c.ResumeLayout(true);
            ReleaseUnusedDisplayFonts(controls,previous);
            foreach(ButtonPages container in controls.OfType<ButtonPages>()) container.RefreshButtons();
            FormBorderStyle=store.Settings.LockWindowSize?FormBorderStyle.FixedSingle:FormBorderStyle.Sizable;
            MaximizeBox=true;
            // A locked window in normal state gets a fixed client size that grows 2 pixels per
            // percent above 110. At 130 percent the height is 860 + 40 = 900; at 100 or 110 it
            // stays 860.
            if(store.Settings.LockWindowSize&&WindowState==FormWindowState.Normal)
                ClientSize=new Size(1220,860+Math.Max(0,percent-110)*2);
            ApplyHelp(); displayReady=true; FitEntryLayout(); Invalidate(true);
        }

        /// <summary>
        /// Keeps each font from the previous and current passes that a control or a grid cell style
        /// still references, recording it once in scaledFonts, and disposes the rest. Fonts are
        /// matched by reference, not by value.
        /// </summary>
        private void ReleaseUnusedDisplayFonts(List<Control> controls,Font[] previous)
        {
            var live=controls.Select(c=>c.Font).ToList();
            foreach(DataGridView grid in controls.OfType<DataGridView>()) { live.Add(grid.DefaultCellStyle.Font); live.Add(grid.ColumnHeadersDefaultCellStyle.Font); }
            Font[] candidates=previous.Concat(scaledFonts).ToArray(); scaledFonts.Clear();
            foreach(Font font in candidates)
            {
                if(live.Any(f=>ReferenceEquals(f,font))) { if(!scaledFonts.Any(f=>ReferenceEquals(f,font))) scaledFonts.Add(font); }
                else font.Dispose();
            }
        }

        /// <summary>
        /// Maps the theme's known colors to darker or plainer versions and returns any other color
        /// unchanged. Colors are compared by ARGB value, so a named color and an equal unnamed one
        /// match. The Background and Pale mappings apply only when the color is a background.
        /// </summary>
        private static Color ContrastColor(Color color,bool background)
        {
            if(color.ToArgb()==Theme.Ink.ToArgb())return Color.Black;
            if(color.ToArgb()==Theme.Muted.ToArgb())return Color.FromArgb(45,45,45);
            if(color.ToArgb()==Theme.Accent.ToArgb()) return Color.FromArgb(0,79,68);
            if(background&&color.ToArgb()==Theme.Background.ToArgb()) return Color.White;
            if(background&&color.ToArgb()==Theme.Pale.ToArgb()) return Color.FromArgb(225,239,234);
            return color;
        }

        private void BuildCategories(ButtonPage tab)
        {
            var card=Theme.Card(); var layout=Vertical();
            Stack(layout,Heading("使い道を整える","支出を分類する項目を追加・名前変更できます。名前の変更は、保存済みの記録と予算にも反映されます。"),false);
            categoriesList=new ListBox{Dock=DockStyle.Fill,BorderStyle=BorderStyle.FixedSingle,IntegralHeight=false}; Stack(layout,categoriesList,true);
            categoryName=Theme.TextBox(false);categoryName.AccessibleName="使い道の名前";Stack(layout,categoryName,false);
            var add=Theme.Button("使い道を追加",true); var rename=Theme.Button("名前を変更",false); var remove=Theme.Button("削除",false);
            add.Click+=delegate{ChangeCategory("add");}; rename.Click+=delegate{ChangeCategory("rename");}; remove.Click+=delegate{ChangeCategory("remove");};
            Stack(layout,Actions(add,rename,remove),false);
            // Choosing a list entry copies its name into the text box, which rename and remove
            // then work from.
            categoriesList.SelectedIndexChanged+=delegate{if(categoriesList.SelectedItem!=null)categoryName.Text=Convert.ToString(categoriesList.SelectedItem);};
            card.Controls.Add(layout); tab.Controls.Add(card);
        }

        private void BuildPaymentSettings(ButtonPage tab)
        {
            var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2};
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            // Both payment cards edit the same store.Data.Payments list, so an addition made in
            // either card shows in both.
            var note=Theme.Label("①は主な支払い、②は併用時の追加支払いです。種類の一覧は共通で、どちらで追加しても①②の両方から選べます。",9.0f,false);note.MaximumSize=new Size(1000,0);layout.Controls.Add(note,0,0);
            var grid=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2}; grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
            paymentsList=new ListBox{Dock=DockStyle.Fill,BorderStyle=BorderStyle.FixedSingle,IntegralHeight=false}; paymentName=Theme.TextBox(false); paymentGroup=Theme.Combo();
            paymentsList2=new ListBox{Dock=DockStyle.Fill,BorderStyle=BorderStyle.FixedSingle,IntegralHeight=false}; paymentName2=Theme.TextBox(false); paymentGroup2=Theme.Combo();
            grid.Controls.Add(PaymentSettingsCard("支払い方法①","主な支払いで使う項目",paymentsList,paymentName,paymentGroup),0,0);
            grid.Controls.Add(PaymentSettingsCard("支払い方法②","併用時の追加支払い・任意",paymentsList2,paymentName2,paymentGroup2),1,0);
            layout.Controls.Add(grid,0,1);
            tab.Controls.Add(layout);
        }

        private Panel PaymentSettingsCard(string title, string subtitle, ListBox list, TextBox name, ComboBox group)
        {
            var card=Theme.Card();var layout=Vertical();
            Stack(layout,Heading(title,"支払い方法の種類を追加・名前変更します。①②の編集欄を分けて表示していますが、種類の一覧は共通です。追加・名前変更は①②の両方に反映されます。"),false);
            Stack(layout,Theme.Label(subtitle,10f,true),false);
            Stack(layout,list,true);
            var form=FormTable(); FillCombo(group,LedgerStore.PaymentGroups,"現金");
            Field(form,"名前",name,"追加・変更する支払い方法の名前です。カード名、決済サービス名など、見分けやすい名前を入力します。",43);
            Field(form,"種類",RadioChoices(group,null,true),"現金・クレジット・電子決済・ポイントなど、まとめて集計する区分です。色が付いているボタンが選択中です。",104);
            Stack(layout,form,false);
            var add=Theme.Button("追加",true);var rename=Theme.Button("名前・種類を変更",false);var remove=Theme.Button("削除",false);
            add.Click+=delegate{ChangePayment("add",list,name,group);};rename.Click+=delegate{ChangePayment("rename",list,name,group);};remove.Click+=delegate{ChangePayment("remove",list,name,group);};
            Stack(layout,Actions(add,rename,remove),false);
            // The list index is used directly as an index into store.Data.Payments, so this relies
            // on the list showing payments in the same order.
            list.SelectedIndexChanged+=delegate{int i=list.SelectedIndex;if(i>=0&&i<store.Data.Payments.Count){name.Text=store.Data.Payments[i].Name;group.SelectedItem=store.Data.Payments[i].Group;}};
            card.Controls.Add(layout);return card;
        }

        /// <summary>
        /// Callers pass the trimmed name, so whitespace-only input and names over 40 characters are
        /// rejected.
        /// </summary>
        private void CheckName(string value){if(string.IsNullOrWhiteSpace(value)||value.Length>40)throw new InvalidOperationException("名前を1～40文字で入力してください。");}

        private void BuildPaymentKinds(ButtonPage tab)
        {
            var grid=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
            pointsList=new ListBox{Dock=DockStyle.Fill,BorderStyle=BorderStyle.FixedSingle,IntegralHeight=false};pointName=Theme.TextBox(false);
            electronicList=new ListBox{Dock=DockStyle.Fill,BorderStyle=BorderStyle.FixedSingle,IntegralHeight=false};electronicName=Theme.TextBox(false);
            grid.Controls.Add(KindCard("ポイントの種類","ポイント",pointsList,pointName),0,0);grid.Controls.Add(KindCard("電子決済の種類","電子決済",electronicList,electronicName),1,0);
            tab.Controls.Add(grid);
        }

        private Panel KindCard(string title,string group,ListBox list,TextBox name)
        {
            var card=Theme.Card();var layout=Vertical();
            Stack(layout,Heading(title,"使っている"+group+"の名前を追加・変更できます。登録した種類は、入力画面の支払い方法①・②の両方で選べます。名前を変更すると保存済みの記録も更新されます。記録で使っている種類は削除できません。"),false);
            Stack(layout,list,true);
            name.AccessibleName=title+"の名前";AttachHelp(name,title,"追加または変更したい"+group+"の名前を入力します。");Stack(layout,name,false);
            var add=Theme.Button("追加",true);var rename=Theme.Button("名前を変更",false);var remove=Theme.Button("削除",false);
            add.Click+=delegate{ChangeKind(group,list,name,"add");};rename.Click+=delegate{ChangeKind(group,list,name,"rename");};remove.Click+=delegate{ChangeKind(group,list,name,"remove");};
            Stack(layout,Actions(add,rename,remove),false);
            list.SelectedIndexChanged+=delegate{if(list.SelectedItem!=null)name.Text=Convert.ToString(list.SelectedItem);};
            card.Controls.Add(layout);return card;
        }

        /// <summary>
        /// Adds, renames or removes a payment entry of the given group. A rename also rewrites both
        /// payment slots of every saved expense that used the old name.
        /// </summary>
        private void ChangeKind(string group,ListBox list,TextBox box,string action)
        {
            Safe(delegate{string old=Convert.ToString(list.SelectedItem),name=box.Text.Trim();
                if(action!="add"&&string.IsNullOrEmpty(old))throw new InvalidOperationException("先に一覧から種類を選んでください。");
                // The duplicate check spans every payment in every group, so names stay unique
                // across all kinds. On rename, the selected entry's own name is excluded, so
                // saving it unchanged is allowed.
                if(action!="remove"){CheckName(name);if(name=="すべて"||name=="使わない"||store.Data.Payments.Any(p=>p.Name==name&&p.Name!=(action=="rename"?old:null)))throw new InvalidOperationException("同じ名前、または集計用の名前は使えません。別の名前にしてください。");}
                // Returning on "No" leaves the data untouched and skips the refresh and status
                // message below.
                if(action=="remove"){if(store.Data.Expenses.Any(e=>e.Payment==old||e.SecondaryPayment==old))throw new InvalidOperationException("記録で使っている種類は削除できません。名前の変更はできます。");if(MessageBox.Show(this,group+"「"+old+"」を削除しますか？","種類を削除",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;}
                store.Change(delegate(LedgerData data)
                {
                    if(action=="add")data.Payments.Add(new PaymentMethod{Name=name,Group=group});
                    else if(action=="remove")data.Payments.RemoveAll(p=>p.Name==old);
                    else {data.Payments.First(p=>p.Name==old).Name=name;foreach(Expense entry in data.Expenses){if(entry.Payment==old)entry.Payment=name;if(entry.SecondaryPayment==old)entry.SecondaryPayment=name;}}
                });RefreshItems();RefreshAll();ApplyHelp();SetStatus(group+"の種類を更新しました。");
            });
        }

        /// <summary>
        /// Adds, renames or removes a spending category. A rename rewrites the category on matching
        /// expenses, budgets and historical items, so no saved record is left pointing at the old
        /// name.
        /// </summary>
        private void ChangeCategory(string action)
        {
            Safe(delegate{string name=categoryName.Text.Trim(),old=Convert.ToString(categoriesList.SelectedItem);
                if(action!="add"&&string.IsNullOrEmpty(old))throw new InvalidOperationException("先に一覧から項目を選んでください。");
                if(action!="remove"){CheckName(name);if(name=="全体"||name=="すべて")throw new InvalidOperationException("「全体」「すべて」は集計で使う名前です。別の名前にしてください。");if(store.Data.Categories.Any(c=>c==name&&c!=(action=="rename"?old:null)))throw new InvalidOperationException("同じ名前の使い道があります。");}
                // At least one category must remain, and a category still used by an expense,
                // budget or historical item cannot be removed.
                if(action=="remove"){if(store.Data.Categories.Count<=1)throw new InvalidOperationException("使い道は最低1つ必要です。");if(store.Data.Expenses.Any(e=>e.Category==old)||store.Data.Budgets.Any(b=>b.Category==old)||store.Data.HistoricalItems.Any(i=>i.Category==old))throw new InvalidOperationException("記録・予算・比較項目で使っている使い道は削除できません。比較項目の対応を変更するか、名前を変更してください。");if(MessageBox.Show(this,"使い道「"+old+"」を削除しますか？","使い道を削除",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;}
                store.Change(delegate(LedgerData data){
                    if(action=="add")data.Categories.Add(name);
                    else if(action=="remove"){data.Categories.Remove(old);foreach(HistoricalItem item in data.HistoricalItems.Where(i=>i.Category==old))item.Category="";}
                    else {data.Categories[data.Categories.IndexOf(old)]=name;foreach(Expense item in data.Expenses.Where(e=>e.Category==old))item.Category=name;foreach(Budget item in data.Budgets.Where(b=>b.Category==old))item.Category=name;foreach(HistoricalItem item in data.HistoricalItems.Where(i=>i.Category==old))item.Category=name;}
                });RefreshItems();RefreshAll();RefreshSuggestions();ApplyHelp();SetStatus("使い道を更新しました。");
            });
        }
    }
}
