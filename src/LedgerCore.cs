/*
 * Keeps a household ledger of expenses, categories, payment methods and monthly budgets, and
 * stores it as JSON in a folder. LedgerStore locks the folder, loads and checks the data and
 * settings, and writes every save through a temporary file. Change wraps each edit so that a
 * failed edit or save rolls the data back. LedgerMath and LedgerComparison filter expenses, split
 * each expense into its payment parts, and total or group those parts by one of several keys.
 * ParseYen turns typed text into a whole-yen amount within the same limits that Validate enforces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace HouseholdLedger
{
    /// <summary>
    /// One spending record, dated as a yyyy-MM-dd string. Amount is the full price, and
    /// SecondaryAmount is the share of it paid with SecondaryPayment, which is 0 when there is no
    /// second payment.
    /// </summary>
    public sealed class Expense
    {
        public string Id { get; set; }
        public string Date { get; set; }
        public decimal Amount { get; set; }
        public string Payment { get; set; }
        public string SecondaryPayment { get; set; }
        public decimal SecondaryAmount { get; set; }
        public string Category { get; set; }
        public string Merchant { get; set; }
        public string Content { get; set; }
        public string Note { get; set; }
        public string UpdatedAt { get; set; }
        public string ImportKey { get; set; }
        /// <summary>
        /// ScriptIgnore keeps this derived value out of the JSON. ParseExact throws on a malformed
        /// Date, so it is only reliable on data that has passed Validate.
        /// </summary>
        [ScriptIgnore]
        public DateTime Day { get { return DateTime.ParseExact(Date, "yyyy-MM-dd", CultureInfo.InvariantCulture); } }
        /// <summary>
        /// The share paid with Payment. For example, Amount 5000 with SecondaryAmount 1200 gives
        /// 3800. Validate requires SecondaryAmount &lt; Amount, so this is always positive for
        /// checked data.
        /// </summary>
        [ScriptIgnore]
        public decimal PrimaryAmount { get { return Amount - SecondaryAmount; } }
    }
    public sealed class PaymentMethod
    {
        public string Name { get; set; }
        public string Group { get; set; }
        public override string ToString() { return Name; }
    }
    public sealed class Budget
    {
        public string Month { get; set; }
        public string Category { get; set; }
        public decimal Amount { get; set; }
    }
    public sealed class LedgerData
    {
        public int Version { get; set; }
        public List<Expense> Expenses { get; set; }
        public List<string> Categories { get; set; }
        public List<PaymentMethod> Payments { get; set; }
        public List<Budget> Budgets { get; set; }
        public List<HistoricalItem> HistoricalItems { get; set; }
        public List<HistoricalAmount> HistoricalAmounts { get; set; }
        public Dictionary<string, string> HistoricalAssignments { get; set; }

        /// <summary>
        /// These defaults apply to a new ledger. When JSON is deserialized they also fill any key
        /// the file lacks, which is why LoadData checks for the required keys first.
        /// </summary>
        public LedgerData()
        {
            Version = 1;
            Expenses = new List<Expense>();
            Budgets = new List<Budget>();
            HistoricalItems = HistoricalComparison.DefaultItems();
            HistoricalAmounts = new List<HistoricalAmount>();
            HistoricalAssignments = new Dictionary<string, string>();
            Categories = new List<string> { "食費", "外食", "消耗品", "光熱費", "通信費", "地代家賃", "交通費", "医療費", "衣服・美容", "遊ぶお金", "教育・教養", "その他" };
            Payments = new List<PaymentMethod> {
                new PaymentMethod { Name = "現金", Group = "現金" },
                new PaymentMethod { Name = "クレジットカード", Group = "クレジット" },
                new PaymentMethod { Name = "電子決済", Group = "電子決済" },
                new PaymentMethod { Name = "ポイント", Group = "ポイント" }
            };
        }
    }
    public sealed class Preferences
    {
        public bool HelpEnabled { get; set; }
        public string EncryptedApiKey { get; set; }
        public string Model { get; set; }
        public int TextPercent { get; set; }
        public bool ClearContrast { get; set; }
        public int FiscalStartMonth { get; set; }
        public bool LockWindowSize { get; set; }
        public bool AutoBackupEnabled { get; set; }
        public string BackupDirectory { get; set; }
        public string LastBackupAt { get; set; }
        public string LastBackupPath { get; set; }
        public string UpdateManifestUrl { get; set; }
        public string LastUpdateCheck { get; set; }
        public string LastUpdateStatus { get; set; }

        public Preferences() { HelpEnabled = true; Model = "gpt-5-mini"; TextPercent = 110; FiscalStartMonth = 1; LockWindowSize = true; AutoBackupEnabled = true; UpdateManifestUrl = MotherProductKeys.DefaultFeed; }
        /// <summary>
        /// Decrypts the stored key with DPAPI for the current Windows user and returns "" when none
        /// is set. Any failure, such as data encrypted under another user or a corrupt value,
        /// becomes a single InvalidOperationException.
        /// </summary>
        public string GetKey()
        {
            if (string.IsNullOrEmpty(EncryptedApiKey)) return "";
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(EncryptedApiKey), null, DataProtectionScope.CurrentUser)); }
            catch { throw new InvalidOperationException("AIの接続用キーを読み取れません。このPCのWindowsユーザーで、キーを設定し直してください。"); }
        }
        /// <summary>
        /// Trims the value before encrypting it. A blank or whitespace value clears the stored key
        /// instead.
        /// </summary>
        public void SetKey(string value)
        {
            EncryptedApiKey = string.IsNullOrWhiteSpace(value) ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value.Trim()), null, DataProtectionScope.CurrentUser));
        }
    }
    public static class Json
    {
        /// <summary>
        /// Raises the serializer's length limit to int.MaxValue so a large ledger is not rejected
        /// by the default limit. Each call returns a new serializer.
        /// </summary>
        public static JavaScriptSerializer Serializer() { var s = new JavaScriptSerializer(); s.MaxJsonLength = int.MaxValue; s.RecursionLimit = 100; return s; }
        public static string Write(object value) { return Serializer().Serialize(value); }
        public static T Read<T>(string text) { return Serializer().Deserialize<T>(text); }
    }
    /// <summary>
    /// Owns one ledger folder for as long as it is alive. Dispose must be called to release the
    /// folder lock.
    /// </summary>
    public sealed class LedgerStore : IDisposable
    {
        public string Folder { get; private set; }
        public string DataPath { get { return System.IO.Path.Combine(Folder, "家計簿データ.json"); } }
        public string SettingsPath { get { return System.IO.Path.Combine(Folder, "設定.json"); } }
        public LedgerData Data { get; set; }
        public Preferences Settings { get; set; }
        /// <summary>
        /// Held open with FileShare.None on a marker file, so a second store on the same folder
        /// fails when it opens the marker.
        /// </summary>
        private System.IO.FileStream dataLock;
        /// <summary>
        /// The only group names Validate accepts for a payment method.
        /// </summary>
        public static readonly string[] PaymentGroups = new string[] { "現金", "クレジット", "電子決済", "ポイント", "その他" };

        /// <summary>
        /// Order matters here. The lock is taken first, then BackupService.RecoverRestore runs
        /// before anything is read, then data and settings are loaded. If any step fails, Dispose
        /// releases the lock before the exception propagates.
        /// </summary>
        public LedgerStore(string folder)
        {
            Folder = System.IO.Path.GetFullPath(folder);
            System.IO.Directory.CreateDirectory(Folder);
            // Lock also holds the marker against other processes where FileShare is kept only
            // inside one process, as under Mono.
            try { dataLock = new System.IO.FileStream(System.IO.Path.Combine(Folder, ".使用中"), System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None); dataLock.Lock(0, 1); }
            catch (System.IO.IOException) { Dispose(); throw new InvalidOperationException("この家計簿は、すでに開かれています。先に開いている画面を確認してください。"); }
            try
            {
                BackupService.RecoverRestore(Folder);
                Data = System.IO.File.Exists(DataPath) ? LoadData(DataPath) : new LedgerData();
            Settings = System.IO.File.Exists(SettingsPath) ? Json.Read<Preferences>(System.IO.File.ReadAllText(SettingsPath, Encoding.UTF8)) : new Preferences();
            // Json.Read returns null for a settings file whose content is the JSON literal null.
            if (Settings == null) throw new System.IO.InvalidDataException("設定ファイルが空です。");
            if (string.IsNullOrWhiteSpace(Settings.Model)) Settings.Model = "gpt-5-mini";
            }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// Never writes to the file. Every failure, including a Validate error, is rethrown as
        /// InvalidDataException with the inner message appended.
        /// </summary>
        public static LedgerData LoadData(string path)
        {
            try
            {
                var text = System.IO.File.ReadAllText(path, Encoding.UTF8);
                var shape = Json.Serializer().DeserializeObject(text) as Dictionary<string, object>;
                // The raw key check is needed because a typed read would silently fill a missing
                // list with the constructor defaults.
                if (shape == null || new[] { "Version", "Expenses", "Categories", "Payments", "Budgets" }.Any(key => !shape.ContainsKey(key))) throw new System.IO.InvalidDataException("必要なデータ項目が不足しています。");
                var data = Json.Read<LedgerData>(text); Validate(data); return data;
            }
            catch (Exception ex) { throw new System.IO.InvalidDataException("家計簿データを読み込めません。元のファイルは変更していません。バックアップの確認が必要です。\n\n" + ex.Message, ex); }
        }
        /// <summary>
        /// Throws InvalidDataException on the first rule that is broken. Save calls it before every
        /// write, so data that fails these rules never reaches disk through Save.
        /// </summary>
        public static void Validate(LedgerData data)
        {
            if (data == null || data.Version != 1 || data.Expenses == null || data.Categories == null || data.Payments == null || data.Budgets == null) throw new System.IO.InvalidDataException("対応する形式の家計簿データではありません。");
            HistoricalComparison.Validate(data);
            // Categories must be non-empty, non-blank and unique. At least one payment method must
            // exist.
            if (data.Categories.Count == 0 || data.Payments.Count == 0 || data.Categories.Any(string.IsNullOrWhiteSpace) || data.Categories.Distinct().Count() != data.Categories.Count) throw new System.IO.InvalidDataException("使い道の一覧に不正な項目があります。");
            if (data.Payments.Any(p => p == null || string.IsNullOrWhiteSpace(p.Name) || !PaymentGroups.Contains(p.Group)) || data.Payments.Select(p => p.Name).Distinct().Count() != data.Payments.Count) throw new System.IO.InvalidDataException("支払い方法の一覧に不正な項目があります。");
            var ids = new HashSet<string>();
            // Each expense needs a unique, non-blank Id, a valid yyyy-MM-dd Date, and a whole
            // Amount from 1 to 99,999,999,999. Its Category and Payment must be in the lists.
            // SecondaryAmount must be whole, at least 0 and below Amount. When it is 0,
            // SecondaryPayment must be null or empty; otherwise SecondaryPayment must name a known
            // payment.
            foreach (var e in data.Expenses)
                if (e == null || string.IsNullOrWhiteSpace(e.Id) || !ids.Add(e.Id) || !DateTime.TryParseExact(e.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) || e.Amount <= 0 || e.Amount != decimal.Truncate(e.Amount) || e.Amount > 99999999999m || !data.Categories.Contains(e.Category) || !data.Payments.Any(p => p.Name == e.Payment) || e.SecondaryAmount < 0 || e.SecondaryAmount != decimal.Truncate(e.SecondaryAmount) || e.SecondaryAmount >= e.Amount || ((e.SecondaryAmount == 0 && !string.IsNullOrEmpty(e.SecondaryPayment)) || (e.SecondaryAmount > 0 && !data.Payments.Any(p => p.Name == e.SecondaryPayment))))
                    throw new System.IO.InvalidDataException("記録の日時・金額・項目に不正な値があります。");
            // Month and Category joined with "|" must be unique across budgets. The category "全体"
            // is accepted even though it is not in Categories.
            var budgetKeys = new HashSet<string>();
            foreach (var b in data.Budgets)
                if (b == null || !DateTime.TryParseExact(b.Month, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) || b.Amount <= 0 || b.Amount != decimal.Truncate(b.Amount) || b.Amount > 99999999999m || (b.Category != "全体" && !data.Categories.Contains(b.Category)) || !budgetKeys.Add(b.Month + "|" + b.Category)) throw new System.IO.InvalidDataException("予算に不正な項目があります。");
        }
        /// <summary>
        /// Writes to a uniquely named temporary file with CreateNew and flushes it to disk, then
        /// swaps it in. An existing target goes through File.Replace, which keeps the old content
        /// as the .前回保存.bak file. A new target is simply moved into place. The finally block
        /// deletes the temporary file if the swap did not consume it.
        /// </summary>
        public static void AtomicWrite(string path, string text)
        {
            var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var stream = new System.IO.FileStream(temporary, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
                {
                    // UTF-8 without a byte-order mark.
                    var bytes = new UTF8Encoding(false).GetBytes(text);
                    stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
                }
                if (System.IO.File.Exists(path)) System.IO.File.Replace(temporary, path, path + ".前回保存.bak");
                else System.IO.File.Move(temporary, path);
            }
            finally { if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary); }
        }
        public void Save() { Validate(Data); AtomicWrite(DataPath, Json.Write(Data)); }
        /// <summary>
        /// When removeKeyBackup is true, the .bak left by Replace holds the previous settings, so
        /// it is overwritten with the current settings. That way an earlier encrypted key does not
        /// stay in the backup.
        /// </summary>
        public void SaveSettings(bool removeKeyBackup = false) { AtomicWrite(SettingsPath, Json.Write(Settings)); if (removeKeyBackup && System.IO.File.Exists(SettingsPath + ".前回保存.bak")) System.IO.File.WriteAllText(SettingsPath + ".前回保存.bak", Json.Write(Settings), new UTF8Encoding(false)); }
        /// <summary>
        /// Takes a JSON snapshot before running the edit. If the action, validation or write
        /// throws, Data is replaced by a fresh object read from that snapshot and the exception is
        /// rethrown. Callers should re-read Data afterwards rather than keep the old reference.
        /// </summary>
        public void Change(Action<LedgerData> action)
        { var before = Json.Write(Data); try { action(Data); Save(); } catch { Data = Json.Read<LedgerData>(before); throw; } }
        public void Dispose() { if (dataLock != null) { dataLock.Dispose(); dataLock = null; } }
    }
    /// <summary>
    /// Year or Month 0 means no restriction, and the text "すべて" means any value for Category,
    /// Payment or Group.
    /// </summary>
    public sealed class Filter
    {
        public int Year; public int Month; public string Category = "すべて"; public string Payment = "すべて"; public string Group = "すべて"; public string Search = "";
    }
    public sealed class TotalRow
    {
        public string Name; public decimal Amount; public decimal Percent;
    }
    public sealed class PaymentPart
    {
        public string Payment; public decimal Amount;
    }
    public sealed class ComparisonRow
    {
        public string Name; public decimal Before; public decimal After;
        public decimal Difference { get { return After - Before; } }
        /// <summary>
        /// The percent change from Before. If both are 0 it is 0; if only Before is 0 it is null.
        /// For example, Before 2000 and After 2500 gives 25.
        /// </summary>
        public decimal? Rate { get { return Before == 0 ? (After == 0 ? 0m : (decimal?)null) : (After - Before) * 100 / Before; } }
    }
    public static class LedgerComparison
    {
        /// <summary>
        /// The filter is applied once, then each half-open range [start, end) is grouped
        /// separately, with A as Before and B as After. Names found in either period appear once,
        /// with 0 for the period where they are absent.
        /// </summary>
        public static List<ComparisonRow> Compare(LedgerData data, DateTime startA, DateTime endA, DateTime startB, DateTime endB, string grouping, Filter filter)
        {
            var selected = LedgerMath.Select(data, filter);
            var a = LedgerMath.GroupBy(data, selected.Where(e => e.Day >= startA && e.Day < endA), grouping, filter);
            var b = LedgerMath.GroupBy(data, selected.Where(e => e.Day >= startB && e.Day < endB), grouping, filter);
            return a.Select(r => r.Name).Union(b.Select(r => r.Name)).Select(name => new ComparisonRow { Name = name, Before = a.Where(r => r.Name == name).Sum(r => r.Amount), After = b.Where(r => r.Name == name).Sum(r => r.Amount) }).OrderByDescending(r => r.After).ThenBy(r => r.Name).ToList();
        }
    }
    public static class LedgerMath
    {
        /// <summary>
        /// Splits an expense into its primary part and, when SecondaryAmount &gt; 0, a second part,
        /// so the part amounts always add up to Amount.
        /// </summary>
        public static List<PaymentPart> Parts(Expense e) { var parts = new List<PaymentPart> { new PaymentPart { Payment = e.Payment, Amount = e.PrimaryAmount } }; if (e.SecondaryAmount > 0) parts.Add(new PaymentPart { Payment = e.SecondaryPayment, Amount = e.SecondaryAmount }); return parts; }
        /// <summary>
        /// A null filter matches every part. Otherwise a part must match the Payment name and the
        /// Group of its payment method.
        /// </summary>
        public static IEnumerable<PaymentPart> MatchingParts(LedgerData data, Expense e, Filter f) { return Parts(e).Where(part => (f == null || f.Payment == "すべて" || part.Payment == f.Payment) && (f == null || f.Group == "すべて" || data.Payments.Any(p => p.Name == part.Payment && p.Group == f.Group))); }
        /// <summary>
        /// Counts only the matching parts. For example, Amount 5000 with 1200 paid in points,
        /// filtered to the points payment, adds 1200 rather than 5000.
        /// </summary>
        public static decimal Total(LedgerData data, IEnumerable<Expense> expenses, Filter f) { return expenses.Sum(e => MatchingParts(data, e, f).Sum(p => p.Amount)); }
        /// <summary>
        /// The filter must not be null here. The search text and each record's merchant, content
        /// and note go through the same HistoryMatcher.Normalize before a substring test. An
        /// expense with no matching payment part is dropped.
        /// </summary>
        public static List<Expense> Select(LedgerData data, Filter f)
        {
            var search = HistoryMatcher.Normalize(f.Search);
            // Dates sort correctly as strings because of the fixed yyyy-MM-dd format. Ties are
            // broken by UpdatedAt, newest first.
            return data.Expenses.Where(e => (f.Year == 0 || e.Day.Year == f.Year) && (f.Month == 0 || e.Day.Month == f.Month) && (f.Category == "すべて" || e.Category == f.Category) && MatchingParts(data, e, f).Any() && (search.Length == 0 || HistoryMatcher.Normalize(e.Merchant + " " + e.Content + " " + e.Note).Contains(search))).OrderByDescending(e => e.Date).ThenByDescending(e => e.UpdatedAt).ToList();
        }
        /// <summary>
        /// Groups payment parts, not whole expenses. When grouping by payment method, a split
        /// expense adds to two rows; for other groupings, both parts fall into the same row.
        /// </summary>
        public static List<TotalRow> GroupBy(LedgerData data, IEnumerable<Expense> expenses, string grouping, Filter filter = null)
        {
            var rows = new List<TotalRow>();
            foreach (var e in expenses)
                foreach (var part in MatchingParts(data, e, filter))
                {
                    // "支払い方法" groups by payment name, "支払いの種類" by the method's group, and "店名" by
                    // merchant, with blank merchants pooled under "店名なし". Any other value groups
                    // by category. First throws if a part names an unknown payment.
                    string name = grouping == "支払い方法" ? part.Payment : grouping == "支払いの種類" ? data.Payments.First(p => p.Name == part.Payment).Group : grouping == "店名" ? (string.IsNullOrWhiteSpace(e.Merchant) ? "店名なし" : e.Merchant) : e.Category;
                    rows.Add(new TotalRow { Name = name, Amount = part.Amount });
                }
            decimal total = rows.Sum(r => r.Amount);
            // Percent is each row's share of all matched parts. For example, rows of 3000 and 1000
            // give 75 and 25. An empty input gives an empty list, since there are no rows.
            return rows.GroupBy(r => r.Name).Select(g => new TotalRow { Name = g.Key, Amount = g.Sum(r => r.Amount), Percent = total == 0 ? 0 : g.Sum(r => r.Amount) * 100 / total }).OrderByDescending(r => r.Amount).ThenBy(r => r.Name).ToList();
        }
        /// <summary>
        /// Matches expenses whose Date begins with the yyyy-MM month plus "-", and sums full
        /// Amounts with no filter applied. The category "全体" counts every category.
        /// </summary>
        public static decimal BudgetSpent(LedgerData data, string month, string category) { return data.Expenses.Where(e => e.Date.StartsWith(month + "-", StringComparison.Ordinal) && (category == "全体" || e.Category == category)).Sum(e => e.Amount); }
        public static decimal ParseYen(string value)
        {
            // NFKC turns full-width digits and commas into ASCII, so "１，２００" becomes "1,200". The
            // commas are then removed, leaving 1200. Null is treated as empty text.
            decimal v; var normalized = (value ?? "").Normalize(NormalizationForm.FormKC).Replace(",", "").Trim();
            // The same limits as Validate apply, so a value such as "12.0" passes as 12, while 0,
            // negative numbers, fractions and values above 99,999,999,999 are rejected.
            if (!decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out v) || v <= 0 || v != decimal.Truncate(v) || v > 99999999999m) throw new InvalidOperationException("金額は1円以上の整数で入力してください（上限99,999,999,999円）。");
            return v;
        }
    }
    public sealed class Suggestion
    {
        public string Category; public string Reason; public double Score;
    }
}
