/*
 * Sends JSON requests to a server and reads JSON answers, and downloads files to disk. Get, Post
 * and Download resolve a path against the server URL and send the bearer token given to the
 * constructor. GetAbsolute and DownloadAbsolute take a full URL and send no token. Send and Fetch
 * both build their request through Open, which sets the method, a 30-second timeout and any
 * Authorization header. Send writes the body and decodes the answer; Fetch copies the response
 * body into a file.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace BrataTra {
 // JSON over HTTP(S) to the central server and the store relay.
 public sealed class ApiClient {
  readonly Uri server;
  readonly string token;

  public ApiClient(string serverUrl,string token) {
   server=new Uri(serverUrl);
   this.token=token;
  }

  public T Get<T>(string path) { return Send<T>("GET",new Uri(server,path),token,null); }
  public T Post<T>(string path,object body) { return Send<T>("POST",new Uri(server,path),token,body); }
  public void Download(string url,long storeId,string file) {
   var request=Open("GET",new Uri(server,url),token);
   request.Headers["X-Store-Id"]=storeId.ToString();
   Fetch(request,file);
  }
  public static T GetAbsolute<T>(string url) { return Send<T>("GET",new Uri(url),null,null); }
  public static void DownloadAbsolute(string url,string file) { Fetch(Open("GET",new Uri(url),null),file); }

  static HttpWebRequest Open(string method,Uri url,string token) {
   var request=(HttpWebRequest)WebRequest.Create(url);
   request.Method=method;
   request.Timeout=30000;
   // A null or empty token adds no Authorization header, which is how the static methods send
   // their requests.
   if (!string.IsNullOrEmpty(token)) request.Headers[HttpRequestHeader.Authorization]="Bearer "+token;
   return request;
  }

  static T Send<T>(string method,Uri url,string token,object body) {
   var request=Open(method,url,token);
   request.Accept="application/json";
   if (body!=null) {
    byte[] data=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
    request.ContentType="application/json; charset=utf-8";
    using (var stream=request.GetRequestStream()) stream.Write(data,0,data.Length);
   }
   HttpWebResponse response;
   try { response=(HttpWebResponse)request.GetResponse(); }
   catch (WebException ex) {
    // An error status with a JSON body is an answer: the caller reads its ok and error.
    response=ex.Response as HttpWebResponse;
    // This rethrows when there is no response, as on a timeout or refused connection, or when the
    // content type does not contain "json". A missing content type counts as empty.
    if (response==null || (response.ContentType ?? "").IndexOf("json",StringComparison.OrdinalIgnoreCase)<0) throw;
   }
   using (response) using (var reader=new StreamReader(response.GetResponseStream(),Encoding.UTF8))
    return new JavaScriptSerializer().Deserialize<T>(reader.ReadToEnd());
  }

  static void Fetch(HttpWebRequest request,string file) {
   // GetResponse runs before File.Create, so an error status throws before the target file is
   // opened or truncated.
   using (var response=request.GetResponse()) using (var stream=response.GetResponseStream())
   using (var output=File.Create(file)) stream.CopyTo(output);
  }
 }
}
