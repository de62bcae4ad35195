/*
 * Event handlers and helpers for the main window: a follow-up reminder dialog, tray icon and menu
 * actions, refresh of the stored desktop account session, and the workflow that connects the
 * assistant to the current workspace. Reminders are read from disk, appended to and saved through
 * WorkspaceFiles, and only then copied into the workspaceReminders field. Connecting the assistant
 * first publishes a registration with an empty hash. If that raises an AssistantConflict, the user
 * is asked before it is replaced using the conflict's hash. Callers share the assistantPreparing
 * flag so that two preparations never overlap.
 */
using System;
using System.Threading.Tasks;
using System.Drawing;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace CalraDex{internal sealed partial class MainWindow:MonitorForm{
/// <summary>
/// Opens a modal dialog in which a title is required. The due date defaults to tomorrow and the
/// customer is prefilled from the selected decision, if there is one.
/// </summary>
void AddWorkspaceReminder(){
using(var dialog=new Form{Text="新增跟进",StartPosition=FormStartPosition.CenterParent,ClientSize=new Size(U(430),U(270)),FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,Font=DesktopFont(10,false),BackColor=Brand.Canvas}){
var title=new TextBox{Location=new Point(U(24),U(50)),Size=new Size(U(380),U(30)),MaxLength=160};
var customer=new TextBox{Location=new Point(U(24),U(118)),Size=new Size(U(235),U(30)),MaxLength=240,Text=SelectedDecision()==null?"":SelectedDecision().Customer};
var due=new DateTimePicker{Location=new Point(U(273),U(118)),Size=new Size(U(132),U(30)),Format=DateTimePickerFormat.Custom,CustomFormat="yyyy-MM-dd",Value=DateTime.Today.AddDays(1)};
dialog.Controls.Add(new Label{Text="下一步要做什么？",Location=new Point(U(24),U(20)),AutoSize=true});
dialog.Controls.Add(new Label{Text="客户 / 项目",Location=new Point(U(24),U(91)),AutoSize=true});
dialog.Controls.Add(new Label{Text="跟进日期",Location=new Point(U(273),U(91)),AutoSize=true});
dialog.Controls.Add(title);
dialog.Controls.Add(customer);
dialog.Controls.Add(due);
// A blank title keeps the dialog open and focuses the field. Otherwise the full list is reread
// from disk, the new entry is appended and saved, and the cache is replaced only after the save
// succeeds. On failure DialogResult stays unset, so the dialog remains open behind the error
// message.
var save=ButtonOf("保存跟进",(s,e)=>{if(string.IsNullOrWhiteSpace(title.Text)){title.Focus();return;}try{var values=WorkspaceFiles.ReadReminders(workspaceRoot);values.Add(new WorkspaceReminder{Id=Guid.NewGuid().ToString(),Title=title.Text.Trim(),Customer=customer.Text.Trim(),Due=due.Value.ToString("yyyy-MM-dd")});WorkspaceFiles.SaveReminders(workspaceRoot,values);workspaceReminders=values;dialog.DialogResult=DialogResult.OK;}catch(Exception failure){MessageBox.Show(dialog,failure.Message,"Galsalia");}},true);save.Location=new Point(U(270),U(202));dialog.Controls.Add(save);
// The reminder list is refilled only when a reminder was actually saved.
dialog.AcceptButton=save;if(dialog.ShowDialog(this)==DialogResult.OK){FillWorkspaceReminders();}}}
/// <summary>
/// Reads desktopSession.token, so the session must be non-null; RefreshDesktopAccount calls this
/// only after checking that.
/// </summary>
DesktopProfile CurrentDesktopProfile(){return DesktopAccount.Request<DesktopProfile>("/api/desktop/session",null,desktopSession.token);}
DesktopBrowserTicket CurrentDesktopBrowserTicket(){return DesktopAccount.Request<DesktopBrowserTicket>("/api/desktop/browser-ticket",new EmptyRequest(),desktopSession.token);}
void AccountLinkCancel(object sender,EventArgs e){accountLinkCancellation.Cancel();DesktopAccountPage();}
/// <summary>
/// A user close while busy hides the window instead, and other close reasons proceed. MoveText
/// wraps cultureIndex modulo the list size, so with three entries index 2 becomes 0. It advances
/// the showcase only if it still exists.
/// </summary>
void PageClosing(object sender,FormClosingEventArgs e){if(busy&&e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();}}void PageClosed(object sender,FormClosedEventArgs e){rotation.Dispose();reportingTimer.Dispose();if(installNotice!=null)installNotice.Dispose();if(noticeTimer!=null)noticeTimer.Dispose();DisposeUpdates();}static void ReportRetry(object sender,EventArgs e){OperationalReporting.TrySync(true);}void FormShown(object sender,EventArgs e){OperationalReporting.TrySync(true);reportingTimer.Start();}void FormResized(object sender,EventArgs e){Fit();}void FormDisposed(object sender,EventArgs e){DisposeWorkspace();if(desktopHelpMenu!=null)desktopHelpMenu.Dispose();foreach(var item in desktopFonts.Values)item.Dispose();}void MoveText(object sender,EventArgs e){cultureIndex=(cultureIndex+1)%culture.Count;cultureLabel.Text=culture[cultureIndex];if(showcase!=null&&!showcase.IsDisposed)showcase.SetSlide(showcase.Slide+1);}async void LoginClick(object sender,EventArgs e){try{await OpenWebsiteAccount();}catch(Exception failure){MessageBox.Show(this,failure.Message,"Galsalia");}}void MenuSetup(object sender,EventArgs e){Setup();}void MenuExit(object sender,EventArgs e){Close();}
static string DownloadLatestProduct(){return OnlineProducts.Refresh(false);}
static bool OnlineHasUpdate(){return OnlineProducts.UpdatesAvailable().Length>0;}
void IconOpen(object sender,EventArgs e){RestoreWindow();}
void IconUpdate(object sender,EventArgs e){RestoreWindow();Updates();}
/// <summary>
/// Ignored while busy; allowExit is set before Close so the flag is already in place when the
/// closing handlers run.
/// </summary>
void IconExit(object sender,EventArgs e){if(busy)return;allowExit=true;Close();}
void IconDoubleClick(object sender,EventArgs e){RestoreWindow();}
void IconClick(object sender,MouseEventArgs e){if(e.Button==MouseButtons.Left)RestoreWindow();}
static string ReadUpdateManifest(){return ApplicationUpdates.ReadManifest();}
static Detection Detect(){return Engine.Detect();}
void HomeClick(object s,EventArgs e){Home();}
/// <summary>
/// Refreshes without forcing and discards the returned string, then reads the inventory from
/// ProductCenterService.
/// </summary>
static ProductInventory LoadProductCenter(){OnlineProducts.Refresh(false);return ProductCenterService.Read();}
void ProductsClick(object s,EventArgs e){ProductCenter();}
void ExportClick(object s,EventArgs e){Home();}
static string RefreshAllProducts(){return OnlineProducts.Refresh(true);}
static ProductInventory ReadProductCenter(){return ProductCenterService.Read();}
/// <summary>
/// Returns false without publishing when no executable is detected. The replace delegate reads
/// conflict.Hash, so it must run only after a conflict has been captured.
/// </summary>
async Task<bool>PrepareAssistantConnection(string root){var detection=Engine.Detect();if(string.IsNullOrEmpty(detection.Exe)){MessageBox.Show(this,"原话已保存在本机。请先安装或打开WorkBuddy，再点击“复制并打开助手”。","Galsalia");return false;}var exe=Assembly.GetExecutingAssembly().Location;var profile=AssistantRegistration.Profile();AssistantConflict conflict=null;Func<AssistantReceipt>publish=()=>AssistantRegistration.Prepare(root,exe,profile,Engine.DataRoot,"");Func<AssistantReceipt>replace=()=>AssistantRegistration.Prepare(root,exe,profile,Engine.DataRoot,conflict.Hash);
// Only AssistantConflict is caught here; every other exception reaches the caller.
try{await Task.Run(publish);}catch(AssistantConflict found){conflict=found;}
// The prompt shows the previous workspace, or a fallback text when it is empty. Cancelling returns
// false, and confirming republishes with the conflict hash.
if(conflict!=null){var previous=string.IsNullOrEmpty(conflict.PreviousWorkspace)?"原连接内容无法自动核对":conflict.PreviousWorkspace;var message="\u5DF2\u6709Galsalia\u8FDE\u63A5\uFF1A\r\n"+previous+"\r\n\r\n\u662F\u5426\u66F4\u65B0\u4E3A\u5F53\u524D\u5DE5\u4F5C\u533A\uFF1F\r\n"+root+"\r\n\r\n\u539F\u914D\u7F6E\u4F1A\u5907\u4EFD\uFF0C\u5176\u4ED6\u8FDE\u63A5\u5668\u4F1A\u4FDD\u7559\u3002";if(MessageBox.Show(this,message,"\u66F4\u65B0\u52A9\u624B\u8FDE\u63A5",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK)return false;await Task.Run(replace);}
return true;}
/// <summary>
/// The workspace root is captured before any await so the code can detect a workspace switch. The
/// flag and the disabled button block repeated clicks.
/// </summary>
async void SaveAndSendCustomer(object s,EventArgs e){var note=SelectedCustomerNote();if(note==null||assistantPreparing)return;var root=workspaceRoot;assistantPreparing=true;if(inboxSaveSend!=null)inboxSaveSend.Enabled=false;
try{
// After the await the handler stops quietly if the form was disposed or the workspace changed. It
// copies a prompt built from the note as reread from the inbox. The hint then differs depending on
// whether the assistant has already responded for this receipt.
if(!await PrepareAssistantConnection(root)){footerHint.Text="原话已保存，可稍后复制到助手继续。";return;}if(IsDisposed||root!=workspaceRoot)return;var saved=CustomerInbox.Get(root,note.Id);Clipboard.SetText(CustomerInboxBridge.Prompt(root,saved));var state=AssistantState();footerHint.Text=AssistantPresence.Responded(root,state.Receipt)?"指令已复制，在 WorkBuddy 新任务中粘贴并发送。":"指令已复制。首次使用请在 WorkBuddy 信任连接。";footerHint.Refresh();UpdateAssistantHint();var detection=Engine.Detect();if(!string.IsNullOrEmpty(detection.Exe))Open(detection.Exe);}catch(Exception failure){if(!IsDisposed){footerHint.Text="原话已保存，交接尚未完成。";MessageBox.Show(this,failure.Message+"\r\n可稍后点击“复制并打开助手”重试。","Galsalia");}}finally{assistantPreparing=false;if(inboxSaveSend!=null&&!inboxSaveSend.IsDisposed)inboxSaveSend.Enabled=inboxInput!=null&&!string.IsNullOrWhiteSpace(inboxInput.Text);}}
/// <summary>
/// A "ready" state yields one of two texts depending on whether the assistant has responded. Any
/// other state shows its own message, and exceptions are written into the label.
/// </summary>
void RefreshAssistant(Label status){try{var state=AssistantState();status.Text=state.State=="ready"?(AssistantPresence.Responded(workspaceRoot,state.Receipt)?"助手已响应，当前工作区可继续整理。":"配置已准备，需在WorkBuddy确认加载。"):state.Message;}catch(Exception failure){status.Text=failure.Message;}}
/// <summary>
/// The sender is the button, which is disabled here and re-enabled in finally only while its dialog
/// is still open.
/// </summary>
async void PrepareAssistantClick(object s,EventArgs e,Form dialog,Action refresh){if(assistantPreparing)return;assistantPreparing=true;((Button)s).Enabled=false;
// Shows a placeholder in place of the backup path when no receipt exists yet. The configuration is
// serialized into a read-only text box.
try{if(await PrepareAssistantConnection(workspaceRoot)){var detection=Engine.Detect();if(!string.IsNullOrEmpty(detection.Exe))Open(detection.Exe);refresh();UpdateAssistantHint();}}catch(Exception failure){MessageBox.Show(dialog,failure.Message,"Galsalia");}finally{assistantPreparing=false;if(!dialog.IsDisposed)((Button)s).Enabled=true;}}void ShowAssistantDetail(Form dialog){try{var state=AssistantState();var receipt=AssistantRegistration.Receipt(Engine.DataRoot);var text="配置位置："+state.ConfigPath+"\r\n备份："+(receipt==null?"尚未准备":receipt.Backup)+"\r\n\r\n"+CustomerInbox.Serialize(CustomerInboxBridge.Configuration(workspaceRoot));var detail=InboxDialog("连接详情",720,450);using(detail){detail.Controls.Add(new TextBox{Dock=DockStyle.Fill,ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,Text=text,Font=DesktopFont(9,false)});detail.ShowDialog(dialog);}}catch(Exception failure){MessageBox.Show(dialog,failure.Message,"Galsalia");}}
/// <summary>
/// A non-empty warning is shown, but refresh and the hint update still run afterwards.
/// </summary>
void DisconnectAssistant(Form dialog,Action refresh){try{var warning=AssistantRegistration.Disconnect(AssistantRegistration.Profile(),Engine.DataRoot);if(warning!="")MessageBox.Show(dialog,warning,"Galsalia");refresh();UpdateAssistantHint();}catch(Exception failure){MessageBox.Show(dialog,failure.Message,"Galsalia");}}
/// <summary>
/// Expiry is compared with Unix seconds using &lt;=, so expiresAt equal to now already counts as
/// expired and clears the stored session. A 401 response also clears it; other API errors and any
/// other exception only mark the account offline. The footer is updated again at the end.
/// </summary>
async Task RefreshDesktopAccount(){desktopSession=DesktopAccount.Load();UpdateAccountFooter();if(desktopSession!=null&&desktopSession.expiresAt<=(long)(DateTime.UtcNow-new DateTime(1970,1,1)).TotalSeconds){DesktopAccount.Clear();desktopSession=null;UpdateAccountFooter();return;}if(desktopSession==null)return;try{var profile=await Task.Run(CurrentDesktopProfile);desktopSession.user=profile.user;desktopSession.expiresAt=profile.expiresAt;DesktopAccount.Save(desktopSession);desktopAccountOffline=false;}catch(DesktopApiException failure){if(failure.Status==401){DesktopAccount.Clear();desktopSession=null;}else desktopAccountOffline=true;}catch{desktopAccountOffline=true;}UpdateAccountFooter();}
/// <summary>
/// Uses the token of the session passed in rather than the current desktopSession.
/// </summary>
static DesktopGrant CloseDesktopGrant(DesktopSession old){return DesktopAccount.Request<DesktopGrant>("/api/desktop/logout",new EmptyRequest(),old.token);}
async void LogoutClick(object sender,EventArgs e){await OpenWebsiteAccount();}}}
