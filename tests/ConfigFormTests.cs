/*
 * Drives the configuration window as a user would and checks config.dat afterwards. Each test runs
 * Program.Main through Ui.Run, with a list of steps. First the password is entered, then the
 * server is connected, a store is picked and its authorization text is read. Approvals and
 * rejections are posted to the server's /admin endpoints. The saved ClientConfig and the server's
 * request list are then checked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using BrataTra;
using Xunit;

public class ConfigFormTests {
 /// <summary>
 /// The Saved text is compared whole against the message box, so any change to the form's wording
 /// breaks it.
 /// </summary>
 const string Waiting="等待后台确认，确认后自动获取", Saved="保存成功，不用等待后台确认；未批准时不会下发壁纸。将 WallpaperClient.exe 和 config.dat 放在同一目录，开机直接运行程序即可。";

 static Dictionary<string,object> LastRequest() {
  // The last entry is taken to be the form's own request. Tests do not run in parallel, so no
  // other request can be added in between.
  var requests=(IList)ApiClient.GetAbsolute<Dictionary<string,object>>(StandIns.Server+"/admin/requests")["requests"];
  return (Dictionary<string,object>)requests[requests.Count-1];
 }

 static Func<bool> Connect(string url) {
  return ()=>{
   // This returns false until the password dialog has closed and the ConfigForm is on top.
   if (!(Ui.Top is ConfigForm)) return false;
   // The only editable text box is the server URL. The read-only one shows the authorization
   // status that Shows reads.
   Ui.Get<TextBox>(t=>!t.ReadOnly).Text=url;
   return Ui.Click("连接并读取门店");
  };
 }

 static Func<bool> Pick(int index) {
  return ()=>{
   var stores=Ui.Get<ComboBox>(c=>true);
   // An empty list means the stores have not loaded yet, so the step is tried again on the next
   // tick.
   if (stores.Items.Count==0) return false;
   stores.SelectedIndex=index;
   return true;
  };
 }

 static Func<bool> Shows(string authorization) { return ()=>Ui.Get<TextBox>(t=>t.ReadOnly).Text==authorization; }
 /// <summary>
 /// The status label is found only by its Top of 230.
 /// </summary>
 static Func<bool> Says(string status) { return ()=>Ui.Get<Label>(l=>l.Top==230).Text.StartsWith(status); }
 static Func<bool> Decide(string decision) { return ()=>{ StandIns.Admin("requests/"+LastRequest()["requestId"]+"/"+decision,new{}); return true; }; }
 static Func<bool> Press(string button) { return ()=>Ui.Click(button); }
 static bool Close() { Ui.Top.Close(); return true; }

 [Fact]
 public void ConfigurationSavesTheApprovedStoresCredential() {
  File.Delete(AppStorage.ConfigPath);
  // Pick(1) selects the second store, which the checks below show is store 2, "东门店".
  Assert.Equal(0,Ui.Run(new string[0],Ui.Password("Good#Pass1"),Connect(StandIns.Server),Pick(1),Shows(Waiting),
   Decide("approve"),Shows("已自动获取本门店授权"),Press("保存配置"),Ui.Expect(Saved),Close));
  Assert.Equal(Environment.MachineName,LastRequest()["machineName"]);
  var config=AppStorage.LoadConfig();
  Assert.Equal(StandIns.Server,config.ServerUrl);
  Assert.Equal(2,config.StoreId);
  Assert.Equal("东门店",config.StoreName);
  // Once a credential is saved, no enrollment ID is kept alongside it.
  Assert.Null(config.EnrollmentId);
  Assert.True(new ApiClient(StandIns.Server,config.StoreToken).Post<GenericResponse>("/api/client/verify-store",new{storeId=2}).ok);
 }

 [Fact]
 public void PendingRequestIsSavedPolledOnReopeningAndUsedBySync() {
  File.Delete(AppStorage.ConfigPath);
  File.Delete(AppStorage.WallpaperPath);
  // An http URL is refused with the HTTPS message before the https connect is tried.
  Assert.Equal(0,Ui.Run(new string[0],Ui.Password("Good#Pass1"),
   Connect(StandIns.Server.Replace("https:","http:")),Says("中心服务器必须使用 HTTPS"),
   Connect(StandIns.Server),Pick(0),Shows(Waiting),Decide("reject"),Shows("后台已拒绝本次申请"),
   Press("重新获取授权"),Shows(Waiting),Press("保存配置"),Ui.Expect(Saved),Close));
  var config=AppStorage.LoadConfig();
  Assert.Equal(LastRequest()["requestId"],config.EnrollmentId);
  Assert.Equal("pending",LastRequest()["status"]);
  Assert.True(string.IsNullOrEmpty(config.StoreToken));
  // Reopening with "/config" polls the saved pending request and finds it approved.
  Assert.Equal(0,Ui.Run(new[]{"/config"},Ui.Password("Good#Pass1"),Shows("配置已保存，等待后台确认"),
   Decide("approve"),Shows("已自动获取本门店授权"),Close));
  // The sync polls the saved request with the same field names.
  StandIns.Publish();
  Assert.Equal(0,StandIns.Sync());
  Assert.True(File.Exists(AppStorage.WallpaperPath));
 }

 [Fact]
 public void SavedCredentialIsReusedAndCheckedBeforeSaving() {
  // The machine starts out with an approved credential for store 3.
  var config=StandIns.Configure(3,false);
  object requestId=LastRequest()["requestId"];
  Assert.Equal(0,Ui.Run(new[]{"/config"},Ui.Password("Good#Pass1"),Shows("已获取本门店授权"),Close));
  // Reopening reuses the credential and makes no new request.
  Assert.Equal(requestId,LastRequest()["requestId"]);
  config=AppStorage.LoadConfig();
  config.StoreToken="not-this-stores";
  AppStorage.SaveConfig(config);
  // The tampered token is checked when saving; it is refused, and config.dat keeps its value.
  Assert.Equal(0,Ui.Run(new[]{"/config"},Ui.Password("Good#Pass1"),Shows("已获取本门店授权"),Press("保存配置"),
   Says("authorization is not this store's；如授权失效，可重新获取授权。"),Close));
  Assert.Equal("not-this-stores",AppStorage.LoadConfig().StoreToken);
 }
}
