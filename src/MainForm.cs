/*
 * Builds the ledger's main window: a header with a help toggle, six button pages and a status
 * footer, all reading and writing settings through the shared store. The constructor stops at once
 * when a license is required but missing. Otherwise it builds each page, then loads items, data,
 * help state and display settings in a fixed order. Backup settings are edited in controls but
 * take effect only after they are saved, and an automatic backup runs after the close prompt lets
 * the window close. Help popups, help buttons and CSV export all go through shared helpers that
 * report any error in a dialog.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace HouseholdLedger {
public sealed partial class MainForm : Form {
 /// <summary>
 /// Writes the rows picked by the current filter and fiscal start month as CSV, one row per value,
 /// each cell passed through CsvCell. The item name comes from First, so a value whose ItemId has
 /// no item throws; Safe then shows the message and no file is written. Amounts are written as
 /// whole numbers with no separators. The UTF-8 encoding is created with a byte order mark so
 /// readers can detect the encoding.
 /// </summary>
 void ExportPastCsv(){Safe(delegate{using(var dialog=new SaveFileDialog{Title="表示中の過去の金額をCSVで保存",Filter="CSVファイル|*.csv",FileName="家計簿_過去の手入力.csv"}){if(dialog.ShowDialog(this)==DialogResult.OK){var result=PastReporting.Select(store.Data,ReadFilter(false),store.Settings.FiscalStartMonth);StringBuilder csv=new StringBuilder("対象期間,開始日,月数,比較項目,金額,メモ\r\n");foreach(HistoricalAmount v in result.Values)csv.AppendLine(string.Join(",",new[]{HistoricalComparison.Period(v),v.Start,v.Months.ToString(),store.Data.HistoricalItems.First(i=>i.Id==v.ItemId).Name,v.Amount.ToString("0"),v.Note}.Select(CsvCell)));File.WriteAllText(dialog.FileName,csv.ToString(),new UTF8Encoding(true));SetStatus("表示中の過去の金額をCSVに保存しました。");}}});}
 public MainForm(LedgerStore value){
  // Throws before any control is created, so an unactivated copy never gets a window.
  if(Licensing.Required && !Licensing.IsActivated(value))throw new InvalidOperationException("このPCのライセンス認証が必要です。");
  // The store is assigned before any page is built, because the builders and the help toggle read
  // its settings.
  Theme.UiScale=1f; store=value; tips=new InAppHelp(this); Text="家計簿  はじめの一冊  v1.3.0"+(Licensing.Required?"":"（認証なし版）");Font=new Font("Yu Gothic UI",10F);BackColor=Theme.Background;ForeColor=Theme.Ink;
  // The icon is cloned because the loaded one is disposed when the using block ends. A missing
  // resource keeps the default icon.
  using(Stream iconStream=typeof(MainForm).Assembly.GetManifestResourceStream("HouseholdLedger.app.ico")){if(iconStream!=null){using(Icon loaded=new Icon(iconStream,new Size(32,32)))Icon=(Icon)loaded.Clone();}}
  StartPosition=FormStartPosition.CenterScreen;ClientSize=new Size(1220,860);MinimumSize=new Size(1040,740);AutoScaleMode=AutoScaleMode.Dpi;
  // Three rows: a 110 px header, a body that takes the rest of the height, and a 30 px footer.
  TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Margin=Padding.Empty};root.RowStyles.Add(new RowStyle(SizeType.Absolute,110));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,30));
  TableLayoutPanel hero=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Padding=new Padding(25,13,25,12),BackColor=Color.White};hero.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));hero.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,225));
  FlowLayoutPanel titles=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(0,5,0,0)};titles.Controls.Add(Theme.Label("はじめの一冊",21,true));titles.Controls.Add(Theme.Label("毎日の支出を、わかりやすく。",10,false));
  TableLayoutPanel heroLeft=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};heroLeft.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,96));heroLeft.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));GentleArt wallet=new GentleArt("wallet"){Dock=DockStyle.Fill};heroLeft.Controls.Add(wallet,0,0);heroLeft.Controls.Add(titles,1,0);hero.Controls.Add(heroLeft,0,0);
  // Each change writes the flag into settings, applies it and saves it at once. A save failure is
  // shown through Error.
  helpSwitch=new SoftToggle{Appearance=Appearance.Button,FlatStyle=FlatStyle.Flat,TextAlign=ContentAlignment.MiddleCenter,Dock=DockStyle.Fill,Checked=store.Settings.HelpEnabled,Margin=new Padding(0,9,0,9),Cursor=Cursors.Hand};helpSwitch.FlatAppearance.BorderColor=Theme.Line;helpSwitch.AccessibleName="説明の小窓 ON OFF";helpSwitch.CheckedChanged+=delegate{store.Settings.HelpEnabled=helpSwitch.Checked;ApplyHelp();try{store.SaveSettings(false);SetStatus(helpSwitch.Checked?"説明の小窓をONにしました。項目名や入力欄にマウスを重ねてください。":"説明の小窓をOFFにしました。");}catch(Exception ex){Error(ex);}};hero.Controls.Add(helpSwitch,1,0);root.Controls.Add(hero,0,0);
  // Pages are added in this order, so their indexes are fixed; the report page is index 2, which
  // the tab handler below relies on.
  tabs=new ButtonPages{PrimaryFirst=true,Dock=DockStyle.Fill,Padding=new Point(20,10),Margin=new Padding(18,15,18,8),Font=new Font("Yu Gothic UI",10F)}; BuildEntry(Tab("入力する")); BuildHistory(Tab("履歴を見る"));BuildReport(Tab("集計・グラフ"));BuildComparison(Tab("月・年度の比較"));BuildBudget(Tab("予算と残り"));BuildSettingsHub(Tab("設定"));root.Controls.Add(tabs,0,1);
  status=Theme.Label("このPCに保存します。AI接続は未設定でも使えます。",9,false);status.Dock=DockStyle.Fill;status.Padding=new Padding(20,0,0,0);TableLayoutPanel footer=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));footer.Controls.Add(status,0,0);Label attribution=Theme.Label("DorriTro",8,false);attribution.ForeColor=Theme.Muted;attribution.Margin=new Padding(12,5,22,5);footer.Controls.Add(attribution,1,0);root.Controls.Add(footer,0,2);
  // The timer stops itself before refreshing, so each start gives exactly one suggestion refresh.
  // The report is rebuilt only when its page is selected. The close handler cancels when unsaved
  // input exists and the user does not answer Yes, unless updateClosing is set. ApplyHelp runs
  // after all pages are built, so every help button is already in the list it hides or shows.
  Controls.Add(root);historyTimer.Tick+=delegate{historyTimer.Stop();RefreshSuggestions();};tabs.SelectedIndexChanged+=delegate{tips.Hide();if(tabs.SelectedIndex==2)RefreshReport();};FormClosing+=delegate(object sender,FormClosingEventArgs e){if(dirty && !updateClosing && MessageBox.Show(this,"入力中の内容はまだ保存していません。保存せずに閉じますか？","入力中の内容",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)e.Cancel=true;};SetupTableHelp();RefreshItems();RefreshAll();ApplyHelp();ResetEntry();ApplyDisplay();ConnectUpdates();
 }
 /// <summary>
 /// Needs tabs to be assigned first; each page is added right away and returned for its builder to
 /// fill.
 /// </summary>
 ButtonPage Tab(string name){ButtonPage page=new ButtonPage(name){BackColor=Theme.Background,Padding=new Padding(16),ToolTipText=name+"の画面です。選ぶと、この画面に切り替わります。"};tabs.TabPages.Add(page);return page;}
 /// <summary>
 /// status is created only after the pages are built, so calls made while building are ignored.
 /// </summary>
 void SetStatus(string text){if(status!=null)status.Text=text;}
 void Error(Exception ex){MessageBox.Show(this,ex.Message,"確認してください",MessageBoxButtons.OK,MessageBoxIcon.Information);}
 /// <summary>
 /// Any exception from the action is shown as an information dialog and is not rethrown.
 /// </summary>
 void Safe(Action action){try{action();}catch(Exception ex){Error(ex);}}
 void Help(string title,string text){tips.ShowNow(this,title,text,true);}
 void AttachHelp(Control target,string title,string text){tips.SetToolTip(target,title,text);target.AccessibleDescription=text;}
 /// <summary>
 /// Each button is kept in helpButtons so ApplyHelp can hide it when help is off. TabStop is false
 /// so keyboard focus skips it.
 /// </summary>
 Button MakeHelpButton(string title,string text){SoftButton button=new SoftButton{Text="i",Width=29,Height=29,FlatStyle=FlatStyle.Flat,BackColor=Theme.Pale,ForeColor=Theme.Accent,Cursor=Cursors.Hand,Margin=new Padding(8,4,0,4)};button.FlatAppearance.BorderSize=0;button.AccessibleName=title+"の説明";button.Cursor=Cursors.Help;button.TabStop=false;helpButtons.Add(button);tips.SetToolTip(button,title+"\n"+text);return button;}
 /// <summary>
 /// helpMode uses index 0 for ON and 1 for OFF, and is skipped while it is null or has no items.
 /// Cell tooltips are switched off on every grid, nested ones included, whatever the setting.
 /// </summary>
 void ApplyHelp(){bool on=store.Settings.HelpEnabled;tips.Active=on;foreach(Button button in helpButtons)button.Visible=on;helpSwitch.Text="説明の小窓："+(on?"ON":"OFF");helpSwitch.BackColor=on?Theme.Pale:Color.White;helpSwitch.ForeColor=on?Theme.Accent:Theme.Muted;if(helpMode!=null && helpMode.Items.Count>0)helpMode.SelectedIndex=on?0:1;foreach(DataGridView grid in AllControls(this).OfType<DataGridView>())grid.ShowCellToolTips=false;}
 /// <summary>
 /// A null text gives a plain heading with no popup and no help button.
 /// </summary>
 FlowLayoutPanel Heading(string title,string text){FlowLayoutPanel panel=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,WrapContents=false,Margin=new Padding(0,0,0,12)};Label lab=Theme.Label(title,15,true);panel.Controls.Add(lab);if(text!=null){AttachHelp(lab,title,text);panel.Controls.Add(MakeHelpButton(title,text));}return panel;}
 /// <summary>
 /// Three columns: 120 px labels, a middle column that takes the remaining width, and a 38 px last
 /// column.
 /// </summary>
 TableLayoutPanel FormTable(){TableLayoutPanel t=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=3};t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,120));t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,38));return t;}
 void BuildBackupSettings(ButtonPage tab){
  // The listed contents include the license only when licensing is required.
  TableLayoutPanel panel=Vertical();Stack(panel,Heading("大切な記録を、アプリの外にも保存","通常どおりアプリを閉じる時に、保存済みの記録・項目・予算・表示設定"+(Licensing.Required?"・ライセンス":"")+"をまとめて保存します。入力途中の内容とAI接続用キーは含みません。停電や強制終了時は実行できないため、必要な時は「今すぐバックアップ」も使ってください。"),false);
  Label hint=Theme.Label("終了時に「最終バックアップ.json」を更新し、日付付きのファイルも残します。\nアプリを削除しても残るよう、保存先はアプリのフォルダーの外にしてください。",11,false);hint.MaximumSize=new Size(980,0);Stack(panel,hint,false);
  TableLayoutPanel form=FormTable();form.MaximumSize=new Size(1000,0);
  // Index 0 is ON and index 1 is OFF; the backup button and SaveBackupSettings compare against
  // this order.
  backupMode=Theme.Combo();FillCombo(backupMode,new[]{"ON：終了時に保存","OFF：手動で保存"},store.Settings.AutoBackupEnabled?"ON：終了時に保存":"OFF：手動で保存");Field(form,"自動バックアップ",RadioChoices(backupMode,null,false),"ONは通常終了時に、最後に保存した内容をバックアップします。OFFでも「今すぐバックアップ」は使えます。選んだ後に「バックアップ設定を保存」を押します。",62);
  backupDirectory=ActivationWindow.Box(62,true);backupDirectory.ScrollBars=ScrollBars.None;backupDirectory.Text=BackupService.DirectoryFor(store);backupDirectory.AccessibleName="バックアップ先フォルダー";Field(form,"保存先",backupDirectory,"保存する場所です。標準はドキュメント内のDorriTro／家計簿バックアップです。外付けドライブを選ぶ場合は、アプリを閉じる時も接続しておきます。",78);
  Stack(panel,form,false);
  // Starts in the Documents folder when the current text is not an existing folder. The choice
  // only changes the text box, in the form returned by ValidateDirectory, and is kept only after
  // saving.
  Button choose=Theme.Button("保存先を選ぶ",false);choose.Click+=delegate{Safe(delegate{using(var dialog=new FolderBrowserDialog{Description="アプリのフォルダーの外に、バックアップ先を選んでください。",SelectedPath=Directory.Exists(backupDirectory.Text)?backupDirectory.Text:Environment.GetFolderPath(Environment.SpecialFolder.Personal),ShowNewFolderButton=true}){if(dialog.ShowDialog(this)==DialogResult.OK)backupDirectory.Text=BackupService.ValidateDirectory(store,dialog.SelectedPath);}});};
  Button useStandard=Theme.Button("標準の保存先に戻す",false);useStandard.Click+=delegate{backupDirectory.Text=BackupService.DefaultDirectory;};
  Button save=Theme.Button("バックアップ設定を保存",true);save.Click+=delegate{SaveBackupSettings();};
  // Refuses while the folder text or the ON/OFF choice differs from the saved settings, so a
  // manual backup always goes to the saved folder. The path it returns is shown in the status bar.
  Button now=Theme.Button("今すぐバックアップ",true);now.Click+=delegate{Safe(delegate{if(backupDirectory.Text!=BackupService.DirectoryFor(store) || backupMode.SelectedIndex!=(store.Settings.AutoBackupEnabled?0:1))throw new InvalidOperationException("変更した保存先・ON／OFFを先に「バックアップ設定を保存」で確定してください。");string path=BackupService.Automatic(store);RefreshBackupState();SetStatus("バックアップを保存しました："+path);});};
  Button custom=Theme.Button("名前を付けて保存",false);custom.Click+=delegate{Backup();};
  Button restore=Theme.Button("バックアップから復元",false);restore.Click+=delegate{Restore();};
  Stack(panel,Actions(choose,useStandard),false);Stack(panel,Actions(save),false);
  backupState=Theme.Label("",11,false);backupState.MaximumSize=new Size(970,0);Stack(panel,backupState,false);
  Label warning=Theme.Label("保存先の変更は保存ボタンで確定します。日付付きの過去分は自動削除しません。\nバックアップは暗号化していません。共用PCなどでは、自分だけが開ける場所で保管してください。",10,false);warning.MaximumSize=new Size(970,0);Stack(panel,warning,false);
  // The panel fills the page and the backup buttons sit in an auto-sized row under it. The state
  // label exists by now, so the refresh fills it.
  FlowLayoutPanel actions=Actions(now,custom,restore);TableLayoutPanel page=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2};page.RowStyles.Add(new RowStyle(SizeType.Percent,100));page.RowStyles.Add(new RowStyle(SizeType.AutoSize));page.Controls.Add(panel,0,0);page.Controls.Add(actions,0,1);tab.Controls.Add(page);RefreshBackupState();
 }
 /// <summary>
 /// The folder is validated and checked before anything changes. The settings are snapshotted as
 /// JSON so a failed save can restore them and rethrow the error to Safe. The text box shows the
 /// validated folder only after the save succeeds.
 /// </summary>
 void SaveBackupSettings(){Safe(delegate{string directory=BackupService.ValidateDirectory(store,backupDirectory.Text);BackupService.CheckDirectory(store,directory);string before=Json.Write(store.Settings);try{store.Settings.BackupDirectory=directory;store.Settings.AutoBackupEnabled=backupMode.SelectedIndex==0;store.SaveSettings(false);}catch{store.Settings=Json.Read<Preferences>(before);throw;}backupDirectory.Text=directory;RefreshBackupState();SetStatus("バックアップ設定を保存しました。");});}
 /// <summary>
 /// Returns at once until the label exists. A blank last-backup time shows a "none yet" line, and a
 /// null path shows an empty line.
 /// </summary>
 void RefreshBackupState(){if(backupState==null)return;backupState.Text="保存済みの設定：終了時の自動バックアップ "+(store.Settings.AutoBackupEnabled?"ON":"OFF")+"\n最終保存："+(string.IsNullOrWhiteSpace(store.Settings.LastBackupAt)?"まだありません":store.Settings.LastBackupAt)+"\n"+(store.Settings.LastBackupPath??"");}
 void BuildLicenseSettings(ButtonPage tab){
  // Builds without licensing get the information page instead.
  if(!Licensing.Required){BuildLicenseFreeInfo(tab);return;}
  TableLayoutPanel panel=Vertical();Stack(panel,Heading("ライセンスと、入れ直す時の案内","1ライセンスにつき1台のPCで使えます。同じPCでの再インストールでは、以前の認証ファイルまたはライセンス付きバックアップを再利用できます。PC交換時は販売元へ再発行をご依頼ください。"),false);
  // The label is created before the refresh, because RefreshLicenseState does nothing while it is
  // null.
  licenseState=Theme.Label("",13,true);licenseState.MaximumSize=new Size(980,0);Stack(panel,licenseState,false);RefreshLicenseState();
  TextBox machine=ActivationWindow.Box(68,true);machine.Text=Licensing.MachineId;machine.AccessibleName="このPCの番号";Stack(panel,Theme.Label("このPCの番号",11,true),false);Stack(panel,machine,false);
  Button copy=Theme.Button("ライセンス番号をコピー",false);copy.Click+=delegate{Safe(delegate{Clipboard.SetText(Licensing.Current(store).LicenseNumber);});};
  // Copies the text of the license file at Licensing.PathFor into the chosen file through
  // AtomicWrite. The default file name is the license number.
  Button export=Theme.Button("認証ファイルを保存",true);export.Click+=delegate{Safe(delegate{using(var dialog=new SaveFileDialog{Filter="ライセンス|*.cclicense",FileName=Licensing.Current(store).LicenseNumber+".cclicense"}){if(dialog.ShowDialog(this)==DialogResult.OK)LedgerStore.AtomicWrite(dialog.FileName,File.ReadAllText(Licensing.PathFor(store),Encoding.UTF8));}});};
  Button readme=Theme.Button("はじめにお読みくださいを開く",false);readme.Click+=delegate{Safe(delegate{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(ProductRuntime.Root,"はじめにお読みください.txt")){UseShellExecute=true});});};
  Stack(panel,Actions(copy,export,readme),false);Label recover=Theme.Label("アプリを誤って削除した場合\n① 購入したアプリを入れ直します。\n② 最初の画面で「バックアップから戻して開く」を押します。\n③ 同じPC用ライセンスを含むバックアップを選ぶと、認証と家計簿を戻せます。\n\nバックアップがない場合、認証ファイルでアプリは使えますが、削除された記録は戻せません。\nPCの交換やWindowsの入れ直しでPC番号が変わった時は、購入時の番号を販売元へ伝えてください。\n\nバックアップにAIの接続用キーは含めません。必要な時に設定し直してください。",11,false);recover.MaximumSize=new Size(970,0);Stack(panel,recover,false);tab.Controls.Add(panel);
 }
 /// <summary>
 /// The backup button selects index 5 of settingsTabs, so reordering the settings pages changes
 /// where it lands.
 /// </summary>
 void BuildLicenseFreeInfo(ButtonPage tab){TableLayoutPanel panel=Vertical();Stack(panel,Heading("はじめの一冊 — 認証なし版","この版はライセンス番号の入力やPC認証を行わずに使えます。起動してそのまま記録を始められます。"),false);Stack(panel,Theme.Label("ライセンス番号：不要 ／ PC認証：不要",13,true),false);Label note=Theme.Label("入力・履歴・集計・比較・予算・PDF取込・自動バックアップを使えます。\n\nアプリを入れ直した時は「設定 → バックアップ → バックアップから復元」で記録を戻します。\n復元にも認証ファイルは必要ありません。\n\n通常の記録はアプリと同じ場所のdataフォルダーに保存します。\nアプリを誤って削除した場合に備え、バックアップ先はアプリのフォルダーの外に設定してください。\n\nAI仕分けは任意です。使う場合はインターネット接続とAPIキーの設定が必要です。\nバックアップにAIの接続用キーは含めません。必要な時に設定し直してください。",11,false);note.MaximumSize=new Size(970,0);Stack(panel,note,false);Button backup=Theme.Button("バックアップの設定へ",true);backup.Click+=delegate{settingsTabs.SelectedIndex=5;};Button readme=Theme.Button("はじめにお読みくださいを開く",false);readme.Click+=delegate{Safe(delegate{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(ProductRuntime.Root,"はじめにお読みください.txt")){UseShellExecute=true});});};Stack(panel,Actions(backup,readme),false);tab.Controls.Add(panel);}
 /// <summary>
 /// A policy of "free_perpetual" shows free permanent use. Otherwise an empty ValidUntil shows no
 /// expiry, and any other value shows that date. Any issuer other than "MotherSystem" is shown as
 /// the older individual issue.
 /// </summary>
 void RefreshLicenseState(){if(licenseState==null)return;LicensePayload license=Licensing.Current(store);licenseState.Text="認証済み ／ "+(license.UsagePolicy=="free_perpetual"?"無料・永久利用":string.IsNullOrEmpty(license.ValidUntil)?"1台用・使用期限なし":"利用期限："+license.ValidUntil)+"\n発行元："+(license.Issuer=="MotherSystem"?"MotherSystem":"旧版の個別発行")+"\nシリアル番号："+license.LicenseNumber;}
 /// <summary>
 /// Copies restored settings back into every control. Text size is found by its place in the list,
 /// so 115 gives index 2. Fiscal month 4 gives index 3. Setting helpSwitch.Checked to a new value
 /// raises its handler, which saves the settings again. ApplyDisplay runs last so the display
 /// follows the updated controls.
 /// </summary>
 void SyncRestoredSettings(){RefreshLicenseState();displayText.SelectedIndex=Array.IndexOf(new[]{100,110,115,130,150},store.Settings.TextPercent);displayContrast.SelectedIndex=store.Settings.ClearContrast?1:0;fiscalStart.SelectedIndex=store.Settings.FiscalStartMonth-1;windowMode.SelectedIndex=store.Settings.LockWindowSize?0:1;helpSwitch.Checked=store.Settings.HelpEnabled;backupMode.SelectedIndex=store.Settings.AutoBackupEnabled?0:1;backupDirectory.Text=BackupService.DirectoryFor(store);RefreshBackupState();model.Text=store.Settings.Model;ApplyDisplay();}
 /// <summary>
 /// base.OnFormClosing raises FormClosing, so the unsaved-input prompt can cancel first and no
 /// backup is made then. If the backup fails, No is the default button: Enter keeps the window
 /// open, and only Yes closes it without a backup.
 /// </summary>
 protected override void OnFormClosing(FormClosingEventArgs e){base.OnFormClosing(e);if(e.Cancel || !store.Settings.AutoBackupEnabled)return;try{BackupService.Automatic(store);}catch(Exception ex){if(MessageBox.Show(this,"自動バックアップを保存できませんでした。\n\n"+ex.Message+"\n\n家計簿の保存済みデータは残っています。保存先を確認する場合は「いいえ」でアプリに戻れます。\nバックアップなしで終了しますか？","バックアップの保存を確認",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)e.Cancel=true;}}
}
}
