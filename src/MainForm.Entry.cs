/*
 * Builds the purchase-entry tab and wires its controls to dirty tracking, a live payment total,
 * debounced history hints and saving. Small layout builders (Field, Stack, Actions, Vertical)
 * assemble the left form and the right panel, and every field gets hover help through tips. Typed
 * amounts flow through UpdateEntryTotal for display and through SaveExpense into store.Change;
 * after that RefreshAll, ResetEntry and RefreshSuggestions redraw everything that depends on the
 * records. Shared flags link the methods: loading stops programmatic edits from setting dirty,
 * editingId switches saving between insert and update, fittingEntry blocks re-entrant layout, and
 * hintsExpanded records which right panel is shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace HouseholdLedger
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Appends one row: label in column 0, the control filling column 1, and a help button in
        /// column 2. RowCount++ yields the old count, so the new row index lines up with the
        /// RowStyle added next. Every element AllControls yields after the first gets the field's
        /// help only when tips reports no tooltip text for it yet. PaymentEditor attaches its own
        /// help to its combo and amount box before Field runs, so that more specific help is kept.
        /// </summary>
        private void Field(TableLayoutPanel table, string label, Control control, string explanation, int height = 43)
        {
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            var text = Theme.Label(label, 10); text.Anchor = AnchorStyles.Left; text.AutoSize = true;
            table.Controls.Add(text, 0, row);
            AttachHelp(text, label, explanation);
            control.Dock = DockStyle.Fill;
            control.AccessibleName = label;
            table.Controls.Add(control, 1, row);
            table.Controls.Add(MakeHelpButton(label, explanation), 2, row);
            AttachHelp(control, label, explanation);
            foreach (var inner in AllControls(control).Skip(1))
                if (string.IsNullOrEmpty(tips.GetToolTip(inner))) AttachHelp(inner, label, explanation);
        }
        private FlowLayoutPanel Actions(params Control[] controls)
        {
            // A wrapping button row docked to the top, so buttons flow onto a second line on
            // narrow widths instead of being clipped.
            var panel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0, 10, 0, 5) };
            panel.Controls.AddRange(controls);
            return panel;
        }

        private TableLayoutPanel Vertical()
        {
            // One full-width column; callers add rows with Stack, and it scrolls unless AutoScroll
            // is switched off afterwards.
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return table;
        }

        private void Stack(TableLayoutPanel panel, Control c, bool fill = false)
        {
            int row = panel.RowCount++;
            // A fill row takes the remaining height at 100 percent, while other rows size to their
            // content.
            panel.RowStyles.Add(new RowStyle(fill ? SizeType.Percent : SizeType.AutoSize, fill ? 100 : 0));
            c.Dock = fill ? DockStyle.Fill : DockStyle.Top;
            panel.Controls.Add(c, 0, row);
        }

        private void FillCombo(ComboBox c, IEnumerable<string> values, string preferred)
        {
            // A non-null preferred value wins; otherwise the current selection is kept across the
            // rebuild. Convert.ToString turns a null selection into an empty string.
            string current = preferred ?? Convert.ToString(c.SelectedItem);
            c.BeginUpdate(); c.Items.Clear();
            c.Items.AddRange(values.Cast<object>().ToArray());
            // Falls back to the first item when the wanted value is missing. For example, items 現金
            // and カード with current ポイント select 現金; an empty list leaves nothing selected.
            if (c.Items.Count > 0) c.SelectedIndex = c.Items.IndexOf(current) >= 0 ? c.Items.IndexOf(current) : 0;
            c.EndUpdate();
        }
        /// <summary>
        /// Returns an empty string rather than null when nothing is selected, so callers compare it
        /// against 使わない or test it with IsNullOrWhiteSpace.
        /// </summary>
        private string Pick(ComboBox c) { return Convert.ToString(c.SelectedItem); }
        private void SetupTableHelp()
        {
            // Attaches hover help to every grid on the form, choosing the text by column header at
            // the moment the pointer enters a cell.
            foreach (var table in AllControls(this).OfType<DataGridView>())
            {
                DataGridView grid = table;
                grid.CellMouseEnter += (s, e) =>
                {
                    // A column index of -1 is the row-header column, which has no header text to
                    // explain; header cells (row -1) still get the column explanation.
                    if (e.ColumnIndex < 0) return;
                    string h = grid.Columns[e.ColumnIndex].HeaderText;
                    // The tests run in order, so the first match wins: a header containing both 残り
                    // and 割合 gets the 残り text. Headers that match no test get a generic line built
                    // from the header name.
                    string explanation = h.Contains("増減率") ? "比較先の金額から比較元の金額を引き、比較元で割った割合です。比較元が0円の場合は算出できません。" : h == "対象額" ? "支払い方法を絞り込んだとき、その方法で支払った分だけの金額です。現金800円＋ポイント200円をポイントだけで見ると、対象額は200円です。" : h.Contains("残り") ? "予算から記録済みの支出を引いた額です。銀行口座や手元の現金の残高ではありません。" : h.Contains("割合") ? "現在の表示条件の合計に対する割合です。" : h == "合計" ? "支払い①と②を合わせた、買い物1件の合計金額です。" : "「" + h + "」の内容を表示します。履歴の修正は行を選んで「選んだ記録を修正」を押します。";
                    if (e.RowIndex >= 0)
                    {
                        string cell = grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ToolTipText;
                        // Only data rows add their own cell ToolTipText, appended below the column
                        // explanation.
                        if (!string.IsNullOrWhiteSpace(cell)) explanation += "\n\n" + cell;
                    }
                    tips.Arm(grid, h, explanation);
                };
                grid.MouseLeave += (s, e) => tips.ScheduleHide();
            }
        }
        private void BuildEntry(ButtonPage tab)
        {
            var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 59));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 41));
            var leftCard = Theme.Card();
            entryRows = Vertical();
            // Scrolling is turned off because FitEntryLayout shrinks the rows to fit the height
            // available, and it reruns on every resize.
            entryRows.AutoScroll = false;
            entryRows.SizeChanged += (s, e) =>
            {
                FitEntryLayout();
            };
            editTitle = Theme.Label("今日のお買い物を記録", 16, true);
            Stack(entryRows, editTitle);
            entryForm = FormTable();
            entryDate = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "yyyy年 MM月 dd日",
                Margin = new Padding(0, 5, 0, 5)
            };
            // The total is computed only, so it is read-only and skipped in tab order.
            amount = Theme.TextBox(); amount.ReadOnly = true; amount.TabStop = false; amount.BackColor = Theme.Background;
            payment = Theme.Combo(); secondaryPayment = Theme.Combo();
            // The second amount stays disabled until a second method other than 使わない is chosen
            // (see the handler on secondaryPayment below).
            primaryAmount = Theme.TextBox(); secondaryAmount = Theme.TextBox(); secondaryAmount.Enabled = false;
            content = Theme.TextBox(); merchant = Theme.TextBox();
            category = Theme.Combo(); note = Theme.TextBox(true);
            // FitEntryLayout treats RowStyles 0 to 6 as the seven standard rows and row 7 as the
            // note row. Adding, removing or reordering these Field calls must be matched there.
            Field(entryForm, "日付", entryDate, "買い物や支払いをした日です。過去の日付でも登録できます。カードは、購入した日で記録すると月ごとの支出を見やすくできます。", 39);
            Field(entryForm, "購入内容", content, "何を買ったか、何の支払いかを入力します。例：洗剤とシャンプー、夕食の食材。AIや履歴から使い道の候補を出す手がかりになります。異なる使い道を集計したい買い物は、金額を分けて登録します。", 39);
            Field(entryForm, "店名", merchant, "購入したお店や支払先を自由に入力します。後で店名ごとの金額も集計できます。同じ店は同じ表記で入力すると集計がまとまります。", 39);
            Field(entryForm, "使い道", category, "食費・消耗品・光熱費など、お金を何に使ったかを選びます。右の候補を押して選ぶこともできます。項目の追加や名前変更は「設定」で行えます。", 39);
            Field(entryForm, "支払い方法①", PaymentEditor(payment, primaryAmount, "①"), "主な支払い方法と、その方法で支払った金額を横に入力します。例：現金800円。ポイントだけ、電子決済だけの支払いも①だけで登録できます。カード購入と後日の口座引落を二重に支出登録しないようにしてください。", 39);
            Field(entryForm, "支払い方法②", PaymentEditor(secondaryPayment, secondaryAmount, "②"), "2つの方法を併用したときだけ選び、横に金額を入力します。例：①現金800円、②ポイント200円で、支出の合計は1,000円です。使わない場合は「使わない」のままでOKです。ポイントや電子決済の種類は専用画面で追加できます。", 39);
            Field(entryForm, "合計金額（円）", amount, "支払い方法①と②の金額を足した合計です。自動で計算します。ポイントは、その買い物で使った円相当額を入力してください。1回の買い物を1件として保存し、合計を二重に数えません。", 39);
            Field(entryForm, "メモ（任意）", note, "覚えておきたいことを自由に記録します。AI仕分けには、このメモを送りません。", 58);
            Stack(entryRows, entryForm);
            saveEntry = Theme.Button("記録を保存", true);
            saveEntry.MinimumSize = new Size(170, 43);
            var clear = Theme.Button("入力をクリア");
            AttachHelp(saveEntry, "記録を保存", "入力した支出をこのPCに保存し、履歴・集計・予算の残りに反映します。①②の併用は1件として保存します。");
            AttachHelp(clear, "入力をクリア", "まだ保存していない入力を空にします。保存済みの履歴は削除しません。");
            saveEntry.Click += (s, e) => SaveExpense();
            // Asks for confirmation only when there are unsaved edits; a clean form is reset at
            // once.
            clear.Click += (s, e) => { if (!dirty || MessageBox.Show(this, "入力中の内容をクリアしますか？", "入力をクリア", MessageBoxButtons.YesNo) == DialogResult.Yes) ResetEntry(); };
            var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, RowCount = 2, Padding = new Padding(0, 8, 0, 0) };
            // The button row sizes to its content, and the status message keeps a fixed 26-pixel
            // line so messages don't shift the buttons.
            bottom.RowStyles.Add(new RowStyle(SizeType.AutoSize)); bottom.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            bottom.Controls.Add(Actions(saveEntry, clear), 0, 0);
            entryMessage = Theme.Label("", 10); entryMessage.AutoSize = false; entryMessage.AutoEllipsis = true; entryMessage.Dock = DockStyle.Fill; entryMessage.TextAlign = ContentAlignment.MiddleLeft;
            bottom.Controls.Add(entryMessage, 0, 1);
            var leftScreen = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            leftScreen.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); leftScreen.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            leftScreen.Controls.Add(entryRows, 0, 0); leftScreen.Controls.Add(bottom, 0, 1);
            leftCard.Controls.Add(leftScreen);
            split.Controls.Add(leftCard, 0, 0);

            var rightCard = Theme.Card();
            rightCard.Margin = new Padding(0, 0, 0, 14);
            var right = Vertical();
            var gentle = new GentleArt("shopping") { Dock = DockStyle.Top, Height = 92 }; Stack(right, gentle);
            Stack(right, Heading("使い道のヒント", "履歴候補は、このPCに保存された記録から探します。AI候補は、接続設定後に「AIで候補を出す」を押した時だけ問い合わせます。どちらも候補を押しただけでは記録は保存されません。"));
            suggestionHint = Theme.Label("購入内容や店名を入力すると、履歴から候補を探します。"); suggestionHint.MaximumSize = new Size(390, 0); Stack(right, suggestionHint);
            suggestions = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Top, Padding = new Padding(0, 8, 0, 10) }; Stack(right, suggestions);
            aiButton = Theme.Button("AIで候補を出す");
            AttachHelp(aiButton, "AIで候補を出す", "購入内容と店名から、使い道の候補を提案します。ネット接続とAPIの設定が必要で、利用料がかかる場合があります。押すと送信前の確認が表示されます。候補は自動保存しません。");
            aiButton.Click += async (s, e) => await AskAi();
            var aiHelp = Theme.Button("AI仕分けの説明"); AttachHelp(aiHelp, "AI仕分けの説明", "AIでできること、接続に必要なもの、費用、送る情報を確認できます。押すと詳しい説明を開きます。"); aiHelp.Click += (s, e) => Help("AI仕分けでできること・必要な設定", AiExplanation);
            Stack(right, Actions(aiButton, aiHelp));
            aiState = Theme.Label(""); aiState.MaximumSize = new Size(390, 0); Stack(right, aiState);
            var aiNote = Theme.Label("AIを使うにはネット接続とAPIの設定が必要です。利用料がかかる場合があります。", 9); aiNote.ForeColor = Theme.Muted; aiNote.MaximumSize = new Size(390, 0); Stack(right, aiNote);
            var closingNote = Theme.Label("候補がなくても、使い道を選んで保存できます。一度保存すると、次の入力で履歴候補に使えます。"); closingNote.MaximumSize = new Size(390, 0); closingNote.Margin = new Padding(0, 25, 0, 0); Stack(right, closingNote);
            // The hint section and the starter guide fill the same host, and SetHintVisibility
            // shows exactly one of them.
            hintSection = new Panel { Dock = DockStyle.Fill, Visible = false };
            hintSection.Controls.Add(right);
            starterGuide = BuildStarterGuide();
            var rightHost = new Panel { Dock = DockStyle.Fill };
            rightHost.Controls.Add(hintSection);
            rightHost.Controls.Add(starterGuide);
            toggleHintButton = Theme.Button("使い道のヒントを開く");
            toggleHintButton.Click += (s, e) => SetHintVisibility(!hintsExpanded);
            AttachHelp(toggleHintButton, "使い道のヒント", "普段は閉じています。必要なときに開くと、履歴や任意のAI接続から使い道の候補を確認できます。入力しても勝手には開きません。");
            var rightScreen = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            rightScreen.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); rightScreen.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rightScreen.Controls.Add(rightHost, 0, 0); rightScreen.Controls.Add(Actions(toggleHintButton), 0, 1);
            rightCard.Controls.Add(rightScreen);
            // Runs after toggleHintButton exists because it writes the button's text; it starts
            // the right side on the starter guide.
            SetHintVisibility(false);
            split.Controls.Add(rightCard, 1, 0);
            tab.Controls.Add(split);
            // Dirty marking is skipped while loading is set, so ResetEntry's own edits don't count
            // as unsaved input.
            foreach (TextBox t in new[] { primaryAmount, secondaryAmount, content, merchant, note })
                t.TextChanged += (s, e) => { if (!loading) dirty = true; };
            payment.SelectedIndexChanged += (s, e) => { if (!loading) dirty = true; };
            // Switching the second method enables or disables its amount box and recomputes the
            // total. A leftover amount is ignored once 使わない is chosen.
            secondaryPayment.SelectedIndexChanged += (s, e) => { secondaryAmount.Enabled = Pick(secondaryPayment) != "使わない"; UpdateEntryTotal(); if (!loading) dirty = true; };
            primaryAmount.TextChanged += (s, e) => UpdateEntryTotal();
            secondaryAmount.TextChanged += (s, e) => UpdateEntryTotal();
            category.SelectedIndexChanged += (s, e) => { if (!loading) dirty = true; };
            entryDate.ValueChanged += (s, e) => { if (!loading) dirty = true; };
            // Stopping and restarting the timer on every keystroke delays the history lookup until
            // typing pauses.
            content.TextChanged += (s, e) => { historyTimer.Stop(); historyTimer.Start(); };
            merchant.TextChanged += (s, e) => { historyTimer.Stop(); historyTimer.Start(); };
        }

        private Panel BuildStarterGuide()
        {
            var panel = new Panel { Dock = DockStyle.Fill };
            var stack = Vertical();
            stack.AutoScroll = false;
            var title = Theme.Label("はじめにすること", 16, true);
            title.Margin = new Padding(0, 0, 0, 8);
            Stack(stack, title);
            Stack(stack, GuideStep("1　使う項目を確認"));
            Stack(stack, GuideCopy("支払い方法・ポイントなどを確認し、\n足りないものだけ追加します。"));
            setupStartButton = Theme.Button("項目の設定へ");
            // Tab and settings-tab indexes are fixed numbers, so they must follow any change in
            // page order.
            setupStartButton.Click += (s, e) => { tabs.SelectedIndex = 5; settingsTabs.SelectedIndex = 2; };
            Stack(stack, GuideActions(setupStartButton));
            Stack(stack, GuideStep("2　今月の予算を決める（任意）"));
            Stack(stack, GuideCopy("予算を決めると、記録するたびに\n使える残額が分かります。"));
            budgetStartButton = Theme.Button("予算を設定する");
            budgetStartButton.Click += (s, e) => { tabs.SelectedIndex = 4; };
            Stack(stack, GuideActions(budgetStartButton));
            Stack(stack, GuideStep("3　左側でお買い物を記録"));
            Stack(stack, GuideCopy("内容・金額を入力して「記録を保存」。\n修正は「履歴を見る」からできます。"));
            panel.Controls.Add(stack);
            return panel;
        }

        private Label GuideStep(string text)
        {
            var label = Theme.Label(text, 11, true);
            label.Margin = new Padding(0, 6, 0, 3);
            return label;
        }

        private Label GuideCopy(string text)
        {
            var label = Theme.Label(text, 10);
            label.MaximumSize = new Size(420, 0);
            label.Margin = new Padding(0, 1, 0, 4);
            return label;
        }

        private FlowLayoutPanel GuideActions(Button button)
        {
            var panel = Actions(button);
            panel.Margin = new Padding(0, 0, 0, 3);
            return panel;
        }

        /// <summary>
        /// Shrinks the form rows and margins so all eight fields fit without scrolling. It waits
        /// until the display is ready and the area is at least 80 pixels tall.
        /// </summary>
        private void FitEntryLayout()
        {
            if (!displayReady || fittingEntry || entryForm == null || entryRows.ClientSize.Height < 80) return;
            // The flag blocks re-entry, because changing margins and row heights can trigger
            // SizeChanged again while this runs.
            fittingEntry = true;
            try
            {
                var available = entryRows.ClientSize.Height - entryForm.Top - entryForm.Margin.Bottom - 2;
                var baseRow = (int)Math.Ceiling(39 * previousScale);
                var noteStandard = (int)Math.Ceiling(58 * previousScale);
                // At scale 1 the full layout needs 39×7+58 = 331 pixels; less than that switches
                // the margins from 5 to 2.
                var compact = available < baseRow * 7 + noteStandard;
                int rowGap = compact ? 2 : 5;
                foreach (Control child in DescendantControls(entryForm))
                {
                    var m = child.Margin;
                    child.Margin = new Padding(m.Left, rowGap, m.Right, rowGap);
                }
                var requiredNormal = Math.Max(Math.Max(entryDate.PreferredHeight, category.PreferredHeight), primaryAmount.PreferredHeight) + rowGap * 2 + 1;
                var requiredNote = Math.Max(36, note.Font.Height + rowGap * 2 + 5);
                // Example at scale 1 with 300 pixels available, compact gap 2 and a preferred
                // height of 27: requiredNormal = 27+4+1 = 32, requiredNote = 36, noteRow = min(58,
                // max(36, 300−224)) = 58, normalRow = min(39, max(32, 242/7 = 34)) = 34. That
                // gives 34×7+58 = 296, which fits.
                var noteRow = Math.Min(noteStandard, Math.Max(requiredNote, available - requiredNormal * 7));
                var normalRow = Math.Min(baseRow, Math.Max(requiredNormal, (available - noteRow) / 7));
                // When the standard rows are already at their minimum, the note row takes whatever
                // is left but never less than requiredNote, so very small heights can still
                // overflow.
                if (normalRow * 7 + noteRow > available) noteRow = Math.Max(requiredNote, available - normalRow * 7);
                for (int index = 0; index < 7; index++) entryForm.RowStyles[index].Height = normalRow;
                entryForm.RowStyles[7].Height = noteRow;
                foreach (Control control in entryForm.Controls)
                    if (control is Button picker)
                    {
                        // Buttons placed directly in the form stay square, between 22 pixels and
                        // 29 scaled pixels, and no taller than the row minus its gaps.
                        var pickerSize = Math.Max(22, Math.Min((int)(29 * previousScale), normalRow - rowGap * 2));
                        picker.Size = new Size(pickerSize, pickerSize);
                    }
            }
            finally { fittingEntry = false; }
        }

        private void SetHintVisibility(bool expanded)
        {
            // The flag is stored before the null check, so a call made before the panels exist
            // still records the wanted state.
            hintsExpanded = expanded;
            if (hintSection == null) return;
            hintSection.Visible = expanded;
            starterGuide.Visible = !expanded;
            (expanded ? hintSection : starterGuide).BringToFront();
            toggleHintButton.Text = expanded ? "はじめにすることに戻る" : "使い道のヒントを開く";
            tips.Hide();
        }

        private Control PaymentEditor(ComboBox method, TextBox value, string suffix)
        {
            // The method combo and the amount split the width 62/38, and a fixed 24-pixel column
            // holds the 円 unit.
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Margin = Padding.Empty };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 24));
            method.AccessibleName = "支払い方法" + suffix;
            value.AccessibleName = "支払い金額" + suffix + "（円）";
            value.Margin = new Padding(8, 5, 2, 5);
            panel.Controls.Add(method, 0, 0);
            panel.Controls.Add(value, 1, 0);
            var unit = Theme.Label("円", 9); unit.Anchor = AnchorStyles.Left;
            panel.Controls.Add(unit, 2, 0);
            AttachHelp(method, "支払い方法" + suffix, suffix == "①" ? "主な支払い方法です。現金、カード、電子決済、ポイントなどを選び、右に支払った金額を入力します。" : "2つの支払い方法を併用したときの追加分です。使わないときは「使わない」を選びます。");
            AttachHelp(value, "支払い金額" + suffix, "この支払い方法で支払った円相当額を入力します。①と②の合計が、その買い物の支出になります。");
            return panel;
        }

        /// <summary>
        /// Recomputes the display total from both amounts. Blank boxes count as 0, and the second
        /// amount counts only when its method isn't 使わない. For example, 800 and 200 show 1,000; any
        /// input ParseYen rejects shows 入力を確認 instead.
        /// </summary>
        private void UpdateEntryTotal()
        {
            try {
                decimal first = string.IsNullOrWhiteSpace(primaryAmount.Text) ? 0 : LedgerMath.ParseYen(primaryAmount.Text);
                decimal second = Pick(secondaryPayment) == "使わない" || string.IsNullOrWhiteSpace(secondaryAmount.Text) ? 0 : LedgerMath.ParseYen(secondaryAmount.Text);
                amount.Text = (first + second).ToString("#,0");
            } catch { amount.Text = "入力を確認"; }
        }

        private void ResetEntry()
        {
            // loading is set before any field is touched so the change handlers don't mark the
            // form dirty. Clearing editingId returns saving to new-record mode.
            loading = true; editingId = null; editTitle.Text = "今日のお買い物を記録"; saveEntry.Text = "記録を保存";
            entryDate.Value = DateTime.Today; primaryAmount.Text = ""; secondaryAmount.Text = ""; secondaryPayment.SelectedItem = "使わない";
            // The total is set to 0 directly after the amount boxes are emptied, so the display
            // doesn't depend on which handler ran last.
            amount.Text = "0"; content.Text = ""; merchant.Text = ""; note.Text = ""; if (category.Items.Count > 0) category.SelectedIndex = 0;
            loading = false; dirty = false; entryMessage.Text = ""; RefreshSuggestions();
        }

        private void SaveExpense()
        {
            Safe(() => {
                // Amounts are parsed before the text checks, and any exception raised inside the
                // Safe callback ends the save before store.Change runs.
                decimal first = LedgerMath.ParseYen(primaryAmount.Text);
                bool usesSecondary = Pick(secondaryPayment) != "使わない";
                decimal second = usesSecondary ? LedgerMath.ParseYen(secondaryAmount.Text) : 0;
                decimal total = first + second;
                if (string.IsNullOrWhiteSpace(content.Text) && string.IsNullOrWhiteSpace(merchant.Text)) throw new InvalidOperationException("購入内容か店名の、どちらかを入力してください。");
                if (string.IsNullOrWhiteSpace(Pick(category)) || string.IsNullOrWhiteSpace(Pick(payment))) throw new InvalidOperationException("使い道と支払い方法を選んでください。");
                // An edit keeps its Id and copies the ImportKey from the stored record; First
                // throws if that record is no longer in the store. Amount holds the combined total
                // and SecondaryAmount the second part, so 800 plus 200 stores Amount 1000 and
                // SecondaryAmount 200.
                var item = new Expense { Id = editingId ?? Guid.NewGuid().ToString("N"), ImportKey = editingId == null ? null : store.Data.Expenses.First(x => x.Id == editingId).ImportKey, Date = entryDate.Value.ToString("yyyy-MM-dd"), Amount = total, Payment = Pick(payment), SecondaryPayment = usesSecondary ? Pick(secondaryPayment) : "", SecondaryAmount = second, Category = Pick(category), Merchant = merchant.Text.Trim(), Content = content.Text.Trim(), Note = note.Text.Trim(), UpdatedAt = DateTime.UtcNow.ToString("o") };
                // Captured before ResetEntry clears editingId, so the message below can still tell
                // an update from a new record.
                bool wasChange = editingId != null;
                // Remove-then-add makes this an upsert: an edit replaces the old record and moves
                // it to the end of the list, while a new Guid removes nothing.
                store.Change(data => { data.Expenses.RemoveAll(e => e.Id == item.Id); data.Expenses.Add(item); });
                RefreshYears(); RefreshAll(); ResetEntry(); entryMessage.ForeColor = Theme.Accent; entryMessage.Text = (wasChange ? "記録を更新しました。" : "記録を保存しました。") + "  " + Theme.Yen(item.Amount) + " ／ " + item.Category; SetStatus("保存しました：" + item.Date + " ／ " + Theme.Yen(item.Amount));
            });
        }

        private void RefreshSuggestions()
        {
            // Returns early until BuildEntry has created the suggestion panel.
            if (suggestions == null) return;
            suggestions.Controls.Clear();
            // Passes editingId to the matcher along with the typed content and shop.
            var found = HistoryMatcher.Find(store.Data, content.Text, merchant.Text, editingId);
            // Picks one of four hints: no input yet, no match with an empty history, no match with
            // some history, or matches found.
            suggestionHint.Text = string.IsNullOrWhiteSpace(content.Text) && string.IsNullOrWhiteSpace(merchant.Text) ? "購入内容や店名を入力すると、履歴から候補を探します。" : found.Count == 0 ? store.Data.Expenses.Count == 0 ? "まだ履歴がありません。最初は使い道を選んで保存してください。" : "一致する履歴がありません。使い道を選ぶか、AIに候補を聞けます。" : "履歴から見つかった候補です。押すと「使い道」に反映します。";
            foreach (var match in found) SuggestionButton(match.Category, "履歴：" + match.Reason);
        }

        private void SuggestionButton(string name, string reason)
        {
            var b = Theme.Button(name + "\n" + reason, false);
            b.AutoSize = false; b.Size = new Size(340, 66); b.TextAlign = ContentAlignment.MiddleLeft; b.Margin = new Padding(0, 0, 0, 10);
            // Clicking only fills the category; saving still needs the save button.
            b.Click += (s, e) => { category.SelectedItem = name; entryMessage.ForeColor = Theme.Accent; entryMessage.Text = "「" + name + "」を選びました。内容を確認して保存してください。"; };
            suggestions.Controls.Add(b);
        }

        private void RefreshAll()
        {
            // Redraws every view that reads the stored expenses after a change.
            RefreshRecords(); RefreshReport(); RefreshBudgets(); RefreshComparison(); RefreshAiState();
        }
    }
}
