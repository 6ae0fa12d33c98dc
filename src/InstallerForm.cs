/*
 * Builds a fixed-size installer dialog whose button runs an asynchronous install through Setup,
 * showing progress, status text and a closing summary. The component checkboxes, the optional API
 * key and the launch option are read when the button is clicked. Every input is locked while the
 * install runs, and the window refuses to close until it ends. After a successful run the same
 * button closes the window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
namespace ObleVio { internal sealed class InstallerForm : Form {
private readonly TextBox key=new TextBox(); private readonly CheckBox configure=new CheckBox(), desktop=new CheckBox(), cli=new CheckBox();
private readonly Button install=new Button(); private readonly ProgressBar bar=new ProgressBar(); private readonly Label status=new Label(); private readonly CheckBox launch=new CheckBox();
/// <summary>
/// working makes FormClosing cancel any close attempt during a run; complete turns the next button
/// click into a plain Close.
/// </summary>
private bool working,complete; internal InstallerForm(){Text="ObleVio · Codex 一键安装"; ClientSize=new Size(620,488); Font=new Font("Microsoft YaHei UI",10); FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen; BackColor=Color.White;
var title=new Label{Text="装好 Codex，开始使用",Font=new Font(Font.FontFamily,22,FontStyle.Bold),Location=new Point(28,24),AutoSize=true};
var sub=new Label{Text="桌面客户端 + CLI · 自动配置 · 无需商店或 Node.js",Location=new Point(30,78),Size=new Size(560,30),ForeColor=Color.DimGray};
desktop.Text="桌面客户端"; desktop.Checked=true; desktop.Location=new Point(30,122); desktop.Size=new Size(240,28);
cli.Text="Codex CLI（终端版）"; cli.Checked=true; cli.Location=new Point(290,122); cli.Size=new Size(295,28);
// Auto-configure starts checked only when no config file exists yet at Setup.ConfigPath.
configure.Text="自动配置本站 API（已有配置将先备份）"; configure.Location=new Point(30,174); configure.Size=new Size(550,28); configure.Checked=!File.Exists(Setup.ConfigPath);
key.Location=new Point(30,215); key.Size=new Size(555,32); key.UseSystemPasswordChar=true;key.Enabled=configure.Checked;configure.CheckedChanged+=(s,e)=>key.Enabled=configure.Checked;
var hint=new Label{Text="桌面版和 CLI 共用此配置。密钥仅保存在这台电脑。",Location=new Point(30,255),Size=new Size(555,28),ForeColor=Color.DimGray};
launch.Text="安装完成后打开桌面客户端"; launch.Checked=true; desktop.CheckedChanged+=(s,e)=>launch.Enabled=desktop.Checked; launch.Location=new Point(30,295);launch.Size=new Size(555,28);
bar.Location=new Point(30,339); bar.Size=new Size(555,10); status.Text="全部安装需联网下载约 897 MB；Windows 可能会请求管理员确认。"; status.Location=new Point(30,360); status.Size=new Size(555,40);
install.Text="一键安装"; install.Location=new Point(425,421); install.Size=new Size(160,42); install.BackColor=Color.FromArgb(49,67,255); install.ForeColor=Color.White; install.FlatStyle=FlatStyle.Flat; install.Click+=async(s,e)=>await RunInstall();
FormClosing+=(s,e)=>{if(working)e.Cancel=true;}; Controls.AddRange(new Control[]{title,sub,desktop,cli,configure,key,hint,launch,bar,status,install}); }
/// <summary>
/// Progress callback handed to Setup.Install: a negative value switches the bar to marquee and
/// leaves Value alone; otherwise the value is clamped, so 130 shows as 100.
/// </summary>
private async System.Threading.Tasks.Task RunInstall(){ Action<string,int> set=(x,v)=>{status.Text=x;bar.Style=v<0?ProgressBarStyle.Marquee:ProgressBarStyle.Continuous;if(v>=0)bar.Value=Math.Max(0,Math.Min(100,v));};
if(complete){Close();return;} if(!desktop.Checked&&!cli.Checked){MessageBox.Show(this,"请至少选择桌面版或 CLI。","选择组件");return;}
// The trimmed key must be at least 10 characters, and the raw text may contain no space, tab or
// line break anywhere, so a pasted key with a trailing newline is rejected.
if(configure.Checked&&(key.Text.Trim().Length<10||key.Text.IndexOfAny(new[]{'\r','\n','\t',' '})>=0)){MessageBox.Show(this,"请先填写完整 API Key；暂不配置时可取消自动配置。","填写 API Key",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
// The finally block re-enables these controls whether the run succeeds or throws, with key and
// launch again following their checkboxes.
working=true;install.Enabled=false;configure.Enabled=false;key.Enabled=false;desktop.Enabled=false;cli.Enabled=false;launch.Enabled=false;
// Configure runs only after Install completes without throwing, and the key box is cleared only
// after that.
try{await Setup.Install(set,desktop.Checked,cli.Checked);if(configure.Checked)Setup.Configure(key.Text);key.Clear();status.Text=(desktop.Checked&&cli.Checked?"桌面版和 CLI 均已安装。":desktop.Checked?"桌面版已安装。":"CLI 已安装。")+(configure.Checked?"API 配置完成。":"已保留原配置。")+"快捷方式已创建。";if(desktop.Checked&&launch.Checked)Setup.Launch();complete=true;install.Text="完成";MessageBox.Show(this,status.Text,"安装完成",MessageBoxButtons.OK,MessageBoxIcon.Information);}
catch(Exception ex){status.Text="安装未完成，可重试。";MessageBox.Show(this,ex.Message,"安装提示",MessageBoxButtons.OK,MessageBoxIcon.Error);}
finally{working=false;install.Enabled=true;configure.Enabled=true;key.Enabled=configure.Checked;desktop.Enabled=true;cli.Enabled=true;launch.Enabled=desktop.Checked;}}}}
