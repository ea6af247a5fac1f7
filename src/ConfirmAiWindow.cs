/*
 * Provides two user-facing pieces. A modal window shows which purchase text and merchant name the
 * AI service will receive before a category suggestion is requested. A filler seeds the ledger
 * with sample expenses across three periods, plus two budgets, so the comparison views have data
 * to show. The window reports the user's choice only through DialogResult. Demo adds every record
 * through the store's data and calls Save once at the end.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HouseholdLedger {
  public sealed class ConfirmAiWindow : Form {
    public ConfirmAiWindow(string content,string merchant){
      Text="AIへ送る内容の確認";Font=new Font("Yu Gothic UI",10);BackColor=Color.White;StartPosition=FormStartPosition.CenterParent;ShowInTaskbar=false;MinimizeBox=false;MaximizeBox=false;
      ClientSize=new Size(570,380);MinimumSize=new Size(490,350);
      // The heading and button rows size to their content while the middle row takes all remaining
      // height, so long text scrolls instead of pushing the buttons off the window.
      var pnl=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(24)};pnl.RowStyles.Add(new RowStyle(SizeType.AutoSize));pnl.RowStyles.Add(new RowStyle(SizeType.Percent,100));pnl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      pnl.Controls.Add(Theme.Label("この内容でAIに候補を聞きますか？",15,true),0,0);
      var t=new TextBox{ReadOnly=true,Multiline=true,Dock=DockStyle.Fill,BackColor=Color.White,BorderStyle=BorderStyle.None,ScrollBars=ScrollBars.Vertical,Margin=new Padding(0,14,0,14),
        Text="送信先：OpenAI\r\n購入内容："+content+"\r\n店名："+(string.IsNullOrWhiteSpace(merchant)?"（未入力）":merchant)+"\r\nこのほか、登録済みの使い道の一覧を送ります。\r\n\r\n金額・日付・メモ・過去の家計簿全体は送りません。\r\nAPIの利用分はChatGPTの利用枠とは別に管理され、費用がかかる場合があります。\r\n\r\n結果は候補として表示します。記録は自動保存しません。"};
      pnl.Controls.Add(t,0,1);
      // Right-to-left flow puts the first-added OK button at the far right, with Cancel to its
      // left.
      var bottom=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};
      var ok=Theme.Button("AIに問い合わせる",true);ok.DialogResult=DialogResult.OK;
      var cancel=Theme.Button("キャンセル",false);cancel.DialogResult=DialogResult.Cancel;
      // CancelButton lets Escape close the window as Cancel. The buttons' DialogResult values
      // close it when it is shown modally.
      bottom.Controls.Add(ok);bottom.Controls.Add(cancel);pnl.Controls.Add(bottom,0,2);Controls.Add(pnl);CancelButton=cancel;
    }
  }
  public static class Demo {
    public static void Fill(LedgerStore store){
      // Payment names are chosen by i modulo the payment count, so the store needs at least one
      // payment method or the modulo throws.
      var now=DateTime.Today;var d=store.Data;int first=d.Expenses.Count;
      string[] cats={"食費","消耗品","外食","光熱費","遊ぶお金","交通費","衣服・美容","通信費"};
      string[] merchants={"みどりスーパー","くらし薬局","喫茶ひだまり","電気・ガス","映画館","駅の券売機","衣料品店","通信会社"};
      string[] contents={"夕食の食材","洗剤とシャンプー","ランチ","電気とガスの料金","映画とおやつ","電車代","秋のシャツ","携帯電話の料金"};
      decimal[] amounts={2480,1560,1250,9860,2300,540,3980,2980};
      for(int i=0;i<cats.Length;i++){
        // Days 3, 5, …, 17 are clamped to today, so early in the month several current-month
        // samples share today's date.
        d.Expenses.Add(new Expense{Id=Guid.NewGuid().ToString("N"),Date=new DateTime(now.Year,now.Month,Math.Max(1,Math.Min(now.Day,3+i*2))).ToString("yyyy-MM-dd"),Amount=amounts[i],Category=cats[i],Merchant=merchants[i],Content=contents[i],Payment=d.Payments[i%d.Payments.Count].Name,Note="動作確認用のサンプル",UpdatedAt=DateTime.UtcNow.ToString("o")});
      }
      d.Expenses[first].SecondaryPayment="ポイント";d.Expenses[first].SecondaryAmount=480;
      // Previous-month amounts alternate between 80% and 120% of the current ones, so the
      // comparison shows both rises and falls. For example, 2480 becomes 1984 and 1560 becomes
      // 1872.
      for(int i=0;i<cats.Length;i++){
        var prev=now.AddMonths(-1);
        d.Expenses.Add(new Expense{Id=Guid.NewGuid().ToString("N"),Date=new DateTime(prev.Year,prev.Month,4+i*2).ToString("yyyy-MM-dd"),Amount=decimal.Round(amounts[i]*(i%2==0?.8m:1.2m),0),Category=cats[i],Merchant=merchants[i],Content=contents[i],Payment=d.Payments[i%d.Payments.Count].Name,Note="動作確認用のサンプル",UpdatedAt=DateTime.UtcNow.ToString("o")});
      }
      // Year-ago entries are 150% of the current amounts, rounded to whole yen. Their date is
      // built from a yyyy-MM- prefix plus a two-digit day.
      for(int i=0;i<cats.Length;i++)d.Expenses.Add(new Expense{Id=Guid.NewGuid().ToString("N"),Date=now.AddYears(-1).ToString("yyyy-MM-")+(3+i*2).ToString("00"),Amount=decimal.Round(amounts[i]*1.5m,0),Category=cats[i],Merchant=merchants[i],Content=contents[i],Payment=d.Payments[i%d.Payments.Count].Name,Note="動作確認用のサンプル",UpdatedAt=DateTime.UtcNow.ToString("o")});
      d.Budgets.Add(new Budget{Month=now.ToString("yyyy-MM"),Category="全体",Amount=100000});
      d.Budgets.Add(new Budget{Month=now.ToString("yyyy-MM"),Category="遊ぶお金",Amount=15000});
      store.Save();
    }
  }
}
