/*
 * Types for comparing amounts the user entered for an item and period with actual spending. A
 * HistoricalAmount spans Months months from Start. A HistoricalRow gives a difference and rate
 * only when every expected month is covered.
 */
using System; using System.Collections.Generic; using System.Globalization;
namespace HouseholdLedger {
 public sealed class HistoricalItem {
  public string Id{get;set;} public string Name{get;set;} public string Category{get;set;} public string Words{get;set;}
  public override string ToString(){return Name;}
 }
 public sealed class HistoricalAmount {
  public string Id{get;set;} public string ItemId{get;set;} public string Start{get;set;} public int Months{get;set;} public decimal Amount{get;set;} public string Note{get;set;}
  /// <summary>
  /// Start must be exactly yyyy-MM-dd, otherwise FormatException; ScriptIgnore keeps Begin and End
  /// out of serialized data.
  /// </summary>
  [System.Web.Script.Serialization.ScriptIgnore] public DateTime Begin{get{return DateTime.ParseExact(Start,"yyyy-MM-dd",CultureInfo.InvariantCulture);}}
  [System.Web.Script.Serialization.ScriptIgnore] public DateTime End{get{return Begin.AddMonths(Months);}}
 }
 public sealed class HistoricalRow {
  public HistoricalItem Item; public decimal Entered; public int Covered; public int Expected; public int ActualCount; public decimal Actual; public bool WholePeriod;
  public bool Complete{get{return Covered==Expected&&WholePeriod;}}
  public decimal? Difference{get{return Complete && ActualCount>0 ? (decimal?)(Actual-Entered):null;}}
  /// <summary>
  /// Entered 120000 and Actual 132000 give Difference 12000 and Rate 10; Rate is null when Entered
  /// is 0.
  /// </summary>
  public decimal? Rate{get{var d=Difference;return d.HasValue&&Entered!=0?(decimal?)(d.Value*100m/Entered):null;}}
  /// <summary>
  /// Partial coverage reads like "8/12" months with gaps; a row without WholePeriod always gets the
  /// yearly-only label, whatever its counts.
  /// </summary>
  public string Coverage{get{return WholePeriod?(Covered==0?"未入力":(!Complete?Covered+"/"+Expected+"か月（未入力あり）":"入力済み")):"年額のみ：月別へ分割できません";}}
 }
 public sealed class HistoricalResult {
  public List<HistoricalRow> Rows=new List<HistoricalRow>(); public List<Expense> Unresolved=new List<Expense>(); public int Excluded;
 }
}
