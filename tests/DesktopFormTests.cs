/*
 * Drives the real DesktopForm without a browser. The stub core is attached with a data folder
 * under Store.Root, and page messages go straight to the form's private Message handler by
 * reflection. The WinForms queue is then pumped until the private busy flag clears, and replies
 * are read by draining the stub's outbox. Each test writes or deletes the session file first, so
 * the saved JSON can be checked from a known start.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Reflection; using System.Threading; using System.Windows.Forms; using Microsoft.Web.WebView2.Core; using Microsoft.Web.WebView2.WinForms; using Xunit;
namespace CompactarVideo.Tests {
 /// <summary>
 /// The window as Program.Main makes it, its message handler fed what the page posts through the WebView2 stand-in
 /// (no browser is started), and what it sends to the page read from the stand-in's outgoing queue.
 /// </summary>
 public class DesktopFormTests {
  const BindingFlags Private=BindingFlags.NonPublic|BindingFlags.Instance;
  static string SessionPath{get{return Path.Combine(Store.Root,"fila-v3.json");}}
  /// <summary>
  /// A null session deletes the saved queue so the form starts empty; the final ready post plays
  /// the page having loaded.
  /// </summary>
  static DesktopForm Open(string session,params string[] args){ if(session==null) File.Delete(SessionPath); else File.WriteAllText(SessionPath,session); var form=new DesktopForm(args);
   ((WebView2)Field(form,"web")).EnsureCoreWebView2Async(CoreWebView2Environment.CreateAsync(null,Path.Combine(Store.Root,"WebView2"),null).Result).Wait(); Post(form,new{action="ready"}); return form; }
  static object Field(object o,string name){ return o.GetType().GetField(name,Private).GetValue(o); }
  /// <summary>
  /// Invokes the handler synchronously and returns without waiting for work it starts, which tests
  /// need when the form must stay busy.
  /// </summary>
  static void Start(DesktopForm form,object message,params object[] files){ typeof(DesktopForm).GetMethod("Message",Private).Invoke(form,new object[]{form,new CoreWebView2WebMessageReceivedEventArgs("https://compactar.local/index.html",Store.Json.Serialize(message),files)}); }
  /// <summary>Posts, then runs the window's queue until the operation it started is over.</summary>
  static void Post(DesktopForm form,object message,params object[] files){ Start(form,message,files); Pump(()=>!(bool)Field(form,"busy")); }
  /// <summary>
  /// The condition is checked only after a first round, and a last DoEvents runs whatever the final
  /// step queued; after three minutes it stops silently and the test's asserts report the failure.
  /// </summary>
  static void Pump(Func<bool> done){ var watch=Stopwatch.StartNew(); do{ Application.DoEvents(); Thread.Sleep(10); } while(!done()&&watch.Elapsed.TotalMinutes<3); Application.DoEvents(); }
  /// <summary>The messages of one type that the page received since the last look.</summary>
  static List<Dictionary<string,object>> Sent(DesktopForm form,string type){ var outbox=(List<string>)Field(((WebView2)Field(form,"web")).CoreWebView2,"outbox");
   lock(outbox){ var all=outbox.Select(json=>Store.Json.Deserialize<Dictionary<string,object>>(json)).ToList(); outbox.Clear(); return all.Where(m=>(string)m["type"]==type).ToList(); } }
  static Session Saved(){ return Store.Json.Deserialize<Session>(File.ReadAllText(SessionPath)); }
  static CoreWebView2File[] Files(params string[] paths){ return paths.Select(p=>new CoreWebView2File(p)).ToArray(); }
  /// <summary>
  /// The entry point returns 0 while chromium is on PATH and 2 when PATH holds only the data
  /// folder; PATH is restored in finally so later tests still find their tools.
  /// </summary>
  [Fact] public void RuntimeCheckAnswersByTheBrowserFound(){ MethodInfo main=typeof(DesktopForm).Assembly.EntryPoint; string path=Environment.GetEnvironmentVariable("PATH");
   Assert.Equal(0,main.Invoke(null,new object[]{new[]{"--check-runtime"}}));
   try{ Environment.SetEnvironmentVariable("PATH",Media.Data); Assert.Equal(2,main.Invoke(null,new object[]{new[]{"--check-runtime"}})); } finally { Environment.SetEnvironmentVariable("PATH",path); } }
  /// <summary>
  /// Open already posted ready once, so this second ready checks that the clip is not queued again;
  /// the missing file never enters the queue.
  /// </summary>
  [Fact] public void StartupVideosAreQueuedOnceOnReady(){ using(var f=Open(null,"--data="+Store.Root,Media.Clip,Path.Combine(Media.Data,"nenhum.mp4"))){ Post(f,new{action="ready"});
   Assert.Equal(true,Sent(f,"state").Last()["folder"]); Assert.Equal(new[]{Media.Clip},Saved().files.Select(j=>j.path)); } }
  [Fact] public void OnlyExistingVideosAreDroppedIn_OnceEach(){ string text=Path.Combine(Media.Data,"notas.txt"); File.WriteAllText(text,"");
   using(var f=Open(null)){ Post(f,new{action="drop"},Files(Media.Clip,text,Path.Combine(Media.Data,"nenhum.mp4"),Media.Silent)); Post(f,new{action="drop"},Files(Media.Clip));
    Assert.Equal(new[]{Media.Clip,Media.Silent},Saved().files.Select(j=>j.path)); } }
  [Fact] public void QueueUpkeepIsSaved(){ using(var f=Open(null)){ Post(f,new{action="drop"},Files(Media.Clip,Media.Silent)); List<Job> jobs=Saved().files;
   // The second remove of the same id and a check on the removed id change nothing; the one job
   // left keeps use false.
   Post(f,new{action="check",id=jobs[0].id,use=false}); Post(f,new{action="remove",id=jobs[1].id}); Post(f,new{action="remove",id=jobs[1].id}); Post(f,new{action="check",id=jobs[1].id,use=true}); Job left=Saved().files.Single(); Assert.Equal(jobs[0].id,left.id); Assert.False(left.use); } }
  [Fact] public void OptionsAreSavedWithTheQueueAndInvalidOnesRefused(){ using(var f=Open(null)){
   Post(f,new{action="options",options=new{Quality="Alta",Codec="HEVC",Hardware="CPU",Container="MKV",Resolution="720p",Fps=30,Start=1.5,Seconds=4,TargetMB=20,Mode="Compactar",Rotation="Direita",Mute=true}});
   Options saved=Saved().options; Assert.Equal(new object[]{"Alta","HEVC","CPU","MKV","720p",30,1.5,4.0,20.0,"Direita",true},new object[]{saved.Quality,saved.Codec,saved.Hardware,saved.Container,saved.Resolution,saved.Fps,saved.Start,saved.Seconds,saved.TargetMB,saved.Rotation,saved.Mute});
   // Sent clears earlier errors first so Single sees only the Remux refusal, after which the saved
   // Quality is still Alta.
   Sent(f,"error"); Post(f,new{action="options",options=new{Mode="Remux",Start=5}}); Assert.StartsWith("Troca rápida",(string)Sent(f,"error").Single()["message"]); Assert.Equal("Alta",Saved().options.Quality); } }
  /// <summary>
  /// busy is set by reflection and messages go through Start, since Post would wait for a flag
  /// nothing clears; finally resets it so the form is not left busy.
  /// </summary>
  [Fact] public void WhileBusyOnlyAppearanceAndCancelAreTaken(){ using(var f=Open(null)){ Post(f,new{action="drop"},Files(Media.Clip)); Sent(f,"error"); typeof(DesktopForm).GetField("busy",Private).SetValue(f,true);
   try{ Start(f,new{action="remove"}); Start(f,new{action="cancel"}); Start(f,new{action="appearance",theme="light",floating=true}); } finally { typeof(DesktopForm).GetField("busy",Private).SetValue(f,false); }
   // Only remove yields an error: cancel is taken quietly and appearance applies at once, light
   // becoming the Claro Outono theme and floating becoming TopMost.
   Assert.Equal("Aguarde a operação atual ou clique em Cancelar.",(string)Sent(f,"error").Single()["message"]); Assert.Single(Saved().files);
   Settings settings=Store.Load(); Assert.Equal("Claro Outono",settings.Theme); Assert.True(settings.Floating); Assert.True(f.TopMost); } }
  /// <summary>
  /// Jobs saved as Processando or Aguardando are read back as interrupted, while the finished job
  /// keeps its state.
  /// </summary>
  [Fact] public void RestoredQueueMarksInterruptedJobs(){ string session=Store.Json.Serialize(new Session{files=new List<Job>{new Job{path=Media.Clip,state="Processando"},new Job{path=Media.Silent,state="Aguardando"},new Job{path=Media.Clip,state="Concluído · 50% menor"}},options=new Options{Quality="Compacto"}});
   using(var f=Open(session)){ var state=Sent(f,"state").Last(); Assert.Equal("Compacto",((Dictionary<string,object>)state["options"])["Quality"]);
    Assert.Equal(new[]{"Interrompido · marque para tentar novamente","Interrompido · marque para tentar novamente","Concluído · 50% menor"},((ArrayList)state["files"]).Cast<Dictionary<string,object>>().Select(j=>(string)j["state"])); } }
  [Fact] public void SampleOfSixSecondsIsMadeBesideTheOriginal(){ string clip=Media.Fresh(Media.Clip); using(var f=Open(null)){ Post(f,new{action="drop"},Files(clip)); Post(f,new{action="sample"});
   string sample=(string)Sent(f,"sample").Single()["path"]; Assert.Equal(Path.Combine(Path.GetDirectoryName(clip),"clip_amostra_6s_compactado_equilibrado_h264.mp4"),sample); Assert.InRange(new Engine(Media.Root).Inspect(sample,CancellationToken.None).Duration,5.9,6.1); } }
  [Fact] public void QueueRunsAndItsResultFolderOpens(){ string clip=Media.Fresh(Media.Clip), path=Environment.GetEnvironmentVariable("PATH"); using(var f=Open(null)){ Post(f,new{action="drop"},Files(clip));
   Post(f,new{action="folder"}); Assert.Equal("Conclua uma conversão e selecione seu resultado.",(string)Sent(f,"error").Single()["message"]);
   // Asking for the folder before any job finished is refused; after the run the job is unchecked
   // and its after size equals the output file's length.
   Post(f,new{action="run"}); var report=Sent(f,"report").Single(); Assert.Equal("Fila concluída",report["title"]); Assert.StartsWith("1 concluído(s), 0 erro(s).",(string)report["text"]);
   Job job=Saved().files.Single(); Assert.StartsWith("Concluído · ",job.state); Assert.False(job.use); Assert.Equal(new FileInfo(job.output).Length,job.after);
   Assert.Equal(Path.Combine(Path.GetDirectoryName(clip),"clip_compactado_equilibrado_h264.mp4"),job.output); VideoInfo info=new Engine(Media.Root).Inspect(job.output,CancellationToken.None); Assert.Equal(new object[]{"h264","aac",8},new object[]{info.Codec,info.Audio,(int)Math.Round(info.Duration)});
   // Explorer's stand-in answers on PATH, as the README's start command puts it there.
   try{ Environment.SetEnvironmentVariable("PATH",Path.GetFullPath(Path.Combine(Media.Root,"..","..","..","..","stubs"))+":"+path); Post(f,new{action="folder"}); } finally { Environment.SetEnvironmentVariable("PATH",path); }
   Assert.Empty(Sent(f,"error")); } }
  /// <summary>
  /// The key is saved to match the fake endpoint, which echoes model and input, so the report shows
  /// exactly what was sent.
  /// </summary>
  [Fact] public void AiSuggestionIsAskedOnlyWithConsent(){ using(var api=new Responses()) using(var f=Open(null)){ Adviser.SaveKey("sk-teste"); Post(f,new{action="drop"},Files(Media.Clip));
   Post(f,new{action="ai",goal="enviar por mensagem",consent=false}); Assert.StartsWith("Autorize o envio",(string)Sent(f,"error").Single()["message"]); Assert.Equal(0,api.Requests);
   Post(f,new{action="ai",goal="enviar por mensagem",consent=true}); var report=Sent(f,"report").Single(); Assert.Equal("Sugestão de IA",report["title"]);
   // The echoed input begins with technical data only, no file name or path, and includes the
   // stated goal.
   Assert.StartsWith("gpt-4.1-mini leu: Dados técnicos (sem nome ou caminho): Duração 8.0s; dimensões 320x240",(string)report["text"]); Assert.Contains("Objetivo informado: enviar por mensagem",(string)report["text"]); } }
  /// <summary>
  /// A 40 s 1280×720 video keeps encoding long enough to be caught mid-run.
  /// </summary>
  [Fact] public void CancelStopsTheRunAndKeepsTheOriginal(){ string video=Media.Fresh(Media.Make("longo.mp4","-f lavfi -i testsrc=size=1280x720:rate=30 -t 40 -c:v libx264 -preset ultrafast")); long size=new FileInfo(video).Length;
   using(var f=Open(null)){ Post(f,new{action="drop"},Files(video)); string folder=Path.GetDirectoryName(video);
    // run is started without waiting, and pumping stops once a .compactando- temporary file
    // appears, so cancel arrives while busy.
    Start(f,new{action="run"}); Pump(()=>Directory.GetFiles(folder,".compactando-*").Any()); Assert.True((bool)Field(f,"busy")); Post(f,new{action="cancel"});
    Assert.Equal("Operação cancelada. Originais preservados.",(string)Sent(f,"state").Last()["status"]); Assert.Equal("Cancelado · marque para tentar novamente",Saved().files.Single().state);
    // After cancel the folder holds only the original at its first size: the temporary output is
    // gone.
    Assert.Equal(new[]{video},Directory.GetFiles(folder)); Assert.Equal(size,new FileInfo(video).Length); } }
 }
}
