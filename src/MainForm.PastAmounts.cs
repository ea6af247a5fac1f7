/*
 * Handles the past hand-entered monthly or fiscal-year amounts on the main form. It opens the
 * entry and matching dialogs, switches the comparison tab between comparing records with each
 * other and comparing past entries with records, and adds daily/past toggles to the history and
 * report tabs. It also draws past entries into the records grid, the summary grid and the donut.
 * The shared loading flag is set while code changes several controls at once, so the change
 * handlers skip their refresh work, and one refresh runs at the end. Periods are half-open (begin
 * inclusive, end exclusive), so captions show the end minus one day as the last month.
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
        public const string AiExplanation = "AI仕分けは、家計簿アプリからインターネット経由でAIへ直接問い合わせる機能です。そのための接続設定が必要です。\r\n\r\nできること：購入内容と店名を見て、登録した使い道（食費・消耗品など）から候補を1つ提案します。判断が難しい場合は、内容の追記や分けての登録を案内します。候補を確認してから記録できます。\r\n\r\nWindows 11にChatGPTのデスクトップ版を入れる必要はありません。OpenAIの接続用キー（APIキー）とインターネット接続が必要です。APIの利用分はChatGPTの利用枠とは別に管理され、費用がかかる場合があります。\r\n\r\n送る情報：その時に入力した購入内容・店名・使い道の一覧。金額・日付・メモ・過去の家計簿全体は送りません。「AIに問い合わせる」を押した時だけ送信します。\r\n\r\n接続しなくても、入力・集計・グラフ・予算管理・履歴からの候補表示は使えます。履歴候補はこのPC内で処理します。";
        private readonly LedgerStore store;
        private readonly InAppHelp tips;
        private readonly List<Button> helpButtons = new List<Button>();
        private CheckBox helpSwitch;
        private ButtonPages tabs;

        private DateTimePicker entryDate;
        private TextBox amount, primaryAmount, secondaryAmount, content, merchant, note;
        private ComboBox payment, secondaryPayment, category, compareOrigin;
        private Label editTitle, status, entryMessage, suggestionHint, aiState;
        private FlowLayoutPanel suggestions;
        private Button saveEntry, aiButton, historicalMatches;
        private readonly Timer historyTimer = new Timer { Interval = 400 };
        /// <summary>
        /// Id of the record being edited in the entry form, or null while a new record is entered;
        /// SaveExpense updates that record instead of adding one.
        /// </summary>
        private string editingId;
        /// <summary>
        /// loading is the guard the handlers here check: while it is true, selection changes only
        /// restyle controls and do not refresh views.
        /// </summary>
        private bool dirty, loading;
        private Button historicalHistoryButton;
        /// <summary>
        /// Which source each tab shows: true means past hand entries, false means daily records;
        /// history and report switch separately.
        /// </summary>
        private bool historyPast, reportPast;
        private RadioButton historyDailyChoice, historyPastChoice, reportDailyChoice, reportPastChoice;
        private TableLayoutPanel entryRows, entryForm;
        private Panel starterGuide, hintSection;
        private Button toggleHintButton, setupStartButton, budgetStartButton;
        private bool hintsExpanded;

        // 履歴タブ
        private ComboBox year, month, filterCategory, filterPayment, filterGroup, grouping;
        private ComboBox reportYear, reportMonth, reportCategory, reportPayment, reportGroup;
        private TextBox search, reportSearch;
        private DataGridView records, summary;
        private Label historyTotal, reportTitle, reportTotal, reportCount, reportBudget;
        private Donut donut;

        // 予算タブ
        private DateTimePicker budgetMonth;
        private ComboBox budgetCategory;
        private TextBox budgetAmount;
        private DataGridView budgetGrid;
        private Label budgetHint;

        // 設定タブ
        private ListBox categoriesList, paymentsList, paymentsList2, pointsList, electronicList;
        private TextBox categoryName, paymentName, paymentName2, pointName, electronicName;
        private ComboBox paymentGroup, paymentGroup2;
        private TextBox apiKey, model, updateUrl, backupDirectory;
        private ComboBox backupMode;
        private Label aiSaved, updateState, backupState, licenseState;
        private bool keyChanged, updateBusy, updateClosing;
        private string updateInputBaseline;
        private ButtonPages settingsTabs;
        private ComboBox displayText, displayContrast, fiscalStart, helpMode, windowMode;
        private ComboBox compareUnit, compareYearA, compareMonthA, compareYearB, compareMonthB, compareGrouping, compareGroup, comparePayment;
        private Label compareCaption, compareTotal;
        private DataGridView compareGrid;
        private RateBars rateBars;
        private ButtonPages comparisonViews;

        private readonly Dictionary<Control, Font> displayFonts = new Dictionary<Control, Font>();
        private readonly Dictionary<Control, Color[]> displayColors = new Dictionary<Control, Color[]>();
        private readonly Dictionary<TableLayoutPanel, float[][]> displayTables = new Dictionary<TableLayoutPanel, float[][]>();
        private readonly List<Font> scaledFonts = new List<Font>();
        private float previousScale = 1f;
        private bool displayReady;
        private bool fittingEntry;

        /// <summary>
        /// The tab index is captured before the dialog opens so the view can return to the same
        /// place afterwards.
        /// </summary>
        private void OpenHistoricalInput(string selectedId = null)
        {
            int returnTab = tabs.SelectedIndex;
            Safe(delegate {
                using (HistoricalWindow window = new HistoricalWindow(store) { SelectOnShown = selectedId })
                {
                    if (window.ShowDialog(this) == DialogResult.OK)
                    {
                        // Held true while the combos below change, so their handlers and the
                        // source toggles do not refresh one by one; a single RefreshAll runs after
                        // the finally.
                        loading = true;
                        try
                        {
                            // Runs before the year selections below, which pick the saved entry's
                            // year from the year combos.
                            RefreshYears();
                            // Index 1 is "compare past entries with records", so the comparison
                            // tab opens in past mode after any save.
                            compareOrigin.SelectedIndex = 1;
                            if (window.LastSaved != null)
                            {
                                HistoricalAmount saved = window.LastSaved;
                                // A 12-month entry selects yearly comparison (index 1), and
                                // anything else selects monthly. For example, a saved entry
                                // beginning 2021/4 with Months 12 gives unit 1, year A "2021" and
                                // month A index 3.
                                compareUnit.SelectedIndex = saved.Months == 12 ? 1 : 0;
                                compareYearA.SelectedItem = saved.Begin.Year.ToString();
                                compareMonthA.SelectedIndex = saved.Begin.Month - 1;
                            }
                            SelectSavedPast(window.LastSaved);
                            // Going back to tab 1 keeps the user there; from any other tab the
                            // form lands on tab 3.
                            tabs.SelectedIndex = returnTab == 1 ? 1 : 3;
                        }
                        finally { loading = false; }
                        RefreshAll();
                    }
                }
            });
        }
        private Control HistoricalActions()
        {
            compareOrigin = Theme.Combo();
            compareOrigin.Dock = DockStyle.None;
            compareOrigin.Width = 285;
            compareOrigin.Items.AddRange(new object[] { "記録同士を比較", "過去の手入力と記録を比較" });
            compareOrigin.SelectedIndex = 0;

            Button inputButton = Theme.Button("過去の金額を入力・編集", true);
            historicalMatches = Theme.Button("記録との対応を確認", false);
            // Hidden at first; nothing in this part shows it again.
            historicalMatches.Visible = false;
            inputButton.Click += delegate { OpenHistoricalInput(); };
            AttachHelp(inputButton, "過去の金額を入力・編集", "使い始める前の電気代・水道代などを、月別または年度合計で入れます。履歴を見る画面の入口と同じ専用画面です。日々の支出や予算には足しません。");
            AttachHelp(historicalMatches, "記録との対応を確認", "Bで選んだ期間の記録を、電気代・水道代などの比較項目へ対応させます。未対応や複数の項目に当たる記録を確認でき、元の支出は変えません。");
            historicalMatches.Click += delegate
            {
                Safe(delegate {
                    int yearB = int.Parse(Pick(compareYearB));
                    bool annualB = Pick(compareUnit) == "年度の比較";
                    // A yearly B period starts at the configured fiscal start month; a monthly one
                    // uses the chosen month, with index 0 meaning January.
                    int monthB = annualB ? store.Settings.FiscalStartMonth : compareMonthB.SelectedIndex + 1;
                    DateTime begin = new DateTime(yearB, monthB, 1);
                    // The end is exclusive. For example, year B 2023 with fiscal start 4 gives
                    // 2023/4/1 up to 2024/4/1, and monthly B of 2023/6 gives 2023/6/1 up to
                    // 2023/7/1.
                    using (HistoricalMatchWindow window = new HistoricalMatchWindow(store, begin, annualB ? begin.AddYears(1) : begin.AddMonths(1)))
                    {
                        // The comparison is only redrawn when the dialog reports OK.
                        if (window.ShowDialog(this) == DialogResult.OK) RefreshComparison();
                    }
                });
            };
            compareOrigin.SelectedIndexChanged += delegate { if (!loading) RefreshComparison(); };
            AttachHelp(compareOrigin, "比較元を選ぶ", "過去の手入力はA、日々の記録はBとして比較します。未入力の金額や未対応の記録を0円とみなして増減率を出すことはありません。");
            return Actions(compareOrigin, inputButton, historicalMatches);
        }
        private void RenderHistoricalComparison(DateTime beginA, DateTime endA, DateTime beginB, DateTime endB)
        {
            // Column A is the past hand entries and column B is this ledger's records, each over
            // its own half-open range.
            HistoricalResult result = HistoricalComparison.Compare(store.Data, beginA, endA, beginB, endB);
            compareGrid.Columns[0].HeaderText = "比較項目";
            compareGrid.Columns[1].HeaderText = "A：過去の手入力";
            compareGrid.Columns[2].HeaderText = "B：この家計簿の記録";
            compareGrid.Rows.Clear();
            foreach (HistoricalRow row in result.Rows)
            {
                // With nothing entered for the item, column A shows the coverage text instead of
                // an amount. A partial entry gets a suffix saying only the entered part is summed.
                string aText = row.Covered == 0 ? row.Coverage : Theme.Yen(row.Entered) + (row.Complete ? "" : "（入力分）");
                // A missing difference shows a dash. A missing rate beside a present difference
                // means the A side is zero, so the rate cannot be computed.
                int index = compareGrid.Rows.Add(row.Item.Name, aText, row.ActualCount == 0 ? "記録なし" : Theme.Yen(row.Actual), row.Difference == null ? "—" : SignedYen(row.Difference.Value), row.Rate == null ? (row.Difference == null ? "—" : "比較元0円：算出不可") : RateText(row.Rate));
                compareGrid.Rows[index].Cells[1].ToolTipText = row.Coverage;
                compareGrid.Rows[index].Cells[4].ToolTipText = row.Coverage + " ／ 現在の記録 " + row.ActualCount + "件";
            }
            // Totals and bars use only rows that have a difference, so A and B sum the same set of
            // items.
            List<HistoricalRow> comparable = result.Rows.Where(r => r.Difference != null).ToList();
            decimal beforeTotal = comparable.Sum(r => r.Entered), afterTotal = comparable.Sum(r => r.Actual);
            compareTotal.Text = comparable.Count == 0 ? "比較できる項目はまだありません。過去の金額と、現在の記録の対応を確認してください。" : "比較できる項目：" + comparable.Count + "件　A：" + Theme.Yen(beforeTotal) + " → B：" + Theme.Yen(afterTotal) + "　／ 未対応・要確認：" + result.Unresolved.Count + "件";
            compareCaption.Text = "A（手入力）：" + beginA.ToString("yyyy/M") + "～" + endA.AddDays(-1).ToString("yyyy/M") + "　B（記録）：" + beginB.ToString("yyyy/M") + "～" + endB.AddDays(-1).ToString("yyyy/M") + "\n未入力・年の途中までの入力・記録なしは増減を出しません。過去の金額を入力し、対応を確認してください。";
            rateBars.Rows = comparable.Select(r => new ComparisonRow { Name = r.Item.Name, Before = r.Entered, After = r.Actual }).ToList();
            // Each bar gets 42 pixels plus 32 for margins, never less than 240. For example, 6
            // rows give 284, and 4 rows give 200, which is raised to 240.
            rateBars.Height = Math.Max(240, comparable.Count * 42 + 32);
            rateBars.Invalidate();
        }
        private Control SourceAndFilter(bool history)
        {
            TableLayoutPanel block = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 2 };
            block.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            block.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            FlowLayoutPanel selector = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            selector.Controls.Add(Theme.Label("表示するデータ", 10f, true));
            // Radio buttons drawn as flat toggle buttons. The same builder makes the pair for the
            // history tab and for the report tab, and the fields below remember which pair is
            // which.
            RadioButton daily = SourceChoice("日々の記録"), past = SourceChoice("過去の手入力");
            // Checked is set before the handler is attached, so it does not run here; that is why
            // the daily button is coloured by hand further down.
            daily.Checked = true; selector.Controls.Add(daily); selector.Controls.Add(past);
            if (history) { historyDailyChoice = daily; historyPastChoice = past; }
            else { reportDailyChoice = daily; reportPastChoice = past; }
            EventHandler changed = delegate(object sender, EventArgs e) {
                RadioButton checkedButton = (RadioButton)sender;
                // CheckedChanged fires for both the button turning off and the one turning on.
                // Returning on the unchecked one makes each switch run once.
                if (!checkedButton.Checked) return;
                checkedButton.BackColor = Theme.Pale; checkedButton.ForeColor = Theme.Accent;
                RadioButton other = ReferenceEquals(checkedButton, daily) ? past : daily;
                other.BackColor = Color.White; other.ForeColor = Theme.Ink;
                // While loading is set, only the colours change; state and filters are left to the
                // code that set the flag.
                if (loading) return;
                // The previous value is restored rather than cleared, so a caller that already
                // holds loading keeps it. The refresh runs after loading is restored, so the
                // refresh methods see it unset.
                bool old = loading; loading = true;
                try {
                    if (history) historyPast = ReferenceEquals(checkedButton, past);
                    else reportPast = ReferenceEquals(checkedButton, past);
                    SyncSourceFilters(history);
                } finally { loading = old; }
                if (history) RefreshRecords(); else RefreshReport();
            };
            daily.CheckedChanged += changed; past.CheckedChanged += changed;
            daily.BackColor = Theme.Pale;
            AttachHelp(daily, "日々の記録", "入力する画面やPDFから登録した、1件ずつの買い物を表示・集計します。過去の月額・年額は足しません。");
            AttachHelp(past, "過去の手入力", "過去の金額を入力した月額・年度合計だけを表示・集計します。日々の明細と二重に足さず、選んだ側だけの合計とグラフを表示します。年額を月別へ分割することはありません。");
            block.Controls.Add(selector, 0, 0); block.Controls.Add(FilterBar(!history), 0, 1);
            return block;
        }
        private RadioButton SourceChoice(string text)
        {
            RadioButton button = new RadioButton { Appearance = Appearance.Button, AutoSize = true, Text = text, AccessibleName = text, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Theme.Ink, Padding = new Padding(16, 6, 16, 6), Margin = new Padding(12, 0, 0, 4), Cursor = Cursors.Hand };
            button.FlatAppearance.BorderColor = Theme.Line; return button;
        }
        private void SyncSourceFilters(bool history)
        {
            bool past = history ? historyPast : reportPast;
            ComboBox cat = history ? filterCategory : reportCategory, pay = history ? filterPayment : reportPayment, grp = history ? filterGroup : reportGroup;
            ComboBox m = history ? month : reportMonth; TextBox keyword = history ? search : reportSearch;
            // The category filter lists past comparison items in past mode and spending categories
            // in daily mode, and always starts on "すべて" (all).
            FillCombo(cat, new[] { "すべて" }.Concat(past ? store.Data.HistoricalItems.Select(i => i.Name) : (IEnumerable<string>)store.Data.Categories), "すべて");
            // Past entries carry no payment method or group, so those filters are disabled; the
            // grouping combo is only changed for the report tab.
            pay.Enabled = !past; grp.Enabled = !past; if (!history) grouping.Enabled = !past;
            // The first month item is the whole-period choice: it reads as fiscal year in past
            // mode and calendar year otherwise.
            if (m.Items.Count > 0) m.Items[0] = past ? "年度全体" : "年全体";
            TableLayoutPanel bar = cat.Parent as TableLayoutPanel;
            // The labels are found by cell position (column 2 and column 5 of row 0) in the filter
            // bar; if they move, the lookups return another control or null and the text stays as
            // it was.
            if (bar != null) { Label catLabel = bar.GetControlFromPosition(2, 0) as Label; if (catLabel != null) catLabel.Text = past ? "比較項目" : "使い道"; Label kw = bar.GetControlFromPosition(5,0) as Label; if (kw != null) kw.Text = past ? "項目・メモを検索" : "店名・内容を検索"; }
            AttachHelp(cat, past ? "比較項目" : "使い道", past ? "電気代・水道代など、過去入力の項目で絞り込みます。すべてを選ぶと、この期間の入力分を合計します。" : "登録した使い道で日々の記録を絞り込みます。");
            AttachHelp(m, past ? "月・年度" : "月・年", past ? "月を選ぶと、その月の入力だけを表示します。年度全体は設定した開始月から12か月です。年度合計は月額へ割り振りません。" : "年全体、または各月の記録を表示します。");
            AttachHelp(keyword, past ? "項目・メモの検索" : "店名・内容の検索", past ? "過去に入力した項目名とメモから探します。" : "日々の記録の店名・購入内容・メモから探します。");
        }
        /// <summary>
        /// The end is exclusive. For example, Start 2023/4/1 and End 2024/4/1 print as
        /// 2023/4～2024/3, with a note added when yearly amounts could not be placed in the range.
        /// </summary>
        private string PastPeriodNote(PastReportResult result) { return result.Start.ToString("yyyy/M") + "～" + result.End.AddDays(-1).ToString("yyyy/M") + "（入力されている分の合計）" + (result.OutsidePeriod > 0 ? " ／ 対象期間へ分割できない年額 " + result.OutsidePeriod + "件は含めません" : ""); }
        private void RenderPastHistory()
        {
            // false selects the history tab's filters and true the report tab's; the fiscal start
            // month sets where a fiscal year begins.
            PastReportResult result = PastReporting.Select(store.Data, ReadFilter(false), store.Settings.FiscalStartMonth);
            ConfigurePastColumns(true); records.Rows.Clear();
            foreach (HistoricalAmount saved in result.Values)
            {
                int index = records.Rows.Add(HistoricalComparison.Period(saved), "", store.Data.HistoricalItems.First(i => i.Id == saved.ItemId).Name, "", "", Theme.Yen(saved.Amount), "");
                // The row Tag keeps the entry itself, which the edit and delete actions read back;
                // the note is shown as a tooltip on the item cell.
                records.Rows[index].Tag = saved; records.Rows[index].Cells["content"].ToolTipText = saved.Note;
            }
            historyTotal.Text = result.Values.Count + " 件 ／ 過去の金額 " + Theme.Yen(result.Total);
            // The full period note goes into the accessible description, while the visible text
            // only gains a short hint when yearly amounts fall outside the range.
            historyTotal.AccessibleDescription = PastPeriodNote(result);
            if (result.OutsidePeriod > 0) historyTotal.Text += " ／ 年額は年度全体で確認";
        }
        private void ConfigurePastColumns(bool past)
        {
            records.Columns["merchant"].Visible = !past; records.Columns["category"].Visible = !past; records.Columns["payment"].Visible = !past;
            records.Columns["date"].HeaderText = past ? "対象の期間" : "日付"; records.Columns["content"].HeaderText = past ? "比較項目" : "購入内容"; records.Columns["amount"].HeaderText = past ? "金額" : "合計";
            // The matched column is only hidden here, never shown again.
            if (past) records.Columns["matched"].Visible = false;
        }
        private void RenderPastReport()
        {
            PastReportResult result = PastReporting.Select(store.Data, ReadFilter(true), store.Settings.FiscalStartMonth);
            List<TotalRow> rows = PastReporting.Group(store.Data, result);
            reportTotal.Text = Theme.Yen(result.Total); reportCount.Text = result.Values.Count + " 件（過去の入力）";
            reportTitle.Text = "過去の手入力：" + PastPeriodNote(result); reportTitle.MaximumSize = new Size(840, 0);
            summary.Columns[0].HeaderText = "比較項目"; summary.Rows.Clear();
            // The palette is cycled by row index, so the 9th row with an 8-colour palette reuses
            // the first colour.
            for (int index = 0; index < rows.Count; index++) { TotalRow row = rows[index]; int i = summary.Rows.Add("● " + row.Name, Theme.Yen(row.Amount), row.Percent.ToString("0.0") + " %"); summary.Rows[i].Cells[0].Style.ForeColor = Theme.Palette[index % Theme.Palette.Length]; }
            // The empty text depends on the cause: entries that add up to zero, only yearly
            // amounts outside the range, or no entries at all.
            donut.Rows = rows; donut.Total = result.Total; donut.EmptyText = result.Values.Count > 0 ? "入力された金額は0円" : result.OutsidePeriod > 0 ? "年額は年度全体で確認" : "この期間の入力はありません"; donut.EmptyCaption = "過去の手入力の集計"; donut.Invalidate();
            reportBudget.Text = "対象外（過去入力）"; reportBudget.ForeColor = Theme.Muted;
        }
        private void SelectSavedPast(HistoricalAmount saved)
        {
            // Setting Checked fires the toggle handlers, but callers hold loading, so those
            // handlers only restyle; the flags and filters are set directly here for that reason.
            historyPast = true; reportPast = true; historyPastChoice.Checked = true; reportPastChoice.Checked = true;
            SyncSourceFilters(true); SyncSourceFilters(false);
            if (saved == null) return;
            year.SelectedItem = saved.Begin.Year.ToString(); reportYear.SelectedItem = saved.Begin.Year.ToString();
            // Month index 0 is the whole-period choice, so month n sits at index n. For example,
            // an entry beginning in July selects 7, and a 12-month entry selects 0.
            month.SelectedIndex = saved.Months == 12 ? 0 : saved.Begin.Month; reportMonth.SelectedIndex = saved.Months == 12 ? 0 : saved.Begin.Month;
            search.Clear(); reportSearch.Clear();
        }
        private void SelectPastForEdit()
        {
            // Throws when nothing is selected, and also when the selected row is a daily record
            // without a past entry in its Tag.
            if (records.SelectedRows.Count == 0) throw new InvalidOperationException("編集する過去の金額の行を選んでください。");
            HistoricalAmount saved = records.SelectedRows[0].Tag as HistoricalAmount;
            if (saved == null) throw new InvalidOperationException("過去の金額の行を選び直してください。");
            // Passes the id so the dialog can select that entry when it opens.
            OpenHistoricalInput(saved.Id);
        }
        private void DeletePastFromHistory()
        {
            Safe(delegate {
                if (records.SelectedRows.Count == 0) throw new InvalidOperationException("削除する過去の金額を選んでください。");
                HistoricalAmount saved = (HistoricalAmount)records.SelectedRows[0].Tag;
                if (MessageBox.Show(this, HistoricalComparison.Period(saved) + " の過去の金額を削除しますか？\n日々の記録はそのまま残ります。", "過去の金額", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                // Every past entry with that id is removed through the store; daily records are
                // left as they are, as the prompt tells the user.
                store.Change(delegate (LedgerData d) { d.HistoricalAmounts.RemoveAll(a => a.Id == saved.Id); });
                RefreshAll();
            });
        }
    }
}
