using System; using System.IO; using System.Threading; using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization=true)]
namespace CompactarVideo.Tests {
 /// <summary>
 /// One data folder for the whole run, ffmpeg.exe/ffprobe.exe links in bin/ beside the program (where Engine.Tool
 /// looks first), and small videos made with Debian's ffmpeg from lavfi sources.
 /// </summary>
 static class Media {
  public static readonly string Data=Path.Combine(Path.GetTempPath(),"compactar-testes-"+Guid.NewGuid().ToString("N")), Root=AppDomain.CurrentDomain.BaseDirectory, Clip, Silent;
  static Media(){ Store.DataDirectory=Data; string bin=Path.Combine(Root,"bin"); Directory.CreateDirectory(bin); foreach(string tool in new[]{"ffmpeg","ffprobe"}) Run("ln","-sf /usr/bin/"+tool+" "+Engine.Quote(Path.Combine(bin,tool+".exe")));
   Clip=Make("clip.mp4","-f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine=frequency=440 -t 8 -c:v libx264 -c:a aac -shortest"); Silent=Make("mudo.mp4","-f lavfi -i testsrc=size=320x240:rate=25 -t 3 -c:v libx264"); }
  public static string Make(string name,string args){ string path=Path.Combine(Data,"origem",name); Directory.CreateDirectory(Path.GetDirectoryName(path)); Run("ffmpeg","-v error -y "+args+" "+Engine.Quote(path)); return path; }
  /// <summary>A copy in a folder of its own, so that each test's results stand alone beside it.</summary>
  public static string Fresh(string source){ string dir=Path.Combine(Data,Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); string path=Path.Combine(dir,Path.GetFileName(source)); File.Copy(source,path); return path; }
  static void Run(string exe,string args){ Engine.Capture(exe,args,120000,CancellationToken.None); }
 }
}
