/*
 * Wraps the ffmpeg and ffprobe executables to probe a video, compress it, change its container or
 * extract its audio, and to time CPU against NVIDIA encoding on a short sample. Engine finds the
 * tools, reads stream facts from ffprobe's JSON output, chooses an encoder and builds one ffmpeg
 * argument string. It then runs ffmpeg while parsing its progress output, writes to a temporary
 * file, and only renames that file once the result has been checked. The results of the NVENC
 * probe are cached per encoder in a dictionary that is guarded by a lock, and ResetGpuCache clears
 * that cache. Job and Session hold the per-file state and the shared options.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CompactarVideo {
 public sealed class Engine {
  /// <summary>
  /// The cache key is the NVENC encoder name and the value is whether a test encode succeeded.
  /// Every read and write locks the dictionary itself. The root folder's bin subfolder is the first
  /// place Tool searches.
  /// </summary>
  readonly string root;readonly Dictionary<string,bool> available=new Dictionary<string,bool>();
  public Engine(string root){this.root=root;}
  /// <summary>
  /// After this clear, the next GpuAvailable call for each codec runs its test encode again.
  /// </summary>
  public void ResetGpuCache(){lock(available)available.Clear();}
  /// <summary>
  /// Applies Windows command-line quoting. Backslashes are counted and are only doubled when they
  /// come before a quote, with one extra backslash to escape that quote, or when they come before
  /// the closing quote. Example: a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\".
  /// </summary>
  public static string Quote(string value){var sb=new StringBuilder("\"");int bs=0;foreach(char c in value){if(c=='\\')bs++;else{sb.Append('\\',c=='"'?bs*2+1:bs);sb.Append(c);bs=0;}}sb.Append('\\',bs*2);return sb.Append('"').ToString();}
  /// <summary>
  /// Searches root\bin first, then the ToolsDirectory setting reloaded from Store, then each PATH
  /// entry with its quotes trimmed. A PATH entry whose characters make Path.Combine throw
  /// ArgumentException is skipped.
  /// </summary>
  public string Tool(string name){var s=Store.Load();foreach(string dir in new[]{Path.Combine(root,"bin"),s.ToolsDirectory}){if(!string.IsNullOrWhiteSpace(dir)){var p=Path.Combine(dir,name+".exe");if(File.Exists(p))return p;}}foreach(string dir in (Environment.GetEnvironmentVariable("PATH")??"").Split(';')){try{var p=Path.Combine(dir.Trim('"'),name+".exe");if(File.Exists(p))return p;}catch(ArgumentException){}}throw new IOException(name+".exe não encontrado. Em Ferramentas, selecione a pasta que contém ffmpeg.exe e ffprobe.exe.");}
  /// <summary>
  /// Both output streams are redirected, so every caller must drain both of them or the child can
  /// block on a full pipe.
  /// </summary>
  static Process ProcessFor(string exe,string args){return new Process{StartInfo=new ProcessStartInfo{FileName=exe,Arguments=args,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8}};}
  static void Kill(Process p){try{if(!p.HasExited)p.Kill();}catch(InvalidOperationException){}}
  /// <summary>
  /// Both reads start before the wait, so large output cannot stall the child. The timeout is in
  /// milliseconds. Cancellation kills the process, and the later ThrowIfCancellationRequested
  /// reports that kill as a cancellation rather than as an exit-code error. A nonzero exit code
  /// throws with the stderr text when there is any.
  /// </summary>
  public static string Capture(string exe,string args,int timeout,CancellationToken token){using(var p=ProcessFor(exe,args)){p.Start();var outTask=p.StandardOutput.ReadToEndAsync();var errTask=p.StandardError.ReadToEndAsync();using(token.Register(()=>Kill(p))){if(!p.WaitForExit(timeout)){Kill(p);p.WaitForExit();throw new IOException("A operação de análise excedeu o tempo de espera.");}var outText=outTask.Result;var err=errTask.Result;token.ThrowIfCancellationRequested();if(p.ExitCode!=0)throw new IOException(err.Length>0?err:"Ferramenta retornou código "+p.ExitCode);return outText;}}}
  /// <summary>
  /// Duration is parsed with the invariant culture and is left unchanged if it is missing. The
  /// first video stream that is not an attached picture supplies codec, size and transfer, so
  /// embedded cover art is never chosen. The first audio stream replaces the "sem áudio"
  /// placeholder. A file with no qualifying video stream throws.
  /// </summary>
  public VideoInfo Inspect(string path,CancellationToken token){if(string.IsNullOrWhiteSpace(path)||!File.Exists(path))throw new IOException("Arquivo de vídeo não encontrado.");string json=Capture(Tool("ffprobe"),"-v error -protocol_whitelist file,pipe -show_entries format=duration:stream=codec_type,codec_name,width,height,color_transfer:stream_disposition=attached_pic -of json "+Quote(Path.GetFullPath(path)),30000,token);var obj=Store.Json.Deserialize<Dictionary<string,object>>(json);var info=new VideoInfo{Bytes=new FileInfo(path).Length,Audio="sem áudio",Codec="",Transfer=""};object fmt,o;if(obj.TryGetValue("format",out fmt)&&((Dictionary<string,object>)fmt).TryGetValue("duration",out o))double.TryParse(Convert.ToString(o,CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture,out info.Duration);object streams;if(obj.TryGetValue("streams",out streams)){foreach(Dictionary<string,object> st in (IEnumerable)streams){string type=Convert.ToString(st["codec_type"]);bool picture=false;if(st.ContainsKey("disposition")){var dispo=(Dictionary<string,object>)st["disposition"];picture=dispo.ContainsKey("attached_pic")&&Convert.ToInt32(dispo["attached_pic"])!=0;}if(type=="video"&&!picture&&info.Codec==""){info.Codec=Convert.ToString(st["codec_name"]);info.Width=Convert.ToInt32(st["width"]);info.Height=Convert.ToInt32(st["height"]);if(st.ContainsKey("color_transfer"))info.Transfer=Convert.ToString(st["color_transfer"]);}if(type=="audio"&&info.Audio=="sem áudio")info.Audio=Convert.ToString(st["codec_name"]);}}if(info.Codec=="")throw new IOException("O arquivo não contém uma faixa de vídeo utilizável.");return info;}
  /// <summary>
  /// Any codec other than HEVC or AV1 maps to h264_nvenc. The probe encodes 0.3 seconds of
  /// synthetic 256x144 video to a null output. Any failure caches false so that later calls skip
  /// the probe, while cancellation is rethrown and not cached. The lock is not held during the
  /// probe, so simultaneous first calls may each run it.
  /// </summary>
  public bool GpuAvailable(string codec,CancellationToken token){string key=codec=="HEVC"?"hevc_nvenc":(codec=="AV1"?"av1_nvenc":"h264_nvenc");lock(available)if(available.ContainsKey(key))return available[key];try{Capture(Tool("ffmpeg"),"-v error -nostdin -f lavfi -i color=size=256x144:rate=10 -t 0.3 -c:v "+key+" -preset p4 -rc vbr -cq 24 -b:v 0 -f null -",15000,token);lock(available)available[key]=true;return true;}catch(OperationCanceledException){throw;}catch{lock(available)available[key]=false;return false;}}
  /// <summary>
  /// Auto uses NVENC when the probe succeeds and otherwise falls back to libx264 or libx265. NVIDIA
  /// has no fallback, and AV1 has no CPU encoder here, so Auto with AV1 and no GPU throws.
  /// </summary>
  public string Encoder(Options o,CancellationToken token){if(o.Mode!="Compactar")return "copy";if(o.Hardware!="CPU"&&GpuAvailable(o.Codec,token))return o.Codec=="HEVC"?"hevc_nvenc":(o.Codec=="AV1"?"av1_nvenc":"h264_nvenc");if(o.Hardware=="NVIDIA")throw new IOException("NVENC indisponível para este codec. Verifique o driver/FFmpeg ou escolha Auto/CPU.");if(o.Codec=="AV1")throw new IOException("AV1 requer NVENC neste utilitário. Escolha H.264 ou HEVC para processar pela CPU.");return o.Codec=="HEVC"?"libx265":"libx264";}
  /// <summary>
  /// Each string option must be one of its listed values. Fps must be 0 or 30, TargetMB must be
  /// finite and between 0 and 100000, and Start and Seconds must be finite and non-negative. Remux
  /// also forbids trimming, rotation, the frame limit and resizing.
  /// </summary>
  public static void Validate(Options o){if(o==null)throw new ArgumentException("Opções ausentes.");if(Array.IndexOf(new[]{"Alta","Equilibrado","Compacto"},o.Quality)<0||Array.IndexOf(new[]{"H264","HEVC","AV1"},o.Codec)<0||Array.IndexOf(new[]{"Auto","CPU","NVIDIA"},o.Hardware)<0||Array.IndexOf(new[]{"MP4","MKV"},o.Container)<0||Array.IndexOf(new[]{"Compactar","Remux","Audio"},o.Mode)<0||Array.IndexOf(new[]{"Original","1080p","720p","480p"},o.Resolution)<0||Array.IndexOf(new[]{"Nenhuma","Direita","Esquerda"},o.Rotation)<0||(o.Fps!=0&&o.Fps!=30)||o.TargetMB<0||o.TargetMB>100000||double.IsNaN(o.TargetMB)||double.IsInfinity(o.TargetMB)||o.VideoKbps<0||o.Start<0||o.Seconds<0||double.IsNaN(o.Start)||double.IsNaN(o.Seconds)||double.IsInfinity(o.Start)||double.IsInfinity(o.Seconds))throw new ArgumentException("Opções inválidas.");if(o.Mode=="Remux"&&(o.Start>0||o.Seconds>0||o.Rotation!="Nenhuma"||o.Fps!=0||o.Resolution!="Original"))throw new ArgumentException("Troca rápida de contêiner exige resolução original, sem corte, rotação ou limite de quadros.");}
  /// <summary>
  /// Because -ss and -t follow -i, they trim the output. Audio mode returns early with the first
  /// audio track as 192k MP3. Otherwise 0:V:0 takes the first video stream that is not an attached
  /// picture, and the trailing ? lets inputs without audio pass. Subtitles, data and metadata are
  /// dropped.
  /// </summary>
  public static string BuildArguments(string input,string output,Options o,string encoder){Validate(o);string a="-hide_banner -nostdin -n -loglevel warning -protocol_whitelist file,pipe ";a+="-i "+Quote(input);if(o.Start>0)a+=" -ss "+o.Start.ToString(CultureInfo.InvariantCulture);if(o.Seconds>0)a+=" -t "+o.Seconds.ToString(CultureInfo.InvariantCulture);if(o.Mode=="Audio")return a+" -map 0:a:0 -vn -c:a libmp3lame -b:a 192k -map_metadata -1 -progress pipe:1 -nostats "+Quote(output);a+=" -map 0:V:0"+(o.Mute?" -an":" -map 0:a:0?")+" -sn -dn -map_metadata -1";
   // The quality value is 20 for Alta, 24 for Equilibrado and 28 for Compacto, plus 3 for HEVC or
   // 4 for AV1, so Compacto HEVC gives 31. A positive VideoKbps switches to bitrate mode, so 2000
   // gives -b:v 2000k -maxrate 2000k -bufsize 4000k. NVENC uses -cq with -b:v 0, and the CPU
   // encoders use -crf.
   if(o.Mode=="Remux")a+=" -c copy";else{bool gpu=encoder.EndsWith("_nvenc");int q=o.Quality=="Alta"?20:(o.Quality=="Compacto"?28:24);if(o.Codec=="HEVC")q+=3;if(o.Codec=="AV1")q+=4;a+=" -c:v "+encoder+(o.VideoKbps>0?(gpu?" -preset p4 -rc vbr":" -preset medium")+" -b:v "+o.VideoKbps+"k -maxrate "+o.VideoKbps+"k -bufsize "+(o.VideoKbps*2)+"k":(gpu?" -preset p4 -rc vbr -cq "+q+" -b:v 0":" -preset medium -crf "+q));
    // The transpose runs before scale, so the size limit applies to the rotated frame. Compacto
    // turns Original into 720p. min(target, input) never upscales, keeps the aspect ratio and
    // forces even sizes. Original only rounds each side down to an even number, so 1921x1081
    // becomes 1920x1080.
    string f=o.Rotation=="Direita"?"transpose=1,":(o.Rotation=="Esquerda"?"transpose=2,":"");string r=o.Resolution;if(r=="Original"&&o.Quality=="Compacto")r="720p";string scale=r=="1080p"?"1920:1080":r=="720p"?"1280:720":r=="480p"?"854:480":"";if(scale!=""){var wh=scale.Split(':');f+="scale=w='min("+wh[0]+",iw)':h='min("+wh[1]+",ih)':force_original_aspect_ratio=decrease:force_divisible_by=2";}else f+="scale=trunc(iw/2)*2:trunc(ih/2)*2";if(o.Fps==30)f+=",fps=30";
    // The hvc1 tag is only added for HEVC in MP4. Audio bitrates of 96k or 128k match the audio
    // deduction Compress makes for a target size.
    a+=" -vf "+Quote(f)+" -pix_fmt yuv420p";if(o.Codec=="HEVC"&&o.Container=="MP4")a+=" -tag:v hvc1";if(!o.Mute)a+=" -c:a aac -b:a "+(o.Quality=="Compacto"?"96k":"128k");}
   // faststart also applies to Remux output. The -progress pipe:1 option writes the key=value
   // lines that Compress reads from stdout.
   if(o.Container=="MP4")a+=" -movflags +faststart";return a+" -progress pipe:1 -nostats "+Quote(output);}
  /// <summary>
  /// Works on a copy of the options with VideoKbps reset, so the caller's object is untouched and
  /// the bitrate only comes from TargetMB. videoSeconds is the time left after Start, capped by
  /// Seconds: for 120 s with Start 30, Seconds 60 gives 60 and Seconds 200 gives 90. The GUID temp
  /// name sits in the output folder, so the final move stays on one volume.
  /// </summary>
  public Result Compress(string input,Options options,Action<int,string> progress,CancellationToken token){if(options==null)throw new ArgumentException("Opções ausentes.");var o=options.Copy();o.VideoKbps=0;Validate(o);input=Path.GetFullPath(input);progress(-1,"Analisando vídeo...");var info=Inspect(input,token);if(o.Start>=info.Duration&&info.Duration>0)throw new IOException("O início do corte deve ser menor que a duração do vídeo.");if(o.Mode=="Compactar"&&info.Hdr)throw new IOException("Vídeo HDR detectado. Use Trocar contêiner para preservar o vídeo; esta versão não converte HDR para SDR.");if(o.Mode=="Audio"&&info.Audio=="sem áudio")throw new IOException("Este vídeo não possui áudio para extrair.");string enc=Encoder(o,token);string ext=o.Mode=="Audio"?".mp3":(o.Container.ToLowerInvariant()=="mkv"?".mkv":".mp4");string folder=o.OutputDirectory??Path.GetDirectoryName(input);Directory.CreateDirectory(folder);string baseName=Path.GetFileNameWithoutExtension(input)+(o.IsSample?"_amostra_6s":"")+(o.Mode=="Audio"?"_audio":(o.Mode=="Remux"?"_convertido":"_compactado_"+o.Quality.ToLowerInvariant()+"_"+o.Codec.ToLowerInvariant()));string temp=Path.Combine(folder,".compactando-"+Guid.NewGuid().ToString("N")+ext);string logDir=Path.Combine(Store.Root,"logs");Directory.CreateDirectory(logDir);string logPath=Path.Combine(logDir,DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8)+".log");double videoSeconds=Math.Max(0,info.Duration-o.Start);if(o.Seconds>0&&(videoSeconds==0||o.Seconds<videoSeconds))videoSeconds=o.Seconds;
  // Converts the target to kbps with a 0.94 margin and then subtracts the audio bitrate. For 50 MB
  // over 100 s: 419430400 bits / 100 / 1000 = 4194.3; times 0.94 is 3942.6; minus 128 gives 3814
  // kbps. Results below 100 kbps are rejected.
  if(o.TargetMB>0&&o.Mode=="Compactar"){if(videoSeconds<=0)throw new IOException("Não foi possível calcular a duração para o tamanho desejado.");double audio=o.Mute||info.Audio=="sem áudio"?0:(o.Quality=="Compacto"?96:128);double auto=Math.Floor((o.TargetMB*1024.0*1024.0*8.0/videoSeconds/1000.0)*.94-audio);if(auto>1000000)throw new IOException("Tamanho desejado excessivo para esta duração. Reduza o valor ou use 0 para manter a qualidade escolhida.");o.VideoKbps=(int)Math.Max(0,auto);if(o.VideoKbps<100)throw new IOException("Tamanho desejado muito pequeno para esta duração. Aumente o limite ou corte um trecho.");}
   // saved stays false until the rename succeeds, and the finally block uses it to decide whether
   // to delete the temp file.
   string args=BuildArguments(input,temp,o,enc);bool saved=false;var sw=Stopwatch.StartNew();
   // stderr goes to the log on its own task while this thread parses stdout. Percent is capped at
   // 99 so that 100 only follows validation, and it is -1 when the length is unknown. The ETA is
   // remaining media time divided by speed: 15 s done of 60 at 2.0x gives 25% and about 00:00:22.
   try{using(var log=new StreamWriter(logPath,false,Encoding.UTF8)){log.WriteLine("Compactar Vídeo 3.0.2 | "+DateTime.Now.ToString("O"));log.WriteLine(args);log.Flush();using(var p=ProcessFor(Tool("ffmpeg"),args)){p.Start();var reader=Task.Run(()=>{string line;while((line=p.StandardError.ReadLine())!=null)log.WriteLine(line);});using(token.Register(()=>Kill(p))){double speed=0;string line;while((line=p.StandardOutput.ReadLine())!=null){if(line.StartsWith("speed="))double.TryParse(line.Substring(6).TrimEnd('x'),NumberStyles.Float,CultureInfo.InvariantCulture,out speed);if(line.StartsWith("out_time_us=")){double us;if(double.TryParse(line.Substring(12),NumberStyles.Float,CultureInfo.InvariantCulture,out us)){double seconds=us/1000000.0;int percent=videoSeconds>0?(int)Math.Max(0,Math.Min(99,seconds/videoSeconds*100)):-1;string eta=speed>0&&videoSeconds>0?" · faltam ~"+TimeSpan.FromSeconds(Math.Max(0,(videoSeconds-seconds)/speed)).ToString(@"hh\:mm\:ss"):"";progress(percent,(percent>=0?percent+"% · ":"")+enc+(speed>0?" · "+speed.ToString("F1")+"x":"")+eta);}}}
     // The reader is awaited so the log is complete before the writer is disposed. The
     // cancellation check comes before the exit code, so a killed run surfaces as a cancellation.
     p.WaitForExit();reader.Wait();token.ThrowIfCancellationRequested();if(p.ExitCode!=0)throw new IOException("O FFmpeg não concluiu (código "+p.ExitCode+"). Verifique o registro. Em troca de contêiner, o codec original pode ser incompatível: use Compactar/converter.");}}}
   progress(99,"Validando saída...");
   if(!File.Exists(temp)||new FileInfo(temp).Length==0)throw new IOException("Saída vazia.");
   // Audio output is checked with a plain stream probe, because Inspect throws for files with no
   // video.
   if(o.Mode=="Audio")Capture(Tool("ffprobe"),"-v error -show_entries stream=codec_name -of csv=p=0 "+Quote(temp),30000,token);else Inspect(temp,token);
   // Tries baseName, then baseName_1, and so on up to _9999. File.Move fails when the target
   // exists, and that case moves on to the next name, while any failure with no existing target is
   // rethrown.
   string final=null;for(int i=0;i<10_000;i++){token.ThrowIfCancellationRequested();final=Path.Combine(folder,baseName+(i==0?"":"_"+i)+ext);try{File.Move(temp,final);saved=true;break;}catch(IOException){if(!File.Exists(final))throw;}}
   if(!saved)throw new IOException("Não há nome de saída disponível.");sw.Stop();progress(100,"Concluído");return new Result{Output=final,Log=logPath,Encoder=enc,Before=info.Bytes,After=new FileInfo(final).Length,Elapsed=sw.Elapsed.TotalSeconds,VideoSeconds=videoSeconds};}
   catch(OperationCanceledException){throw;}catch(Exception ex){throw new IOException(ex.Message+"\r\n\r\nRegistro: "+logPath,ex);}finally{if(!saved)for(int i=0;i<20;i++){try{if(File.Exists(temp))File.Delete(temp);break;}catch(IOException){Thread.Sleep(100);}catch(UnauthorizedAccessException){break;}}}
  }
  public string Benchmark(string input,Options options,Action<int,string> progress,CancellationToken token){var info=Inspect(input,token);var text=new StringBuilder("Foi testada apenas uma amostra de até 6 segundos. O vídeo inteiro não foi compactado.\r\n\r\n");string temp=Path.Combine(Store.Root,"amostras",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temp);
   // Starts at one third of the video when it is longer than 12 s, otherwise at 0. Six seconds are
   // stream-copied into MKV, so both runs read the same input and the cutting step stays outside
   // their timings.
   try{string source=Path.Combine(temp,"trecho-original.mkv");progress(-1,"Preparando uma única amostra para os dois testes...");double start=info.Duration>12?info.Duration/3.0:0;Capture(Tool("ffmpeg"),"-v error -nostdin -n -protocol_whitelist file,pipe -ss "+start.ToString(CultureInfo.InvariantCulture)+" -i "+Quote(Path.GetFullPath(input))+" -t 6 -map 0:V:0 -map 0:a:0? -c copy -avoid_negative_ts make_zero "+Quote(source),60000,token);double best=double.MaxValue;string bestHardware="";int tested=0;
    foreach(string hw in new[]{"CPU","NVIDIA"}){
     // AV1 is skipped on CPU because Encoder throws for that combination.
     if(options.Codec=="AV1"&&hw=="CPU")continue;
     // Each run compresses the whole sample with no target size and writes into the sample folder,
     // so the finally block removes it.
     if(hw=="NVIDIA"&&!GpuAvailable(options.Codec,token)){text.AppendLine("NVIDIA: indisponível para este codec.");continue;}var test=options.Copy();test.Mode="Compactar";test.Hardware=hw;test.Start=0;test.Seconds=6;test.TargetMB=0;test.OutputDirectory=temp;progress(-1,"Medindo "+hw+"...");
     // The Elapsed value from Compress is compared, the fastest hardware is kept, and each output
     // is deleted right away.
     var result=Compress(source,test,progress,token);string label=hw=="CPU"?"Processador (CPU)":"Placa NVIDIA (GPU)";text.AppendLine(string.Format(CultureInfo.GetCultureInfo("pt-BR"),"{0}: levou {1:F2} segundos; trecho convertido com {2:N0} KB.",label,result.Elapsed,result.After/1024.0));if(result.Elapsed<best){best=result.Elapsed;bestHardware=hw;}tested++;File.Delete(result.Output);}
    // The comparison sentence only appears when both CPU and NVIDIA ran.
    if(tested>1)text.AppendLine("\r\nNesta amostra, "+(bestHardware=="CPU"?"o processador (CPU)":"a placa NVIDIA (GPU)")+" terminou em menos tempo.");
    return text+"\r\nA preparação do trecho ficou fora dos tempos acima. A comparação inclui leitura do trecho, filtros e gravação; não mede apenas o codificador. Não garante o mesmo resultado no vídeo inteiro ou a mesma qualidade visual. Amostras removidas; nenhuma configuração foi alterada.";
   }finally{foreach(string f in Directory.GetFiles(temp))File.Delete(f);Directory.Delete(temp);}
  }
 }
 /// <summary>
 /// Each job gets a random 32-hex-digit id and starts in state "Pronto" with use set to true.
 /// </summary>
 public sealed class Job{public string id=Guid.NewGuid().ToString("N");public string path;public string name;public long size;public long after;public string state="Pronto";public string output="";public string error="";public bool use=true;}
 /// <summary>
 /// Groups the job list with one Options object shared by all of the jobs.
 /// </summary>
 public sealed class Session{public List<Job> files=new List<Job>();public Options options=new Options();}
}
