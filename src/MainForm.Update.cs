/*
 * The main window's update jobs: checking the update feed, downloading and preparing a signed
 * package, handing it to the updater, and waiting for the updater's result after a health-check
 * start.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;
using WinFormsTimer = System.Windows.Forms.Timer;
namespace HouseholdLedger {
    public sealed partial class MainForm : Form {
        /// <summary>
        /// Runs one update check: it reads the notice at the configured URL, verifies its signature
        /// and product identity, compares its version with ProductBuild.Version, asks the user,
        /// downloads the package and passes it to PrepareLocalUpdate. The startup flag only decides
        /// whether dialogs appear; on startup, outcomes go only to the status line and the log.
        /// </summary>
        private async Task CheckUpdate(bool startup) {
            // Returns silently while another check or preparation holds updateBusy, or when the
            // app is not running as the packaged build.
            if (updateBusy || !ProductRuntime.Packaged) return;
            string url = EffectiveUpdateUrl ?? "";
            if (url.Length == 0) {
                UpdateStatus("配信先未設定のため、インターネットでの確認はまだ行っていません。");
                ReleaseProtocol.Log(ProductRuntime.Root, "更新確認", ProductBuild.Version, "", "配信先未設定", "");
                if (!startup) Help("更新先が未設定です", "インターネットにつながっていても、更新ファイルを置く配信先URLがないと確認できません。提供元の配信先を登録するか、署名付きZIPを選んでください。");
                return;
            }
            updateBusy = true;
            try {
                // Checked inside the try, so a rejected URL is logged and reported by the general
                // catch below.
                if (!ReleaseProtocol.ValidHttps(url)) throw new InvalidDataException("更新配信先を確認してください。");
                ReleaseProtocol.Log(ProductRuntime.Root, startup ? "起動時の確認" : "手動確認", ProductBuild.Version, "", "開始", "");
                // The |= adds TLS 1.2 to the protocols already enabled instead of replacing them,
                // since .NET Framework 4.5 does not enable it by default.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // Redirects are not followed, so a 3xx response counts as a non-success status and
                // GetStringAsync throws into the general catch.
                var handler = new HttpClientHandler { AllowAutoRedirect = false };
                using (var client = new HttpClient(handler)) {
                    client.Timeout = TimeSpan.FromSeconds(15);
                    // The notice is capped at 1 MiB (1048576 bytes); a larger response makes the
                    // read fail.
                    client.MaxResponseContentBufferSize = 1048576;
                    client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
                    string json = await client.GetStringAsync(url);
                    // The notice is used only after Verify checks it against the embedded RSA
                    // public key and deserializes it; any mismatch throws.
                    ProductOffer offer = ReleaseProtocol.Verify<ProductOffer>(json, MotherProductKeys.UpdateXml);
                    ReleaseProtocol.Identity(offer.ProductId, offer.Edition, offer.Version);
                    // Version compares component by component as numbers, so 1.10.0 counts as
                    // newer than 1.3.0; a malformed version string throws and is reported as a
                    // failed check.
                    if (Version.Parse(offer.Version) <= Version.Parse(ProductBuild.Version)) {
                        UpdateStatus("配信中の案内では、現在の版が最新です。");
                        ReleaseProtocol.Log(ProductRuntime.Root, "更新確認", ProductBuild.Version, offer.Version, "更新なし", "");
                        if (!startup) Help("アップデート", "配信中の案内では、現在の版 1.3.0 が最新です。");
                        return;
                    }
                    UpdateStatus("新しい版 " + offer.Version + " を利用できます。");
                    ReleaseProtocol.Log(ProductRuntime.Root, "更新確認", ProductBuild.Version, offer.Version, "更新あり", "");
                    if (!AskUpdate(offer.Version, offer.Changes)) {
                        ReleaseProtocol.Log(ProductRuntime.Root, "更新延期", ProductBuild.Version, offer.Version, "今の版を使う", "");
                        return;
                    }
                    // The package limits are checked after consent: the download URL must pass the
                    // same HTTPS test, and the declared size must be between 1 and 31457280 bytes
                    // (30 MiB).
                    if (!ReleaseProtocol.ValidHttps(offer.Url) || offer.Bytes <= 0 || offer.Bytes > 31457280) throw new InvalidDataException("更新ファイルの案内が不正です。");
                    // A fresh GUID in "N" form (32 hex digits) gives each download its own file
                    // under the state folder, so repeated attempts never overwrite each other.
                    string zip = Path.Combine(ReleaseProtocol.StateRoot(ProductRuntime.Root), "download-" + Guid.NewGuid().ToString("N") + ".zip");
                    Directory.CreateDirectory(Path.GetDirectoryName(zip));
                    using (var progress = new UpdateProgress("更新ファイルを取得", true)) {
                        progress.Show(this);
                        try {
                            // The dialog's cancellation token is handed to Fetch; an
                            // OperationCanceledException from it is caught below, and the current
                            // version is kept.
                            await ReleaseDownload.Fetch(client, offer, zip, progress.Cancellation.Token, progress.Report);
                            progress.Report(75, "取得したZIPの容量と照合値が一致しました");
                            ReleaseProtocol.Log(ProductRuntime.Root, "取得", ProductBuild.Version, offer.Version, "成功", offer.Sha256);
                        }
                        finally { progress.Finish(); }
                    }
                    // Cleared here because PrepareLocalUpdate returns at once while updateBusy is
                    // set; the finally below clears it again anyway.
                    updateBusy = false;
                    await PrepareLocalUpdate(zip, offer.Version, true);
                }
            }
            catch (OperationCanceledException) {
                UpdateStatus("更新の取得を中止しました。現在の版を保持しています。");
                ReleaseProtocol.Log(ProductRuntime.Root, "取得中止", ProductBuild.Version, "", "現在の版を保持", "");
            }
            catch (Exception ex) {
                UpdateStatus("確認・取得不可：現在の版を使用できます。");
                ReleaseProtocol.Log(ProductRuntime.Root, "更新確認の結果", ProductBuild.Version, "", "確認不可", ex.GetType().Name);
                // Error details are shown only for manual checks.
                if (!startup) Error(ex);
            }
            finally { updateBusy = false; }
        }

        /// <summary>
        /// Verifies a downloaded or chosen ZIP, stages it as a job, protects unsaved input and
        /// closes the form so a helper can apply it. When expected is not null, the package must
        /// declare exactly that version; alreadyAsked skips a second confirmation.
        /// </summary>
        private async Task PrepareLocalUpdate(string zip, string expected, bool alreadyAsked) {
            if (updateBusy) return;
            updateBusy = true;
            try {
                if (!ProductRuntime.Packaged) throw new InvalidOperationException("署名付き配布版の起動入口から開いてください。");
                UpdateJob job;
                using (var progress = new UpdateProgress("更新の準備", true)) {
                    progress.Show(this);
                    try {
                        progress.Report(15, "発行元の署名とプログラム一式を確認しています");
                        // Verification runs on a worker thread so the form stays responsive; the
                        // token is checked only after Prepare returns, so a cancel takes effect
                        // once it has finished and abandons the staged job.
                        job = await Task.Run(() => UpdateTransaction.Prepare(ProductRuntime.Root, store.Folder, zip, MotherProductKeys.UpdateXml));
                        if (progress.Cancellation.IsCancellationRequested) UpdateTransaction.Abandon(job);
                        progress.Cancellation.Token.ThrowIfCancellationRequested();
                        progress.Report(45, "署名・構成・全ファイルの一致を確認しました");
                    }
                    finally { progress.Finish(); }
                }
                // This catches a package whose staged version differs from the version the notice
                // promised, and abandons the staged job; a null expected skips the comparison.
                if (expected != null && expected != job.To) { UpdateTransaction.Abandon(job); throw new InvalidDataException("更新案内とプログラムの版が一致しません。"); }
                // For a package not yet confirmed, the change notes shown to the user come from
                // the verified staged folder.
                if (!alreadyAsked && !AskUpdate(job.To, ReleaseProtocol.VerifyDirectory(job.Stage, MotherProductKeys.UpdateXml).Changes)) {
                    ReleaseProtocol.Log(ProductRuntime.Root, "更新延期", ProductBuild.Version, job.To, "今の版を使う", "");
                    UpdateTransaction.Abandon(job);
                    return;
                }
                // Because && binds tighter than ||, the update is held back either when a changed,
                // non-blank key is pending or when the model text differs from the saved setting;
                // the job is abandoned and the AI settings page is opened.
                if (keyChanged && !string.IsNullOrWhiteSpace(apiKey.Text) || model.Text != store.Settings.Model) {
                    UpdateTransaction.Abandon(job);
                    tabs.SelectedIndex = 5; settingsTabs.SelectedIndex = 4;
                    Help("AI設定の保存を確認", "AI接続に未保存の入力があります。「AI設定を保存」を押してから更新してください。接続用キーを更新の退避ファイルへ書き出すことはありません。");
                    return;
                }
                // Input is saved before closing so RestoreUpdateDraft can bring it back after the
                // helper finishes.
                SaveUpdateDraft();
                updateClosing = true;
                ReleaseProtocol.Log(ProductRuntime.Root, "更新開始", ProductBuild.Version, job.To, "入力保護済み", "");
                FormClosedEventHandler closed = null;
                // The helper is launched from FormClosed, so runner.exe starts only once the form
                // has really closed; it receives the quoted job.json path after --job.
                closed = delegate {
                    Process.Start(new ProcessStartInfo(Path.Combine(job.JobFolder, "runner.exe"), "--job " + ReleaseProtocol.Quote(Path.Combine(job.JobFolder, "job.json"))) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = job.JobFolder });
                }; FormClosed += closed; Close();
                // A FormClosing handler can cancel Close; if the form still exists, every step is
                // undone: the handler is removed, the flag cleared, the draft file deleted and the
                // job abandoned.
                if (!IsDisposed) { FormClosed -= closed; updateClosing = false; var draft = Path.Combine(store.Folder, "更新前の入力.json"); if (File.Exists(draft)) File.Delete(draft); ReleaseProtocol.Log(ProductRuntime.Root, "更新延期", ProductBuild.Version, job.To, "終了を中止", ""); UpdateTransaction.Abandon(job); }
            }
            catch (OperationCanceledException) {
                ReleaseProtocol.Log(ProductRuntime.Root, "更新中止", ProductBuild.Version, "", "現在の版を保持", "");
            }
            catch (Exception ex) { updateClosing = false; ReleaseProtocol.Log(ProductRuntime.Root, "更新の準備", ProductBuild.Version, "", "失敗", ex.GetType().Name); Error(ex); }
            finally { updateBusy = false; }
        }
        /// <summary>
        /// Polls every 400 ms for result.json in the job folder. On success it re-enables the form,
        /// restores the saved input and runs a startup-style check again. On a failed result it
        /// closes the form, and after 65 seconds without a result it shows a message and closes.
        /// </summary>
        private async Task WaitForHelper(UpdateJob job, string zip, string expected, bool alreadyAsked) {
            // The progress window stays open until the wait ends, so it is disposed there.
            var progress = new UpdateProgress("更新の反映", true);
            progress.Show(this);
            DateTime began = DateTime.UtcNow;
            var timer = new WinFormsTimer { Interval = 400 };
            timer.Tick += async delegate {
                string result = Path.Combine(job.JobFolder, "result.json");
                if (File.Exists(result)) {
                    timer.Stop(); timer.Dispose(); progress.Finish(); progress.Dispose();
                    UpdateResult done = UpdateJson.Read<UpdateResult>(File.ReadAllText(result, Encoding.UTF8));
                    if (done.Success) {
                        Enabled = true; RestoreUpdateDraft(); SetStatus("更新が完了しました。現在の版：1.3.0");
                        await CheckUpdate(true);
                    }
                    else Close();
                }
                else if (DateTime.UtcNow - began > TimeSpan.FromSeconds(65)) { timer.Stop(); timer.Dispose(); progress.Finish(); progress.Dispose(); MessageBox.Show(this, "更新の確認が中断しました。いつもの「家計簿.exe」から開き直すと復旧します。", "更新の確認"); Close(); }
            };
            timer.Start();
        }
        /// <summary>
        /// Declared async void so form setup can start it without awaiting. A pending health job
        /// takes priority; otherwise saved input is restored first.
        /// </summary>
        private async void StartUpdateUi() {
            if (ProductRuntime.HealthJob != null) ReportUpdateHealth();
            else {
                RestoreUpdateDraft();
                var marker = Path.Combine(ReleaseProtocol.StateRoot(ProductRuntime.Root), "復元後の起動.json");
                // The marker is deleted once read, so the rollback message appears only on the
                // first start after a rollback, and no update check runs on that start.
                if (File.Exists(marker)) { File.Delete(marker); SetStatus("更新が完了しなかったため、前の版で再開しました。設定のアップデートから確認できます。"); }
                else await CheckUpdate(true);
            }
        }
    }
}
