/*
 * Builds a password dialog with two modes: creating asks twice and accepts only 12 or more
 * characters with both entries equal, while restoring asks once; the caller reads Password after
 * ShowDialog returns OK.
 */
namespace HouseholdLedger;
using System.Drawing; using System.Windows.Forms;
public sealed class PasswordWindow:Form{
 /// <summary>
 /// Reads the box directly, so it also returns text after a cancel; check the dialog result first.
 /// </summary>
 TextBox password,confirmation; public string Password=>password.Text;
 /// <summary>
 /// The confirmation box exists only in create mode, and the length and match check reads it only
 /// when create is true, so restore mode never touches the unset field.
 /// </summary>
 public PasswordWindow(bool create){Text=create?"販売者バックアップのパスワード":"販売者バックアップの復元";Font=new Font("Yu Gothic UI",11F);BackColor=Theme.Background;StartPosition=FormStartPosition.CenterParent;ClientSize=new Size(580,create?300:240);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),ColumnCount=1};ActivationWindow.Add(root,ActivationWindow.Wrapped(create?"12文字以上のパスワードを設定してください。忘れると発行鍵を復元できません。ファイルと別の場所で大切に保管してください。":"バックアップ作成時のパスワードを入力してください。"));password=Theme.TextBox();password.UseSystemPasswordChar=true;password.Dock=DockStyle.Top;ActivationWindow.Add(root,password);if(create){ActivationWindow.Add(root,Theme.Label("確認のため、もう一度入力",10));confirmation=Theme.TextBox();confirmation.UseSystemPasswordChar=true;confirmation.Dock=DockStyle.Top;ActivationWindow.Add(root,confirmation);}var ok=Theme.Button(create?"保護して保存":"復元する",true);var cancel=Theme.Button("キャンセル");cancel.DialogResult=DialogResult.Cancel;ok.Click+=(s,e)=>{if(create&&(password.Text.Length<12||password.Text!=confirmation.Text)){MessageBox.Show(this,"12文字以上で、2つの欄に同じパスワードを入力してください。");return;}DialogResult=DialogResult.OK;Close();};ActivationWindow.Add(root,ActivationWindow.Actions(ok,cancel));Controls.Add(root);AcceptButton=ok;CancelButton=cancel;}}
