/*
 * Tests the report, comparison and budget tabs against a ledger seeded with four expenses. Three
 * are dated on the first of the current month, one of them split between 現金 and ポイント, and one is
 * dated on the first of the previous month. Each test opens its own window through Ui, picks a
 * page, changes combo boxes or text boxes, then reads labels, grids and charts through MainForm's
 * private fields. ComparisonRow's rate rule is checked directly, with no window.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using HouseholdLedger;
using Xunit;

public class ReportTests
{
    /// <summary>
    /// Taken from today's date, so the seeded entries land in the current month whenever the tests
    /// run.
    /// </summary>
    static readonly DateTime Month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    static Ui Opened() => new Ui(s => EntryTests.Seed(s,
        EntryTests.Sample("夕食の食材", "みどりスーパー", "食費", 3000, Month.ToString("yyyy-MM-dd")),
        EntryTests.Sample("洗剤", "くらし薬局", "消耗品", 1000, Month.ToString("yyyy-MM-dd")),
        new Expense { Id = "split", Date = Month.ToString("yyyy-MM-dd"), Amount = 1000, Payment = "現金", SecondaryPayment = "ポイント", SecondaryAmount = 200, Category = "食費", Content = "ランチ", Merchant = "みどりスーパー", UpdatedAt = "x" },
        EntryTests.Sample("電気代", "電力会社", "光熱費", 5000, Month.AddMonths(-1).ToString("yyyy-MM-dd"))));

    [Fact]
    public void TotalsCountsBudgetAndGroupings()
    {
        using var ui = Opened();
        // A 4500 budget for the whole month ("全体") against the month's 3000 + 1000 + 1000 = 5000.
        // The previous month's 5000 is not counted, so the label reads 500 over.
        ui.Store.Data.Budgets.Add(new Budget { Month = Month.ToString("yyyy-MM"), Category = "全体", Amount = 4500 });
        ui.Tab("集計・グラフ");
        Assert.Equal("5,000 円", ui.Get<Label>("reportTotal").Text); Assert.Equal("3 件", ui.Get<Label>("reportCount").Text);
        Assert.Equal("超過 500 円", ui.Get<Label>("reportBudget").Text);
        var summary = ui.Get<DataGridView>("summary");
        // 食費 is 3000 + 1000 = 4000 of 5000, which is 80.0 %.
        Assert.Equal("● 食費", summary.Rows[0].Cells[0].Value); Assert.Equal("80.0 %", summary.Rows[0].Cells[2].Value);
        Assert.Equal(5000m, ui.Get<Donut>("donut").Total);
        Ui.Choose(ui.Get<ComboBox>("grouping"), "支払いの種類");
        Assert.Equal(new[] { "● 現金", "● ポイント" }, summary.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value));
        Ui.Choose(ui.Get<ComboBox>("grouping"), "店名"); Assert.Equal("● みどりスーパー", summary.Rows[0].Cells[0].Value);
        Ui.Choose(ui.Get<ComboBox>("grouping"), "支払い方法"); Ui.Choose(ui.Get<ComboBox>("reportPayment"), "ポイント");
        // Filtering on ポイント leaves only the split entry's 200 secondary part.
        Assert.Equal("200 円", ui.Get<Label>("reportTotal").Text);
        Ui.Choose(ui.Get<ComboBox>("reportMonth"), "年全体"); Assert.Equal("月を選ぶと表示", ui.Get<Label>("reportBudget").Text);
    }

    [Fact]
    public void ComparesMonthsWithGroupingAndPaymentFilters()
    {
        using var ui = Opened();
        ui.Tab("月・年度の比較");
        // Side A is the previous month, with its year taken from AddMonths, so a January run
        // compares against December of the year before.
        Ui.Choose(ui.Get<ComboBox>("compareYearA"), Month.AddMonths(-1).Year.ToString()); Ui.Choose(ui.Get<ComboBox>("compareMonthA"), Month.AddMonths(-1).Month + "月");
        Ui.Choose(ui.Get<ComboBox>("compareYearB"), Month.Year.ToString()); Ui.Choose(ui.Get<ComboBox>("compareMonthB"), Month.Month + "月");
        var grid = ui.Get<DataGridView>("compareGrid");
        var light = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == "光熱費");
        // 光熱費 drops from 5000 to 0. The difference uses a different minus character from the
        // rate's plain hyphen.
        Assert.Equal("−5,000 円", light.Cells[3].Value); Assert.Equal("-100.0 %", light.Cells[4].Value);
        // 食費 was 0 on side A, so its rate cannot be computed.
        Assert.Equal("算出不可（比較元0円）", grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == "食費").Cells[4].Value);
        Assert.Equal(3, ui.Get<RateBars>("rateBars").Rows.Count);
        Ui.Choose(ui.Get<ComboBox>("compareGroup"), "ポイント");
        // Only the split entry's ポイント part lies in 食費. Substring(2) strips the "● " marker,
        // because grid rows here carry the bare name.
        Assert.Equal("● 食費".Substring(2), Assert.Single(grid.Rows.Cast<DataGridViewRow>()).Cells[0].Value);
        Ui.Choose(ui.Get<ComboBox>("compareGroup"), "すべて"); Ui.Choose(ui.Get<ComboBox>("compareGrouping"), "店名");
        Assert.Contains(grid.Rows.Cast<DataGridViewRow>(), r => (string)r.Cells[0].Value == "電力会社");
        Ui.Choose(ui.Get<ComboBox>("compareUnit"), "年度の比較");
        Assert.False(ui.Get<ComboBox>("compareMonthA").Enabled);
        // In fiscal-year mode the month boxes are disabled and column 1's header reads the
        // previous year.
        Assert.Equal((Month.Year - 1) + "年度", grid.Columns[1].HeaderText);
    }

    [Fact]
    public void ComparisonRatesFollowTheirRules()
    {
        // (2500 − 2000) / 2000 = 25 %.
        Assert.Equal(25m, new ComparisonRow { Before = 2000, After = 2500 }.Rate);
        // A zero base with a nonzero after-value has no rate (null). Zero against zero is 0.
        Assert.Null(new ComparisonRow { Before = 0, After = 1 }.Rate);
        Assert.Equal(0m, new ComparisonRow { Before = 0, After = 0 }.Rate);
    }

    [Fact]
    public void BudgetsSaveUpdateSelectAndRemove()
    {
        using var ui = Opened();
        ui.Tab("予算と残り");
        ui.Type("予算額（円）", "6000"); ui.Click("予算を保存");
        // Saving again for the same month and category replaces the 6000 budget rather than adding
        // a second one.
        ui.Type("予算額（円）", "4000"); ui.Click("予算を保存");
        var budget = Assert.Single(ui.Store.Data.Budgets); Assert.Equal(4000m, budget.Amount); Assert.Equal("全体", budget.Category);
        var grid = ui.Get<DataGridView>("budgetGrid");
        // 5000 spent against 4000 gives 1,000 over.
        Assert.Equal("5,000 円", grid.Rows[0].Cells[2].Value); Assert.Equal("超過 1,000 円", grid.Rows[0].Cells[3].Value);
        // The amount box is set to 0 first, so reading 4000 afterwards proves that selecting a row
        // loads it back into the form.
        ui.Type("予算額（円）", "0"); grid.ClearSelection(); grid.Rows[0].Selected = true; Ui.Pump();
        Assert.Equal("4000", ui.Get<TextBox>("budgetAmount").Text);
        ui.Click("選んだ予算を削除");
        Assert.Empty(ui.Store.Data.Budgets); Assert.Equal("この月の予算はまだありません。", ui.Get<Label>("budgetHint").Text);
    }
}
