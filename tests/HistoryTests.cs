/*
 * Checks the history tab: filters, search, editing and deleting a record, and CSV export of the
 * rows shown. Opened seeds three records dated the first of this month and switches to the history
 * tab. One of them, with the fixed id split, has a total of 1000 and 200 of it paid in ポイント. Rows
 * counts the grid rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using HouseholdLedger;
using Xunit;

public class HistoryTests
{
    static readonly string ThisMonth = DateTime.Today.ToString("yyyy-MM-");

    static Ui Opened()
    {
        var ui = new Ui(s => EntryTests.Seed(s,
            EntryTests.Sample("夕食の食材", "みどりスーパー", "食費", 2480, ThisMonth + "01"),
            EntryTests.Sample("洗剤", "くらし薬局", "消耗品", 1560, ThisMonth + "01"),
            new Expense { Id = "split", Date = ThisMonth + "01", Amount = 1000, Payment = "現金", SecondaryPayment = "ポイント", SecondaryAmount = 200, Category = "外食", Content = "ランチ", Merchant = "喫茶ひだまり", UpdatedAt = "x" }));
        ui.Tab("履歴を見る"); return ui;
    }
    static int Rows(Ui ui) => ui.Get<DataGridView>("records").Rows.Count;

    [Fact]
    public void FiltersByUsePaymentKindAndSearch()
    {
        using var ui = Opened();
        Assert.Equal(3, Rows(ui));
        Ui.Choose(ui.Get<ComboBox>("filterCategory"), "食費"); Assert.True(1 == Rows(ui), "cat");
        Ui.Choose(ui.Get<ComboBox>("filterCategory"), "すべて"); Ui.Choose(ui.Get<ComboBox>("filterGroup"), "ポイント");
        // The ポイント group keeps only the split record. The total shows its 200 point part, not its
        // 1000, and the matched column becomes visible.
        Assert.True(1 == Rows(ui), "group"); Assert.Contains("200 円", ui.Get<Label>("historyTotal").Text);
        Assert.True(ui.Get<DataGridView>("records").Columns["matched"].Visible);
        // All three records have 現金 as Payment, so that filter keeps all 3.
        Ui.Choose(ui.Get<ComboBox>("filterGroup"), "すべて"); Ui.Choose(ui.Get<ComboBox>("filterPayment"), "現金"); Assert.Equal(3, Rows(ui));
        // A search with a full-width space between the words still finds the one record whose shop
        // is くらし薬局.
        Ui.Choose(ui.Get<ComboBox>("filterPayment"), "すべて"); ui.Get<TextBox>("search").Text = "くらし　薬局"; Ui.Pump(); Assert.Equal(1, Rows(ui));
        // No seeded record falls in next month or anywhere in last year, so both views are empty.
        ui.Get<TextBox>("search").Text = ""; Ui.Choose(ui.Get<ComboBox>("month"), DateTime.Today.AddMonths(1).Month + "月"); Assert.Equal(0, Rows(ui));
        Ui.Choose(ui.Get<ComboBox>("year"), (DateTime.Today.Year - 1).ToString()); Ui.Choose(ui.Get<ComboBox>("month"), "年全体"); Assert.Equal(0, Rows(ui));
    }

    [Fact]
    public void EditKeepsTheIdAndDeleteRemovesTheRecord()
    {
        using var ui = Opened();
        var grid = ui.Get<DataGridView>("records");
        var row = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Tag == "split"); row.Selected = true;
        ui.Click("選んだ記録を修正");
        Assert.Equal(0, ui.Get<ButtonPages>("tabs").SelectedIndex);
        // Editing the split record puts the cash part in amount ①: 1000 − 200 = 800. Raising it to
        // 900 saves 900 + 200 = 1100 under the same id and adds no record.
        Assert.Equal("800", ui.Get<TextBox>("primaryAmount").Text);
        ui.Type("支払い金額①（円）", "900"); ui.Click("修正を保存");
        var edited = ui.Store.Data.Expenses.Single(e => e.Id == "split");
        Assert.Equal(1100m, edited.Amount); Assert.Equal(3, ui.Store.Data.Expenses.Count);
        ui.Tab("履歴を見る");
        // Rows are picked by their Tag, which carries the record id.
        grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Tag == "split").Selected = true;
        ui.Click("選んだ記録を削除");
        Assert.DoesNotContain(ui.Store.Data.Expenses, e => e.Id == "split"); Assert.Equal(2, Rows(ui));
    }

    [Fact]
    public void ExportsTheShownRecordsAsCsv()
    {
        using var ui = Opened();
        Ui.Choose(ui.Get<ComboBox>("filterGroup"), "ポイント");
        var file = Path.Combine(ui.Folder, "out.csv"); ui.Answers.Enqueue(file);
        ui.Click("表示中の記録をCSV保存");
        var lines = File.ReadAllLines(file);
        // A header plus one line: only the record shown under the ポイント filter is written, ending
        // with the total, the point amount and an empty cell.
        Assert.Equal(2, lines.Length);
        Assert.Contains("\"喫茶ひだまり\"", lines[1]); Assert.EndsWith("\"1000\",\"200\",\"\"", lines[1]);
    }

    [Fact]
    public void CsvCellsQuoteAndDefuseFormulas()
    {
        // A leading minus gets an apostrophe so a spreadsheet does not read the cell as a formula.
        // Inner quotes are doubled, and null becomes an empty quoted cell.
        Assert.Equal("\"'-500\"", MainForm.CsvCell("-500"));
        Assert.Equal("\"a\"\"b\"", MainForm.CsvCell("a\"b"));
        Assert.Equal("\"\"", MainForm.CsvCell(null));
    }
}
