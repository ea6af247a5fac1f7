/*
 * Starts the app: installs a message box for unhandled UI-thread exceptions, initialises
 * ProductRuntime, picks the data folder, opens the LedgerStore, and shows the activation dialog
 * only when licensing is required and the store is not yet activated, then runs the main form.
 * Theme holds the shared colours, the static scale and factory methods that style labels, buttons,
 * inputs, cards and grids.
 */
namespace HouseholdLedger;
using System; using System.Drawing; using System.IO; using System.Threading; using System.Windows.Forms;
public static class Program{
 /// <summary>
 /// Errors thrown while the message loop runs land here and the app keeps running; they never reach
 /// the catch in Main.
 /// </summary>
 static ThreadExceptionEventHandler showThreadException=delegate(object sender,ThreadExceptionEventArgs e){MessageBox.Show("処理を完了できませんでした。\n\n"+e.Exception.Message,"家計簿",MessageBoxButtons.OK,MessageBoxIcon.Error);};
 [STAThread]
 public static int Main(string[] args){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);Application.ThreadException+=showThreadException;
  // The data folder defaults to a data folder under ProductRuntime.Root; "--data-dir" followed by
  // a path overrides it, the last pair wins, and a trailing flag with no value is ignored because
  // the loop stops one short of the end.
  ProductRuntime.Initialize(args);string dir=Path.Combine(ProductRuntime.Root,"data");for(int i=0;i<args.Length-1;i++)if(args[i]=="--data-dir")dir=args[i+1];
  // Closing or cancelling activation returns 0 without opening the ledger; the store is disposed
  // when Run returns or startup fails.
  try{ProductRuntime.ValidateStartup();using(LedgerStore store=new LedgerStore(dir)){if(Licensing.Required&&!Licensing.IsActivated(store))using(ActivationWindow activation=new ActivationWindow(store))if(activation.ShowDialog()!=DialogResult.OK)return 0;
    Application.Run(new MainForm(store));}return 0;}catch(Exception x){MessageBox.Show(x.Message,"家計簿を開けません",MessageBoxButtons.OK,MessageBoxIcon.Error);
  return 1;}}}
/// <summary>
/// UiScale is read only when a themed control is created, so changing it affects later controls,
/// not existing ones.
/// </summary>
public static class Theme{public static float UiScale=1f;
 public static readonly Color Ink=Color.FromArgb(94,67,79),Muted=Color.FromArgb(124,98,109),Accent=Color.FromArgb(166,76,110),Pale=Color.FromArgb(250,230,236),Background=Color.FromArgb(255,248,243),Line=Color.FromArgb(236,219,220),Error=Color.FromArgb(176,57,52);
 public static readonly Color[] Palette={Color.FromArgb(181,103,134),Color.FromArgb(116,166,147),Color.FromArgb(210,166,103),Color.FromArgb(159,139,182),Color.FromArgb(205,143,128),Color.FromArgb(128,168,183),Color.FromArgb(176,157,126),Color.FromArgb(153,168,132)};
 /// <summary>
 /// Rounds to whole yen with commas regardless of the PC's culture, e.g. 1234567.8 gives "1,234,568
 /// 円".
 /// </summary>
 public static string Yen(decimal n){return n.ToString("#,0",System.Globalization.CultureInfo.InvariantCulture)+" 円";}
 /// <summary>
 /// Font sizes are multiplied by UiScale: size 12 at a scale of 1.1 becomes 13.2.
 /// </summary>
 public static Label Label(string text,float size=10F,bool bold=false){return new Label{Text=text,AutoSize=true,ForeColor=Ink,Font=new Font("Yu Gothic UI",size*UiScale,bold?FontStyle.Bold:FontStyle.Regular),Margin=new Padding(0,5,0,5)};}
 public static Button Button(string text,bool primary=false){var b=new SoftButton{Text=text,Font=new Font("Yu Gothic UI",10F*UiScale),AutoSize=true,MinimumSize=new Size(100,36),FlatStyle=FlatStyle.Flat,BackColor=primary?Accent:Color.White,ForeColor=primary?Color.White:Ink,Padding=new Padding(12,4,12,4),Cursor=Cursors.Hand,Margin=new Padding(0,4,10,4)};b.FlatAppearance.BorderColor=primary?Accent:Line;b.AccessibleName=text;return b;}
 public static ComboBox Combo(){return new ComboBox{FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(255,248,245),ForeColor=Ink,DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Fill,Margin=new Padding(0,5,0,5),IntegralHeight=false,MaxDropDownItems=12};}
 /// <summary>
 /// Multi-line boxes use AutoScrollMemo and allow 1000 characters; single-line boxes allow 200.
 /// </summary>
 public static TextBox TextBox(bool multi=false){TextBox t=multi?new AutoScrollMemo():new TextBox();t.Dock=DockStyle.Fill;t.Multiline=multi;t.ScrollBars=ScrollBars.None;t.Margin=new Padding(0,5,0,5);t.BackColor=Color.FromArgb(255,250,247);t.ForeColor=Ink;t.BorderStyle=BorderStyle.FixedSingle;t.MaxLength=multi?1000:200;return t;}
 public static Panel Card(){return new SoftCard{BackColor=Color.White,Dock=DockStyle.Fill,Padding=new Padding(23),Margin=new Padding(0,0,14,14)};}
 public static DataGridView Grid(){var g=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToResizeRows=false,RowHeadersVisible=false,MultiSelect=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,BackgroundColor=Color.White,BorderStyle=BorderStyle.None,CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal,GridColor=Line,EnableHeadersVisualStyles=false,ColumnHeadersHeight=38,ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing};g.DefaultCellStyle.Font=new Font("Yu Gothic UI",10);g.DefaultCellStyle.ForeColor=Ink;g.DefaultCellStyle.SelectionBackColor=Pale;g.DefaultCellStyle.SelectionForeColor=Ink;g.ColumnHeadersDefaultCellStyle.BackColor=Pale;g.ColumnHeadersDefaultCellStyle.ForeColor=Muted;g.ColumnHeadersDefaultCellStyle.Font=new Font("Yu Gothic UI",10,FontStyle.Bold);g.RowTemplate.Height=38;g.DefaultCellStyle.Padding=new Padding(7,2,7,2);g.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(255,249,246);return g;}
 /// <summary>
 /// With fill sizing, FillWeight is relative, so columns weighted 2 and 1 take two thirds and one
 /// third of the width.
 /// </summary>
 public static void Column(DataGridView g,string name,string text,float width,bool money=false){var c=new DataGridViewTextBoxColumn{Name=name,HeaderText=text,FillWeight=width,SortMode=DataGridViewColumnSortMode.NotSortable};if(money)c.DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight;g.Columns.Add(c);}}
