/*
 * Restores entry input saved before an update, reports the updated app's health, and runs the main
 * window's handlers for updates, help tips, closing and AI category suggestions. At startup a
 * saved draft in the store folder is copied into the entry controls with `loading` set, and the
 * file is then deleted. When started for a health check, the form writes a health report and waits
 * for the updater's result, then either carries on or closes. `dirty`, which the draft restore sets, is what
 * the closing handler checks before it asks for confirmation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace HouseholdLedger;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// The draft file is deleted only after every field has been restored, so an exception during
    /// the restore leaves the file in place for the next start.
    /// </summary>
    private void RestoreUpdateDraft()
    {
        var path = Path.Combine(store.Folder, "更新前の入力.json");
        if (!File.Exists(path)) return;
        var draft = UpdateJson.Read<EntryDraft>(File.ReadAllText(path, System.Text.Encoding.UTF8));
        if (draft == null) return;
        loading = true;
        try
        {
            if (draft.HasEntryInput)
            {
                // The date is applied only if it parses and lies within the picker's
                // MinDate–MaxDate range, because setting a DateTimePicker value outside that range
                // throws.
                if (DateTime.TryParse(draft.Date, out var d) && d >= entryDate.MinDate && d <= entryDate.MaxDate) entryDate.Value = d;
                content.Text = draft.Content; merchant.Text = draft.Merchant; category.SelectedItem = draft.Category;
                payment.SelectedItem = draft.Payment; primaryAmount.Text = draft.Primary;
                secondaryPayment.SelectedItem = draft.Secondary; secondaryAmount.Text = draft.SecondaryAmount;
                note.Text = draft.Note;
                // The editing id is kept only while an expense with that id still exists;
                // otherwise it becomes null and the edit-mode captions below are left alone.
                editingId = store.Data.Expenses.Any(e => e.Id == draft.EditingId) ? draft.EditingId : null;
                if (editingId != null) { editTitle.Text = "保存した記録を修正する"; saveEntry.Text = "修正を保存"; }
                UpdateEntryTotal();
                // Marking the input dirty makes the closing handler ask before the restored,
                // unsaved values are discarded.
                dirty = true;
                entryMessage.Text = "更新前の入力を戻しました。内容を確認して「記録を保存」を押してください。";
            }
            RestoreOtherInputs(draft.OtherInputs);
            if (draft.OtherInputs != null) SetStatus("更新前の設定欄の入力も戻しました。未保存の変更は、各画面の保存ボタンで確定してください。");
        }
        finally { loading = false; }
        File.Delete(path);
    }
    private void ReportUpdateHealth()
    {
        // A null HealthJob means the app was not started for a post-update health check.
        if (ProductRuntime.HealthJob == null) return;
        var job = UpdateJson.Read<UpdateJob>(File.ReadAllText(ProductRuntime.HealthJob, System.Text.Encoding.UTF8));
        UpdateTransaction.Validate(job);
        Enabled = false;
        // The health report is written atomically and includes the job token and this process id.
        ReleaseProtocol.Atomic(Path.Combine(job.JobFolder, "health.json"), UpdateJson.Write(new HealthReport { Version = ProductBuild.Version, Product = ProductBuild.ProductId, Edition = ProductBuild.Edition, Token = job.Token, Pid = Process.GetCurrentProcess().Id, Shown = true }));
        // The updater answers with result.json: the form stays disabled until WaitForHelper reads
        // it, then re-enables itself on success or closes.
        _ = WaitForHelper(job, null, null, false);
    }
    private void ConnectUpdates()
    {
        // A serialized snapshot of the update-related inputs is taken here and kept as the
        // baseline.
        updateInputBaseline = UpdateJson.Write(CaptureUpdateInputs());
        // On first show StartUpdateUi restores saved input, reports health or checks for updates.
        Shown += (_,_) => StartUpdateUi();
    }
    private async void Check_Click(object? sender, EventArgs e) => await CheckUpdate(false);
    private async void Install_Click(object? sender, EventArgs e)
    {
        // Returns without opening the dialog while another update operation is running.
        if (updateBusy) return;
        using var dialog = new OpenFileDialog { Title = "提供元の署名付き更新ZIPを選ぶ", Filter = "署名付き更新ZIP|*.zip" };
        if (dialog.ShowDialog(this) == DialogResult.OK) await PrepareLocalUpdate(dialog.FileName, null, false);
    }
    private void HelpSwitch_CheckedChanged(object? s, EventArgs e)
    { store.Settings.HelpEnabled = helpSwitch.Checked; ApplyHelp(); try{store.SaveSettings(false); SetStatus(helpSwitch.Checked?"説明の小窓をONにしました。項目名や入力欄にマウスを重ねてください。":"説明の小窓をOFFにしました。");}catch(Exception ex){Error(ex);} }
    private void HistoryTimer_Tick(object? s, EventArgs e) { historyTimer.Stop(); RefreshSuggestions(); }
    private void Tabs_SelectedIndexChanged(object? s, EventArgs e) { tips.Hide(); if(tabs.SelectedIndex==2)RefreshReport(); }
    /// <summary>
    /// Cancels closing only when the input is dirty, the close is not part of an update, and the
    /// user does not answer Yes.
    /// </summary>
    private void MainForm_FormClosing(object? s, FormClosingEventArgs e) { if(dirty&&!updateClosing&&MessageBox.Show(this,"入力中の内容はまだ保存していません。保存せずに閉じますか？","入力中の内容",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)e.Cancel=true; }
    private async void AiButton_Click(object? sender, EventArgs e) => await AskAi();
    private async Task AskAi()
    {
        try
        {
            if(string.IsNullOrWhiteSpace(content.Text)) throw new InvalidOperationException("AIが判断できるように、購入内容を入力してください。例：洗剤とシャンプー。");
            var key=store.Settings.GetKey();
            if(string.IsNullOrWhiteSpace(key)) { Help("AIの接続設定が必要です",AiExplanation+"\r\n\r\n「設定 → AI接続・データ保存」で接続用キーを設定できます。"); return; }
            var contentText=content.Text.Trim(); var merchantText=merchant.Text.Trim();
            // Content, merchant and the category list are captured before the await so that the
            // reply can be checked against them afterwards.
            var categories=store.Data.Categories.ToList();
            using(var intro=new ConfirmAiWindow(contentText,merchantText))
            {
                if(intro.ShowDialog(this)!=DialogResult.OK) return;
            }
            aiButton.Enabled=false; aiButton.Text="AIに問い合わせ中…"; SetStatus("AIに問い合わせています。結果が出たら候補として表示します。");
            var result=await AiClassifier.Classify(key,store.Settings.Model,contentText,merchantText,categories);
            if(IsDisposed) return;
            // If the content, merchant or category list changed during the request, the reply is
            // dropped rather than applied to the new input.
            if(contentText != content.Text.Trim() || merchantText != merchant.Text.Trim() || !categories.SequenceEqual(store.Data.Categories)) { SetStatus("問い合わせ中に入力が変わったため、AI候補は反映しませんでした。"); return; }
            suggestions.Controls.Clear(); suggestionHint.Text="AIからの提案です。内容を確認し、候補を押して使い道を選んでください。";
            // An empty category produces no button, and only the reason is shown as a hint.
            if(result.category!="") SuggestionButton(result.category,"AIの候補："+result.reason); else suggestionHint.Text="AIからの確認："+result.reason;
            if(result.confidence=="low") suggestionHint.Text+="\n判断が難しい内容です。使い道を確認してください。";
            SetStatus("AIの返答を表示しました。記録はまだ保存していません。");
        }
        catch(TaskCanceledException) { if(!IsDisposed) Help("AIの応答待ちを終了しました","60秒以内に応答がありませんでした。履歴候補か手動で使い道を選べます。AI側で処理された場合、利用分が発生している可能性があります。"); }
        catch(Exception ex) { if(!IsDisposed) Error(ex); }
        finally { if(!IsDisposed){aiButton.Enabled=true;aiButton.Text="AIで候補を出す";} }
    }
    /// <summary>
    /// The overall budget "全体" ranks 0 and every other budget ranks 1.
    /// </summary>
    private static int BudgetSortRank(Budget b)=>b.Category=="全体"?0:1;
    private static string BudgetCategoryName(Budget b)=>b.Category;
    /// <summary>
    /// Yields the descendants depth-first in pre-order, excluding the parent.
    /// </summary>
    private IEnumerable<Control> DescendantControls(Control parent)
    {
        foreach(Control c in parent.Controls){yield return c; foreach(var child in DescendantControls(c)) yield return child;}
    }
    /// <summary>
    /// Like DescendantControls, but the first item yielded is the parent itself.
    /// </summary>
    private IEnumerable<Control> AllControls(Control parent)
    {
        yield return parent; foreach(Control c in parent.Controls) foreach(var item in AllControls(c)) yield return item;
    }
}
