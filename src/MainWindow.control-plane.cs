/*
 * Runs a review board that merges queued tickets with customer-inbox notes that carry a proposal
 * into one status-filtered list. It shows the selected item's details and keeps an unsent feedback
 * draft for each row. Approve, reject, revise and finish are written back to the matching store,
 * and then both lists are reloaded. The account side updates the footer, draws the account page or
 * an email-code login form with a resend countdown, and opens the website account. It also handles
 * a rejected (401) session and offline failures. The fillingDecisions flag is shared: it mutes the
 * selection and text handlers while code refills the list or the feedback box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Text;

namespace CalraDex
{
internal sealed partial class MainWindow
{
    /// <summary>
    /// Builds the board and assigns the decision fields that later methods use, so it must run
    /// before RefreshDecisions, which returns early while decisionList is null. In each container
    /// the Fill control is added before its edge-docked siblings, so it takes only the space those
    /// leave over.
    /// </summary>
    Panel DecisionBoard()
    {
        var board = new Panel { Dock = DockStyle.Fill, BackColor = Brand.Canvas };
        var header = new Panel { Dock = DockStyle.Top, Height = U(47) };
        decisionFilter = new ComboBox { Dock = DockStyle.Right, Width = U(168), DropDownStyle = ComboBoxStyle.DropDownList, Font = DesktopFont(10f, false) };
        // RefreshDecisions reads the index positions of these items: 0 shows the awaiting-review
        // statuses, 1 shows every other status, and 2 shows all rows.
        decisionFilter.Items.AddRange(new object[] { "待我审核", "已审核 / 处理中", "全部工单" });
        decisionFilter.SelectedIndex = 0;
        // Changing the filter reloads both stores from disk rather than just re-filtering the rows
        // already shown.
        decisionFilter.SelectedIndexChanged += delegate { RefreshDecisions(); };
        decisionSummary = new Label { Dock = DockStyle.Fill, Font = DesktopFont(9f, false), ForeColor = Brand.Teal, TextAlign = ContentAlignment.MiddleLeft };
        header.Controls.Add(decisionSummary);
        header.Controls.Add(decisionFilter);
        var connect = InboxButton("连接助手", delegate { InboxConnection(); });
        connect.Dock = DockStyle.Right; connect.Width = U(105);
        header.Controls.Add(connect);
        var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43f));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 57f));
        split.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        decisionList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, BackColor = Color.White, BorderStyle = BorderStyle.None, Font = DesktopFont(9f, false) };
        decisionList.Columns.Add("客户");
        decisionList.Columns.Add("待办 / 决策");
        decisionList.Columns.Add("状态");
        decisionList.Resize += delegate {
            // Columns split the client width, less a 22-pixel margin and never below U(250), as
            // 23/46/31 percent. For example, a client width of 622 gives 600, which becomes 138,
            // 276 and 186.
            int width = Math.Max(U(250), decisionList.ClientSize.Width - 22);
            decisionList.Columns[0].Width = (int)(width * 0.23);
            decisionList.Columns[1].Width = (int)(width * 0.46);
            decisionList.Columns[2].Width = (int)(width * 0.31);
        };
        decisionList.SelectedIndexChanged += delegate { ShowDecision(); };
        split.Controls.Add(decisionList, 0, 0);
        var detailPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(U(16), U(8), U(12), U(8)), Margin = new Padding(U(12), 0, 0, 0) };
        decisionDetails = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, Font = DesktopFont(10f, false), BackColor = Color.White, ForeColor = Brand.Ink, Text = "待审核工单会按客户集中列在左侧。\r\n\r\n选中后，查看需要决定什么、依据和助手建议。\r\n\r\n同意不等于任务已执行；助手报告结果后，还需核对完成。" };
        var feedbackPanel = new Panel { Dock = DockStyle.Bottom, Height = U(140) };
        var feedbackLabel = new Label { Text = "你的决定 / 修改意见（只针对当前工单）", Dock = DockStyle.Top, Height = U(26), Font = DesktopFont(9f, true), ForeColor = Brand.Teal };
        decisionFeedback = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 3000, Font = DesktopFont(10f, false), AccessibleName = "当前工单的审核意见" };
        // Stores the text as the draft for the selected row's key on every keystroke. It skips
        // this while fillingDecisions is set, so that ShowDecision loading one row's draft never
        // overwrites another row's draft.
        decisionFeedback.TextChanged += delegate {
            var row = SelectedDecision();
            if (!fillingDecisions && row != null) decisionDrafts[row.Key] = decisionFeedback.Text;
        };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = U(55), WrapContents = false, Padding = new Padding(0, U(10), 0, 0) };
        decisionApprove = InboxButton("同意", delegate { DecideSelected("approve"); });
        decisionReject = InboxButton("拒绝", delegate { DecideSelected("reject"); });
        decisionRevise = InboxButton("修改意见", delegate { DecideSelected("revise"); });
        decisionFinish = InboxButton("确认完成", delegate { DecideSelected("finish"); });
        // All four actions start disabled; ShowDecision enables them one by one according to the
        // selected row's status.
        foreach (var button in new[] { decisionApprove, decisionReject, decisionRevise, decisionFinish })
        {
            button.MinimumSize = new Size(U(64), U(32));
            button.Enabled = false;
            buttons.Controls.Add(button);
        }
        feedbackPanel.Controls.Add(decisionFeedback);
        feedbackPanel.Controls.Add(feedbackLabel);
        feedbackPanel.Controls.Add(buttons);
        var evidence = new LinkLabel { Text = "查看本单依据与客户记录 →", Dock = DockStyle.Top, Height = U(26), Font = DesktopFont(9f, false), LinkColor = Brand.Teal };
        evidence.LinkClicked += delegate { ShowDecisionEvidence(); };
        detailPanel.Controls.Add(decisionDetails);
        detailPanel.Controls.Add(evidence);
        detailPanel.Controls.Add(feedbackPanel);
        split.Controls.Add(detailPanel, 1, 0);
        board.Controls.Add(split);
        board.Controls.Add(header);
        return board;
    }

    /// <summary>
    /// Returns the row object kept in the Tag of the first selected item. It returns null if the
    /// list is missing, disposed or has nothing selected.
    /// </summary>
    DecisionRow SelectedDecision()
    {
        if (decisionList == null || decisionList.IsDisposed || decisionList.SelectedItems.Count <= 0)
            return null;
        return decisionList.SelectedItems[0].Tag as DecisionRow;
    }

    /// <summary>
    /// Rebuilds every row from both stores on each call, recounts the badge and summary, refills
    /// the list through the current filter, then redraws the details once.
    /// </summary>
    void RefreshDecisions()
    {
        if (decisionList == null || decisionList.IsDisposed || string.IsNullOrEmpty(workspaceRoot)) return;
        try
        {
            // The selected key is captured before Items.Clear, so the same ticket or note can be
            // selected again after the reload.
            var selected = SelectedDecision() == null ? "" : SelectedDecision().Key;
            var rows = new List<DecisionRow>();
            foreach (var ticket in DecisionQueue.List(workspaceRoot))
            {
                rows.Add(new DecisionRow { Key = ticket.Id, Customer = ticket.Customer, Title = ticket.Title, Status = ticket.Status, Ticket = ticket });
            }
            foreach (var note in CustomerInbox.List(workspaceRoot).Where(n => n.Proposal != null))
            {
                var events = note.Proposal.Events;
                // Customer names come from matching each proposal event's customer id against the
                // inbox customer list. Unknown ids are dropped and duplicate names are collapsed.
                var names = events
                    .Select(ev => CustomerInbox.Customers(workspaceRoot).FirstOrDefault(c => c.Id == ev.CustomerId))
                    .Where(c => c != null).Select(c => c.Name).Distinct().ToArray();
                // Note keys get a "note:" prefix so they stay apart from ticket ids in the drafts
                // dictionary and the selection match. Note statuses are mapped onto ticket terms:
                // proposed becomes pending, applied becomes completed, and any other status passes
                // through unchanged.
                rows.Add(new DecisionRow
                {
                    Key = "note:" + note.Id,
                    Customer = names.Length == 0 ? "待确认客户" : string.Join(" / ", names),
                    Title = "资料归档 · " + note.Proposal.Summary,
                    Status = note.Status == "proposed" ? "pending" : (note.Status == "applied" ? "completed" : (note.Status == "clarify" ? "clarify" : note.Status)),
                    Note = note
                });
            }
            // These three statuses also drive filter index 0, and index 1 shows their complement.
            // For example, with rows that are pending, approved and completed, the summary reads 1
            // waiting and 1 active, while filter 1 lists both approved and completed.
            var pending = rows.Count(r => r.Status == "pending" || r.Status == "result_review" || r.Status == "clarify");
            var active = rows.Count(r => r.Status == "approved" || r.Status == "processing" || r.Status == "revision_requested");
            pendingDecisionCount = pending;
            SetUpdateBadge();
            decisionSummary.Text = pending + " 项待审核 · " + active + " 项待接手 / 处理中";
            // While the list is filled, item selections fire events; the flag makes ShowDecision
            // ignore them until the single call at the end.
            fillingDecisions = true;
            decisionList.BeginUpdate();
            decisionList.Items.Clear();
            foreach (var row in rows.Where(r => decisionFilter.SelectedIndex == 2 || (decisionFilter.SelectedIndex == 0 ? (r.Status == "pending" || r.Status == "result_review" || r.Status == "clarify") : !(r.Status == "pending" || r.Status == "result_review" || r.Status == "clarify"))))
            {
                var item = new ListViewItem(new string[] { row.Customer, row.Title, DecisionQueue.Status(row.Status) });
                item.Tag = row;
                item.ToolTipText = row.Title;
                decisionList.Items.Add(item);
                // If the earlier selection was filtered out or no longer exists, nothing matches
                // here, and the first item is selected below instead.
                if (row.Key == selected) item.Selected = true;
            }
            decisionList.EndUpdate();
            fillingDecisions = false;
            if (decisionList.SelectedItems.Count == 0 && decisionList.Items.Count > 0) decisionList.Items[0].Selected = true;
            ShowDecision();
        }
        catch (Exception ex)
        {
            // Clears the flag on failure so that later selection and typing are handled again; the
            // summary line then shows the error message.
            fillingDecisions = false;
            decisionSummary.Text = "工单需要检查：" + ex.Message;
        }
    }
    /// <summary>
    /// Recomputes only the pending count for the badge without touching the list. Any exception is
    /// swallowed, so the badge keeps its last value.
    /// </summary>
    void RefreshDecisionBadge()
    {
        try
        {
            if (string.IsNullOrEmpty(workspaceRoot)) return;
            pendingDecisionCount = DecisionQueue.List(workspaceRoot).Count(t => t.Status == "pending" || t.Status == "result_review") +
                CustomerInbox.List(workspaceRoot).Count(n => n.Status == "proposed" || n.Status == "clarify");
            SetUpdateBadge();
        }
        catch { }
    }
    /// <summary>
    /// Every action is disabled first, so a missing row or an unknown status leaves all buttons
    /// off.
    /// </summary>
    void ShowDecision()
    {
        if (fillingDecisions) return;
        var row = SelectedDecision();
        foreach (var button in new[] { decisionApprove, decisionReject, decisionRevise, decisionFinish })
            if (button != null) button.Enabled = false;
        if (row == null)
        {
            decisionDetails.Text = "当前列表暂无工单。\r\n\r\n助手提交审核请求或客户动态归档方案后，会在这里显示。文件变化本身不等于客户来信；尚未接入的邮箱不会自动产生来信通知。";
            decisionFeedback.Clear();
            return;
        }
        // The draft is loaded under the flag so that setting Text does not re-save it through the
        // TextChanged handler.
        fillingDecisions = true;
        string draft;
        decisionFeedback.Text = decisionDrafts.TryGetValue(row.Key, out draft) ? draft : "";
        // Approve and reject need pending, and revise accepts any of six statuses. Finish applies
        // only to tickets in result_review, so a note in clarify can only be revised.
        fillingDecisions = false; decisionApprove.Enabled = row.Status == "pending"; decisionReject.Enabled = row.Status == "pending";
        decisionRevise.Enabled = new[] { "pending", "approved", "processing", "result_review", "revision_requested", "clarify" }.Contains(row.Status);
        decisionFinish.Enabled = row.Ticket != null && row.Status == "result_review";
        // Note rows show the inbox description and return before any ticket-specific field is
        // read.
        if (row.Note != null) {
            decisionDetails.Text = "本单类型：客户资料归档\r\n同意后只同步客户记录，不发送邮件、不执行业务行动。\r\n\r\n" + CustomerInbox.Describe(workspaceRoot, row.Note);
            return;
        }
        var ticket = row.Ticket;
        var text = new StringBuilder();
        text.AppendLine(ticket.Customer + " · " + DecisionQueue.Status(ticket.Status));
        text.AppendLine("\r\n需要你决定\r\n" + ticket.Title + "\r\n" + ticket.Question);
        text.AppendLine("\r\n助手建议\r\n" + ticket.Recommendation);
        text.AppendLine("\r\n依据文件（该客户上下文）\r\n" + string.Join("\r\n", ticket.Sources));
        text.AppendLine("\r\n本单审核意见\r\n" + (ticket.Feedback == "" ? "尚未填写" : ticket.Feedback));
        if (ticket.Result != "") text.AppendLine("\r\n助手报告的结果（请核实）\r\n" + ticket.Result + "\r\n" + string.Join("\r\n", ticket.Outputs));
        // Shows at most the last six history entries: 10 entries skip 4, and 3 entries skip none.
        foreach (var item in ticket.History.Skip(Math.Max(0, ticket.History.Count - 6))) text.AppendLine("\r\n" + item.At + " · " + item.Actor + " · " + item.Action + " · " + item.Comment);
        decisionDetails.Text = text.ToString();
    }
    /// <summary>
    /// Opens a modal text dialog. For notes it shows the inbox description. For tickets it previews
    /// each distinct path from the sources and then the outputs, with a divider after each.
    /// </summary>
    void ShowDecisionEvidence()
    {
        var row = SelectedDecision();
        if (row == null) return;
        try
        {
            string text;
            if (row.Note != null)
                text = CustomerInbox.Describe(workspaceRoot, row.Note);
            else {
                var builder = new StringBuilder();
                // Distinct drops a path that appears both as a source and as an output, so each
                // path is previewed once.
                foreach (var relative in row.Ticket.Sources.Concat(row.Ticket.Outputs).Distinct()) {
                    builder.AppendLine(relative); builder.AppendLine(WorkspaceFiles.Preview(workspaceRoot, relative));
                    builder.AppendLine("\r\n────────────\r\n");
                }
                text = builder.ToString();
            }
            // The using block disposes the dialog after ShowDialog returns. Any error from
            // building the text is shown in a message box.
            using (var form = InboxDialog("本单依据 · " + row.Customer, 850, 620))
            {
                form.Controls.Add(new TextBox { Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Font = DesktopFont(10f, false), Text = text });
                form.ShowDialog(this);
            }
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Galsalia"); }
    }
    /// <summary>
    /// Sends the chosen action for the selected row to its store, then clears that row's draft and
    /// reloads the views.
    /// </summary>
    void DecideSelected(string action)
    {
        var row = SelectedDecision();
        if (row == null) return;
        var feedback = decisionFeedback.Text;
        try
        {
            // Reject and revise need non-blank feedback, while approve and finish may be sent with
            // an empty text.
            if (action != "approve" && action != "finish" && string.IsNullOrWhiteSpace(feedback))
            {
                MessageBox.Show(this, "请填写这张工单的理由或修改意见。", "Galsalia");
                decisionFeedback.Focus();
                return;
            }
            // For notes, approve applies the proposal and revise asks for clarification. Finish
            // needs no branch here, because its button stays disabled when Ticket is null.
            if (row.Note != null) {
                var note = row.Note;
                if (action == "approve") CustomerInbox.Apply(workspaceRoot, note.Id, note.Proposal.Id);
                else if (action == "reject") CustomerInbox.Reject(workspaceRoot, note.Id, note.Proposal.Id, feedback);
                else if (action == "revise") CustomerInbox.Clarify(workspaceRoot, note.Id, feedback);
            }
            else {
                var ticket = row.Ticket;
                // For tickets, finish passes true. Revise on a ticket that is no longer pending
                // goes through Finish with false, and every other case, including revise while
                // pending, goes to Decide. Each call passes the Revision read at the last list
                // load.
                if (action == "finish") DecisionQueue.Finish(workspaceRoot, ticket.Id, ticket.Revision, true, feedback);
                else if (action == "revise" && ticket.Status != "pending") DecisionQueue.Finish(workspaceRoot, ticket.Id, ticket.Revision, false, feedback);
                else DecisionQueue.Decide(workspaceRoot, ticket.Id, ticket.Revision, action, feedback);
            }
            // The draft is removed only after the store call succeeds; on an exception the text
            // stays and the list reloads.
            decisionDrafts.Remove(row.Key);
            RefreshDecisions();
            RefreshCustomerInbox();
            if (row.Note != null && action == "approve") footerHint.Text = "已归档到客户进展，可在跟进提醒查看下一步。";
            else if (row.Note != null) footerHint.Text = action == "reject" ? "已保存拒绝意见。" : "已保存修改意见，可交给助手重新整理。";
            else footerHint.Text = "已保存本单决定。助手接手后才会进入处理中；本操作不会发送邮件。";
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Galsalia"); RefreshDecisions(); }
    }
    /// <summary>
    /// Shows the signed-in state in the footer and rebuilds the account page if it is open, so that
    /// page follows session changes.
    /// </summary>
    void UpdateAccountFooter()
    {
        if (accountFooterIdentity == null || accountFooterIdentity.IsDisposed) return;
        accountFooterIdentity.Text = desktopSession == null || desktopSession.user == null
            ? "未登录" : desktopSession.user.maskedEmail + (desktopAccountOffline ? "\r\n离线 · 待联网验证" : "\r\n已登录");
        accountFooterAction.Text = desktopSession == null || desktopSession.user == null ? "注册 / 登录" : "我的账号";
        if (accountPage) DesktopAccountPage();
    }

    /// <summary>
    /// Shows the signed-in account with website and sign-out actions, or the login form when there
    /// is no session user. accountPage is set after Page, so later footer updates redraw this page.
    /// </summary>
    void DesktopAccountPage()
    {
        Page("YOUR ACCOUNT", "你的账号，持续连接。", "在应用内验证邮箱即可登录，首次验证会创建账号。登录状态加密保存在本机。", false, 0);
        accountPage = true;
        if (desktopSession != null && desktopSession.user != null)
        {
            // registeredAt is treated as seconds since the Unix epoch. The Unspecified-kind date
            // is taken as UTC by ToLocalTime before it is formatted as year-month-day.
            Card(desktopSession.user.maskedEmail, (desktopAccountOffline ? "当前离线，尚未重新验证登录状态。" : "已连接 Galsalia 官网账号。") +
                "\r\n注册日期：" + new DateTime(1970, 1, 1).AddSeconds(desktopSession.user.registeredAt).ToLocalTime().ToString("yyyy-MM-dd"));
            Card("账号与权益", "产品获取记录、资讯订阅及已连接设备可在官网“我的”中查看。付费产品与在线交付以正式发布状态为准。");
            Actions("打开官网个人空间  →", async delegate { await OpenWebsiteAccount(); }, "退出账号", async delegate {
                if (MessageBox.Show(this, "退出只会移除本机登录状态，不会删除云端间记录或本地文件。", "退出 Galsalia 账号", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                // SignOut signs out locally first; the revoke at the service follows and does not
                // hold up the sign-out.
                SignOut(null, EventArgs.Empty);
                UpdateAccountFooter(); Home();
            }, "", false);
        }
        else NativeLoginForm();
    }

    /// <summary>
    /// Starts a one-second timer that keeps the send button's countdown text and enabled state in
    /// step with nativeRetryAfter. The timer stops and disposes itself once the button is disposed
    /// or no longer sits on this form, for example after the page is replaced.
    /// </summary>
    void NativeRetryTimer(Button send)
    {
        var timer = new Timer { Interval = 1000 };
        timer.Tick += delegate {
            if (send.IsDisposed || send.FindForm() != this) { timer.Stop(); timer.Dispose(); return; }
            // While a send is in progress the tick changes nothing, leaving the button in whatever
            // state the send code set.
            if (nativeSending) return;
            // Ceiling rounds up, so 0.2 seconds left still shows 1秒 and the button enables only at
            // zero. A time long past counts as zero rather than overflowing the int.
            int seconds = (int)Math.Ceiling(Math.Max(0, (nativeRetryAfter - DateTime.UtcNow).TotalSeconds));
            send.Enabled = seconds <= 0;
            send.Text = seconds > 0 ? seconds + "秒后重发" : "获取验证码";
        };
        timer.Start();
    }
    /// <summary>
    /// Lays out the email, send button, code box, consent box and notice on a six-row grid, then
    /// adds the link buttons and the verify and back actions.
    /// </summary>
    void NativeLoginForm()
    {
        var form = new TableLayoutPanel { Width = U(650), Height = U(250), ColumnCount = 2, RowCount = 6, BackColor = Color.White, Padding = new Padding(U(20)) };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, U(150)));
        for (int i = 0; i < 6; i++) form.RowStyles.Add(new RowStyle(SizeType.Percent, 16.666666f));
        var email = new TextBox { Dock = DockStyle.Fill, Font = DesktopFont(11f, false), AccessibleName = "登录邮箱" };
        var code = new TextBox { Dock = DockStyle.Fill, MaxLength = 6, Font = DesktopFont(12f, false), AccessibleName = "邮箱验证码" };
        var emailLabel = new Label { Text = "邮箱", Dock = DockStyle.Fill, Font = DesktopFont(10f, true) };
        form.Controls.Add(emailLabel, 0, 0); form.SetColumnSpan(emailLabel, 2); form.Controls.Add(email, 0, 1);
        // Editing the email clears the stored challenge and verifier, so state from a code
        // requested for the earlier address is dropped.
        email.TextChanged += delegate { nativeChallenge = ""; nativeVerifier = ""; };
        var accepted = new CheckBox { Text = "我已阅读使用许可与隐私说明", Dock = DockStyle.Fill, Font = DesktopFont(9f, false) };
        form.Controls.Add(accepted, 0, 4); form.SetColumnSpan(accepted, 2);
        var legal = new Label { Text = "首次验证会创建账号；已有账号直接登录，不会订阅推广信息。", Dock = DockStyle.Fill, Font = DesktopFont(9f, false), ForeColor = Brand.Muted };
        form.Controls.Add(legal, 0, 5); form.SetColumnSpan(legal, 2);
        // The variable is declared first so the click handler can capture it and hand the button
        // itself to BeginNativeAccountLink.
        Button send = null;
        send = ButtonOf("获取验证码", delegate { BeginNativeAccountLink(email, code, accepted, legal, send); }, false);
        send.Dock = DockStyle.Fill; send.MinimumSize = Size.Empty;
        form.Controls.Add(send, 1, 1);
        var codeLabel = new Label { Text = "六位邮箱验证码", Dock = DockStyle.Fill, Font = DesktopFont(9f, false), ForeColor = Brand.Muted };
        form.Controls.Add(codeLabel, 0, 2); form.SetColumnSpan(codeLabel, 2); form.Controls.Add(code, 0, 3); form.SetColumnSpan(code, 2);
        content.Controls.Add(form);
        // The timer starts after the grid is added to content; its tick compares FindForm with
        // this window and stops the timer when they differ.
        NativeRetryTimer(send);
        var legalActions = Row();
        legalActions.Controls.Add(ButtonOf("注册新账号", delegate { Open("https://galsalia.example/account?signin=1&lang=zh"); }, false));
        legalActions.Controls.Add(ButtonOf("使用许可", delegate { Open("https://galsalia.example/usage?lang=zh"); }, false));
        legalActions.Controls.Add(ButtonOf("隐私说明", delegate { Open("https://galsalia.example/privacy?lang=zh"); }, false));
        content.Controls.Add(legalActions);
        Actions("验证并登录  →", async delegate {
            // Consent is checked again at confirm time, so verifying needs the box ticked even if
            // a code was already sent.
            if (!accepted.Checked) { MessageBox.Show(this, "请先勾选同意使用许可与隐私说明。", "Galsalia"); return; }
            ConfirmNativeAccountLink(code, accepted, legal);
        }, "返回工作台", delegate { Home(); }, "免费基础工作台无需登录即可使用", false);
        Fit();
    }
    /// <summary>
    /// Fetches a browser ticket on a worker thread and opens its url. A 401 expires the session,
    /// other errors show a message, and the wait cursor is always reset.
    /// </summary>
    async Task OpenWebsiteAccount()
    {
        if (desktopSession == null) return;
        Cursor = Cursors.WaitCursor;
        try { Open((await Task.Run(CurrentDesktopBrowserTicket)).url); }
        catch (Exception ex) { if (IsAuthError(ex)) ExpireSession(); else MessageBox.Show(this, ex.Message, "Galsalia"); }
        finally { Cursor = Cursors.Default; }
    }
    /// <summary>
    /// Only a DesktopApiException with status 401 counts as an auth error; other failures,
    /// including other statuses, do not.
    /// </summary>
    static bool IsAuthError(Exception error)
    {
        var api = error as DesktopApiException;
        return api != null && api.Status == 401;
    }
    /// <summary>
    /// Clears the stored session the service no longer accepts.
    /// </summary>
    void ExpireSession()
    {
        // Clearing the offline flag and calling UpdateAccountFooter switch the footer to signed
        // out and redraw the account page if it is open.
        DesktopAccount.Clear(); desktopSession = null; desktopAccountOffline = false; UpdateAccountFooter();
    }
    /// <summary>
    /// Network and timeout failures are treated as being offline, so the session is kept instead of
    /// cleared.
    /// </summary>
    static bool ExpectedOffline(Exception error)
    {
        return error is System.Net.WebException || error is TimeoutException;
    }
    /// <summary>
    /// Refreshes the session user from the service. On success it clears offline and saves the
    /// session. A 401 clears the session, a network failure keeps it marked offline, and anything
    /// else shows a message.
    /// </summary>
    async Task LinkDesktopAccount()
    {
        if (desktopSession == null) return;
        try
        {
            desktopSession.user = (await Task.Run(CurrentDesktopProfile)).user;
            desktopAccountOffline = false; DesktopAccount.Save(desktopSession); UpdateAccountFooter(); Page("ACCOUNT CONNECTED", "已连接官网账号。", "后续翻译偏好与账号保存会写入本机加密账本。", true);
        }
        catch (Exception ex) { if (IsAuthError(ex)) ExpireSession(); else if (ExpectedOffline(ex)) { desktopAccountOffline = true; UpdateAccountFooter(); Page("OFFLINE ACCOUNT", "账号仍保留在本机。", "可在联网后重新连接；当前不能同步在线账户。", true); } else MessageBox.Show(this, ex.Message, "Galsalia"); }
    }

}
}
