/*
 * Runs one wallpaper sync pass. It finishes a pending enrollment if there is no store token yet,
 * then registers the device and asks the server for the latest wallpaper. From there it reports no
 * update, reapplies a matching local file, or downloads a new file (store relay first, central
 * fallback second). Downloads land in a unique temp file, are checked against the server's sha256,
 * then moved into `AppStorage.WallpaperPath` and applied. Each outcome updates `ClientState` and
 * is posted to the report endpoint. `Run` wraps the pass in up to three attempts.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;

namespace BrataTra {
 public static class SyncRunner {
  public const string Version = "2.2.1";
  /// <summary>
  /// Win32 action code for setting the desktop wallpaper through `SystemParametersInfo`.
  /// </summary>
  const int SPI_SETDESKWALLPAPER = 20;

  [DllImport("user32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
  static extern bool SystemParametersInfo(int action, int param, string value, int flags);

  /// <summary>
  /// Returns 0 as soon as one `Execute` completes without throwing, including the early returns for
  /// pending or rejected enrollment. Each failure is logged and followed by a 5-second pause, with
  /// no pause after the third. After three failures it returns 1.
  /// </summary>
  public static int Run() {
   for (int attempt=1; attempt<=3; attempt++) {
    try { Execute(); return 0; }
    catch (Exception ex) {
     AppStorage.Log("attempt=" + attempt + " failed=" + ex.Message);
     if (attempt < 3) Thread.Sleep(5000);
    }
   }
   return 1;
  }

  static void Execute() {
   var config=AppStorage.LoadConfig();
   // Enrollment is polled only when there is no store token yet but an enrollment id exists. The
   // approved credential is assigned to this in-memory config; this method does not save it.
   if (string.IsNullOrEmpty(config.StoreToken) && !string.IsNullOrEmpty(config.EnrollmentId)) {
    // No token is sent because the device has no credential until approval.
    var enrollment=new ApiClient(config.ServerUrl,null).Post<EnrollmentResponse>(
     "/api/client-enrollment/"+Uri.EscapeDataString(config.EnrollmentId)+"/poll",new{
      pollSecret=config.EnrollmentSecret
     });
    // Pending or rejected ends the pass normally, so `Run` returns 0 and does not retry.
    if (!enrollment.approved) {
     AppStorage.Log(enrollment.rejected ? "authorization rejected; no wallpaper delivered" : "authorization pending; no wallpaper delivered");
     return;
    }
    if (enrollment.storeId != config.StoreId || string.IsNullOrEmpty(enrollment.credential)) {
     throw new InvalidOperationException("门店授权不匹配");
    }
    config.StoreToken=enrollment.credential;
   }
   var state=AppStorage.LoadState();
   // State is saved here only when `EnsureDeviceId` returns true.
   if (AppStorage.EnsureDeviceId(state,config.StoreId)) AppStorage.SaveState(state);
   // Upload the state version only after proving that this exact file exists locally.
   var localHash=LocalWallpaperHash(AppStorage.WallpaperPath);
   // The payload starts with the version and hash recorded in state.
   var payload=BuildPayload(config,state);
   if (!LocalWallpaperMatchesState(state,localHash)) {
    payload.currentVersion=null;
    payload.currentHash=null;
    AppStorage.Log("local wallpaper missing, damaged, or inconsistent with state; requesting current wallpaper");
   }
   var api=new ApiClient(config.ServerUrl,config.StoreToken);
   // The register response is not inspected; only the latest-wallpaper response's `ok` flag is
   // checked.
   api.Post<GenericResponse>("/api/client/register",payload);
   var latest=api.Post<LatestResponse>("/api/client/latest",payload);
   if (!latest.ok) throw new InvalidOperationException(latest.error);
   // No wallpaper from the server means nothing to apply. The filename from state is reported with
   // status no_update.
   if (latest.wallpaper==null) {
    payload.status="no_update";
    payload.currentWallpaperFilename=state.CurrentWallpaperFilename;
    payload.wallpaperId=null;
    api.Post<GenericResponse>("/api/client/report",payload);
    state.LastSyncTime=DateTime.Now;
    state.LastSyncResult="no_update";
    state.LastError=null;
    AppStorage.SaveState(state);
    AppStorage.Log("no update");
    return;
   }
   // Compares the server's sha256 with the file actually on disk, not with state. A correct file
   // is reused even if state was missing or stale.
   if (LocalWallpaperIsLatest(latest.wallpaper,localHash)) {
    // Reapply even when the hash did not change. Group Policy, an installer, or the
    // user can restore a default desktop while this exact wallpaper is still correct.
    SetWallpaper(AppStorage.WallpaperPath);
    state.CurrentWallpaperFilename=latest.wallpaper.filename;
    state.CurrentVersion=latest.wallpaper.version;
    state.CurrentHash=localHash;
    state.LastSyncTime=DateTime.Now;
    state.LastSyncResult="success";
    state.LastError=null;
    AppStorage.SaveState(state);
    payload.wallpaperId=latest.wallpaper.id;
    payload.currentWallpaperFilename=latest.wallpaper.filename;
    payload.currentVersion=latest.wallpaper.version;
    payload.currentHash=localHash;
    payload.status="success";
    payload.downloadSource="none";
    api.Post<GenericResponse>("/api/client/report",payload);
    AppStorage.Log("success reapplied local wallpaper="+latest.wallpaper.filename);
    return;
   }
   // Guid "N" format gives 32 hex digits, so concurrent or leftover runs never share a temp name.
   var temp=AppStorage.WallpaperPath+"."+Guid.NewGuid().ToString("N")+".tmp";
   string source="none";
   try {
    Exception relayFailure=null;
    // The relay is tried only when the server supplies a non-blank metadata URL.
    if (latest.relay!=null && !string.IsNullOrWhiteSpace(latest.relay.metadataUrl)) {
     try {
      var metadata=ApiClient.GetAbsolute<RelayWallpaperResponse>(latest.relay.metadataUrl);
      if (metadata==null || !metadata.ok || !metadata.ready || metadata.wallpaper==null) {
       throw new InvalidOperationException(metadata==null?"Relay 响应无效":(metadata.error ?? "Relay 尚未缓存完成"));
      }
      // The relay copy must have exactly the version the server targets and the same sha256,
      // compared case-insensitively.
      if (metadata.wallpaper.version!=latest.wallpaper.version ||
          !string.Equals(metadata.wallpaper.sha256,latest.wallpaper.sha256,StringComparison.OrdinalIgnoreCase)) {
       throw new InvalidDataException("Relay 缓存版本与中心目标不一致");
      }
      ApiClient.DownloadAbsolute(metadata.wallpaper.downloadUrl,temp);
      source="relay";
     } catch (Exception ex) {
      // Any relay error is kept and the pass continues; `source` stays "none", which triggers the
      // central fallback.
      relayFailure=ex;
      AppStorage.Log("relay unavailable="+ex.Message);
     }
    } else relayFailure=new InvalidOperationException("中心未配置本门店 Relay");
    if (source=="none") {
     if (latest.fallback==null || !latest.fallback.allowed)
      throw new InvalidOperationException("Relay 不可用且中心兜底已禁用："+relayFailure.Message);
     int delay=FallbackDelaySeconds(latest.fallback.maxDelaySeconds);
     AppStorage.Log("central fallback after random delay seconds="+delay);
     if (delay>0) Thread.Sleep(delay*1000);
     // The central download happens only after the random wait.
     api.Download(latest.fallback.downloadUrl,config.StoreId,temp);
     source="central";
    }
    // The hash is checked for both relay and central downloads before the file replaces the
    // current wallpaper.
    var hash=AppStorage.Sha256File(temp);
    if (!string.Equals(hash,latest.wallpaper.sha256,StringComparison.OrdinalIgnoreCase))
     throw new InvalidDataException("壁纸文件哈希校验失败");
    // `File.Replace` needs an existing destination, so `File.Move` handles the first install.
    if (File.Exists(AppStorage.WallpaperPath)) File.Replace(temp,AppStorage.WallpaperPath,null);
    else File.Move(temp,AppStorage.WallpaperPath);
    SetWallpaper(AppStorage.WallpaperPath);
    state.CurrentWallpaperFilename=latest.wallpaper.filename;
    state.CurrentVersion=latest.wallpaper.version;
    state.CurrentHash=hash;
    state.LastSyncTime=DateTime.Now;
    state.LastSyncResult="success";
    state.LastError=null;
    AppStorage.SaveState(state);
    payload.wallpaperId=latest.wallpaper.id;
    payload.currentWallpaperFilename=latest.wallpaper.filename;
    payload.currentVersion=latest.wallpaper.version;
    payload.currentHash=hash;
    payload.status="success";
    payload.downloadSource=source;
    api.Post<GenericResponse>("/api/client/report",payload);
    AppStorage.Log("success wallpaper="+latest.wallpaper.filename);
   } catch(Exception ex) {
    // On any failure the temp file is removed and state is marked failed. A report is attempted,
    // then the exception is rethrown so `Run` counts the attempt as failed.
    if (File.Exists(temp)) File.Delete(temp);
    state.LastSyncTime=DateTime.Now;
    state.LastSyncResult="failed";
    state.LastError=ex.Message;
    AppStorage.SaveState(state);
    long v;
    payload.wallpaperId=long.TryParse(state.CurrentVersion,out v)?(long?)v:null;
    payload.currentWallpaperFilename=state.CurrentWallpaperFilename;
    payload.status="failed";
    payload.downloadSource=source;
    payload.error=ex.Message;
    // A failed report is ignored so the original exception is the one rethrown.
    try { api.Post<GenericResponse>("/api/client/report",payload); } catch {}
    throw;
   }
  }

  /// <summary>
  /// `maxSeconds` is clamped to 0–600; for example, 900 becomes 600. A parseable environment
  /// override is clamped to 0–`maxSeconds`: with a max of 120, "1000" gives 120 and "-5" gives 0.
  /// Otherwise four cryptographic random bytes are taken modulo `maxSeconds + 1`; with a max of 60,
  /// the result is 0–60.
  /// </summary>
  public static int FallbackDelaySeconds(int maxSeconds) {
   maxSeconds=Math.Max(0,Math.Min(600,maxSeconds));
   string raw=Environment.GetEnvironmentVariable("QUAMEZO_FALLBACK_DELAY_OVERRIDE_SECONDS");
   int forced;
   if (!string.IsNullOrEmpty(raw) && int.TryParse(raw,out forced)) return Math.Max(0,Math.Min(maxSeconds,forced));
   if (maxSeconds==0) return 0;
   byte[] data=new byte[4];
   using (var rng=RandomNumberGenerator.Create()) rng.GetBytes(data);
   return (int)(BitConverter.ToUInt32(data,0)%(uint)(maxSeconds+1));
  }

  /// <summary>
  /// Returns null when the file is missing or cannot be hashed. The error is logged instead of
  /// thrown, so a damaged file just forces a fresh download.
  /// </summary>
  public static string LocalWallpaperHash(string path) {
   try {
    return File.Exists(path) ? AppStorage.Sha256File(path) : null;
   } catch (Exception ex) {
    AppStorage.Log("local wallpaper validation failed="+ex.Message);
    return null;
   }
  }

  /// <summary>
  /// True only when state has a non-blank version and hash and that hash equals the on-disk hash,
  /// ignoring case.
  /// </summary>
  public static bool LocalWallpaperMatchesState(ClientState state,string localHash) {
   return state!=null &&
    !string.IsNullOrWhiteSpace(state.CurrentVersion) &&
    !string.IsNullOrWhiteSpace(state.CurrentHash) &&
    !string.IsNullOrWhiteSpace(localHash) &&
    string.Equals(state.CurrentHash,localHash,StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// True only when the server's sha256 is non-blank and equals the on-disk hash, ignoring case.
  /// </summary>
  public static bool LocalWallpaperIsLatest(WallpaperInfo wallpaper,string localHash) {
   return wallpaper!=null &&
    !string.IsNullOrWhiteSpace(wallpaper.sha256) &&
    !string.IsNullOrWhiteSpace(localHash) &&
    string.Equals(wallpaper.sha256,localHash,StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Uses the first interface that is up, not loopback, and has a hardware address. The MAC is
  /// written as dash-separated uppercase hex pairs such as "0A-1B-2C-3D-4E-5F", and the IP is that
  /// interface's first IPv4 address. Both stay empty strings if no interface or address is found.
  /// </summary>
  static DevicePayload BuildPayload(ClientConfig config,ClientState state) {
   string ip="", mac="";
   var nic=NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n=>n.OperationalStatus==OperationalStatus.Up && n.NetworkInterfaceType!=NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length>0);
   if (nic!=null) {
    mac=string.Join("-",nic.GetPhysicalAddress().GetAddressBytes().Select(b=>b.ToString("X2")).ToArray());
    var v4=nic.GetIPProperties().UnicastAddresses.FirstOrDefault(a=>a.Address.AddressFamily==AddressFamily.InterNetwork);
    if (v4!=null) ip=v4.Address.ToString();
   }
   return new DevicePayload{
    storeId=config.StoreId,
    deviceId=state.DeviceId,
    computerName=Environment.MachineName,
    ip=ip,
    mac=mac,
    clientVersion=Version,
    currentVersion=state.CurrentVersion,
    currentHash=state.CurrentHash,
    downloadSource="none"
   };
  }

  public static void SetWallpaper(string file) {
   using (var key=Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop",true)) {
    if (key==null) throw new InvalidOperationException("无法打开桌面设置");
    // Per-user registry values that set the fill style with tiling off, written before the
    // wallpaper is applied.
    key.SetValue("WallpaperStyle","10");
    key.SetValue("TileWallpaper","0");
   }
   // Flags 3 combine updating the user profile with broadcasting the change. The path is made
   // absolute before the call, and a false return is turned into an exception carrying the Win32
   // error code.
   if (!SystemParametersInfo(SPI_SETDESKWALLPAPER,0,Path.GetFullPath(file),3))
    throw new InvalidOperationException("Windows 设置壁纸失败，错误码 "+Marshal.GetLastWin32Error());
  }
 }
}
