/*
 * Either reports through its exit code whether a WebView2 runtime is available, or applies an
 * optional data-directory override and runs the main form.
 */
using System; using System.IO; using System.Linq; using System.Windows.Forms; using Microsoft.Web.WebView2.Core;
namespace CompactarVideo { static class Program { [STAThread] static int Main(string[] args) {
 // Returns 0 when a runtime version string is reported and 2 when it is blank or the query throws;
 // no UI starts in this mode.
 if (args.Length == 1 && args[0] == "--check-runtime") { try { return string.IsNullOrWhiteSpace(CoreWebView2Environment.GetAvailableBrowserVersionString()) ? 2 : 0; } catch { return 2; } }
 Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
 // "--data=" is seven characters long, and a relative path resolves against the current directory
 // before the form first uses Store.
 var d = args.FirstOrDefault(a => a.StartsWith("--data=")); if (d != null) Store.DataDirectory = Path.GetFullPath(d.Substring(7));
 Application.Run(new DesktopForm(args)); return 0; } } }
