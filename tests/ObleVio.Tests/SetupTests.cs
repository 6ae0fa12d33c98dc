/*
 * Runs the installer's jobs as Program and InstallerForm call them: Configure's file swap and key
 * check, Install's component check, the headless start, Launch's record and the embedded script.
 */
using System; using System.IO; using System.Reflection; using Xunit;
namespace ObleVio {
 public class SetupTests {
  /// <summary>
  /// Each call names a fresh, uncreated directory under the temp path, so tests never share a
  /// config file.
  /// </summary>
  static string TempConfig() => Path.Combine(Path.GetTempPath(), "oblevio-" + Guid.NewGuid().ToString("N"), "config.toml");
  [Fact] public void ConfigureWritesEscapedKeyAndKeepsBackup() {
   string path = TempConfig(), dir = Path.GetDirectoryName(path);
   Setup.ConfigureAtPath("sk-a\"b\\c12345\u3000", path);
   string first = File.ReadAllText(path);
   Assert.Contains("model_provider = \"oblevio\"", first);
   Assert.Contains("experimental_bearer_token = \"sk-a\\\"b\\\\c12345\"\r\n", first);
   // A second configure must replace the first file and leave exactly one backup whose text equals
   // the first write.
   Setup.ConfigureAtPath("sk-second-key", path);
   Assert.Contains("\"sk-second-key\"", File.ReadAllText(path));
   Assert.Equal(first, File.ReadAllText(Assert.Single(Directory.GetFiles(dir, "config.toml.backup-*"))));
   // No .tmp file may survive the swap.
   Assert.Empty(Directory.GetFiles(dir, "*.tmp"));
   Directory.Delete(dir, true);
  }
  /// <summary>
  /// Empty, too short, and a key with trailing CRLF must all be rejected.
  /// </summary>
  [Theory, InlineData(""), InlineData("sk-short"), InlineData("sk-abcdefghij\r\n")]
  public void ConfigureRejectsIncompleteKey(string key) {
   string path = TempConfig();
   Assert.Equal("请粘贴后台生成的完整 API Key。", Assert.Throws<Exception>(() => Setup.ConfigureAtPath(key, path)).Message);
   // Rejection must happen before the config directory is created.
   Assert.False(Directory.Exists(Path.GetDirectoryName(path)));
  }
  [Fact] public async System.Threading.Tasks.Task InstallNeedsAComponent() {
   // With both component flags false, Install throws this message.
   Assert.Equal("请至少选择桌面版或 CLI。", (await Assert.ThrowsAsync<Exception>(() => Setup.Install(delegate{}, false, false))).Message);
  }
  [Fact] public async System.Threading.Tasks.Task HeadlessInstallSavesErrorAndReturnsOne() {
   string fail = Path.Combine(Setup.Cache, "install-error.txt");
   // Main is non-public and static, so it is reached through reflection.
   var main = typeof(Setup).Assembly.GetType("ObleVio.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
   Assert.Equal(1, main.Invoke(null, new object[] { new[] { "--install-cli-only" } }));
   // The headless run must save the same message that a direct CLI-only Install throws.
   Assert.Equal((await Assert.ThrowsAsync<Exception>(() => Setup.Install(delegate{}, false, true))).Message, File.ReadAllText(fail));
   File.Delete(fail);
  }
  [Fact] public void LaunchNeedsTwoLines() {
   string record = Path.Combine(Setup.Cache, "installed.txt");
   Directory.CreateDirectory(Setup.Cache); File.WriteAllText(record, "OnlyName\r\n");
   // Launch reads the record's second line, so a one-line record throws; finally removes the
   // record either way.
   try { Assert.Throws<IndexOutOfRangeException>(() => Setup.Launch()); } finally { File.Delete(record); }
  }
  [Fact] public void InstallScriptIsEmbedded() {
   // The script is embedded under the bare name install.ps1.
   using (var r = new StreamReader(typeof(Setup).Assembly.GetManifestResourceStream("install.ps1"))) {
    string script = r.ReadToEnd();
    Assert.Contains("param([string]$Cache, [switch]$Desktop, [switch]$Cli)", script);
    Assert.Contains("'install-complete.txt'", script); Assert.Contains("'install-error.txt'", script);
   }
  }
 }
}
