// 分析 | 家計簿アップデート | 2026/07/14
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Drawing.Imaging;
using System.Windows.Forms.DataVisualization.Charting;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Windows.Forms;
namespace HouseholdLedger {
    /// <summary>
    /// Holds the amounts found for a past period. Total is summed again from Values on every read,
    /// so it is 0 when Values is empty.
    /// </summary>
    public sealed class PastReportResult {
        public DateTime Start, End;
        public List<HistoricalAmount> Values = new List<HistoricalAmount>();
        public int OutsidePeriod;
        public decimal Total { get { return Values.Sum(a => a.Amount); } }
    }
    public static class PastReporting {
        /// <summary>
        /// Builds one row per item id with its name, sum and share, largest first and ties ordered
        /// by name. For example, item A with 300 and 100 and item B with 600 give a total of 1000,
        /// so B 600 (60) comes before A 400 (40). First throws if an id has no entry in
        /// HistoricalItems; a zero total gives 0 percent instead of a division by zero.
        /// </summary>
        public static List<TotalRow> Group(LedgerData data, PastReportResult result) {
            decimal total = result.Total;
            return result.Values.GroupBy(a => a.ItemId).Select(g => new TotalRow { Name = data.HistoricalItems.First(i => i.Id == g.Key).Name, Amount = g.Sum(a => a.Amount), Percent = total == 0 ? 0 : g.Sum(a => a.Amount) * 100 / total }).OrderByDescending(a => a.Amount).ThenBy(a => a.Name).ToList();
        }
    }
}
