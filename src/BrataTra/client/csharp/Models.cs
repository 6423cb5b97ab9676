/*
 * Data shapes for the sync client. The API response types are read from the server; `ClientConfig`
 * and `ClientState` are what `AppStorage` loads and saves locally; `DevicePayload` is the request
 * body `SyncRunner` sends to the register, latest and report endpoints. The classes only hold
 * values. All checks and defaults are applied by the code that fills or reads them.
 */
using System;
using System.Collections.Generic;

namespace BrataTra {
  public sealed class EnrollmentResponse {
   public bool ok {get;set;}
   public string requestId {get;set;}
   public string pollSecret {get;set;}
   public long expiresAt {get;set;}
   public bool approved {get;set;}
   public bool rejected {get;set;}
   /// <summary>
   /// `SyncRunner` accepts an approval only if this equals the configured `StoreId`.
   /// </summary>
   public long storeId {get;set;}
   /// <summary>
   /// When approved and non-empty, this becomes the `StoreToken` used for this sync run.
   /// </summary>
   public string credential {get;set;}
   public string error {get;set;}
  }

  public sealed class ClientConfig {
   public string ServerUrl {get;set;}
   public long StoreId {get;set;}
   public string StoreName {get;set;}
   public string StoreToken {get;set;}
   public string EnrollmentId {get;set;}
   public string EnrollmentSecret {get;set;}
   public string AdminPasswordHash {get;set;}
  }
  /// <summary>
  /// `CurrentHash` counts only while it equals the hash of the wallpaper file on disk; otherwise
  /// the version and hash are withheld from the server.
  /// </summary>
  public sealed class ClientState {
   public string DeviceId {get;set;}
   public string CurrentWallpaperFilename {get;set;}
   public string CurrentVersion {get;set;}
   public string CurrentHash {get;set;}
   public DateTime? LastSyncTime {get;set;}
   public string LastSyncResult {get;set;}
   public string LastError {get;set;}
  }
  /// <summary>
  /// When `ok` is false, `SyncRunner` throws the latest-wallpaper request's `error` as an exception
  /// message.
  /// </summary>
  public class GenericResponse {
   public bool ok {get;set;}
   public string error {get;set;}
  }
  public sealed class StoresResponse : GenericResponse {
   public List<StoreOption> stores {get;set;}
  }
  public sealed class StoreOption {
   public long id {get;set;}
   public string name {get;set;}
  }
  public sealed class WallpaperInfo {
   public long id {get;set;}
   public string filename {get;set;}
   public string version {get;set;}
   public string sha256 {get;set;}
   public string downloadUrl {get;set;}
  }
  public sealed class RelayInfo {
   public string metadataUrl {get;set;}
  }
  public sealed class FallbackInfo {
   public bool allowed {get;set;}
   /// <summary>
   /// `SyncRunner` clamps this to 0–600 before picking a random wait.
   /// </summary>
   public int maxDelaySeconds {get;set;}
   public string downloadUrl {get;set;}
  }
  public sealed class LatestResponse : GenericResponse {
   public WallpaperInfo wallpaper {get;set;}
   public RelayInfo relay {get;set;}
   public FallbackInfo fallback {get;set;}
  }
  public sealed class RelayWallpaperResponse : GenericResponse {
   public bool ready {get;set;}
   public WallpaperInfo wallpaper {get;set;}
  }
  public sealed class DevicePayload {
   public long storeId {get;set;}
   public string deviceId {get;set;}
   public string computerName {get;set;}
   public string ip {get;set;}
   public string mac {get;set;}
   public string clientVersion {get;set;}
   public string currentVersion {get;set;}
   public string currentHash {get;set;}
   public string currentWallpaperFilename {get;set;}
   /// <summary>
   /// Set to the applied wallpaper's id on success and cleared on no_update.
   /// </summary>
   public long? wallpaperId {get;set;}
   public string status {get;set;}
   /// <summary>
   /// The values written are "none", "relay" or "central".
   /// </summary>
   public string downloadSource {get;set;}
   public string error {get;set;}
  }
}
