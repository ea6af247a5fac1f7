/*
 * Tests window-level behaviour in the same Ui harness: the help switch, Preview's jumps to named
 * views, demo data, and the help and password dialogs answered through the queue. It also tests
 * the lock that keeps a second program off the same data folder, and the restore of an entry draft
 * saved before an update. Results are read from private fields, saved settings and files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using HouseholdLedger;
using Xunit;

public class WindowTests
{
    [Fact]
    public void HelpSwitchTurnsTheHoverCardsAndHelpButtonsOff()
    {
        using var ui = new Ui();
        ui.Form.Preview("hover"); Ui.Pump();
        // The hover card opened by Preview is a direct child of the form.
        var card = Ui.All<SoftCard>(ui.Form).Single(c => c.Parent == ui.Form);
        Assert.True(card.Visible);
        var toggle = ui.Get<CheckBox>("helpSwitch"); toggle.Checked = false; Ui.Pump();
        // Turning the switch off hides the open card, saves the setting and relabels the switch.
        Assert.False(card.Visible); Assert.False(ui.Store.Settings.HelpEnabled); Assert.Equal("説明の小窓：OFF", toggle.Text);
        Assert.All(ui.Get<System.Collections.Generic.List<Button>>("helpButtons"), b => Assert.False(b.Visible));
        // With help off, a hover preview no longer shows the card.
        ui.Form.Preview("hover"); Ui.Pump(); Assert.False(card.Visible);
        Assert.False(Json.Read<Preferences>(File.ReadAllText(ui.Store.SettingsPath)).HelpEnabled);
    }

    [Fact]
    public void PreviewSwitchesToEachNamedView()
    {
        using var ui = new Ui();
        var tabs = ui.Get<ButtonPages>("tabs"); var settings = ui.Get<ButtonPages>("settingsTabs");
        // Each tuple is view name, main page index and settings sub-page index, where -1 means the
        // sub-page is not checked.
        foreach (var (view, tab, sub) in new[] { ("report", 2, -1), ("history", 1, -1), ("budget", 4, -1), ("items", 5, 1), ("payments", 5, 2), ("kinds", 5, 3), ("settings", 5, 4), ("backup", 5, 5), ("license", 5, 6), ("updates", 5, 7), ("compare", 3, -1), ("hints", 0, -1) })
        {
            ui.Form.Preview(view); Ui.Pump(20);
            Assert.Equal(tab, tabs.SelectedIndex); if (sub >= 0) Assert.Equal(sub, settings.SelectedIndex);
        }
        ui.Form.Preview("bars"); Assert.Equal(1, ui.Get<ButtonPages>("comparisonViews").SelectedIndex);
        ui.Form.Preview("suggestion"); Assert.Equal("くらし薬局", ui.Get<TextBox>("merchant").Text);
        ui.Form.Preview("large"); Assert.Equal(150, ui.Store.Settings.TextPercent);
        ui.Form.Preview("help-off"); Assert.False(ui.Store.Settings.HelpEnabled);
        Assert.Contains("認証なし版", string.Join("|", Ui.All<Label>(ui.Form).Select(l => l.Text)));
    }

    [Fact]
    public void DemoFillsAFreshAndAUsedLedgerWithoutTouchingTheUsersRecords()
    {
        using var ui = new Ui(s => EntryTests.Seed(s, EntryTests.Sample("ガム", "売店", "食費", 300)));
        Demo.Fill(ui.Store);
        var mine = ui.Store.Data.Expenses[0];
        // The user's record stays first and untouched (no secondary amount), with 24 demo records
        // added after it, 25 in all.
        Assert.Equal(0m, mine.SecondaryAmount); Assert.Equal(25, ui.Store.Data.Expenses.Count);
        Assert.Equal(480m, ui.Store.Data.Expenses[1].SecondaryAmount);
        using var fresh = new Ui(open: false); Demo.Fill(fresh.Store);
        // A fresh ledger gets the same 24, read back from disk, so Fill saves.
        Assert.Equal(24, LedgerStore.LoadData(fresh.Store.DataPath).Expenses.Count);
    }

    [Fact]
    public void HelpAndPasswordWindowsOpenAndClose()
    {
        using var ui = new Ui(open: false);
        // Closing the help window with 閉じる returns Cancel.
        using (var help = new HelpWindow("使い方", "本文")) { ui.Answers.Enqueue((Action<Form>)(f => Ui.Click(f, "閉じる"))); Assert.Equal(DialogResult.Cancel, help.ShowDialog()); }
        using (var password = new PasswordWindow(true))
        {
            // The first click uses a short password and is refused with the 12-character message.
            // The second uses matching long entries and is accepted.
            ui.Answers.Enqueue((Action<Form>)(f => { var boxes = Ui.All<TextBox>(f).ToList(); boxes[0].Text = "short"; Ui.Click(f, "保護して保存"); boxes[0].Text = boxes[1].Text = "long enough pass"; Ui.Click(f, "保護して保存"); }));
            Assert.Equal(DialogResult.OK, password.ShowDialog());
            Assert.Equal("long enough pass", password.Password); Assert.Contains("12文字以上", ui.Last);
        }
    }

    [Fact]
    public void ASecondProgramOnTheSameDataFolderIsRefused()
    {
        var folder = Ui.Temp(); File.WriteAllText(Path.Combine(folder, ".使用中"), "");
        // Another process holds an exclusive lock on the first byte of the in-use file. Reading
        // "held" guarantees the lock is taken before the store is tried.
        using var holder = Process.Start(new ProcessStartInfo("python3", "-c \"import fcntl,sys,time; f=open(sys.argv[1],'r+'); fcntl.lockf(f,fcntl.LOCK_EX,1,0); print('held',flush=True); time.sleep(30)\" \"" + Path.Combine(folder, ".使用中") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        try
        {
            Assert.Equal("held", holder.StandardOutput.ReadLine());
            var refused = Assert.Throws<InvalidOperationException>(() => new LedgerStore(folder));
            Assert.StartsWith("この家計簿は、すでに開かれています", refused.Message);
        }
        finally { holder.Kill(); holder.WaitForExit(); }
        // Within one process, a second store on an open folder is refused as well.
        using (new LedgerStore(folder)) Assert.Throws<InvalidOperationException>(() => new LedgerStore(folder));
    }

    [Fact]
    public void InputSavedBeforeAnUpdateIsRestoredOnStart()
    {
        using var ui = new Ui(open: false);
        // The draft is written before MainForm exists. On start-up its fields are restored, the
        // form is marked dirty, and the file is removed.
        ReleaseProtocol.Atomic(Path.Combine(ui.Store.Folder, "更新前の入力.json"), UpdateJson.Write(new EntryDraft { HasEntryInput = true, Date = "2026-01-02", Content = "牛乳", Merchant = "商店", Category = "食費", Payment = "現金", Primary = "250", Secondary = "使わない", Note = "" }));
        ui.Form = new MainForm(ui.Store); ui.Form.Show(); Ui.Pump(300);
        Assert.Equal("牛乳", ui.Get<TextBox>("content").Text); Assert.Equal("250", ui.Get<TextBox>("amount").Text);
        Assert.True(ui.Get<bool>("dirty")); Assert.False(File.Exists(Path.Combine(ui.Store.Folder, "更新前の入力.json")));
    }
}
