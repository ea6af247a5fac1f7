/*
 * Drives the entry form through the Ui helper and checks the results. It covers split payments
 * summed into one amount, refusals for a missing amount or for missing content and shop, asking
 * only when input is unsaved, and use suggestions from past records. Sample builds an Expense
 * dated today unless a date is given. Seed adds records straight into the store's list and is
 * passed to Ui as the setup callback.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using HouseholdLedger;
using Xunit;

public class EntryTests
{
    /// <summary>
    /// Guid format N gives 32 hex digits with no hyphens, so each sample gets its own id. Dates use
    /// yyyy-MM-dd, the form the other tests compare against.
    /// </summary>
    internal static Expense Sample(string content, string merchant, string category, decimal amount, string date = null) =>
        new Expense { Id = Guid.NewGuid().ToString("N"), Date = date ?? DateTime.Today.ToString("yyyy-MM-dd"), Amount = amount, Payment = "現金", Category = category, Content = content, Merchant = merchant, UpdatedAt = DateTime.UtcNow.ToString("o") };
    internal static void Seed(LedgerStore s, params Expense[] e) => s.Data.Expenses.AddRange(e);

    [Fact]
    public void SavesAnExpensePaidTwoWays()
    {
        using var ui = new Ui();
        ui.Type("購入内容", "夕食の食材"); ui.Type("店名", "みどりスーパー");
        ui.Type("支払い金額①（円）", "800");
        Ui.Choose(ui.Get<ComboBox>("secondaryPayment"), "ポイント"); ui.Type("支払い金額②（円）", "200");
        // 800 + 200 = 1,000: the total box shows the sum of both amounts with a thousands
        // separator before anything is saved.
        Assert.Equal("1,000", ui.Get<TextBox>("amount").Text);
        ui.Click("記録を保存");
        var saved = Assert.Single(ui.Store.Data.Expenses);
        Assert.Equal(1000m, saved.Amount); Assert.Equal(200m, saved.SecondaryAmount); Assert.Equal("ポイント", saved.SecondaryPayment);
        Assert.Equal("", ui.Get<TextBox>("content").Text);
        // Reloading from DataPath proves the save reached the file and not only the list in
        // memory.
        Assert.Equal(1000m, LedgerStore.LoadData(ui.Store.DataPath).Expenses.Single().Amount);
    }

    [Fact]
    public void RefusesAnEmptyAmountOrNeitherContentNorShop()
    {
        using var ui = new Ui();
        ui.Type("購入内容", "ランチ"); ui.Click("記録を保存");
        Assert.Contains("金額は1円以上の整数", ui.Last);
        // Order matters. With content but no amount, the amount error comes first. Once the
        // content is cleared and 500 entered, the content-or-shop error follows.
        ui.Type("購入内容", ""); ui.Type("支払い金額①（円）", "500"); ui.Click("記録を保存");
        Assert.Contains("購入内容か店名", ui.Last);
        Assert.Empty(ui.Store.Data.Expenses);
    }

    [Fact]
    public void ClearAsksOnlyWhenInputIsUnsaved()
    {
        using var ui = new Ui();
        ui.Type("購入内容", "ランチ");
        // The queued No answers the unsaved-input question, so the text must survive. The next
        // clear, with nothing queued, is expected to empty the box and bring the message count to
        // 2. A clear on empty input must add no message.
        ui.Answers.Enqueue(DialogResult.No); ui.Click("入力をクリア");
        Assert.Equal("ランチ", ui.Get<TextBox>("content").Text);
        ui.Click("入力をクリア");
        Assert.Equal("", ui.Get<TextBox>("content").Text); Assert.Equal(2, ui.Messages.Count);
        ui.Click("入力をクリア"); Assert.Equal(2, ui.Messages.Count);
    }

    [Fact]
    public void HistorySuggestionsAppearAfterThePauseAndSetTheUse()
    {
        using var ui = new Ui(s => Seed(s, Sample("洗剤とシャンプー", "くらし薬局", "消耗品", 1560)));
        ui.Click("使い道のヒントを開く"); ui.Type("購入内容", "洗剤とシャンプー");
        var panel = ui.Get<FlowLayoutPanel>("suggestions");
        // Suggestions come only after a pause, so the test waits, up to a limit of 5, for the
        // panel to fill.
        Ui.Until(() => panel.Controls.Count > 0, 5);
        var candidate = (Button)panel.Controls[0];
        Assert.StartsWith("消耗品", candidate.Text);
        candidate.PerformClick();
        Assert.Equal("消耗品", ui.Get<ComboBox>("category").SelectedItem);
    }

    [Fact]
    public void SuggestionsRankSameContentAboveSameShopAndSkipTheEditedRecord()
    {
        var data = new LedgerData();
        var same = Sample("洗剤", "A店", "消耗品", 500); var shop = Sample("ケーキ", "くらし薬局", "食費", 800);
        data.Expenses.AddRange(new[] { same, shop });
        var found = HistoryMatcher.Find(data, "洗剤", "くらし薬局", null);
        // Same content (洗剤) ranks above same shop (くらし薬局), so 消耗品 comes before 食費. Passing same.Id
        // as the edited record leaves it out. Whitespace-only content with no shop finds nothing.
        Assert.Equal(new[] { "消耗品", "食費" }, found.Select(f => f.Category));
        Assert.DoesNotContain(HistoryMatcher.Find(data, "洗剤", "", same.Id), f => f.Category == "消耗品");
        Assert.Empty(HistoryMatcher.Find(data, " ", "", null));
    }
}
