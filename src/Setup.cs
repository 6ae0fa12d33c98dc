/*
 * Downloads the desktop package, its license file and the CLI archive into a per-user cache tied
 * to the release, verifies each by SHA-256, then runs an embedded PowerShell script to install
 * them. Install checks the platform, calls Download for each selected part, and writes install.ps1
 * from the assembly's resources. It counts a run as successful only if the script exits with code
 * 0 and leaves a completion marker in the cache. Download reuses a cached file whose hash already
 * matches; otherwise it fetches the file with curl.exe from the mirror and the official source in
 * turn, polling the partial file's size for progress. ConfigureAtPath separately writes a TOML
 * config that routes the assistant through a custom provider, and Launch opens the app using a
 * record that the script leaves in the cache.
 */
using System; using System.Diagnostics; using System.IO; using System.Net; using System.Reflection; using System.Security.Cryptography; using System.Text;
namespace ObleVio {
 static class Setup {
  internal const string Release = "26.1123.12889.0";
  internal const string MirrorBase = "https://fast.downloads.example/docs/downloads/codex-all-20261203/";
  /// <summary>
  /// The folder name includes Release, so downloads cached under another release are never reused.
  /// </summary>
  internal static readonly string Cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObleVio", "Installer", Release);
  internal static readonly string CodexHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
  internal static readonly string ConfigPath = Path.Combine(CodexHome, "config.toml");
  internal static void Configure(string key) => ConfigureAtPath(key, ConfigPath);
  internal static void ConfigureAtPath(string key, string configPath) {
   // Rejects keys that are blank, shorter than 10 characters once trimmed, or contain a space,
   // tab, CR or LF anywhere, including at either end.
   if (string.IsNullOrWhiteSpace(key) || key.Trim().Length < 10 || key.IndexOfAny(new[]{'\r','\n','\t',' '}) >= 0) throw new Exception("请粘贴后台生成的完整 API Key。");
   Directory.CreateDirectory(Path.GetDirectoryName(configPath));
   // Backslashes are escaped before quotes so the key fits in a TOML basic string. In the other
   // order, the backslash added for a quote would be doubled: a"b must become a\"b, not a\\"b.
   string tomlKey = key.Trim().Replace("\\", "\\\\").Replace("\"", "\\\"");
   string desired = "model = \"gpt-5.6-terra\"\r\nmodel_provider = \"oblevio\"\r\nmodel_reasoning_effort = \"high\"\r\n\r\n"
    + "[model_providers.oblevio]\r\nname = \"ObleVio API\"\r\nbase_url = \"https://fast.downloads.example/v1\"\r\n"
    + "experimental_bearer_token = \"" + tomlKey + "\"\r\nwire_api = \"responses\"\r\nrequires_openai_auth = false\r\nsupports_websockets = false\r\n";
   // The config is staged in a uniquely named file beside the target and swapped in whole.
   // File.Replace keeps the old config as a .backup- file with a timestamp, and the finally
   // removes the staged file only when the replace or move left it behind.
   string staged = configPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
   try {
    File.WriteAllText(staged, desired, new UTF8Encoding(false));
    if (File.Exists(configPath)) File.Replace(staged, configPath, configPath + ".backup-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
    else File.Move(staged, configPath);
   } finally { if (File.Exists(staged)) File.Delete(staged); }
  }
  /// <summary>
  /// Throws if installed.txt is missing or has fewer than two lines. The second line plus !App
  /// forms a shell:AppsFolder path that Explorer opens.
  /// </summary>
  internal static void Launch() { var lines = File.ReadAllLines(Path.Combine(Cache,"installed.txt")); Process.Start(new ProcessStartInfo("explorer.exe", "shell:AppsFolder\\"+lines[1]+"!App") { UseShellExecute=true }); }
  internal static async System.Threading.Tasks.Task Install(Action<string,int> progress, bool desktop = true, bool cli = true) {
   if (!desktop && !cli) throw new Exception("请至少选择桌面版或 CLI。");
   // Accepts only 64-bit Windows that does not report ARM64.
   if (!Environment.Is64BitOperatingSystem || Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")=="ARM64") throw new Exception("此安装包适用于 Windows x64（Intel / AMD）电脑。");
   if (Environment.OSVersion.Version.Build < 19041) throw new Exception("需要 Windows 10 2004 或更新系统。");
   Directory.CreateDirectory(Cache); ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
   if (desktop) {
    await Download("ChatGPT-x64.msix","4d0e797e122775201b1b0baa4c23bbbf5ecc9992125c49841625edcad91d51f5","https://persistent.oaistatic.com/codex-app-prod/","正在下载官方桌面客户端（约 702 MB）…",progress);
    await Download("ChatGPT-License.xml","c26569dbc30c1f630d49a9bd305b6496b1a467319f495b21d1fc7919d3c0481a","https://persistent.oaistatic.com/codex-app-prod/","正在下载官方许可证…",progress);
   }
   if (cli) await Download("codex-x86_64-pc-windows-msvc.exe.zip","ed468a3dd2e32167bfe9b15908bd7d1ca1644ea6ba75dea033cd0aafc535b664","https://github.com/openai/codex/releases/download/rust-v0.173.0/","正在下载官方 CLI（约 195 MB）…",progress);
   string script=Path.Combine(Cache,"install.ps1");
   using(var r=Assembly.GetExecutingAssembly().GetManifestResourceStream("install.ps1"))
   using(var f=File.Create(script)) r.CopyTo(f);
   string done=Path.Combine(Cache,"install-complete.txt"), fail=Path.Combine(Cache,"install-error.txt");
   // Stale markers are removed so that files from an earlier run cannot make this run look
   // complete or report an old error.
   if (File.Exists(done)) File.Delete(done);
   if (File.Exists(fail)) File.Delete(fail);
   progress("正在安装并创建桌面快捷方式，请稍候…",-1);
   var p=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe"));
   p.Arguments="-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \""+script+"\" -Cache \""+Cache+"\""+(desktop?" -Desktop":"")+(cli?" -Cli":"");
   p.UseShellExecute=false; p.CreateNoWindow=true; p.RedirectStandardOutput=true; p.RedirectStandardError=true;
   using(var process=Process.Start(p)) {
    // Both pipes are drained asynchronously before waiting, so the script cannot block on a full
    // output buffer.
    System.Threading.Tasks.Task<string> so=process.StandardOutput.ReadToEndAsync(), se=process.StandardError.ReadToEndAsync();
    await System.Threading.Tasks.Task.Run(()=>process.WaitForExit());
    await System.Threading.Tasks.Task.WhenAll(so,se);
    // A failure throws the script's own error text if it wrote one, otherwise a generic message
    // with the exit code.
    if(process.ExitCode!=0 || !File.Exists(done)) throw new Exception(File.Exists(fail)?File.ReadAllText(fail):"安装未完成，请重试。错误码："+process.ExitCode);
   }
   progress("安装完成",100);
  }
  static async System.Threading.Tasks.Task Download(string name,string sha,string officialBase,string label,Action<string,int> progress){
   string dest=Path.Combine(Cache,name);
   if(await System.Threading.Tasks.Task.Run(()=>HashMatches(dest,sha))) return;
   string temp=dest+".partial";
   Exception last=null;
   // The CLI zip tries the mirror first; other files try the official source first.
   foreach(string baseUrl in name.EndsWith(".zip")?new[]{MirrorBase,officialBase}:new[]{officialBase,MirrorBase}) {
    try {
     string url=baseUrl+name;
     string curl=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"curl.exe");
     var p=new ProcessStartInfo(curl);
     p.Arguments="--fail --location --connect-timeout 15 --speed-limit 1024 --speed-time 30 --max-time 1800 --silent --show-error --output \""+temp+"\" \""+url+"\"";
     p.UseShellExecute=false; p.CreateNoWindow=true; p.RedirectStandardOutput=true; p.RedirectStandardError=true;
     using(var process=Process.Start(p)) {
      System.Threading.Tasks.Task<string> output=process.StandardOutput.ReadToEndAsync(), error=process.StandardError.ReadToEndAsync();
      try {
       // The expected sizes only scale progress, and any other file uses the license size. For
       // example, 367,918,457 bytes of the package gives 36,791,845,700 / 735,836,914 = 50%, and
       // the value is capped at 99 until curl exits.
       long expected = name=="ChatGPT-x64.msix" ? 735836914L : name.EndsWith(".zip") ? 204458661L : 2621L;
       while(!process.HasExited) { long n=File.Exists(temp)?new FileInfo(temp).Length:0; progress(label, (int)Math.Min(99, n*100/expected)); await System.Threading.Tasks.Task.Delay(1000); }
       await System.Threading.Tasks.Task.WhenAll(output,error);
       // Because of --fail, HTTP errors also give a non-zero exit, which the catch turns into a
       // try of the next source.
       if(process.ExitCode!=0) throw new Exception("下载线路暂时不可用："+error.Result.Trim());
      } finally { if(!process.HasExited){ process.Kill(); process.WaitForExit(); } }
     }
     progress("正在校验安装文件…",100);
     if(!await System.Threading.Tasks.Task.Run(()=>HashMatches(temp,sha))) throw new Exception("下载校验失败，请重新安装。");
     last=null; break;
    } catch(Exception e){ last=e; if(File.Exists(temp)) File.Delete(temp); }
   }
   // The file is moved into place only after its hash has been verified, replacing any stale copy.
   if(last!=null) throw last;
   if(File.Exists(dest)) File.Delete(dest);
   File.Move(temp,dest);
  }
  static bool HashMatches(string path,string expected){
   if(!File.Exists(path)) return false;
   // Compares the uppercase hex digest to the expected value, ignoring case.
   using(var f=File.OpenRead(path)) using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(f)).Replace("-","").Equals(expected,StringComparison.OrdinalIgnoreCase);
  }
 }
}
