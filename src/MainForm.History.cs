/*
 * Fills the main window's choice lists and the year ranges, builds the history and breakdown
 * pages, and handles the history page's edit, delete, CSV export and PDF import actions. The
 * shared `loading` flag is the key piece of state: the refresh methods raise it while they
 * repopulate combos, and every filter change handler checks it, so filling lists never triggers a
 * half-built redraw. Each filter bar stores its combos into either the history fields or the
 * report fields, and `ReadFilter` reads one of those sets back into a `Filter`.
 * `LedgerMath.Select` then picks matching expenses for both the grid and the CSV. Past mode
 * (`historyPast`, `reportPast`) sends work to separate past-data methods.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace HouseholdLedger
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Repopulates every choice list from the current store. It must run before the filter bars
        /// can produce results, because `RefreshRecords` returns early while the year combo is
        /// still empty. It does not redraw the grids itself, so callers refresh the views
        /// afterwards.
        /// </summary>
        private void RefreshItems()
        {
            // While `loading` is true, the filter change handlers attached in `FilterBar` do
            // nothing, so the many `SelectedIndexChanged` events fired by refilling are ignored.
            loading = true;
            FillCombo(category, store.Data.Categories, null);
            FillCombo(payment, store.Data.Payments.Select(p => p.Name), null);
            FillCombo(secondaryPayment, new[] { "使わない" }.Concat(store.Data.Payments.Select(p => p.Name)), null);
            // Filter lists start with "すべて" (no narrowing). In past mode the use list shows
            // historical item names instead of the current categories.
            FillCombo(filterCategory, new[] { "すべて" }.Concat(historyPast ? store.Data.HistoricalItems.Select(i => i.Name) : store.Data.Categories), null);
            FillCombo(filterPayment, new[] { "すべて" }.Concat(store.Data.Payments.Select(p => p.Name)), null);
            FillCombo(filterGroup, new[] { "すべて" }.Concat(LedgerStore.PaymentGroups), null);
            FillCombo(reportCategory, new[] { "すべて" }.Concat(reportPast ? store.Data.HistoricalItems.Select(i => i.Name) : store.Data.Categories), null);
            FillCombo(reportPayment, new[] { "すべて" }.Concat(store.Data.Payments.Select(p => p.Name)), null);
            FillCombo(reportGroup, new[] { "すべて" }.Concat(LedgerStore.PaymentGroups), null);
            FillCombo(budgetCategory, new[] { "全体" }.Concat(store.Data.Categories), null);
            categoriesList.Items.Clear();
            categoriesList.Items.AddRange(store.Data.Categories.Cast<object>().ToArray());
            paymentsList.Items.Clear();
            paymentsList.Items.AddRange(store.Data.Payments.Select(p => p.Name + "  ／  " + p.Group).Cast<object>().ToArray());
            paymentsList2.Items.Clear();
            paymentsList2.Items.AddRange(store.Data.Payments.Select(p => p.Name + "  ／  " + p.Group).Cast<object>().ToArray());
            pointsList.Items.Clear();
            // Payments are split into these two lists by exact match on their `Group` string, so a
            // payment in any other group appears in neither.
            pointsList.Items.AddRange(store.Data.Payments.Where(p => p.Group == "ポイント").Select(p => p.Name).Cast<object>().ToArray());
            electronicList.Items.Clear();
            electronicList.Items.AddRange(store.Data.Payments.Where(p => p.Group == "電子決済").Select(p => p.Name).Cast<object>().ToArray());
            FillCombo(compareGroup, new[] { "すべて" }.Concat(LedgerStore.PaymentGroups), null);
            FillCombo(comparePayment, new[] { "すべて" }.Concat(store.Data.Payments.Select(p => p.Name)), null);
            // Called inside the `loading` window so that refilling the year combos also fires no
            // refresh.
            RefreshYears();
            loading = false;
        }

        /// <summary>
        /// Rebuilds the year combos while keeping each combo's current choice, which is read before
        /// the lists are cleared.
        /// </summary>
        private void RefreshYears()
        {
            string y = Pick(year), ry = Pick(reportYear);
            // The list covers the 11 years from five years ago to five years ahead. It also adds
            // every expense's year and the year before it, plus the years that historical amounts
            // span. `End` is treated as exclusive: an `End` of 1 January gives the previous year.
            // Duplicates are removed and the newest year comes first.
            List<string> years = Enumerable.Range(DateTime.Today.Year - 5, 11)
                .Concat(store.Data.Expenses.Select(e => e.Day.Year))
                .Concat(store.Data.Expenses.Select(e => e.Day.Year - 1))
                .Concat(store.Data.HistoricalAmounts.Select(a => a.Begin.Year))
                .Concat(store.Data.HistoricalAmounts.Select(a => a.End.AddDays(-1).Year))
                .Distinct().OrderByDescending(v => v).Select(v => v.ToString()).ToList();
            FillCombo(year, years, string.IsNullOrEmpty(y) ? DateTime.Today.Year.ToString() : y);
            FillCombo(reportYear, years, string.IsNullOrEmpty(ry) ? DateTime.Today.Year.ToString() : ry);
            // With no earlier choice, comparison A defaults to the year of one month ago, so in
            // January it is last year while B is this year.
            FillCombo(compareYearA, years, string.IsNullOrEmpty(Pick(compareYearA)) ? DateTime.Today.AddMonths(-1).Year.ToString() : Pick(compareYearA));
            FillCombo(compareYearB, years, string.IsNullOrEmpty(Pick(compareYearB)) ? DateTime.Today.Year.ToString() : Pick(compareYearB));
        }

        /// <summary>
        /// Builds one six-column filter row and wires it to either the breakdown page or the
        /// history page. Which page is chosen by `reporting`, and that also decides which form
        /// fields receive the new controls.
        /// </summary>
        private Control FilterBar(bool reporting)
        {
            var bar = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 6, Padding = new Padding(0, 5, 0, 12) };
            // Two narrow columns at 13% and four at 18.5% add up to exactly 100%.
            for (int i = 0; i < 6; i++) bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, i < 2 ? 13f : 18.5f));
            var y = Theme.Combo(); var m = Theme.Combo(); var cat = Theme.Combo(); var group = Theme.Combo(); var pay = Theme.Combo(); var box = Theme.TextBox(false);
            var labels = new[] { "年", "月", "使い道", "支払いの種類", "支払い方法", "店名・内容を検索" };
            var controls = new Control[] { y, m, cat, group, pay, box };
            var helpText = new[]
            {
                "集計・表示する年を選びます。記録のある過去の年も表示されます。",
                "「年全体」を選ぶと、その年の1月から12月までをまとめて表示します。",
                "特定の使い道だけを見るときに選びます。",
                "現金だけ、クレジットだけ、電子決済だけ、ポイントだけなどに絞れます。",
                "カード名や電子決済サービス名など、登録した支払い方法ごとに絞れます。",
                "店名・購入内容・メモから部分一致で探します。金額や使い道は、他の欄で絞り込みます。"
            };
            for (int i = 0; i < 6; i++)
            {
                var l = Theme.Label(labels[i], 9f); l.ForeColor = Theme.Muted; bar.Controls.Add(l, i, 0);
                // Labels go in row 0 and inputs in row 1. The last box gets no right margin so it
                // lines up with the edge.
                controls[i].Margin = new Padding(0, 4, i == 5 ? 0 : 10, 3); bar.Controls.Add(controls[i], i, 1);
                controls[i].AccessibleName = (reporting ? "集計の" : "履歴の") + labels[i];
                AttachHelp(controls[i], labels[i], helpText[i]);
            }
            // Month index 0 is "年全体" (the whole year) and indexes 1–12 are the months, which
            // `ReadFilter` uses directly as the month number. This fill happens before the change
            // handler is attached, so it triggers no refresh.
            FillCombo(m, new[] { "年全体" }.Concat(Enumerable.Range(1, 12).Select(n => n + "月")), DateTime.Today.Month + "月");
            // `ReadFilter` and the refresh methods find these controls only through the fields
            // assigned here, so each page's bar must be built before its refresh runs.
            if (reporting) { reportYear = y; reportMonth = m; reportCategory = cat; reportGroup = group; reportPayment = pay; reportSearch = box; }
            else { year = y; month = m; filterCategory = cat; filterGroup = group; filterPayment = pay; search = box; }
            EventHandler change = delegate { if (!loading) { if (reporting) RefreshReport(); else RefreshRecords(); } };
            foreach (var c in new[] { y, m, cat, group, pay }) c.SelectedIndexChanged += change;
            box.TextChanged += change;
            return bar;
        }

        /// <summary>
        /// Turns one page's filter controls into a `Filter` value that `LedgerMath` uses.
        /// </summary>
        private Filter ReadFilter(bool reporting)
        {
            var yearCombo = reporting ? reportYear : year;
            var monthCombo = reporting ? reportMonth : month;
            int current = DateTime.Today.Year;
            int.TryParse(Pick(yearCombo), out current);
            return new Filter
            {
                Year = current,
                Month = Math.Max(0, monthCombo.SelectedIndex),
                Category = Pick(reporting ? reportCategory : filterCategory),
                Payment = Pick(reporting ? reportPayment : filterPayment),
                Group = Pick(reporting ? reportGroup : filterGroup),
                Search = (reporting ? reportSearch : search).Text
            };
        }

        /// <summary>
        /// Lays out the saved records page: heading, filter, a grid that fills the remaining
        /// height, and an action row.
        /// </summary>
        private void BuildHistory(ButtonPage tab)
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.Controls.Add(Heading("保存した記録", "条件を選ぶと、該当する記録だけ表示します。行を選んで「選んだ記録を修正」を押すと、入力画面で直せます。削除した記録は集計からも除かれます。"), 0, 0);
            panel.Controls.Add(SourceAndFilter(true), 0, 1);
            records = Theme.Grid();
            Theme.Column(records, "date", "日付", 15f); Theme.Column(records, "merchant", "店名", 20f); Theme.Column(records, "content", "購入内容", 24f);
            Theme.Column(records, "category", "使い道", 17f); Theme.Column(records, "payment", "支払い①・②", 38f); Theme.Column(records, "amount", "合計", 17f, true); Theme.Column(records, "matched", "対象額", 17f, true);
            panel.Controls.Add(records, 0, 2);
            // The `RowIndex` check skips double-clicks on the column header, which reports -1.
            records.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) EditExpense(); };
            var edit = Theme.Button("選んだ記録を修正", true); var del = Theme.Button("選んだ記録を削除"); var export = Theme.Button("表示中の記録をCSV保存");
            var pdf = Theme.Button("過去のPDFを取り込む");
            pdf.Click += delegate { OpenPdfImport(); };
            AttachHelp(pdf, "過去のPDFを取り込む", "過去の家計簿PDFをこのPC内で読み取り、日付や金額を確認・修正してから登録します。文字のPDFとスキャンしたPDFに対応します。AIへの送信は行いません。");
            historyTotal = Theme.Label("", 10f, true); historyTotal.Margin = new Padding(14, 12, 0, 0);
            edit.Click += delegate { EditExpense(); }; del.Click += delegate { DeleteExpense(); }; export.Click += delegate { ExportCsv(); };
            historicalHistoryButton = Theme.Button("過去の金額を入力", true);
            historicalHistoryButton.Click += delegate { OpenHistoricalInput(null); };
            AttachHelp(historicalHistoryButton, "過去の金額を入力", "前年度など、使い始める前の電気代・水道代を月別または年度合計で入れます。日々の買い物とは別に保存し、月・年度の比較に使います。既に入れた比較用金額の修正もできます。");
            panel.Controls.Add(Actions(edit, del, export, pdf, historicalHistoryButton, historyTotal), 0, 3);
            tab.Controls.Add(panel);
        }

        /// <summary>
        /// Redraws the records grid for the history filter. It does nothing until the grid exists
        /// and `RefreshYears` has filled the year combo.
        /// </summary>
        private void RefreshRecords()
        {
            if (records == null || year.Items.Count == 0) return;
            if (historyPast) { RenderPastHistory(); return; }
            // Restores the normal columns, which past mode may have changed.
            ConfigurePastColumns(false);
            Filter f = ReadFilter(false);
            List<Expense> rows = LedgerMath.Select(store.Data, f);
            records.Rows.Clear();
            // The "対象額" column is shown only when a payment kind or payment method narrows the
            // filter, because only then can the matched share differ from the full total.
            records.Columns["matched"].Visible = f.Group != "すべて" || f.Payment != "すべて";
            foreach (Expense e in rows)
            {
                string methods = string.Join(" ＋ ", LedgerMath.Parts(e).Select(p => p.Payment + " " + Theme.Yen(p.Amount)));
                int index = records.Rows.Add(e.Date, e.Merchant, e.Content, e.Category, methods, Theme.Yen(e.Amount), Theme.Yen(LedgerMath.MatchingParts(store.Data, e, f).Sum(p => p.Amount)));
                // The row `Tag` holds the expense `Id`, which `SelectedExpense` uses to find the
                // record again. Content shows its note in a tooltip because the note has no
                // column.
                records.Rows[index].Tag = e.Id; records.Rows[index].Cells[2].ToolTipText = e.Content + (String.IsNullOrWhiteSpace(e.Note) ? "" : "\nメモ：" + e.Note);
                records.Rows[index].Cells[4].ToolTipText = methods;
            }
            historyTotal.Text = rows.Count + " 件 ／ 条件の合計 " + Theme.Yen(LedgerMath.Total(store.Data, rows, f));
        }

        /// <summary>
        /// Returns the expense for the first selected grid row. With no selection it throws, and
        /// `First` also throws if the tagged `Id` is no longer in the store.
        /// </summary>
        private Expense SelectedExpense()
        {
            if (records.SelectedRows.Count == 0) throw new InvalidOperationException("先に、修正または削除する記録の行を選んでください。");
            string id = Convert.ToString(records.SelectedRows[0].Tag);
            return store.Data.Expenses.First(e => e.Id == id);
        }

        private void EditExpense()
        {
            // All work runs inside `Safe`, which receives any exception `SelectedExpense` throws.
            if (historyPast) { Safe(SelectPastForEdit); return; }
            Safe(delegate {
                Expense e = SelectedExpense();
                // Asks before replacing entry fields that hold unsaved input.
                if (dirty && MessageBox.Show(this, "現在の未保存の入力を置き換えて、この記録を修正しますか？", "記録を修正", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                // Setting `editingId` marks the entry form as editing this record rather than
                // adding a new one. `loading` stays raised while the fields are filled.
                loading = true; editingId = e.Id; entryDate.Value = e.Day; primaryAmount.Text = e.PrimaryAmount.ToString("0");
                // The second payment shows "使わない" (not used) whenever its amount is zero or less.
                secondaryPayment.SelectedItem = e.SecondaryAmount > 0 ? e.SecondaryPayment : "使わない";
                secondaryAmount.Text = e.SecondaryAmount > 0 ? e.SecondaryAmount.ToString("0") : "";
                amount.Text = e.Amount.ToString("#,0"); content.Text = e.Content; merchant.Text = e.Merchant; note.Text = e.Note; payment.SelectedItem = e.Payment; category.SelectedItem = e.Category;
                // `dirty` is cleared after `loading` drops, so filling the fields does not count
                // as an unsaved change.
                editTitle.Text = "保存した記録を修正する"; saveEntry.Text = "修正を保存"; loading = false; dirty = false;
                entryMessage.Text = "修正中：" + e.Date + " ／ " + Theme.Yen(e.Amount); tabs.SelectedIndex = 0;
                RefreshSuggestions();
            }); }

        private void DeleteExpense()
        {
            if (historyPast) { DeletePastFromHistory(); return; }
            Safe(delegate {
                Expense e = SelectedExpense();
                if (MessageBox.Show(this, e.Date + " ／ " + e.Merchant + " ／ " + Theme.Yen(e.Amount) + "\nこの記録を削除しますか？", "記録を削除", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // `RemoveAll` by `Id` removes every record with that `Id`, not just the selected
                // row.
                store.Change(delegate(LedgerData d) { d.Expenses.RemoveAll(x => x.Id == e.Id); });
                // If the deleted record was open in the entry form, the form is reset so a later
                // save cannot target a record that no longer exists.
                if (editingId == e.Id) ResetEntry(); RefreshAll(); SetStatus("選んだ記録を削除しました。");
            });
        }

        /// <summary>
        /// Quotes one CSV field. Embedded quotes are doubled, and null becomes an empty field. A
        /// value whose first non-space character is `=`, `+`, `-` or `@` gets a leading apostrophe
        /// so spreadsheet programs read it as text rather than a formula. For example, `-500`
        /// becomes `"'-500"` and `a"b` becomes `"a""b"`.
        /// </summary>
        public static string CsvCell(string text)
        {
            string value = text ?? "";
            string trimmed = value.TrimStart();
            if (trimmed.Length > 0 && "=+-@".IndexOf(trimmed[0]) >= 0) value = "'" + value;
            return '"' + value.Replace("\"", "\"\"") + '"';
        }

        /// <summary>
        /// Writes the records matching the current history filter to a CSV file the user chooses.
        /// </summary>
        private void ExportCsv()
        {
            if (historyPast) { ExportPastCsv(); return; }
            Safe(delegate {
            using (var dialog = new SaveFileDialog { Title = "表示中の記録をCSVで保存", Filter = "CSVファイル|*.csv", FileName = "家計簿_" + DateTime.Today.ToString("yyyyMMdd") + ".csv" })
            {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            Filter f = ReadFilter(false);
            var sb = new StringBuilder("日付,店名,購入内容,使い道,支払い方法①,金額①,支払い方法②,金額②,支出合計,表示条件の対象額,メモ\r\n");
            // The rows are selected again with the same filter rather than read from the grid.
            // Every field, amounts included, goes through `CsvCell`, and a second amount of zero
            // is written as "0".
            foreach (Expense e in LedgerMath.Select(store.Data, f)) sb.AppendLine(String.Join(",", new[] { e.Date, e.Merchant, e.Content, e.Category, e.Payment, e.PrimaryAmount.ToString("0"), e.SecondaryPayment, e.SecondaryAmount.ToString("0"), e.Amount.ToString("0"), LedgerMath.MatchingParts(store.Data, e, f).Sum(p => p.Amount).ToString("0"), e.Note }.Select(CsvCell)));
            // `UTF8Encoding(true)` writes a byte order mark so spreadsheet programs detect UTF-8
            // and show the Japanese text correctly.
            File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(true));
            SetStatus("CSVを保存しました。家計簿アプリに戻すための保存は「バックアップ」を使ってください。");
            }
            });
        }

        /// <summary>
        /// Shows the PDF import dialog over the shared store and refreshes only when the dialog
        /// returns OK.
        /// </summary>
        private void OpenPdfImport()
        {
            Safe(delegate
            {
                using (var import = new PdfImportWindow(store))
                {
                    if (import.ShowDialog(this) == DialogResult.OK)
                    {
                        // Years are rebuilt first because imported records may fall in years not
                        // yet listed.
                        RefreshYears();
                        RefreshAll();
                        RefreshSuggestions();
                        SetStatus("PDFからの取り込みを反映しました。");
                    }
                }
            });
        }

        /// <summary>
        /// Builds a titled card and hands back its value label through `out`, so the caller can
        /// update the figure later. The value starts as "—" and long text is cut off with an
        /// ellipsis.
        /// </summary>
        private Panel StatCard(string title, out Label value)
        {
            Panel panel = Theme.Card();
            panel.Padding = new Padding(16, 12, 16, 12);
            TableLayoutPanel inner = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
            inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Label label = Theme.Label(title, 9f);
            label.ForeColor = Theme.Muted;
            inner.Controls.Add(label, 0, 0);
            value = Theme.Label("—", 18f, true);
            value.AutoSize = false;
            value.AutoEllipsis = true;
            value.Dock = DockStyle.Fill;
            value.TextAlign = ContentAlignment.MiddleLeft;
            inner.Controls.Add(value, 0, 1);
            panel.Controls.Add(inner);
            return panel;
        }

        /// <summary>
        /// Lays out the breakdown page: heading, filter, three stat cards in a fixed 112-pixel row,
        /// the grouping choice, and a body split 42/58 between the donut chart and the summary
        /// grid.
        /// </summary>
        private void BuildReport(ButtonPage tab)
        {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.Controls.Add(Heading("支出の内訳を見る", "月ごと・年ごとに、使い道・支払い方法・支払いの種類・店名で集計できます。円グラフと表は、同じ条件での金額と割合です。"), 0, 0);
            panel.Controls.Add(SourceAndFilter(false), 0, 1);
            TableLayoutPanel cards = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
            for (int i = 0; i < 3; i++) cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            // These `out` parameters fill the `reportTotal`, `reportCount` and `reportBudget`
            // fields that the report refresh writes into.
            cards.Controls.Add(StatCard("表示条件に合う支出", out reportTotal), 0, 0);
            cards.Controls.Add(StatCard("記録の件数", out reportCount), 1, 0);
            cards.Controls.Add(StatCard("月全体の予算残り（全支払い）", out reportBudget), 2, 0);
            panel.Controls.Add(cards, 0, 2);

            grouping = Theme.Combo(); grouping.Dock = DockStyle.None; grouping.Width = 180;
            FillCombo(grouping, new[] { "使い道", "支払いの種類", "支払い方法", "店名" }, "使い道");
            // Unlike the filter bar handlers, this handler does not check `loading`.
            grouping.SelectedIndexChanged += delegate { RefreshReport(); };
            reportTitle = Theme.Label("", 10f, true);
            var localControls = Actions(Theme.Label("内訳の見方", 10f, true), grouping,
                MakeHelpButton("内訳の見方", "「支払いの種類」は現金・クレジットなどの大きな区分です。「支払い方法」はカード名や決済サービス名ごとです。「店名」は入力した店名ごとの合計です。"),
                reportTitle);
            panel.Controls.Add(localControls, 0, 3);

            TableLayoutPanel body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58f));
            donut = new Donut();
            summary = Theme.Grid();
            Theme.Column(summary, "name", "使い道", 48f, false);
            Theme.Column(summary, "amount", "金額", 30f, true);
            Theme.Column(summary, "percent", "割合", 22f, true);
            body.Controls.Add(donut, 0, 0);
            body.Controls.Add(summary, 1, 0);
            panel.Controls.Add(body, 0, 4);
            tab.Controls.Add(panel);
        }
    }
}
