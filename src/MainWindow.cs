/*
 * Runs the customer inbox and customer progress parts of the main window: dialogs to record or
 * clarify a note, to review and apply or undo its archived proposal, to hand a note to the
 * external assistant through the clipboard, and to manage the assistant connection. Every inbox
 * change goes through CustomerInbox, keyed by workspaceRoot and the note Id. Most of these changes
 * are followed by RefreshCustomerInbox, and archive changes also by RefreshWorkspaceAsync. The
 * progress tab reads inboxNotes and inboxActions rather than reloading them. It shares
 * progressEvidence, progressNote and updatingProgress between its refresh, render and button
 * handlers.
 */
using System;
using System.IO;
using System.Reflection;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using Forms = System.Windows.Forms;

namespace CalraDex
{
    sealed partial class MainWindow : MonitorForm
    {
        /// <summary>
        /// A null current creates a note through Add; otherwise Clarify updates the note with that
        /// Id, and the box is prefilled with its Clarification. On save the returned note Id goes
        /// into dialog.Tag so the matching list row can be selected after the dialog closes. A
        /// failed save leaves DialogResult unset, so the dialog stays open. The Fill text box is
        /// added before the edge-docked label and footer so it only takes the space they leave.
        /// </summary>
        void EditCustomerNote(CustomerNote current){using(Forms.Form dialog=InboxDialog(current==null?"输入新的变化":"补充 / 纠正动态",820,580)){var guide=new Forms.Label{Dock=Forms.DockStyle.Top,Height=U(64),Text=current==null?"客户有了什么变化？也可以记下自己的判断或团队意见。\r\n不必先选客户，助手会结合已有资料整理。":"原话会保留。补充对应客户、项目、时间或需要纠正的内容，助手将重新整理。",Font=DesktopFont(10),ForeColor=Brand.Muted};
            var input=new Forms.TextBox{Dock=Forms.DockStyle.Fill,Multiline=true,ScrollBars=Forms.ScrollBars.Vertical,MaxLength=12000,Font=DesktopFont(11),Text=current==null?"":current.Clarification,AccessibleName="客户动态内容"};
            var footer=new Forms.Panel{Dock=Forms.DockStyle.Bottom,Height=U(73),Padding=new Forms.Padding(0,U(16),0,0)};var save=ButtonOf(current==null?"保存动态":"保存补充",(_,__)=>{try{var note=current==null?CustomerInbox.Add(workspaceRoot,input.Text):CustomerInbox.Clarify(workspaceRoot,current.Id,input.Text);dialog.Tag=note.Id;dialog.DialogResult=Forms.DialogResult.OK;}catch(Exception ex){Forms.MessageBox.Show(dialog,ex.Message,"Galsalia");}},true);save.Dock=Forms.DockStyle.Right;footer.Controls.Add(save);footer.Controls.Add(new Forms.Label{Text="先保存原话，再交给助手整理。",Dock=Forms.DockStyle.Fill,ForeColor=Brand.Muted,Font=DesktopFont(8),TextAlign=System.Drawing.ContentAlignment.MiddleLeft});dialog.Controls.Add(input);dialog.Controls.Add(guide);dialog.Controls.Add(footer);dialog.Shown+=delegate{input.Focus();};if(dialog.ShowDialog(this)==Forms.DialogResult.OK){RefreshCustomerInbox();if(workspaceTabs!=null)workspaceTabs.SelectedIndex=1;foreach(Forms.ListViewItem item in inboxList.Items){var note=(CustomerNote)item.Tag;if(note.Id==(string)dialog.Tag){item.Selected=true;item.EnsureVisible();}}PreviewCustomerNote();}}}

