/*
 * Starts the desktop application by routing command-line modes, and keeps a file-backed queue of
 * decision tickets that pass between an assistant and a human reviewer. Main first offers the
 * arguments to the inbox bridge and the deployment worker. It can then wait for another process to
 * exit before running either the update progress window or the main window. DecisionQueue keeps
 * each ticket as a JSON file under the workspace and runs every change under an exclusive lock
 * file. It moves tickets through pending, approved, processing, result_review and completed or
 * revision_requested, raising Revision at each step so that callers holding an older revision are
 * refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CalraDex
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // When either handler reports that it handled the arguments, the process ends here
            // without showing any window.
            if (CustomerInboxBridge.Handle(args) || ProgramFilesDeployment.HandleWorker(args)) return;
            // The "--wait-for-pid" option needs an integer id right after it; a missing or
            // non-numeric value skips the wait entirely.
            int wait = Array.IndexOf(args, "--wait-for-pid"), pid;
            // GetProcessById throws ArgumentException when no process has that id, so a process
            // that is already gone ends the wait through the empty catch below.
            if (wait >= 0 && wait + 1 < args.Length && int.TryParse(args[wait + 1], out pid))
            {
                // Polled, because under Mono WaitForExit does not wait for a process that is not a child.
                try { while (true) { using (var process = System.Diagnostics.Process.GetProcessById(pid)) if (process.HasExited) break; Thread.Sleep(200); } }
                catch (ArgumentException) { }
            }
            // Both calls must run before the first window is created, which is why they come ahead
            // of either Application.Run.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Helper mode needs exactly three arguments, but only the first is checked; the
            // manifest comes from ApplicationUpdates, not from the arguments.
            if (args.Length == 3 && args[0] == "--helper")
            {
                var window = new UpdateProgressWindow(ApplicationUpdates.StagedManifest);
                Application.Run(window);
                // Runs only after the progress window has closed, so the launch path it recorded
                // is final.
                UpdateProgressWindow.StartAndMonitor(window.LaunchPath);
                return;
            }
            // "--app" may appear anywhere in the arguments and reaches MainWindow only as a flag.
            Application.Run(new MainWindow(args.Contains("--app")));
        }
    }

    internal sealed partial class MainWindow : MonitorForm
    {
        /// <summary>
        /// Background skill update with no error reporting. It stops early when automatic updates
        /// are off or another operation is busy. It reads the inventory off the UI thread and skips
        /// the update when the program root is a protected install whose deployment files are not
        /// ready. Any exception is swallowed so that a failed background check stays quiet.
        /// </summary>
        private async Task UpdateProductSkillSilentlyAsync()
        {
            if (!ProductCenterService.AutomaticSkillUpdates || busy) return;
            try
            {
                var inventory = await Task.Run(delegate { return ProductCenterService.Read(); });
                if (!ProductCenterService.CanAutomaticallyUpdate(inventory)) return;
                if (ProgramFilesAccess.IsRoot(Engine.ProgramRoot) && !ProgramFilesDeployment.FilesReady()) return;
                await InstallStandardSkill(true);
            }
            catch { }
        }
        /// <summary>
        /// Calls Setup instead of loading when there is no saved state or the workspace is not
        /// ready. Otherwise it installs the standard skill if the installed flag is unset or
        /// SKILL.md is missing. It then reloads the state, because installing can change it, and
        /// starts the task only if the reloaded state passes the same check.
        /// </summary>
        private async Task LoadStateAsync()
        {
            state = Engine.LoadState();
            if (state == null || !Engine.WorkspaceReady(state.Workspace)) { Setup(); return; }
            bool skillReady = state != null && state.SkillFilesInstalled && File.Exists(Path.Combine(state.SkillPath, "SKILL.md"));
            if (!skillReady)
            {
                await InstallStandardSkill(false);
            }
            state = Engine.LoadState();
            if (state != null && state.SkillFilesInstalled && File.Exists(Path.Combine(state.SkillPath, "SKILL.md"))) StartTask(true);
        }
        private async void Window_Shown(object sender, EventArgs e)
        {
            await BeginUsing();
        }
        /// <summary>
        /// Scans the workspace off the UI thread, and workspaceReading stops a second scan from
        /// starting while one is running. The root is captured before the await. The result is
        /// dropped if, meanwhile, the form was disposed, the workspace page was left or a different
        /// root was selected, so a slow scan of an old folder cannot overwrite the current summary.
        /// </summary>
        private async void RefreshWorkspaceStateAsync()
        {
            if (workspaceReading || string.IsNullOrEmpty(workspaceRoot)) return;
            workspaceReading = true;
            var selectedRoot = workspaceRoot;
            try
            {
                var snapshot = await Task.Run(delegate { return WorkspaceFiles.Scan(selectedRoot); });
                if (IsDisposed || !workspacePageActive || selectedRoot != workspaceRoot) return;
                workspaceSnapshot = snapshot;
                UpdateWorkspaceSummary();
            }
            catch (Exception ex)
            {
                // The label may already be gone when the failure arrives, so the message is shown
                // only while it still exists.
                if (workspaceSummary != null && !workspaceSummary.IsDisposed) workspaceSummary.Text = "资料读取未完成：" + ex.Message;
            }
            finally { workspaceReading = false; }
        }
    }

    /// <summary>
    /// One history entry; At holds the UTC round-trip timestamp produced by DecisionQueue.Now.
    /// </summary>
    internal sealed class DecisionEvent
    {
        public string At = "";
        public string Actor = "";
        public string Action = "";
        public string Comment = "";
    }
    /// <summary>
    /// What the assistant submits. RequestId must be a 32-hex-digit GUID. Revision must be 0 for a
    /// new ticket, or equal the stored revision when resubmitting a ticket in revision_requested.
    /// </summary>
    internal sealed class DecisionRequest
    {
        public int Revision;
        public string RequestId = "";
        public string CustomerId = "";
        public string ContextVersion = "";
        public string Title = "";
        public string Question = "";
        public string Recommendation = "";
        public string Kind = "review";
        public string Project = "";
        public string[] Sources = new string[0];
    }
    /// <summary>
    /// The persisted ticket. Load accepts only Schema 1 and Revision of at least 1, and Revision is
    /// raised by each state change in DecisionQueue.
    /// </summary>
    internal sealed class DecisionTicket
    {
        public int Schema = 1;
        public int Revision = 1;
        public string Id = "";
        public string CustomerId = "";
        public string Customer = "";
        public string ContextVersion = "";
        public string Title = "";
        public string Question = "";
        public string Recommendation = "";
        public string Kind = "review";
        public string Status = "pending";
        public string Feedback = "";
        public string CreatedAt = "";
        public string UpdatedAt = "";
        /// <summary>
        /// Holds only the hash of the claim token, so the file alone cannot be used to report a
        /// result; it is cleared whenever the lease ends.
        /// </summary>
        public string LeaseHash = "";
        public string LeaseUntil = "";
        public string Result = "";
        public string Project = "";
        public string[] Sources = new string[0];
        public string[] Outputs = new string[0];
        /// <summary>
        /// Maps each reported output path to its file hash, so Finish can refuse completion when an
        /// output has changed since the report.
        /// </summary>
        public Dictionary<string, string> OutputHashes = new Dictionary<string, string>();
        /// <summary>
        /// Maps source paths outside the customer's own record files to their evidence hashes,
        /// checked again by Current.
        /// </summary>
        public Dictionary<string, string> SourceHashes = new Dictionary<string, string>();
        public List<DecisionEvent> History = new List<DecisionEvent>();
    }
    internal static class DecisionQueue
    {
        /// <summary>
        /// The "o" format on a UTC value always has the same length and offset, so ordering these
        /// strings as text matches ordering by time, which List relies on.
        /// </summary>
        private static string Now() { return DateTimeOffset.UtcNow.ToString("o"); }
        /// <summary>
        /// Trims the text and treats null as empty. It rejects text longer than max, empty text
        /// when required, and any control character other than newline, carriage return and tab.
        /// For example, "  ok  " with max 2 returns "ok".
        /// </summary>
        private static string Text(string s, int max, bool required)
        {
            s = (s ?? "").Trim();
            if (s.Length > max || (required && s.Length == 0) || s.Any(delegate (char c) { return char.IsControl(c) && c != '\n' && c != '\r' && c != '\t'; })) throw new Exception("工单内容为空、过长或包含不支持的字符。");
            return s;
        }
        /// <summary>
        /// Only the 32-hex-digit "N" form is accepted, and the id is returned as given; because it
        /// becomes a file name, no separator or dot can reach the path.
        /// </summary>
        private static string Id(string id) { Guid g; if (!Guid.TryParseExact(id, "N", out g)) throw new Exception("工单编号无效。"); return id; }
        private static string Folder(string root) { return CustomerInbox.PathIn(root, ".galsalia\\decisions"); }
        private static string PathOf(string root, string id) { return CustomerInbox.PathIn(root, ".galsalia\\decisions\\tickets\\" + Id(id) + ".json"); }
        /// <summary>
        /// FileShare.None makes a second open of queue.lock fail with an IOException while the
        /// first stream is held, so a concurrent caller gets an error instead of waiting.
        /// </summary>
        private static FileStream Lock(string root)
        {
            var path = Path.Combine(Folder(root), "queue.lock"); Engine.PlainPath(path); Directory.CreateDirectory(Path.GetDirectoryName(path));
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        /// <summary>
        /// Files over 512 KiB are refused before reading. A record whose Id differs from its file
        /// name, or whose history exceeds 500 entries, is rejected as damaged.
        /// </summary>
        private static DecisionTicket Load(string root, string id)
        {
            var path = PathOf(root, id); if (!File.Exists(path) || new FileInfo(path).Length > 512 * 1024) throw new Exception("工单不存在或超出大小限制。");
            var t = CustomerInbox.Decode<DecisionTicket>(File.ReadAllText(path, Engine.Utf8));
            if (t == null || t.Schema != 1 || t.Id != id || t.Revision < 1 || t.History == null || t.History.Count > 500) throw new Exception("工单记录需要检查。");
            return t;
        }
        private static void Save(string root, DecisionTicket t) { t.UpdatedAt = Now(); Engine.WriteJson(PathOf(root, t.Id), t); }
        private static void Log(DecisionTicket t, string actor, string action, string comment)
        {
            // Stopping at 490 entries leaves room below the 500-entry limit that Load enforces.
            if (t.History.Count >= 490) throw new Exception("工单历史已较长，请新建关联工单。");
            t.History.Add(new DecisionEvent { At = Now(), Actor = actor, Action = action, Comment = comment });
        }
        private static InboxCustomer Customer(string root, string id)
        {
            var c = CustomerInbox.Customers(root).FirstOrDefault(delegate (InboxCustomer x) { return x.Id == id; });
            if (c == null) throw new Exception("请先确认已建档的客户。");
            return c;
        }
        private static string ContextVersion(string root, string id)
        {
            var c = CustomerInbox.Context(root, id);
            var map = CustomerInbox.Decode<Dictionary<string, object>>(CustomerInbox.Serialize(c));
            return (string)map["ContextVersion"];
        }
        /// <summary>
        /// Checks that an approved ticket still matches live data: the customer has no conflict,
        /// the context version is unchanged and every recorded source hash still matches its file.
        /// Decide on approve and Claim both call it.
        /// </summary>
        private static void Current(string root, DecisionTicket t)
        {
            var c = Customer(root, t.CustomerId);
            if (c.Conflict != "") throw new Exception(c.Conflict);
            if (t.ContextVersion != ContextVersion(root, t.CustomerId)) throw new Exception("客户资料已有变化，请让助手读取最新资料后重新提出工单。");
            foreach (var pair in t.SourceHashes ?? new Dictionary<string, string>())
                if (CustomerInbox.EvidenceHash(root, c, pair.Key) != pair.Value) throw new Exception("工单原件已变化，请让助手重新核对。");
        }
        /// <summary>
        /// Reads without the lock and loads every ticket, so one damaged file fails the whole
        /// listing; newest UpdatedAt comes first.
        /// </summary>
        internal static List<DecisionTicket> List(string root)
        {
            var dir = Path.Combine(Folder(root), "tickets"); Engine.PlainPath(dir);
            if (!Directory.Exists(dir)) return new List<DecisionTicket>();
            var files = Directory.GetFiles(dir, "*.json"); if (files.Length > 3000) throw new Exception("工单数量较多，需要先归档整理。");
            return files.Select(delegate (string p) { return Load(root, Path.GetFileNameWithoutExtension(p)); }).OrderByDescending(delegate (DecisionTicket t) { return t.UpdatedAt; }).ToList();
        }
        internal static DecisionTicket Read(string root, string id) { return Load(root, id); }
        /// <summary>
        /// Resubmitting a request identical to a pending ticket returns that ticket unchanged, with
        /// no new history entry. Otherwise an existing ticket can be overwritten only in
        /// revision_requested at the matching revision. For example, a ticket is created at 1,
        /// Decide "revise" raises it to 2, and Submit with Revision 2 brings it back to pending at
        /// 3.
        /// </summary>
        internal static DecisionTicket Submit(string root, DecisionRequest request)
        {
            using (Lock(root))
            {
            if (request == null) throw new Exception("缺少工单内容。");
            var customer = Customer(root, request.CustomerId);
            if (request.ContextVersion != ContextVersion(root, customer.Id)) throw new Exception("客户上下文已变化，请重新读取。");
            if (customer.Conflict != "") throw new Exception(customer.Conflict);
            request.Title = Text(request.Title, 180, true); request.Question = Text(request.Question, 3000, true);
            request.Recommendation = Text(request.Recommendation, 2000, true); request.Project = Text(request.Project, 160, false);
            if (!new[] { "review", "prepare", "followup", "archive" }.Contains(request.Kind)) throw new Exception("仅支持审核、准备资料、跟进与归档；此连接不授权发信或其他外部操作。");
            // The customer's own record files; sources among them get no hash, so later edits to
            // them do not block approval.
            var owned = new[] { customer.Log, customer.State, customer.Profile, customer.Overview }.Where(delegate (string p) { return !string.IsNullOrEmpty(p); }).ToArray();
            if (request.Sources == null || request.Sources.Length == 0 || request.Sources.Length > 8) throw new Exception("请选择一到八份该客户的依据。");
            // Sources are normalised to the system separator and deduplicated case-insensitively, so the
            // one-to-eight limit above is checked before dedup and the stored list may be shorter.
            request.Sources = request.Sources.Select(delegate (string p) { return Text(p, 500, true).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar); }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var hashes = new Dictionary<string, string>();
            foreach (var r in request.Sources)
            {
                if (!File.Exists(CustomerInbox.PathIn(root, r))) throw new Exception("依据文件已不存在。");
                if (!owned.Contains(r, StringComparer.OrdinalIgnoreCase)) hashes[r] = CustomerInbox.EvidenceHash(root, customer, r);
            }
            var id = Id(request.RequestId);
            DecisionTicket t;
            if (File.Exists(PathOf(root, id)))
            {
                t = Load(root, id);
                if (t.CustomerId != request.CustomerId) throw new Exception("不能更改工单所属客户。");
                if (t.Status == "pending" && t.Title == request.Title && t.Question == request.Question && t.Recommendation == request.Recommendation
                    && t.ContextVersion == request.ContextVersion && t.Kind == request.Kind && t.Project == request.Project && t.Sources.SequenceEqual(request.Sources)
                    && hashes.Count == t.SourceHashes.Count && hashes.All(delegate (KeyValuePair<string, string> p) { return t.SourceHashes.ContainsKey(p.Key) && t.SourceHashes[p.Key] == p.Value; }))
                    return t;
                // Any other state, or a stale revision, means the caller has not read the
                // reviewer's latest decision.
                if (t.Status != "revision_requested" || request.Revision != t.Revision) throw new Exception("该工单不能覆盖；请读取用户意见和当前修订号。");
                t.Revision++;
            }
            else
            {
                if (request.Revision != 0) throw new Exception("新工单修订号应为0。");
                t = new DecisionTicket { Id = id, CustomerId = customer.Id, Customer = customer.Name, CreatedAt = Now() };
            }
            t.Title = request.Title; t.Question = request.Question; t.Recommendation = request.Recommendation;
            t.ContextVersion = request.ContextVersion; t.Sources = request.Sources; t.SourceHashes = hashes;
            // Clears the result, outputs and lease from any earlier round, so a resubmitted ticket
            // starts clean.
            t.Project = request.Project; t.Kind = request.Kind; t.Status = "pending"; t.Result = ""; t.Outputs = new string[0];
            t.OutputHashes = new Dictionary<string, string>(); t.LeaseHash = ""; t.LeaseUntil = "";
            Log(t, "assistant", "submitted", "提交人工审核，不表示已经执行。"); Save(root, t);
            return t;
            }
        }
        /// <summary>
        /// Works only on a pending ticket at the given revision. A comment is required for reject
        /// and revise but optional for approve, and approval first runs Current so stale evidence
        /// cannot be approved.
        /// </summary>
        internal static DecisionTicket Decide(string root, string id, int revision, string action, string comment)
        {
            using (Lock(root))
            {
            var t = Load(root, id);
            if (t.Revision != revision || t.Status != "pending") throw new Exception("工单已变化，请刷新后再审核。");
            if (!new[] { "approve", "reject", "revise" }.Contains(action)) throw new Exception("审核操作无效。");
            comment = Text(comment, 3000, action != "approve");
            if (action == "approve") Current(root, t);
            t.Feedback = comment; t.Status = action == "approve" ? "approved" : action == "reject" ? "rejected" : "revision_requested"; t.Revision++;
            Log(t, "human", action, comment); Save(root, t); return t;
            }
        }
        /// <summary>
        /// The token is two GUIDs joined, 64 hex digits in all. It is returned once to the caller,
        /// while only its hash and a 20-minute lease end are stored.
        /// </summary>
        internal static object Claim(string root, string id, int revision)
        {
            using (Lock(root))
            {
            var t = Load(root, id);
            if (t.Status != "approved" || t.Revision != revision) throw new Exception("只有人工已同意的当前工单可接手，不得推测授权。");
            Current(root, t);
            var token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            t.LeaseHash = CustomerInbox.Hash(Engine.Utf8.GetBytes(token)); t.LeaseUntil = DateTimeOffset.UtcNow.AddMinutes(20).ToString("o");
            t.Status = "processing"; t.Revision++; Log(t, "assistant", "claimed", "接手已同意工单，仅限本工单准备工作。"); Save(root, t);
            return new { root = CustomerInbox.Root(root), ticket = t, token = token, boundary = "不授权发信或外部操作。提交结果后仍需人工核对。" };
            }
        }
        /// <summary>
        /// Needs the claimed ticket at the given revision, a token whose hash matches and an
        /// unexpired lease. Up to eight outputs are allowed, including none, and each must be an
        /// existing file under the customer's folder.
        /// </summary>
        internal static DecisionTicket Report(string root, string id, int revision, string token, string result, string[] outputs)
        {
            using (Lock(root))
            {
            var t = Load(root, id); DateTimeOffset until;
            if (t.Status != "processing" || t.Revision != revision || string.IsNullOrEmpty(token) || t.LeaseHash != CustomerInbox.Hash(Engine.Utf8.GetBytes(token)) || !DateTimeOffset.TryParse(t.LeaseUntil, out until) || until < DateTimeOffset.UtcNow)
                throw new Exception("处理凭证失效或工单已变化，请等待人工重新安排。");
            result = Text(result, 4000, true);
            if (outputs == null || outputs.Length > 8) throw new Exception("结果文件数量无效。");
            var c = Customer(root, t.CustomerId); var owned = CustomerInbox.PathIn(root, c.Relative).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Each output must resolve under the customer's own folder; the trailing separator
            // keeps a folder such as "A" from matching "AB".
            foreach (var o in outputs) { var p = CustomerInbox.PathIn(root, o); if (!p.StartsWith(owned, StringComparison.OrdinalIgnoreCase) || !File.Exists(p)) throw new Exception("结果文件须存在于本工单对应客户的目录内。"); }
            t.Status = "result_review"; t.Result = result; t.Outputs = outputs;
            // Distinct removes repeated paths before building the dictionary, which would
            // otherwise throw on a duplicate key.
            t.OutputHashes = outputs.Distinct().ToDictionary(delegate (string p) { return p; }, delegate (string p) { return Engine.HashFile(CustomerInbox.PathIn(root, p)); });
            t.LeaseHash = ""; t.LeaseUntil = ""; t.Revision++; Log(t, "assistant", "reported", "助手报告结果，尚待人工确认完成。"); Save(root, t); return t;
            }
        }
        /// <summary>
        /// Completion is allowed only from result_review, and only when every output file still
        /// exists with its reported hash. Sending a ticket back works from result_review,
        /// processing, approved or revision_requested, cancels any lease and requires a comment.
        /// </summary>
        internal static DecisionTicket Finish(string root, string id, int revision, bool complete, string comment)
        {
            using (Lock(root))
            {
            var t = Load(root, id);
            if (t.Revision != revision || !new[] { "result_review", "processing", "approved", "revision_requested" }.Contains(t.Status)) throw new Exception("工单状态已变化，请刷新。");
            if (complete && t.Status != "result_review") throw new Exception("尚未收到结果，不能标记完成。");
            if (complete && (t.OutputHashes == null || t.OutputHashes.Any(delegate (KeyValuePair<string, string> p) { return !File.Exists(CustomerInbox.PathIn(root, p.Key)) || Engine.HashFile(CustomerInbox.PathIn(root, p.Key)) != p.Value; })))
                throw new Exception("结果文件在提交后发生变化，请先要求助手重新整理。");
            t.Status = complete ? "completed" : "revision_requested"; t.Feedback = Text(comment, 3000, !complete); t.LeaseHash = ""; t.LeaseUntil = ""; t.Revision++;
            Log(t, "human", complete ? "completed" : "revise", t.Feedback); Save(root, t); return t;
            }
        }
        /// <summary>
        /// Maps status codes to display labels; an unknown code is shown as it is.
        /// </summary>
        internal static string Status(string value)
        {
            switch (value) { case "pending": return "待我审核"; case "clarify": return "待补充信息"; case "undone": return "已撤销归档"; case "failed": return "需检查"; case "approved": return "已同意 · 待助手接手"; case "processing": return "助手处理中"; case "rejected": return "已拒绝"; case "revision_requested": return "待助手修改"; case "result_review": return "结果待核对"; case "completed": return "已完成"; default: return value; }
        }
    }
    internal sealed class DecisionRow
    {
        internal string Key, Customer, Title, Status;
        internal DecisionTicket Ticket;
        internal CustomerNote Note;
    }

    /// <summary>
    /// Plain data holders with no behaviour; their public field names are the names a serializer
    /// sees.
    /// </summary>
    internal sealed class DesktopUser
    {
        public string id = "", maskedEmail = "", email = "";
        public long registeredAt;
    }
    internal sealed class DesktopSession
    {
        public string token = "";
        public long expiresAt;
        public DesktopUser user;
    }
    internal sealed class DesktopLink
    {
        public string id = "", secret = "", userCode = "", verificationUrl = "";
        public int expiresIn, interval;
    }
    internal sealed class DesktopNativeChallenge
    {
        public string challenge = "";
        public int retryAfter;
        public string message = "";
    }
    internal sealed class DesktopBrowserTicket
    {
        public string url = "";
        public int expiresIn;
    }
    internal sealed class DesktopGrant
    {
        public string status = "", token = "";
        public long expiresAt;
    }
    internal sealed class DesktopProfile
    {
        public DesktopUser user;
        public long expiresAt;
    }
}
