using System;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace BrataTra {
 // config.dat, the sync state, the wallpaper and the log all lie beside the exe.
 public static class AppStorage {
  static readonly string Dir=AppDomain.CurrentDomain.BaseDirectory;
  public static readonly string ConfigPath=Path.Combine(Dir,"config.dat");
  public static readonly string StatePath=Path.Combine(Dir,"state.json");
  public static readonly string WallpaperPath=Path.Combine(Dir,"wallpaper.jpg");
  public static readonly string LogPath=Path.Combine(Dir,"client.log");

  public static void Log(string message) {
   // Logging never throws: a failed write is dropped. The time is local and in 24-hour format.
   try { File.AppendAllText(LogPath,DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+" "+message+Environment.NewLine); }
   catch {}
  }

  public static ClientConfig LoadConfig() { return Load<ClientConfig>(ConfigPath); }
  public static void SaveConfig(ClientConfig config) { Save(ConfigPath,config); }
  public static ClientState LoadState() { return Load<ClientState>(StatePath); }
  public static void SaveState(ClientState state) { Save(StatePath,state); }

  // The device ID names the store it was made for; a new one is made when there is none or the store changed.
  public static bool EnsureDeviceId(ClientState state,long storeId) {
   // For example, store 2 gives "2-" followed by 32 hex digits. The dash keeps store 12's ID from
   // matching store 1 or 2.
   string prefix=storeId+"-";
   if (!string.IsNullOrEmpty(state.DeviceId) && state.DeviceId.StartsWith(prefix)) return false;
   state.DeviceId=prefix+Guid.NewGuid().ToString("N");
   // True means a new ID was made and the state must be saved to keep it.
   return true;
  }

  public static string Sha256File(string path) {
   using (var sha=SHA256.Create()) using (var stream=File.OpenRead(path))
    return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
  }

  static T Load<T>(string path) where T:new() {
   // A missing file gives a default object. A file that is present but unreadable throws.
   return File.Exists(path) ? new JavaScriptSerializer().Deserialize<T>(File.ReadAllText(path)) : new T();
  }

  static void Save(string path,object value) {
   File.WriteAllText(path,new JavaScriptSerializer().Serialize(value));
  }
 }
}
