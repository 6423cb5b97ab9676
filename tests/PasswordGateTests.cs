/*
 * Checks the admin password gate: on first setup it creates a password, on later starts it checks
 * the password, and it refuses weak entries.
 */
using System.IO;
using System.Windows.Forms;
using BrataTra;
using Xunit;

public class PasswordGateTests {
 static bool CloseConfigForm() {
  if (!(Ui.Top is ConfigForm)) return false;
  Ui.Top.Close();
  return true;
 }

 [Fact]
 public void FirstSetupCreatesThePasswordAndLaterStartsAskForIt() {
  File.Delete(AppStorage.ConfigPath);
  Assert.Equal(0,Ui.Run(new string[0],Ui.Password("Good#Pass1"),CloseConfigForm));
  string saved=File.ReadAllText(AppStorage.ConfigPath);
  // Only the salted hash is written, never the password itself.
  Assert.DoesNotContain("Good#Pass1",saved);
  Assert.Equal(0,Ui.Run(new[]{"/config"},Ui.Password("Good#Pass1"),CloseConfigForm));
  // A wrong password makes Main return 1 and leaves config.dat byte for byte the same.
  Assert.Equal(1,Ui.Run(new[]{"/config"},Ui.Password("Good#Pass2"),Ui.Expect("管理密码错误")));
  Assert.Equal(saved,File.ReadAllText(AppStorage.ConfigPath));
 }

 [Fact]
 public void FirstSetupRefusesEmptyWeakAndUnconfirmedPasswords() {
  File.Delete(AppStorage.ConfigPath);
  const string weak="管理密码至少 8 位，并包含大写、小写和特殊符号";
  // The weak entries are too short, lack an upper-case letter, lack a lower-case letter, or lack a
  // special symbol. "Abcdefgh1" has a digit but no symbol.
  Assert.Equal(1,Ui.Run(new string[0],
   Ui.Password(""),Ui.Expect("请输入管理密码"),
   Ui.Password("Ab#defg"),Ui.Expect(weak),
   Ui.Password("abcdefg#"),Ui.Expect(weak),
   Ui.Password("ABCDEFG#"),Ui.Expect(weak),
   Ui.Password("Abcdefgh1"),Ui.Expect(weak),
   Ui.Password("Good#Pass1","Good#Pass2"),Ui.Expect("两次密码不一致"),
   ()=>{ Ui.Top.Close(); return true; }));
  // Closing without a valid password writes no config.dat.
  Assert.False(File.Exists(AppStorage.ConfigPath));
 }
}
