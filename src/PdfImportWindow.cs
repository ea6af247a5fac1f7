/*
 * Reads a past household-ledger PDF on this PC with WinPdfReader (text and scanned PDFs alike), turns
 * each line that carries a date and an amount into a PdfImportRow, lets the user check and correct
 * the rows, and registers the ticked ones as expenses in one store.Change. Nothing is sent outside
 * this PC. A row's Key is stable for the same line of the same file and becomes the expense's
 * ImportKey, so importing the same file again adds nothing. The dialog result is OK when something
 * was added.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace HouseholdLedger{
public sealed class PdfImportWindow:Form{readonly LedgerStore store;readonly TextBox path=Theme.TextBox();readonly NumericUpDown first=new NumericUpDown{Minimum=1,Maximum=9999,Value=1,Width=90},last=new NumericUpDown{Minimum=1,Maximum=9999,Value=9999,Width=90};readonly DataGridView grid=Theme.Grid();readonly Label progress=Theme.Label("PDFを選んで「読み取る」を押してください。",10);readonly Button read=Theme.Button("読み取る",true),cancel=Theme.Button("中止する");CancellationTokenSource reading;bool added;
 static readonly string[] DateFormats={"yyyy-MM-dd","yyyy-M-d","yyyy/M/d","yyyy.M.d","yyyy年M月d日"};
 public PdfImportWindow(LedgerStore value){store=value;Text="過去のPDFを取り込む";Font=new Font("Yu Gothic UI",10*Theme.UiScale);BackColor=Theme.Background;StartPosition=FormStartPosition.CenterParent;ClientSize=new Size(1120,720);MinimumSize=new Size(940,600);ShowInTaskbar=false;HistoricalUi.ScaleGrid(grid);var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(22),ColumnCount=1,RowCount=6};for(int i=0;i<6;i++)root.RowStyles.Add(new RowStyle(i==4?SizeType.Percent:SizeType.AutoSize,i==4?100:0));root.Controls.Add(Theme.Label("過去の家計簿PDFを読み取って登録",16,true),0,0);var intro=Theme.Label("このPC内で文字を読み取ります。AIへの送信は行いません。日付と金額のある行を一覧にします。内容を確認・修正し、登録する行にチェックを付けてから「登録する」を押してください。",10);intro.MaximumSize=new Size(1060,0);root.Controls.Add(intro,0,1);
  path.Dock=DockStyle.None;path.Width=520;path.AccessibleName="PDFファイル";first.AccessibleName="最初のページ";last.AccessibleName="最後のページ";var choose=Theme.Button("PDFを選ぶ");cancel.Enabled=false;root.Controls.Add(ActivationWindow.Actions(path,choose,Theme.Label("ページ",9),first,Theme.Label("～",9),last,read,cancel),0,2);root.Controls.Add(progress,0,3);
  grid.ReadOnly=false;grid.Columns.Add(new DataGridViewCheckBoxColumn{Name="include",HeaderText="登録",FillWeight=7});Theme.Column(grid,"page","ページ",7,false);Theme.Column(grid,"date","日付",13,false);Theme.Column(grid,"content","購入内容",20,false);Theme.Column(grid,"merchant","店名",16,false);grid.Columns.Add(new DataGridViewComboBoxColumn{Name="category",HeaderText="使い道",FillWeight=13,FlatStyle=FlatStyle.Flat});grid.Columns.Add(new DataGridViewComboBoxColumn{Name="payment",HeaderText="支払い方法",FillWeight=13,FlatStyle=FlatStyle.Flat});Theme.Column(grid,"amount","金額",11,true);Theme.Column(grid,"warning","確認",14,false);grid.Columns["page"].ReadOnly=true;grid.Columns["warning"].ReadOnly=true;root.Controls.Add(grid,0,4);
  var register=Theme.Button("登録する",true);var back=Theme.Button("閉じる");root.Controls.Add(ActivationWindow.Actions(register,back),0,5);Controls.Add(root);
  choose.Click+=(s,e)=>{using(var d=new OpenFileDialog{Title="過去の家計簿PDFを選ぶ",Filter="PDFファイル|*.pdf"})if(d.ShowDialog(this)==DialogResult.OK)path.Text=d.FileName;};
  read.Click+=async(s,e)=>await Read();cancel.Click+=(s,e)=>{if(reading!=null)reading.Cancel();};register.Click+=(s,e)=>Safe(Register);back.Click+=(s,e)=>Close();
  FormClosing+=(s,e)=>{if(reading!=null)reading.Cancel();DialogResult=added?DialogResult.OK:DialogResult.Cancel;};}
 void Safe(Action action){try{action();}catch(Exception error){MessageBox.Show(this,error.Message,"確認してください",MessageBoxButtons.OK,MessageBoxIcon.Information);}}
 /// <summary>
 /// Reads the chosen pages on a worker thread, showing WinPdfReader's progress text; 中止する cancels
 /// between pages, and a failure is shown as its message.
 /// </summary>
 async Task Read(){try{if(!File.Exists(path.Text))throw new InvalidOperationException("読み取るPDFファイルを選んでください。");read.Enabled=false;cancel.Enabled=true;reading=new CancellationTokenSource();var report=new Progress<string>(t=>progress.Text=t);string file=path.Text,hash=ReleaseProtocol.FileHash(file);int from=(int)first.Value,to=(int)last.Value;var token=reading.Token;var pages=await Task.Run(()=>WinPdfReader.Read(file,from,to,report,token));ShowRows(Rows(store.Data,hash,pages));}
  catch(OperationCanceledException){progress.Text="読み取りを中止しました。";}catch(Exception error){progress.Text="読み取れませんでした。";MessageBox.Show(this,error.Message,"確認してください",MessageBoxButtons.OK,MessageBoxIcon.Information);}finally{read.Enabled=true;cancel.Enabled=false;reading=null;}}
 void ShowRows(List<PdfImportRow> rows){grid.Rows.Clear();var categories=new[]{""}.Concat(store.Data.Categories).Cast<object>().ToArray();var payments=store.Data.Payments.Select(p=>p.Name).Cast<object>().ToArray();((DataGridViewComboBoxColumn)grid.Columns["category"]).Items.Clear();((DataGridViewComboBoxColumn)grid.Columns["category"]).Items.AddRange(categories);((DataGridViewComboBoxColumn)grid.Columns["payment"]).Items.Clear();((DataGridViewComboBoxColumn)grid.Columns["payment"]).Items.AddRange(payments);
  foreach(var r in rows){int i=grid.Rows.Add(r.Include,r.Page,r.Date,r.Content,r.Merchant,r.Category,r.Payment,r.Amount,r.Warning);grid.Rows[i].Tag=r;grid.Rows[i].Cells["date"].ToolTipText=r.Raw;}
  progress.Text=rows.Count==0?"日付と金額のある行が見つかりませんでした。":rows.Count+"行を読み取りました。内容を確認して「登録する」を押してください。";}
 /// <summary>
 /// Reads the grid back into its rows, so the user's corrections are what gets registered.
 /// </summary>
 List<PdfImportRow> Edited(){grid.EndEdit();var rows=new List<PdfImportRow>();foreach(DataGridViewRow g in grid.Rows){var r=(PdfImportRow)g.Tag;r.Include=Convert.ToBoolean(g.Cells["include"].Value);r.Date=Convert.ToString(g.Cells["date"].Value).Trim();r.Content=Convert.ToString(g.Cells["content"].Value).Trim();r.Merchant=Convert.ToString(g.Cells["merchant"].Value).Trim();r.Category=Convert.ToString(g.Cells["category"].Value);r.Payment=Convert.ToString(g.Cells["payment"].Value);r.Amount=Convert.ToString(g.Cells["amount"].Value).Trim();rows.Add(r);}return rows;}
 /// <summary>
 /// Refuses, naming them, rows whose date, amount, use or payment cannot be read; otherwise adds
 /// the ticked rows whose key is not in the ledger yet and tells what was added and skipped.
 /// </summary>
 void Register(){var chosen=Edited().Where(r=>r.Include).ToList();if(chosen.Count==0)throw new InvalidOperationException("登録する行にチェックを付けてください。");var bad=chosen.Where(r=>!ParseDate(r.Date).HasValue||!TryYen(r.Amount)||!store.Data.Categories.Contains(r.Category)||!store.Data.Payments.Any(p=>p.Name==r.Payment)).ToList();if(bad.Count>0)throw new InvalidOperationException("日付・金額・使い道・支払い方法を確認してください：\n"+string.Join("\n",bad.Take(10).Select(r=>r.Page+"ページ　"+r.Date+"　"+r.Content+"　"+r.Amount))+(bad.Count>10?"\nほか"+(bad.Count-10)+"行":""));
  var known=new HashSet<string>(store.Data.Expenses.Select(e=>e.ImportKey).Where(k=>!string.IsNullOrEmpty(k)));var fresh=chosen.Where(r=>known.Add(r.Key)).ToList();
  store.Change(d=>d.Expenses.AddRange(fresh.Select(r=>new Expense{Id=Guid.NewGuid().ToString("N"),Date=ParseDate(r.Date).Value.ToString("yyyy-MM-dd"),Amount=LedgerMath.ParseYen(r.Amount),Payment=r.Payment,SecondaryPayment="",Category=r.Category,Content=r.Content,Merchant=r.Merchant,Note="PDFから取り込み",ImportKey=r.Key,UpdatedAt=DateTime.UtcNow.ToString("o")})));
  if(fresh.Count>0)added=true;progress.Text=fresh.Count+"件を登録しました。登録済みの"+(chosen.Count-fresh.Count)+"件は追加しませんでした。";MessageBox.Show(this,progress.Text,"PDFの取り込み",MessageBoxButtons.OK,MessageBoxIcon.Information);if(added)Close();}
 static bool TryYen(string text){try{LedgerMath.ParseYen(text);return true;}catch(InvalidOperationException){return false;}}
 public static DateTime? ParseDate(string text){DateTime d;var t=Regex.Replace((text??"").Normalize(NormalizationForm.FormKC),@"\s","");return DateTime.TryParseExact(t,DateFormats,CultureInfo.InvariantCulture,DateTimeStyles.None,out d)?d:(DateTime?)null;}
 /// <summary>
 /// Turns every page's lines into rows; lines without a date and an amount are left out.
 /// </summary>
 public static List<PdfImportRow> Rows(LedgerData data,string fileHash,IEnumerable<PdfTextPage> pages){var rows=new List<PdfImportRow>();foreach(var page in pages){var lines=page.Text.Split(new[]{"\r\n","\n"},StringSplitOptions.None);for(int i=0;i<lines.Length;i++){var r=Row(data,fileHash,page.Page,i,lines[i]);if(r!=null)rows.Add(r);}}return rows;}
 /// <summary>
 /// The first date (year, month and day) starts the row and the last amount after it ends it; the
 /// text columns between them become content and shop, a date's own column keeping any text after
 /// the date. The use is proposed from past records, else left for the user with a warning, and the
 /// first payment method is taken. Key hashes the file, page, line number and line.
 /// </summary>
 public static PdfImportRow Row(LedgerData data,string fileHash,int page,int line,string raw){var columns=(raw??"").Normalize(NormalizationForm.FormKC).Split('\t').Select(c=>c.Trim()).Where(c=>c.Length>0).ToList();
  int at=-1;Match date=null;DateTime? day=null;for(int i=0;i<columns.Count&&at<0;i++){var m=Regex.Match(columns[i],@"(\d{4})\s*[/\-.年]\s*(\d{1,2})\s*[/\-.月]\s*(\d{1,2})\s*日?");if(m.Success&&(day=ParseDate(m.Groups[1].Value+"-"+m.Groups[2].Value+"-"+m.Groups[3].Value)).HasValue){at=i;date=m;}}if(at<0)return null;
  var rest=columns[at].Substring(date.Index+date.Length).Trim();var texts=new List<string>();if(rest.Length>0)texts.Add(rest);int end=-1;for(int i=columns.Count-1;i>at&&end<0;i--)if(Regex.IsMatch(columns[i],@"^[¥\\]?\s*(\d{1,3}(,\d{3})+|\d+)\s*円?$"))end=i;if(end<0)return null;texts.AddRange(columns.Skip(at+1).Take(end-at-1));
  var content=texts.Count>0?texts[0]:"";var merchant=string.Join(" ",texts.Skip(1));var found=HistoryMatcher.Find(data,content,merchant,null).FirstOrDefault();
  return new PdfImportRow{Page=page,Date=day.Value.ToString("yyyy-MM-dd"),Content=content,Merchant=merchant,Category=found==null?"":found.Category,Payment=data.Payments[0].Name,Amount=Regex.Replace(columns[end],@"[^\d,]",""),Raw=raw,Key=ReleaseProtocol.Hash(Encoding.UTF8.GetBytes(fileHash+"|"+page+"|"+line+"|"+raw)),Warning=found==null?"使い道を選んでください":""};}
}}
