/*
 * Builds and refreshes the report, budget, comparison and display-settings pages of the main form,
 * all reading from store.Data and store.Settings. Budget edits go through store.Change, then
 * RefreshBudgets and RefreshReport run, because the report also shows what is left of the month's
 * overall budget. Budgets are keyed by a "yyyy-MM" month string plus a category, with "全体" meaning
 * the whole month; the report and the budget grid both rely on that key. The shared loading flag
 * stops combo-box events from triggering comparison refreshes while values are set in code. Each
 * Refresh method returns early until its controls and lists exist, so it can be called before
 * every page is built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace HouseholdLedger
{
    public sealed partial class MainForm : Form
    {
        private void RefreshReport()
        {
            // Returns quietly until the summary grid, grouping box and a filled year list exist.
            if (summary == null || reportYear == null || reportYear.Items.Count == 0 || grouping == null) return;
            // The past-report mode has its own renderer and skips everything below.
            if (reportPast) { RenderPastReport(); return; }
            donut.EmptyText = null; donut.EmptyCaption = null;
            // The selection, grouping and total are all computed from the same filtered source, so
            // the row percentages and the total describe the same expenses.
            Filter ft = ReadFilter(true); List<Expense> source = LedgerMath.Select(store.Data, ft); var rows = LedgerMath.GroupBy(store.Data, source, Pick(grouping), ft); decimal total = LedgerMath.Total(store.Data, source, ft);
            // A month value of 0 stands for the whole year, so the title reads "年全体" rather than a
            // month.
            reportTotal.Text = Theme.Yen(total); reportCount.Text = source.Count + " 件"; reportTitle.Text = ft.Year + "年 " + (ft.Month == 0 ? "年全体" : ft.Month + "月");
            summary.Columns[0].HeaderText = Pick(grouping); summary.Rows.Clear();
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i]; int ix = summary.Rows.Add("● " + r.Name, Theme.Yen(r.Amount), r.Percent.ToString("0.0") + " %");
                // Colours cycle through the palette by row index; with a six-entry palette, for
                // example, the seventh row would reuse the first colour.
                summary.Rows[ix].Cells[0].Style.ForeColor = Theme.Palette[i % Theme.Palette.Length];
            }
            donut.Rows = rows; donut.Total = total; donut.Invalidate();
            reportBudget.ForeColor = Theme.Ink;
            // Budgets are stored per month, so a whole-year view has no budget to compare against.
            if (ft.Month == 0) { reportBudget.Text = "月を選ぶと表示"; return; }
            // Builds the same "yyyy-MM" key that BuildBudget saves, e.g. year 2026 and month 4
            // give "2026-04". Only the overall "全体" budget is shown here.
            string key = ft.Year.ToString("0000") + "-" + ft.Month.ToString("00"); Budget b = store.Data.Budgets.FirstOrDefault(x => x.Month == key && x.Category == "全体");
            if (b == null) { reportBudget.Text = "予算未設定"; return; }
            // With a budget of 50,000 and 53,200 spent, left is −3,200, so the label shows "超過"
            // plus 3,200 in the error colour. A budget that is exactly used up shows zero in the
            // accent colour.
            decimal left = b.Amount - LedgerMath.BudgetSpent(store.Data, key, "全体"); reportBudget.Text = (left < 0 ? "超過 " : "") + Theme.Yen(Math.Abs(left)); reportBudget.ForeColor = left < 0 ? Theme.Error : Theme.Accent;
        }
        private void BuildBudget(ButtonPage tab)
        {
            TableLayoutPanel pg = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            // The three auto-sized rows hold the heading, the form and the buttons, and the last
            // row stretches to give the grid the remaining height.
            pg.RowStyles.Add(new RowStyle(SizeType.AutoSize)); pg.RowStyles.Add(new RowStyle(SizeType.AutoSize)); pg.RowStyles.Add(new RowStyle(SizeType.AutoSize)); pg.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            pg.Controls.Add(Heading("今月、あといくら使える？", "月全体の予算と、使い道ごとの予算を設定できます。残りは予算から記録済みの支出を引いた金額です。銀行残高や現金残高を示すものではありません。"), 0, 0);
            TableLayoutPanel form = FormTable(); form.MaximumSize = new Size(730, 0);
            // Only the year and month of the picker are used, because every budget key is
            // formatted as "yyyy-MM".
            budgetMonth = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy年 MM月", ShowUpDown = true, Margin = new Padding(0, 5, 0, 5) }; budgetCategory = Theme.Combo(); budgetAmount = Theme.TextBox();
            Field(form, "対象の月", budgetMonth, "予算を設定したい月です。前の月や先の月にも設定できます。表には、ここで選んだ月の予算が表示されます。"); Field(form, "対象の使い道", budgetCategory, "「全体」はその月の全支出に対する予算です。「遊ぶお金」などを選ぶと、その使い道だけの予算を設定できます。全体と個別の予算は合算しません。"); Field(form, "予算額（円）", budgetAmount, "その月に使う上限の目安を入力します。同じ月・同じ使い道で保存すると、その予算額を更新します。");
            pg.Controls.Add(form, 0, 1);
            Button save = Theme.Button("予算を保存", true), remove = Theme.Button("選んだ予算を削除", false); budgetHint = Theme.Label("");
            // The amount is parsed before the store is touched. Removing any entry for the same
            // month and category before adding one keeps at most one budget per pair, so saving
            // again updates it. The report is refreshed too, because it shows the overall budget
            // left.
            save.Click += (s, e) => Safe(() => { decimal yen = LedgerMath.ParseYen(budgetAmount.Text); string mk = budgetMonth.Value.ToString("yyyy-MM"), cat = Pick(budgetCategory); store.Change(data => { data.Budgets.RemoveAll(b => b.Month == mk && b.Category == cat); data.Budgets.Add(new Budget { Month = mk, Category = cat, Amount = yen }); }); RefreshBudgets(); RefreshReport(); SetStatus(mk + " ／ " + cat + "の予算を保存しました。"); });
            remove.Click += (s, e) => RemoveBudget();
            pg.Controls.Add(Actions(save, remove, budgetHint), 0, 2);
            budgetGrid = Theme.Grid(); Theme.Column(budgetGrid, "category", "使い道", 25F, false); Theme.Column(budgetGrid, "budget", "予算", 23F); Theme.Column(budgetGrid, "spent", "使った金額", 23F); Theme.Column(budgetGrid, "left", "残り・超過", 29F);
            // Picking a row copies its category and whole-yen amount back into the inputs for
            // editing. The month stays as it is because the grid only lists the selected month.
            // Rows without a Budget tag are ignored.
            budgetGrid.SelectionChanged += (s, e) => { if (budgetGrid.SelectedRows.Count > 0 && budgetGrid.SelectedRows[0].Tag is Budget b) { budgetCategory.SelectedItem = b.Category; budgetAmount.Text = b.Amount.ToString("0"); } };
            // Changing the month rebuilds the grid for that month's budgets.
            pg.Controls.Add(budgetGrid, 0, 3); budgetMonth.ValueChanged += (s, e) => RefreshBudgets(); tab.Controls.Add(pg);
        }
        private void RefreshBudgets()
        {
            // Returns if the budget page has not been built yet.
            if (budgetGrid == null) return; string mk = budgetMonth.Value.ToString("yyyy-MM"); budgetGrid.Rows.Clear();
            // The overall budget is always listed first, followed by the category budgets in name
            // order.
            foreach (Budget b in store.Data.Budgets.Where(x => x.Month == mk).OrderBy(x => x.Category == "全体" ? 0 : 1).ThenBy(x => x.Category))
            {
                decimal spent = LedgerMath.BudgetSpent(store.Data, b.Month, b.Category), left = b.Amount - spent;
                int ix = budgetGrid.Rows.Add(b.Category, Theme.Yen(b.Amount), Theme.Yen(spent), (left < 0 ? "超過 " : "残り ") + Theme.Yen(Math.Abs(left)));
                // The Budget is kept in the row's Tag so that selection and removal can get it
                // back.
                budgetGrid.Rows[ix].Tag = b; budgetGrid.Rows[ix].Cells[3].Style.ForeColor = left < 0 ? Theme.Error : Theme.Accent;
            }
            budgetHint.Text = budgetGrid.Rows.Count == 0 ? "この月の予算はまだありません。" : "行を選ぶと予算額を修正できます。";
        }
        private void RemoveBudget()
        {
            Safe(() => {
                // Throwing hands the missing-selection case to Safe, which keeps the message with
                // it.
                if (budgetGrid.SelectedRows.Count == 0) throw new InvalidOperationException("削除する予算の行を選んでください。"); Budget b = (Budget)budgetGrid.SelectedRows[0].Tag;
                if (MessageBox.Show(this, b.Month + " ／ " + b.Category + "の予算を削除しますか？\n支出の記録は残ります。", "予算を削除", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                // Removes by month and category rather than by reference, so every entry matching
                // the selected row goes. Expense records are not touched.
                store.Change(data => data.Budgets.RemoveAll(x => x.Month == b.Month && x.Category == b.Category)); RefreshBudgets(); RefreshReport();
            });
        }
        private void BuildComparison(ButtonPage tab)
        {
            TableLayoutPanel pg = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
            pg.RowStyles.Add(new RowStyle(SizeType.AutoSize)); pg.RowStyles.Add(new RowStyle(SizeType.AutoSize)); pg.RowStyles.Add(new RowStyle(SizeType.AutoSize)); pg.RowStyles.Add(new RowStyle(SizeType.AutoSize)); pg.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            pg.Controls.Add(Heading("月・年度ごとの支出を比べる", "Aを比較元、Bを比較先として、金額の差と増減率を表示します。増減率は（B−A）÷A×100です。比較元が0円の項目は算出できません。年度の始まりは「設定 → 表示・説明」で変更できます。"), 0, 0);
            TableLayoutPanel top = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 7 };
            // The first column takes 18% and the six others 13.666% each, which adds up to about
            // 100%.
            for (int i = 0; i < 7; i++) top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, i == 0 ? 18F : 13.666F));
            compareUnit = Theme.Combo(); compareYearA = Theme.Combo(); compareMonthA = Theme.Combo(); compareYearB = Theme.Combo(); compareMonthB = Theme.Combo(); compareGrouping = Theme.Combo(); compareGroup = Theme.Combo(); comparePayment = Theme.Combo();
            // Names line up with boxes by index, so compareGroup is labelled "支払いの種類".
            // comparePayment is not in this row; it is placed with the filters below.
            Control[] boxes = { compareUnit, compareYearA, compareMonthA, compareYearB, compareMonthB, compareGrouping, compareGroup }; string[] names = { "比較する単位", "A：比較元の年", "A：月", "B：比較先の年", "B：月", "内訳", "支払いの種類" };
            // Only the last column drops its right margin, so the row ends flush with the edge.
            for (int i = 0; i < boxes.Length; i++) { top.Controls.Add(Theme.Label(names[i], 9F, false), i, 0); boxes[i].Margin = new Padding(0, 4, i == 6 ? 0 : 10, 4); boxes[i].AccessibleName = names[i]; top.Controls.Add(boxes[i], i, 1); }
            // By default A is last month and B is this month; in January, A becomes 12月. The year
            // boxes are filled elsewhere.
            FillCombo(compareUnit, new[] { "月の比較", "年度の比較" }, "月の比較"); FillCombo(compareMonthA, Enumerable.Range(1, 12).Select(m => m + "月"), (DateTime.Today.AddMonths(-1).Month) + "月"); FillCombo(compareMonthB, Enumerable.Range(1, 12).Select(m => m + "月"), DateTime.Today.Month + "月"); FillCombo(compareGrouping, new[] { "使い道", "支払いの種類", "支払い方法", "店名" }, "使い道");
            pg.Controls.Add(top, 0, 1); comparePayment.Dock = DockStyle.None; comparePayment.Width = 200; compareCaption = Theme.Label("", 9F, false); compareCaption.MaximumSize = new Size(680, 0);
            TableLayoutPanel filters = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 2 }; filters.RowStyles.Add(new RowStyle(SizeType.AutoSize)); filters.RowStyles.Add(new RowStyle(SizeType.AutoSize)); filters.Controls.Add(HistoricalActions(), 0, 0); filters.Controls.Add(Actions(Theme.Label("支払い方法", 9F, false), comparePayment, compareCaption), 0, 1); pg.Controls.Add(filters, 0, 2);
            compareTotal = Theme.Label("", 11F, true); compareTotal.MaximumSize = new Size(1040, 0); pg.Controls.Add(compareTotal, 0, 3);
            ButtonPages views = new ButtonPages { Dock = DockStyle.Fill, Padding = new Point(16, 8) }; comparisonViews = views;
            ButtonPage gridTab = new ButtonPage("金額の比較表") { Padding = new Padding(10), BackColor = Color.White }, graphTab = new ButtonPage("増減率の棒グラフ") { Padding = new Padding(10), BackColor = Color.White };
            views.TabPages.Add(gridTab); views.TabPages.Add(graphTab);
            compareGrid = Theme.Grid(); Theme.Column(compareGrid, "name", "使い道", 29F, false); Theme.Column(compareGrid, "before", "A：比較元", 22F); Theme.Column(compareGrid, "after", "B：比較先", 22F); Theme.Column(compareGrid, "difference", "増減額（B−A）", 23F); Theme.Column(compareGrid, "rate", "増減率", 23F); gridTab.Controls.Add(compareGrid);
            Panel graphScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true }; rateBars = new RateBars(); graphScroll.Controls.Add(rateBars); graphTab.Controls.Add(graphScroll); Label legend = Theme.Label("橙：支出が増加　　緑：支出が減少　　中央の線：増減なし（0%）", 9F, false); legend.Dock = DockStyle.Bottom; graphTab.Controls.Add(legend);
            // Every control shares this handler, which does nothing while loading is set.
            pg.Controls.Add(views, 0, 4); tab.Controls.Add(pg); EventHandler refresh = (s, e) => { if (!loading) RefreshComparison(); };
            // Sets both year boxes under loading, so their change events do not each refresh, and
            // then refreshes once. For a monthly comparison, A takes the year of last month, so in
            // January A is last year and matches the 12月 default.
            compareUnit.SelectedIndexChanged += (s, e) => { if (loading) return; loading = true; bool fiscal = Pick(compareUnit) == "年度の比較"; compareYearA.SelectedItem = (fiscal ? DateTime.Today.Year - 1 : DateTime.Today.AddMonths(-1).Year).ToString(); compareYearB.SelectedItem = DateTime.Today.Year.ToString(); loading = false; RefreshComparison(); };
            foreach (ComboBox cb in new[] { compareYearA, compareMonthA, compareYearB, compareMonthB, compareGrouping, compareGroup, comparePayment }) cb.SelectedIndexChanged += refresh;
            AttachHelp(compareUnit, "比較する単位", "月同士、または年度同士の比較を選びます。年度の期間は、下の説明と表の見出しで確認できます。");
        }
        private void RefreshComparison()
        {
            if (compareGrid == null || compareYearA.Items.Count == 0 || compareYearB.Items.Count == 0 || compareGroup.Items.Count == 0) return;
            bool fiscal = Pick(compareUnit) == "年度の比較"; compareMonthA.Enabled = !fiscal; compareMonthB.Enabled = !fiscal;
            // A stored fiscal start outside 1–12 is treated as January.
            int yearA = int.Parse(Pick(compareYearA)), yearB = int.Parse(Pick(compareYearB)); int firstMonth = store.Settings.FiscalStartMonth; if (firstMonth < 1 || firstMonth > 12) firstMonth = 1;
            // SelectedIndex + 1 turns the list position into a month number. Math.Max turns an
            // empty selection (−1) into January.
            DateTime beforeStart = new DateTime(yearA, fiscal ? firstMonth : Math.Max(1, compareMonthA.SelectedIndex + 1), 1), afterStart = new DateTime(yearB, fiscal ? firstMonth : Math.Max(1, compareMonthB.SelectedIndex + 1), 1);
            // End dates are exclusive. With a fiscal start of 4 and yearA 2025, A runs from
            // 2025-04-01 up to, but not including, 2026-04-01.
            DateTime beforeEnd = fiscal ? beforeStart.AddYears(1) : beforeStart.AddMonths(1), afterEnd = fiscal ? afterStart.AddYears(1) : afterStart.AddMonths(1);
            // In past mode the grouping and payment filters do not apply, so they are disabled and
            // the historical matches are shown instead.
            bool past = compareOrigin != null && compareOrigin.SelectedIndex == 1; compareGrouping.Enabled = !past; compareGroup.Enabled = !past; comparePayment.Enabled = !past; historicalMatches.Visible = past;
            if (past) { RenderHistoricalComparison(beforeStart, beforeEnd, afterStart, afterEnd); return; }
            // Year 0 leaves the period to the explicit date ranges passed below.
            Filter filter = new Filter { Year = 0, Group = Pick(compareGroup), Payment = Pick(comparePayment) };
            List<ComparisonRow> rows = LedgerComparison.Compare(store.Data, beforeStart, beforeEnd, afterStart, afterEnd, Pick(compareGrouping), filter);
            // The totals are sums of the rows. A ComparisonRow is built from them so that the
            // total's difference and rate are worked out the same way as each row's.
            decimal beforeTotal = rows.Sum(r => r.Before), afterTotal = rows.Sum(r => r.After); var total = new ComparisonRow { Before = beforeTotal, After = afterTotal };
            compareGrid.Columns[0].HeaderText = Pick(compareGrouping); compareGrid.Columns[1].HeaderText = fiscal ? yearA + "年度" : beforeStart.ToString("yyyy年M月"); compareGrid.Columns[2].HeaderText = fiscal ? yearB + "年度" : afterStart.ToString("yyyy年M月"); compareGrid.Rows.Clear();
            foreach (ComparisonRow row in rows)
            {
                // Increases are shown in orange-brown. Decreases and zero changes are shown in the
                // accent colour.
                int ix = compareGrid.Rows.Add(row.Name, Theme.Yen(row.Before), Theme.Yen(row.After), SignedYen(row.Difference), RateText(row.Rate)); compareGrid.Rows[ix].Cells[3].Style.ForeColor = row.Difference > 0 ? Color.FromArgb(175, 86, 51) : Theme.Accent;
                // A null rate means A was 0 yen, so no percentage could be computed.
                compareGrid.Rows[ix].Cells[4].ToolTipText = row.Rate.HasValue ? "（B−A）÷A×100" : "比較元が0円のため、増減率は算出できません。";
            }
            compareTotal.Text = "A：" + Theme.Yen(beforeTotal) + "　→　B：" + Theme.Yen(afterTotal) + "　／　増減 " + SignedYen(total.Difference) + "　／　増減率 " + RateText(total.Rate);
            // One day is taken off each exclusive end to show the last month included, e.g. an end
            // of 2026-04-01 is shown as 2026/3.
            compareCaption.Text = "A：" + beforeStart.ToString("yyyy/M") + "～" + beforeEnd.AddDays(-1).ToString("yyyy/M") + "　B：" + afterStart.ToString("yyyy/M") + "～" + afterEnd.AddDays(-1).ToString("yyyy/M") + (fiscal ? "（年度の開始：" + firstMonth + "月）" : "");
            // Each row gets 42 pixels plus 32 for margins, with a minimum height of 240, so 10
            // rows give 452. The scroll panel handles anything taller.
            rateBars.Rows = rows; rateBars.Height = Math.Max(240, rows.Count * 42 + 32); rateBars.Invalidate();
        }
        /// <summary>
        /// Uses the typographic minus sign and formats the absolute value, so −1,500 becomes "−"
        /// followed by 1,500. Zero gets no sign.
        /// </summary>
        private static string SignedYen(decimal amount) { return (amount > 0 ? "+" : amount < 0 ? "−" : "") + Theme.Yen(Math.Abs(amount)); }
        /// <summary>
        /// Negative values already carry their own "-" from ToString, so only positive values get
        /// "+", e.g. 12.34 becomes "+12.3 %".
        /// </summary>
        private static string RateText(decimal? value) { return value.HasValue ? (value.Value > 0 ? "+" : "") + value.Value.ToString("0.0") + " %" : "算出不可（比較元0円）"; }
        private void BuildSettingsHub(ButtonPage tab)
        {
            ButtonPages hub = new ButtonPages { Dock = DockStyle.Fill, Padding = new Point(15, 8) }; settingsTabs = hub;
            // The license page's title depends on Licensing.Required. Every page shares the same
            // padding and background.
            ButtonPage display = new ButtonPage("表示・説明") { Padding = new Padding(16), BackColor = Theme.Background }, category = new ButtonPage("使い道") { Padding = new Padding(16), BackColor = Theme.Background }, payment = new ButtonPage("支払い方法①・②") { Padding = new Padding(16), BackColor = Theme.Background }, pointPages = new ButtonPage("ポイント・電子決済") { Padding = new Padding(16), BackColor = Theme.Background }, ai = new ButtonPage("AI接続") { Padding = new Padding(16), BackColor = Theme.Background }, backup = new ButtonPage("バックアップ") { Padding = new Padding(16), BackColor = Theme.Background }, license = new ButtonPage(Licensing.Required ? "ライセンス" : "アプリの案内") { Padding = new Padding(16), BackColor = Theme.Background }, update = new ButtonPage("アップデート") { Padding = new Padding(16), BackColor = Theme.Background };
            hub.TabPages.AddRange(new[] { display, category, payment, pointPages, ai, backup, license, update });
            BuildDisplaySettings(display); BuildCategories(category); BuildPaymentSettings(payment); BuildPaymentKinds(pointPages); BuildSettings(ai); BuildBackupSettings(backup); BuildLicenseSettings(license); BuildUpdateSettings(update);
            // Switching settings pages refreshes the backup state, so the backup page is current
            // when it is opened.
            settingsTabs.SelectedIndexChanged += (s, e) => RefreshBackupState(); tab.Controls.Add(hub);
        }
        private void BuildDisplaySettings(ButtonPage tab)
        {
            TableLayoutPanel page = Vertical(); Stack(page, Heading("見やすさを自分に合わせる", "文字の大きさと、文字・背景の見分けやすさを変更できます。保存すると全画面に反映され、次回起動時にも引き継ぎます。文字を大きくしたときは、必要に応じて画面内をスクロールしてください。"));
            // The percentage array must stay in the same order as the one in SaveDisplay, because
            // the selected index is what gets saved. A stored percentage not in the list falls
            // back to index 1 (110%). A stored fiscal start of 0 is shown as 1月.
            TableLayoutPanel form = FormTable(); form.MaximumSize = new Size(760, 0); displayText = Theme.Combo(); displayContrast = Theme.Combo(); fiscalStart = Theme.Combo(); FillCombo(displayText, new[] { "小さめ（100%）", "標準（110%）", "大きめ（115%）", "大（130%）", "特大（150%）" }, "標準（110%）"); int textChoice = Array.IndexOf(new[] { 100, 110, 115, 130, 150 }, store.Settings.TextPercent); displayText.SelectedIndex = textChoice >= 0 ? textChoice : 1; FillCombo(displayContrast, new[] { "標準（やわらかい配色）", "くっきり（濃い文字・白い背景）" }, store.Settings.ClearContrast ? "くっきり（濃い文字・白い背景）" : "標準（やわらかい配色）"); FillCombo(fiscalStart, Enumerable.Range(1, 12).Select(m => m + "月"), Math.Max(1, store.Settings.FiscalStartMonth) + "月");
            // Unlike the other choices, the help mode takes effect at once by driving helpSwitch.
            // It only sets Checked when the value differs, so the event is not raised again
            // needlessly.
            Field(form, "文字の大きさ", RadioChoices(displayText, new[] { "小さめ 100%", "標準 110%", "大きめ 115%", "大 130%", "特大 150%" }), "入力欄、表、ボタン、説明の小窓の文字をまとめて変更します。「表示設定を保存」を押すと反映します。色が付いているボタンが選択中です。", 90); Field(form, "見え方", RadioChoices(displayContrast, new[] { "標準", "くっきり" }), "「くっきり」は背景を白に寄せ、文字を濃くして読み取りやすくします。Windows全体の設定は変更しません。", 58); Field(form, "年度の始まり", RadioChoices(fiscalStart, null, true), "年度比較の開始月です。例：4月なら2026年度は2026年4月～2027年3月です。初期値は1月です。通常の「集計・グラフ」の年全体は、1月～12月のままです。", 98); helpMode = Theme.Combo(); FillCombo(helpMode, new[] { "ON", "OFF" }, store.Settings.HelpEnabled ? "ON" : "OFF"); helpMode.SelectedIndexChanged += (s, e) => { bool on = helpMode.SelectedIndex == 0; if (helpSwitch.Checked != on) helpSwitch.Checked = on; }; Field(form, "小窓の説明", RadioChoices(helpMode, new[] { "ON：表示する", "OFF：表示しない" }), "ONでは項目名や入力欄にマウスを重ねると、名称の意味と使い方を小窓に表示します。OFFでは小窓を表示しません。この設定はすぐに反映します。", 58); Stack(page, form);
            // Reset sets text back to 110% and the standard contrast and then saves, so the
            // current fiscal-start and window choices are saved along with it.
            windowMode = Theme.Combo(); FillCombo(windowMode, new[] { "基本サイズで固定", "自由にサイズ変更" }, store.Settings.LockWindowSize ? "基本サイズで固定" : "自由にサイズ変更"); TableLayoutPanel windowForm = FormTable(); windowForm.MaximumSize = new Size(760, 0); Field(windowForm, "画面の大きさ", RadioChoices(windowMode, null), "通常の画面サイズを固定するか、自由に変更するかを選びます。どちらでも右上の最大化ボタン（□）で画面全体に表示できます。", 72); Stack(page, windowForm); Button apply = Theme.Button("表示設定を保存"), reset = Theme.Button("文字と配色を標準に戻す", false); apply.Click += (s, e) => SaveDisplay(); reset.Click += (s, e) => { displayText.SelectedIndex = 1; displayContrast.SelectedIndex = 0; SaveDisplay(); }; FlowLayoutPanel actions = Actions(apply, reset); Label sampleText = Theme.Label("表示の見本\n今月の支出：12,345 円\n予算の残り：27,655 円\n現金800円 ＋ ポイント200円 ＝ 合計1,000円", 13F, true); sampleText.Margin = new Padding(0, 26, 0, 15); Stack(page, sampleText);
            // The buttons sit in an auto-sized bottom row, so they stay visible below the
            // stretching settings area.
            TableLayoutPanel outer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 }; outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); outer.RowStyles.Add(new RowStyle(SizeType.AutoSize)); outer.Controls.Add(page, 0, 0); outer.Controls.Add(actions, 0, 1); tab.Controls.Add(outer);
        }
        private void SaveDisplay()
        {
            Safe(() => {
                // Each index is mapped back to its stored value: the text percentage through the
                // same array as the page, and the fiscal start as index + 1. RefreshComparison
                // runs after ApplyDisplay because a new fiscal start changes the comparison
                // periods.
                store.Settings.TextPercent = new[] { 100, 110, 115, 130, 150 }[displayText.SelectedIndex]; store.Settings.ClearContrast = displayContrast.SelectedIndex == 1; store.Settings.FiscalStartMonth = fiscalStart.SelectedIndex + 1; store.Settings.LockWindowSize = windowMode.SelectedIndex == 0; store.SaveSettings(false); ApplyDisplay(); RefreshComparison(); SetStatus("表示設定を保存しました。次回起動時にも同じ設定で開きます。");
            });
        }
    }
}
