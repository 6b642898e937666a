/*
 * Exercises Engine directly on the videos Media makes: inspection text, remux and audio-only
 * output, the CPU benchmark, and target-size bitrates over a cut. It also checks the ffmpeg
 * arguments each option adds, option validation, encoder choice and refusals, and Windows-style
 * quoting. Each compression runs on a fresh copy, so every output lands in its own folder.
 */
using System; using System.IO; using System.Threading; using Xunit;
namespace CompactarVideo.Tests {
 public class EngineTests {
  // The engine as DesktopForm makes it: rooted where the program runs.
  readonly Engine engine=new Engine(Media.Root); static readonly CancellationToken None=CancellationToken.None;
  /// <summary>
  /// The progress callback is an empty delegate; source defaults to the 8 s clip with audio.
  /// </summary>
  Result Compress(Options o,string source=null){ return engine.Compress(Media.Fresh(source??Media.Clip),o,delegate{},None); }
  string Refusal(Func<object> action){ return Assert.Throws<IOException>(action).Message; }
  [Fact] public void DetailsDescribeTheVideo(){ string text=engine.Inspect(Media.Clip,None).Friendly();
   foreach(string line in new[]{"Duração: 0 h 0 min 8 s","Resolução: 320 × 240 pixels","Vídeo: H.264","Áudio: AAC","HDR: não identificado no arquivo"}) Assert.Contains(line,text); }
  [Fact] public void RemuxCopiesIntoMkv(){ Result r=Compress(new Options{Mode="Remux",Container="MKV"});
   Assert.Equal("clip_convertido.mkv",Path.GetFileName(r.Output)); Assert.Equal("copy",r.Encoder); Assert.Equal("h264",engine.Inspect(r.Output,None).Codec); }
  [Fact] public void AudioIsExtractedAsMp3(){ Result r=Compress(new Options{Mode="Audio"});
   Assert.Equal("clip_audio.mp3",Path.GetFileName(r.Output)); Assert.Equal("mp3",Engine.Capture(engine.Tool("ffprobe"),"-v error -show_entries stream=codec_name -of csv=p=0 "+Engine.Quote(r.Output),30000,None).Trim()); }
  /// <summary>
  /// The test expects NVENC to be reported unavailable and no subfolder to be left in amostras.
  /// </summary>
  [Fact] public void BenchmarkTimesTheCpuAndFindsNoNvenc(){ string text=engine.Benchmark(Media.Clip,new Options(),delegate{},None);
   Assert.Contains("Processador (CPU): levou",text); Assert.Contains("NVIDIA: indisponível para este codec.",text); Assert.Empty(Directory.GetDirectories(Path.Combine(Store.Root,"amostras"))); }
  [Fact] public void TargetSizeOverTheCutBecomesABitrateOrIsRefused(){
   // 1 MB over the 4 s cut: 1·1048576·8/4/1000·0.94 − 128 kbps of audio = 1843 kbps.
   Result r=Compress(new Options{Start=2,Seconds=4,TargetMB=1}); string log=File.ReadAllText(r.Log);
   // bufsize is twice the bitrate: 2·1843 = 3686k.
   Assert.Contains(" -ss 2 -t 4 ",log); Assert.Contains("-b:v 1843k -maxrate 1843k -bufsize 3686k",log); Assert.InRange(engine.Inspect(r.Output,None).Duration,3.9,4.1);
   // 0.05 MB over 4 s gives about 98.6 kbps before the 128 kbps of audio and below zero after it,
   // so it is too small; 100000 MB gives about 197 million kbps, which is excessive.
   Assert.Contains("muito pequeno",Refusal(()=>Compress(new Options{Seconds=4,TargetMB=0.05}))); Assert.Contains("excessivo",Refusal(()=>Compress(new Options{Seconds=4,TargetMB=100000}))); }
  [Fact] public void ArgumentsFollowTheOptions(){ Func<Options,string,string> args=(o,encoder)=>Engine.BuildArguments("in.mp4","out.mp4",o,encoder);
   // Compacto caps the size at 1280×720 through min(), so smaller inputs are not enlarged.
   Assert.Contains("scale=w='min(1280,iw)':h='min(720,ih)'",args(new Options{Quality="Compacto"},"libx264"));
   // Esquerda rotates with transpose=2, then rounds width and height down to even numbers.
   Assert.Contains("-vf \"transpose=2,scale=trunc(iw/2)*2:trunc(ih/2)*2\"",args(new Options{Rotation="Esquerda"},"libx264"));
   string mute=args(new Options{Mute=true},"libx264"); Assert.Contains(" -an ",mute); Assert.DoesNotContain("-c:a",mute);
   // faststart is added for MP4 and left out for MKV; the hvc1 tag below follows the same rule.
   Assert.Contains("-movflags +faststart",args(new Options(),"libx264")); Assert.DoesNotContain("-movflags",args(new Options{Container="MKV"},"libx264"));
   Assert.Contains("-c:v libx265 -preset medium -crf 27",args(new Options{Codec="HEVC"},"libx265")); Assert.Contains("-tag:v hvc1",args(new Options{Codec="HEVC"},"libx265")); Assert.DoesNotContain("hvc1",args(new Options{Codec="HEVC",Container="MKV"},"libx265")); }
  [Fact] public void InvalidOptionsAreRefused(){ Assert.Throws<ArgumentException>(()=>Engine.Validate(null));
   foreach(Options o in new[]{new Options{Quality="Máxima"},new Options{Fps=24},new Options{TargetMB=-1},new Options{Seconds=double.PositiveInfinity}}) Assert.Throws<ArgumentException>(()=>Engine.Validate(o));
   // Remux copies streams, so a cut or a rotation is refused with the Troca rápida message.
   foreach(Options o in new[]{new Options{Mode="Remux",Start=1},new Options{Mode="Remux",Rotation="Direita"}}) Assert.StartsWith("Troca rápida",Assert.Throws<ArgumentException>(()=>Engine.Validate(o)).Message); }
  [Fact] public void EncoderAndInputRefusals(){ Assert.Equal("libx264",engine.Encoder(new Options(),None));
   Assert.StartsWith("AV1 requer NVENC",Refusal(()=>engine.Encoder(new Options{Codec="AV1",Hardware="CPU"},None))); Assert.StartsWith("NVENC indisponível",Refusal(()=>engine.Encoder(new Options{Hardware="NVIDIA"},None)));
   // A start of 100 s lies past the 8 s clip, and the silent clip has no audio to extract.
   Assert.Contains("menor que a duração",Refusal(()=>Compress(new Options{Start=100}))); Assert.Contains("não possui áudio",Refusal(()=>Compress(new Options{Mode="Audio"},Media.Silent)));
   Assert.Equal("Arquivo de vídeo não encontrado.",Refusal(()=>engine.Inspect(Path.Combine(Media.Data,"nenhum.mp4"),None))); }
  /// <summary>
  /// Backslashes are doubled only where a quote follows, including the closing one, and each
  /// embedded quote gets one more backslash; a\b c keeps its lone backslash.
  /// </summary>
  [Fact] public void QuoteFollowsTheWindowsRules(){ Assert.Equal(@"""C:\dir\\""",Engine.Quote(@"C:\dir\")); Assert.Equal(@"""a\b c""",Engine.Quote(@"a\b c")); Assert.Equal(@"""a\""b""",Engine.Quote(@"a""b")); Assert.Equal(@"""a\\\""b""",Engine.Quote(@"a\""b")); }
 }
}
