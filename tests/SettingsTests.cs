/*
 * Drives the settings pages through Ui and checks both the store's state and the files on disk.
 * The pages cover display size and contrast, the category and payment lists, AI key storage, and
 * backups. Renames must carry into stored expenses, budgets and other records. Refusals are
 * checked through the text of the last captured message box.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using HouseholdLedger;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void DisplaySettingsScaleFromTheBaseSizesAndReset()
    {
        using var ui = new Ui();
        var status = ui.Get<Label>("status");
        // The default 110 % text size gives a status font of about 9.9 pt.
        Assert.InRange(status.Font.Size, 9.8f, 10.0f);
        var root = (TableLayoutPanel)ui.Form.Controls[0];
        // The header row of the root layout is 121 px at 110 %.
        Assert.Equal(121f, root.RowStyles[0].Height, 1);
        Ui.Choose(ui.Get<ComboBox>("displayText"), "特大（150%）"); Ui.Choose(ui.Get<ComboBox>("displayContrast"), "くっきり（濃い文字・白い背景）");
        Ui.Choose(ui.Get<ComboBox>("fiscalStart"), "4月"); Ui.Choose(ui.Get<ComboBox>("windowMode"), "自由にサイズ変更");
        ui.Click("表示設定を保存");
        Assert.Equal(150, ui.Store.Settings.TextPercent); Assert.True(ui.Store.Settings.ClearContrast); Assert.Equal(4, ui.Store.Settings.FiscalStartMonth); Assert.False(ui.Store.Settings.LockWindowSize);
        // At 150 % the font becomes about 13.5 pt and the header 165 px. This matches the 110 %
        // values scaled by 150 / 110, for example 121 × 150 / 110 = 165.
        Assert.InRange(status.Font.Size, 13.4f, 13.6f); Assert.Equal(165f, root.RowStyles[0].Height, 1);
        // Clear contrast turns the edit title's text pure black.
        Assert.Equal(System.Drawing.Color.Black.ToArgb(), ui.Get<Label>("editTitle").ForeColor.ToArgb());
        ui.Click("文字と配色を標準に戻す");
        Assert.Equal(110, ui.Store.Settings.TextPercent); Assert.False(ui.Store.Settings.ClearContrast);
        Assert.InRange(status.Font.Size, 9.8f, 10.0f);
        // The reset is saved to the settings file, not only applied in memory.
        Assert.Equal(110, Json.Read<Preferences>(File.ReadAllText(ui.Store.SettingsPath)).TextPercent);
    }

    [Fact]
    public void CategoriesAddRenameWithCascadeAndRefuseRemovingAUsedOne()
    {
        // One expense and one budget, both in 地代家賃, are seeded so that the rename below can be
        // followed into each of them.
        using var ui = new Ui(s => { EntryTests.Seed(s, EntryTests.Sample("家賃", "大家", "地代家賃", 50000)); s.Data.Budgets.Add(new Budget { Month = "2026-01", Category = "地代家賃", Amount = 60000 }); });
        ui.Type("使い道の名前", "ペット"); ui.Click("使い道を追加");
        Assert.Contains("ペット", ui.Store.Data.Categories);
        ui.Get<ListBox>("categoriesList").SelectedItem = "地代家賃"; ui.Type("使い道の名前", "住まい"); ui.Click("名前を変更");
        Assert.Equal("住まい", ui.Store.Data.Expenses.Single().Category); Assert.Equal("住まい", ui.Store.Data.Budgets.Single().Category);
        // The rename also reaches the historical item "rent".
        Assert.Equal("住まい", ui.Store.Data.HistoricalItems.Single(i => i.Id == "rent").Category);
        // The search is limited to the list's parent, because Named returns the first match and
        // the form has other 削除 buttons.
        ui.Get<ListBox>("categoriesList").SelectedItem = "住まい"; Ui.Click(ui.Get<ListBox>("categoriesList").Parent, "削除");
        Assert.Contains("使っている使い道は削除できません", ui.Last);
        // "すべて" is refused as a category name because the reports use it.
        ui.Type("使い道の名前", "すべて"); ui.Click("使い道を追加"); Assert.Contains("集計で使う名前", ui.Last);
        ui.Get<ListBox>("categoriesList").SelectedItem = "ペット"; Ui.Click(ui.Get<ListBox>("categoriesList").Parent, "削除");
        Assert.DoesNotContain("ペット", ui.Store.Data.Categories);
    }

    [Fact]
    public void PaymentMethodsAndKindsAddRenameAndRemoveWithTheirRefusals()
    {
        // One split expense, 現金 plus 100 on ポイント, so that both lists have an entry in use.
        using var ui = new Ui(s => EntryTests.Seed(s, new Expense { Id = "a", Date = "2026-01-05", Amount = 1000, Payment = "現金", SecondaryPayment = "ポイント", SecondaryAmount = 100, Category = "食費", UpdatedAt = "x" }));
        ui.Tab("支払い方法①・②");
        var list = ui.Get<ListBox>("paymentsList"); var name = ui.Get<TextBox>("paymentName");
        name.Text = "みどりカード"; Ui.Choose(ui.Get<ComboBox>("paymentGroup"), "クレジット");
        Ui.Click(list.Parent, "追加");
        Assert.Equal("クレジット", ui.Store.Data.Payments.Last().Group);
        // The second page's list shows the same method as "name  ／  group".
        Assert.Contains("みどりカード  ／  クレジット", ui.Get<ListBox>("paymentsList2").Items.Cast<string>());
        // Index 0 is the method the expense uses, as the cascade on the next line shows.
        list.SelectedIndex = 0; name.Text = "お財布"; Ui.Click(list.Parent, "名前・種類を変更");
        Assert.Equal("お財布", ui.Store.Data.Expenses.Single().Payment);
        // After the rename the method at index 0 is still in use, so removal is refused.
        list.SelectedIndex = 0; Ui.Click(list.Parent, "削除"); Assert.Contains("記録で使っている支払い方法", ui.Last);
        name.Text = "みどりカード"; Ui.Click(list.Parent, "追加"); Assert.Contains("同じ名前", ui.Last);
        var points = ui.Get<ListBox>("pointsList"); var point = ui.Get<TextBox>("pointName");
        point.Text = "楽しいポイント"; Ui.Click(points.Parent, "追加");
        // Entries added on the kinds page get the ポイント group.
        Assert.Equal("ポイント", ui.Store.Data.Payments.Single(p => p.Name == "楽しいポイント").Group);
        points.SelectedItem = "ポイント"; point.Text = "共通ポイント"; Ui.Click(points.Parent, "名前を変更");
        Assert.Equal("共通ポイント", ui.Store.Data.Expenses.Single().SecondaryPayment);
        points.SelectedItem = "共通ポイント"; Ui.Click(points.Parent, "削除"); Assert.Contains("記録で使っている種類", ui.Last);
        points.SelectedItem = "楽しいポイント"; Ui.Click(points.Parent, "削除");
        Assert.DoesNotContain(ui.Store.Data.Payments, p => p.Name == "楽しいポイント");
    }

    [Fact]
    public void AiKeyIsSavedEncryptedAndDeletedAndTheModelNameIsChecked()
    {
        using var ui = new Ui();
        // A model name with a space is refused.
        ui.Type("AIのモデル名", "gpt 5"); ui.Click("AI設定を保存"); Assert.Contains("有効なモデル名", ui.Last);
        ui.Type("AIのモデル名", "gpt-5-nano"); ui.Type("接続用キー", "sk-test-123"); ui.Click("AI設定を保存");
        Assert.Equal("gpt-5-nano", ui.Store.Settings.Model);
        // The settings file never holds the key as plain text, yet GetKey returns it.
        Assert.DoesNotContain("sk-test-123", File.ReadAllText(ui.Store.SettingsPath));
        Assert.Equal("sk-test-123", ui.Store.Settings.GetKey());
        Assert.Equal("接続用キー：設定済み（接続は未確認）", ui.Get<Label>("aiSaved").Text);
        ui.Click("接続用キーを削除");
        // After deletion GetKey returns an empty string.
        Assert.Equal("", ui.Store.Settings.GetKey()); Assert.StartsWith("接続用キー：未設定", ui.Get<Label>("aiSaved").Text);
    }

    [Fact]
    public void BackupsAreSavedNamedRestoredAndWrittenOnClose()
    {
        // A separate temp folder, because a backup folder inside the app's folder is refused (see
        // below).
        var outside = Ui.Temp();
        using var ui = new Ui(s => EntryTests.Seed(s, EntryTests.Sample("ランチ", "喫茶", "外食", 900)));
        ui.Get<TextBox>("backupDirectory").Text = outside; ui.Click("バックアップ設定を保存");
        Assert.Equal(outside, ui.Store.Settings.BackupDirectory);
        ui.Click("今すぐバックアップ");
        // The latest backup always goes to this fixed file name.
        var latest = Path.Combine(outside, "最終バックアップ.json");
        Assert.Single(BackupService.Read(latest).Data.Expenses);
        var named = Path.Combine(outside, "named.json"); ui.Answers.Enqueue(named); ui.Click("名前を付けて保存");
        Assert.True(File.Exists(named));
        ui.Store.Change(d => d.Expenses.Clear());
        // The path answers the file dialog and Yes answers the confirmation. Restoring first
        // leaves a "復元前_" copy in the data folder.
        ui.Answers.Enqueue(named); ui.Answers.Enqueue(DialogResult.Yes); ui.Click("バックアップから復元");
        Assert.Single(ui.Store.Data.Expenses); Assert.Contains(Directory.GetFiles(ui.Folder), f => Path.GetFileName(f).StartsWith("復元前_"));
        ui.Get<TextBox>("backupDirectory").Text = ui.Folder; ui.Click("バックアップ設定を保存"); Assert.Contains("アプリのフォルダーの外", ui.Last);
        foreach (var f in Directory.GetFiles(outside)) File.Delete(f);
        ui.Form.Close(); Ui.Pump();
        // After the outside folder is emptied, closing the form writes backups again. Two files
        // appear, one of them the latest backup.
        Assert.True(File.Exists(latest)); Assert.Equal(2, Directory.GetFiles(outside).Length);
    }
}
