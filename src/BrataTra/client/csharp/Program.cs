using System;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace BrataTra {
 public static class Program {
  // "/config", or a config.dat that names no store yet, opens the configuration behind the password gate; else one sync.
  [STAThread]
  public static int Main(string[] args) {
   var config=AppStorage.LoadConfig();
   // StoreId 0 means no store has been chosen yet. The "/config" match ignores case. The sync's
   // exit code is returned as it is.
   if (config.StoreId>0 && !args.Contains("/config",StringComparer.OrdinalIgnoreCase)) return SyncRunner.Run();
   Application.EnableVisualStyles();
   if (!PasswordGate(config)) return 1;
   Application.Run(new ConfigForm(config));
   return 0;
  }

  static bool PasswordGate(ClientConfig config) {
   // An empty hash means first start: the entered password becomes the admin password.
   bool setup=string.IsNullOrEmpty(config.AdminPasswordHash);
   using (var form=new PasswordForm(setup)) {
    if (form.ShowDialog()!=DialogResult.OK) return false;
    if (setup) {
     config.AdminPasswordHash=HashPassword(form.PasswordValue,null);
     AppStorage.SaveConfig(config);
     return true;
    }
    // Hashing again with the stored salt gives the same string only for the same password.
    if (HashPassword(form.PasswordValue,config.AdminPasswordHash)==config.AdminPasswordHash) return true;
    MessageBox.Show("管理密码错误","客户端配置");
    return false;
   }
  }

  // "salt:hash" in Base64; the salt is taken from the stored value, or made anew.
  static string HashPassword(string password,string stored) {
   // A 16-byte salt and a 32-byte key give 24 + 1 + 44 = 69 characters. Only the part before the
   // first ':' is read back as the salt.
   byte[] salt=new byte[16];
   if (stored!=null) salt=Convert.FromBase64String(stored.Split(':')[0]);
   else using (var rng=RandomNumberGenerator.Create()) rng.GetBytes(salt);
   using (var kdf=new Rfc2898DeriveBytes(password,salt,10000))
    return Convert.ToBase64String(salt)+":"+Convert.ToBase64String(kdf.GetBytes(32));
  }
 }
}