        /// <summary>
        /// The note is re-read by Id instead of using the list's copy, so the review shows its
        /// current proposal; a note without a proposal opens nothing.
        /// </summary>
        void ReviewCustomerNote(){var selected=SelectedCustomerNote();if(selected==null)return;var note=CustomerInbox.Get(workspaceRoot,selected.Id);if(note.Proposal==null)return;
            using(var dialog=InboxDialog("核对本次归档",760,590)){
                var guide=new Forms.Label{Dock=Forms.DockStyle.Top,Height=U(45),Text="核对客户、来源和下一步。确认后同步日志、状态卡及客户总览。",Font=DesktopFont(10),ForeColor=Brand.Teal};
                var reviewText=new Forms.TextBox{Dock=Forms.DockStyle.Fill,ReadOnly=true,Multiline=true,ScrollBars=Forms.ScrollBars.Vertical,BorderStyle=Forms.BorderStyle.None,Font=DesktopFont(10),BackColor=Color.White,ForeColor=Brand.Ink,Text=CustomerInbox.Describe(workspaceRoot,note)};
                var footer=new Forms.Panel{Dock=Forms.DockStyle.Bottom,Height=U(72),Padding=new Forms.Padding(0,U(15),0,0)};
                // Apply is enabled only for a note whose status is "proposed" and whose proposal
                // has no open questions; both the note Id and the proposal Id are passed to Apply.
                var apply=ButtonOf("确认归档  →",(_,__)=>{try{CustomerInbox.Apply(workspaceRoot,note.Id,note.Proposal.Id);dialog.DialogResult=Forms.DialogResult.OK;}catch(Exception ex){Forms.MessageBox.Show(dialog,ex.Message,"Galsalia");}},true);apply.Enabled=note.Status=="proposed"&&note.Proposal.Questions.Count==0;apply.Dock=Forms.DockStyle.Right;var back=ButtonOf("返回检查",(_,__)=>dialog.Close(),false);back.Dock=Forms.DockStyle.Left;footer.Controls.Add(apply);footer.Controls.Add(back);
                // The result of ShowDialog is ignored, so the inbox and workspace refresh whether
                // the user applied the proposal or went back.
                dialog.Controls.Add(reviewText);dialog.Controls.Add(guide);dialog.Controls.Add(footer);dialog.ShowDialog(this);RefreshCustomerInbox();RefreshWorkspaceAsync();}}

        /// <summary>
        /// Only a note whose status is "applied" can be undone, and only after the user confirms
        /// with OK.
        /// </summary>
        void UndoCustomerNote(){var note=SelectedCustomerNote();if(note==null||note.Status!="applied")return;
            if(Forms.MessageBox.Show(this,"撤销这条动态追加的归档内容和对应待办？\r\n原话与归档记录会保留，其他客户资料和后续追加内容会保留。","撤销本次归档",Forms.MessageBoxButtons.OKCancel,Forms.MessageBoxIcon.Question)!=Forms.DialogResult.OK)return;
            CustomerInbox.Undo(workspaceRoot,note.Id);RefreshCustomerInbox();RefreshWorkspaceAsync();}

        /// <summary>
        /// The returned State drives both the inbox hint and the connection dialog; each call
        /// inspects again, so the answer reflects any change since the last call.
        /// </summary>
        AssistantSetup AssistantState(){return AssistantRegistration.Inspect(workspaceRoot,Assembly.GetExecutingAssembly().Location,AssistantRegistration.Profile(),Engine.DataRoot);}
        /// <summary>
        /// "ready" splits on whether the assistant has responded to the current receipt;
        /// "unprepared" and "disabled" get their own texts; any other state or any exception falls
        /// back to the same check-connection text.
        /// </summary>
        void UpdateAssistantHint(){if(inboxConnectionLink==null||inboxConnectionLink.IsDisposed)return;try{var state=AssistantState();inboxConnectionLink.Text=state.State=="ready"?(AssistantPresence.Responded(workspaceRoot,state.Receipt)?"助手已响应":"待助手确认加载"):state.State=="unprepared"?"准备助手连接":state.State=="disabled"?"连接已停用":"检查助手连接";}catch(Exception){inboxConnectionLink.Text="检查助手连接";}}

        void OpenParent(string path){Open(Path.GetDirectoryName(path));}

