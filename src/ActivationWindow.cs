/*
 * Runs the first-start activation dialog: the typed serial becomes a request text through
 * Licensing.Request, which can be shown, saved or copied; a returned code, pasted or loaded from a
 * file, goes to Licensing.Install; or a backup is restored through BackupService. Each success
 * closes with DialogResult OK, and every button action runs through Safe, so a failure shows a
 * message and leaves the window open.
 */
namespace HouseholdLedger;
using System; using System.Drawing; using System.IO; using System.Windows.Forms;
public sealed class ActivationWindow:Form{
 readonly LedgerStore store; readonly InAppHelp tips; TextBox number,request,code; Label message;
 /// <summary>
 /// The static scale stays for the rest of the process, so every later themed control, not just
 /// this window's, is drawn larger.
 /// </summary>
 public ActivationWindow(LedgerStore value){ store=value; Theme.UiScale=1.1f;
  Text="はじめの一冊 — ライセンス認証";Font=new Font("Yu Gothic UI",11F);BackColor=Theme.Background;ForeColor=Theme.Ink;
  StartPosition=FormStartPosition.CenterScreen;ClientSize=new Size(880,780);MinimumSize=new Size(780,720);AutoScaleMode=AutoScaleMode.Dpi;MaximizeBox=false;
  tips=new InAppHelp(this); using(Stream icon=typeof(MainForm).Assembly.GetManifestResourceStream("HouseholdLedger.app.ico")) if(icon!=null)Icon=new Icon(icon);
  var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(28),ColumnCount=1,AutoScroll=true};root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  Add(root,Theme.Label("はじめの一冊へ、ようこそ",20,true));Add(root,Wrapped("1ライセンスにつき1台のPCで使えます。初回だけ、販売元のCalteVelから、このPC専用の利用許可を受け取ります。通常の家計簿はインターネット接続なしで使えます。"));
  Add(root,Theme.Label("① CalteVelから発行されたシリアル番号を入力",12,true));number=Theme.TextBox();number.MaxLength=33;number.AccessibleName="購入時のライセンス番号";number.Height=34;number.Dock=DockStyle.Top;Add(root,number);tips.SetToolTip(number,"ライセンス番号","販売元がCalteVelから発行したシリアル番号です。旧版のCCL番号も使用できます。PC番号と一緒に販売元へ伝えます。");
  var prepare=Theme.Button("認証依頼を作る",true);var save=Theme.Button("依頼ファイルを保存");var copy=Theme.Button("認証依頼をコピー");
  // Each request button rebuilds the text from the current serial, so saved or copied text always
  // matches what is typed; request and message are assigned further down but only read once a
  // click runs.
  prepare.Click+=(s,e)=>Safe(()=>request.Text=Licensing.Request(number.Text));
  save.Click+=(s,e)=>Safe(()=>{request.Text=Licensing.Request(number.Text);using var d=new SaveFileDialog{Title="販売元に渡す認証依頼",Filter="認証依頼|*.ccrequest",FileName="はじめの一冊_認証依頼.ccrequest"};if(d.ShowDialog(this)==DialogResult.OK)File.WriteAllText(d.FileName,request.Text,new System.Text.UTF8Encoding(false));});
  copy.Click+=(s,e)=>Safe(()=>{request.Text=Licensing.Request(number.Text);Clipboard.SetText(request.Text);message.Text="認証依頼をコピーしました。購入した窓口から販売元へお送りください。";});
  Add(root,Actions(prepare,save,copy));request=Box(78,true);request.AccessibleName="販売元に渡す認証依頼";Add(root,request);
  Add(root,Wrapped("② 作成した認証依頼を、購入した窓口から販売元へ送ってください。PC番号は機器情報から作った識別用の文字列です。家計簿の内容は含みません。",10));
  Add(root,Theme.Label("③ 受け取った認証ファイルを開く／コードを貼り付ける",12,true));code=Box(82,false);code.MaxLength=20000;code.AccessibleName="販売元から受け取った認証コード";Add(root,code);
  var open=Theme.Button("認証ファイルを開く");var start=Theme.Button("このPCで使い始める",true);
  // Loading a file activates at once; if Install throws, the loaded text stays in the box for
  // another try.
  open.Click+=(s,e)=>Safe(()=>{using var p=new OpenFileDialog{Title="販売元から受け取った認証ファイル",Filter="ライセンス|*.cclicense"};if(p.ShowDialog(this)==DialogResult.OK){code.Text=File.ReadAllText(p.FileName,System.Text.Encoding.UTF8);ActivateLicense();}});
  start.Click+=(s,e)=>Safe(ActivateLicense);Add(root,Actions(open,start));
  Add(root,Theme.Label("再インストールした方",12,true));Add(root,Wrapped("同じPCなら、以前の認証ファイルをもう一度使えます。ライセンスを含むバックアップがあれば、認証と家計簿を一緒に戻せます。",11));var restore=Theme.Button("バックアップから戻して開く");
  // The backup is read first so its record count can be shown; answering No returns before
  // anything is restored, and success closes with OK just like an activation.
  restore.Click+=(s,e)=>Safe(()=>{using var p=new OpenFileDialog{Title="家計簿のバックアップを選ぶ",Filter="家計簿バックアップ|*.json"};if(p.ShowDialog(this)==DialogResult.OK){var payload=BackupService.Read(p.FileName);if(MessageBox.Show(this,"記録 "+payload.Data.Expenses.Count+"件を復元します。現在の記録は復元前ファイルに残します。\n\nこのPC用ライセンスを含むバックアップが必要です。復元しますか？","再インストールからの復元",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;BackupService.Restore(store,payload);DialogResult=DialogResult.OK;Close();}});Add(root,Actions(restore));
  message=Wrapped("GalbeRel AISystem",10);Add(root,message);Controls.Add(root);}
 void ActivateLicense(){Licensing.Install(store,code.Text);DialogResult=DialogResult.OK;Close();}
 /// <summary>
 /// Catches every exception from a button action and shows its message, so no failure closes the
 /// window.
 /// </summary>
 void Safe(Action action){try{action();}catch(Exception x){MessageBox.Show(this,x.Message,"確認してください",MessageBoxButtons.OK,MessageBoxIcon.Information);}}
 /// <summary>
 /// A maximum height of 0 means unlimited, so the label wraps at 790 pixels and grows downward.
 /// </summary>
 internal static Label Wrapped(string text,int size=11){var l=Theme.Label(text,size);l.MaximumSize=new Size(790,0);l.AutoSize=true;return l;}
 internal static TextBox Box(int height,bool readOnly){return new TextBox{Multiline=true,ReadOnly=readOnly,WordWrap=true,ScrollBars=ScrollBars.Vertical,Height=height,Dock=DockStyle.Top,BorderStyle=BorderStyle.FixedSingle,BackColor=Color.White,ForeColor=Theme.Ink,Margin=new Padding(0,5,0,7)};}
 internal static FlowLayoutPanel Actions(params Control[] controls){var p=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Top,WrapContents=true,Margin=new Padding(0,3,0,7)};p.Controls.AddRange(controls);return p;}
 /// <summary>
 /// RowCount++ yields the old count as the new row index, so with rows 0 to 2 filled the control
 /// lands in row 3; the column is added only when the panel has none.
 /// </summary>
 internal static void Add(TableLayoutPanel root,Control c){if(root.ColumnStyles.Count==0)root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));int row=root.RowCount++;root.RowStyles.Add(new RowStyle(SizeType.AutoSize));if(c is Label)c.Dock=DockStyle.Top;root.Controls.Add(c,0,row);}
 protected override void Dispose(bool disposing){if(disposing)tips.Dispose();base.Dispose(disposing);}}
