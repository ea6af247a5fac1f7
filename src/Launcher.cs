/*
 * The launcher 家計簿.exe at the release root. It takes its own folder as the root, settles an
 * interrupted update there, then starts program/家計簿本体.exe with --app-root and its own arguments.
 */
namespace HouseholdLedger;
using System; using System.Diagnostics; using System.IO; using System.Linq; using System.Windows.Forms;
public static class Launcher{
 [STAThread]
 public static int Main(string[] args){string root=AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
  try{UpdateTransaction.Recover(root,MotherProductKeys.UpdateXml);}catch(Exception x){MessageBox.Show(x.Message,"家計簿を開けません",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}
  using(Process.Start(new ProcessStartInfo(UpdateTransaction.MainPath(root),string.Join(" ",new[]{"--app-root",root}.Concat(args).Select(ReleaseProtocol.Quote))){UseShellExecute=false,WorkingDirectory=root})){}return 0;}}
