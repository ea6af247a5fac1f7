using System;
using System.Linq;
using System.Windows.Forms;
using HouseholdLedger;
using Xunit;

public class EntryTests
{
    [Fact]
    public void SavesAnExpensePaidTwoWays()
    {
        using var ui = new Ui();
        ui.Type("購入内容", "夕食の食材"); ui.Type("店名", "みどりスーパー");
        ui.Type("支払い金額①（円）", "800");
        Ui.Choose(ui.Get<ComboBox>("secondaryPayment"), "ポイント"); ui.Type("支払い金額②（円）", "200");
        Assert.Equal("1,000", ui.Get<TextBox>("amount").Text);
        ui.Click("記録を保存");
        var saved = Assert.Single(ui.Store.Data.Expenses);
        Assert.Equal(1000m, saved.Amount); Assert.Equal(200m, saved.SecondaryAmount); Assert.Equal("ポイント", saved.SecondaryPayment);
        Assert.Equal("", ui.Get<TextBox>("content").Text);
        Assert.Equal(1000m, LedgerStore.LoadData(ui.Store.DataPath).Expenses.Single().Amount);
    }
}
