/*
 * Runs full syncs against the server and checks three things: the wallpaper file, state.json, and
 * the last device report. Configure resets the files and turns the relay off, and each test
 * publishes new content. A sync then downloads through the relay or from the central server,
 * reuses the local file, or fails. The exit code, the log and the saved state show which of these
 * happened.
 */
using System;
using System.IO;
using BrataTra;
using Xunit;

public class SyncTests {
 /// <summary>
 /// This checks that the file, the saved state and the server's last report all name the same hash,
 /// and that the report names the download source.
 /// </summary>
 static void AssertDelivered(string sha,string source) {
  Assert.Equal(sha,AppStorage.Sha256File(AppStorage.WallpaperPath));
  var state=AppStorage.LoadState();
  Assert.Equal("success",state.LastSyncResult);
  Assert.Equal(sha,state.CurrentHash);
  var report=StandIns.LastReport();
  Assert.Equal("success",report["status"]);
  Assert.Equal(source,report["downloadSource"]);
  Assert.Equal(sha,report["currentHash"]);
 }

 [Fact]
 public void SyncSetsThePublishedWallpaperThroughTheRelay() {
  StandIns.Configure(1,false);
  string sha=StandIns.Publish();
  StandIns.Admin("relay",new{mode="ready"});
  Assert.Equal(0,StandIns.Sync());
  AssertDelivered(sha,"relay");
  // The test reads desktop-wallpaper.txt under HOME to see which file was set as the desktop
  // wallpaper.
  string desktop=Path.Combine(Environment.GetEnvironmentVariable("HOME"),"desktop-wallpaper.txt");
  Assert.Equal(Path.GetFullPath(AppStorage.WallpaperPath),File.ReadAllText(desktop).Trim());
 }

 [Fact]
 public void PendingAuthorizationDeliversNothingUntilApproved() {
  var config=StandIns.Configure(2,true);
  string sha=StandIns.Publish();
  // A pending authorization still exits 0 but delivers nothing.
  Assert.Equal(0,StandIns.Sync());
  Assert.False(File.Exists(AppStorage.WallpaperPath));
  Assert.Contains("authorization pending; no wallpaper delivered",File.ReadAllText(AppStorage.LogPath));
  StandIns.Admin("requests/"+config.EnrollmentId+"/approve",new{});
  Assert.Equal(0,StandIns.Sync());
  // The source is "central" because Configure turned the relay off.
  AssertDelivered(sha,"central");
 }

 [Fact]
 public void RejectedOrOtherStoresAuthorizationDeliversNothing() {
  var config=StandIns.Configure(2,true);
  StandIns.Publish();
  StandIns.Admin("requests/"+config.EnrollmentId+"/reject",new{});
  Assert.Equal(0,StandIns.Sync());
  Assert.Contains("authorization rejected; no wallpaper delivered",File.ReadAllText(AppStorage.LogPath));
  var other=StandIns.Enroll(3);
  StandIns.Admin("requests/"+other.requestId+"/approve",new{});
  config.EnrollmentId=other.requestId; config.EnrollmentSecret=other.pollSecret;
  AppStorage.SaveConfig(config);
  // An approval for another store makes the sync fail with exit code 1 after three attempts.
  Assert.Equal(1,StandIns.Sync());
  Assert.Contains("attempt=3 failed=门店授权不匹配",File.ReadAllText(AppStorage.LogPath));
  Assert.False(File.Exists(AppStorage.WallpaperPath));
 }

 [Fact]
 public void RelayMissingNotReadyOrStaleFallsBackToCentral() {
  StandIns.Configure(1,false);
  foreach (string mode in new[]{"off","notready","stale"}) {
   // For "stale", the relay is made ready at an older publish, and a newer one follows. The relay
   // then holds an outdated file.
   if (mode=="stale") { StandIns.Publish(); StandIns.Admin("relay",new{mode="ready"}); }
   else StandIns.Admin("relay",new{mode=mode});
   string sha=StandIns.Publish();
   Assert.Equal(0,StandIns.Sync());
   AssertDelivered(sha,"central");
  }
 }

 [Fact]
 public void NoUpdateReappliesOrRefetchesTheLocalFile() {
  StandIns.Configure(1,false);
  string sha=StandIns.Publish();
  Assert.Equal(0,StandIns.Sync());
  string device=AppStorage.LoadState().DeviceId;
  Assert.Equal(0,StandIns.Sync());
  Assert.Equal("no_update",StandIns.LastReport()["status"]);
  Assert.Equal("no_update",AppStorage.LoadState().LastSyncResult);
  // State lost while the file is the latest: it is applied again.
  File.Delete(AppStorage.StatePath);
  Assert.Equal(0,StandIns.Sync());
  // The file already matches the published hash, so it is applied without a download, with source
  // "none", and a new device ID is made.
  AssertDelivered(sha,"none");
  Assert.NotEqual(device,AppStorage.LoadState().DeviceId);
  device=AppStorage.LoadState().DeviceId;
  // The file changed: neither version nor hash is sent, and it is fetched again.
  File.AppendAllText(AppStorage.WallpaperPath,"x");
  Assert.Equal(0,StandIns.Sync());
  AssertDelivered(sha,"central");
  // The state survived this time, so the device ID is kept.
  Assert.Equal(device,AppStorage.LoadState().DeviceId);
  Assert.Contains("local wallpaper missing, damaged, or inconsistent with state",File.ReadAllText(AppStorage.LogPath));
 }

 [Fact]
 public void FailuresAreReportedAndRetriedThreeTimes() {
  StandIns.Configure(1,false);
  string sha=StandIns.Publish();
  Assert.Equal(0,StandIns.Sync());
  // Fallback disabled with no relay.
  StandIns.Publish();
  // With the relay off and fallback disabled, there is no source left, so every attempt fails.
  StandIns.Admin("fallback",new{allowed=false,maxDelaySeconds=0});
  Assert.Equal(1,StandIns.Sync());
  var state=AppStorage.LoadState();
  Assert.Equal("failed",state.LastSyncResult);
  Assert.Contains("中心兜底已禁用",state.LastError);
  Assert.Equal("failed",StandIns.LastReport()["status"]);
  Assert.Contains("attempt=3 failed=",File.ReadAllText(AppStorage.LogPath));
  // A file whose SHA-256 is not the published one is not swapped in.
  StandIns.Admin("fallback",new{allowed=true,maxDelaySeconds=0});
  // The publish answer gives the file's path. Changing the file after publishing makes the
  // download differ from the published hash.
  File.AppendAllText((string)StandIns.Admin("publish",new{path=Path.GetTempFileName()})["path"],"changed after publishing");
  Assert.Equal(1,StandIns.Sync());
  Assert.Equal("壁纸文件哈希校验失败",AppStorage.LoadState().LastError);
  // The previous wallpaper stays in place.
  Assert.Equal(sha,AppStorage.Sha256File(AppStorage.WallpaperPath));
 }
}
