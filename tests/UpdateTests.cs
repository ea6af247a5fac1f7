/*
 * Tests the update pipeline against a fake installation at 1.3.0. Release folders are laid out and
 * their release.json signed with the test key, zipped, and passed through UpdateTransaction's
 * Prepare, Execute and Recover. Results are checked by verifying the installed folder's version
 * and by reading the job's result.json and the history log. Separate tests cover the download's
 * size and hash checks, the settings page run inside Ui, the hand-off of a health-check start, and
 * the built updater and launcher run as mono processes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using HouseholdLedger;
using Xunit;

/// <summary>Releases signed with a key pair the test makes itself; the vendor's keys stay out of it.</summary>
public class UpdateTests
{
    /// <summary>
    /// One key pair is shared by every test in the run. Xml holds only its public half, which is
    /// all that verification is given.
    /// </summary>
    static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
    static string Xml => Key.ToXmlString(false);
    /// <summary>
    /// Launcher bytes are the same in every version unless a test passes its own.
    /// </summary>
    static readonly byte[] LauncherBytes = Encoding.UTF8.GetBytes("launcher");

    static string Signed(object payload)
    {
        // The signature covers exactly these UTF-8 bytes. The payload travels as base64 of the
        // same bytes, so verification must use the decoded bytes rather than a re-serialized
        // object.
        var raw = Encoding.UTF8.GetBytes(UpdateJson.Write(payload));
        return UpdateJson.Write(new SignedDocument { Payload = Convert.ToBase64String(raw), Signature = Convert.ToBase64String(Key.SignData(raw, CryptoConfig.MapNameToOID("SHA256"))) });
    }
    /// <summary>Lays out a release folder of the given version and signs its release.json.</summary>
    static string Release(string folder, string version, byte[] launcher = null)
    {
        // Five files. The main program and the updater include the version in their content, so
        // their hashes differ from one version to the next.
        var files = new[] { ("家計簿.exe", launcher ?? LauncherBytes), ("program/家計簿本体.exe", Encoding.UTF8.GetBytes("main " + version)), ("program/家計簿アップデート.exe", Encoding.UTF8.GetBytes("updater " + version)), ("はじめにお読みください.txt", Encoding.UTF8.GetBytes("readme")), ("build-info.json", Encoding.UTF8.GetBytes("{}")) };
        foreach (var (path, bytes) in files) { var full = Path.Combine(folder, path); Directory.CreateDirectory(Path.GetDirectoryName(full)); File.WriteAllBytes(full, bytes); }
        // The signed manifest lists each file's relative path, byte length and SHA-256 hash.
        File.WriteAllText(Path.Combine(folder, "release.json"), Signed(new ProductRelease { ProductId = "household-ledger", Edition = "serial-free", Version = version, Changes = "changes " + version, PublishedAt = "2026-12-01", Files = files.Select(f => new ReleaseFile { Path = f.Item1, Bytes = f.Item2.Length, Sha256 = ReleaseProtocol.Hash(f.Item2) }).ToList() }));
        return folder;
    }
    static string Zip(string version, Action<string> change = null)
    {
        // change runs after signing, so it can make files disagree with the signed hashes.
        var folder = Release(Ui.Temp(), version); change?.Invoke(folder);
        var zip = Path.Combine(Ui.Temp(), "update.zip"); ZipFile.CreateFromDirectory(folder, zip); return zip;
    }
    /// <summary>
    /// The data folder sits inside the installed root, named 家計簿.
    /// </summary>
    static (string root, string data) Installed() { var root = Path.Combine(Ui.Temp(), "家計簿"); Release(root, "1.3.0"); var data = Path.Combine(root, "data"); Directory.CreateDirectory(data); return (root, data); }
    /// <summary>
    /// Verifies the whole folder against the test key and returns its version, so any changed file
    /// makes it throw.
    /// </summary>
    static string Version(string root) => ReleaseProtocol.VerifyDirectory(root, Xml).Version;

    [Fact]
    public void PrepareStagesANewerSignedPackageAndRefusesOlderOrTamperedOnes()
    {
        var (root, data) = Installed();
        // The root is passed with a trailing separator. The StateRoot check below confirms it
        // still lands beside the root, in the same parent folder.
        var job = UpdateTransaction.Prepare(root + Path.DirectorySeparatorChar, data, Zip("1.4.0"), Xml);
        Assert.Equal("1.4.0", job.To); Assert.Equal("1.4.0", Version(job.Stage)); Assert.True(File.Exists(Path.Combine(job.JobFolder, "runner.exe")));
        Assert.Equal(Path.GetDirectoryName(root), Path.GetDirectoryName(ReleaseProtocol.StateRoot(root + Path.DirectorySeparatorChar)));
        UpdateTransaction.Validate(job);
        // A package that is not newer (1.3.0 over 1.3.0) is refused.
        Assert.Throws<InvalidOperationException>(() => UpdateTransaction.Prepare(root, data, Zip("1.3.0"), Xml));
        // One byte is appended to the main program after signing, so the hash check fails.
        Assert.Contains("照合に失敗", Assert.Throws<InvalidDataException>(() => UpdateTransaction.Prepare(root, data, Zip("1.5.0", f => File.AppendAllText(Path.Combine(f, "program", "家計簿本体.exe"), "x")), Xml)).Message);
        // The package is correctly signed, but checked against another public key.
        Assert.Throws<InvalidDataException>(() => UpdateTransaction.Prepare(root, data, Zip("1.5.0"), new RSACryptoServiceProvider(2048).ToXmlString(false)));
        // A relative path that climbs out of the root is refused.
        Assert.Throws<InvalidDataException>(() => ReleaseProtocol.SafePath(root, "../x/家計簿.exe"));
    }

    [Fact]
    public void ExecuteSwapsTheProgramAndCommitsOrRollsBackByTheHealthCheck()
    {
        var (root, data) = Installed();
        var job = UpdateTransaction.Prepare(root, data, Zip("1.4.0"), Xml);
        // A health check returning true commits the swap. The progress callback is ignored.
        UpdateTransaction.Execute(job, Xml, j => true, (p, t) => { });
        Assert.Equal("1.4.0", Version(root)); Assert.True(UpdateJson.Read<UpdateResult>(File.ReadAllText(Path.Combine(job.JobFolder, "result.json"))).Success);
        Assert.False(UpdateTransaction.IsRunning(root));
        var next = UpdateTransaction.Prepare(root, data, Zip("1.5.0"), Xml);
        // A health check returning false makes Execute throw. The root goes back to 1.4.0, the
        // result records the restore, and the history log records the failure.
        Assert.Throws<InvalidOperationException>(() => UpdateTransaction.Execute(next, Xml, j => false, (p, t) => { }));
        Assert.Equal("1.4.0", Version(root));
        Assert.Equal("旧プログラムへ復元", UpdateJson.Read<UpdateResult>(File.ReadAllText(Path.Combine(next.JobFolder, "result.json"))).Result);
        Assert.Contains("更新失敗", File.ReadAllText(Path.Combine(ReleaseProtocol.StateRoot(root), "更新履歴.jsonl")));
    }

    [Fact]
    public void RecoverRollsBackAnInterruptedJobAndCommitsACompletedOne()
    {
        var (root, data) = Installed();
        var job = UpdateTransaction.Prepare(root, data, Zip("1.4.0"), Xml);
        Directory.CreateDirectory(job.Previous);
        // Simulates a stop mid-swap: the old program is moved to Previous and the staged one into
        // the root, with the pending job marked Launched.
        Directory.Move(Path.Combine(root, "program"), Path.Combine(job.Previous, "program")); Directory.Move(Path.Combine(job.Stage, "program"), Path.Combine(root, "program"));
        var pending = Path.Combine(ReleaseProtocol.StateRoot(root), "pending.json");
        job.Phase = "Launched"; File.WriteAllText(pending, UpdateJson.Write(job));
        // Recover puts 1.3.0 back and removes the pending file.
        UpdateTransaction.Recover(root, Xml);
        Assert.Equal("1.3.0", Version(root)); Assert.False(File.Exists(pending));
        Assert.Equal("中断した更新を復旧しました", UpdateJson.Read<UpdateResult>(File.ReadAllText(Path.Combine(job.JobFolder, "result.json"))).Result);
        var done = UpdateTransaction.Prepare(root, data, Zip("1.4.0"), Xml);
        UpdateTransaction.Execute(done, Xml, j => true, (p, t) => { });
        // The same pending record for a finished job in phase Complete makes Recover keep 1.4.0.
        done.Phase = "Complete"; File.WriteAllText(pending, UpdateJson.Write(done));
        UpdateTransaction.Recover(root, Xml);
        Assert.Equal("1.4.0", Version(root)); Assert.False(File.Exists(pending));
        Assert.Equal("起動確認後の更新を確定しました", UpdateJson.Read<UpdateResult>(File.ReadAllText(Path.Combine(done.JobFolder, "result.json"))).Result);
    }

    /// <summary>
    /// Answers every request with 200 and the given bytes, so no network is used.
    /// </summary>
    sealed class Body : HttpMessageHandler
    {
        readonly byte[] bytes; public Body(byte[] b) { bytes = b; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) });
    }

    [Fact]
    public void FetchKeepsOnlyABodyOfTheOfferedSizeAndHash()
    {
        var folder = Ui.Temp(); var body = Encoding.UTF8.GetBytes("package bytes");
        // The URL is never contacted; only the size and hash matter.
        ProductOffer Offer(long bytes, string hash) => new ProductOffer { ProductId = "household-ledger", Edition = "serial-free", Version = "1.4.0", Url = "https://updates.example/p.zip", Bytes = bytes, Sha256 = hash };
        var target = Path.Combine(folder, "p.zip");
        using (var http = new HttpClient(new Body(body))) ReleaseDownload.Fetch(http, Offer(body.Length, ReleaseProtocol.Hash(body)), target, CancellationToken.None, (p, t) => { }).Wait();
        Assert.Equal(body, File.ReadAllBytes(target)); File.Delete(target);
        // Offers one byte too long, one byte too short, and with the wrong hash. Wait() wraps each
        // InvalidDataException in an AggregateException, and no target file is left behind.
        foreach (var bad in new[] { Offer(body.Length + 1, ReleaseProtocol.Hash(body)), Offer(body.Length - 1, ReleaseProtocol.Hash(body)), Offer(body.Length, ReleaseProtocol.Hash(new byte[1])) })
            using (var http = new HttpClient(new Body(body)))
                Assert.IsType<InvalidDataException>(Assert.Throws<AggregateException>(() => ReleaseDownload.Fetch(http, bad, target, CancellationToken.None, (p, t) => { }).Wait()).InnerException);
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void SettingsPageSavesTheFeedChecksListsTheLogAndRefusesAnUnsignedZip()
    {
        // Root is static, so it is pointed at the fake install and restored in finally.
        var (root, _) = Installed(); var before = ProductRuntime.Root; ProductRuntime.Root = root;
        try
        {
            using var ui = new Ui();
            // Plain HTTP is refused.
            ui.Type("更新案内のURL", "http://updates.example/latest.json"); ui.Click("配信先を保存"); Assert.Contains("HTTPSのURL", ui.Last);
            // The .invalid name never resolves, so the check below can only fail.
            ui.Type("更新案内のURL", "https://updates.invalid/latest.json"); ui.Click("配信先を保存");
            Assert.Equal("https://updates.invalid/latest.json", ui.Store.Settings.UpdateManifestUrl);
            // The check runs in the background, so the test waits for a status to be set.
            ui.Click("更新を確認"); Ui.Until(() => ui.Store.Settings.LastUpdateStatus != null);
            Assert.Equal("確認・取得不可：現在の版を使用できます。", ui.Store.Settings.LastUpdateStatus);
            var log = File.ReadAllText(Path.Combine(ReleaseProtocol.StateRoot(root), "更新履歴.jsonl"));
            Assert.Contains("確認不可", log);
            ui.Click("更新履歴を表示"); Assert.Contains(Ui.All<TextBox>(ui.Form), t => t.Text.Contains("確認不可") && t.Parent.Parent is SoftCard);
            // The ZIP is signed with the test key rather than the program's own, so the program
            // rejects the signature. The test waits until at least two message boxes have been
            // captured.
            ui.Answers.Enqueue(Zip("1.4.0"));
            ui.Click("更新ZIPを選ぶ"); Ui.Until(() => ui.Messages.Count > 1);
            Assert.Contains("発行元の署名が一致しません", ui.Last);
        }
        finally { ProductRuntime.Root = before; }
    }

    [Fact]
    public void AHealthCheckStartHandsOnToTheUpdatersResult()
    {
        var (root, data) = Installed(); var before = ProductRuntime.Root; ProductRuntime.Root = root;
        var job = UpdateTransaction.Prepare(root, data, Zip("1.4.0"), Xml);
        // Setting HealthJob makes MainForm start as the health check for this job.
        ProductRuntime.HealthJob = Path.Combine(job.JobFolder, "job.json");
        try
        {
            using var ui = new Ui(open: false);
            ui.Form = new MainForm(ui.Store); ui.Form.Show(); Ui.Pump(300);
            var health = UpdateJson.Read<HealthReport>(File.ReadAllText(Path.Combine(job.JobFolder, "health.json")));
            // The health report carries the job's token back. The main window stays disabled while
            // the progress window waits.
            Assert.Equal(job.Token, health.Token); Assert.True(health.Shown); Assert.False(ui.Form.Enabled);
            Assert.True(Application.OpenForms.OfType<UpdateProgress>().Single().Visible);
            // Writing a successful result.json plays the updater's part. Within 10 seconds the
            // form is enabled again and the progress window has closed.
            File.WriteAllText(Path.Combine(job.JobFolder, "result.json"), UpdateJson.Write(new UpdateResult { Success = true }));
            Ui.Until(() => ui.Form.Enabled, 10);
            Assert.Empty(Application.OpenForms.OfType<UpdateProgress>());
        }
        finally { ProductRuntime.Root = before; ProductRuntime.HealthJob = null; }
    }

    [Fact]
    public void TheUpdaterNeedsAValidJobAndTheLauncherStartsTheLedger()
    {
        // The built output folder is found relative to the test binaries.
        var program = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "out"));
        // Started with no job, the updater exits with code 2.
        using (var updater = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(program, "program", "家計簿アップデート.exe") + "\"") { UseShellExecute = false })) { updater.WaitForExit(); Assert.Equal(2, updater.ExitCode); }
        using (var ui = new Ui(open: false))
        {
            var file = Path.Combine(ui.Folder, "job.json"); File.WriteAllText(file, UpdateJson.Write(new UpdateJob { Root = "relative" }));
            // A job whose root is relative is refused with a message, yet Main returns 0.
            Assert.Equal(0, UpdateProgram.Main(new[] { "--job", file }));
            Assert.Contains("更新先が不正です", ui.Last);
        }
        var data = Ui.Temp();
        // The launcher exits 0 after starting the main program with the given data folder.
        using (var launcher = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(program, "家計簿.exe") + "\" --data-dir " + data) { UseShellExecute = false })) { launcher.WaitForExit(); Assert.Equal(0, launcher.ExitCode); }
        // Scans /proc command lines, with NUL separators turned into spaces, for the main program
        // started on this data folder.
        var started = Directory.GetDirectories("/proc").Select(d => { try { return (d, File.ReadAllText(Path.Combine(d, "cmdline")).Replace('\0', ' ')); } catch { return (d, ""); } }).Where(p => p.Item2.Contains("家計簿本体.exe") && p.Item2.Contains(data)).ToList();
        var main = Assert.Single(started);
        // The launcher passes its own folder as --app-root.
        Assert.Contains("--app-root " + program, main.Item2);
        Process.GetProcessById(int.Parse(Path.GetFileName(main.d))).Kill();
    }
}
