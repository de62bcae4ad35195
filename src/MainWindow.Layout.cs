using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;

namespace CalraDex {
internal sealed partial class MainWindow : MonitorForm {

    private FlowLayoutPanel Card(string title, string text) {
        // Builds a white "card" panel with a bold title label and a muted body label, appends it
        // to the scrolling content area and calls Fit so the new card takes the current content
        // width at once. The panel is returned so callers can add more controls below the text.
        // Updates relies on the body label being Controls[1].
        FlowLayoutPanel panel = new FlowLayoutPanel { Tag = "card", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.White, Padding = new Padding(U(22), U(18), U(22), U(8)), Margin = new Padding(0, 0, 0, U(18)) };
        panel.Controls.Add(LabelOf(title, 12, Brand.Ink, true));
        panel.Controls.Add(LabelOf(text, 10, Brand.Muted, false));
        content.Controls.Add(panel);
        Fit();
        return panel;
    }
    /// <summary>
    /// Builds the whole window once: a top header, and a body split into the dark sidebar and a
    /// content host holding the scrolling page area above the action footer. At each level the
    /// Fill-docked control is added before its Top, Left or Bottom siblings, so WinForms docks the
    /// edge controls first and the Fill control takes the remaining space. Reordering these Add
    /// calls changes the layout.
    /// </summary>
    private void Compose() {
        // Layout stays suspended until every control exists; ResumeLayout(true) below then lays
        // everything out in one pass.
        SuspendLayout();
        desktopHeader = new Panel { Dock = DockStyle.Top, Width = ClientSize.Width, Height = U(96), BackColor = Brand.Canvas };
        desktopLogo = new BrandLogo { Location = new Point(U(28), U(23)), Size = new Size(U(42), U(42)) };
        desktopBrand = new Label { Text = "Galsalia", Location = new Point(U(83), U(17)), Size = new Size(U(260), U(38)), Font = DesktopFont(19, true), TextAlign = ContentAlignment.MiddleLeft, ForeColor = Brand.Ink };
        desktopTagline = new Label { Text = "博纳图是 · PRACTICAL AI", Location = new Point(U(84), U(55)), Size = new Size(U(270), U(22)), Font = DesktopFont(8, false), ForeColor = Brand.Muted };
        // The help button's position is computed from the width at build time, and the right
        // anchor keeps it at the same distance from the right edge after resizing.
        desktopHelp = new Button { Text = "帮助与支持  ⌄", FlatStyle = FlatStyle.Flat, BackColor = Brand.Canvas, ForeColor = Brand.Ink, Font = DesktopFont(10, false), Size = new Size(U(156), U(42)), Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(ClientSize.Width - U(184), U(26)), Cursor = Cursors.Hand };
        desktopHelp.FlatAppearance.BorderSize = 0;
        BuildHelpMenu();
        // The menu opens directly below the button's bottom-left corner.
        desktopHelp.Click += delegate { desktopHelpMenu.Show(desktopHelp, new Point(0, desktopHelp.Height)); };
        desktopHeader.Controls.Add(desktopLogo);
        desktopHeader.Controls.Add(desktopBrand);
        desktopHeader.Controls.Add(desktopTagline);
        desktopHeader.Controls.Add(desktopHelp);
        // Draws a one-pixel separator along the bottom edge of the header.
        desktopHeader.Paint += delegate(object s, PaintEventArgs e) { using (Pen pen = new Pen(Brand.Line)) e.Graphics.DrawLine(pen, 0, desktopHeader.Height - 1, desktopHeader.Width, desktopHeader.Height - 1); };

        desktopBody = new Panel { Dock = DockStyle.Fill };
        desktopSide = new Panel { Dock = DockStyle.Left, Width = U(232), BackColor = Brand.Ink };
        Label workspaceCaption = new Label { Dock = DockStyle.Top, Height = U(66), Padding = new Padding(U(24), U(27), 0, 0), Text = "工作空间", ForeColor = Color.FromArgb(156, 190, 182), Font = DesktopFont(8, false) };
        sideMenu = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(U(16), 0, U(16), 0), AutoScroll = false };
        desktopAccountPanel = new Panel { Dock = DockStyle.Bottom, Height = U(114), Padding = new Padding(U(24), U(12), U(24), U(16)) };
        // Both labels are created here only as empty instances; AddAccountFooter then fills the
        // bottom account panel.
        cultureLabel = new Label(); rotationToggle = new LinkLabel(); AddAccountFooter(desktopAccountPanel);
        desktopSide.Controls.Add(sideMenu);
        desktopSide.Controls.Add(desktopAccountPanel);
        desktopSide.Controls.Add(workspaceCaption);

