/*
 * Builds every page of the main window, for both the installer and the installed app. The
 * constructor sets scaling, loads saved state and the rotating slogan lines, then opens either the
 * welcome page or the app home. Each page method calls Page, adds cards and controls made by
 * LabelOf, ButtonOf and Row, and ends with Actions for the footer buttons. LegacySetup and
 * UpdateInstallButton share the detection, assessment, deployProduct, approveReplacement and agree
 * fields, which decide whether installing is allowed. All sizes pass through U and DesktopFont,
 * which read desktopDpi and desktopCompact as set by DesktopMetrics and DisplayDpiChanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace CalraDex {
 internal sealed partial class MainWindow:MonitorForm {
  /// <summary>
  /// DesktopMetrics runs before any page is composed, because U and DesktopFont need desktopDpi and
  /// desktopCompact already set. A failure while extracting the icon is ignored and the default
  /// icon stays. The proposed workspace sits under the user's Personal folder.
  /// </summary>
  internal MainWindow(bool asApp){appMode=asApp;Text=String.Concat(appMode?"Galsalia":"安装 Galsalia"," · ",AppVersion);ForeColor=Brand.Ink;BackColor=Brand.Canvas;AutoScaleMode=AutoScaleMode.None;ClientSize=new Size(1080,720);StartPosition=FormStartPosition.CenterScreen;DesktopMetrics(WindowDpi(),Screen.FromControl(this).WorkingArea);try{Icon=Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);}catch{}state=Engine.LoadState();workspace=Engine.ProposedWorkspace(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),"Galsalia"));
   // Any failure while opening or parsing the embedded slogan list is swallowed, which leaves the
   // list empty, so the next line can add its fallback entry.
   try{using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("culture.json"))using(StreamReader reader=new StreamReader(stream,Engine.Utf8))culture=Engine.Json.Deserialize<List<string>>(reader.ReadToEnd());}catch{}
   // The fallback keeps culture.Count at one or more, which the rotation's modulo needs. While
   // busy, a user close only hides the window, so a running install keeps going. FormClosed
   // disposes the timers and the notice icon.
   if(culture.Count==0)culture.Add("让 AI 应用走进每个人的真实工作。");Compose();FormClosing+=delegate(object s,FormClosingEventArgs e){if(busy&&e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();}};FormClosed+=delegate{rotation.Dispose();reportingTimer.Dispose();if(installNotice!=null)installNotice.Dispose();if(noticeTimer!=null)noticeTimer.Dispose();DisposeUpdates();};
   // Only in app mode is operational reporting synced: once when the window is shown, then every
   // 120000 ms (two minutes).
   if(appMode){InitializeUpdates();reportingTimer.Interval=120000;reportingTimer.Tick+=delegate{OperationalReporting.TrySync(true);};Shown+=delegate{OperationalReporting.TrySync(true);reportingTimer.Start();};}
   // Every 6500 ms the slogan index moves on and wraps. With three lines, index 2 goes to 0. The
   // showcase slide moves forward on the same tick.
   Shown+=delegate{Fit();};Disposed+=delegate{DisposeWorkspace();if(desktopHelpMenu!=null)desktopHelpMenu.Dispose();foreach(Font font in desktopFonts.Values)font.Dispose();};rotation.Interval=6500;rotation.Tick+=delegate{cultureIndex=(cultureIndex+1)%culture.Count;cultureLabel.Text=culture[cultureIndex];
    // The rotation counts as enabled when the system parameter query fails or returns a nonzero
    // value, and it only runs in installer mode. App mode checks for notifications 900 ms after
    // the window is shown, and checks IsDisposed because the window may close during that delay.
    if(showcase!=null&&!showcase.IsDisposed)showcase.SetSlide(showcase.Slide+1);};int animations;bool enabled=!SystemParametersInfo(0x1042,0,out animations,0)||animations!=0;rotation.Enabled=enabled&&!appMode;if(rotationToggle!=null)rotationToggle.Text=enabled?"暂停轮播":"继续轮播";if(appMode){Home();Shown+=async delegate{await Task.Delay(900);if(!IsDisposed)RetrieveDesktopNotifications(false);};}else Welcome();}
  /// <summary>
  /// Notices already shown are remembered by id, so each one appears once.
  /// </summary>
  async void RetrieveDesktopNotifications(bool manual){try{string seenPath=Path.Combine(Engine.DataRoot,"notices-seen.json");List<string> seen=Engine.ReadJson(seenPath,new List<string>());DesktopNotice[] notices=await Task.Run(()=>DesktopAccount.Request<DesktopNotice[]>("/api/desktop/notifications?appVersion="+AppVersion,null));int shown=0;foreach(DesktopNotice notice in notices){if(seen.Contains(notice.id))continue;if(trayIcon!=null)trayIcon.ShowBalloonTip(6000,notice.title,notice.body,ToolTipIcon.Info);else MessageBox.Show(this,notice.body,notice.title);seen.Add(notice.id);shown++;}Engine.WriteJson(seenPath,seen);if(manual&&shown==0)MessageBox.Show(this,"暂无新通知。","Galsalia");}catch(Exception error){if(manual&&!IsDisposed)MessageBox.Show(this,error.Message,"Galsalia");}}
  /// <summary>
  /// Each chip captures its own copy of the index (slide), so it jumps to its own slide. Capturing
  /// the loop variable instead would send every chip to index 4. LayoutScale uses the same factor
  /// as U.
  /// </summary>
  void Showcase(){showcase=new FeatureShowcase{Margin=new Padding(0,U(6),0,U(18)),Font=this.Font,LayoutScale=desktopDpi/96f*desktopCompact,Height=U(270)};content.Controls.Add(showcase);FlowLayoutPanel row=Row();string[] labels={"建档","策略","写信","续用"};for(int i=0;i<4;i++){int slide=i;BrandButton chip=ButtonOf(labels[i],delegate{if(showcase!=null)showcase.SetSlide(slide);},false);chip.MinimumSize=new Size(U(80),U(38));row.Controls.Add(chip);}content.Controls.Add(row);}
  void Welcome(){Page("WELCOME TO GALSALIA","把 AI 用进真实业务。","让 AI 应用走进每个人的真实工作。",true,0);Actions("下一步  →",delegate{Setup();},"",null,"约几分钟完成",false);}
  /// <summary>
  /// The busy guard stops the setup page from being rebuilt during an install. The "re-detect"
  /// button calls back into this method to run detection again.
  /// </summary>
  void Setup(){if(busy)return;rotation.Stop();LegacySetup();}
  /// <summary>
  /// Reloading state and clearing assessment, approveReplacement and the agreement box means no
  /// consent given on an earlier visit carries into this new detection.
  /// </summary>
  void LegacySetup(){if(busy)return;state=Engine.LoadState();assessment=null;approveReplacement=null;agree.Checked=false;Page("INSTALLATION / 02","准备好，开始安装。","先安装桌面应用，再把技能和完整工作区准备到位。",true,1);
   // The card's second control is taken as its text label. If detection throws, a Detection
   // holding only the error text stands in for it. The product checkbox is checked and enabled
   // only when detection can install and the skill inspection returned an assessment.
   Card("应用安装位置",Engine.AppDir+"\r\n安装后可删除下载的安装包。从桌面或开始菜单打开 Galsalia。");var panel=Card("助手与工作台","正在检测 WorkBuddy…");Label status=(Label)panel.Controls[1];try{detection=Engine.Detect();status.Text=detection.Detail;if(detection.CanInstall)assessment=Engine.InspectSkill(detection);}catch(Exception error){detection=new Detection{Detail=error.Message};status.Text=error.Message;}deployProduct=new CheckBox{Text="同时部署外贸客户开发工作台（推荐）",AutoSize=true,Checked=detection.CanInstall&&assessment!=null,Enabled=detection.CanInstall&&assessment!=null,Margin=new Padding(0,0,0,10)};panel.Controls.Add(deployProduct);BrandButton refreshDetection=ButtonOf("重新检测",delegate{Setup();},false);panel.Controls.Add(refreshDetection);if(!detection.CanInstall||assessment==null)panel.Controls.Add(LabelOf("可先完成 Galsalia 安装，之后从桌面打开应用继续部署。",10,Brand.Muted,false));skillOptions=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,BackColor=Color.White,Padding=new Padding(22,16,22,8),Margin=new Padding(0,0,0,18),MinimumSize=new Size(720,0),MaximumSize=new Size(740,0)};content.Controls.Add(skillOptions);
   // The consent block appears only when the assessment requires consent. Its wording changes for
   // a downgrade, and its checkbox re-evaluates the install button.
   if(assessment!=null&&assessment.RequiresConsent){skillOptions.Controls.Add(LabelOf(assessment.Downgrade?"已有技能版本更新，请确认回退":"已有同名技能，先备份再升级",12,Brand.Ink,true));skillOptions.Controls.Add(LabelOf("现有："+assessment.CurrentVersion+"    本包：V0.4.7\r\n原技能将完整保存到技能仓库之外，客户档案和日志继续保留。",10,Brand.Muted,false));approveReplacement=new CheckBox{Text=assessment.Downgrade?"我确认备份现有技能，并回退安装本包版本。":"我同意完整备份原技能后，安装本包技能。",AutoSize=false,Width=660,Height=48};approveReplacement.CheckedChanged+=delegate{UpdateInstallButton();};skillOptions.Controls.Add(approveReplacement);}
   // This visibility rule is repeated in the deployProduct handler below, so both places must
   // change together.
   skillOptions.Visible=deployProduct.Checked&&assessment!=null&&assessment.RequiresConsent;
   // A workspace already recorded in state wins over the proposed one. The change button is
   // enabled only when no workspace is recorded. A chosen folder goes through ProposedWorkspace
   // before it is shown.
   FlowLayoutPanel location=Card("客户资料保存位置",state!=null&&!String.IsNullOrEmpty(state.Workspace)?state.Workspace:workspace);workspaceLabel=(Label)location.Controls[1];BrandButton change=ButtonOf("更换保存位置",delegate{using(FolderBrowserDialog dialog=new FolderBrowserDialog{Description="选择资料保存的上级文件夹"}){if(dialog.ShowDialog(this)==DialogResult.OK){workspace=Engine.ProposedWorkspace(dialog.SelectedPath);workspaceLabel.Text=workspace;}}},false);change.Enabled=state==null||String.IsNullOrEmpty(state.Workspace);location.Controls.Add(change);deployProduct.CheckedChanged+=delegate{skillOptions.Visible=deployProduct.Checked&&assessment!=null&&assessment.RequiresConsent;UpdateInstallButton();};
   // UpdateInstallButton runs after Actions has created the primary button, so the button starts
   // with the right text and enabled state.
   Actions("安装 Galsalia  →",async delegate{await InstallNow();},"上一步",delegate{Welcome();},"",true);UpdateInstallButton();Fit();}
  /// <summary>
  /// Nothing happens until the primary button exists and the agreement row is visible. Installing
  /// needs the agreement. With the product box checked, it also needs an installable detection and
  /// an assessment, plus the approval box when replacing. For example, with agreement on and the
  /// product box unchecked, the button is enabled and the hint reads "desktop app". The hint names
  /// the first unmet condition.
  /// </summary>
  void UpdateInstallButton(){if(primary==null||!agreementRow.Visible)return;bool product=deployProduct!=null&&deployProduct.Checked;bool replacing=product&&assessment!=null&&assessment.RequiresConsent;primary.Text=replacing?"备份并安装  →":"安装 Galsalia  →";primary.Enabled=agree.Checked&&(!product||detection!=null&&detection.CanInstall&&assessment!=null&&(!replacing||approveReplacement!=null&&approveReplacement.Checked));footerHint.Text=!agree.Checked?"请先阅读并同意使用许可":replacing&&(approveReplacement==null||!approveReplacement.Checked)?"请确认原技能的备份方式":product?"准备安装应用与工作台":"准备安装桌面应用";}
  /// <summary>
  /// State is reloaded so the cards show the workspace that was actually recorded. productReady
  /// picks the subtitle and whether the free-features card appears.
  /// </summary>
  void Complete(bool productReady,string error,List<string> warnings){state=Engine.LoadState();Page("READY / 03","Galsalia 已安装。",productReady?"桌面入口、技能文件和完整工作区已准备好。下一步，在助手中开始使用。":"桌面应用已准备好，今后从 Galsalia 继续部署和使用产品。",true,2);
   Card("从这里继续","桌面或开始菜单 → Galsalia\r\n系统设置 → 应用 → 已安装的应用 → Galsalia");
   if(productReady)Card("你已获得的免费基础能力","客户建档与背调、开发策略、首封开发信和独立评分，以及完整的客户档案、联系人往来、日志与阶段记录。");
   // A non-empty error means the app was installed but deploying the workbench did not finish.
   if(!String.IsNullOrEmpty(error))Card("工作台部署还需要完成",error+"\r\n应用安装已保留，打开后可继续处理。");
   Card("程序安装位置",Engine.AppDir);if(state!=null&&!String.IsNullOrEmpty(state.Workspace))Card("客户资料位置",state.Workspace);
   // Warnings are joined one per line into a single card.
   if(warnings.Count>0)Card("入口设置提示",String.Join("\r\n",warnings)+"\r\n应用已登记，可在应用设置中修复快捷方式。");
   // The finish button goes Home in app mode. Otherwise FinishOpen launches the installed app.
   content.Controls.Add(LabelOf("安装完成后可删除下载的安装包。应用已经独立保存在电脑中。",10,Brand.Teal,true));Actions(appMode?"开始使用  →":"完成并打开  →",delegate{FinishOpen();},"程序位置",delegate{Open(Engine.AppDir);},"应用 V"+AppVersion,false);}
  /// <summary>
  /// The installed exe is started with --app and this process's id, then this window closes. If the
  /// launch fails, a message appears and the window stays open.
  /// </summary>
  void FinishOpen(){if(appMode){Home();return;}try{Process.Start(new ProcessStartInfo(WindowsIntegration.AppExe,"--app --wait-for-pid "+Process.GetCurrentProcess().Id){UseShellExecute=false});Close();}catch(Exception error){MessageBox.Show(this,"可从桌面打开 Galsalia。\r\n"+error.Message,"Galsalia");}}
  /// <summary>
  /// The balloon shows for 6500 ms. An 8500 ms timer then disposes the tray icon and stops itself.
  /// Any failure here is ignored.
  /// </summary>
  void NotifyInstalled(){try{installNotice=new NotifyIcon{Icon=Icon,Visible=true,Text="Galsalia",BalloonTipTitle="Galsalia 已安装",BalloonTipText="从桌面或开始菜单打开，开始你的第一个客户。",BalloonTipIcon=ToolTipIcon.Info};installNotice.ShowBalloonTip(6500);noticeTimer=new Timer{Interval=8500};noticeTimer.Tick+=delegate{installNotice.Dispose();noticeTimer.Stop();};noticeTimer.Start();}catch{}}
  /// <summary>
  /// The busy guard keeps a running operation's page from being replaced.
  /// </summary>
  void Home(){if(busy)return;RenderWorkspaceHome();}
  /// <summary>
  /// real selects the header and, through Engine.Prompt, the opening instruction.
  /// </summary>
  void StartTask(bool real){Page(real?"REAL WORK":"FIRST EXERCISE","开始使用。","复制开场指令，打开 WorkBuddy，在新会话里选择工作区并粘贴发送。",false,0);
   TextBox box=new TextBox{Text=Engine.Prompt(state,real),ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,Width=U(700),Height=U(210),BackColor=Color.White,ForeColor=Brand.Ink,BorderStyle=BorderStyle.FixedSingle,Margin=new Padding(0,U(8),0,U(20))};
   // The text is copied before detection runs. If no assistant executable is found, the user is
   // told to open it by hand and the footer hint stays as it was.
   content.Controls.Add(box);Card("资料保存在",state.Workspace);Actions("复制并打开助手  →",delegate{Clipboard.SetText(box.Text);Detection d=Engine.Detect();if(String.IsNullOrEmpty(d.Exe)){MessageBox.Show(this,"指令已复制，请手动打开 WorkBuddy。","Galsalia");return;}Open(d.Exe);footerHint.Text="已复制，在新会话中粘贴。";},"使用指引",delegate{OpenGuide();},"",false);}
  void LegacySkills(){Page("SKILLS","技能与更新。","查看当前版本，从这里继续部署和使用。",false,0);Card("外贸客户开发工作台 · 免费基础版","当前技能内容 V0.4.7。完整交付建档、背调、策略、独立评分、九阶段与持续档案。");Card("后续进阶","高级销售技能、邮箱接入和自动化后续发布，具体范围和获取条件以发布说明为准。");content.Controls.Add(ButtonOf("应用版本与更新",delegate{Updates();},false));content.Controls.Add(LabelOf("应用更新保留客户资料；技能规则升级会另行说明并确认。",10,Brand.Muted,false));Actions("部署或修复  →",delegate{Setup();},"版本记录",delegate{Open("https://vendor.example/docs/release-notes?lang=zh");},"",false);}
  void Account(){DesktopAccountPage();}
  /// <summary>
  /// Setting ReportingSettingsPending first lets ReportingSettings add its card exactly once for
  /// this render. Uninstalling starts the uninstaller with this process id and sets allowExit
  /// before Close.
  /// </summary>
  void AppSettings(){ReportingSettingsPending=true;Page("APPLICATION","应用设置。","应用已保存在电脑中，可独立于下载的安装包运行。",false,0);Card("Galsalia · V"+AppVersion,Engine.AppDir);content.Controls.Add(ButtonOf("应用版本与更新",delegate{Updates();},false));ReportingSettings();FlowLayoutPanel row=Row();BrandButton location=ButtonOf("打开程序位置",delegate{Open(Engine.AppDir);},false);row.Controls.Add(location);BrandButton repair=ButtonOf("修复桌面入口",delegate{try{List<string> warnings=WindowsIntegration.RepairShortcuts();MessageBox.Show(this,warnings.Count==0?"桌面与开始菜单入口已恢复。":String.Join("\r\n",warnings),"Galsalia");}catch(Exception error){MessageBox.Show(this,error.Message,"Galsalia");}},false);row.Controls.Add(repair);content.Controls.Add(row);Card("卸载与资料保留","在 Windows 系统设置的“已安装的应用”中搜索 Galsalia，即可卸载。卸载时保留客户工作区、助手技能和历史备份。");Actions("系统应用列表",delegate{Open("ms-settings:appsfeatures");},"退出并卸载",delegate{try{Process.Start(new ProcessStartInfo(WindowsIntegration.Uninstaller,"--wait-for-pid "+Process.GetCurrentProcess().Id){UseShellExecute=false});allowExit=true;Close();}catch(Exception error){MessageBox.Show(this,error.Message,"Galsalia");}},"",false);}
  /// <summary>
  /// If SetEnabled throws, the checkbox is flipped back. The reverting flag stops that flip from
  /// running the handler again.
  /// </summary>
  void ReportingSettings(){if(!ReportingSettingsPending)return;ReportingSettingsPending=false;FlowLayoutPanel panel=Card("基础运行统计","仅回报随机安装标识、应用和助手版本、系统类型及运行时联网状态。从托盘退出后停止；不读取客户文件、邮件、工作区路径或硬件指纹。");CheckBox choice=new CheckBox{Text="允许基础安装与在线统计",Checked=OperationalReporting.Enabled,AutoSize=true,Margin=new Padding(0,U(4),0,U(12))};bool reverting=false;choice.CheckedChanged+=delegate{if(reverting)return;try{OperationalReporting.SetEnabled(choice.Checked);}catch(Exception error){reverting=true;choice.Checked=!choice.Checked;reverting=false;MessageBox.Show(this,error.Message,"Galsalia");}};panel.Controls.Add(choice);panel.Controls.Add(ButtonOf("查看隐私说明",delegate{Open("https://vendor.example/privacy?lang=zh");},false));}
  void Help(){Page("SUPPORT","把具体问题带回来。","提供应用版本、助手版本、当前步骤和脱敏截图。",false,0);Card("当前版本","Galsalia "+AppVersion+"\r\n免费基础技能 V0.4.7\r\nWindows · 自动识别 WorkBuddy 安装位置与版本。");Card("你的文件仍由你管理","客户资料保存在选定工作区。应用不自动发信，不上传客户文件；所选助手处理资料时适用该助手的服务条款。");Actions("联系支持  →",delegate{Open("https://vendor.example/contact?lang=zh");},"应用与安装",delegate{AppSettings();},"",false);}
  /// <summary>
  /// When the guide path from state does not exist, a fixed page inside the workspace is opened
  /// instead. Nothing happens without state.
  /// </summary>
  void OpenGuide(){if(state==null)return;string guide=Engine.GuidePath(state);if(!File.Exists(guide))guide=Path.Combine(state.Workspace,"01-开始实操.html");Open(guide);}
  /// <summary>
  /// An open failure becomes a message box and is not thrown further.
  /// </summary>
  void Open(string target){try{Engine.Open(target);}catch(Exception error){MessageBox.Show(this,"未能打开这个入口。\r\n"+error.Message,"Galsalia");}}
  /// <summary>
  /// Multiplies a 96-dpi design value by dpi/96 and the compact factor, then rounds. For example,
  /// 120 at 144 dpi with compact 0.9 gives 120 × 1.5 × 0.9 = 162.
  /// </summary>
  int U(int value){return(int)Math.Round(value*desktopDpi/96f*desktopCompact);}
  /// <summary>
  /// Fonts are cached per point size, weight, dpi and compact factor, and are disposed in the
  /// Disposed handler. Pixel size is points × dpi/72 × compact, so 10 pt at 96 dpi with compact 1
  /// is about 13.33 px.
  /// </summary>
  Font DesktopFont(float points,bool bold=false){string key=String.Concat(points,":",bold,":",desktopDpi,":",desktopCompact);Font font;if(!desktopFonts.TryGetValue(key,out font)){font=new Font("Microsoft YaHei UI",points*desktopDpi/72f*desktopCompact,bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel);desktopFonts.Add(key,font);}return font;}
  /// <summary>
  /// Compares the work area, less a 24 px margin and the window border, with the 960×620 design
  /// size scaled for dpi, and clamps the result to [0.30, 1]. Example: a 1280×680 area at 120 dpi
  /// with a 16×39 border gives width 1240/1200 ≈ 1.03 and height 617/775 ≈ 0.80, so the result is
  /// about 0.80.
  /// </summary>
  static float FitDisplay(float dpi,Rectangle area,int borderW,int borderH){return Math.Max(.30f,Math.Min(1f,Math.Min((area.Width-24f-borderW)/(960f*dpi/96f),(area.Height-24f-borderH)/(620f*dpi/96f))));}
  /// <summary>
  /// Border size is measured from the current window. If the resulting MinimumSize comes out
  /// smaller than the requested 960×620 units, the compact factor shrinks by that ratio and font
  /// and minimum size are set again. The client size is capped at 1080×720 units or the work area,
  /// and the window is centred in that area.
  /// </summary>
  void DesktopMetrics(float dpi,Rectangle area){desktopDpi=dpi;int borderW=Width-ClientSize.Width,borderH=Height-ClientSize.Height;desktopCompact=FitDisplay(dpi,area,borderW,borderH);Font=DesktopFont(10f);MinimumSize=new Size(U(960)+borderW,U(620)+borderH);float fit=Math.Min(1f,Math.Min((MinimumSize.Width-borderW)/(float)U(960),(MinimumSize.Height-borderH)/(float)U(620)));if(fit<1f){desktopCompact*=fit;Font=DesktopFont(10f);MinimumSize=new Size(U(960)+borderW,U(620)+borderH);}ClientSize=new Size(Math.Min(U(1080),area.Width-24-borderW),Math.Min(U(720),area.Height-24-borderH));Location=new Point(area.Left+(area.Width-Width)/2,area.Top+(area.Height-Height)/2);}
  /// <summary>
  /// Before any content exists, the base handler deals with the change. Controls are scaled by the
  /// ratio of the new effective scale to the old one. MinimumSize is cleared first so it cannot
  /// block the resize. In the Normal window state, the suggested bounds are scaled by the compact
  /// ratio and kept inside the work area. scalingDisplay stays set until the finally block, and the
  /// sidebar, showcase and help menu pick up the new factor.
  /// </summary>
  protected override void DisplayDpiChanged(float oldDpi,float newDpi,Rectangle suggested){if(content==null){base.DisplayDpiChanged(oldDpi,newDpi,suggested);return;}Rectangle area=Screen.FromRectangle(suggested).WorkingArea;int borderW=Width-ClientSize.Width,borderH=Height-ClientSize.Height;float previousCompact=desktopCompact,previousDisplay=desktopDpi*previousCompact;desktopDpi=newDpi;desktopCompact=FitDisplay(newDpi,area,borderW,borderH);scalingDisplay=true;try{MinimumSize=Size.Empty;ScaleDisplay(desktopDpi*desktopCompact/previousDisplay);MinimumSize=new Size(U(960)+borderW,U(620)+borderH);if(WindowState==FormWindowState.Normal){float ratio=desktopCompact/previousCompact;int requiredW=Math.Min(area.Width,(int)Math.Round(suggested.Width*ratio));int requiredH=Math.Min(area.Height,(int)Math.Round(suggested.Height*ratio));Bounds=new Rectangle(Math.Max(area.Left,Math.Min(suggested.X,area.Right-requiredW)),Math.Max(area.Top,Math.Min(suggested.Y,area.Bottom-requiredH)),requiredW,requiredH);}foreach(Control control in sideMenu.Controls){SidebarButton item=control as SidebarButton;if(item!=null)item.ScaleFactor=desktopDpi/96f*desktopCompact;}if(showcase!=null&&!showcase.IsDisposed)showcase.LayoutScale=desktopDpi/96f*desktopCompact;BuildHelpMenu();}finally{scalingDisplay=false;}Fit();Invalidate(true);}

  /// <summary>
  /// size is in points and goes through DesktopFont. Labels wrap at 780 design units.
  /// </summary>
  Label LabelOf(string text,int size,Color color,bool bold=false){return new Label{Text=text,AutoSize=true,MaximumSize=new Size(U(780),0),Font=DesktopFont(size,bold),ForeColor=color,Margin=new Padding(0,0,0,U(14))};}
  BrandButton ButtonOf(string text,EventHandler click,bool accent=false){
        // The caller's click handler is attached directly. accent sets the Primary style.
        BrandButton button=new BrandButton{Text=text,Primary=accent,Font=DesktopFont(10f,true),Padding=new Padding(U(18),U(8),U(18),U(8)),MinimumSize=new Size(U(120),U(44)),Margin=new Padding(0,0,U(12),U(10))};button.Click+=click;return button;}
  /// <summary>
  /// Left-to-right rows wrap at 780 design units, and each one is tagged "row".
  /// </summary>
  FlowLayoutPanel Row(){return new FlowLayoutPanel{Tag="row",AutoSize=true,FlowDirection=FlowDirection.LeftToRight,WrapContents=true,Margin=new Padding(0,0,0,U(8)),MaximumSize=new Size(U(780),0)};}
 }
}
