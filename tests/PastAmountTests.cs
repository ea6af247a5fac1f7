/*
 * Covers hand-entered past amounts: entering, editing and deleting them, managing comparison
 * items, comparing them with recorded expenses, and showing them in history, CSV and reports. The
 * window tests queue an Action<Form> on ui.Answers that holds the steps to perform inside the
 * dialog, then open it. Enter fills the unit, start year and month, item and amount, then presses
 * save. Past adds a HistoricalAmount straight into the store. PastReporting.Select is also checked
 * directly to see which amounts it takes for a month or a fiscal year.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using HouseholdLedger;
using Xunit;

public class PastAmountTests
{
    static void Enter(Form f, string unit, int year, int month, string item, string amount)
    {
        Ui.Choose(Ui.Named<ComboBox>(f, "入力する単位"), unit); Ui.Named<NumericUpDown>(f, "年（開始年）").Value = year;
        // The month combo is indexed from January at 0, so month − 1 selects it; May gives index
        // 4, and the saved Start is 2024-05-01.
        Ui.Named<ComboBox>(f, "月（開始月）").SelectedIndex = month - 1; Ui.Choose(Ui.Named<ComboBox>(f, "項目"), item);
        Ui.Type(f, "金額（円）", amount); Ui.Click(f, "金額を保存");
    }
    /// <summary>
    /// Start is a yyyy-MM-dd string. Months is the span: 1 for a monthly amount and 12 for a year
    /// total, as the assertions compare.
    /// </summary>
    static void Past(LedgerStore s, string id, string item, string start, int months, decimal amount, string note = "") => s.Data.HistoricalAmounts.Add(new HistoricalAmount { Id = id, ItemId = item, Start = start, Months = months, Amount = amount, Note = note });
    static string Cell(DataGridView g, int row, string column) => Convert.ToString(g.Rows[row].Cells[column].Value);

    [Fact]
    public void EntersEditsAndDeletesMonthlyAndFiscalYearAmounts()
    {
        using var ui = new Ui();
        ui.Answers.Enqueue((Action<Form>)(f =>
        {
            // Every row of the table two levels above the save button must have a non-zero height.
            Assert.DoesNotContain(0, ((TableLayoutPanel)Ui.Named<Button>(f, "金額を保存").Parent.Parent).GetRowHeights());
            // May and June 2024 electricity are saved. The fiscal-year water total from April 2022
            // covers 12 months, so the September 2022 water entry overlaps it and is refused with
            // 期間が重なっています. The empty July amount brings the 空欄は未入力 message and saves nothing.
            Enter(f, "月別", 2024, 5, "電気代", "7500");
            Enter(f, "月別", 2024, 6, "電気代", "7000");
            Enter(f, "年度合計", 2022, 4, "水道代", "48000");
            Enter(f, "月別", 2022, 9, "水道代", "4000");
            Enter(f, "月別", 2024, 7, "電気代", "");
            var grid = Ui.All<DataGridView>(f).Single();
            // Selecting the June row loads it into the form, so saving 7100 replaces that amount
            // instead of adding a row. May is then selected and deleted.
            grid.ClearSelection(); grid.Rows.Cast<DataGridViewRow>().First(r => ((HistoricalAmount)r.Tag).Start == "2024-06-01").Selected = true; Ui.Pump();
            Ui.Type(f, "金額（円）", "7100"); Ui.Click(f, "金額を保存");
            grid.ClearSelection(); grid.Rows.Cast<DataGridViewRow>().First(r => ((HistoricalAmount)r.Tag).Start == "2024-05-01").Selected = true; Ui.Pump();
            Ui.Click(f, "選んだ金額を削除"); f.Close();
        }));
        ui.Click("過去の金額を入力");
        Assert.Contains("期間が重なっています", ui.Messages[0]); Assert.Contains("空欄は未入力", ui.Messages[1]);
        var saved = ui.Store.Data.HistoricalAmounts.OrderBy(a => a.Start).ToList();
        // What remains, as start:months:amount, is the 2022 fiscal-year water total and the edited
        // June value.
        Assert.Equal(new[] { "2022-04-01:12:48000", "2024-06-01:1:7100" }, saved.Select(a => a.Start + ":" + a.Months + ":" + a.Amount));
        // After the window closes, the main form is expected on tab 1 with historyPast set.
        Assert.Equal(1, ui.Get<ButtonPages>("tabs").SelectedIndex);
        Assert.True(ui.Get<bool>("historyPast"));
    }

    [Fact]
    public void AWindowOpenedForANewAmountDoesNotOverwriteTheFirstRowAndAFailedSaveKeepsTheItem()
    {
        using var ui = new Ui(s => { Past(s, "may", "electricity", "2024-05-01", 1, 7500); Past(s, "year", "water", "2023-01-01", 12, 50000); });
        using var window = new HistoricalWindow(ui.Store);
        ui.Answers.Enqueue((Action<Form>)(f =>
        {
            // A June electricity amount does not conflict. March 2023 water falls inside the
            // seeded year from 2023-01-01 and is refused, yet the item box must still show 水道代.
            Enter(f, "月別", 2024, 6, "電気代", "7000");
            Enter(f, "月別", 2023, 3, "水道代", "4000");
            Assert.Equal("水道代", Convert.ToString(Ui.Named<ComboBox>(f, "項目").SelectedItem));
            // Selecting row 1 is expected to load an electricity amount, switching the item box
            // back to 電気代.
            var grid = Ui.All<DataGridView>(f).Single(); grid.ClearSelection(); grid.Rows[1].Selected = true; Ui.Pump();
            Assert.Equal("電気代", Convert.ToString(Ui.Named<ComboBox>(f, "項目").SelectedItem)); f.Close();
        }));
        // The window is shown directly, owned by the main form, rather than through the main
        // form's button.
        window.ShowDialog(ui.Form);
        Assert.Contains("期間が重なっています", ui.Messages[0]);
        // Both electricity amounts survive: the new June 7000 did not overwrite the seeded May
        // 7500.
        Assert.Equal(new[] { 7500m, 7000m }, ui.Store.Data.HistoricalAmounts.Where(a => a.ItemId == "electricity").OrderBy(a => a.Start).Select(a => a.Amount));
    }

    [Fact]
    public void ComparisonItemsAreAddedRenamedAndDeleted()
    {
        using var ui = new Ui();
        using var window = new HistoricalWindow(ui.Store);
        ui.Answers.Enqueue((Action<Form>)(f =>
        {
            // The item window opens from inside the past-amount window, so its script is queued
            // while the first script runs.
            ui.Answers.Enqueue((Action<Form>)(items =>
            {
                // 灯油代 is added with two keywords separated by 、. An empty name is then tried, the
                // item is renamed to 灯油, and the existing item with id daily is selected and
                // deleted. The first message is expected to contain 比較用の項目.
                Ui.Type(items, "項目名", "灯油代"); Ui.Type(items, "キーワード", "灯油、ガソリンスタンド"); Ui.Click(items, "項目を追加");
                Ui.Type(items, "項目名", ""); Ui.Click(items, "項目を追加");
                Ui.Type(items, "項目名", "灯油"); Ui.Click(items, "選んだ項目を変更");
                Ui.All<ListBox>(items).Single().SelectedItem = ui.Store.Data.HistoricalItems.Single(i => i.Id == "daily"); Ui.Pump();
                Ui.Click(items, "選んだ項目を削除"); items.Close();
            }));
            Ui.Click(f, "比較項目を追加・編集");
            // The parent's item box must already list the renamed item once the item window
            // closes.
            Assert.Contains("灯油", Ui.Named<ComboBox>(f, "項目").Items.Cast<HistoricalItem>().Select(i => i.Name)); f.Close();
        }));
        // ShowDialog is expected to return OK after the items were changed.
        Assert.Equal(DialogResult.OK, window.ShowDialog(ui.Form));
        Assert.Contains("比較用の項目", ui.Messages[0]);
        var added = ui.Store.Data.HistoricalItems.Single(i => i.Name == "灯油");
        // Matches is expected to accept the record on its ガソリンスタンド shop alone. Neither the content
        // 18L nor the use 光熱費 is a keyword.
        Assert.True(HistoricalComparison.Matches(added, EntryTests.Sample("18L", "ガソリンスタンド", "光熱費", 2000)));
        Assert.DoesNotContain(ui.Store.Data.HistoricalItems, i => i.Id == "daily");
    }

    [Fact]
    public void PastAmountsAreComparedWithRecordsAndTheMatchingWindowChangesTheComparison()
    {
        // month is the first day of this month. Side A is last month with hand-entered amounts,
        // and side B is this month with records.
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        using var ui = new Ui(s =>
        {
            Past(s, "a", "electricity", month.AddMonths(-1).ToString("yyyy-MM-dd"), 1, 8000);
            Past(s, "b", "food", month.AddMonths(-1).ToString("yyyy-MM-dd"), 1, 20000);
            // This month's records: 10000 for 電気料金 and 3000 for ガスと電気, both under 光熱費, and 15000
            // for 食材 under 食費.
            EntryTests.Seed(s, new Expense { Id = "elec", Date = month.ToString("yyyy-MM-dd"), Amount = 10000, Payment = "現金", Category = "光熱費", Content = "電気料金", UpdatedAt = "x" },
                new Expense { Id = "food", Date = month.ToString("yyyy-MM-dd"), Amount = 15000, Payment = "現金", Category = "食費", Content = "食材", UpdatedAt = "x" },
                new Expense { Id = "gasdenki", Date = month.ToString("yyyy-MM-dd"), Amount = 3000, Payment = "現金", Category = "光熱費", Content = "ガスと電気", UpdatedAt = "x" });
        });
        ui.Tab("月・年度の比較");
        Ui.Choose(ui.Get<ComboBox>("compareYearA"), month.AddMonths(-1).Year.ToString()); ui.Get<ComboBox>("compareMonthA").SelectedIndex = month.AddMonths(-1).Month - 1;
        Ui.Choose(ui.Get<ComboBox>("compareYearB"), month.Year.ToString()); ui.Get<ComboBox>("compareMonthB").SelectedIndex = month.Month - 1;
        Ui.Choose(ui.Get<ComboBox>("compareOrigin"), "過去の手入力と記録を比較");
        var grid = ui.Get<DataGridView>("compareGrid");
        // Row reads cells 0, 1, 2 and 4 as name|A|B|change, skipping cell 3.
        string Row(string name) { var r = grid.Rows.Cast<DataGridViewRow>().Single(x => (string)x.Cells[0].Value == name); return r.Cells[1].Value + "|" + r.Cells[2].Value + "|" + r.Cells[4].Value; }
        // Electricity: 8,000 to 10,000 is 10,000 / 8,000 − 1 = +25.0 %, so the automatic match
        // counts only the 電気料金 record. Water has neither a past amount nor records.
        Assert.Equal("8,000 円|10,000 円|+25.0 %", Row("電気代")); Assert.Equal("未入力|記録なし|—", Row("水道代"));
        // Two bars are drawn, and the total label reports one record needing review.
        Assert.Equal(2, ui.Get<RateBars>("rateBars").Rows.Count); Assert.Contains("未対応・要確認：1件", ui.Get<Label>("compareTotal").Text);
        // Match queues a script for the matching window. It selects the record by its Tag, chooses
        // 電気代 and presses the given button.
        void Match(string record, string button) => ui.Answers.Enqueue((Action<Form>)(f =>
        {
            var g = Ui.All<DataGridView>(f).Single(); g.ClearSelection(); g.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Tag == record).Selected = true;
            Ui.Choose(Ui.Named<ComboBox>(f, "対応させる比較項目"), "電気代"); Ui.Click(f, button); f.Close();
        }));
        // Assigning gasdenki to electricity gives 10,000 + 3,000 = 13,000, and 13,000 / 8,000 − 1
        // = +62.5 %. The assignment is stored under the record id.
        Match("gasdenki", "この項目に対応させる"); ui.Click("記録との対応を確認");
        Assert.Equal("8,000 円|13,000 円|+62.5 %", Row("電気代")); Assert.Equal("electricity", ui.Store.Data.HistoricalAssignments["gasdenki"]);
        // Excluding elec leaves only the assigned 3,000: 3,000 / 8,000 − 1 = −62.5 %.
        Match("elec", "比較から除外"); ui.Click("記録との対応を確認");
        Assert.Equal("8,000 円|3,000 円|-62.5 %", Row("電気代"));
        // Two scripts serve two openings of the window. Resetting both clears every stored
        // assignment and restores +25.0 %, and no expense is removed.
        Match("elec", "自動の対応に戻す"); Match("gasdenki", "自動の対応に戻す"); ui.Click("記録との対応を確認"); ui.Click("記録との対応を確認");
        Assert.Empty(ui.Store.Data.HistoricalAssignments); Assert.Equal("8,000 円|10,000 円|+25.0 %", Row("電気代"));
        Assert.Equal(3, ui.Store.Data.Expenses.Count);
    }

    [Fact]
    public void HistoryReportAndCsvShowPastAmountsForAMonthOrAFiscalYear()
    {
        using var ui = new Ui(s => { s.Settings.FiscalStartMonth = 4; Past(s, "m", "electricity", "2023-05-01", 1, 7000, "夏前"); Past(s, "y", "water", "2023-04-01", 12, 48000); Past(s, "g", "gas", "2023-01-01", 12, 30000); Past(s, "o", "electricity", "2024-04-01", 1, 9000); });
        ui.Tab("履歴を見る"); ui.Get<RadioButton>("historyPastChoice").Checked = true; Ui.Pump();
        // With the fiscal year starting in April, 2023 runs from 2023-04 to 2024-03. It takes the
        // May amount and the water year starting 2023-04-01: 7,000 + 48,000 = 55,000. The gas year
        // from January and the April 2024 amount are left out.
        Ui.Choose(ui.Get<ComboBox>("year"), "2023"); Ui.Choose(ui.Get<ComboBox>("month"), "年度全体");
        var records = ui.Get<DataGridView>("records");
        Assert.Equal(2, records.Rows.Count); Assert.Contains("55,000 円", ui.Get<Label>("historyTotal").Text); Assert.Contains("年額は年度全体で確認", ui.Get<Label>("historyTotal").Text);
        Ui.Choose(ui.Get<ComboBox>("filterCategory"), "電気代"); Assert.Equal(1, records.Rows.Count);
        Ui.Choose(ui.Get<ComboBox>("filterCategory"), "すべて"); ui.Get<TextBox>("search").Text = "夏前"; Ui.Pump(); Assert.Equal(1, records.Rows.Count);
        var file = Path.Combine(ui.Folder, "past.csv"); ui.Answers.Enqueue(file); ui.Click("表示中の記録をCSV保存");
        // A past-amount CSV line holds the period label, start, months, item, amount and note.
        Assert.Equal("\"2023年5月\",\"2023-05-01\",\"1\",\"電気代\",\"7000\",\"夏前\"", File.ReadAllLines(file)[1]);
        ui.Tab("集計・グラフ"); ui.Get<RadioButton>("reportPastChoice").Checked = true; Ui.Pump();
        Ui.Choose(ui.Get<ComboBox>("reportYear"), "2023"); Ui.Choose(ui.Get<ComboBox>("reportMonth"), "5月");
        // May 2023 holds only the 7,000 monthly amount, and no budget applies to past amounts.
        Assert.Equal("7,000 円", ui.Get<Label>("reportTotal").Text); Assert.Equal("対象外（過去入力）", ui.Get<Label>("reportBudget").Text);
        Ui.Choose(ui.Get<ComboBox>("reportMonth"), "年度全体");
        // The title reports one year amount that cannot be split into the fiscal-year period.
        Assert.Equal("55,000 円", ui.Get<Label>("reportTotal").Text); Assert.Contains("対象期間へ分割できない年額 1件", ui.Get<Label>("reportTitle").Text);
        // 水道代, 48,000 of the 55,000, is expected in the first summary row.
        Assert.Equal("● 水道代", ui.Get<DataGridView>("summary").Rows[0].Cells[0].Value);
    }

    [Fact]
    public void PastSelectionTakesWholeAmountsOfTheMonthOrFiscalYearOnly()
    {
        var data = new LedgerData();
        data.HistoricalAmounts.Add(new HistoricalAmount { Id = "1", ItemId = "water", Start = "2023-04-01", Months = 12, Amount = 1 });
        data.HistoricalAmounts.Add(new HistoricalAmount { Id = "2", ItemId = "gas", Start = "2023-03-01", Months = 1, Amount = 2 });
        // For June 2023 with the fiscal year starting in 4, the water year covers June but is not
        // a single month. It is taken as no value and counted as outside the period. End is
        // 2023-07-01, the first day after June.
        var month = PastReporting.Select(data, new Filter { Year = 2023, Month = 6 }, 4);
        Assert.Empty(month.Values); Assert.Equal(1, month.OutsidePeriod); Assert.Equal(new DateTime(2023, 7, 1), month.End);
        // Month 0 means the whole fiscal year. Fiscal 2022 runs from 2022-04-01 to March 2023, so
        // it takes the March 2023 gas month. The water year from April 2023 lies wholly after the
        // period and is not counted.
        var year = PastReporting.Select(data, new Filter { Year = 2022, Month = 0 }, 4);
        Assert.Equal(new[] { "2" }, year.Values.Select(v => v.Id)); Assert.Equal(new DateTime(2022, 4, 1), year.Start); Assert.Equal(0, year.OutsidePeriod);
    }
}