        /// <summary>
        /// Copies a prompt built from the selected note and opens the assistant with it. The
        /// OK/Cancel confirmation decides whether the clipboard is kept.
        /// </summary>
        async void HandoffCustomerNote()
        {
            var note=SelectedCustomerNote();if(note==null)return;
            bool assistantReady=false;
            // A failed connection does not stop the handoff. "Yes" opens the connection dialog
            // instead, "Cancel" aborts, and "No" falls through to copying the prompt with
            // assistantReady left false. It holds what PrepareAssistantConnection returns, so a
            // missing assistant or a declined replacement is not reported as ready.
            try{assistantReady=await PrepareAssistantConnection(workspaceRoot);}catch(Exception ex){var connect=Forms.MessageBox.Show(this,"未能激活 WorkBuddy 连接器。\r\n"+ex.Message+"\r\n\r\n点“是”检查连接；点“取消”只复制这条动态给助手。","连接动态助手",Forms.MessageBoxButtons.YesNoCancel,Forms.MessageBoxIcon.Warning);if(connect==Forms.DialogResult.Yes){InboxConnection();return;}if(connect==Forms.DialogResult.Cancel)return;}
            // The prompt goes onto the clipboard before the assistant is opened, so it is already
            // there to paste when the assistant window appears.
            var command=CustomerInboxBridge.Prompt(workspaceRoot,note)+"\r\n";Forms.Clipboard.SetText(command);
            try{
                Open(CustomerInbox.AssistantUrl(command,false));
                // Cancel clears the clipboard and returns without refreshing the inbox.
                if(Forms.MessageBox.Show(this,(assistantReady?"已准备助手连接，并把指令复制到剪贴板。\r\n":"已把这条更新和指令复制到剪贴板。\r\n")+"稍等两秒，WorkBuddy 打开后点输入框粘贴并发送即可。","交给助手整理",Forms.MessageBoxButtons.OKCancel,Forms.MessageBoxIcon.Information)!=Forms.DialogResult.OK){Forms.Clipboard.Clear();return;}
            }catch(Exception ex){Forms.Clipboard.Clear();Forms.MessageBox.Show(this,"这条更新已保存。自动打开助手没有成功，可手动打开 WorkBuddy，粘贴并发送。\r\n"+ex.Message,"交给助手整理");}
            // Reached after a confirmed handoff or after a failed open, which has already cleared
            // the clipboard and told the user to paste manually.
            RefreshCustomerInbox();}
        void InboxConnection()
        {
            // The dialog returned by CreateInboxConnectionDialog is owned here and disposed once
            // it closes.
            using(var dialog=CreateInboxConnectionDialog())
            {
                dialog.ShowDialog(this);
            }
        }

        Forms.Form CreateInboxConnectionDialog()
        {
            // The caller owns the returned form. refresh re-inspects the connection on every call,
            // so the status label follows each connect or unlink.
            var dialog=InboxDialog("连接 WorkBuddy",650,480);var guide=new Forms.Label{Dock=Forms.DockStyle.Top,Height=U(45),Text="让助手接上你的工作区。",Font=DesktopFont(17,true),ForeColor=Brand.Ink};var status=new Forms.Label{Dock=Forms.DockStyle.Top,Height=U(65),Font=DesktopFont(11,true),ForeColor=Brand.Teal};Action refresh=()=>{var state=AssistantState();status.Text=state.State=="ready"?"当前工作区已连接。":state.State=="unprepared"?"连接未准备。":state.State=="disabled"?"连接已暂停。":"连接需要修复：\r\n"+state.Message;};refresh();
            // Connect closes the dialog only when PrepareAssistantConnection returns true;
            // otherwise it stays open with the updated status. The config button opens the folder
            // of the path reported by the two-argument Inspect, and reports instead when no file
            // exists there. Disconnect stops when there are no managed files. It asks for
            // confirmation before Unlink, then refreshes the hint and, if the list still exists,
            // the inbox.
            var steps=new Forms.Label{Dock=Forms.DockStyle.Fill,Font=DesktopFont(10),ForeColor=Brand.Muted,Text="当前工作区："+workspaceRoot+"\r\n\r\n① 点击“连接助手”。Galsalia 会准备连接并保留其他配置。\r\n② 首次在 WorkBuddy 打开“专家·技能·连接器 → 连接器 → 自定义连接器”，找到 galsalia-customer-inbox，按提示点“信任”。若列表未出现此项，退出并重开 WorkBuddy，再查看。\r\n③ 点“保存并打开助手”后，在 WorkBuddy 新任务粘贴指令并发送。工单决定保存在本机，AI 分析内容可能由 WorkBuddy 及所选模型服务处理。"};var buttons=new Forms.FlowLayoutPanel{Dock=Forms.DockStyle.Bottom,Height=U(74),FlowDirection=Forms.FlowDirection.LeftToRight,WrapContents=true,AutoSize=true,AutoSizeMode=Forms.AutoSizeMode.GrowAndShrink};var connect=ButtonOf("连接助手 →",async(_,__)=>{try{var ready=await PrepareAssistantConnection(workspaceRoot);UpdateAssistantHint();refresh();if(inboxList!=null&&!inboxList.IsDisposed)RefreshCustomerInbox();if(ready)dialog.DialogResult=Forms.DialogResult.OK;}catch(Exception ex){Forms.MessageBox.Show(dialog,"连接没有完成。请先打开 WorkBuddy 并允许它新建任务，然后重试。\r\n"+ex.Message,"连接助手",Forms.MessageBoxButtons.OK,Forms.MessageBoxIcon.Error);}},true);var open=InboxButton("查看配置与备份",()=>{var path=AssistantRegistration.Inspect(workspaceRoot,Assembly.GetExecutingAssembly().Location).Path;if(!File.Exists(path)){Forms.MessageBox.Show(dialog,"当前还没有助手配置。","WorkBuddy");return;}OpenParent(path);});var delink=InboxButton("断开连接",()=>{var files=AssistantState().ManagedFiles;if(files.Length==0){Forms.MessageBox.Show(dialog,"当前工作区没有需要删除的助手配置。","WorkBuddy");return;}if(Forms.MessageBox.Show(dialog,"删除 Galsalia 创建的助手文件？\r\n原配置会进入本机备份。原有其他 MCP 配置不会被删除。","删除助手配置",Forms.MessageBoxButtons.OKCancel,Forms.MessageBoxIcon.Warning)!=Forms.DialogResult.OK)return;try{AssistantRegistration.Unlink(workspaceRoot);status.Text="已删除 Galsalia 的助手配置。";UpdateAssistantHint();if(inboxList!=null&&!inboxList.IsDisposed)RefreshCustomerInbox();}catch(Exception ex){Forms.MessageBox.Show(dialog,ex.Message,"WorkBuddy");}});buttons.Controls.Add(connect);buttons.Controls.Add(open);buttons.Controls.Add(delink);dialog.Controls.Add(steps);dialog.Controls.Add(status);dialog.Controls.Add(guide);dialog.Controls.Add(buttons);
            return dialog;
        }

