/*
 * Hosts a local HTML interface in a WebView2 control and drives a queue of video files through an
 * Engine. The page talks to the form only through JSON web messages handled by Message; the form
 * answers by posting "state", "report", "sample" and "error" messages. The queue and its options
 * are kept in a Session that Save writes to disk after each change, and it is reloaded on startup.
 * Long work goes through Operate, which sets the busy flag, owns the cancellation source and bumps
 * progressVersion so that late progress reports are ignored. Window settings are stored separately
 * through Store.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace CompactarVideo {
 public sealed class DesktopForm : Form {
  private readonly string root; private readonly WebView2 web; private readonly string[] startup; private readonly Engine engine;
  /// <summary>
  /// busy is true only while Operate runs. closing records that a close was asked for during that
  /// time, so Operate can close the form once the work unwinds. progressVersion changes at the
  /// start and end of each operation.
  /// </summary>
  private Settings settings; private Session session=new Session(); private CancellationTokenSource cancel; private bool busy, ready, closing; private int percent; private long progressVersion; private string status="Adicione seus vídeos para começar.";
  private string SessionPath { get { return Path.Combine(Store.Root,"fila-v3.json"); } }
  public DesktopForm(string[] args){
   root=AppDomain.CurrentDomain.BaseDirectory; startup=args; engine=new Engine(root); settings=Store.Load();
   Text="Compactar Vídeo · 3.0.2"; MinimumSize=new Size(820,500); Size=new Size(1040,680); AutoScaleMode=AutoScaleMode.Dpi; StartPosition=FormStartPosition.CenterScreen;
   BackColor=Color.FromArgb(7,18,34); Icon=new Icon(Path.Combine(root,"assets","compactar-neon-v300.ico")); TopMost=settings.Floating;
   web=new WebView2{Dock=DockStyle.Fill}; Controls.Add(web);
   // A missing or unreadable session file is ignored, and the form starts with an empty Session.
   try { session=Store.Json.Deserialize<Session>(File.ReadAllText(SessionPath)) ?? new Session();} catch {}
   if(session.files==null) session.files=new List<Job>();
   // Saved options that fail Engine.Validate are replaced by defaults. VideoKbps and
   // OutputDirectory are then cleared, whatever was stored.
   try { Engine.Validate(session.options);} catch { session.options=new Options(); }
   session.options.VideoKbps=0; session.options.OutputDirectory=null;
   // Jobs saved mid-run cannot still be running in a new process, so they are marked as
   // interrupted.
   foreach(Job j in session.files) if(j.state=="Processando" || j.state=="Aguardando") j.state="Interrompido · marque para tentar novamente";
   Shown+=async delegate {
    var r=Screen.FromControl(this).WorkingArea;
    // The window is fitted inside the screen's working area with a 24-pixel margin. For example,
    // an 800×600 area gives w=776 and h=576, and the minimum size becomes 776×500.
    int w=Math.Min(1040,Math.Max(1,r.Width-24)), h=Math.Min(680,Math.Max(1,r.Height-24));
    MinimumSize=new Size(Math.Min(820,w),Math.Min(500,h)); Size=new Size(w,h); Location=new Point(r.Left+(r.Width-Width)/2,r.Top+(r.Height-Height)/2);
    await Initialize(); };
   // While busy, the close is refused and the running operation is cancelled. Operate's finally
   // block saves and calls Close again, and that second call goes through because busy is then
   // false.
   FormClosing += delegate(object s,FormClosingEventArgs e){ if(busy){ e.Cancel=true; closing=true; status="Cancelando antes de fechar…"; cancel.Cancel(); Push(); } else Save(); };
  }
  private async Task Initialize(){ try {
   if(!File.Exists(Path.Combine(root,"ui","index.html"))) throw new IOException("Interface local ausente. Recompile a interface ou obtenha o pacote completo do aplicativo.");
   // The browser profile lives under Store.Root, not beside the executable.
   var env=await CoreWebView2Environment.CreateAsync(null,Path.Combine(Store.Root,"WebView2"),null); await web.EnsureCoreWebView2Async(env);
   CoreWebView2 view=web.CoreWebView2; view.Settings.AreDefaultContextMenusEnabled=false; view.Settings.AreDevToolsEnabled=false;
   view.Settings.IsStatusBarEnabled=false; view.Settings.AreBrowserAcceleratorKeysEnabled=false; view.Settings.IsPasswordAutosaveEnabled=false; view.Settings.IsGeneralAutofillEnabled=false;
   view.SetVirtualHostNameToFolderMapping("compactar.local",Path.Combine(root,"ui"),CoreWebView2HostResourceAccessKind.DenyCors);
   view.NavigationStarting += delegate(object s,CoreWebView2NavigationStartingEventArgs e){ if(e.Uri!="https://compactar.local/index.html") e.Cancel=true; };
   view.NewWindowRequested += delegate(object s,CoreWebView2NewWindowRequestedEventArgs e){ e.Handled=true; };
   view.PermissionRequested += delegate(object s,CoreWebView2PermissionRequestedEventArgs e){ e.State=CoreWebView2PermissionState.Deny; };
   view.DownloadStarting += delegate(object s,CoreWebView2DownloadStartingEventArgs e){ e.Cancel=true; };
   view.WebMessageReceived += Message;
   view.Navigate("https://compactar.local/index.html");
  } catch(Exception ex){ MessageBox.Show(this,"Não foi possível abrir a interface. Verifique o Microsoft Edge WebView2 Runtime e os arquivos do aplicativo.\r\n\r\n"+ex.Message,"Compactar Vídeo",MessageBoxButtons.OK,MessageBoxIcon.Error); Close(); } }
  /// <summary>
  /// The session is written to a temporary file first and then swapped in. A failed write therefore
  /// leaves the previous file whole. The settings are saved as well.
  /// </summary>
  private void Save(){ string tmp=SessionPath+".tmp"; File.WriteAllText(tmp,Store.Json.Serialize(session),Encoding.UTF8); if(File.Exists(SessionPath)) File.Replace(tmp,SessionPath,null); else File.Move(tmp,SessionPath); Store.Save(settings); }
  /// <summary>
  /// Messages are dropped until the page has sent "ready", because the page has no listener before
  /// then.
  /// </summary>
  private void Send(object message){ if(ready && !IsDisposed) web.CoreWebView2.PostWebMessageAsJson(Store.Json.Serialize(message)); }
  /// <summary>
  /// Sends a full snapshot of the queue, options and progress. The page redraws from it rather than
  /// from deltas. folder tells whether a --data= argument was given.
  /// </summary>
  private void Push(){ Send(new{type="state",files=session.files,options=session.options,theme=settings.Theme=="Escuro"?"dark":"light",topmost=TopMost,hasKey=File.Exists(Adviser.KeyPath),folder=startup.Any(a=>a.StartsWith("--data=")),busy=busy,percent=percent,status=status}); }
  private void Report(string title,string text){ Send(new{type="report",title=title,text=text}); }
  private string TextValue(Dictionary<string,object> d,string name){ object o; return d.TryGetValue(name,out o)?Convert.ToString(o):""; }
  /// <summary>
  /// When the id is missing, the first job in the list is used; an id that matches nothing, or an
  /// empty list, gives null.
  /// </summary>
  private Job Find(Dictionary<string,object> d){ string id=TextValue(d,"id"); return session.files.FirstOrDefault(delegate(Job j){return j.id==id;}) ?? (id==""?session.files.FirstOrDefault():null); }
  /// <summary>
  /// Only existing files with a listed video extension are added. A path already in the queue is
  /// skipped, compared case-insensitively after GetFullPath. The session is saved and the status
  /// reset even when nothing new was added.
  /// </summary>
  private void Add(IEnumerable<string> paths){ foreach(string p in paths){ string full=Path.GetFullPath(p); if(File.Exists(full) && Regex.IsMatch(full,"\\.(mp4|mkv|mov|avi|webm|m4v|wmv|ts|mts|m2ts|flv|mpeg|mpg|3gp)$",RegexOptions.IgnoreCase) && !session.files.Any(delegate(Job j){return string.Equals(j.path,full,StringComparison.OrdinalIgnoreCase);})) session.files.Add(new Job{path=full,name=Path.GetFileName(full),size=new FileInfo(full).Length}); } Save(); status="Vídeos incluídos. Escolha as opções e inicie a fila."; percent=0; Push(); }
  /// <summary>
  /// Messages from any other page, and bodies over 20000 characters, are ignored. Exceptions are
  /// turned into "error" messages sent to the page.
  /// </summary>
  private async void Message(object sender,CoreWebView2WebMessageReceivedEventArgs e){ if(e.Source!="https://compactar.local/index.html") return; try { if(e.WebMessageAsJson.Length>20000) return; var d=Store.Json.Deserialize<Dictionary<string,object>>(e.WebMessageAsJson); string action=TextValue(d,"action");
    // Startup file arguments are added only on the first "ready". A page reload just receives the
    // current state again.
    if(action=="ready"){ if(!ready){ ready=true; var initial=startup.Where(delegate(string p){return !p.StartsWith("--data=") && File.Exists(p);}).ToArray(); if(initial.Length>0) Add(initial); } Push(); return; }
    // "cancel", "ready" and "appearance" come before the busy check, so they still work while an
    // operation runs.
    if(action=="cancel"){ if(cancel!=null) cancel.Cancel(); return; }
    // Only "dark" and "light" are accepted; they map to the stored names "Escuro" and "Claro
    // Outono".
    if(action=="appearance"){ string theme=TextValue(d,"theme"); if(theme!="dark" && theme!="light") return; settings.Theme=theme=="dark"?"Escuro":"Claro Outono"; settings.Floating=Convert.ToBoolean(d["floating"]); TopMost=settings.Floating; Store.Save(settings); Push(); return; }
    // Every action below this line is refused while an operation runs.
    if(busy) throw new InvalidOperationException("Aguarde a operação atual ou clique em Cancelar.");
    Job job=Find(d);
    if(action=="pick") using(var dialog=new OpenFileDialog{Title="Adicionar vídeos",Multiselect=true,Filter="Vídeos|*.mp4;*.mkv;*.mov;*.avi;*.webm;*.m4v;*.wmv;*.ts;*.mts;*.m2ts;*.flv;*.mpeg;*.mpg;*.3gp"}) { if(dialog.ShowDialog(this)==DialogResult.OK) Add(dialog.FileNames); }
    else if(action=="drop"){ var paths=new List<string>(); foreach(var item in e.AdditionalObjects) { var file=item as CoreWebView2File; if(file!=null) paths.Add(file.Path); } Add(paths); }
    else if(action=="remove") { if(job!=null) session.files.Remove(job); Save(); Push(); }
    else if(action=="check") { if(job!=null) job.use=Convert.ToBoolean(d["use"]); Save(); Push(); }
    else if(action=="options"){ Options options=Store.Json.Deserialize<Options>(Store.Json.Serialize(d["options"])); options.VideoKbps=0; Engine.Validate(options); options.OutputDirectory=null; session.options=options; Save(); Push(); }
    else if(action=="tools") ConfigureTools(); else if(action=="key"){ ConfigureKey(); Push(); }
    else if(action=="folder"){ if(job==null || !File.Exists(job.output)) throw new IOException("Conclua uma conversão e selecione seu resultado."); Process.Start(new ProcessStartInfo("explorer.exe","/select,"+Engine.Quote(job.output)){UseShellExecute=true}); }
    else if(action=="details"){ Require(job); await Operate(async delegate(CancellationToken token){ VideoInfo info=await Task.Run(delegate{return engine.Inspect(job.path,token);}); Report("Detalhes do vídeo",info.Friendly()); }); }
    else if(action=="benchmark"){ Require(job); await Operate(async delegate(CancellationToken token){ string result=await Task.Run(delegate{return engine.Benchmark(job.path,session.options,Progress,token);}); Report("Comparação real · CPU / GPU",result); }); }
    else if(action=="sample"){ Require(job); await Operate(async delegate(CancellationToken token){ Options options=session.options.Copy(); options.Mode="Compactar"; options.TargetMB=0; options.IsSample=true; options.Seconds=6; options.OutputDirectory=null; VideoInfo info=await Task.Run(delegate{return engine.Inspect(job.path,token);}); if(options.Start>=info.Duration) options.Start=0; Result result=await Task.Run(delegate{return engine.Compress(job.path,options,Progress,token);}); Send(new{type="sample",path=result.Output,message="Amostra real de até 6 segundos criada ao lado do original. Confira textos, movimentos e áudio antes de compactar tudo."}); Process.Start(new ProcessStartInfo(result.Output){UseShellExecute=true}); }); }
    else if(action=="ai"){ Require(job); if(!d.ContainsKey("consent") || !Convert.ToBoolean(d["consent"])) throw new ArgumentException("Autorize o envio dos dados técnicos e do objetivo para consultar a IA."); string goal=TextValue(d,"goal"); await Operate(async delegate(CancellationToken token){ VideoInfo info=await Task.Run(delegate{return engine.Inspect(job.path,token);}); status="Consultando IA — aguardando resposta da OpenAI."; Push(); string answer=await Adviser.Ask(Adviser.LoadKey(),settings.Model,info.Technical(),goal,token); Report("Sugestão de IA",answer+"\r\n\r\nEscolha as opções na tela principal. Nada foi aplicado automaticamente."); }); }
    else if(action=="run"){ await RunQueue(); }
   } catch(OperationCanceledException){ status="Operação cancelada. Originais preservados."; Push(); } catch(Exception ex){ Send(new{type="error",message=ex.Message}); Push(); }
  }
  private void Require(Job job){ if(job==null) throw new IOException("Selecione um vídeo na lista."); }
  /// <summary>
  /// The version is read on the worker thread and checked again on the UI thread. A report from an
  /// operation that has since ended, or from one that is no longer busy, is therefore dropped and
  /// cannot overwrite the final status. Posting fails quietly once the window handle is gone.
  /// </summary>
  private void Progress(int value,string text){ long version=Interlocked.Read(ref progressVersion); if(IsDisposed || !IsHandleCreated) return; try{ BeginInvoke(new Action(delegate{ if(!busy || version!=Interlocked.Read(ref progressVersion)) return; percent=value; status=text; Push(); })); } catch(InvalidOperationException){} }
  /// <summary>
  /// Runs one operation at a time. The status and percent are set, and the exception is rethrown,
  /// so Message can still report it. The finally block always clears busy, disposes the token
  /// source, returns jobs still "Aguardando" to "Pronto", saves, pushes, and closes the form if
  /// closing was requested.
  /// </summary>
  private async Task Operate(Func<CancellationToken,Task> operation){ Interlocked.Increment(ref progressVersion); busy=true; percent=0; status="Preparando…"; cancel=new CancellationTokenSource(); Push(); try{ await operation(cancel.Token); status="Operação concluída."; percent=100; } catch(OperationCanceledException){ status="Operação cancelada. Originais preservados."; percent=0; throw; } catch(Exception){ status="Não foi possível concluir. Veja os detalhes do erro."; percent=0; throw; } finally { Interlocked.Increment(ref progressVersion); busy=false; cancel.Dispose(); cancel=null; foreach(Job j in session.files) if(j.state=="Aguardando") j.state="Pronto"; Save(); Push(); if(closing) Close(); } }
  /// <summary>
  /// The checked jobs and the options are copied before starting, so edits made during the run do
  /// not affect it. The final state is picked by overwriting: with Before=100 MB and After=40 MB it
  /// reads "60% menor". After ≥ Before replaces that, and a TargetMB of 25 replaces it again when
  /// After exceeds 26214400 bytes. One job's error is recorded and the queue continues. A cancel
  /// marks the current job and stops the loop.
  /// </summary>
  private async Task RunQueue(){ Job[] jobs=session.files.Where(delegate(Job j){return j.use;}).ToArray(); if(jobs.Length==0) throw new IOException("Marque pelo menos um vídeo na coluna Usar."); Options options=session.options.Copy(); Engine.Validate(options); await Operate(async delegate(CancellationToken token){ int done=0,bad=0; foreach(Job j in jobs){ j.state="Aguardando"; } Save(); Push(); foreach(Job job in jobs) { token.ThrowIfCancellationRequested(); job.state="Processando"; job.error=""; Save(); Push(); try{ Result result = await Task.Run(delegate{return engine.Compress(job.path,options,Progress,token);}); job.output=result.Output; job.after=result.After; job.state="Concluído · "+(100.0-100.0*result.After/result.Before).ToString("F0")+"% menor"; if(result.After>=result.Before) job.state="Concluído · arquivo não diminuiu"; if(options.TargetMB>0 && result.After>options.TargetMB*1048576.0) job.state="Concluído · acima do tamanho desejado"; job.use=false; done++; } catch(OperationCanceledException){ job.state="Cancelado · marque para tentar novamente"; throw; } catch(Exception ex){ job.state="Erro · veja detalhes"; job.error=ex.Message; bad++; Send(new{type="error",message=job.name+"\n"+ex.Message}); } finally { Save(); Push(); } } Report("Fila concluída",done+" concluído(s), "+bad+" erro(s).\r\nOriginais preservados. Os resultados estão ao lado dos vídeos de origem.\r\nConfira a leitura dos textos e o áudio antes de compartilhar."); }); }
  /// <summary>
  /// The chosen folder must contain both ffmpeg.exe and ffprobe.exe. The engine's GPU cache is
  /// reset, so acceleration is tested again with the new tools.
  /// </summary>
  private void ConfigureTools(){ using(var dialog=new FolderBrowserDialog{Description="Pasta que contém ffmpeg.exe e ffprobe.exe"}) { if(dialog.ShowDialog(this)!=DialogResult.OK) return; if(!File.Exists(Path.Combine(dialog.SelectedPath,"ffmpeg.exe")) || !File.Exists(Path.Combine(dialog.SelectedPath,"ffprobe.exe"))) throw new IOException("A pasta precisa conter ffmpeg.exe e ffprobe.exe."); settings.ToolsDirectory=dialog.SelectedPath; Store.Save(settings); engine.ResetGpuCache(); Report("FFmpeg configurado","Ferramentas locais configuradas. A aceleração será testada novamente na próxima conversão."); } }
  /// <summary>
  /// A blank key never overwrites the stored one. "Apagar" saves an empty string instead, which
  /// removes the key. The model name is changed only when a non-blank value is saved together with
  /// a key.
  /// </summary>
  private void ConfigureKey(){ using(var dialog=new Form{Text="Chave da API · somente neste usuário",Size=new Size(580,265),StartPosition=FormStartPosition.CenterParent,MinimizeBox=false,MaximizeBox=false,FormBorderStyle=FormBorderStyle.FixedDialog}) { var info=new Label{Left=20,Top=17,Width=525,Height=40,Text="Opcional. A chave é protegida pelo Windows e fica fora do instalador.\r\nA compactação funciona sem chave e sem internet."}; var key=new TextBox{Left=20,Top=65,Width=520,UseSystemPasswordChar=true,Text=""}; var model=new TextBox{Left=105,Top=103,Width=435,Text=settings.Model}; var mlabel=new Label{Left=20,Top=106,Text="Modelo",Width=80}; var save=new Button{Left=20,Top=150,Width=245,Height=36,Text="Salvar neste usuário do Windows"}; var erase=new Button{Left=280,Top=150,Width=260,Height=36,Text="Apagar chave salva"}; save.Click+=delegate{ if(string.IsNullOrWhiteSpace(key.Text)) { MessageBox.Show(dialog,"Digite uma nova chave para salvar. A chave existente será preservada; use Apagar chave salva para removê-la.");return; } try{ Adviser.SaveKey(key.Text); if(!string.IsNullOrWhiteSpace(model.Text)) settings.Model=model.Text.Trim(); Store.Save(settings); dialog.Close();} catch { MessageBox.Show(dialog,"Não foi possível salvar a chave neste perfil."); } }; erase.Click+=delegate{ Adviser.SaveKey("");key.Clear();dialog.Close(); }; dialog.Controls.AddRange(new Control[]{info,key,model,mlabel,save,erase}); dialog.ShowDialog(this); } }
 }
}
