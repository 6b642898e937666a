/*
 * Checks Adviser against a fake Responses endpoint on a free loopback port. A blank key is refused
 * before any request, a rejected key surfaces the HTTP status, request and response parsing keep
 * their limits, and the stored key is trimmed and erased when blank.
 */
using System; using System.Collections.Generic; using System.IO; using System.Net; using System.Net.Sockets; using System.Text; using System.Threading; using Xunit;
namespace CompactarVideo.Tests {
 /// <summary>
 /// A listener in the Responses format on 127.0.0.1, named in preferencias.json as the endpoint: it answers the key
 /// "sk-teste" with the model and input it received, and any other key with HTTP 401.
 /// </summary>
 sealed class Responses:IDisposable {
  /// <summary>
  /// Requests is raised with Interlocked because Answer runs on thread-pool callbacks, not on the
  /// test thread.
  /// </summary>
  readonly HttpListener listener=new HttpListener(); public int Requests;
  /// <summary>
  /// Binding a TcpListener to port 0 and stopping it yields a port that is free at that moment for
  /// the HttpListener prefix.
  /// </summary>
  public Responses(){ var free=new TcpListener(IPAddress.Loopback,0); free.Start(); string origin="http://127.0.0.1:"+((IPEndPoint)free.LocalEndpoint).Port+"/"; free.Stop();
   listener.Prefixes.Add(origin); listener.Start(); listener.BeginGetContext(Answer,null); Store.Save(new Settings{Endpoint=origin+"v1/responses"}); }
  /// <summary>
  /// The next BeginGetContext is armed before this request is handled, so a second call is not
  /// missed; closing the listener ends the loop through ObjectDisposedException.
  /// </summary>
  void Answer(IAsyncResult ar){ HttpListenerContext c; try{ c=listener.EndGetContext(ar); } catch(ObjectDisposedException){ return; } listener.BeginGetContext(Answer,null); Interlocked.Increment(ref Requests);
   var body=Store.Json.Deserialize<Dictionary<string,object>>(new StreamReader(c.Request.InputStream).ReadToEnd());
   byte[] data=Encoding.UTF8.GetBytes(Store.Json.Serialize(new{output=new[]{new{type="message",content=new[]{new{type="output_text",text=body["model"]+" leu: "+body["input"]}}}}}));
   c.Response.StatusCode=c.Request.Headers["Authorization"]=="Bearer sk-teste"?200:401; c.Response.OutputStream.Write(data,0,data.Length); c.Response.Close(); }
  /// <summary>
  /// Saving a new Settings drops the endpoint that points at this closed listener.
  /// </summary>
  public void Dispose(){ listener.Close(); Store.Save(new Settings()); }
 }
 public class AdviserTests {
  static readonly CancellationToken None=CancellationToken.None;
  [Fact] public void AskRefusesABlankKeyAndReportsHttpErrors(){ using(var api=new Responses()){
   Assert.Equal("Informe sua chave da API OpenAI.",Assert.Throws<ArgumentException>(()=>Adviser.Ask(" ","m","t","g",None).GetAwaiter().GetResult()).Message); Assert.Equal(0,api.Requests);
   Assert.StartsWith("OpenAI retornou HTTP 401.",Assert.Throws<IOException>(()=>Adviser.Ask("sk-outra","m","t","g",None).GetAwaiter().GetResult()).Message); } }
  /// <summary>
  /// A goal of 1500 characters is accepted and one of 1501 is refused; the padded model name comes
  /// out trimmed.
  /// </summary>
  [Fact] public void RequestAndResponseRules(){ Assert.Throws<ArgumentException>(()=>Adviser.RequestBody(" ","t","g")); Assert.Throws<ArgumentException>(()=>Adviser.RequestBody("m","t",new string('x',1501)));
   Assert.Contains("\"model\":\"m\"",Adviser.RequestBody(" m ","t",new string('x',1500)));
   Assert.Throws<IOException>(()=>Adviser.ParseResponse("{\"output\":[{\"type\":\"message\",\"content\":[{\"type\":\"refusal\",\"refusal\":\"não\"}]}]}")); }
  [Fact] public void KeyIsKeptForThisUserAndErasedWhenBlank(){ Adviser.SaveKey(" sk-guardada "); Assert.Equal("sk-guardada",Adviser.LoadKey()); Adviser.SaveKey(" "); Assert.False(File.Exists(Adviser.KeyPath)); Assert.Equal("",Adviser.LoadKey()); }
 }
}