        // This local 'content' shadows the field. It is the host panel for the scrolling
        // this.content area and the footer, so the two names refer to different controls inside
        // this method.
        Panel content = new Panel { Dock = DockStyle.Fill };
        this.content = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(U(32), U(28), U(28), U(22)), Margin = Padding.Empty, BackColor = Brand.Canvas };
        footer = new Panel { Dock = DockStyle.Bottom, Height = U(96), BackColor = Color.White };
        footer.Paint += delegate(object s, PaintEventArgs e) { using (Pen pen = new Pen(Brand.Line)) e.Graphics.DrawLine(pen,0,0,footer.Width,0); };
        // The agreement row stays hidden until Actions is called with licence set to true.
        agreementRow = new Panel { Dock = DockStyle.Top, Height = U(35), Visible = false };
        agree = new CheckBox { Text = "我已阅读并同意使用许可", AutoSize = true, Font = DesktopFont(9, false), Location = new Point(U(28), U(8)) };
        agree.CheckedChanged += delegate { UpdateInstallButton(); };
        agreementRow.Controls.Add(agree);
        LinkLabel licence = new LinkLabel { Text = "阅读说明", AutoSize = true, Font = DesktopFont(9, false), LinkColor = Brand.Teal, Location = new Point(U(265), U(8)) };
        licence.LinkClicked += delegate { Open("https://portal.example/usage?lang=zh"); };
        agreementRow.Controls.Add(licence);
        actionRow = new Panel { Dock = DockStyle.Fill };
        // Both buttons start with empty click handlers; Actions attaches the real ones. AutoSize
        // is turned off because LayoutActions sets their bounds explicitly.
        primary = ButtonOf("开始使用  →", delegate { }, true); primary.AutoSize = false; primary.MinimumSize = Size.Empty; primary.Padding = Padding.Empty;
        back = ButtonOf("返回工作台", delegate { }, false); back.AutoSize = false; back.MinimumSize = Size.Empty; back.Padding = Padding.Empty;
        footerHint = new Label { Font = DesktopFont(9, false), ForeColor = Brand.Muted, TextAlign = ContentAlignment.MiddleLeft };
        actionRow.Controls.Add(footerHint); actionRow.Controls.Add(back); actionRow.Controls.Add(primary);
        // The footer buttons are positioned by hand, so they must be re-placed whenever the row
        // changes size.
        actionRow.Resize += delegate { LayoutActions(); };
        footer.Controls.Add(actionRow); footer.Controls.Add(agreementRow);
        content.Controls.Add(this.content); content.Controls.Add(footer);
        desktopBody.Controls.Add(content); desktopBody.Controls.Add(desktopSide);
        Controls.Add(desktopBody); Controls.Add(desktopHeader);
        // Any resize or new child in the page area re-runs Fit so labels wrap and cards stretch to
        // the new width.
        this.content.Resize += delegate { Fit(); };
        this.content.ControlAdded += delegate { Fit(); };
        ResumeLayout(true);
        // Runs after layout has resumed, because only then does actionRow have its real width.
        LayoutActions();
    }
    /// <summary>
    /// Places the footer controls by hand. The primary button is right-aligned with a U(28) gap,
    /// and its width is the text width plus U(36), clamped to U(176)..U(280). The back button is
    /// placed at the left only when a back action exists, and the hint fills the gap in between.
    /// Example at scale 1 with a 100px caption in an 800px row: width is max(176,136)=176, so the
    /// button sits at x=596. With no back button the hint runs from 28 and is 596-28-20=548 wide.
    /// </summary>
    private void LayoutActions() {
        // The null checks cover calls made before Compose has created the footer controls.
        if (scalingDisplay || primary == null || actionRow == null) return;
        int width = Math.Max(U(176), TextRenderer.MeasureText(primary.Text, primary.Font).Width + U(36)); width = Math.Min(U(280), width);
        primary.SetBounds(actionRow.Width - width - U(28), U(18), width, U(46));
        int x = U(28);
        if (backAction != null) { int previousWidth = Math.Max(U(110), TextRenderer.MeasureText(back.Text, back.Font).Width + U(30)); back.SetBounds(x, U(18), previousWidth, U(46)); x = back.Right + U(16); }
        footerHint.SetBounds(x, U(18), Math.Max(0, primary.Left - x - U(20)), U(46));
    }
    /// <summary>
    /// Sets the footer buttons for the current page. The previous handlers, kept in primaryAction
    /// and backAction, are removed before the new ones are added, so each click runs only the
    /// current page's handler. A null prior hides the back button.
    /// </summary>
    private void Actions(string text, EventHandler action, string previous, EventHandler prior, string hint = "", bool licence = false) {
        if (primaryAction != null) primary.Click -= primaryAction; if (backAction != null) back.Click -= backAction;
        primaryAction = action; backAction = prior;
        if (action != null) primary.Click += action; if (prior != null) back.Click += prior;
        primary.Text = text; primary.Enabled = true; back.Text = previous; back.Visible = prior != null; footerHint.Text = hint; agreementRow.Visible = licence;
        // The taller footer makes room for the agreement row. AcceptButton lets the Enter key
        // trigger the primary action.
        footer.Height = U(licence ? 128 : 96); AcceptButton = primary;
        LayoutActions();
    }
    /// <summary>
    /// Rebuilds the sidebar. Disposing a control removes it from its parent, which is what lets the
    /// while loop empty the collection. The two entries carry badges: the count of pending
    /// decisions, and a "new" suffix when an app or product update is available.
    /// </summary>
    private void Side(bool wizard, int step = 0) {
        while (sideMenu.Controls.Count > 0) sideMenu.Controls[0].Dispose();
        AddNavigation("我的工作台" + (pendingDecisionCount > 0 ? " · " + pendingDecisionCount : ""), "home", delegate { Home(); }, true);
        AddNavigation((updateReady || productUpdatesAvailable ? "产品中心 · 新" : "产品中心"), "products", delegate { ProductCenter(); }, false);
    }
    /// <summary>
    /// The button is drawn as selected when the current desktopSection equals its key. Its
    /// ScaleFactor is dpi/96 times the compact factor; for example, 144 dpi with a factor of 1
    /// gives 1.5.
    /// </summary>
    private void AddNavigation(string title, string key, Action action, bool workspace) {
        SidebarButton button = new SidebarButton { Text = title, Selected = desktopSection == key, Workspace = workspace, ScaleFactor = desktopDpi / 96f * desktopCompact, Size = new Size(U(200), U(52)), Margin = new Padding(0, 0, 0, U(10)), Font = DesktopFont(workspace ? 11 : 10, true), Cursor = Cursors.Hand };
        button.Click += delegate { action(); };
        sideMenu.Controls.Add(button);
    }
    /// <summary>
    /// Starts a new page. It clears the page flags, derives the sidebar section, removes every
    /// control in the content area, chooses the padding, rebuilds the sidebar, then adds the
    /// kicker, title and description labels. Callers add cards and call Actions afterwards.
    /// </summary>
    private void Page(string kicker, string title, string description, bool wizard = false, int step = 0) {
        updatesPage = false; accountPage = false; productPage = false; workspacePageActive = false;
        // The section comes from kicker substrings, checked in order: "APPLICATION UPDATES" maps
        // to products and "ABOUT GALSALIA" to support.
        desktopSection = kicker.Contains("ACCOUNT") || kicker.Contains("CONNECT") ? "account" : kicker.Contains("PRODUCT") || kicker.Contains("SKILLS") || kicker.Contains("APPLICATION") ? "products" : kicker.Contains("SUPPORT") || kicker.Contains("ABOUT") ? "support" : "home";
        content.SuspendLayout();
        // Scrolling is turned off only on the product center page.
        content.AutoScroll = kicker != "PRODUCT CENTER";
        while (content.Controls.Count > 0) content.Controls[0].Dispose();
        // The showcase control was disposed along with the rest of the content, so the reference
        // to it is cleared.
        showcase = null;
        // The workspace, product center and account pages use tighter top and bottom padding (16/8
        // instead of 28/22) and show no kicker label.
        content.AutoScrollPosition = Point.Empty; bool leanWorkspace = kicker == "YOUR WORKSPACE" || kicker == "PRODUCT CENTER" || kicker == "YOUR ACCOUNT"; content.Padding = new Padding(U(32), U(leanWorkspace ? 16 : 28), U(28), U(leanWorkspace ? 8 : 22)); Side(wizard, step);
        if (!leanWorkspace) content.Controls.Add(LabelOf(kicker, 9, Brand.Teal, true));
        // The workspace title uses a smaller font (16 instead of 24).
        content.Controls.Add(LabelOf(title, kicker == "YOUR WORKSPACE" ? 16 : 24, Brand.Ink, true));
        if (!String.IsNullOrEmpty(description)) content.Controls.Add(LabelOf(description, 11, Brand.Muted, false));
        content.ResumeLayout(true);
        Fit();
    }
    /// <summary>
    /// Stretches every page control to the usable content width. The fittingDesktop flag blocks
    /// re-entry, because resizing children can raise the Resize and ControlAdded events that call
    /// Fit again. Fit does nothing while the area is narrower than U(200). Example: a 900px client
    /// area with 60px of horizontal padding and a 17px scrollbar gives 823px, and the result is
    /// never below U(260).
    /// </summary>
    private void Fit() {
        if (fittingDesktop || scalingDisplay || content == null || content.ClientSize.Width < U(200)) return;
        fittingDesktop = true;
        try {
            int width = Math.Max(U(260), content.ClientSize.Width - content.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
            foreach (Control item in content.Controls) FitContent(item, width);
            LayoutActions();
        } finally { fittingDesktop = false; }
    }
    /// <summary>
    /// Labels get only a maximum width so they wrap; a height of 0 means unlimited. Cards are fixed
    /// to exactly the given width, while other flow panels are only capped. Children of a flow
    /// panel recurse with the width minus that panel's padding, never below U(180). For example,
    /// 823 minus 44 gives 779.
    /// </summary>
    private void FitContent(Control item, int width) {
        Label label = item as Label;
        if (label != null) { label.MaximumSize = new Size(width, 0); return; }
        FlowLayoutPanel panel = item as FlowLayoutPanel;
        if (panel != null) {
            if (Convert.ToString(panel.Tag) == "card") { panel.MinimumSize = new Size(width, 0); panel.MaximumSize = new Size(width, 0); }
            else { panel.MinimumSize = Size.Empty; panel.MaximumSize = new Size(width, 0); }
            foreach (Control child in panel.Controls) FitContent(child, Math.Max(U(180), width - panel.Padding.Horizontal));
            return;
        }
        if (item is CheckBox) { item.MaximumSize = new Size(width, 0); if (!item.AutoSize) item.Width = width; }
        if (item is TextBox || item is ProgressBar || item is FeatureShowcase) item.Width = width;
        if (Convert.ToString(item.Tag) == "inbox-toolbar") item.Width = width;
        // The workspace browser takes whatever height the other controls leave, using their
        // current heights and margins, and never less than U(260). Example: a 700px area with 24px
        // of padding and 200px used by the other controls gives 476.
        if (Convert.ToString(item.Tag) == "workspace-browser") { item.Width = width; int used = content.Padding.Vertical + item.Margin.Vertical; foreach (Control other in content.Controls) if (other != item) used += other.Height + other.Margin.Vertical; item.Height = Math.Max(U(260), content.ClientSize.Height - used); }
    }
    /// <summary>
    /// Any earlier menu is disposed before it is rebuilt. The first seven items open web pages, and
    /// the last three open in-app pages.
    /// </summary>
    private void BuildHelpMenu() {
        if (desktopHelpMenu != null) desktopHelpMenu.Dispose();
        desktopHelpMenu = new ContextMenuStrip { Font = DesktopFont(10, false), ShowImageMargin = false, Padding = new Padding(U(4)) };
        AddHelpItem("使用文档", delegate { Open("https://portal.example/docs/index?lang=zh"); });
        AddHelpItem("常见问题", delegate { Open("https://portal.example/library?lang=zh#faq"); });
        AddHelpItem("加入共创计划", delegate { Open("https://portal.example/community?lang=zh"); });
        AddHelpItem("申请试用", delegate { Open("https://portal.example/community?lang=zh#apply"); });
        desktopHelpMenu.Items.Add(new ToolStripSeparator());
        AddHelpItem("产品支持与反馈", delegate { Open("https://portal.example/contact?lang=zh#product-support"); });
        AddHelpItem("业务咨询", delegate { Open("https://portal.example/contact?lang=zh#business-inquiry"); });
        AddHelpItem("联系我们", delegate { Open("https://portal.example/contact?lang=zh#contact-details"); });
        desktopHelpMenu.Items.Add(new ToolStripSeparator());
        AddHelpItem("关于 Galsalia", delegate { AboutDesktop(); });
        AddHelpItem("应用设置", delegate { AppSettings(); });
        AddHelpItem("检查更新", delegate { Updates(); CheckUpdatesFromMenu(); });
    }
    /// <summary>
    /// An async void wrapper, so that event delegates can start CheckUpdates(true) without awaiting
    /// it.
    /// </summary>
    private async void CheckUpdatesFromMenu() { await CheckUpdates(true); }
    private void AddHelpItem(string title, Action action) {
        ToolStripMenuItem item = new ToolStripMenuItem(title) { Padding = new Padding(U(12), U(6), U(16), U(6)) };
        item.Click += delegate { action(); };
        desktopHelpMenu.Items.Add(item);
    }
    private void AboutDesktop() {
        Page("ABOUT GALSALIA", "Galsalia", "把 AI 用进真实业务。");
        // The version card adds a preview note only when AppVersion contains "preview".
        Card("版本信息", "桌面应用 " + AppVersion + "\r\n外贸标准技能 V0.4.7" + (AppVersion.Contains("preview") ? "\r\n当前为预览测试版。" : ""));
        Card("让 AI 应用走进每个人的真实工作。", "博纳图是 · PRACTICAL AI");
        Actions("检查更新  →", delegate { Updates(); CheckUpdatesFromMenu(); }, "访问官网", delegate { Open("https://portal.example/about?lang=zh"); });
    }
    /// <summary>
    /// Rebuilds the window from scratch at a given dpi inside a target area, then shows the page
    /// chosen by name. Names beginning with "account" or "products" are matched by prefix. For
    /// products, the part after the first dash is passed on, so "products-x" gives "x", and a name
    /// with no dash gives "current".
    /// </summary>
    internal void RenderDesktopPreview(float dpi, Rectangle area, string pageName) {
        while (Controls.Count > 0) Controls[0].Dispose();
        // The window is capped at 24px smaller than the target area in each direction.
        MaximumSize = new Size(area.Width - 24, area.Height - 24);
        desktopDpi = dpi;
        DesktopMetrics(dpi, area);
        Compose();
        if (pageName.StartsWith("account")) DesktopAccountPage();
        else if (pageName == "updates") Updates();
        else if (pageName == "about") AboutDesktop();
        else if (pageName == "settings") AppSettings();
        else if (pageName.StartsWith("products")) RenderProductPreview(pageName.Contains("-") ? pageName.Substring(pageName.IndexOf('-') + 1) : "current");
        else Home();
        UpdateAccountFooter();
    }
    private void InitializeUpdates() {
        // The interval is 4×60×60×1000 = 14,400,000 ms, so the check runs every four hours. Each
        // tick confirms any startup marker, checks for app updates, then starts the online product
        // check without awaiting it.
        updateTimer.Interval = 4 * 60 * 60 * 1000; updateTimer.Tick += async delegate { ConsumeUpdatedMarker(); await CheckUpdates(false); Task work = CheckOnlineProducts(); };
        FormClosing += delegate(object sender, FormClosingEventArgs e) {
            if (e.Cancel || allowExit) return;
            // A close that the user did not start (for example, from the system) sets allowExit
            // and lets the close go ahead. A close by the user is cancelled and the window is
            // hidden instead.
            if (e.CloseReason != CloseReason.UserClosing) { allowExit = true; return; }
            e.Cancel = true; Hide();
        };
        // Minimizing hides the window rather than leaving it on the taskbar.
        Resize += delegate { if (WindowState == FormWindowState.Minimized) Hide(); };
        Shown += TrayReady;
        Shown += async delegate {
            TryConsumePendingProductInstall();
            UpdateAccountFooter(); RefreshDesktopAccount();
            RefreshFirstRunTradeSkills();
            ConsumeUpdatedMarker();
        };
    }

    /// <summary>
    /// The helper process started by Updates receives this path and its directory as arguments.
    /// </summary>
    private static string ApplicationPath { get { return System.Reflection.Assembly.GetExecutingAssembly().Location; } }
    private static string ApplicationDirectory { get { return System.IO.Path.GetDirectoryName(ApplicationPath); } }
    /// <summary>
    /// Only a non-empty message from ConfirmStartup replaces the current update status text.
    /// </summary>
    private void ConsumeUpdatedMarker() { string message = ApplicationUpdates.ConfirmStartup(); if (message.Length > 0) updateMessage = message; }
    /// <summary>
    /// A workspace recorded without its skill means the installer's deployment did not finish;
    /// the app completes it once the assistant is there.
    /// </summary>
    private async void TryConsumePendingProductInstall() {
        // Continues only when saved state exists, its workspace is ready, the skill files are not
        // yet installed and the engine reports that it can install.
        if (state == null || !Engine.WorkspaceReady(state.Workspace) || state.SkillFilesInstalled || !Engine.Detect().CanInstall) return;
        await InstallStandardSkill(false);
    }
    private async void RefreshFirstRunTradeSkills() { await UpdateProductSkillSilentlyAsync(); }

    private void RestoreWindow() {
        Show(); if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate();
    }
    /// <summary>
    /// The one window message number checked here is handled entirely by restoring the window;
    /// every other message goes to normal processing.
    /// </summary>
    protected override void WndProc(ref Message m) { if (m.Msg == 0x8041) { RestoreWindow(); return; } base.WndProc(ref m); }

    private void DisposeUpdates() {
        // Cancels the pending update and account-link work, then releases the timer, the tray icon
        // and menu, and the cached badge icon.
        updateCancellation.Cancel(); if (accountLinkCancellation != null) accountLinkCancellation.Cancel(); updateTimer.Dispose();
        if (trayIcon != null) trayIcon.Dispose();
        if (trayMenu != null) trayMenu.Dispose();
        if (unreadIcon != null) unreadIcon.Dispose();
    }
    /// <summary>
    /// Refreshes every badge. Sidebar buttons are found by prefix, because their text already
    /// carries a suffix. The tray tooltip shows, in priority order, the pending decision count, an
    /// available app update, then a product update.
    /// </summary>
    private void SetUpdateBadge() {
        foreach (Control button in sideMenu.Controls) if (button is Button && button.Text.StartsWith("产品中心")) button.Text = (updateReady || productUpdatesAvailable) ? "产品中心 · 新" : "产品中心";
        foreach (Control button in sideMenu.Controls) if (button is Button && button.Text.StartsWith("我的工作台")) button.Text = "我的工作台" + (pendingDecisionCount > 0 ? " · " + pendingDecisionCount : "");
        if (trayUpdate != null) trayUpdate.Text = updateReady ? "新版已准备好 · 重启更新" : "版本与更新";
        if (trayIcon == null) return;
        trayIcon.Text = pendingDecisionCount > 0 ? "Galsalia · " + pendingDecisionCount + " 项待审核" + (updateReady ? " · 有更新" : "") : (updateReady ? "Galsalia · 有可用更新" : productUpdatesAvailable ? "Galsalia · 有产品更新" : "Galsalia");
        // With nothing pending, the tray shows the plain window icon.
        if (!updateReady && !productUpdatesAvailable && pendingDecisionCount == 0) { trayIcon.Icon = Icon; return; }
        if (unreadIcon == null) {
            // The badged icon is built once and cached: a 10px teal dot inset 1px from the
            // bottom-right corner. The native handle from GetHicon is destroyed after cloning, so
            // the cached clone is all that is kept.
            using (Bitmap bitmap = Icon.ToBitmap()) using (Graphics graphics = Graphics.FromImage(bitmap))
            using (SolidBrush dot = new SolidBrush(Brand.Teal)) {
                graphics.FillEllipse(dot, bitmap.Width - 11, bitmap.Height - 11, 10, 10);
                IntPtr handle = bitmap.GetHicon();
                unreadIcon = (Icon)Icon.FromHandle(handle).Clone();
                DestroyIcon(handle);
            }
        }
        trayIcon.Icon = unreadIcon;
    }
    /// <summary>
    /// The label belongs to the current page and may already be disposed after navigation.
    /// </summary>
    private void UpdateStatus() { if (updateStatusLabel != null && !updateStatusLabel.IsDisposed) updateStatusLabel.Text = updateMessage; }
    /// <summary>
    /// Does nothing while busy. The version card's body label is kept as updateStatusLabel so later
    /// status changes can update it in place. Notes come from the pending release if there is one,
    /// otherwise from the last installed release.
    /// </summary>
    private void Updates() {
        if (busy) return;
        Page("APPLICATION UPDATES", "每一次更新，继续向前。", "后台准备，方便时重启。客户资料、工作区及已有助手技能继续保留。", false);
        updatesPage = true;
        FlowLayoutPanel channel = Card("Galsalia · " + AppVersion, updateMessage);
        updateStatusLabel = (Label)channel.Controls[1];
        if (pendingRelease != null) Card("本次更新 · " + pendingRelease.Version, "• " + String.Join("\r\n• ", pendingRelease.Notes));
        else {
            string[] release = ApplicationUpdates.LastReleaseNotes();
            if (release.Length > 0) Card("当前版本更新内容", "• " + String.Join("\r\n• ", release));
        }
        FlowLayoutPanel behaviour = Card("按你的节奏更新", "关闭窗口或最小化时保留在右下角，不弹出推广通知；右键选择“退出 Galsalia”后停止后台检查。不会自动重启或中断工作。");
        CheckBox automatic = new CheckBox { Text = "运行期间自动检查并在后台准备更新", Checked = ApplicationUpdates.AutomaticDownloads, AutoSize = true, Margin = new Padding(0, 0, 0, U(12)) };
        // If saving the setting fails, the error message is shown and the checkbox stays as the
        // user left it.
        automatic.CheckedChanged += delegate { try { ApplicationUpdates.AutomaticDownloads = automatic.Checked; } catch (Exception error) { MessageBox.Show(this, error.Message, "Galsalia"); } };
        behaviour.Controls.Add(automatic);
        Actions(updateReady ? "重启并更新  →" : "检查更新  →", async delegate {
            // When an update is ready, the primary action asks for confirmation, stages the
            // update, starts the staged helper with the app path and directory, sets allowExit so
            // FormClosing does not just hide the window, and exits. Any failure is shown as a
            // friendly status message instead.
            if (updateReady) {
                if (MessageBox.Show(this, "请先完成当前输入并保存必要内容。重启后会自动安装已准备的更新，工作区和已有助手技能不会被删除。", "Galsalia", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
                try {
                    await ApplicationUpdates.StageAsync();
                    ProcessStartInfo start = new ProcessStartInfo { FileName = ApplicationUpdates.StagedHelper, WorkingDirectory = ApplicationUpdates.StageDirectory, UseShellExecute = false, CreateNoWindow = true };
                    start.Arguments = "--helper \"" + ApplicationPath + "\" \"" + ApplicationDirectory + "\"";
                    Process.Start(start); allowExit = true; Application.Exit();
                } catch (Exception error) { updateMessage = ApplicationUpdates.FriendlyReason(error); UpdateStatus(); }
                return;
            }
            await CheckUpdates(true);
        }, "返回工作台", delegate { Home(); }, "仅安装官网签名校验通过的更新", false);
        // Must come after Actions, which always re-enables the primary button.
        if (checkingUpdate) primary.Enabled = false;
    }
    /// <summary>
    /// Rebuilds the sidebar account area: an identity label at the top and a sign-in link at the
    /// bottom that opens the account page.
    /// </summary>
    private void AddAccountFooter(Panel panel) {
        panel.Controls.Clear(); panel.Height = U(114);
        accountFooterIdentity = new Label { Text = "未登录", Dock = DockStyle.Top, Height = U(46), ForeColor = Color.FromArgb(185, 212, 198), Font = DesktopFont(9, false), AutoEllipsis = true };
        accountFooterAction = new LinkLabel { Text = "注册 / 登录", Dock = DockStyle.Bottom, Height = U(28), LinkColor = Color.White, ActiveLinkColor = Color.FromArgb(185, 212, 198), Font = DesktopFont(10, false) };
        accountFooterAction.LinkClicked += delegate { Account(); };
        panel.Controls.Add(accountFooterIdentity); panel.Controls.Add(accountFooterAction);
    }
}}
