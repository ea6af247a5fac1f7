/*
 * Runs one update job in its own process. It reads and validates the job file named on the command
 * line and checks that both that file and this executable sit in the job folder. It then applies
 * the update on a worker thread while a progress window stays open. On failure it logs, may reopen
 * the restored old program, and warns the user, and the exit code stays 0.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace HouseholdLedger
{
    public static class UpdateProgram
    {
        [STAThread]
        public static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Only the exact form "--job <path>" is accepted; anything else exits before any
            // window is created.
            if (args.Length != 2 || args[0] != "--job") return 2;
            // Declared outside the handler so the catch block can tell whether the job had been
            // read before the failure.
            UpdateJob job = null;
            using (UpdateProgress progress = new UpdateProgress("家計簿を更新しています", false))
            {
                progress.Shown += async delegate
                {
                    try
                    {
                        job = UpdateJson.Read<UpdateJob>(File.ReadAllText(args[1], System.Text.Encoding.UTF8));
                        UpdateTransaction.Validate(job);
                        // The job-file comparison is ordinal and case-sensitive, while the
                        // executable check ignores case, so JobFolder must already be a full path
                        // in the form GetFullPath returns.
                        if (Path.GetFullPath(args[1]) != Path.Combine(job.JobFolder, "job.json") || !string.Equals(Path.GetFullPath(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), Path.Combine(job.JobFolder, "runner.exe"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新担当の起動先が異なります。");
                        await Task.Run(delegate { UpdateTransaction.Execute(job, MotherProductKeys.UpdateXml, UpdateTransaction.StartAndCheck, progress.Report); });
                        progress.Report(100, "更新が完了しました");
                        // Keeps the 100% state visible for 700 ms before Finish runs in the
                        // finally block.
                        await Task.Delay(700);
                    }
                    catch (Exception ex)
                    {
                        // Logging errors are swallowed so they cannot block the recovery step or
                        // the message box.
                        if (job != null) try { ReleaseProtocol.Log(job.Root, "更新担当の結果", job.From, job.To, "失敗", ex.GetType().Name); } catch { }
                        // 回復処理が成功した場合は、復元された旧プログラムを開く。
                        if (job != null) try
                        {
                            string result = Path.Combine(job.JobFolder, "result.json");
                            if (File.Exists(result) && UpdateJson.Read<UpdateResult>(File.ReadAllText(result, System.Text.Encoding.UTF8)).Result == "旧プログラムへ復元")
                                using (System.Diagnostics.Process restored = UpdateTransaction.StartRestored(job, MotherProductKeys.UpdateXml)) { }
                        }
                        catch { }
                        MessageBox.Show(progress, "更新が完了しませんでした。前のプログラムを保護し、復旧できた場合は前の版を開き直しています。\nいつもの「家計簿.exe」から開き直すと、中断した更新を確認して復旧します。\n\n" + ex.Message, "家計簿の更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    finally { progress.Finish(); }
                };
                Application.Run(progress);
            }
            return 0;
        }
    }
}
