<#
 Installs what Setup.Install downloaded into -Cache: with -Desktop the .msix with its licence, provisioned
 elevated when this script is not, then registered for the current user, its name and family name written
 to installed.txt for Launch; with -Cli the archive's executable in a per-user folder on the user's PATH.
 Each installed component gets a desktop shortcut. Success leaves install-complete.txt and exit code 0;
 any error leaves its message in install-error.txt and exit code 1.
#>
param([string]$Cache, [switch]$Desktop, [switch]$Cli)
$ErrorActionPreference = 'Stop'
$step = '准备安装'
try {
 $shell = New-Object -ComObject WScript.Shell; $desk = [Environment]::GetFolderPath('Desktop')
 if ($Desktop) {
  $step = '安装桌面客户端'
  $msix = Join-Path $Cache 'ChatGPT-x64.msix'; $lic = Join-Path $Cache 'ChatGPT-License.xml'
  # The package name is read from the manifest inside the .msix, so the installed package can be found.
  Add-Type -AssemblyName System.IO.Compression.FileSystem
  $zip = [IO.Compression.ZipFile]::OpenRead($msix)
  try { $r = New-Object IO.StreamReader($zip.GetEntry('AppxManifest.xml').Open()); $name = ([xml]$r.ReadToEnd()).Package.Identity.Name; $r.Close() } finally { $zip.Dispose() }
  $q = { param($s) "'" + $s.Replace("'", "''") + "'" }
  $cmd = "`$ErrorActionPreference='Stop'; Add-AppxProvisionedPackage -Online -PackagePath $(& $q $msix) -LicensePath $(& $q $lic) | Out-Null"
  if (([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)) { Invoke-Expression $cmd }
  else {
   $step = '获取管理员权限'
   $p = Start-Process powershell.exe -Verb RunAs -Wait -PassThru -WindowStyle Hidden -ArgumentList "-NoProfile -ExecutionPolicy Bypass -Command `"$cmd`""
   if ($p.ExitCode -ne 0) { throw "管理员安装步骤未完成（错误码：$($p.ExitCode)）。" }
  }
  $step = '为当前用户注册桌面客户端'
  Add-AppxPackage -Path $msix
  $pkg = Get-AppxPackage -Name $name | Select-Object -First 1
  if (-not $pkg) { throw "未找到已安装的桌面客户端 $name。" }
  Set-Content -Path (Join-Path $Cache 'installed.txt') -Value @($pkg.Name, $pkg.PackageFamilyName) -Encoding UTF8
  $step = '创建桌面客户端快捷方式'
  $s = $shell.CreateShortcut((Join-Path $desk 'Codex.lnk')); $s.TargetPath = 'explorer.exe'; $s.Arguments = "shell:AppsFolder\$($pkg.PackageFamilyName)!App"; $s.Save()
 }
 if ($Cli) {
  $step = '安装 CLI'
  $out = Join-Path $Cache 'cli'; Expand-Archive -Path (Join-Path $Cache 'codex-x86_64-pc-windows-msvc.exe.zip') -DestinationPath $out -Force
  $exe = Get-ChildItem -Path $out -Filter *.exe -Recurse | Select-Object -First 1
  if (-not $exe) { throw 'CLI 压缩包中没有可执行文件。' }
  $bin = Join-Path $env:LOCALAPPDATA 'ObleVio\bin'; New-Item -ItemType Directory -Path $bin -Force | Out-Null; $codex = Join-Path $bin 'codex.exe'
  Copy-Item -Path $exe.FullName -Destination $codex -Force
  $step = '将 CLI 加入 PATH'
  $path = [Environment]::GetEnvironmentVariable('Path', 'User')
  if (-not (@($path -split ';') -contains $bin)) { [Environment]::SetEnvironmentVariable('Path', (@($path, $bin) | Where-Object { $_ }) -join ';', 'User') }
  $step = '创建 CLI 快捷方式'
  $s = $shell.CreateShortcut((Join-Path $desk 'Codex CLI.lnk')); $s.TargetPath = 'powershell.exe'; $s.Arguments = "-NoExit -Command `"& '$codex'`""; $s.WorkingDirectory = $env:USERPROFILE; $s.Save()
 }
 Set-Content -Path (Join-Path $Cache 'install-complete.txt') -Value 'ok' -Encoding UTF8
 exit 0
} catch {
 Set-Content -Path (Join-Path $Cache 'install-error.txt') -Value "${step}失败：$($_.Exception.Message)" -Encoding UTF8
 exit 1
}
