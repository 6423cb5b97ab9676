/*
 * A fixed-size modal dialog that either creates the admin password or asks for it. In setup mode
 * it shows a confirm box and enforces strength rules. The dialog closes with OK only after its
 * checks pass. The entered text is then available through `PasswordValue`.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BrataTra {
 public class PasswordForm : Form {
  readonly bool setup;
  readonly TextBox password=new TextBox(), confirm=new TextBox();
  public string PasswordValue { get { return password.Text; } }
  public PasswordForm(bool firstSetup) {
   setup=firstSetup;
   Text=firstSetup ? "首次配置 - 创建管理密码" : "管理密码验证";
   Width=420; Height=firstSetup ? 245 : 190;
   StartPosition=FormStartPosition.CenterScreen;
   FormBorderStyle=FormBorderStyle.FixedDialog;
   MaximizeBox=false; MinimizeBox=false;
   Controls.Add(new Label {
    Text=firstSetup ? "首次使用，请先创建客户端配置管理密码" : "请输入客户端配置管理密码",
    Left=24,Top=20,Width=350,Height=28,
    Font=new Font(Font,FontStyle.Bold)
   });
   Controls.Add(new Label {Text="管理密码",Left=24,Top=62,Width=90});
   password.Left=120; password.Top=58; password.Width=240; password.UseSystemPasswordChar=true;
   Controls.Add(password);
   if(firstSetup) {
    Controls.Add(new Label {Text="确认密码",Left=24,Top=102,Width=90});
    confirm.Left=120; confirm.Top=98; confirm.Width=240; confirm.UseSystemPasswordChar=true;
    Controls.Add(confirm);
   }
   // `DialogResult.None` keeps the button from closing the dialog on its own, so
   // `ValidateAndClose` decides whether to close. `AcceptButton` sends Enter through the same
   // checks.
   var ok=new Button {Text=firstSetup ? "创建并继续" : "验证",Left=250,Top=firstSetup ? 148 : 100,Width=110,
    DialogResult=DialogResult.None};
   ok.Click+=ValidateAndClose; Controls.Add(ok); AcceptButton=ok;
  }
  void ValidateAndClose(object sender,EventArgs e) {
   if(string.IsNullOrEmpty(password.Text)) { MessageBox.Show("请输入管理密码"); return; }
   // The password needs at least 8 characters, an uppercase and a lowercase letter, and at least
   // one character that is not a letter or digit. Digits are not required. For example, "Abcdefg1"
   // fails (all letters or digits) and "Abcdefg!" passes.
   if(setup && (password.Text.Length<8 || !password.Text.Any(char.IsUpper) || !password.Text.Any(char.IsLower)
     || password.Text.All(char.IsLetterOrDigit))) { MessageBox.Show("管理密码至少 8 位，并包含大写、小写和特殊符号"); return; }
   // The confirm box is only added in setup mode, so matching is checked only then.
   if(setup && password.Text!=confirm.Text) { MessageBox.Show("两次密码不一致"); return; }
   DialogResult=DialogResult.OK; Close();
  }
 }
}
