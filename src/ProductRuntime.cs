/*
 * Decides at startup whether the main app may run. It finds the install root, requires a signed
 * and verified package, and blocks normal starts while an update is in progress. For a
 * health-check launch it checks that the job file belongs to this root and version. Initialize
 * must run before ValidateStartup because it can override Root and HealthJob.
 */
using System;
using System.IO;
using System.Threading;
namespace HouseholdLedger
{
    /// <summary>
    /// The updater accepts a report only if every field matches its job.
    /// </summary>
    public sealed class HealthReport {public string Version{get;set;}public string Product{get;set;}public string Edition{get;set;}public string Token{get;set;}public int Pid{get;set;}public bool Shown{get;set;}}
    public static class ProductRuntime
    {
        public static string Root=DefaultRoot();public static string HealthJob;
        private static string DefaultRoot()
        {
            // For an executable in C:\Ledger\program\, the root becomes C:\Ledger.
            string p=AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);return Path.GetFileName(p)=="program"?Path.GetDirectoryName(p):p;
        }
        public static void Initialize(string[] args)
        {
            // Each flag reads the following argument, so a flag given last with no value is
            // ignored.
            for(int i=0;i<args.Length-1;i++){if(args[i]=="--app-root")Root=Path.GetFullPath(args[i+1]).TrimEnd(Path.DirectorySeparatorChar);if(args[i]=="--health-job")HealthJob=Path.GetFullPath(args[i+1]);}
        }
        public static bool Packaged{get{return File.Exists(Path.Combine(Root,"release.json"));}}
        public static void ValidateStartup()
        {
            if(!Packaged){if(ProductBuild.SignedBuild)throw new InvalidDataException("署名付きの配布ZIPをすべて展開し、「家計簿.exe」から開いてください。");return;}
            if(ProductBuild.SignedBuild&&!String.Equals(typeof(MainForm).Assembly.Location,UpdateTransaction.MainPath(Root),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("本体の起動先と検証した設置先が一致しません。");
            // Health-check launches skip this check because the runner holds Gate. An IOException
            // means the lock is busy, and the check is retried up to 20 times, 25 ms apart.
            if(HealthJob==null)for(int i=0;i<20;i++){try
            {
                using(UpdateTransaction.Gate(Root))
                    if(UpdateTransaction.IsRunning(Root))throw new InvalidOperationException("更新中です。完了をお待ちください。");
                break;
            }catch(IOException){if(i==19)throw;Thread.Sleep(25);}}
            ProductRelease release=ReleaseProtocol.VerifyDirectory(Root,"<RSAKeyValue><Modulus>88Tkb1t/8/LUohpE5Y+EmvHVvistX4w59t4i9F+tDbVf6ol37GHsm2u9nEX4+p1Tkk/tnvU0N3NNBebVbRmg7AtJW185Q9vstAsEStz7o/El1iAGd0P9sEN53PqH8ewaKMxahbaJGNwethqSvYyLuLWgN2VrJ3ovsVJDLnFyBXsZ/HkhNcJgqyUh16UFNvbT+VTthT+AsYtlmt18nyMDOIkmQpKOpI6u2EBbKNT+50MQffzsLRUnGNk97LA1yChN17dtFXU/kV9W+yK3BWgCfMKEtLR81jwx7zrAa2hWc0Zn87yngkTojoxvBswJvz2vOg6aDysJry4vYGCnma5jegm6qKHR5blUNh4jLnuR2qn45t1JWfzX0JVd+/ePtMeGF19HXuMZbUDgQozlj6xUMpIc7PSUbHIh5O5i6K/hVFw4TugWf8oQuuecAna9OUUQ3JMlaLvniLPAVo4G3dSRRKzGwQ/egQAbPoDvinp5npL2I2RfDv0y6XjUFBbBj1mp</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
            if(release.Version!="1.3.0")throw new InvalidDataException("構成情報と本体の版が一致しません。");
            if(HealthJob!=null)
            {
                UpdateJob job=UpdateJson.Read<UpdateJob>(File.ReadAllText(HealthJob,System.Text.Encoding.UTF8));UpdateTransaction.Validate(job);
                // The job must name this root and this version, and the path passed in must be
                // that job's own job.json.
                if(!String.Equals(job.Root,Root,StringComparison.OrdinalIgnoreCase)||job.To!="1.3.0"||Path.GetFullPath(HealthJob)!=Path.Combine(job.JobFolder,"job.json"))throw new InvalidDataException("起動確認の指示が一致しません。");
            }
        }
    }
}
