/*
 * Suggests up to three spending categories for a new purchase by scoring past expenses against its
 * normalized content and merchant. Exact content matches score 20 and similar ones 5 to 10 by
 * bigram overlap. A merchant match adds 2, or alone scores only 1. Scores are then merged per
 * category.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text.RegularExpressions;
namespace HouseholdLedger {
 public static class HistoryMatcher {
  /// <summary>
  /// FormKC folds full-width and compatibility characters, then lowercasing and removing
  /// whitespace, punctuation and symbols let "Latte!" and "latte" compare equal; null becomes "".
  /// </summary>
  public static string Normalize(string value){return Regex.Replace((value??"").Normalize(System.Text.NormalizationForm.FormKC).ToLowerInvariant(),@"[\s\p{P}\p{S}]","");}
  /// <summary>
  /// A set of adjacent character pairs, so repeats count once; a one-character string yields itself
  /// and an empty string yields an empty set.
  /// </summary>
  static HashSet<string> Pairs(string value){var r=new HashSet<string>(); if(value.Length==1)r.Add(value); for(var i=0;i<value.Length-1;i++)r.Add(value.Substring(i,2)); return r;}
  public static List<Suggestion> Find(LedgerData data,string content,string merchant,string excludingId){
   var nc=Normalize(content);var nm=Normalize(merchant);if(nc.Length==0&&nm.Length==0)return new List<Suggestion>();
   var scored=new List<Suggestion>();var ac=Pairs(nc);
   foreach(var e in data.Expenses.Where(x=>x.Id!=excludingId)){
    var ec=Normalize(e.Content);var em=Normalize(e.Merchant);double score=0;string reason="";
    if(nc.Length>0&&ec.Length>0){
     if(nc==ec){score=20;reason="同じ購入内容の履歴";}
     else{var ad=Pairs(ec);double dice=(ac.Count+ad.Count)==0?0:(2*ac.Intersect(ad).Count())/(double)(ac.Count+ad.Count);
      if(dice>=0.35){score=5+dice*5;reason="似た購入内容の履歴";}}
    }
    // A merchant-only match scores 1, below the lowest similar-content score of 6.75, so content
    // matches always outrank it.
    if(nm.Length>0&&em==nm){if(score>0)score+=2;else{score=1;reason="同じ店の履歴（購入内容を確認）";}}
    if(score>0)scored.Add(new Suggestion{Category=e.Category,Reason=reason,Score=score});
   }
   // Each category keeps its best score plus 0.01 per entry, capped at ten, so among equal best
   // scores the more frequent category wins; three entries topping at 9.44 give 9.47.
   return scored.GroupBy(x=>x.Category).Select(g=>new Suggestion{Category=g.Key,Score=g.Max(x=>x.Score)+Math.Min(g.Count(),10)*0.01,Reason=g.OrderByDescending(x=>x.Score).First().Reason+"・"+g.Count()+"件"}).OrderByDescending(x=>x.Score).ThenBy(x=>x.Category).Take(3).ToList();
  }
 }
 public sealed class AiCategoryResult{public string category{get;set;}public string reason{get;set;}public string confidence{get;set;}}
}
