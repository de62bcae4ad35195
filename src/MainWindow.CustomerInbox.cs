/*
 * Builds and runs the customer-inbox tab of the main window. A composer on the left takes
 * free-text customer updates, and a list and preview pane on the right show the saved notes and
 * their status. Saving goes through CustomerInbox.Add for the current workspaceRoot.
 * RefreshCustomerInbox then rereads notes and actions, rebuilds the list and restores the
 * selection, and PreviewCustomerNote enables the command buttons according to the selected note's
 * status. Unsent composer text is kept per workspace root in inboxDrafts, so a rebuilt composer
 * gets its text back. Store errors are shown in a message box or in the summary label rather than
 * escaping event handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace CalraDex
{
    internal sealed partial class MainWindow : MonitorForm
    {
        private ListView inboxList;
        private TextBox inboxPreview;
        private Label inboxSummary;
        private Button inboxReviewButton;
        private Button inboxHandoffButton;
        private Button inboxCorrectButton;
        private Button inboxUndoButton;
        /// <summary>
        /// When present, SelectCustomerNote switches this control to its second page before
        /// selecting a note.
        /// </summary>
        private TabControl workspaceTabs;
        /// <summary>
        /// Last list read from CustomerInbox.List; RefreshCustomerInbox replaces it wholesale and
        /// counts statuses from it for the summary line.
        /// </summary>
        private List<CustomerNote> inboxNotes = new List<CustomerNote>();
        private List<InboxAction> inboxActions = new List<InboxAction>();
        /// <summary>
        /// True only while RefreshCustomerInbox is clearing and refilling inboxList, so that the
        /// SelectedIndexChanged events raised by the fill do not run PreviewCustomerNote against a
        /// half-built list.
        /// </summary>
        private bool inboxFilling;
        /// <summary>
        /// While set, the composer's save-and-handoff button is disabled when its text changes, the
        /// local-save link ignores clicks, and SaveCustomerInputAndHandoff returns early with a
        /// hint.
        /// </summary>
        private bool assistantPreparing;
        private LinkLabel inboxConnectionLink;
        private Button inboxSaveSend;
        private TextBox inboxInput;
        /// <summary>
        /// Unsent composer text keyed by workspace root. It is written on every keystroke,
        /// including the empty text left after a successful save clears the box.
        /// </summary>
        private readonly Dictionary<string, string> inboxDrafts = new Dictionary<string, string>();
        private TabPage customerProgress;
        private ComboBox progressCustomers;
        private Label progressSummary;
        private TextBox progressDetails;
        private readonly List<string> progressEvidence = new List<string>();
        private string progressNote;
        private bool updatingProgress;
        private ListView decisionList;
        private TextBox decisionDetails;
        private TextBox decisionFeedback;
        private ComboBox decisionFilter;
        private Label decisionSummary;
        private Button decisionApprove;
        private Button decisionReject;
        private Button decisionRevise;
        private Button decisionFinish;
        private bool fillingDecisions;
        private int pendingDecisionCount;
        private readonly Dictionary<string, string> decisionDrafts = new Dictionary<string, string>();
        private DesktopSession desktopSession;
        private bool desktopAccountOffline;
        private bool accountPage;
        private System.Threading.CancellationTokenSource accountLinkCancellation;
        private string nativeChallenge;
        private string nativeVerifier;
        private DateTime nativeRetryAfter;
        private bool nativeSending;
        private readonly bool appMode;
        private FlowLayoutPanel content;
        private FlowLayoutPanel sideMenu;
        private FlowLayoutPanel skillOptions;
        private Panel footer;
        private Panel agreementRow;
        private Panel actionRow;
        private Label footerHint;
        private Label cultureLabel;
        private Label progressLabel;
        private Label workspaceLabel;
        private BrandButton primary;
        private BrandButton back;
        private CheckBox agree;
        private CheckBox approveReplacement;
        private CheckBox deployProduct;
        private Detection detection;
        private SkillAssessment assessment;
        private LocalState state;
        private string workspace;
        private bool busy;
        private readonly System.Windows.Forms.Timer rotation = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer reportingTimer = new System.Windows.Forms.Timer();
        private FeatureShowcase showcase;
        private List<string> culture = new List<string>();
        private int cultureIndex;
        private NotifyIcon installNotice;
        private System.Windows.Forms.Timer noticeTimer;
        private EventHandler primaryAction;
        private EventHandler backAction;
        private LinkLabel rotationToggle;
        private bool ReportingSettingsPending;
        private float desktopDpi;
        private float desktopCompact;
        private readonly Dictionary<string, Font> desktopFonts = new Dictionary<string, Font>();
        private Panel desktopHeader;
        private Panel desktopSide;
        private Panel desktopBody;
        private Panel desktopAccountPanel;
        private PictureBox desktopLogo;
        private Label desktopBrand;
        private Label desktopTagline;
        private Button desktopHelp;
        private ContextMenuStrip desktopHelpMenu;
        private string desktopSection;
        private bool fittingDesktop;
        private bool scalingDisplay;
        private readonly System.Threading.CancellationTokenSource updateCancellation = new System.Threading.CancellationTokenSource();
        private readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer();
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;
        private ToolStripMenuItem trayUpdate;
        private Icon unreadIcon;
        private bool allowExit;
        private bool checkingUpdate;
        private bool updateReady;
        private bool updatesPage;
        private bool productUpdatesAvailable;
        private AppRelease pendingRelease;
        private string updateMessage;
        private Label updateStatusLabel;
        private Label accountFooterIdentity;
        private LinkLabel accountFooterAction;
        private bool productPage;
        private bool skillOperation;
        private int productRequest;
        private string productMessage = "";
        private Label productProgress;
        private bool workspacePageActive;
        private bool workspaceReading;
        private bool workspaceFilling;
        /// <summary>
        /// Key for both the inbox store calls and inboxDrafts. InboxComposer indexes the dictionary
        /// with it, so it must be non-null by the time the composer is built, because Dictionary
        /// rejects a null key.
        /// </summary>
        private string workspaceRoot;
        private WorkspaceSnapshot workspaceSnapshot;
        private WorkspaceMonitor workspaceMonitor;
        private readonly System.Windows.Forms.Timer workspaceTimer = new System.Windows.Forms.Timer();
        private readonly List<WorkspaceChange> workspaceChanges = new List<WorkspaceChange>();
        private List<WorkspaceRisk> risks = new List<WorkspaceRisk>();
        private List<WorkspaceReminder> workspaceReminders;
        private Label workspaceSummary;
        private Label workspaceReminderSummary;
        private ListView workspaceReminderList;

        /// <summary>
        /// Win32 call that reads a system-wide setting; this overload returns the setting through
        /// an integer out parameter, and SetLastError lets a failure code be read afterwards.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint action, uint parameter, out int value, uint flags);
        /// <summary>
        /// Releases a native icon handle back to the system.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr icon);

        /// <summary>
        /// Returns a fixed-height band that holds only the workspace summary label, with a loading
        /// message as its first text.
        /// </summary>
        private Panel InboxToolbar()
        {
            Panel band = new Panel { Tag = "inbox-toolbar", Height = U(26), Width = U(720), Margin = new Padding(0, 0, 0, U(8)) };
            // The field is replaced with a fresh label on each call, so code that updates the
            // summary text always reaches the label currently on screen.
            workspaceSummary = new Label { Dock = DockStyle.Fill, Text = "正在读取本地资料…", ForeColor = Brand.Teal, Font = DesktopFont(9f), TextAlign = ContentAlignment.MiddleLeft };
            band.Controls.Add(workspaceSummary);
            return band;
        }

        /// <summary>
        /// Builds the left-hand editor. The root is captured once into draftRoot, so this
        /// composer's TextChanged handler keeps writing to the draft it started with even if
        /// workspaceRoot changes later. TryGetValue leaves draft null when there is no saved draft,
        /// and the text box then starts empty.
        /// </summary>
        private Panel InboxComposer()
        {
            string draftRoot = workspaceRoot;
            string draft;
            inboxDrafts.TryGetValue(draftRoot, out draft);
            Panel panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(U(12), U(8), U(12), U(8)) };
            Label title = new Label { Dock = DockStyle.Top, Height = U(32), Text = "输入新的变化", Font = DesktopFont(17f, true), ForeColor = Brand.Ink };
            Label hint = new Label { Dock = DockStyle.Top, Height = U(42), Text = "记录客户进展、你的判断或团队意见。\r\n打开WorkBuddy后：新建任务 → Ctrl+V 粘贴 → 点击发送。", Font = DesktopFont(9f), ForeColor = Brand.Teal };
            Panel editorRow = new Panel { Dock = DockStyle.Fill, BackColor = Brand.Canvas, Padding = new Padding(U(8)) };
            // Typed or pasted text is capped at 12000 characters; the field reference lets other
            // methods in the window reach the live editor.
            TextBox input = new TextBox { Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Brand.Canvas, ForeColor = Brand.Ink, Font = DesktopFont(12f), MaxLength = 12000, Text = draft ?? "", AccessibleName = "输入新的变化", AccessibleDescription = "输入客户的新进展、个人判断或团队意见。不必先选择客户。" };
            inboxInput = input;
            // A label laid over the text box acts as a placeholder. It shows only while the box is
            // empty, and clicking it hides it and moves focus into the editor.
            Label placeholderLabel = new Label { Text = "例如：客户刚回复，希望周五前收到选型表。我感觉他更关心交期，负责人建议先核对型号。", Location = new Point(U(8), U(8)), Size = new Size(U(280), U(100)), Font = DesktopFont(11f), ForeColor = Brand.Muted, BackColor = Brand.Canvas, Cursor = Cursors.IBeam, Visible = String.IsNullOrEmpty(input.Text) };
            placeholderLabel.Click += delegate { placeholderLabel.Visible = false; input.Focus(); };
            input.Enter += delegate { placeholderLabel.Visible = false; };
            input.Leave += delegate { placeholderLabel.Visible = String.IsNullOrEmpty(input.Text); };
            editorRow.Controls.Add(input);
            editorRow.Controls.Add(placeholderLabel);
            // The label was added after the docked text box, which puts it behind the box in
            // z-order, so without this call the placeholder would never be seen.
            placeholderLabel.BringToFront();
            // Keeps the placeholder covering the client area inside the padding, clamped at zero
            // for a collapsed panel; for example, a 300x120 client area with 8-unit padding on
            // each side gives a 284x104 label.
            editorRow.Resize += delegate { placeholderLabel.Size = new Size(Math.Max(0, editorRow.ClientSize.Width - editorRow.Padding.Horizontal), Math.Max(0, editorRow.ClientSize.Height - editorRow.Padding.Vertical)); };
            // Two columns: the local-save link stretches across the remaining width and the main
            // button keeps a fixed column on the right.
            TableLayoutPanel actionRow = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = U(62), Padding = new Padding(0, U(6), 0, 0), ColumnCount = 2, RowCount = 1 };
            actionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            actionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, U(190)));
            actionRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            BrandButton save = ButtonOf("保存并打开助手 →", delegate { SaveCustomerInputAndHandoff(input); }, true);
            inboxSaveSend = save;
            // The main button starts enabled only when a restored draft holds non-blank text and
            // no assistant preparation is running.
            save.Dock = DockStyle.Fill; save.Margin = new Padding(U(6), 0, 0, 0); save.Enabled = !String.IsNullOrWhiteSpace(input.Text) && !assistantPreparing;
            actionRow.Controls.Add(save, 1, 0);
            LinkLabel localSave = new LinkLabel { Text = "仅保存到本机", Dock = DockStyle.Fill, Font = DesktopFont(8f), LinkColor = Brand.Teal, TextAlign = ContentAlignment.MiddleLeft, Enabled = !String.IsNullOrWhiteSpace(input.Text) };
            // The link's enabled state ignores assistantPreparing, so the flag is checked again at
            // click time.
            localSave.LinkClicked += delegate { if (!assistantPreparing) SaveCustomerInput(input); };
            actionRow.Controls.Add(localSave, 0, 0);
            // Keeps the draft, the placeholder and both buttons in step with the text. The
            // placeholder stays hidden while the box has focus, even when it is empty.
            input.TextChanged += delegate { inboxDrafts[draftRoot] = input.Text; placeholderLabel.Visible = String.IsNullOrEmpty(input.Text) && !input.Focused; save.Enabled = !String.IsNullOrWhiteSpace(input.Text) && !assistantPreparing; localSave.Enabled = !String.IsNullOrWhiteSpace(input.Text); };
            // Docking is resolved from the last-added control backwards, so actionRow claims the
            // bottom and title the top, hint docks under title, and editorRow, added first, fills
            // what is left.
            panel.Controls.Add(editorRow);
            panel.Controls.Add(hint);
            panel.Controls.Add(title);
            panel.Controls.Add(actionRow);
            return panel;
        }

        /// <summary>
        /// Selects every list item whose note Id matches and scrolls it into view, then refreshes
        /// the preview and button states. The cast relies on RefreshCustomerInbox giving every item
        /// a CustomerNote tag.
        /// </summary>
        private void SelectCustomerNote(string id)
        {
            if (workspaceTabs != null)
            {
                workspaceTabs.SelectedIndex = 1;
            }
            foreach (ListViewItem item in inboxList.Items)
            {
                if (((CustomerNote)item.Tag).Id == id)
                {
                    item.Selected = true;
                    item.EnsureVisible();
                }
            }
            PreviewCustomerNote();
        }

        /// <summary>
        /// Stores the raw text as a new note, then clears the editor, which also empties its draft
        /// through TextChanged. It then rebuilds the list and selects the new note. If Add throws,
        /// the editor is not cleared, so the typed text survives and the error appears in a dialog.
        /// </summary>
        private void SaveCustomerInput(TextBox input)
        {
            try
            {
                CustomerNote note = CustomerInbox.Add(workspaceRoot, input.Text);
                input.Clear();
                RefreshCustomerInbox();
                SelectCustomerNote(note.Id);
                footerHint.Text = "已保存原话，需要整理时点击“复制并打开助手”。";
                input.Focus();
            }
            catch (Exception error) { MessageBox.Show(this, error.Message, "Galsalia"); }
        }

        /// <summary>
        /// Same save sequence as SaveCustomerInput, but the new note is selected before
        /// HandoffCustomerNote is called. A second request made while preparation is still under
        /// way is turned away with a hint and saves nothing.
        /// </summary>
        private void SaveCustomerInputAndHandoff(TextBox input)
        {
            if (assistantPreparing)
            {
                footerHint.Text = "正在准备连接，请稍候。";
                return;
            }
            try
            {
                CustomerNote note = CustomerInbox.Add(workspaceRoot, input.Text);
                input.Clear(); RefreshCustomerInbox(); SelectCustomerNote(note.Id); HandoffCustomerNote();
            }
            catch (Exception error) { MessageBox.Show(this, error.Message, "Galsalia"); }
        }

        /// <summary>
        /// Builds the inbox page: the composer on the left, and on the right a summary row, the
        /// note list over a preview, and a wrapping row of command buttons.
        /// </summary>
        private TabPage InboxTab()
        {
            TabPage page = new TabPage("客户动态") { BackColor = Brand.Canvas, Padding = new Padding(U(8)) };
            // The explicit Width and Height give the container room for both minimum panel sizes
            // and for the initial SplitterDistance before docking resizes it.
            SplitContainer main = new SplitContainer { Dock = DockStyle.Fill, Width = U(700), Height = U(350), SplitterWidth = U(12), Panel1MinSize = U(250), Panel2MinSize = U(230), BackColor = Brand.Canvas };
            main.SplitterDistance = U(380);
            main.Resize += delegate
            {
                // Gives the left panel about 56% of the width, kept between the two minimums. For
                // example, with width 1000, a right minimum of 230 and splitter 12, min(758, 560)
                // gives 560, and that is then raised to the left minimum if it is smaller. At
                // widths up to the threshold the distance is left unchanged.
                if (main.Width > U(500))
                    main.SplitterDistance = Math.Max(main.Panel1MinSize, Math.Min(main.Width - main.Panel2MinSize - main.SplitterWidth, (Int32)(main.Width * 0.56)));
            };
            main.Panel1.Controls.Add(InboxComposer());
            Panel right = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(U(10)) };
            main.Panel2.Controls.Add(right);
            FlowLayoutPanel commands = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = U(82), FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(0, U(6), 0, 0) };
            // Each command goes through InboxButton, so an exception from the action is shown as a
            // dialog instead of escaping the click handler.
            inboxHandoffButton = InboxButton("复制并打开助手", delegate { HandoffCustomerNote(); });
            inboxReviewButton = InboxButton("核对并归档", delegate { ReviewCustomerNote(); });
            // Does nothing when no note is selected.
            inboxCorrectButton = InboxButton("补充 / 纠正", delegate
            {
                CustomerNote note = SelectedCustomerNote();
                if (note != null) EditCustomerNote(note);
            });
            inboxUndoButton = InboxButton("撤销本次归档", delegate { UndoCustomerNote(); });
            commands.Controls.AddRange(new Control[] { inboxHandoffButton, inboxReviewButton, inboxCorrectButton, inboxUndoButton });
            Panel summaryRow = new Panel { Dock = DockStyle.Top, Height = U(36) };
            inboxSummary = new Label { Dock = DockStyle.Fill, Font = DesktopFont(8f), ForeColor = Brand.Muted, TextAlign = ContentAlignment.MiddleLeft };
            LinkLabel connection = new LinkLabel { Text = "准备助手连接", Dock = DockStyle.Right, Width = U(125), Font = DesktopFont(8f), LinkColor = Brand.Teal, TextAlign = ContentAlignment.MiddleRight };
            inboxConnectionLink = connection;
            connection.LinkClicked += delegate { InboxConnection(); };
            summaryRow.Controls.Add(inboxSummary); summaryRow.Controls.Add(connection);
            SplitContainer detailSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, Width = U(270), Height = U(250), SplitterWidth = U(8), Panel1MinSize = U(55), Panel2MinSize = U(55), BackColor = Brand.Canvas };
            detailSplit.SplitterDistance = U(95);
            detailSplit.Resize += delegate
            {
                // Same clamping rule as the outer split, here giving the list about 40% of the
                // height once the container is tall enough.
                if (detailSplit.Height > U(120))
                    detailSplit.SplitterDistance = Math.Max(detailSplit.Panel1MinSize, Math.Min(detailSplit.Height - detailSplit.Panel2MinSize - detailSplit.SplitterWidth, (Int32)(detailSplit.Height * 0.4)));
            };
            // Column order matches the subitems RefreshCustomerInbox creates: shortened text,
            // status label, local record time.
            inboxList = WorkspaceList(new String[] { "动态", "状态", "记录时间" });
            inboxList.SelectedIndexChanged += delegate { PreviewCustomerNote(); };
            inboxList.DoubleClick += delegate { ReviewCustomerNote(); };
            detailSplit.Panel1.Controls.Add(inboxList);
            // This intro text stays until a note is selected, because PreviewCustomerNote leaves
            // the preview unchanged when nothing is selected.
            inboxPreview = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Color.White, ForeColor = Brand.Ink, Font = DesktopFont(9f), Text = "随手记下客户变化、自己的判断或团队意见。\r\n\r\n原话先保存在本机；助手整理后，在这里核对并归档。" };
            detailSplit.Panel2.Controls.Add(inboxPreview);
            // Same docking order rule: commands take the bottom, summaryRow the top, and
            // detailSplit fills the middle.
            right.Controls.Add(detailSplit); right.Controls.Add(summaryRow); right.Controls.Add(commands);
            page.Controls.Add(main);
            return page;
        }

        /// <summary>
        /// Creates a flat, autosizing command button with a minimum size. Any exception from its
        /// action is caught and its message is shown in a dialog owned by this window.
        /// </summary>
        private Button InboxButton(string title, Action action)
        {
            Button button = new Button { Text = title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(U(112), U(32)), FlatStyle = FlatStyle.Flat, Font = DesktopFont(8f), ForeColor = Brand.Teal, BackColor = Color.White, Padding = new Padding(U(7), U(4), U(7), U(4)), Margin = new Padding(0, 0, U(8), U(7)) };
            button.FlatAppearance.BorderColor = Brand.Line;
            button.Click += delegate
            {
                try { action(); }
                catch (Exception error) { MessageBox.Show(this, error.Message, "Galsalia"); }
            };
            return button;
        }

        /// <summary>
        /// Returns the first selected item's note. It returns null when the list has not been
        /// built, has been disposed, has no selection, or when the tag is not a CustomerNote.
        /// </summary>
        private CustomerNote SelectedCustomerNote()
        {
            if (inboxList == null || inboxList.IsDisposed || inboxList.SelectedItems.Count == 0)
                return null;
            return inboxList.SelectedItems[0].Tag as CustomerNote;
        }

        /// <summary>
        /// Rereads the inbox from disk and rebuilds the list. It does nothing before the list
        /// exists or while no workspace root is set.
        /// </summary>
        private void RefreshCustomerInbox()
        {
            if (inboxList == null || inboxList.IsDisposed || String.IsNullOrEmpty(workspaceRoot))
                return;
            // Remembers the selected Id, or an empty string when nothing is selected, so the same
            // note can be selected again after Items.Clear.
            String selected = SelectedCustomerNote() == null ? "" : SelectedCustomerNote().Id;
            try
            {
                // Pending work is recovered before notes and actions are read, so the list
                // reflects the recovered state.
                CustomerInbox.RecoverPending(workspaceRoot);
                inboxNotes = CustomerInbox.List(workspaceRoot);
                inboxActions = CustomerInbox.Actions(workspaceRoot);
                inboxFilling = true;
                inboxList.BeginUpdate();
                inboxList.Items.Clear();
                foreach (CustomerNote note in inboxNotes)
                {
                    // Line breaks become spaces, and anything over 75 characters is cut with an
                    // ellipsis; for example, a 100-character note shows its first 75 characters
                    // plus the ellipsis.
                    String text = note.Text.Replace("\r", " ").Replace("\n", " ");
                    if (text.Length > 75) text = text.Substring(0, 75) + "…";
                    DateTimeOffset created;
                    // Parsable timestamps are shown in local time as month-day hour:minute, and
                    // anything unparsable is shown as stored.
                    String date = DateTimeOffset.TryParse(note.CreatedAt, out created) ? created.ToLocalTime().ToString("MM-dd HH:mm") : note.CreatedAt;
                    ListViewItem item = new ListViewItem(new String[] { text, CustomerInbox.StatusLabel(note), date });
                    item.Tag = note;
                    inboxList.Items.Add(item);
                    if (note.Id == selected) item.Selected = true;
                }
                inboxList.EndUpdate();
                inboxFilling = false;
                // Counts notes in "saved" status as waiting to be organised, and notes in
                // "proposed" or "clarify" as waiting for confirmation; notes in any other status,
                // such as "applied", are left out of both counts.
                inboxSummary.Text = inboxNotes.Count(x => x.Status == "saved") + " 条待整理 · " + inboxNotes.Count(x => x.Status == "proposed" || x.Status == "clarify") + " 条待确认 · 原话保存在本机";
                // These follow-up updates run only after the list is rebuilt and the flag is
                // cleared, so the preview sees the restored selection.
                FillWorkspaceReminders();
                PreviewCustomerNote();
                UpdateAssistantHint();
                RefreshDecisions();
            }
            catch (Exception error)
            {
                // The flag is reset so later previews are not blocked after a failed read; a fill
                // that stopped midway still ends its list update.
                if (inboxFilling) inboxList.EndUpdate();
                inboxFilling = false;
                inboxSummary.Text = "动态读取需检查：" + error.Message;
            }
        }

        /// <summary>
        /// Does nothing during a list fill or once the preview box is gone. Handoff and correction
        /// need any note that is not applied, review needs a "proposed" note with a proposal, and
        /// undo needs an applied note; with no selection all four are disabled. A Describe failure
        /// shows its message in the preview.
        /// </summary>
        private void PreviewCustomerNote()
        {
            if (inboxFilling || inboxPreview == null || inboxPreview.IsDisposed)
                return;
            CustomerNote note = SelectedCustomerNote();
            inboxHandoffButton.Enabled = note != null && note.Status != "applied";
            inboxReviewButton.Enabled = note != null && note.Proposal != null && note.Status == "proposed";
            inboxCorrectButton.Enabled = note != null && note.Status != "applied";
            inboxUndoButton.Enabled = note != null && note.Status == "applied";
            if (note != null)
            {
                try { inboxPreview.Text = CustomerInbox.Describe(workspaceRoot, note); }
                catch (Exception error) { inboxPreview.Text = error.Message; }
            }
        }

        /// <summary>
        /// Returns an unshown dialog sized to the request but capped to the current screen's
        /// working area minus margins; for example, a requested height larger than the working
        /// height minus the margin is cut to that value. MinimumSize is capped the same way so it
        /// never exceeds the screen, and AutoScaleMode None keeps WinForms from rescaling these
        /// explicit sizes.
        /// </summary>
        private Form InboxDialog(string title, int width, int height)
        {
            Rectangle area = Screen.FromControl(this).WorkingArea;
            return new MonitorForm
            {
                Text = title, StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(Math.Min(U(width), area.Width - U(36)), Math.Min(U(height), area.Height - U(70))),
                MinimumSize = new Size(Math.Min(U(460), area.Width - U(36)), Math.Min(U(360), area.Height - U(70))),
                Font = DesktopFont(10f), BackColor = Brand.Canvas, ForeColor = Brand.Ink,
                MaximizeBox = false, MinimizeBox = false, AutoScaleMode = AutoScaleMode.None, ShowInTaskbar = false, Padding = new Padding(U(24))
            };
        }
    }
}
