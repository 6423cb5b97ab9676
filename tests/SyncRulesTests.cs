/*
 * Checks SyncRunner's pure rules: how the fallback delay is clamped or overridden, and when a
 * local wallpaper counts as matching the saved state or the published file.
 */
using System;
using BrataTra;
using Xunit;

public class SyncRulesTests {
 [Fact]
 public void FallbackDelayIsClampedAndOverridable() {
  // The override is cleared first so that the clamping itself is tested.
  Environment.SetEnvironmentVariable("QUAMEZO_FALLBACK_DELAY_OVERRIDE_SECONDS",null);
  Assert.Equal(0,SyncRunner.FallbackDelaySeconds(-5));
  // The call is repeated so that any variation between calls must stay within 0 to 600.
  for (int i=0; i<20; i++) Assert.InRange(SyncRunner.FallbackDelaySeconds(9999),0,600);
  Environment.SetEnvironmentVariable("QUAMEZO_FALLBACK_DELAY_OVERRIDE_SECONDS","7");
  try {
   // The override caps the delay: 30 becomes 7, while 3 is already below it and stays 3.
   Assert.Equal(7,SyncRunner.FallbackDelaySeconds(30));
   Assert.Equal(3,SyncRunner.FallbackDelaySeconds(3));
  } finally { Environment.SetEnvironmentVariable("QUAMEZO_FALLBACK_DELAY_OVERRIDE_SECONDS",null); }
 }
 [Fact]
 public void LocalFileMatchesStateOnlyWithVersionAndSameHash() {
  var state=new ClientState{CurrentVersion="3",CurrentHash="ABCD"};
  // Hashes compare without regard to case. A match also needs a CurrentVersion, as the
  // version-less state below shows.
  Assert.True(SyncRunner.LocalWallpaperMatchesState(state,"abcd"));
  Assert.False(SyncRunner.LocalWallpaperMatchesState(state,"abce"));
  Assert.False(SyncRunner.LocalWallpaperMatchesState(state,null));
  Assert.False(SyncRunner.LocalWallpaperMatchesState(new ClientState{CurrentHash="abcd"},"abcd"));
  Assert.False(SyncRunner.LocalWallpaperMatchesState(null,"abcd"));
 }

 [Fact]
 public void LocalFileIsLatestOnlyWhenItsHashIsPublished() {
  Assert.True(SyncRunner.LocalWallpaperIsLatest(new WallpaperInfo{sha256="ABCD"},"abcd"));
  Assert.False(SyncRunner.LocalWallpaperIsLatest(new WallpaperInfo{sha256="abcd"},"abce"));
  // An empty published hash never matches, not even an empty local one.
  Assert.False(SyncRunner.LocalWallpaperIsLatest(new WallpaperInfo{sha256=""},""));
  Assert.False(SyncRunner.LocalWallpaperIsLatest(null,"abcd"));
 }
}
