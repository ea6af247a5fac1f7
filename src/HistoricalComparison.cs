/*
 * Compares amounts entered for earlier months or years with expenses recorded for a chosen range,
 * one row per comparison item. Validate enforces the consistency that Resolve and Compare rely on:
 * unique items and amounts, no overlapping periods, and assignments that point at existing items.
 * Compare totals the entered amounts for period A, then sends each expense in period B through
 * Resolve. Resolve uses a manual assignment first and falls back to category or keyword matching.
 * HistoricalUi scales grid fonts and attaches help tooltips to form controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
namespace HouseholdLedger
{
    public static class HistoricalComparison
    {
        private static HistoricalItem Item(string id,string name,string category,string words){return new HistoricalItem{Id=id,Name=name,Category=category,Words=words};}
        /// <summary>
        /// Each default item matches either by category alone or by keywords alone, so every one
        /// passes Validate's rule that an item needs one of the two.
        /// </summary>
        public static List<HistoricalItem> DefaultItems(){return new List<HistoricalItem>{Item("electricity","電気代","","電気,でんき,電力"),Item("water","水道代","","水道"),Item("gas","ガス代","","ガス"),Item("communication","通信費","通信費",""),Item("rent","家賃","地代家賃",""),Item("food","食費","食費",""),Item("daily","日用品","消耗品","")};}
        /// <summary>
        /// Keywords can be separated by commas, ideographic commas, pipes or line breaks; blanks,
        /// and entries that normalize to nothing, are dropped.
        /// </summary>
        private static string[] Words(HistoricalItem item){return ((item.Words??"").Split(new[]{',','、','|','\n','\r'},StringSplitOptions.RemoveEmptyEntries)).Select(HistoryMatcher.Normalize).Where(s=>s.Length>0).ToArray();}
        public static bool Matches(HistoricalItem item,Expense expense)
        {
            // An item with a category accepts only expenses of exactly that category, even when it
            // also has keywords.
            if(!String.IsNullOrEmpty(item.Category)&&item.Category!=expense.Category)return false;
            // With no keywords, a category-only item matches on the category check above, and an
            // item with neither category nor keywords never matches.
            var words=Words(item);if(words.Length==0)return !String.IsNullOrEmpty(item.Category);
            // The keyword search covers category, content and merchant together, and any single
            // keyword is enough.
            var text=HistoryMatcher.Normalize(expense.Category+" "+expense.Content+" "+expense.Merchant);return words.Any(text.Contains);
        }
        public static HistoricalItem Resolve(LedgerData data,Expense expense,out bool excluded)
        {
            excluded=false;string assigned;
            if(data.HistoricalAssignments.TryGetValue(expense.Id,out assigned))
            {
                // A manual assignment to an empty value marks the expense as excluded. An
                // assignment to an unknown id yields null without exclusion, so Compare counts
                // that expense as unresolved.
                excluded=String.IsNullOrEmpty(assigned);
                return excluded?null:data.HistoricalItems.FirstOrDefault(i=>i.Id==assigned);
            }
            var matches=data.HistoricalItems.Where(i=>Matches(i,expense)).ToList();
            // Automatic matching must be unambiguous: no match or several matches both return
            // null.
            return matches.Count==1?matches[0]:null;
        }
        public static decimal ParseAmount(string text)
        {
            // NFKC folds full-width digits and commas to ASCII, so "１２，３４５" becomes "12,345" and
            // then 12345 once the commas are removed.
            decimal value;var normalized=(text??"").Normalize(NormalizationForm.FormKC).Replace(",","").Trim();
            // Empty, negative, fractional or oversized input all throw; the caller decides what a
            // blank field means.
            if(!Decimal.TryParse(normalized,NumberStyles.Number,CultureInfo.InvariantCulture,out value)||value<0||value!=Decimal.Truncate(value)||value>99999999999M)
                throw new InvalidOperationException("金額は0円以上の整数で入力してください。空欄は未入力です（上限99,999,999,999円）。");
            return value;
        }
        public static void Validate(LedgerData data)
        {
            // Ids and names must each be unique, and names may be at most 60 characters.
            if(data.HistoricalItems==null||data.HistoricalAmounts==null||data.HistoricalAssignments==null||
               data.HistoricalItems.Any(i=>i==null||String.IsNullOrWhiteSpace(i.Id)||String.IsNullOrWhiteSpace(i.Name)||i.Name.Length>60||(String.IsNullOrWhiteSpace(i.Category)&&Words(i).Length==0))||
               data.HistoricalItems.Select(i=>i.Id).Distinct().Count()!=data.HistoricalItems.Count||data.HistoricalItems.Select(i=>i.Name).Distinct().Count()!=data.HistoricalItems.Count)
                throw new InvalidDataException("比較用の項目・対応設定を確認してください。");
            var ids=new HashSet<string>();DateTime start;
            // Start must be the first day of a month in "yyyy-MM-dd" form, and each amount covers
            // either 1 or 12 months.
            foreach(var amount in data.HistoricalAmounts)
                if(amount==null||String.IsNullOrWhiteSpace(amount.Id)||!ids.Add(amount.Id)||
                   !data.HistoricalItems.Any(i=>i.Id==amount.ItemId)||!DateTime.TryParseExact(amount.Start,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out start)||
                   start.Day!=1||start.Year<1900||start.Year>9997||(amount.Months!=1&&amount.Months!=12)||amount.Amount<0||amount.Amount!=decimal.Truncate(amount.Amount)||amount.Amount>99999999999M)
                    throw new InvalidDataException("過去の金額の期間・項目・金額を確認してください。");
            foreach(var group in data.HistoricalAmounts.GroupBy(a=>a.ItemId))
            {
                DateTime end=DateTime.MinValue;
                // Within one item, sorted by Begin, any entry starting before the previous entry's
                // End is an overlap, for example a monthly amount inside a yearly one.
                foreach(var amount in group.OrderBy(a=>a.Begin))
                {
                    if(amount.Begin<end) throw new InvalidDataException("同じ項目で月額と年額などの期間が重なっています。元の入力を編集または削除してください。");
                    end=amount.End;
                }
            }
            // An assignment value may be empty (excluded) or must name an existing item.
            if(data.HistoricalAssignments.Any(p=>String.IsNullOrWhiteSpace(p.Key)||(!String.IsNullOrEmpty(p.Value)&&!data.HistoricalItems.Any(i=>i.Id==p.Value))))
                throw new InvalidDataException("比較に使う記録の対応を確認してください。");
        }
        /// <summary>
        /// Upserts the amount by Id inside a single store change.
        /// </summary>
        public static void Put(LedgerStore store,HistoricalAmount value){store.Change(d=>{d.HistoricalAmounts.RemoveAll(a=>a.Id==value.Id);d.HistoricalAmounts.Add(value);});}
        public static HistoricalResult Compare(LedgerData data,DateTime startA,DateTime endA,DateTime startB,DateTime endB)
        {
            var result=new HistoricalResult();
            // Counts whole months and ignores the day, e.g. 2023-01-01 to 2024-01-01 gives 12.
            int expected=(endA.Year-startA.Year)*12+endA.Month-startA.Month;
            foreach(var item in data.HistoricalItems)
            {
                // Finds amounts overlapping the half-open range [startA, endA).
                var amounts=data.HistoricalAmounts.Where(a=>a.ItemId==item.Id&&a.Begin<endA&&a.End>startA).ToList();
                var complete=amounts.Where(a=>a.Begin>=startA&&a.End<=endA).ToList();
                // Only amounts lying wholly inside period A are summed; WholePeriod turns false
                // when an entry straddles a boundary.
                result.Rows.Add(new HistoricalRow{Item=item,Entered=complete.Sum(a=>a.Amount),Covered=complete.Sum(a=>a.Months),Expected=expected,WholePeriod=complete.Count==amounts.Count});
            }
            foreach(var e in data.Expenses.Where(e=>e.Day>=startB&&e.Day<endB))
            {
                bool excluded;var item=Resolve(data,e,out excluded);
                // Excluded expenses are only counted, while unresolved ones are kept so they can
                // be listed.
                if(item==null) {if(excluded)result.Excluded++;else result.Unresolved.Add(e);continue;}
                // First cannot fail here, because Resolve only returns items from HistoricalItems
                // and each of those got a row above.
                var row=result.Rows.First(r=>r.Item.Id==item.Id);row.Actual+=e.Amount;row.ActualCount++;
            }
            return result;
        }
        /// <summary>
        /// End is treated as exclusive, so stepping back one day shows the last covered month of a
        /// 12-month span.
        /// </summary>
        public static string Period(HistoricalAmount a){return a.Months==1?a.Begin.ToString("yyyy年M月"):a.Begin.ToString("yyyy年M月")+"～"+a.End.AddDays(-1).ToString("yyyy年M月")+"（年度合計）";}
    }
    internal static class HistoricalUi
    {
        public static void ScaleGrid(DataGridView grid)
        {
            // Sizes scale with Theme.UiScale.
            Font body=new Font("Yu Gothic UI",10F*Theme.UiScale),head=new Font("Yu Gothic UI",10F*Theme.UiScale,FontStyle.Bold);
            grid.DefaultCellStyle.Font=body;grid.ColumnHeadersDefaultCellStyle.Font=head;
            grid.RowTemplate.Height=(int)(38*Theme.UiScale);grid.ColumnHeadersHeight=(int)(38*Theme.UiScale);
            // The grid does not own these fonts, so they are disposed together with it.
            grid.Disposed+=(s,e)=>{body.Dispose();head.Dispose();};
        }
        public static void Help(Form host,LedgerStore store,Control[] controls,string[] descriptions)
        {
            // Tooltips start active or inactive according to the user's help setting.
            var tips=new InAppHelp(host){Active=store.Settings.HelpEnabled};
            // descriptions is indexed in step with controls, so it must be at least as long.
            for(int i=0;i<controls.Length;i++)
            {
                // The tooltip title falls back to a generic heading when the control has no
                // AccessibleName.
                var name=String.IsNullOrWhiteSpace(controls[i].AccessibleName)?"使い方の説明":controls[i].AccessibleName;
                controls[i].AccessibleDescription=descriptions[i];tips.SetToolTip(controls[i],name,descriptions[i]);
                var table=controls[i].Parent as TableLayoutPanel;
                if(table!=null)
                {
                    var p=table.GetPositionFromControl(controls[i]);
                    // In a table layout, the label above the control is tried first, then the
                    // label to its left, and it gets the same tooltip text.
                    Label label=p.Row>0?table.GetControlFromPosition(p.Column,p.Row-1) as Label:null;
                    if(label==null && p.Column>0) label=table.GetControlFromPosition(p.Column-1,p.Row) as Label;
                    if(label!=null) tips.SetToolTip(label,label.Text,descriptions[i]);
                }
            }
            // The tooltip component lives as long as the form and is disposed when the form
            // closes.
            host.FormClosed+=(s,e)=>tips.Dispose();
        }
    }
}
