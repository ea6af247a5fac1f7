/*
 * Moves an installed ledger from one verified release to a newer one as a recoverable transaction.
 * Prepare runs while the app is still open: it verifies the installed folder, extracts the package
 * into a new stage folder, refuses downgrades or a changed launcher, and copies the updater into a
 * job folder as runner.exe. Execute then runs under the exclusive lock file: it swaps the program
 * folder for the staged one, rewrites the metadata files, and has the health callback start the
 * new build, then either commits or rolls back. Each phase is written to both job.json and
 * pending.json, so Recover or the next Execute can finish a committed job or restore the old
 * program folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
namespace HouseholdLedger
{
    public static class UpdateTransaction
    {
        /// <summary>
        /// Only the program folder is swapped, so this path names whichever version currently sits
        /// under the root.
        /// </summary>
        public static string MainPath(string root){return Path.Combine(root,"program","家計簿本体.exe");}
        /// <summary>
        /// FileShare.None means any second opener gets an IOException until the returned stream is
        /// disposed; callers hold it with using around their check-and-act sequence.
        /// </summary>
        public static FileStream Gate(string root)
        {
            string s=ReleaseProtocol.StateRoot(root);Directory.CreateDirectory(s);
            return new FileStream(Path.Combine(s,"更新中.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        }
        /// <summary>
        /// Root must be absolute and end in a folder name; for C:\ the trimmed "C:" has an empty
        /// file name and is rejected. Stage, previous and job folders must each sit directly under
        /// the state root, so state\stage-x passes but state\a\stage-x fails the parent check. A
        /// 32-character token matches the Guid "N" format that Prepare creates.
        /// </summary>
        public static void Validate(UpdateJob job)
        {
            if(job==null||String.IsNullOrWhiteSpace(job.Root)||!Path.IsPathRooted(job.Root)||String.IsNullOrEmpty(Path.GetFileName(job.Root.TrimEnd(Path.DirectorySeparatorChar))))throw new InvalidDataException("更新先が不正です。");
            string state=ReleaseProtocol.StateRoot(job.Root)+Path.DirectorySeparatorChar;
            foreach(string p in new[]{job.Stage,job.Previous,job.JobFolder})
                if(String.IsNullOrWhiteSpace(p)||!Path.GetFullPath(p).StartsWith(state,StringComparison.OrdinalIgnoreCase)||Path.GetDirectoryName(Path.GetFullPath(p))!=state.TrimEnd(Path.DirectorySeparatorChar))
                    throw new InvalidDataException("更新の準備・復旧先が不正です。");
            if(job.Stage==job.Previous||job.Stage==job.JobFolder||job.Previous==job.JobFolder||String.IsNullOrWhiteSpace(job.DataFolder)||!Path.IsPathRooted(job.DataFolder)||job.Token==null||job.Token.Length!=32)throw new InvalidDataException("更新指示を確認してください。");
            if(!Directory.Exists(job.Root)||(File.GetAttributes(job.Root)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("通常の設置先から更新してください。");
        }
        static string Pending(string root){return Path.Combine(ReleaseProtocol.StateRoot(root),"pending.json");}
        /// <summary>
        /// Writing pending.json as well as job.json marks an unfinished update, which IsRunning,
        /// Recover and Execute all look for.
        /// </summary>
        static void Save(UpdateJob job,string phase){job.Phase=phase;ReleaseProtocol.Atomic(Path.Combine(job.JobFolder,"job.json"),UpdateJson.Write(job));ReleaseProtocol.Atomic(Pending(job.Root),UpdateJson.Write(job));}

        /// <summary>
        /// Guards against a reused process id: true only if the process still has the expected
        /// executable and, when a start time is given, started within 2 seconds of it. Any
        /// exception, such as an exited process or denied access, gives false.
        /// </summary>
        static bool ExactProcess(int id,string path,string started=null)
        {
            try{using(Process p=Process.GetProcessById(id))
            {
                if(!String.Equals(p.MainModule.FileName,Path.GetFullPath(path),StringComparison.OrdinalIgnoreCase))return false;
                if(started!=null&&(!DateTime.TryParse(started,null,System.Globalization.DateTimeStyles.RoundtripKind,out DateTime st)||Math.Abs((p.StartTime.ToUniversalTime()-st.ToUniversalTime()).TotalSeconds)>2))return false;
                return !p.HasExited;
            }}catch{return false;}
        }
        /// <summary>
        /// Throws rather than returning false when pending.json exists but fails Validate.
        /// </summary>
        public static bool IsRunning(string root)
        {
            string f=Pending(root);if(!File.Exists(f))return false;
            UpdateJob job=UpdateJson.Read<UpdateJob>(File.ReadAllText(f,Encoding.UTF8));Validate(job);
            return ExactProcess(job.RunnerPid,Path.Combine(job.JobFolder,"runner.exe"));
        }
        /// <summary>
        /// The 12 hex characters taken from a Guid form the id, which is the exact pattern
        /// RemoveOwnedFolder later demands. On any failure the stage folder is removed on a
        /// best-effort basis and the original exception is rethrown.
        /// </summary>
        public static UpdateJob Prepare(string root,string dataFolder,string zip,string xml)
        {
            ProductRelease current=ReleaseProtocol.VerifyDirectory(root,xml);
            string state=ReleaseProtocol.StateRoot(root);Directory.CreateDirectory(state);
            string id=Guid.NewGuid().ToString("N").Substring(0,12);
            UpdateJob job=new UpdateJob {Root=Path.GetFullPath(root),Stage=Path.Combine(state,"stage-"+id),Previous=Path.Combine(state,"previous-"+id),JobFolder=Path.Combine(state,"job-"+id),DataFolder=Path.GetFullPath(dataFolder),From=current.Version,Token=Guid.NewGuid().ToString("N"),Phase="Prepared",ParentPid=Process.GetCurrentProcess().Id};
            try
            {
                ProductRelease fresh=ReleaseProtocol.Extract(zip,job.Stage,xml);job.To=fresh.Version;
                Validate(job);
                // System.Version compares numerically, so 1.10.0 is newer than 1.9.0 and an equal
                // version is refused.
                if(Version.Parse(fresh.Version)<=Version.Parse(current.Version))throw new InvalidOperationException("現在と同じ版、または古い版には更新しません。");
                // The launcher stays at the root and is never replaced by Execute, so the new
                // release must ship a byte-identical copy.
                if(ReleaseProtocol.FileHash(Path.Combine(root,"家計簿.exe"))!=ReleaseProtocol.FileHash(Path.Combine(job.Stage,"家計簿.exe")))throw new InvalidDataException("起動入口の形式が異なります。このZIPからは安全に更新できません。");
                // The runner executes from the job folder, outside the program folder that Execute
                // moves.
                Directory.CreateDirectory(job.JobFolder);File.Copy(Path.Combine(root,"program","家計簿アップデート.exe"),Path.Combine(job.JobFolder,"runner.exe"));
                ReleaseProtocol.Atomic(Path.Combine(job.JobFolder,"job.json"),UpdateJson.Write(job));
                ReleaseProtocol.Log(root,"照合",job.From,job.To,"全量と署名が一致",ReleaseProtocol.FileHash(zip));
                return job;
            }
            catch{try{RemoveOwnedFolder(root,job.Stage,"stage-");}catch{}throw;}
        }
        /// <summary>
        /// Returns at once if the recorded parent is gone or is not the main executable. Otherwise
        /// it waits 45 seconds and throws, and nothing has been moved at that point.
        /// </summary>
        public static void WaitForParent(UpdateJob job)
        {
            if(!ExactProcess(job.ParentPid,MainPath(job.Root)))return;
            using(Process p=Process.GetProcessById(job.ParentPid))if(!p.WaitForExit(45000))throw new IOException("アプリの終了を確認できなかったため、現在の版を保持しています。");
        }
        /// <summary>
        /// A leftover pending job is recovered first, so the swap starts from a consistent install.
        /// The data folder may not lie inside program because that folder is moved away. The
        /// launcher and the metadata files are copied to Previous before anything changes.
        /// </summary>
        public static void Execute(UpdateJob job,string xml,Func<UpdateJob,bool> health,Action<int,string> progress)
        {
            Validate(job);WaitForParent(job);
            using(Gate(job.Root))
            {
                if(File.Exists(Pending(job.Root)))RecoverLocked(job.Root,xml);
                ProductRelease current=ReleaseProtocol.VerifyDirectory(job.Root,xml);ProductRelease fresh=ReleaseProtocol.VerifyDirectory(job.Stage,xml);
                if(current.Version!=job.From||fresh.Version!=job.To||Version.Parse(job.To)<=Version.Parse(job.From))throw new InvalidDataException("更新元と準備した版が一致しません。");
                if(ReleaseProtocol.FileHash(Path.Combine(job.Root,"家計簿.exe"))!=ReleaseProtocol.FileHash(Path.Combine(job.Stage,"家計簿.exe")))throw new InvalidDataException("起動入口が一致しません。");
                if(Path.GetFullPath(job.DataFolder).StartsWith(Path.Combine(job.Root,"program")+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("記録の保存先がプログラム内にあるため更新できません。");
                // RunnerPid is set before the first Save, so pending.json names this process and
                // IsRunning treats the update as live.
                FileStream guard=null;job.RunnerPid=Process.GetCurrentProcess().Id;Directory.CreateDirectory(job.Previous);
                foreach(string f in ReleaseProtocol.Metadata)File.Copy(Path.Combine(job.Root,f),Path.Combine(job.Previous,f));
                File.Copy(Path.Combine(job.Root,"家計簿.exe"),Path.Combine(job.Previous,"家計簿.exe"));
                try
                {
                    // The data folder stays locked while the program folders are swapped; the lock
                    // is released before the health check so the new version can open that folder.
                    guard=new FileStream(Path.Combine(job.DataFolder,".使用中"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
                    progress(50,"保存済みのデータと起動入口を保ち、本体一式を切り替えています");
                    // The Switching phase is persisted before the first move, so an interruption
                    // from here on leaves pending.json and recovery rolls back.
                    ReleaseProtocol.Log(job.Root,"切替開始",job.From,job.To,"準備完了","");Save(job,"Switching");
                    Directory.Move(Path.Combine(job.Root,"program"),Path.Combine(job.Previous,"program"));
                    Directory.Move(Path.Combine(job.Stage,"program"),Path.Combine(job.Root,"program"));
                    foreach(string f in ReleaseProtocol.Metadata)ReleaseProtocol.AtomicBytes(Path.Combine(job.Root,f),File.ReadAllBytes(Path.Combine(job.Stage,f)));
                    ReleaseProtocol.VerifyDirectory(job.Root,xml);Save(job,"Launched");
                    progress(80,"新しい版の起動と画面表示を確認しています");
                    guard.Dispose();guard=null;
                    // A health result of false turns into an exception and follows the same
                    // rollback path as any other failure.
                    if(!health(job))throw new InvalidOperationException("新しい版の起動確認が完了しませんでした。");
                    // Complete is saved before pending.json is deleted, so an interruption in
                    // between is committed by RecoverLocked rather than rolled back.
                    Save(job,"Complete");ReleaseProtocol.Log(job.Root,"起動確認",job.From,job.To,"成功","");
                    ReleaseProtocol.Atomic(Path.Combine(job.JobFolder,"result.json"),UpdateJson.Write(new UpdateResult {Success=true,From=job.From,To=job.To,Result="更新を完了しました"}));File.Delete(Pending(job.Root));progress(100,"更新が完了しました");
                }
                catch(Exception e)
                {
                    if(guard!=null){guard.Dispose();guard=null;}
                    // Only a child matching the recorded pid, path and start time is killed before
                    // its program folder is moved.
                    StopChild(job);progress(85,"更新が完了しなかったため、前のプログラムへ戻しています");
                    string r;
                    try{Rollback(job,xml);r="旧プログラムへ復元";}
                    catch(Exception re){ReleaseProtocol.Log(job.Root,"復元",job.From,job.To,"復元が必要",re.GetType().Name);ReleaseProtocol.Atomic(Path.Combine(job.JobFolder,"result.json"),UpdateJson.Write(new UpdateResult {Success=false,From=job.From,To=job.To,Result="復元が必要です。起動入口からもう一度開いてください。",Error=re.GetType().Name}));throw;}
                    ReleaseProtocol.Log(job.Root,"更新失敗",job.From,job.To,r,e.GetType().Name);ReleaseProtocol.Atomic(Path.Combine(job.JobFolder,"result.json"),UpdateJson.Write(new UpdateResult {Success=false,From=job.From,To=job.To,Result=r,Error=e.GetType().Name}));File.Delete(Pending(job.Root));throw;
                }finally{if(guard!=null)guard.Dispose();}
                // Old backups are pruned only after success; stage cleanup failures are ignored.
                PrunePrevious(job.Root);
                try{RemoveOwnedFolder(job.Root,job.Stage,"stage-");}catch{}
            }
        }
        /// <summary>
        /// Polls health.json every 250 ms for at most 160 rounds, about 40 seconds, and returns
        /// false early if the new process exits. A report counts only if version, product, edition,
        /// token, pid and Shown all match. The pid and start time are saved first so StopChild can
        /// identify this process later.
        /// </summary>
        public static bool StartAndCheck(UpdateJob job)
        {
            string args="--app-root "+ReleaseProtocol.Quote(job.Root)+" --data-dir "+ReleaseProtocol.Quote(job.DataFolder)+" --health-job "+ReleaseProtocol.Quote(Path.Combine(job.JobFolder,"job.json"));
            using(Process p=Process.Start(new ProcessStartInfo(MainPath(job.Root),args){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=job.Root}))
            {job.NewPid=p.Id;job.NewStarted=p.StartTime.ToUniversalTime().ToString("o");Save(job,"Launched");
             string h=Path.Combine(job.JobFolder,"health.json");for(int i=0;i<160;i++){Thread.Sleep(250);if(File.Exists(h)){HealthReport r=UpdateJson.Read<HealthReport>(File.ReadAllText(h,Encoding.UTF8));if(r!=null&&r.Version==job.To&&r.Product==ProductBuild.ProductId&&r.Edition==ProductBuild.Edition&&r.Token==job.Token&&r.Pid==job.NewPid&&r.Shown)return true;}if(p.HasExited)return false;}
             return false;
            }
        }
        /// <summary>
        /// A stop that takes longer than 10 seconds throws instead of carrying on.
        /// </summary>
        static void StopChild(UpdateJob job)
        {
            if(!ExactProcess(job.NewPid,MainPath(job.Root),job.NewStarted))return;
            using(Process p=Process.GetProcessById(job.NewPid)){p.Kill();if(!p.WaitForExit(10000))throw new IOException("新版の停止を確認できません。");}
        }
        /// <summary>
        /// If Previous holds no program folder, the interruption came before the first move and
        /// nothing is moved. Otherwise the failed program is parked in a failed-&lt;id&gt; folder
        /// and the old one is moved back. In both cases the root must then verify as the From
        /// version.
        /// </summary>
        static void Rollback(UpdateJob job,string xml)
        {
            if(Directory.Exists(Path.Combine(job.Previous,"program")))
            {
                if(Directory.Exists(Path.Combine(job.Root,"program")))Directory.Move(Path.Combine(job.Root,"program"),Path.Combine(ReleaseProtocol.StateRoot(job.Root),"failed-"+Guid.NewGuid().ToString("N").Substring(0,12)));
                Directory.Move(Path.Combine(job.Previous,"program"),Path.Combine(job.Root,"program"));
                // Only metadata files that were backed up are restored.
                foreach(string f in ReleaseProtocol.Metadata)if(File.Exists(Path.Combine(job.Previous,f)))ReleaseProtocol.AtomicBytes(Path.Combine(job.Root,f),File.ReadAllBytes(Path.Combine(job.Previous,f)));
            }
            ProductRelease restored=ReleaseProtocol.VerifyDirectory(job.Root,xml);if(restored.Version!=job.From)throw new InvalidDataException("復元した版が一致しません。");
        }
        /// <summary>
        /// Deletes only a folder directly under the state root named prefix plus 12 hex characters,
        /// holding only files and one flat program folder with no reparse points. Every path is
        /// checked before the first delete, so a failed check deletes nothing. The final
        /// non-recursive deletes fail if anything new has appeared.
        /// </summary>
        static void RemoveOwnedFolder(string root,string folder,string prefix)
        {
            if(!Directory.Exists(folder))return;string full=Path.GetFullPath(folder);
            if(!String.Equals(Path.GetDirectoryName(full),ReleaseProtocol.StateRoot(root),StringComparison.OrdinalIgnoreCase)||!System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(full),"^"+prefix+"[a-f0-9]{12}$"))throw new InvalidDataException("整理対象が更新用の控えではありません。");
            var dirs=Directory.GetDirectories(full);
            if(dirs.Any(d=>Path.GetFileName(d)!="program"||(File.GetAttributes(d)&FileAttributes.ReparsePoint)!=0)||(File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("控えに通常と異なるフォルダーがあります。");
            string program=Path.Combine(full,"program");if(Directory.Exists(program)&&Directory.GetDirectories(program).Length>0)throw new InvalidDataException("控えに対象外のフォルダーがあります。");
            var items=Directory.GetFiles(full).Concat(Directory.Exists(program)?Directory.GetFiles(program):new string[0]).ToArray();
            foreach(var p in items){var rel=p.Substring(full.Length+1).Replace('\\','/');ReleaseProtocol.SafePath(full,rel);if((File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("リンクファイルは整理しません。");}
            foreach(var p in items)File.Delete(p);if(Directory.Exists(program))Directory.Delete(program);Directory.Delete(full);
        }
        /// <summary>
        /// Keeps the two newest previous-* folders by creation time that still contain program.
        /// With four such folders, the two oldest are removed. A failed removal is logged and that
        /// folder kept, and errors from listing the state root are swallowed.
        /// </summary>
        static void PrunePrevious(string root)
        {
            try
            {
                DirectoryInfo[] folders=new DirectoryInfo(ReleaseProtocol.StateRoot(root)).GetDirectories("previous-*")
                    .Where(d=>Directory.Exists(Path.Combine(d.FullName,"program"))).OrderByDescending(d=>d.CreationTimeUtc).Skip(2).ToArray();
                foreach(DirectoryInfo d in folders)try{RemoveOwnedFolder(root,d.FullName,"previous-");ReleaseProtocol.Log(root,"復旧用控えの整理","","","直近2世代を保持","");}
                catch(Exception ex){ReleaseProtocol.Log(root,"復旧用控えの整理","","","控えを保持",ex.GetType().Name);}
            }catch{}
        }
        /// <summary>
        /// Stage is discarded only when no pending job exists, meaning the swap never started or
        /// has already been settled.
        /// </summary>
        public static void Abandon(UpdateJob job){Validate(job);if(File.Exists(Pending(job.Root)))return;RemoveOwnedFolder(job.Root,job.Stage,"stage-");}
        /// <summary>
        /// Starts the restored version without --health-job after confirming it is the From
        /// version, and leaves a marker file holding From and To.
        /// </summary>
        public static Process StartRestored(UpdateJob job,string xml)
        {
            ProductRelease restored=ReleaseProtocol.VerifyDirectory(job.Root,xml);if(restored.Version!=job.From)throw new InvalidDataException("復旧した版が一致しません。");
            ReleaseProtocol.Atomic(Path.Combine(ReleaseProtocol.StateRoot(job.Root),"復元後の起動.json"),UpdateJson.Write(new{From=job.From,To=job.To}));
            ReleaseProtocol.Log(job.Root,"復元後の起動",job.To,job.From,"開始","");
            return Process.Start(new ProcessStartInfo(MainPath(job.Root),"--app-root "+ReleaseProtocol.Quote(job.Root)+" --data-dir "+ReleaseProtocol.Quote(job.DataFolder)){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=job.Root});
        }
        /// <summary>
        /// The caller must already hold Gate. Any phase other than Complete counts as interrupted
        /// and is rolled back.
        /// </summary>
        static void RecoverLocked(string root,string xml)
        {
            UpdateJob job=UpdateJson.Read<UpdateJob>(File.ReadAllText(Pending(root),Encoding.UTF8));Validate(job);
            if(!String.Equals(Path.GetFullPath(root),Path.GetFullPath(job.Root),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("更新の復旧先が異なります。");
            if(job.Phase=="Complete"){ReleaseProtocol.VerifyDirectory(root,xml);ReleaseProtocol.Atomic(Path.Combine(job.JobFolder,"result.json"),UpdateJson.Write(new UpdateResult {Success=true,From=job.From,To=job.To,Result="起動確認後の更新を確定しました"}));ReleaseProtocol.Log(root,"中断後の更新確定",job.From,job.To,"成功","");File.Delete(Pending(root));return;}
            StopChild(job);Rollback(job,xml);
            ReleaseProtocol.Atomic(Path.Combine(ReleaseProtocol.StateRoot(root),"復元後の起動.json"),UpdateJson.Write(new{From=job.From,To=job.To}));
            ReleaseProtocol.Log(root,"中断からの復元",job.From,job.To,"旧プログラムを保持","");ReleaseProtocol.Atomic(Path.Combine(job.JobFolder,"result.json"),UpdateJson.Write(new UpdateResult {Success=false,From=job.From,To=job.To,Result="中断した更新を復旧しました"}));File.Delete(Pending(root));
        }
        /// <summary>
        /// Refuses to act while the recorded runner is still alive, because that runner recovers
        /// its own job.
        /// </summary>
        public static void Recover(string root,string xml)
        {
            if(!File.Exists(Pending(root)))return;
            using(Gate(root)){if(IsRunning(root))throw new IOException("更新処理が進行中です。終了をお待ちください。");RecoverLocked(root,xml);}
        }
    }
}
