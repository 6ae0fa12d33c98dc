/*
 * Runs the installer headless when given exactly one of three install flags, returning 0 on
 * success or 1 after saving the error message in the cache; with any other arguments it shows the
 * interactive form.
 */
using System;
using System.Windows.Forms;
namespace ObleVio {
 static class Program {
  [STAThread] static int Main(string[] args) {
   Application.EnableVisualStyles();
   Application.SetCompatibleTextRenderingDefault(false);
   if (args.Length==1&&(args[0]=="--install-only"||args[0]=="--install-cli-only"||args[0]=="--install-desktop-only")) {
    // The progress callback discards updates. The desktop part is skipped only for the CLI-only
    // flag and the CLI only for the desktop-only flag, so --install-only installs both.
    try { System.Threading.Tasks.Task.Run(()=>Setup.Install(delegate{}, args[0]!="--install-cli-only", args[0]!="--install-desktop-only")).GetAwaiter().GetResult(); return 0; }
    catch(Exception e){ System.IO.Directory.CreateDirectory(Setup.Cache); System.IO.File.WriteAllText(System.IO.Path.Combine(Setup.Cache,"install-error.txt"),e.Message); return 1; }
   }
   Application.Run(new InstallerForm());
   return 0;
  }
 }
}