        /// <summary>
        /// Any failure yields "", including a failed PlainPath check, unreadable JSON or a missing
        /// "Path" key, and so does a missing file.
        /// </summary>
        string SelectedWorkspace(){var path=Path.Combine(Engine.DataRoot,"customer-workspace.json");try{Engine.PlainPath(path);if(File.Exists(path))return CustomerInbox.Decode<Dictionary<string,string>>(File.ReadAllText(path))["Path"];}catch(Exception){}return "";}
        /// <summary>
        /// The chosen folder is normalised by CustomerInbox.Root first. It is rejected only when it
        /// holds no customers and Engine.WorkspaceReady also fails. On success it is written to the
        /// same file SelectedWorkspace reads, and Home rebuilds the window.
        /// </summary>
        void ChooseCustomerWorkspace(){using(var dialog=new Forms.FolderBrowserDialog{Description="选择包含客户目录的上级工作区"}){if(dialog.ShowDialog(this)!=Forms.DialogResult.OK)return;try{var next=CustomerInbox.Root(dialog.SelectedPath);if(CustomerInbox.Customers(next).Count==0&&!Engine.WorkspaceReady(next))throw new Exception("在所选目录没有找到客户档案。请选择包含客户目录的上级工作区，或先新建工作区。");Engine.WriteJson(Path.Combine(Engine.DataRoot,"customer-workspace.json"),new{Path=next});Home();}catch(Exception ex){Forms.MessageBox.Show(this,ex.Message,"Galsalia");}}}
        Forms.TabPage CustomerProgressTab()
        {
            customerProgress=new Forms.TabPage("客户进展"){BackColor=Color.White,Padding=new Forms.Padding(U(12))};
            var header=new Forms.Panel{Dock=Forms.DockStyle.Top,Height=U(66)};progressSummary=new Forms.Label{Dock=Forms.DockStyle.Top,Height=U(27),ForeColor=Brand.Teal,Font=DesktopFont(9,true)};
            progressCustomers=new Forms.ComboBox{Dock=Forms.DockStyle.Top,DropDownStyle=Forms.ComboBoxStyle.DropDownList,Font=DesktopFont(10),AccessibleName="选择客户"};
            // updatingProgress suppresses rendering while RefreshCustomerProgress refills the
            // list, since that refill fires this event for each index change; the refresh renders
            // once at its end.
            progressCustomers.SelectedIndexChanged+=delegate{if(!updatingProgress)ShowCustomerProgress();};header.Controls.Add(progressCustomers);header.Controls.Add(progressSummary);
            progressDetails=new Forms.TextBox{Dock=Forms.DockStyle.Fill,ReadOnly=true,Multiline=true,ScrollBars=Forms.ScrollBars.Vertical,BorderStyle=Forms.BorderStyle.None,Font=DesktopFont(10),BackColor=Color.White};
            var actions=new Forms.FlowLayoutPanel{Dock=Forms.DockStyle.Bottom,Height=U(45),WrapContents=false};
            actions.Controls.Add(InboxButton("查看依据",()=>ShowProgressEvidence()));
            actions.Controls.Add(InboxButton("添加沟通材料",()=>AddCustomerMaterial()));
            // progressNote stays "" when the shown customer has no applied events, so the button
            // then does nothing.
            actions.Controls.Add(InboxButton("查看这条动态",()=>{if(progressNote!="")SelectCustomerNote(progressNote);}));
            actions.Controls.Add(InboxButton("刷新",()=>{RefreshCustomerInbox();RefreshCustomerProgress();}));
            customerProgress.Controls.Add(progressDetails);customerProgress.Controls.Add(actions);customerProgress.Controls.Add(header);return customerProgress;
        }
        /// <summary>
        /// Does nothing unless the progress tab is the selected one. The previous selection is kept
        /// by Id: if it is now at index 3 it stays selected, and if it is gone FindIndex gives -1,
        /// which Math.Max turns into 0. The finally clears the guard even when loading fails.
        /// </summary>
        void RefreshCustomerProgress(){if(customerProgress==null||customerProgress.IsDisposed||workspaceTabs.SelectedTab!=customerProgress)return;try{var selected=progressCustomers.SelectedItem as InboxCustomer;var customers=CustomerInbox.Customers(workspaceRoot);updatingProgress=true;progressCustomers.Items.Clear();foreach(var customer in customers)progressCustomers.Items.Add(customer);if(customers.Count>0)progressCustomers.SelectedIndex=selected==null?0:Math.Max(0,customers.FindIndex(c=>c.Id==selected.Id));var outstanding=inboxActions.Count(a=>!a.Done&&a.WaitingFor=="us");var waiting=inboxActions.Count(a=>!a.Done&&a.WaitingFor=="customer");progressSummary.Text=customers.Count+" 位客户   ·   "+pendingDecisionCount+" 项等我决定   ·   "+outstanding+" 项我方待办   ·   "+waiting+" 项等对方";ShowCustomerProgress();}catch(Exception ex){progressDetails.Text=ex.Message;}finally{updatingProgress=false;}}
        void ShowCustomerProgress()
        {
            // Evidence and the linked note are reset on every render, so they always belong to the
            // customer now shown.
            progressEvidence.Clear();progressNote="";var customer=progressCustomers.SelectedItem as InboxCustomer;
            if(customer==null){progressDetails.Text="选择已有客户工作区，或从产品中心打开建档技能。完成轻档后点击刷新。";return;}
            // A customer without a record Id is identified by its relative folder instead.
            var lines=new List<string>{customer.Name,customer.RecordId==""?"客户资料："+customer.Relative:"客户 ID："+customer.RecordId};if(customer.Conflict!="")lines.Add("需核对："+customer.Conflict);
            foreach(var path in new[]{customer.State,customer.Profile}.Where(path=>path!=""))progressEvidence.Add(path);
            // Only the standard files that exist under the customer folder are offered as
            // evidence. An IOException skips that one candidate; other exceptions are not caught
            // here.
            foreach(var relative in new[]{"沟通流水.md","跟进事项.md","数据库\\interactions.csv","数据库\\tasks.csv"}){var candidate=Path.Combine(customer.Relative,relative);try{if(File.Exists(CustomerInbox.PathIn(workspaceRoot,candidate)))progressEvidence.Add(candidate);}catch(IOException){}}
            // Events from every applied note are flattened in inboxNotes order and cut to four, so
            // the list holds at most four events whichever notes they come from.
            var events=inboxNotes.Where(note=>note.Status=="applied"&&note.Proposal!=null).SelectMany(note=>note.Proposal.Events.Where(e=>e.CustomerId==customer.Id).Select(e=>new{Note=note,Event=e})).Take(4).ToList();
            // The first listed event's note becomes progressNote, and a null EvidencePaths adds
            // nothing.
            foreach(var item in events){if(progressNote=="")progressNote=item.Note.Id;var e=item.Event;lines.Add("");lines.Add((e.Project==""?"客户进展":e.Project)+" · "+e.Summary);lines.Add("来源："+e.Source);if(e.NextAction!="")lines.Add("下一步："+e.NextAction+(e.Owner==""?"":" · "+e.Owner));var follow=CustomerInbox.DescribeFollowUp(e);if(follow!="")lines.Add(follow.TrimEnd());progressEvidence.AddRange(e.EvidencePaths??new string[0]);}
            // Only unfinished actions are listed, each with its waiting label and, when set, its
            // due date.
            var actions=inboxActions.Where(a=>a.CustomerId==customer.Id&&!a.Done).ToList();if(actions.Count>0){lines.Add("");lines.Add("未完成事项");foreach(var action in actions)lines.Add(CustomerInbox.WaitingLabel(action.WaitingFor)+" · "+action.Title+(action.Due==""?"":" · "+action.Due));}
            progressDetails.Text=string.Join(Environment.NewLine,lines);
        }
        void AddCustomerMaterial()
        {
            // Needs both a selected customer and the inbox input box, since the file paths are
            // appended there.
            var customer=progressCustomers.SelectedItem as InboxCustomer;if(customer==null||inboxInput==null)return;
            using(var dialog=new Forms.OpenFileDialog{Title="选择要加入本客户的沟通原件",Filter="沟通材料|*.eml;*.txt;*.md;*.csv;*.png;*.jpg;*.jpeg;*.webp;*.pdf;*.docx;*.xlsx",Multiselect=true})
            {
                if(dialog.ShowDialog(this)!=Forms.DialogResult.OK)return;
                try{
                    // The count is checked before any file is copied, so picking six files saves
                    // none.
                    if(dialog.FileNames.Length>5)throw new Exception("一次最多添加五份原件。");
                    // Files are saved one at a time; if a later one throws, the ones before it
                    // stay saved.
                    var paths=new List<string>();foreach(var file in dialog.FileNames)paths.Add(CustomerInbox.SaveMaterial(workspaceRoot,customer.Id,file));
                    // The new block goes after the existing inbox text, with backslashes in saved
                    // paths turned into forward slashes.
                    var text=(inboxInput.Text.TrimEnd()+"\r\n\r\n客户："+customer.Name+"\r\n项目或机会：\r\n"+string.Join("\r\n",paths.Select(p=>"原件："+p.Replace('\\','/')))+"\r\n帮我核对本次原件与已有沟通，整理实际变化和下一步。").Trim();
                    // Checked after saving, so the files remain stored while the input box is left
                    // unchanged.
                    if(text.Length>inboxInput.MaxLength)throw new Exception("原件已保存。当前输入太长，请先缩短原来的文字后再附上路径。");
                    inboxInput.Text=text;workspaceTabs.SelectedIndex=1;
                }catch(Exception ex){Forms.MessageBox.Show(this,ex.Message,"Galsalia");}
            }
        }

