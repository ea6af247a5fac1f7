/*
 * Part of the main window. It handles editing payment methods, builds the usage, AI connection and
 * update settings pages, and runs manual backup and restore. It also prepares an update from a
 * chosen ZIP and saves unsaved input so it survives an update. Most actions run through Safe, so a
 * thrown InvalidOperationException stops the action, and its message is shown instead of the
 * change being applied. Ledger data and preferences live in the shared store. Edits go through
 * store.Change or are followed by store.SaveSettings, then the screens are refreshed.
 * CaptureUpdateInputs, RestoreOtherInputs and SaveUpdateDraft must agree on the same control lists
 * and key names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace HouseholdLedger
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Performs "add", "remove" or, for any other action value, a rename. The optional controls
        /// default to paymentsList, paymentName and paymentGroup, so a second set of controls can
        /// reuse the same logic.
        /// </summary>
        private void ChangePayment(string action, ListBox list = null,
            TextBox nameBox = null, ComboBox groupBox = null)
        {
            Safe(() =>
            {
                string name = (nameBox ?? paymentName).Text.Trim();
                // The list position is used directly as an index into store.Data.Payments, so the
                // list must show payments in store order. With no selection the index is -1 and
                // old stays null.
                int index = (list ?? paymentsList).SelectedIndex;
                string old = index >= 0 ? store.Data.Payments[index].Name : null;
                // Remove and rename act on the selected entry and need a selection; add does not.
                if (action != "add" && old == null)
                    throw new InvalidOperationException("先に一覧から支払い方法を選んでください。");
                if (action != "remove")
                {
                    CheckName(name);
                    if (name == "すべて" || name == "使わない")
                        throw new InvalidOperationException("「すべて」「使わない」は表示用の名前です。別の名前にしてください。");
                    // On rename the entry's own old name is excluded. Keeping the same name while
                    // changing only the group therefore passes, but taking another method's name
                    // is rejected.
                    if (store.Data.Payments.Any(p => p.Name == name &&
                        p.Name != (action == "rename" ? old : null)))
                        throw new InvalidOperationException("同じ名前の支払い方法があります。");
                }
                if (action == "remove")
                {
                    // At least one payment method must always remain.
                    if (store.Data.Payments.Count <= 1)
                        throw new InvalidOperationException("支払い方法は最低1つ必要です。");
                    // A method that any expense uses, as either primary or secondary payment,
                    // cannot be removed. A rename is allowed because it rewrites those expenses
                    // below.
                    if (store.Data.Expenses.Any(e => e.Payment == old ||
                        e.SecondaryPayment == old))
                        throw new InvalidOperationException("記録で使っている支払い方法は削除できません。名前の変更はできます。");
                    // Only removal asks for confirmation; answering No returns before anything is
                    // changed.
                    if (MessageBox.Show(this, "支払い方法「" + old + "」を削除しますか？",
                        "支払い方法を削除", MessageBoxButtons.YesNo) != DialogResult.Yes)
                        return;
                }
                string group = Pick(groupBox ?? paymentGroup);
                // All mutations happen inside store.Change, which receives the data to edit; the
                // screens are refreshed only after it returns.
                store.Change(data =>
                {
                    if (action == "add")
                        data.Payments.Add(new PaymentMethod { Name = name, Group = group });
                    else if (action == "remove")
                        data.Payments.RemoveAt(index);
                    else
                    {
                        data.Payments[index].Name = name;
                        data.Payments[index].Group = group;
                        // A rename cascades to every expense. For example, renaming "Card A" to
                        // "Card B" updates an expense whose Payment and SecondaryPayment are both
                        // "Card A" to "Card B" in both fields, so no record points at a missing
                        // method.
                        foreach (Expense expense in data.Expenses)
                        {
                            if (expense.Payment == old)
                                expense.Payment = name;
                            if (expense.SecondaryPayment == old)
                                expense.SecondaryPayment = name;
                        }
                    }
                });
                // The item lists are refreshed before the other views, and the help hints are
                // reapplied last so newly built controls get their tooltips.
                RefreshItems();
                RefreshAll();
                ApplyHelp();
                SetStatus("支払い方法を更新しました。");
            });
        }
        /// <summary>
        /// Builds the page for usage notes and storage, plus the AI key and model settings, and
        /// adds it to the given tab. It assigns the apiKey, model and aiSaved fields that the save
        /// handlers and RefreshAiState use.
        /// </summary>
        private void BuildSettings(ButtonPage tab)
        {
            var page = Vertical();
            page.Padding = new Padding(6);
            Stack(page, Heading("使い方とデータの保存",
                "画面上の「説明の小窓：ON／OFF」で、項目名や入力欄にマウスを重ねた時の説明をまとめて切り替えられます。この切り替えは次回起動時にも引き継ぎます。AI送信前の確認は、説明をOFFにしても表示します。"),
                false);
            var howTo = Theme.Label("①「入力する」で支出を保存 → ②「履歴を見る」で確認・修正 → ③「集計・グラフ」で内訳を確認。\n" +
                "「予算と残り」では、月の上限を決めて残額を確認できます。", 10, false);
            howTo.MaximumSize = new Size(990, 0); Stack(page, howTo, false);
            var help = Theme.Button("小窓説明の使い方", false);
            help.Click += (s, e) => Help("小窓説明の使い方",
                "画面右上の「説明の小窓：ON／OFF」を押して切り替えます。" + Environment.NewLine + Environment.NewLine +
                "ON：項目名・入力欄・説明マークにマウスを重ねると、名称の意味と使い方の小窓が出ます。クリックは不要です。" + Environment.NewLine +
                "OFF：説明マークと自動の小窓案内を表示しません。" + Environment.NewLine + Environment.NewLine +
                "AI仕分けの説明は専用ボタンからいつでも開けます。AI送信前の確認や保存エラーの案内はOFFでも表示します。");
            var update = Theme.Button("バックアップ設定へ", false);
            // Jumps to settings sub-tab 5, the same index that Preview uses for the "backup" view.
            update.Click += (s, e) => settingsTabs.SelectedIndex = 5;
            Stack(page, Actions(help, update), false);
            var path = Theme.Label("保存先：" + store.Folder, 9, false); path.ForeColor = Theme.Muted;
            path.MaximumSize = new Size(980, 0); Stack(page, path, false);
            var backupHint = Theme.Label("記録・項目・予算はこのPCのdataフォルダーに保存します。終了時の自動保存先は「バックアップ」で確認・変更できます。", 9, false);
            backupHint.ForeColor = Theme.Muted; backupHint.MaximumSize = new Size(990, 0); Stack(page, backupHint, false);

            var aiTitle = Heading("AI仕分けの接続設定", AiExplanation);
            aiTitle.Margin = new Padding(0, 22, 0, 10); Stack(page, aiTitle, false);
            var ai = Theme.Label("AIは購入内容から「使い道」の候補を提案します。ChatGPTのデスクトップ版は不要です。\n" +
                             "ネット接続と接続用キー（APIキー）が必要です。APIの利用分は別に管理され、費用がかかる場合があります。", 10, false);
            ai.MaximumSize = new Size(990, 0); Stack(page, ai, false);
            var aiTable = FormTable(); aiTable.MaximumSize = new Size(850, 0);
            // The key box is masked and never pre-filled. TextChanged raises keyChanged, so only
            // text the user types replaces the stored key.
            apiKey = Theme.TextBox(false); apiKey.UseSystemPasswordChar = true; apiKey.MaxLength = 600;
            apiKey.TextChanged += (s, e) => keyChanged = true;
            // The model box starts from the saved setting, unlike the key box.
            model = Theme.TextBox(false); model.MaxLength = 100; model.Text = store.Settings.Model;
            Field(aiTable, "接続用キー", apiKey, "OpenAIのAPIキーを入力します。キーはこのPCのWindowsユーザーに紐づく形で暗号化して保存します。チャットには貼らないでください。設定済みなら空欄のまま保存しても、現在のキーを維持します。", 43);
            Field(aiTable, "AIのモデル名", model, "問い合わせに使うモデルの名前です。初期値はgpt-5-miniです。モデルごとに料金と利用権限が異なるため、利用できるモデル名を設定してください。", 43);
            Stack(page, aiTable, false);
            var saveAi = Theme.Button("AI設定を保存", true);
            saveAi.Click += (s, e) => Safe(() =>
            {
                // After trimming, a model name must be non-empty and contain only letters, digits,
                // underscore, dot, colon or hyphen.
                if (string.IsNullOrWhiteSpace(model.Text) ||
                    !Regex.IsMatch(model.Text.Trim(), "^[a-zA-Z0-9_.:\\-]+$"))
                    throw new InvalidOperationException("有効なモデル名を入力してください。");
                // The settings are serialized first so that a failing SetKey or SaveSettings can
                // be rolled back. The rollback replaces store.Settings with a fresh copy read from
                // that JSON, and the error is rethrown so Safe reports it.
                string originalPreferences = Json.Write(store.Settings);
                try
                {
                    // A blank or untouched key box keeps the key that is already stored.
                    if (keyChanged && !string.IsNullOrWhiteSpace(apiKey.Text))
                        store.Settings.SetKey(apiKey.Text);
                    store.Settings.Model = model.Text.Trim(); store.SaveSettings(false);
                }
                catch
                {
                    store.Settings = Json.Read<Preferences>(originalPreferences);
                    throw;
                }
                // Clear raises TextChanged, which sets keyChanged again, so keyChanged must be
                // reset after Clear, not before.
                apiKey.Clear(); keyChanged = false; RefreshAiState();
                SetStatus("AIの設定を保存しました。接続確認は、購入内容を入力してAI仕分けを使う時に行います。");
            });
            var clearKey = Theme.Button("接続用キーを削除", false);
            clearKey.Click += (s, e) => Safe(() =>
            {
                if (MessageBox.Show(this, "保存した接続用キーを削除しますか？\n家計簿の記録は残ります。", "AIの接続設定", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                // The stored key is replaced with an empty string and saved; RefreshAiState then
                // reports it as not set.
                store.Settings.SetKey(""); store.SaveSettings(true);
                apiKey.Clear(); keyChanged = false; RefreshAiState();
            });
            var aiHelp = Theme.Button("AIでできること・必要なもの", false);
            aiHelp.Click += (s, e) => Help("AI仕分けでできること・必要な設定", AiExplanation);
            Stack(page, Actions(saveAi, clearKey, aiHelp), false);
            // This label starts empty and gets its text from RefreshAiState.
            aiSaved = Theme.Label("", 10, false); Stack(page, aiSaved, false);
            var links = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 15, 0, 10) };
            AddLink(links, "OpenAI公式：接続設定", "https://developers.openai.com/api/docs/quickstart");
            AddLink(links, "APIの料金確認", "https://developers.openai.com/api/docs/pricing");
            AddLink(links, "APIの利用状況", "https://platform.openai.com/usage");
            Stack(page, links, false);
            var version = Theme.Label("v1.3.0  ／  データ形式 v1  ／  2026年11月6日\n" +
                                   "支出の記録用です。口座残高の管理、カード明細の自動取得、レシート画像の読取は含みません。", 9, false);
            version.ForeColor = Theme.Muted; version.MaximumSize = new Size(990, 0); Stack(page, version, false);
            tab.Controls.Add(page);
        }
        /// <summary>
        /// Adds a link that opens its URL through the shell, so the default handler for the address
        /// is used. A failure to start it is reported by Safe.
        /// </summary>
        private void AddLink(FlowLayoutPanel panel, string text, string url)
        {
            var link = new LinkLabel { Text = text, AutoSize = true, Margin = new Padding(0, 8, 24, 8), LinkColor = Theme.Accent };
            link.LinkClicked += (s, e) => Safe(() => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }));
            panel.Controls.Add(link);
        }
        /// <summary>
        /// Reports only whether an encrypted key string is present; no connection is attempted.
        /// Either label may be null if its page has not been built yet, so each is checked on its
        /// own.
        /// </summary>
        private void RefreshAiState()
        {
            bool has = !string.IsNullOrWhiteSpace(store.Settings.EncryptedApiKey);
            if (aiState != null) aiState.Text = has
                ? "AIのキーは設定済みです。接続は実際の問い合わせ時に確認します。"
                : "AIは未設定です。履歴からの候補表示はそのまま使えます。";
            if (aiSaved != null) aiSaved.Text = has
                ? "接続用キー：設定済み（接続は未確認）"
                : "接続用キー：未設定。AIを使わずに家計簿を使えます。";
        }

        /// <summary>
        /// Writes a manual backup to a file name stamped yyyyMMdd_HHmmss from local time. The
        /// status message mentions the license only when Licensing.Required is true.
        /// </summary>
        private void Backup()
        {
            Safe(() =>
            {
                using (var dialog = new SaveFileDialog { Title = "家計簿のバックアップを保存", Filter = "家計簿バックアップ|*.json", FileName = "家計簿バックアップ_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json" })
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        BackupService.WriteFile(store, dialog.FileName, "手動保存");
                        SetStatus("記録・項目・予算・表示設定" + (Licensing.Required ? "・ライセンス" : "") + "を保存しました。AI接続用キーは含めません。");
                    }
            });
        }
        /// <summary>
        /// Restores from a backup file chosen by the user, replacing the current data after
        /// confirmation.
        /// </summary>
        private void Restore()
        {
            Safe(() =>
            {
                using (var dialog = new OpenFileDialog { Title = "家計簿バックアップを選ぶ", Filter = "家計簿バックアップ|*.json" })
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        // The file is read and parsed before asking. A broken file therefore fails
                        // before the prompt, and the prompt can show the number of records.
                        BackupPayload backup = BackupService.Read(dialog.FileName);
                        if (MessageBox.Show(this, "現在の家計簿を、選んだバックアップの内容に置き換えます。\n" +
                            "記録：" + backup.Data.Expenses.Count + "件\n\n" +
                            "保存済みの現在の内容は、dataフォルダーの復元前ファイルに残します。入力途中の内容は破棄します。\n" + "復元しますか？",
                            "バックアップから復元", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                        BackupService.Restore(store, backup);
                        // After replacing the data, the item lists are rebuilt before the entry
                        // form is reset. Restored settings are synced before the final full
                        // refresh.
                        RefreshItems(); ResetEntry(); SyncRestoredSettings(); RefreshAll();
                        SetStatus("バックアップから復元しました。バックアップ先は現在の設定を引き継いでいます。");
                    }
            });
        }
        /// <summary>
        /// The timer and tooltip are disposed before the base form. The scaled and display fonts
        /// are disposed after base.Dispose, once the controls that used them are gone.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) { historyTimer.Dispose(); tips.Dispose(); }
            base.Dispose(disposing);
            if (disposing) { foreach (Font scaled in scaledFonts) scaled.Dispose(); foreach (Font display in displayFonts.Values) display.Dispose(); }
        }
        /// <summary>
        /// Switches the window to a named view. The main tab indices are 0 entry, 1 history, 2
        /// report, 3 comparison, 4 budget and 5 settings, with settings sub-tabs 1 to 7. "large"
        /// and "large-entry" set the text size to 150 percent and apply it. "suggestion" fills the
        /// entry form with sample text and refreshes suggestions. Unknown names do nothing.
        /// </summary>
        public void Preview(string view)
        {
            if (view == "help") Help("AI仕分けでできること・必要な設定", AiExplanation);
            else if (view == "report") tabs.SelectedIndex = 2;
            else if (view == "history") tabs.SelectedIndex = 1;
            else if (view == "budget") tabs.SelectedIndex = 4;
            else if (view == "items") { tabs.SelectedIndex = 5; settingsTabs.SelectedIndex = 1; }
            else if (view == "payments") { tabs.SelectedIndex = 5; settingsTabs.SelectedIndex = 2; }
            else if (view == "kinds") { tabs.SelectedIndex = 5; settingsTabs.SelectedIndex = 3; }
            else if (view == "settings") { tabs.SelectedIndex = 5; settingsTabs.SelectedIndex = 4; }
            else if (view == "backup") { tabs.SelectedIndex = 5; settingsTabs.SelectedIndex = 5; }
            else if (view == "license") { tabs.SelectedIndex = 5; settingsTabs.SelectedIndex = 6; }
            else if (view == "updates") { tabs.SelectedIndex = 5; settingsTabs.SelectedIndex = 7; }
            else if (view == "display") tabs.SelectedIndex = 5;
            else if (view == "large") { store.Settings.TextPercent = 150; ApplyDisplay(); tabs.SelectedIndex = 5; }
            else if (view == "compare") tabs.SelectedIndex = 3;
            else if (view == "bars") { tabs.SelectedIndex = 3; comparisonViews.SelectedIndex = 1; }
            else if (view == "suggestion") { content.Text = "洗剤とシャンプー"; merchant.Text = "くらし薬局"; RefreshSuggestions(); }
            else if (view == "hints") { tabs.SelectedIndex = 0; SetHintVisibility(true); }
            else if (view == "large-entry") { store.Settings.TextPercent = 150; ApplyDisplay(); tabs.SelectedIndex = 0; SetHintVisibility(false); }
            else if (view == "help-off") helpSwitch.Checked = false;
            else if (view == "hover") tips.ShowNow(content, "購入内容", tips.GetToolTip(content), false);
        }
        /// <summary>
        /// Returns the saved manifest URL, trimmed, when one is set; otherwise it returns the
        /// built-in default.
        /// </summary>
        private string EffectiveUpdateUrl
        {
            get
            {
                if (!String.IsNullOrWhiteSpace(store.Settings.UpdateManifestUrl))
                    return store.Settings.UpdateManifestUrl.Trim();
                return "https://updates.example/software-updates/household-ledger/serial-free/latest.json";
            }
        }
        /// <summary>
        /// Builds the update page: the manifest URL field, buttons to save it, check for updates,
        /// choose a ZIP and view history, and the status label that RefreshUpdateState fills.
        /// </summary>
        private void BuildUpdateSettings(ButtonPage tab)
        {
            var page = Vertical();
            Stack(page, Heading("アップデート", "起動時に更新案内を確認し、現在版・新版・変更内容を表示します。「更新して使う」か「今の版を使う」を選べます。ここから後で確認・開始することもできます。"), false);
            Stack(page, Theme.Label("現在の版：1.3.0 ／ " + (Licensing.Required ? "シリアルあり" : "シリアルなし"), 13, true), false);
            updateState = Theme.Label("", 11, false); updateState.MaximumSize = new Size(980, 0);
            Stack(page, updateState, false);
            var urlTable = FormTable(); urlTable.MaximumSize = new Size(1000, 0);
            updateUrl = Theme.TextBox(false); updateUrl.MaxLength = 1000;
            // The box shows the effective URL, so the built-in default appears when nothing has
            // been saved.
            updateUrl.Text = EffectiveUpdateUrl ?? "";
            Field(urlTable, "更新案内のURL", updateUrl, "提供元のHTTPS配信先です。標準の配信先はあらかじめ設定しています。空欄で保存すると、提供元の標準URLを使用します。別のURLを使う場合は提供元から案内されたものだけを入力します。", 54);
            Stack(page, urlTable, false);
            var save = Theme.Button("配信先を保存", true);
            save.Click += (s, e) => Safe(() =>
            {
                string value = updateUrl.Text.Trim();
                // An empty value is allowed and means "use the default"; any other value must pass
                // ReleaseProtocol.ValidHttps.
                if (value.Length > 0 && !ReleaseProtocol.ValidHttps(value))
                    throw new InvalidOperationException("更新配信先はHTTPSのURLで入力してください。");
                // If saving fails, the previous URL is put back so memory and disk stay
                // consistent.
                string previousUrl = store.Settings.UpdateManifestUrl;
                try
                {
                    store.Settings.UpdateManifestUrl = value; store.SaveSettings(false);
                }
                catch
                {
                    store.Settings.UpdateManifestUrl = previousUrl;
                    throw;
                }
                // The log records only whether a URL is registered, never the URL itself.
                ReleaseProtocol.Log(ProductRuntime.Root, "配信先設定", ProductBuild.Version, "", value.Length == 0 ? "未設定" : "登録済み", "");
                RefreshUpdateState();
            });
            var check = Theme.Button("更新を確認", true);
            check.Click += async (s, e) => await CheckUpdate(false);
            var localUpdate = Theme.Button("更新ZIPを選ぶ", false);
            localUpdate.Click += async (s, e) => Safe(async () =>
            {
                using (var dialog = new OpenFileDialog
                {
                    Title = "提供元が作成した更新ZIPを選ぶ",
                    Filter = "家計簿更新ZIP|*.zip"
                })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    string zip = dialog.FileName;
                    // Detects whether the ZIP lies under a "dist" folder segment. This only
                    // decides whether the reminder status is shown afterwards.
                    bool package = zip.IndexOf(Path.DirectorySeparatorChar + "dist" + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase) >= 0;
                    await PrepareLocalUpdate(zip, null, false);
                    if (!package) SetStatus("更新ZIPの取得元・署名・変更内容は提供元で確認済みのものを選んでください。");
                }
            });
            var history = Theme.Button("更新履歴を表示", false);
            history.Click += (s, e) => Safe(() =>
            {
                // Shows at most the last 50 lines of the history file, newest first, because the
                // lines are reversed before Take.
                string file = Path.Combine(ReleaseProtocol.StateRoot(ProductRuntime.Root), "更新履歴.jsonl");
                string text = File.Exists(file) ? String.Join(Environment.NewLine,
                    File.ReadAllLines(file, Encoding.UTF8).Reverse().Take(50)) : "更新履歴はまだありません。";
                Help("更新の履歴（最近50件）", text);
            });
            Stack(page, Actions(save, check, localUpdate, history), false);
            var note = Theme.Label("インターネット経由の確認・取得と、提供元の署名付きZIPからの手動更新に対応します。\n" +
                "プログラム一式を別の場所へ準備して照合し、記録・設定・入力途中の内容を保護して切り替えます。\n" +
                "切替や起動確認に失敗した場合は、前のプログラムへ復旧します。\n\n" +
                "更新の確認・延期・取得・照合・切替・起動確認・結果を自動で記録します。\n" + "家計簿の内容やAIキーは更新先へ送りません。", 11, false);
            note.MaximumSize = new Size(970, 0); Stack(page, note, false);
            tab.Controls.Add(page); RefreshUpdateState();
        }
        /// <summary>
        /// Does nothing until BuildUpdateSettings has created updateState.
        /// </summary>
        private void RefreshUpdateState()
        {
            if (updateState == null) return;
            updateState.Text = (String.IsNullOrWhiteSpace(EffectiveUpdateUrl)
                ? "配信先未設定：最新版かどうかは未確認です。"
                : "配信先登録済み：起動時に更新を確認します。") +
                "\n最終確認：" + (store.Settings.LastUpdateCheck ?? "まだありません") + "\n" +
                (store.Settings.LastUpdateStatus ?? "");
        }
        /// <summary>
        /// Stamps the check time in local time with its UTC offset, stores the status text, saves
        /// the settings and refreshes the label.
        /// </summary>
        private void UpdateStatus(string text)
        {
            store.Settings.LastUpdateCheck = DateTimeOffset.Now.ToString("yyyy/MM/dd HH:mm:ss zzz");
            store.Settings.LastUpdateStatus = text; store.SaveSettings(false); RefreshUpdateState();
        }
        /// <summary>
        /// Shows a modal choice between updating and keeping the current version. It returns true
        /// only when the update button is clicked; "keep" or closing the window returns false.
        /// Empty change notes are replaced with a default line.
        /// </summary>
        private bool AskUpdate(string version, string changes)
        {
            bool accepted = false;
            using (var font = new Font("Yu Gothic UI", 11))
            using (var dialog = new Form { Text = "アップデート", ClientSize = new Size(640, 420), StartPosition = FormStartPosition.CenterParent, BackColor = Theme.Background, Font = font, MinimizeBox = false, MaximizeBox = false })
            {
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(25), ColumnCount = 1, RowCount = 4 };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.Controls.Add(Theme.Label("新しい版を利用できます", 18, true), 0, 0);
                layout.Controls.Add(Theme.Label("現在 1.3.0 → 新しい版 " + version, 12, true), 0, 1);
                var details = ActivationWindow.Box(200, true);
                details.Text = string.IsNullOrWhiteSpace(changes) ? "記録と設定を保持して更新します。" : changes;
                details.Dock = DockStyle.Fill;
                layout.Controls.Add(details, 0, 2);
                var keep = Theme.Button("今の版を使う", false);
                keep.Click += (s, e) => dialog.Close();
                var apply = Theme.Button("更新して使う", true);
                apply.Click += (s, e) => { accepted = true; dialog.Close(); };
                layout.Controls.Add(Actions(keep, apply), 0, 3);
                dialog.Controls.Add(layout);
                dialog.ShowDialog(this);
            }
            return accepted;
        }

        /// <summary>
        /// Snapshots settings-page inputs for an update draft. Keys depend only on position within
        /// a group and the control type: text boxes store Text as "text-i", combo boxes store
        /// SelectedIndex as "choice-i". For example, paymentGroup2 is second in its group, so it is
        /// saved as "choice-1" with a value such as "2". The budget month is stored separately as
        /// yyyy-MM-dd.
        /// </summary>
        private Dictionary<string, string> CaptureUpdateInputs()
        {
            var values = new Dictionary<string, string>();
            // These two arrays must match the ones in RestoreOtherInputs exactly, in the same
            // order, or values will be restored into the wrong controls.
            Control[][] groups = new[] { new Control[] { categoryName, paymentName, paymentName2, pointName, electronicName, budgetAmount, backupDirectory, updateUrl },
                new Control[] { paymentGroup, paymentGroup2, budgetCategory, displayText, displayContrast, fiscalStart, windowMode, backupMode } };
            for (int g = 0; g < groups.Length; g++)
                for (int i = 0; i < groups[g].Length; i++)
                {
                    Control control = groups[g][i];
                    string key = control is ComboBox ? "choice-" + i : "text-" + i;
                    var combo = control as ComboBox;
                    values[key] = combo == null ? control.Text : combo.SelectedIndex.ToString();
                }
            values["budget-month"] = budgetMonth.Value.ToString("yyyy-MM-dd");
            return values;
        }
        /// <summary>
        /// Puts values captured by CaptureUpdateInputs back into the controls; a null dictionary is
        /// ignored and missing keys are skipped.
        /// </summary>
        private void RestoreOtherInputs(Dictionary<string, string> values)
        {
            if (values == null) return;
            string month; DateTime parsedMonth;
            // The month is applied only if it parses and falls within the picker's MinDate and
            // MaxDate, because setting Value outside that range would throw.
            if (values.TryGetValue("budget-month", out month) && DateTime.TryParse(month, out parsedMonth) &&
                parsedMonth >= budgetMonth.MinDate && parsedMonth <= budgetMonth.MaxDate) budgetMonth.Value = parsedMonth;
            Control[][] groups = new[] { new Control[] { categoryName, paymentName, paymentName2, pointName, electronicName, budgetAmount, backupDirectory, updateUrl },
                new Control[] { paymentGroup, paymentGroup2, budgetCategory, displayText, displayContrast, fiscalStart, windowMode, backupMode } };
            for (int g = 0; g < groups.Length; g++)
                for (int i = 0; i < groups[g].Length; i++)
                {
                    Control control = groups[g][i]; string value;
                    if (!values.TryGetValue(control is ComboBox ? "choice-" + i : "text-" + i, out value)) continue;
                    ComboBox combo = control as ComboBox;
                    if (combo == null) control.Text = value;
                    else { int index; if (Int32.TryParse(value, out index) && index >= 0 && index < combo.Items.Count) combo.SelectedIndex = index; }
                }
        }
        /// <summary>
        /// Writes the draft file only when the entry form is dirty or the other inputs differ from
        /// updateInputBaseline. The comparison uses the same UpdateJson.Write form, so baseline and
        /// current text are produced the same way.
        /// </summary>
        private void SaveUpdateDraft()
        {
            var currentUpdateInputs = CaptureUpdateInputs();
            bool updateInputsChanged = UpdateJson.Write(currentUpdateInputs) != updateInputBaseline;
            if (!dirty && !updateInputsChanged) return;
            // OtherInputs is null when those inputs are unchanged, so restoring the draft leaves
            // them alone. The file is written with ReleaseProtocol.Atomic into the data folder.
            ReleaseProtocol.Atomic(Path.Combine(store.Folder, "更新前の入力.json"), UpdateJson.Write(new EntryDraft
            {
                HasEntryInput = dirty, OtherInputs = updateInputsChanged ? currentUpdateInputs : null,
                Date = entryDate.Value.ToString("yyyy-MM-dd"), Content = content.Text, Merchant = merchant.Text,
                Category = Pick(category), Payment = Pick(payment), Primary = primaryAmount.Text,
                Secondary = Pick(secondaryPayment), SecondaryAmount = secondaryAmount.Text,
                Note = note.Text, EditingId = editingId
            }));
        }
    }
}
