/*
 * Selects the past amounts entered by hand for a month or fiscal year and totals them per item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
        /// The period is the chosen month of filter.Year or, with Month 0, the fiscal year of 12
        /// months from fiscalStartMonth. Values are the amounts lying wholly inside it, narrowed by
        /// item name (すべて = all) and by a search of item name and note; OutsidePeriod counts the
        /// amounts that overlap the period but cannot be placed in it.
        /// </summary>
        public static PastReportResult Select(LedgerData data, Filter filter, int fiscalStartMonth) {
            var start = new DateTime(filter.Year, filter.Month == 0 ? fiscalStartMonth : filter.Month, 1);
            var result = new PastReportResult { Start = start, End = filter.Month == 0 ? start.AddYears(1) : start.AddMonths(1) };
            var search = HistoryMatcher.Normalize(filter.Search);
            foreach (var a in data.HistoricalAmounts.OrderBy(a => a.Begin)) {
                var name = data.HistoricalItems.First(i => i.Id == a.ItemId).Name;
                if ((filter.Category != "すべて" && name != filter.Category) || (search.Length > 0 && !HistoryMatcher.Normalize(name + " " + a.Note).Contains(search)) || a.Begin >= result.End || a.End <= result.Start) continue;
                if (a.Begin >= result.Start && a.End <= result.End) result.Values.Add(a); else result.OutsidePeriod++;
            }
            return result;
        }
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