        void ShowProgressEvidence()
        {
            // With no evidence there is nothing to preview, which also guarantees index 0 exists
            // below.
            if(progressEvidence.Count==0)return;
            using(var dialog=InboxDialog("查看客户依据",850,580)){
                var choices=new Forms.ComboBox{Dock=Forms.DockStyle.Top,DropDownStyle=Forms.ComboBoxStyle.DropDownList};
                // The same file can come from the state card and from several events, so
                // duplicates are dropped ignoring case.
                choices.Items.AddRange(progressEvidence.Distinct(StringComparer.OrdinalIgnoreCase).Cast<object>().ToArray());
                var preview=new Forms.TextBox{Dock=Forms.DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=Forms.ScrollBars.Vertical,Font=DesktopFont(10)};
                // A failed preview shows its error message in the preview box instead of closing
                // the dialog.
                choices.SelectedIndexChanged+=delegate{try{preview.Text=WorkspaceFiles.Preview(workspaceRoot,(string)choices.SelectedItem);}catch(Exception ex){preview.Text=ex.Message;}};
                var actions=InboxButton("查看原件所在文件夹",()=>{try{Open(Path.GetDirectoryName(CustomerInbox.PathIn(workspaceRoot,(string)choices.SelectedItem)));}catch(Exception ex){Forms.MessageBox.Show(dialog,ex.Message,"Galsalia");}});actions.Dock=Forms.DockStyle.Bottom;
                // SelectedIndex is set after the handler is attached, so the first file is already
                // previewed when the dialog opens.
                dialog.Controls.Add(preview);dialog.Controls.Add(actions);dialog.Controls.Add(choices);choices.SelectedIndex=0;dialog.ShowDialog(this);
            }
        }
    }
}
