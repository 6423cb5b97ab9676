using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BrataTra;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization=true)]

// The stand-ins of stubs/ as the tests drive them: the server's back office, and the files beside the exe.
static class StandIns {
 /// <summary>
 /// Every test shares one server and the files beside the exe, so tests run one at a time. PORT
 /// overrides 8443.
 /// </summary>
 public static readonly string Server="https://localhost:"+(Environment.GetEnvironmentVariable("PORT") ?? "8443");

 public static Dictionary<string,object> Admin(string path,object body) {
  // Back-office calls carry no token.
  return new ApiClient(Server,null).Post<Dictionary<string,object>>("/admin/"+path,body);
 }

 public static Dictionary<string,object> LastReport() {
  var reports=(IList)ApiClient.GetAbsolute<Dictionary<string,object>>(Server+"/admin/devices")["reports"];
  // The last report is the newest.
  return (Dictionary<string,object>)reports[reports.Count-1];
 }

 public static EnrollmentResponse Enroll(long storeId) {
  return new ApiClient(Server,null).Post<EnrollmentResponse>("/api/client-enrollment",new{storeId=storeId,machineName="test"});
 }

 // Publishes a new file and returns its SHA-256.
 public static string Publish() {
  string file=Path.GetTempFileName();
  // Sixteen random bytes give every publish a new hash.
  File.WriteAllBytes(file,Guid.NewGuid().ToByteArray());
  Admin("publish",new{path=file});
  return AppStorage.Sha256File(file);
 }

 // A fresh machine: config.dat with the store's credential (or only an approved-later request), no state, no wallpaper.
 public static ClientConfig Configure(long storeId,bool pending) {
  foreach (var file in new[]{AppStorage.ConfigPath,AppStorage.StatePath,AppStorage.WallpaperPath,AppStorage.LogPath})
   File.Delete(file);
  // With the relay off and a zero fallback delay, a sync fetches from the central server straight
  // away.
  Admin("relay",new{mode="off"});
  Admin("fallback",new{allowed=true,maxDelaySeconds=0});
  var request=Enroll(storeId);
  // A pending config holds only the request ID and poll secret, not a token.
  var config=new ClientConfig{ServerUrl=Server,StoreId=storeId,EnrollmentId=request.requestId,EnrollmentSecret=request.pollSecret};
  if (!pending) {
   Admin("requests/"+request.requestId+"/approve",new{});
   // Approved: the request fields are dropped and only the polled credential is kept.
   config=new ClientConfig{ServerUrl=Server,StoreId=storeId,StoreToken=Poll(request).credential};
  }
  AppStorage.SaveConfig(config);
  return config;
 }

 public static EnrollmentResponse Poll(EnrollmentResponse request) {
  return new ApiClient(Server,null).Post<EnrollmentResponse>("/api/client-enrollment/"+request.requestId+"/poll",new{pollSecret=request.pollSecret});
 }

 /// <summary>
 /// With a store saved and no arguments, Main runs one sync.
 /// </summary>
 public static int Sync() { return Program.Main(new string[0]); }
}
