/*
 * Builds the product center and workspace home pages of the main window, and keeps the workspace
 * view in step with files on disk. BeginUsing loads and resolves local state, prepares the
 * workspace when needed, shows the dashboard and then tries an automatic skill update.
 * RenderWorkspaceHome picks a root, starts a monitor for it, and fills tabs for decisions, input,
 * customer progress and follow-up reminders. A 900 ms timer drains monitor events into a
 * deduplicated change list and triggers refreshes. RefreshWorkspaceAsync rescans off the UI thread
 * and drops the result if the root changed meanwhile. Fields such as workspaceRoot,
 * workspaceReminders, inboxActions and workspaceFilling tie list editing, summaries and scans
 * together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CalraDex {
    internal sealed partial class MainWindow : MonitorForm {
        /// <summary>
        /// Builds one product card with the name and version on top, the description and status
        /// filling the body, and a fixed-width right column holding two stacked buttons. The first
        /// button's caption depends on whether the product has a Url, but either caption calls
        /// PrepareEcosystem(item, false).
        /// </summary>
        Panel EcosystemCard(EcosystemProduct item, bool main) {
            Panel p = new Panel() { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(U(10), U(8), U(10), U(8)), Margin = new Padding(0, 0, 0, U(4)) };
            Label name = new Label() { Text = item.Name + " · V" + item.Version, Dock = DockStyle.Top, Height = U(27), Font = DesktopFont(10, true), ForeColor = Brand.Ink };
            Label text = new Label() {
                Text = item.Description + "\r\n" + item.Status + " · " + (string.IsNullOrEmpty(item.Url) ? "随应用提供" : "在线新版可获取"),
                Dock = DockStyle.Fill, Font = DesktopFont(9, false), ForeColor = Brand.Muted
            };
            // TopDown with WrapContents off keeps the two buttons stacked in a single column. The
            // width of 122 leaves 2 scaled units beside the 120-wide buttons.
            FlowLayoutPanel right = new FlowLayoutPanel() { Dock = DockStyle.Right, Width = U(122), WrapContents = false, FlowDirection = FlowDirection.TopDown };
            BrandButton open = ButtonOf(string.IsNullOrEmpty(item.Url) ? "准备并打开" : "更新并打开", delegate(object sender, EventArgs e) {
                PrepareEcosystem(item, false);
            }, true);
            // Turning AutoSize off and clearing MinimumSize and Padding lets the explicit 120 by
            // 30 size hold instead of growing to fit the text.
            open.AutoSize = false; open.MinimumSize = Size.Empty; open.Padding = Padding.Empty;
            open.Margin = new Padding(0, 0, 0, U(4));
            open.Width = U(120); open.Height = U(30); open.Font = DesktopFont(9, true); right.Controls.Add(open);
            BrandButton manual = ButtonOf("使用手册", delegate(object sender, EventArgs e) {
                Open(item.Manual);
            }, false);
            manual.AutoSize = false; manual.MinimumSize = Size.Empty; manual.Padding = Padding.Empty;
            manual.Margin = Padding.Empty;
            manual.Width = U(120); manual.Height = U(28); manual.Font = DesktopFont(9, false); right.Controls.Add(manual);
            Panel body = new Panel() { Dock = DockStyle.Fill };
            // WinForms docks the last-added control first. Adding the Fill label before the Top
            // label lets the name claim its strip and the text take what is left. The same applies
            // to p: right docks first and body fills the remainder.
            body.Controls.Add(text); body.Controls.Add(name);
            p.Controls.Add(body); p.Controls.Add(right);
            return p;
        }
        /// <summary>
        /// Renders the product center from the given inventory. The online product list is read
        /// first, and if that read throws, an error card with return and settings actions replaces
        /// the page. Otherwise a one-column table holds one percent-height row per product plus a
        /// 56-unit absolute row for the compatible-skill strip.
        /// </summary>
        void ProductCenterView(ProductInventory inventory) {
            Page("PRODUCT CENTER", "产品中心。", "", false, 0);
            productPage = true;
            content.AutoScroll = false;
            EcosystemProduct[] online;
            try {
                online = OnlineProducts.Current();
            } catch (Exception error) {
                Card("暂时无法读取产品资料", error.Message);
                Actions("返回工作台", delegate(object s, EventArgs e) { Home(); }, "更新设置", delegate(object s, EventArgs e) { SkillUpdateSettings(); }, "", false);
                return;
            }
            // Scrolling is only needed once there are more than three cards. It is set true
            // unconditionally later, after the table is added.
            content.AutoScroll = online.Length > 3;
            // Height example: with 5 products it is max(390, 5*110+56) = 606 scaled units, and
            // with 3 or fewer it is 390. The minimum size set next uses 104 per row, so 5 products
            // give 576.
            TableLayoutPanel products = new TableLayoutPanel() {
                Tag = "workspace-browser", Width = U(720), Height = U(Math.Max(390, online.Length > 3 ? online.Length * 110 + 56 : 390)), BackColor = Brand.Canvas,
                ColumnCount = 1, RowCount = online.Length + 1, Margin = Padding.Empty
            };
            products.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); products.MinimumSize = new Size(0, U(online.Length * 104 + 56));
            for (int productIndex = 0; productIndex < online.Length; productIndex++) {
                // Each product row gets an equal share of the height left after the 56-unit
                // absolute row, for example 25% each with four products.
                products.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / online.Length));
                products.Controls.Add(EcosystemCard(online[productIndex], online[productIndex].Kind == "expert"), 0, productIndex);
            }
            products.RowStyles.Add(new RowStyle(SizeType.Absolute, U(56)));
            Panel skill = new Panel() { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(U(10), U(5), U(10), U(5)) };
            // The caption is chosen in priority order: update available, then repair needed, then
            // installed (check for updates), otherwise install. The button is highlighted when an
            // update exists or nothing is installed. Every caption runs
            // InstallStandardSkill(false).
            BrandButton update = ButtonOf(inventory.UpdateAvailable ? "更新兼容技能" : inventory.RepairNeeded ? "检查并修复" : inventory.Installed ? "检查更新" : "安装兼容技能", delegate(object sender, EventArgs args) { InstallStandardSkill(false); }, inventory.UpdateAvailable || !inventory.Installed);
            update.Dock = DockStyle.Right; update.AutoSize = false; update.Width = U(148); update.Height = U(35);
            LinkLabel settings = new LinkLabel() { Text = "更新设置", Dock = DockStyle.Right, Width = U(64), Font = DesktopFont(8, false), LinkColor = Brand.Teal };
            settings.LinkClicked += delegate(object sender, LinkLabelLinkClickedEventArgs args) { SkillUpdateSettings(); };
            // The Fill label is added before the two Right-docked controls, so the update button
            // docks at the far right, the settings link to its left, and the label takes the rest.
            skill.Controls.Add(new Label() { Dock = DockStyle.Fill, Text = "工作台兼容技能 · " + (inventory.Installed ? "V" + inventory.Version : "尚未部署") + "\r\n保留原客户资料、动态与工单协作", Font = DesktopFont(9, false), ForeColor = Brand.Muted });
            skill.Controls.Add(settings);
            skill.Controls.Add(update); products.Controls.Add(skill, 0, online.Length); content.Controls.Add(products);
            content.AutoScroll = true;
            FlowLayoutPanel ticket = Row(); ticket.Controls.Add(LabelOf("客户开发与销售跟进专家团 · V0.3.1", 10, Brand.Ink, true));
            ticket.Controls.Add(ButtonOf("前往 WorkBuddy", delegate(object sender, EventArgs args) { Open("https://www.workbuddy.cn/share/asset?shareCode=SHARE_CODE&sig=SHARE_SIGNATURE"); }, false));
            content.Controls.Add(ticket);
            // The label is created hidden and holds the current productMessage. It is not added to
            // the page here.
            productProgress = new Label() { Text = productMessage, Visible = false };
            // The update check runs OnlineProducts.UpdatesAvailable on a worker thread. With no
            // updates, the busy state clears with no message and the product center reloads.
            // Otherwise the footer shows the count and a card lists each release as name →
            // version.
            Actions("检查产品更新", async delegate(object sender, EventArgs args) {
                // An empty workspace field is replaced with placeholder text, so the busy hint
                // always names something.
                SetBusy(workspace == "" ? "未选择工作区" : workspace, true, "检查产品中心");
                RemoteProductRelease[] updates = await Task.Run(delegate() { return OnlineProducts.UpdatesAvailable(); });
                if (updates.Length == 0) {
                    SetBusy(workspace == "" ? "未选择工作区" : workspace, false, null); ProductCenter();
                } else {
                    SetBusy(workspace == "" ? "未选择工作区" : workspace, false, updates.Length + " 个产品可更新");
                    Card(updates.Length + " 个产品可更新", "可在专家团或其他产品的“更新并打开”中获取官方缓存版本。\r\n\r\n" + string.Join("\r\n", updates.Select(delegate(RemoteProductRelease release) { return release.Name + " → V" + release.Version; }).ToArray()));
                    // The second action reuses the current back button's caption, and its handler
                    // is null.
                    Actions("回到产品中心", delegate(object s, EventArgs e) { ProductCenter(); }, back.Text, null, "", false);
                }
            }, "返回工作台", delegate(object sender, EventArgs args) { Home(); }, productMessage == "" ? OnlineProducts.Status : productMessage, false);
            Fit();
        }

        /// <summary>
        /// Modal dialog for the automatic skill update setting. The setting is written only when
        /// Save is clicked, so closing the dialog any other way leaves it unchanged. The using
        /// block disposes the dialog once ShowDialog returns.
        /// </summary>
        void SkillUpdateSettings() {
            using (Form dialog = InboxDialog("技能更新设置", 560, 300)) {
                CheckBox choice = new CheckBox() {
                    Text = "有受信技能更新时自动安装",
                    Checked = ProductCenterService.AutomaticSkillUpdates, Dock = DockStyle.Top, Height = U(44), Font = DesktopFont(10, false) };
                Label note = new Label() {
                    Text = "仅针对当前应用携带、已部署并通过校验的技能版本。需要人工备份确认的情况仍会暂停；专家团和其他产品请在产品中心检查更新，获取后在 WorkBuddy 确认导入。",
                    Dock = DockStyle.Fill, Font = DesktopFont(9, false), ForeColor = Brand.Muted };
                BrandButton save = ButtonOf("保存", delegate(object sender, EventArgs args) { ProductCenterService.AutomaticSkillUpdates = choice.Checked; dialog.Close(); }, true);
                // The note (Fill) is added before the checkbox (Top) and the Save button (Bottom),
                // so those two dock first and the note fills the middle.
                save.Dock = DockStyle.Bottom; dialog.Controls.Add(note); dialog.Controls.Add(choice); dialog.Controls.Add(save); dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Card for a capability that is not open yet; the status label always carries the
        /// not-yet-open suffix. Adding info, name and state in that order makes state dock at the
        /// bottom first, name at the top, and info fill the middle.
        /// </summary>
        Panel ProductCapability(string title, string description, string status) {
            Panel card = new Panel() { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(U(12)), Margin = new Padding(0, U(2), U(10), 0) };
            Label name = new Label() { Text = title, Dock = DockStyle.Top, Height = U(28), Font = DesktopFont(10, true), ForeColor = Brand.Ink };
            Label state = new Label() { Text = status + " · 尚未开放", Dock = DockStyle.Bottom, Height = U(23), Font = DesktopFont(8, false), ForeColor = Brand.Teal };
            Label info = new Label() { Text = description, Dock = DockStyle.Fill, Font = DesktopFont(9, false), ForeColor = Brand.Muted };
            card.Controls.Add(info); card.Controls.Add(name); card.Controls.Add(state);
            return card;
        }

        /// <summary>
        /// Returns quietly at each gate: no release, a missing download URL or hash, the setting
        /// off, or a release not newer than AppVersion. The package is downloaded and its SHA-256
        /// is compared to the published hash, then the zip is assessed in memory. Identical content
        /// stops here, and a need for consent opens the product center instead. The empty catch
        /// swallows any failure, so callers continue regardless.
        /// </summary>
        async Task TryAutomaticSkillUpdate() {
            SkillAssessment assessment;
            try {
                RemoteProductRelease release;
                ProductInventory inventory = await Task.Run(delegate() { return ProductCenterService.Read(); });
                release = inventory.LatestRelease;
                if (release == null || string.IsNullOrEmpty(release.DownloadUrl) || string.IsNullOrEmpty(release.Sha256)) return;
                // The release is compared with the AppVersion constant, not with the inventory's
                // installed version.
                if (!ProductCenterService.AutomaticSkillUpdates || !ProductCenterService.Newer(release.Version, AppVersion)) return;
                byte[] packageBytes = await Task.Run(delegate() { using (var web = new WebClient()) return web.DownloadData(release.DownloadUrl); });
                // BitConverter.ToString gives dash-separated hex pairs; removing the dashes leaves
                // 64 hex characters, compared without regard to case.
                if (!string.Equals(BitConverter.ToString(SHA256.Create().ComputeHash(packageBytes)).Replace("-", ""), release.Sha256, StringComparison.OrdinalIgnoreCase)) return;
                // The archive stays open only during assessment and is disposed before
                // installation starts.
                using (var archive = new ZipArchive(new MemoryStream(packageBytes, false), ZipArchiveMode.Read))
                    assessment = await Task.Run(delegate() { return Engine.AssessStandardSkillPackage(archive, release.Version); });
                if (assessment.SameContent) return;
                if (assessment.RequiresConsent) { ProductCenter(); return; }
                // InstallStandardSkill reads the inventory again and installs the skill this app
                // carries, so the result does not depend on the bytes checked above.
                await InstallStandardSkill(true);
                // productMessage is captured after installation and shown in the footer with a
                // local timestamp.
                string message = productMessage;
                if (workspacePageActive) { SetUpdateBadge(); RefreshDecisions(); }
                footerHint.Text = message + " " + DateTime.Now.ToString("yyyy年M月d日 HH:mm");
            } catch {}
        }

        /// <summary>
        /// Version that automatic skill updates compare release versions against.
        /// </summary>
        const string AppVersion = "0.1.0-preview.37";

        /// <summary>
        /// While busy the page's main button is off and the hint names the workspace at work.
        /// </summary>
        void SetBusy(string workspace, bool busy, string message) {
            // The workspace parameter shadows the field of the same name, so the hint names the
            // value passed in.
            this.busy = busy;
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
            if (primary != null) primary.Enabled = !busy;
            // A null message leaves the footer untouched. When busy the workspace is appended
            // after " · ", and when idle the message is shown alone. For example, SetBusy(w,
            // false, "3 个产品可更新") shows only that text.
            if (message != null) footerHint.Text = busy ? message + " · " + workspace : message;
        }

        /// <summary>
        /// The primary action always returns Home whatever its label says, and the second action
        /// opens the product center.
        /// </summary>
        void DashboardPage(string title, string description, string action) {
            Page("DASHBOARD", title, description, false, 0);
            Actions(action + "  →", delegate(object sender, EventArgs args) { Home(); }, "产品中心", delegate(object sender, EventArgs args) { ProductCenter(); }, "", false);
        }

        /// <summary>
        /// Renders the product center from a fixed inventory without reading disk. "new" means not
        /// installed, "update" means an update is available at 0.4.2, "modified" means repair is
        /// needed and consent is required, and any other mode means installed and current.
        /// </summary>
        void RenderProductPreview(string mode = "current") {
            ProductInventory inventory = new ProductInventory() {
                Installed = mode != "new", UpdateAvailable = mode == "update", RepairNeeded = mode == "modified", Version = mode == "update" ? "0.4.2" : "0.4.7",
                State = new LocalState() { Workspace = @"D:\Galsalia\客户资料" }, Assistant = new Detection() { CanInstall = true },
                Assessment = new SkillAssessment() { SameContent = mode != "modified", RequiresConsent = mode == "modified" }
            };
            ProductCenterView(inventory);
        }

        /// <summary>
        /// Loading and resolving state run on a worker thread. A null state goes Home and an empty
        /// workspace goes to Setup. A workspace that is not ready is prepared under a busy
        /// indicator. Exceptions from the readiness check or preparation show the dashboard with
        /// the error message and a recheck action.
        /// </summary>
        async Task BeginUsing() {
            state = await Task.Run(delegate() {
                LocalState selected = Engine.LoadState();
                Engine.ResolveState(selected);
                return selected;
            });
            if (state == null) { Home(); return; }
            if (String.IsNullOrEmpty(state.Workspace)) { Setup(); return; }
            try {
                if (!Engine.WorkspaceReady(state.Workspace)) {
                    SetBusy(state.Workspace, true, "准备工作台");
                    try {
                        var prepared = await Task.Run(delegate() { return Engine.Prepare(state.Assistant, state.Workspace); });
                        // State is replaced before the finally block, so SetBusy clears using the
                        // prepared workspace path.
                        state = prepared.State;
                        Card("客户资料体系 · " + (prepared.Created ? "已新建" : "已对齐"), prepared.Message);
                    } finally { SetBusy(state.Workspace, false, null); }
                }
                DashboardPage("工作已就绪", "填好本地客户资料表，输入新变化，确认前不会保存。", "开始输入");
                // The automatic update runs only after the dashboard is visible. Its failures
                // never reach the catch below, because that method swallows them.
                await TryAutomaticSkillUpdate();
            } catch (Exception error) {
                DashboardPage("工作区需要检查", error.Message, "重新检查");
            }
        }

        /// <summary>
        /// The timer is disposed unconditionally; the monitor is disposed only if one was created.
        /// </summary>
        void DisposeWorkspace() {
            workspaceTimer.Dispose();
            if (workspaceMonitor != null) workspaceMonitor.Dispose();
        }

        /// <summary>
        /// Chooses a root, with a workspace selected in the UI taking precedence over the saved
        /// one. The chooser card appears when the root is empty or missing, or, for a saved root
        /// only, when it is not ready. A selected workspace skips the readiness check.
        /// </summary>
        void RenderWorkspaceHome() {
            state = Engine.LoadState();
            Page("YOUR WORKSPACE", "我的工作台。", "", false, 0);
            workspacePageActive = true;
            string selectedWorkspace = SelectedWorkspace();
            string root = selectedWorkspace != "" ? selectedWorkspace : state == null ? "" : state.Workspace;
            if (String.IsNullOrEmpty(root) || !Directory.Exists(root) || (selectedWorkspace == "" && !Engine.WorkspaceReady(root))) {
                Card("选择你的客户工作区", "可以打开已有客户资料目录，或开始使用并新建一份。已有资料按原位置读取。");
                // Creating a workspace prepares a default one, selects it and reloads state on a
                // worker thread. The page is then re-rendered, and the new saved root is picked
                // up.
                Actions("选择已有工作区", delegate(object sender, EventArgs args) { ChooseCustomerWorkspace(); }, "新建工作区", async delegate(object sender, EventArgs args) {
                    state = await Task.Run(delegate() {
                        var prepared = Engine.Prepare(null, null);
                        Engine.SelectWorkspace(prepared.State, null);
                        return Engine.LoadState();
                    });
                    RenderWorkspaceHome();
                }, "", false);
                return;
            }
            try {
                // Failures from the path check or from starting the monitor show a check card
                // instead of the browser.
                Engine.PlainPath(root);
                EnsureWorkspaceMonitor(root);
            } catch (Exception error) {
                Card("工作区需要检查", error.Message);
                Actions("检查工作区  →", delegate(object sender, EventArgs args) { Setup(); }, "产品中心", delegate(object sender, EventArgs args) { ProductCenter(); }, "", false);
                return;
            }
            content.Controls.Add(InboxToolbar());
            Panel browser = new Panel() { Tag = "workspace-browser", Width = U(720), Height = U(430), Margin = new Padding(0, 0, 0, U(12)), BackColor = Color.White };
            content.Controls.Add(browser);
            TabControl tabs = new TabControl() { Dock = DockStyle.Fill, Font = DesktopFont(10, false), Padding = new Point(U(16), U(9)) };
            // The tab control is kept in a field so the background scan can see which tab is
            // selected.
            workspaceTabs = tabs;
            browser.Controls.Add(tabs);
            TabPage tab = new TabPage("等我决定") { BackColor = Brand.Canvas, Padding = new Padding(U(6)) };
            tab.Controls.Add(DecisionBoard()); tabs.TabPages.Add(tab);
            TabPage input = InboxTab(); input.Text = "输入新的变化"; tabs.TabPages.Add(input);
            tabs.TabPages.Add(CustomerProgressTab());
            // Index 2 is the customer progress tab at this point. The reminders tab is only added
            // after it.
            tabs.SelectedIndex = 2;
            TabPage reminders = new TabPage("跟进提醒") { BackColor = Color.White, Padding = new Padding(U(12)) };
            tabs.TabPages.Add(reminders);
            workspaceReminderList = WorkspaceList("跟进事项", "客户 / 项目", "日期");
            workspaceReminderList.CheckBoxes = true;
            // Row tags are either an InboxAction object or a reminder Id string. The
            // workspaceFilling flag ignores checks made by code during fill or rollback. An inbox
            // action is persisted first and its Done is updated afterwards. On failure the
            // checkbox is reverted under the flag, so the handler does not save again.
            workspaceReminderList.ItemChecked += delegate(object sender, ItemCheckedEventArgs args) {
                if (workspaceFilling || args.Item.Tag == null) return;
                InboxAction actionItem = args.Item.Tag as InboxAction;
                if (actionItem != null) {
                    try { CustomerInbox.CompleteAction(workspaceRoot, actionItem.Id, args.Item.Checked); actionItem.Done = args.Item.Checked; RefreshReminderSummary(); }
                    catch (Exception error) { workspaceFilling = true; args.Item.Checked = actionItem.Done; workspaceFilling = false; MessageBox.Show(this, error.Message, "Galsalia"); }
                    return;
                }
                // Reminders are matched by Id. Done is set before the whole list is saved, and the
                // old value is restored on failure.
                WorkspaceReminder item = workspaceReminders.FirstOrDefault(delegate(WorkspaceReminder current) { return current.Id == (string)args.Item.Tag; });
                if (item == null) return;
                bool old = item.Done;
                try { item.Done = args.Item.Checked; WorkspaceFiles.SaveReminders(workspaceRoot, workspaceReminders); RefreshReminderSummary(); }
                catch (Exception error) { item.Done = old; workspaceFilling = true; args.Item.Checked = old; workspaceFilling = false; MessageBox.Show(this, error.Message, "Galsalia"); }
            };
            Panel toolbar = new Panel() { Dock = DockStyle.Top, Height = U(44) };
            BrandButton add = ButtonOf("新增跟进", delegate(object sender, EventArgs args) { AddWorkspaceReminder(); }, false);
            add.MinimumSize = new Size(U(115), U(34)); add.Size = new Size(U(115), U(34)); add.Dock = DockStyle.Left; toolbar.Controls.Add(add);
            workspaceReminderSummary = new Label() { Dock = DockStyle.Fill, Font = DesktopFont(8, false), ForeColor = Brand.Muted,
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(U(12), 0, 0, 0) };
            // BringToFront moves the Fill label to the front of the z-order so it docks last.
            // Without it, the label would dock before the Left button and cover it.
            toolbar.Controls.Add(workspaceReminderSummary); workspaceReminderSummary.BringToFront();
            reminders.Controls.Add(workspaceReminderList);
            // The list (Fill) is added before the toolbar (Top), so the toolbar keeps its 44-unit
            // strip.
            reminders.Controls.Add(toolbar);
            // A read failure leaves an empty reminder list and shows the error in the summary
            // label.
            try { workspaceReminders = WorkspaceFiles.ReadReminders(root); } catch (Exception error) { workspaceReminders = new List<WorkspaceReminder>(); workspaceReminderSummary.Text = error.Message; }
            // Switching tabs refreshes customer progress.
            tabs.SelectedIndexChanged += delegate(object sender, EventArgs args) { RefreshCustomerProgress(); };
            FillWorkspaceReminders();
            RefreshCustomerInbox();
            RefreshDecisions();
            RefreshCustomerProgress();
            // The last argument becomes the footer hint.
            Actions("打开工作区", delegate(object sender, EventArgs args) { Open(workspaceRoot); }, "切换工作区", delegate(object sender, EventArgs args) { ChooseCustomerWorkspace(); }, "文件与提醒保存在本机", false);
            footer.Height = U(72);
            Fit();
            // The scan is started after the page is built and is not awaited. Its result lands
            // later through RefreshWorkspaceAsync.
            RefreshWorkspaceAsync();
        }

        /// <summary>
        /// Adds one column per title. The resize handler sizes columns only when there are exactly
        /// three: usable width is client width minus the scrollbar, at least U(200), split
        /// 45/26/29. For example, a width of 700 gives 315, 182 and 203.
        /// </summary>
        ListView WorkspaceList(params string[] titles) {
            ListView list = new ListView() {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
                HideSelection = false, MultiSelect = false, BorderStyle = BorderStyle.None, Font = DesktopFont(9, false),
                ForeColor = Brand.Ink, BackColor = Color.White, HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
            foreach (string title in titles) list.Columns.Add(title);
            list.Resize += delegate(object sender, EventArgs args) {
                if (list.Columns.Count == 3) {
                    int width = Math.Max(U(200), list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth);
                    list.Columns[0].Width = (int)(width * 0.45); list.Columns[1].Width = (int)(width * 0.26); list.Columns[2].Width = (int)(width * 0.29);
                }
            };
            return list;
        }

        /// <summary>
        /// Small link that runs the given action on click, with right margin for placing links in a
        /// row.
        /// </summary>
        LinkLabel WorkspaceLink(string title, Action action) {
            LinkLabel link = new LinkLabel() { Text = title, AutoSize = true, Font = DesktopFont(8, false), LinkColor = Brand.Teal, Margin = new Padding(0, 0, U(12), 0) };
            link.LinkClicked += delegate(object sender, LinkLabelLinkClickedEventArgs args) { action(); };
            return link;
        }

        /// <summary>
        /// With a live monitor on the same root this does nothing, so collected changes survive a
        /// re-render. Otherwise the old monitor is disposed, all root-scoped state is reset, and a
        /// new monitor starts. Removing WorkspaceTick before adding it keeps a single handler
        /// across repeated calls.
        /// </summary>
        void EnsureWorkspaceMonitor(string root) {
            if (workspaceMonitor != null && Engine.SamePath(workspaceRoot, root)) return;
            if (workspaceMonitor != null) workspaceMonitor.Dispose();
            workspaceRoot = root; workspaceChanges.Clear(); workspaceReminders = new List<WorkspaceReminder>(); workspaceSnapshot = new WorkspaceSnapshot();
            workspaceMonitor = new WorkspaceMonitor(root);
            workspaceTimer.Stop(); workspaceTimer.Interval = 900;
            workspaceTimer.Tick -= WorkspaceTick; workspaceTimer.Tick += WorkspaceTick;
            workspaceTimer.Start();
        }

        void WorkspaceTick(object sender, EventArgs args) {
            // Debounce: work waits until the monitor is dirty and 650 ms have passed since its
            // last event, so bursts of file events coalesce into one pass.
            if (workspaceMonitor == null || !workspaceMonitor.Dirty || DateTime.Now - workspaceMonitor.LastEvent < TimeSpan.FromMilliseconds(650)) return;
            List<WorkspaceChange> events = workspaceMonitor.Drain();
            foreach (WorkspaceChange value in events)
                if (!workspaceChanges.Any(delegate(WorkspaceChange change) { return change.Kind == value.Kind && change.Relative == value.Relative && (value.At - change.At).TotalSeconds < 2; })) workspaceChanges.Insert(0, value);
            // Trimming from index 100 keeps the newest 100; with 130 entries, the last 30 are
            // removed.
            if (workspaceChanges.Count > 100) workspaceChanges.RemoveRange(100, workspaceChanges.Count - 100);
            RefreshDecisionBadge();
            if (workspacePageActive) { RefreshCustomerInbox(); RefreshCustomerProgress(); RefreshWorkspaceAsync(); }
        }

        /// <summary>
        /// The root is captured and the summary is updated at once from current data. The scan then
        /// runs on a worker thread, and its result is dropped if the root changed in the meantime.
        /// Only the four listed risk kinds are kept. Decisions refresh only when the first tab is
        /// selected.
        /// </summary>
        async void RefreshWorkspaceAsync() {
            string root = workspaceRoot; UpdateWorkspaceSummary();
            WorkspaceSnapshot result = await Task.Run(delegate() { return WorkspaceFiles.Scan(root); });
            if (!Engine.SamePath(root, workspaceRoot)) return;
            workspaceSnapshot = result;
            WorkspaceClassification.Apply(result, risks); risks.RemoveAll(delegate(WorkspaceRisk risk) {
                return risk.Kind != "customer-list" && risk.Kind != "customer-folder"
                    && risk.Kind != "folder-merge" && risk.Kind != "framework";
            });
            UpdateWorkspaceSummary();
            if (workspaceTabs != null && !workspaceTabs.IsDisposed && workspaceTabs.SelectedIndex == 0) RefreshDecisions();
        }

        /// <summary>
        /// Counts customers through CustomerInbox. If that throws, it falls back to distinct
        /// customer values from the last snapshot, excluding the shared-material label. Due counts
        /// unfinished reminders dated today or earlier. Notes are appended for a limited scan and
        /// for skipped folders.
        /// </summary>
        void UpdateWorkspaceSummary() {
            if (workspaceSummary == null || workspaceSummary.IsDisposed) return;
            int customerCount;
            try { customerCount = CustomerInbox.Customers(workspaceRoot).Count; }
            catch { customerCount = workspaceSnapshot.Files.Select(delegate(WorkspaceFile x) { return x.Customer; }).Where(delegate(string x) { return x != "公共资料"; }).Distinct().Count(); }
            int due = workspaceReminders.Count(delegate(WorkspaceReminder x) { return !x.Done && DateTime.Parse(x.Due) <= DateTime.Today; });
            workspaceSummary.Text = customerCount + " 个客户 · " + due + " 项到期跟进" + (workspaceSnapshot.Limited ? " · 文件较多，当前显示前8000份" : "") + (workspaceSnapshot.Skipped > 0 ? " · 部分目录暂不可读" : "");
        }

        void FillWorkspaceReminders() {
            if (workspaceReminderList == null || workspaceReminderList.IsDisposed) return;
            // The flag stops ItemChecked from saving while rows are added with Checked already
            // set.
            workspaceFilling = true;
            workspaceReminderList.Items.Clear();
            // Unfinished reminders come first, because false sorts before true, then rows are
            // ordered by due-date text. Each row's Tag holds the reminder Id.
            foreach (WorkspaceReminder item in workspaceReminders.OrderBy(delegate(WorkspaceReminder x) { return x.Done; }).ThenBy(delegate(WorkspaceReminder x) { return x.Due; })) {
                ListViewItem row = new ListViewItem(new[] { item.Title, item.Customer, item.Due }); row.Tag = item.Id; row.Checked = item.Done;
                // Only dates strictly before today are coloured, while the due count in the
                // summary also includes today.
                if (!item.Done && DateTime.Parse(item.Due) < DateTime.Today) row.ForeColor = Color.FromArgb(159, 80, 45);
                workspaceReminderList.Items.Add(row);
            }
            foreach (InboxAction actionItem in inboxActions.OrderBy(delegate(InboxAction x) { return x.Done; }).ThenBy(delegate(InboxAction x) { return x.Due; })) {
                // The project is appended after " / " only when it is set. An empty due date shows
                // a to-be-confirmed label, and the Tag holds the action object itself.
                ListViewItem row = new ListViewItem(new[] { actionItem.Title, actionItem.Customer + (actionItem.Project == "" ? "" : " / " + actionItem.Project), actionItem.Due == "" ? "待确认" : actionItem.Due });
                row.Tag = actionItem; row.Checked = actionItem.Done; workspaceReminderList.Items.Add(row);
            }
            workspaceFilling = false;
            RefreshReminderSummary();
        }

        /// <summary>
        /// Counts unfinished items across both reminders and inbox actions, then refreshes the
        /// workspace summary as well.
        /// </summary>
        void RefreshReminderSummary() {
            if (workspaceReminderSummary != null && !workspaceReminderSummary.IsDisposed)
                workspaceReminderSummary.Text = "勾选完成 · " + (workspaceReminders.Count(delegate(WorkspaceReminder x) { return !x.Done; }) + inboxActions.Count(delegate(InboxAction x) { return !x.Done; })) + " 项待跟进";
            UpdateWorkspaceSummary();
        }
    }
}
