// Stand-in for the Microsoft Edge WebView2 runtime and its WinForms control, which are Windows only. It is not
// WebView2: it serves the mapped folder on 127.0.0.1 and shows the page in Debian's Chromium in app mode, with
// window.chrome.webview carried over HTTP on that port. Only the members that this program calls.
using System; using System.Collections; using System.Collections.Generic; using System.Diagnostics; using System.Drawing; using System.IO; using System.Net; using System.Net.Sockets; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using System.Web.Script.Serialization; using System.Windows.Forms;
namespace Microsoft.Web.WebView2.Core {
 public enum CoreWebView2HostResourceAccessKind{Deny,Allow,DenyCors} public enum CoreWebView2PermissionState{Default,Allow,Deny}
 public sealed class CoreWebView2Environment{internal string UserDataFolder;
  /// <summary>
  /// Only the user data folder is kept. browserExecutableFolder and options are ignored and no
  /// runtime is located, whereas the real CreateAsync uses the given folder to find a fixed-version
  /// browser.
  /// </summary>
  public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder,string userDataFolder,object options){return Task.FromResult(new CoreWebView2Environment{UserDataFolder=userDataFolder});}
  /// <summary>
  /// Reports the version printed by chromium --version rather than that of an installed WebView2
  /// runtime; a nonzero exit gives null, and with no chromium on PATH Process.Start throws.
  /// </summary>
  public static string GetAvailableBrowserVersionString(){using(var p=Process.Start(new ProcessStartInfo("chromium","--version"){UseShellExecute=false,RedirectStandardOutput=true})){string v=p.StandardOutput.ReadToEnd();p.WaitForExit();return p.ExitCode==0?Regex.Match(v,@"\d+(\.\d+)+").Value:null;}}}
 /// <summary>
 /// Plain fields that Chromium never reads, unlike the real settings, which change the view when
 /// set.
 /// </summary>
 public sealed class CoreWebView2Settings{public bool AreDefaultContextMenusEnabled,AreDevToolsEnabled,IsStatusBarEnabled,AreBrowserAcceleratorKeysEnabled,IsPasswordAutosaveEnabled,IsGeneralAutofillEnabled;}
 public sealed class CoreWebView2File{public CoreWebView2File(string path){Path=path;} public string Path{get;private set;}}
 public class CoreWebView2NavigationStartingEventArgs:EventArgs{public string Uri{get;internal set;} public bool Cancel{get;set;}}
 public class CoreWebView2NewWindowRequestedEventArgs:EventArgs{public bool Handled{get;set;}}
 public class CoreWebView2PermissionRequestedEventArgs:EventArgs{public CoreWebView2PermissionState State{get;set;}}
 public class CoreWebView2DownloadStartingEventArgs:EventArgs{public bool Cancel{get;set;}}
 public class CoreWebView2WebMessageReceivedEventArgs:EventArgs{public CoreWebView2WebMessageReceivedEventArgs(string source,string json,IReadOnlyList<object> objects){Source=source;WebMessageAsJson=json;AdditionalObjects=objects;} public string Source{get;private set;} public string WebMessageAsJson{get;private set;} public IReadOnlyList<object> AdditionalObjects{get;private set;}}
 public sealed class CoreWebView2:IDisposable{
  // The page's side of window.chrome.webview: messages go out by POST, and a long poll brings the host's messages in.
  const string Bridge="<script>(function(){var ls=[],q=Promise.resolve();function post(m,f){var b=JSON.stringify({json:JSON.stringify(m),files:f||[],page:location.pathname});q=q.then(function(){return fetch('/__webview/post',{method:'POST',body:b});}).catch(function(){});}"+
   "window.chrome=window.chrome||{};window.chrome.webview={postMessage:function(m){post(m);},postMessageWithAdditionalObjects:function(m,o){post(m,Array.prototype.map.call(o||[],function(f){return f.path||f.name;}));},addEventListener:function(t,f){if(t==='message')ls.push(f);}};"+
   "(function poll(){fetch('/__webview/poll').then(function(r){return r.json();}).then(function(a){a.forEach(function(d){ls.forEach(function(f){f({data:d});});});poll();},function(){setTimeout(poll,1000);});})();})();</script>";
  readonly Control owner; readonly string dataFolder; readonly Dictionary<string,string> hosts=new Dictionary<string,string>(); readonly List<string> outbox=new List<string>(); HttpListener listener; Process browser; string host, folder, origin;
  internal CoreWebView2(Control owner,string dataFolder){this.owner=owner;this.dataFolder=dataFolder;Settings=new CoreWebView2Settings();}
  public CoreWebView2Settings Settings{get;private set;}
  public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting; public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
#pragma warning disable 67
  // Chromium in app mode raises none of these to the host.
  public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested; public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested; public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning restore 67
  /// <summary>
  /// accessKind is ignored here, while the real mapping uses it to allow or deny access from other
  /// origins.
  /// </summary>
  public void SetVirtualHostNameToFolderMapping(string hostName,string folderPath,CoreWebView2HostResourceAccessKind accessKind){hosts[hostName.ToLowerInvariant()]=Path.GetFullPath(folderPath);}
  /// <summary>
  /// NavigationStarting is raised synchronously inside Navigate here, and a host with no mapped
  /// folder throws. The real control raises the event during navigation and would load such a URI
  /// from the network.
  /// </summary>
  public void Navigate(string uri){var e=new CoreWebView2NavigationStartingEventArgs{Uri=uri};if(NavigationStarting!=null)NavigationStarting(this,e);if(e.Cancel)return;var u=new Uri(uri);if(!hosts.TryGetValue(u.Host,out folder))throw new ArgumentException("No folder is mapped to "+u.Host);host=u.Host;
   if(listener==null){var free=new TcpListener(IPAddress.Loopback,0);free.Start();int port=((IPEndPoint)free.LocalEndpoint).Port;free.Stop();origin="http://127.0.0.1:"+port;listener=new HttpListener();listener.Prefixes.Add(origin+"/");listener.Start();new Thread(Serve){IsBackground=true}.Start();}
   Kill();Point at=owner.PointToScreen(Point.Empty);browser=Process.Start(new ProcessStartInfo("chromium",string.Format("--no-sandbox --no-first-run --disable-background-networking --disable-component-update --disable-sync \"--user-data-dir={0}\" --window-position={1},{2} --window-size={3},{4} --app={5}",dataFolder,at.X,at.Y,owner.Width,owner.Height,origin+u.PathAndQuery)){UseShellExecute=false});browser.EnableRaisingEvents=true;browser.Exited+=Closed;}
  // The page is the window here: when the user closes Chromium, the form closes as it would with its view.
  void Closed(object sender,EventArgs e){try{owner.BeginInvoke(new Action(delegate{Form form=owner.FindForm();if(form!=null)form.Close();}));}catch(InvalidOperationException){}}
  public void PostWebMessageAsJson(string json){lock(outbox){outbox.Add(json);Monitor.PulseAll(outbox);}}
  void Serve(){while(listener.IsListening){HttpListenerContext c;try{c=listener.GetContext();}catch{return;}ThreadPool.QueueUserWorkItem(delegate{try{Handle(c);c.Response.Close();}catch{c.Response.Abort();}});}}
  void Handle(HttpListenerContext c){string path=Uri.UnescapeDataString(c.Request.Url.AbsolutePath);byte[] body;
   if(path=="/__webview/post"){string text;using(var r=new StreamReader(c.Request.InputStream,Encoding.UTF8))text=r.ReadToEnd();var m=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(text);var files=new List<object>();foreach(object f in (ArrayList)m["files"])files.Add(new CoreWebView2File(Convert.ToString(f)));
    var e=new CoreWebView2WebMessageReceivedEventArgs("https://"+host+m["page"],Convert.ToString(m["json"]),files);owner.BeginInvoke(new Action(delegate{if(WebMessageReceived!=null)WebMessageReceived(this,e);}));return;}
   if(path=="/__webview/poll"){lock(outbox){if(outbox.Count==0)Monitor.Wait(outbox,20000);body=Encoding.UTF8.GetBytes("["+string.Join(",",outbox)+"]");outbox.Clear();}c.Response.ContentType="application/json";c.Response.OutputStream.Write(body,0,body.Length);return;}
   string file=Path.GetFullPath(Path.Combine(folder,path.TrimStart('/')));if(!file.StartsWith(folder+Path.DirectorySeparatorChar)||!File.Exists(file)){c.Response.StatusCode=404;return;}body=File.ReadAllBytes(file);
   if(file.EndsWith(".html")){string html=Encoding.UTF8.GetString(body);int head=html.IndexOf("<head>",StringComparison.OrdinalIgnoreCase);body=Encoding.UTF8.GetBytes(html.Insert(head<0?0:head+6,Bridge));c.Response.ContentType="text/html; charset=utf-8";}
   c.Response.OutputStream.Write(body,0,body.Length);}
  void Kill(){if(browser==null)return;browser.Exited-=Closed;try{if(!browser.HasExited)browser.Kill();}catch(InvalidOperationException){}}
  public void Dispose(){Kill();if(listener!=null)listener.Close();}
 }
}
namespace Microsoft.Web.WebView2.WinForms {
 using Microsoft.Web.WebView2.Core;
 public class WebView2:Control{
  public CoreWebView2 CoreWebView2{get;private set;}
  public Task EnsureCoreWebView2Async(CoreWebView2Environment environment){if(CoreWebView2==null)CoreWebView2=new CoreWebView2(this,environment.UserDataFolder);return Task.FromResult(0);}
  protected override void Dispose(bool disposing){if(disposing&&CoreWebView2!=null)CoreWebView2.Dispose();base.Dispose(disposing);}
 }
}
