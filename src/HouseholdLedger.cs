/*
 * Verifies signed licence codes bound to a hashed machine identity, and writes, checks and
 * restores backups of the ledger and settings. Licensing.Verify accepts either a compact
 * "payload.signature" code or a JSON envelope, which it hands to MotherLicense.Verify; both paths
 * return the same LicensePayload. Current and Install then call MotherLicense.CheckRecency so that
 * a contract cannot fall back to an older generation, and Install records each accepted envelope
 * through Remember. BackupService serialises data with sanitised preferences and a SHA-256
 * checksum, and reads such files back. Restore snapshots the current state into a journal before
 * overwriting anything, and RecoverRestore rewrites files from that journal whenever the journal
 * still exists.
 */
using System;
using System.Management;
using Microsoft.Win32;
using System.IO;
using System.Text;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace HouseholdLedger
{
    /// <summary>
    /// Common result of both verification paths. The envelope path fills Issuer with a fixed marker
    /// plus ContractId, Generation, UsagePolicy and ValidUntil; the compact path holds whatever its
    /// signed JSON carries.
    /// </summary>
    public sealed class LicensePayload
    {
        public int Version { get; set; }
        public string Product { get; set; }
        public string LicenseNumber { get; set; }
        public string MachineId { get; set; }
        public string IssuedAt { get; set; }
        public string Issuer { get; set; }
        public string ContractId { get; set; }
        public int Generation { get; set; }
        public string UsagePolicy { get; set; }
        public string ValidUntil { get; set; }
    }

    /// <summary>
    /// JSON body built by Request. It carries this PC's machine id so that an issued code can be
    /// bound to this PC.
    /// </summary>
    public sealed class ActivationRequest
    {
        public string Product { get; set; }
        public string LicenseNumber { get; set; }
        public string MachineId { get; set; }
    }

    public static class Licensing
    {
        public const string Product = "GalbeRel.HajimenoIssatsu.1";
        /// <summary>
        /// AuthorityXml is the RSA key passed to ReleaseProtocol.Verify for envelopes and stored
        /// history entries; AuthoritySpkiBase64 is used only by hashing its decoded bytes and
        /// comparing the result with an envelope's KeyFingerprint.
        /// </summary>
        internal const string AuthorityXml = "<RSAKeyValue><Modulus>3fuXDUx0dTmvlbpI6YshSlGwHkTZUVHA7nbcJi+vwkMgc0vM6BURZl24G8YlqBp6fPg6FAEKoahK63mhRrukuGqFARt/glB2DeL9EIRuWWJ5GxbODlyC2rgPLKZ5sFFunmZ/Y5zVwkqlc6rpxnCpj06BsAWKB2BUQ7As68d4RIvyaBn1a4GhmIsHDcADkcwvlh1cm84u/4TAlBXIm4PCZnlxr6AJN3fD56s+zhUBIIrOPK81mqMaaFp2tAZM2AE2orYI1c9Cm7pQ6X50jiQK5R7vY02zYLzq0vWAEd82Yo7POmxDy/3vScDhV9nEi0PgP2bJLWZw7jli6hrl5A+X4vOdZxI1qNz3vlf+b++CRI4otqsUSjODpAyafmm8uXsGbZWW8tshxKk3wua/RMrVwx9Pb1hG9XXE23KRqzTEwoeO3xua7yCE+08iSyw9HO3EEUXCf+fnjI2loY8mkCkzyz9UsXomymdaCvA4Ie0Y/qevkISd4/U5kJZdtiD7JrRd</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        internal const string AuthoritySpkiBase64 = "MIIBojANBgkqhkiG9w0BAQEFAAOCXS0EFJYYdpCLVOPN3jaICEx7sTaigulR0IkbXrPoJuBEITWX5xlcLb+qnbVhe3jP5ZUPQk94K3InbFa4kVi1YPMCxtpS58zaQidroMfAFBt/iiV9SvM1GYKeNMN4FffDFsyX5xgQQXQ0xIGfshG/X5gJmfioc3kgolEsr05VnVGXB7GYP2Ue02d6QOcryYf8m8MieKcBGlHLgxtffg6fn49f/3BQqKCHz8LYTesgw2HAD3wP36d+csXEEXoNRE59ujIsvZm3kGQC1WQ2gmJP5u3Ib7uU7P18crUJ4O4nF12hIPch9gLLBw15Hh5EUrgFa/2sJzDlE8fPd6RoH8mJODTe1lmr6xmu8A+V2zXpYkR1gXp5kkr+b++XAP0mlbpUNbNOlCswizg4tGeBbFFS2xqrqTf4hsg/ETlNzn9Nf8kK1TOA69AJycSJkcmA3ydd1iBP+96nKmm6DY7KPWFTd+ybwO5zmG5poKshui8WhUpeusfuFjY6Tt9A/taqlWGu1/O0fNGubeR5BkJtAfURCVM=";
        /// <summary>
        /// ReadMachine runs once per process, on the first read of MachineId. Lazy's default mode
        /// caches an exception, so if identification fails, every later read rethrows the same
        /// error.
        /// </summary>
        private static readonly Lazy<string> machine = new Lazy<string>(ReadMachine);
        /// <summary>
        /// Because this returns false, Create never puts the licence into a backup, Read clears
        /// License, and Restore treats the PC as licensed without checking it.
        /// </summary>
        public static bool Required { get { return false; } }

        public static string MachineId { get { return machine.Value; } }

        /// <summary>
        /// RecoverRestore builds the same file name from the folder alone, so the two must stay in
        /// step.
        /// </summary>
        public static string PathFor(LedgerStore store) { return Path.Combine(store.Folder, "ライセンス.cclicense"); }
        
        /// <summary>
        /// Uppercase hex of SHA-256 with the hyphens removed, always 64 characters. That length is
        /// why ValidMachine expects exactly 64 hex digits; the same hash serves backup checksums
        /// and key fingerprints.
        /// </summary>
        public static string Hash(byte[] bytes)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }

        /// <summary>
        /// Two shapes are accepted: "CCL" plus six hyphenated groups of four uppercase hex digits,
        /// or a 1–12 character uppercase alphanumeric prefix plus four such groups, e.g.
        /// AB12-0000-1111-2222-FFFF. Lowercase fails, which is why Request uppercases its input
        /// first.
        /// </summary>
        public static bool ValidNumber(string number)
        {
            return number != null && (Regex.IsMatch(number, @"^CCL(?:-[A-F0-9]{4}){6}$") ||
                Regex.IsMatch(number, @"^[A-Z0-9]{1,12}(?:-[A-F0-9]{4}){4}$"));
        }
        public static bool ValidMachine(string value) { return value != null && Regex.IsMatch(value, @"^PC1-[A-F0-9]{64}$"); }
        /// <summary>
        /// Prefers the SMBIOS UUID from WMI and skips values that don't parse, the all-zero GUID
        /// and the all-F GUID. Otherwise it falls back to the registry MachineGuid, read through
        /// the 64-bit view so that 32-bit and 64-bit processes see the same key. The source prefix
        /// is hashed together with Product, so the id differs per product and changes if the source
        /// switches from WMI to the registry.
        /// </summary>
        private static string ReadMachine()
        {
            var platform = (string)null;
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                using (var rows = searcher.Get())
                    foreach (ManagementObject row in rows)
                        using (row)
                        {
                            var text = Convert.ToString(row["UUID"]).Trim().ToUpperInvariant();
                            var uuid = new Guid();
                            if (Guid.TryParse(text, out uuid) && uuid != Guid.Empty &&
                                text != "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")
                            {
                                platform = uuid.ToString("D"); break;
                            }
                        }
            }
            catch { }
            var identity = platform == null ? null : "SMBIOS:" + platform;
            if (identity == null)
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    var value = key == null ? null : Convert.ToString(key.GetValue("MachineGuid"));
                    if (!string.IsNullOrWhiteSpace(value)) identity = "WINDOWS:" + value.ToUpperInvariant();
                }
            if (identity == null)
                throw new InvalidOperationException("このPCの識別番号を取得できません。販売元へお問い合わせください。");
            // The result is "PC1-" followed by 64 hex digits, exactly the shape ValidMachine
            // accepts.
            return "PC1-" + Hash(Encoding.UTF8.GetBytes(Product + "|" + identity));
        }

        /// <summary>
        /// A null expectedMachine skips all PC-bound checks; backups and history entries are
        /// verified that way. Base64, signature, JSON and field failures, including
        /// InvalidDataException from the envelope path, are wrapped into one InvalidDataException
        /// that keeps the cause. InvalidOperationException, such as wrong PC or expiry, passes
        /// through unchanged so its specific message reaches the user.
        /// </summary>
        public static LicensePayload Verify(string code, string expectedMachine)
        {
            if (string.IsNullOrWhiteSpace(code) || code.Length > 20000)
                throw new InvalidDataException("認証コードを確認してください。");
            try
            {
                // The first non-space character decides the path: '{' means a JSON envelope, and
                // anything else is treated as a compact code.
                if (code.TrimStart().StartsWith("{", StringComparison.Ordinal))
                    return MotherLicense.Verify(code, expectedMachine, Licensing.AuthorityXml, Licensing.AuthoritySpkiBase64);
                // Whitespace is stripped first so codes pasted with line breaks still parse.
                // Exactly one dot must separate the base64 payload from the base64 signature.
                var parts = Regex.Replace(code, "\\s", "").Split('.');
                if (parts.Length != 2) throw new InvalidDataException();
                var data = Convert.FromBase64String(parts[0]);
                var sign = Convert.FromBase64String(parts[1]);
                using (var key = new RSACryptoServiceProvider()) { key.PersistKeyInCsp = false; key.FromXmlString("<RSAKeyValue><Modulus>3fuXDUx0dTmvlbpI6YshSlGwHkTZUVHA7nbcJi+vwkMgc0vM6BURZl24G8YlqBp6fPg6FAEKoahK63mhRrukuGqFARt/glB2DeL9EIRuWWJ5GxbODlyC2rgPLKZ5sFFunmZ/Y5zVwkqlc6rpxnCpj06BsAWKB2BUQ7As68d4RIvyaBn1a4GhmIsHDcADkcwvlh1cm84u/4TAlBXIm4PCZnlxr6AJN3fD56s+zhUBIIrOPK81mqMaaFp2tAZM2AE2orYI1c9Cm7pQ6X50jiQK5R7vY02zYLzq0vWAEd82Yo7POmxDy/3vScDhV9nEi0PgP2bJLWZw7jli6hrl5A+X4vOdZxI1qNz3vlf+b++CRI4otqsUSjODpAyafmm8uXsGbZWW8tshxKk3wua/RMrVwx9Pb1hG9XXE23KRqzTEwoeO3xua7yCE+08iSyw9HO3EEUXCf+fnjI2loY8mkCkzyz9UsXomymdaCvA4Ie0Y/qevkISd4/U5kJZdtiD7JrRd</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                    // The signature is checked over the raw payload bytes before any JSON parsing,
                    // using SHA-256 with PKCS#1 v1.5 padding as
                    // RSACryptoServiceProvider.VerifyData does.
                    if (!key.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), sign)) throw new InvalidDataException();
                } var payload = Json.Read<LicensePayload>(new UTF8Encoding(false, true).GetString(data));
                DateTime issuedDate;
                if (payload == null || payload.Version != 1 || payload.Product != Product ||
                    !ValidNumber(payload.LicenseNumber) || !ValidMachine(payload.MachineId) ||
                    !DateTime.TryParse(payload.IssuedAt, out issuedDate)) throw new InvalidDataException();
                // Compact codes are bound only to the machine id; there is no state or expiry
                // check on this path.
                if (expectedMachine != null && payload.MachineId != expectedMachine)
                    throw new InvalidOperationException("別のPC用の認証コードです。PCを変更した場合は販売元へ再発行をご依頼ください。");
                return payload;
            }
            catch (InvalidOperationException) { throw; }
            catch (Exception e)
            { throw new InvalidDataException("この製品の有効な認証コードを読み取れません。販売元から受け取ったファイルまたはコードを確認してください。", e); }
        }

        /// <summary>
        /// Any exception from Current, including a missing licence file, counts as not activated.
        /// </summary>
        public static bool IsActivated(LedgerStore store)
        {
            try { Current(store); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Reads the stored code, which must exist, and checks it against both this PC and the
        /// recorded issuance history.
        /// </summary>
        public static LicensePayload Current(LedgerStore store)
        {
            var source = Licensing.Verify(File.ReadAllText(PathFor(store), Encoding.UTF8), Licensing.MachineId);
            MotherLicense.CheckRecency(store, source);
            return source;
        }

        /// <summary>
        /// Verification and the recency check both run before the write, so a rejected code never
        /// replaces the stored one. The licence file is written before the history, and Remember
        /// stores the code untrimmed.
        /// </summary>
        public static void Install(LedgerStore store, string code)
        {
            var permission = Verify(code, Licensing.MachineId);
            MotherLicense.CheckRecency(store, permission);
            LedgerStore.AtomicWrite(PathFor(store), code.Trim());
            MotherLicense.Remember(store, code, permission);
        }

        /// <summary>
        /// A null number becomes empty and fails ValidNumber. Input is trimmed and uppercased, so a
        /// lowercase entry with surrounding spaces is still accepted.
        /// </summary>
        public static string Request(string number)
        {
            number = (number ?? "").Trim().ToUpperInvariant();
            if (!ValidNumber(number)) throw new InvalidOperationException("MotherSystemから発行したシリアル番号、または旧版のCCL番号を入力してください。");
            return Json.Write(new ActivationRequest { Product = Licensing.Product, LicenseNumber = number, MachineId = Licensing.MachineId });
        }
    }

    /// <summary>
    /// Only KeyFingerprint is read directly. The whole raw text is passed to
    /// ReleaseProtocol.Verify, whose result supplies the permission fields.
    /// </summary>
    public sealed class MotherEnvelope
    {
        public string Payload { get; set; }
        public string Signature { get; set; }
        public string KeyFingerprint { get; set; }
    }
    public sealed class MotherPermission
    {
        public int Format { get; set; }
        public string Issuer { get; set; }
        public string ContractId { get; set; }
        public string ProductId { get; set; }
        public string Serial { get; set; }
        public int Generation { get; set; }
        public string State { get; set; }
        public string ValidUntil { get; set; }
        public string IssuedAt { get; set; }
        public string UsagePolicy { get; set; }
        public string InstallationId { get; set; }
        public bool Free { get; set; }
    }
    public static class MotherLicense
    {
        /// <summary>
        /// Runs in three stages: the fingerprint check, then content checks that always run, then
        /// PC-bound checks that run only when expectedMachine is given (installation id, State,
        /// expiry, issue time). CheckRecency passes null, so an expired or other-PC history entry
        /// still yields its Generation. Hash returns uppercase, which is why the fingerprint
        /// comparison ignores case.
        /// </summary>
        public static LicensePayload Verify(string raw, string expectedMachine, string xml, string spki)
        {
            var envelope = UpdateJson.Read<MotherEnvelope>(raw);
            if (envelope == null || string.IsNullOrEmpty(spki) || !string.Equals(envelope.KeyFingerprint,
                    Licensing.Hash(Convert.FromBase64String(spki)), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("MotherSystemの発行元が一致しません。");
            var permission = ReleaseProtocol.Verify<MotherPermission>(raw, xml);
            DateTimeOffset issuedAt;
            if (permission == null || permission.Format != 1 || permission.Issuer != "GalbeRel.ProviderManager" ||
                permission.ProductId != "household-ledger" || string.IsNullOrWhiteSpace(permission.ContractId) ||
                permission.ContractId.Length > 128 || !Licensing.ValidNumber(permission.Serial) || permission.Generation < 1 ||
                !DateTimeOffset.TryParse(permission.IssuedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out issuedAt) ||
                !Licensing.ValidMachine(permission.InstallationId))
                throw new InvalidDataException("MotherSystemの利用許可の対象・内容を確認してください。");
            // Only two policies are accepted. free_perpetual additionally needs Free set to true
            // and no ValidUntil.
            if (permission.UsagePolicy != "standard" && permission.UsagePolicy != "free_perpetual")
                throw new InvalidDataException("この版に対応するシリアル付きの利用許可ではありません。");
            if (permission.UsagePolicy == "free_perpetual" && (!permission.Free || !string.IsNullOrEmpty(permission.ValidUntil)))
                throw new InvalidDataException("無料・永久利用の発行条件を確認してください。");
            DateTime parsed;
            // When ValidUntil is present it must match yyyy-MM-dd exactly, with a four-digit year
            // and two-digit month and day; this format check runs even without a machine.
            if (!string.IsNullOrEmpty(permission.ValidUntil) && !DateTime.TryParseExact(permission.ValidUntil, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) throw new InvalidDataException("利用期限の形式を確認してください。");
            if (expectedMachine != null)
            {
                if (permission.InstallationId != expectedMachine)
                    throw new InvalidOperationException("別のPC用の利用許可です。MotherSystem側でPC変更の再発行が必要です。");
                if (permission.State != "有効") throw new InvalidOperationException("この利用許可は有効ではありません。発行元へご確認ください。");
                // The comparison is against the local date, so the ValidUntil day itself still
                // passes and the licence fails from the next day on.
                if (!string.IsNullOrEmpty(permission.ValidUntil) && DateTime.ParseExact(permission.ValidUntil, "yyyy-MM-dd", CultureInfo.InvariantCulture) < DateTime.Today)
                    throw new InvalidOperationException("この利用許可の期限を過ぎています。MotherSystemから再発行したファイルを取り込んでください。");
                // Allows five minutes of clock skew; an IssuedAt later than UtcNow plus five
                // minutes is rejected.
                if (issuedAt > DateTimeOffset.UtcNow.AddMinutes(5.0)) throw new InvalidOperationException("発行日時とPCの日時を確認してください。");
            }
            // Issuer is set to a fixed marker, which CheckRecency and Remember use to tell
            // envelope licences from compact ones.
            return new LicensePayload { Version = 1, Product = Licensing.Product, LicenseNumber = permission.Serial,
                MachineId = permission.InstallationId, IssuedAt = permission.IssuedAt, Issuer = "MotherSystem",
                ContractId = permission.ContractId, Generation = permission.Generation,
                UsagePolicy = permission.UsagePolicy, ValidUntil = permission.ValidUntil };
        }
        /// <summary>
        /// The history file maps each ContractId to the raw envelope last installed for it.
        /// RecoverRestore rebuilds the same file name.
        /// </summary>
        public static string StatePath(LedgerStore store) { return Path.Combine(store.Folder, "MotherSystem発行履歴.json"); }
        /// <summary>
        /// Compact licences, and cases with no history file, pass unchecked. The stored envelope is
        /// re-verified without PC binding, and a verification failure propagates. Only a lower
        /// Generation is refused: with 3 stored, an incoming 2 throws while 3 or 4 passes, so
        /// reinstalling the same grant works.
        /// </summary>
        public static void CheckRecency(LedgerStore store, LicensePayload permission)
        {
            if (permission.Issuer != "MotherSystem" || !File.Exists(StatePath(store))) return;
            var known = UpdateJson.Read<Dictionary<string, string>>(File.ReadAllText(StatePath(store), Encoding.UTF8));
            var recorded = (string)null;
            if (known != null && known.TryGetValue(permission.ContractId, out recorded))
            {
                var old = Verify(recorded, null, Licensing.AuthorityXml, Licensing.AuthoritySpkiBase64);
                if (old.ContractId != permission.ContractId || permission.Generation < old.Generation)
                    throw new InvalidOperationException("以前の発行番号の利用許可です。MotherSystemで発行した最新のファイルを選んでください。");
            }
        }
        /// <summary>
        /// Read-modify-write of the whole map: the entry for this contract is replaced by the
        /// newest raw text, and the file is rewritten atomically.
        /// </summary>
        public static void Remember(LedgerStore store, string raw, LicensePayload permission)
        {
            if (permission.Issuer != "MotherSystem") return;
            var known = File.Exists(StatePath(store)) ? UpdateJson.Read<Dictionary<string, string>>(File.ReadAllText(StatePath(store), Encoding.UTF8)) : new Dictionary<string, string>();
            known[permission.ContractId] = raw; LedgerStore.AtomicWrite(StatePath(store), UpdateJson.Write(known));
        }
    }

    public sealed class BackupPayload
    {
        public LedgerData Data { get; set; }
        public Preferences Preferences { get; set; }
        public string License { get; set; }
    }

    /// <summary>
    /// Checksum is Hash of the JSON of Payload alone. Read recomputes it by re-serialising the
    /// Payload object it parsed generically from the same file.
    /// </summary>
    public sealed class BackupFile
    {
        public string Format { get; set; }
        public int Version { get; set; }
        public string CreatedAt { get; set; }
        public string Reason { get; set; }
        public BackupPayload Payload { get; set; }
        public string Checksum { get; set; }
    }

    /// <summary>
    /// A snapshot of everything Restore may overwrite. A null License or MotherState means that
    /// file did not exist, and RecoverRestore then deletes it.
    /// </summary>
    public sealed class RestoreJournal
    {
        public LedgerData Data { get; set; }
        public Preferences Settings { get; set; }
        public string License { get; set; }
        public string MotherState { get; set; }
    }

    public static class BackupService
    {
        public const string Format = "GalbeRel.HajimenoIssatsu.Backup";
        /// <summary>
        /// While this file exists a restore is unfinished; RecoverRestore does nothing when it is
        /// absent.
        /// </summary>
        private const string Journal = "復元処理中.json";

        public static string DefaultDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GalbeRel AISystem", "家計簿バックアップ"); } }
        public static string DirectoryFor(LedgerStore store)
        { return string.IsNullOrWhiteSpace(store.Settings.BackupDirectory) ? DefaultDirectory : store.Settings.BackupDirectory; }

        /// <summary>
        /// The JSON round trip makes a copy, so the caller's settings are left untouched. The API
        /// key, backup folder and last-backup fields are then cleared, so they neither go into a
        /// backup nor come in from one.
        /// </summary>
        public static Preferences SafePreferences(Preferences settings)
        {
            var safe = Json.Read<Preferences>(Json.Write(settings));
            safe.EncryptedApiKey = null; safe.BackupDirectory = null; safe.LastBackupAt = null; safe.LastBackupPath = null; return safe;
        }
        /// <summary>
        /// Validates the live data first so that invalid data is never packaged. A stored licence
        /// is kept only if it still verifies for this PC and passes the recency check; otherwise it
        /// is silently dropped.
        /// </summary>
        public static string Create(LedgerStore store, string reason)
        {
            LedgerStore.Validate(store.Data);
            var license = Licensing.Required && File.Exists(Licensing.PathFor(store)) ? File.ReadAllText(Licensing.PathFor(store), Encoding.UTF8) : null;
            if (license != null)
            {
                try { var restored = Licensing.Verify(license, Licensing.MachineId); MotherLicense.CheckRecency(store, restored); }
                catch { license = null; }
            }
            var payload = new BackupPayload { Data = store.Data, Preferences = SafePreferences(store.Settings), License = license };
            return Json.Write(new BackupFile { Format = Format, Version = 1, CreatedAt = DateTime.UtcNow.ToString("o"), Reason = reason,
                Payload = payload, Checksum = Licensing.Hash(Encoding.UTF8.GetBytes(Json.Write(payload))) });
        }
        /// <summary>
        /// A JSON object with no Format key is treated as a plain ledger data file and loaded
        /// through LoadData. Anything else must match format, version and checksum, and then passes
        /// data and preference validation.
        /// </summary>
        public static BackupPayload Read(string path)
        {
            var raw = File.ReadAllText(path, Encoding.UTF8);
            var root = Json.Serializer().DeserializeObject(raw) as Dictionary<string, object>;
            if (root == null) throw new InvalidDataException("バックアップの形式を確認してください。");
            if (!root.ContainsKey("Format")) return new BackupPayload { Data = LedgerStore.LoadData(path) };
            var file = Json.Read<BackupFile>(raw);
            if (file == null || file.Format != Format || file.Version != 1 || file.Payload == null || !root.ContainsKey("Payload") ||
                file.Checksum != Licensing.Hash(Encoding.UTF8.GetBytes(Json.Write(root["Payload"]))))
                throw new InvalidDataException("バックアップが破損しているか、対応していない形式です。別の日のファイルを選んでください。");
            LedgerStore.Validate(file.Payload.Data);
            // Preferences from a backup are sanitised before being range-checked.
            if (file.Payload.Preferences != null) { file.Payload.Preferences = SafePreferences(file.Payload.Preferences); ValidatePreferences(file.Payload.Preferences); }
            if (Licensing.Required)
            {
                if (!string.IsNullOrWhiteSpace(file.Payload.License)) Licensing.Verify(file.Payload.License, null);
            }
            else file.Payload.License = null;
            return file.Payload;
        }
        public static void ValidatePreferences(Preferences p)
        {
            // TextPercent must be one of the listed values (120, for example, is rejected) and
            // FiscalStartMonth must be between 1 and 12.
            if (new[] { 100, 110, 115, 130, 150 }.Contains(p.TextPercent) && p.FiscalStartMonth >= 1 && p.FiscalStartMonth <= 12) return;
            throw new InvalidDataException("バックアップの表示設定に不正な値があります。");
        }
        /// <summary>
        /// Requires a rooted path and normalises it without a trailing separator. It then blocks
        /// the store folder and, when that folder is named "data", its parent. The prefix test
        /// appends a separator, so C:\App blocks C:\App\x but not C:\AppBackup. A drive root trims
        /// to two characters, e.g. "C:", and fails the length check.
        /// </summary>
        public static string ValidateDirectory(LedgerStore store, string directory)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathRooted(directory))
                throw new InvalidOperationException("バックアップ先のフォルダーを選んでください。");
            var full = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var appRoot = string.Equals(Path.GetFileName(store.Folder), "data", StringComparison.OrdinalIgnoreCase)
                          ? Path.GetDirectoryName(store.Folder) : store.Folder;
            foreach (var protectedRoot in new[] { appRoot, store.Folder })
            {
                var blocked = Path.GetFullPath(protectedRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (full.Equals(blocked, StringComparison.OrdinalIgnoreCase) ||
                    full.StartsWith(blocked + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("アプリと一緒に消えないよう、アプリのフォルダーの外を選んでください。");
            }
            if (full.Length < 3) throw new InvalidOperationException("ドライブ内にバックアップ用のフォルダーを作って選んでください。");
            return full;
        }
        /// <summary>
        /// Creates the folder, then writes and flushes one byte to a uniquely named probe file to
        /// prove the folder is writable. CreateNew fails rather than overwrite an existing file,
        /// and the finally block removes the probe even when the write fails.
        /// </summary>
        public static void CheckDirectory(LedgerStore store, string directory)
        {
            var full = ValidateDirectory(store, directory);
            Directory.CreateDirectory(full);
            var probe = Path.Combine(full, ".書込確認-" + Guid.NewGuid().ToString("N"));
            try { using (var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.WriteByte(0); stream.Flush(true); } }
            finally { if (File.Exists(probe)) File.Delete(probe); }
        }
        /// <summary>
        /// Writes a timestamped file with a random six-hex suffix, so two runs in the same
        /// millisecond don't collide, and also overwrites the fixed "latest" copy. Only then are
        /// the time and path of that copy saved to settings.
        /// </summary>
        public static string Automatic(LedgerStore store)
        {
            var directory = ValidateDirectory(store, DirectoryFor(store));
            Directory.CreateDirectory(directory);
            var content = Create(store, "終了時・今すぐ保存");
            var file = Path.Combine(directory, "家計簿_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".json");
            LedgerStore.AtomicWrite(file, content);
            var latest = Path.Combine(directory, "最終バックアップ.json"); LedgerStore.AtomicWrite(latest, content);
            store.Settings.LastBackupAt = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"); store.Settings.LastBackupPath = latest; store.SaveSettings(false);
            return latest;
        }
        /// <summary>
        /// The target is resolved to a full path and compared, ignoring case, with the live data,
        /// settings, licence and journal files, so a backup can never overwrite them.
        /// </summary>
        public static void WriteFile(LedgerStore store, string path, string reason)
        {
            var target = Path.GetFullPath(path);
            var activeFiles = new[] { store.DataPath, store.SettingsPath, Licensing.PathFor(store), Path.Combine(store.Folder, Journal) };
            if (activeFiles.Any(p => string.Equals(target, p, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("現在使用中のデータファイルには上書きできません。別のファイル名を選んでください。");
            LedgerStore.AtomicWrite(target, Create(store, reason));
        }
        /// <summary>
        /// Order matters: validate, settle the licence, build the new settings, snapshot the
        /// current state, write a pre-restore backup, write the journal, and only then overwrite. A
        /// failure before the journal is written changes no live file.
        /// </summary>
        public static void Restore(LedgerStore store, BackupPayload payload)
        {
            LedgerStore.Validate(payload.Data);
            // When Required is false, this is always true.
            var licensed = !Licensing.Required || Licensing.IsActivated(store);
            var license = (string)null;
            if (Licensing.Required && !string.IsNullOrWhiteSpace(payload.License))
                try { var restored = Licensing.Verify(payload.License, Licensing.MachineId); MotherLicense.CheckRecency(store, restored); license = payload.License; } catch { if (!licensed) throw; }
            if (!licensed && license == null) throw new InvalidOperationException("このPCのライセンス認証が必要です。先に認証するか、このPC用ライセンスを含むバックアップを選んでください。");
            // Without backup preferences, a copy of the current settings is kept. With them, the
            // local-only fields are carried over from the current settings.
            var settings = Json.Read<Preferences>(Json.Write(store.Settings));
            if (payload.Preferences != null)
            { settings = SafePreferences(payload.Preferences); ValidatePreferences(settings); settings.EncryptedApiKey = store.Settings.EncryptedApiKey; settings.BackupDirectory = store.Settings.BackupDirectory; settings.LastBackupAt = store.Settings.LastBackupAt; settings.LastBackupPath = store.Settings.LastBackupPath; }
            // The licence and history are captured as raw text, so RecoverRestore writes back the
            // exact same content.
            var current = new RestoreJournal { MotherState = File.Exists(MotherLicense.StatePath(store)) ? File.ReadAllText(MotherLicense.StatePath(store), Encoding.UTF8) : null, Data = store.Data, Settings = store.Settings, License = File.Exists(Licensing.PathFor(store)) ? File.ReadAllText(Licensing.PathFor(store), Encoding.UTF8) : null };
            // The pre-restore backup goes into the store folder and is not removed afterwards.
            WriteFile(store, Path.Combine(store.Folder, "復元前_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".json"), "復元前");
            var journalPath = Path.Combine(store.Folder, Journal);
            LedgerStore.AtomicWrite(journalPath, Json.Write(current));
            try
            {
                store.Data = payload.Data; store.Settings = settings; store.Save(); store.SaveSettings(false);
                if (license != null) Licensing.Install(store, license); // replaces the local value before journal removal
                // Deleting the journal is the commit point; any failure before this leaves the
                // journal in place for RecoverRestore.
                File.Delete(journalPath);
            }
            catch { store.Data = current.Data; store.Settings = current.Settings; RecoverRestore(store.Folder); throw; }
        }
        /// <summary>
        /// Needs only the folder and writes the fixed file names directly. An unreadable journal
        /// throws and is left in place. The journal is deleted last, so an interruption part-way
        /// through leaves it for another attempt.
        /// </summary>
        public static void RecoverRestore(string folder)
        {
            var journalPath = Path.Combine(folder, Journal); if (!File.Exists(journalPath)) return;
            var saved = Json.Read<RestoreJournal>(File.ReadAllText(journalPath, Encoding.UTF8));
            if (saved == null || saved.Settings == null)
                throw new InvalidDataException("復元処理の保護ファイルを読めません。dataフォルダーを保管して販売元へご相談ください。");
            // The saved data is validated before anything is written, so invalid journal data
            // stops recovery with every file untouched.
            LedgerStore.Validate(saved.Data);
            LedgerStore.AtomicWrite(Path.Combine(folder, "家計簿データ.json"), Json.Write(saved.Data));
            LedgerStore.AtomicWrite(Path.Combine(folder, "設定.json"), Json.Write(saved.Settings));
            var license = Path.Combine(folder, "ライセンス.cclicense");
            if (saved.License == null) { if (File.Exists(license)) File.Delete(license); }
            else LedgerStore.AtomicWrite(license, saved.License);
            var motherState = Path.Combine(folder, "MotherSystem発行履歴.json");
            if (saved.MotherState == null) { if (File.Exists(motherState)) File.Delete(motherState); }
            else LedgerStore.AtomicWrite(motherState, saved.MotherState);
            File.Delete(journalPath);
        }
    }
}
