/*
 * Reads a customer workspace folder. WorkspaceFiles resolves paths that must stay inside the root,
 * previews text files, and walks the tree into a snapshot of at most 8000 files, each tagged with
 * a customer name taken from its folder. It also keeps reminders in a JSON file under the root's
 * ".galsalia" folder. WorkspaceClassification turns a snapshot into a list of risks, and
 * WorkspaceMonitor collects file-system events under a lock until Drain takes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalraDex
{
    internal sealed class WorkspaceFile
    {
        public string Customer = "";
        public string Relative = "";
    }

    internal sealed class WorkspaceSnapshot
    {
        public List<WorkspaceFile> Files = new List<WorkspaceFile>();
        /// <summary>
        /// Limited is set when the file cap was hit, and Skipped counts folders that could not be
        /// listed.
        /// </summary>
        public bool Limited;
        public int Skipped;
    }

    internal sealed class WorkspaceChange
    {
        public string Kind = "";
        public string Relative = "";
        public DateTime At;
    }

    internal sealed class WorkspaceReminder
    {
        public string Id = "";
        public string Title = "";
        public string Customer = "";
        public string Due = "";
        public bool Done;
    }

    internal sealed class WorkspaceRisk
    {
        public string Kind = "";
    }

    internal static class WorkspaceFiles
    {
        private const int MaxFiles = 8000;

        /// <summary>
        /// Resolves a relative path under the root and refuses one that leaves it.
        /// </summary>
        internal static string Inside(string root, string relative)
        {
            // Path.Combine returns the second part alone when it is absolute, so absolute or
            // ".."-laden relative paths are caught by the prefix test below.
            var full = Path.GetFullPath(Path.Combine(root, relative));
            // The separator added to the prefix keeps a sibling such as C:\ws2 from passing for
            // root C:\ws. The comparison ignores case.
            var prefix = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new Exception("路径不在当前工作区内。");
            Engine.PlainPath(full);
            return full;
        }

        internal static string Preview(string root, string relative)
        {
            var path = CustomerInbox.PathIn(root, relative);
            // A folder previews as its entry names, one per line, without recursing.
            if (Directory.Exists(path)) return string.Join("\r\n", Directory.GetFileSystemEntries(path).Select(Path.GetFileName));
            // The extension test ignores case. Any other type, including a file with no extension,
            // gets a message naming the file instead of its contents.
            if (!new[] { ".md", ".txt", ".csv", ".eml", ".json", ".html" }.Contains(Path.GetExtension(path).ToLowerInvariant()))
                return "此类文件不提供文字预览，可打开所在文件夹查看：" + Path.GetFileName(path);
            var text = File.ReadAllText(path, Engine.Utf8);
            // Long text is cut to its first 20000 characters plus a line holding an ellipsis, so a
            // 25000-character file shows 20000.
            return text.Length > 20000 ? text.Substring(0, 20000) + "\r\n…" : text;
        }

        internal static WorkspaceSnapshot Scan(string root)
        {
            var snapshot = new WorkspaceSnapshot();
            // A stack makes the walk depth-first without recursion.
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0 && !snapshot.Limited)
            {
                var dir = pending.Pop();
                // A folder that cannot be listed adds one to Skipped. If only its file listing
                // fails, the subfolders already pushed are still walked.
                try
                {
                    foreach (var child in Directory.GetDirectories(dir))
                        if (!Path.GetFileName(child).StartsWith(".")) pending.Push(child);
                    foreach (var file in Directory.GetFiles(dir))
                    {
                        // Once 8000 files are collected, Limited ends both this loop and the outer
                        // one, so the rest of the tree is not read.
                        if (snapshot.Files.Count >= MaxFiles) { snapshot.Limited = true; break; }
                        // Assumes every file path begins with root exactly as written. Trimming a
                        // trailing separator first makes the +1 skip exactly one separator.
                        var relative = file.Substring(root.TrimEnd('\\', '/').Length + 1);
                        var parts = relative.Split('\\', '/');
                        // "06-我的业务\A\x.md" gives customer "A", and "notes\x.md" gives "notes".
                        // "06-我的业务\x.md" gives "06-我的业务", and a file directly under root gives
                        // "公共资料".
                        snapshot.Files.Add(new WorkspaceFile { Relative = relative, Customer = parts.Length > 2 && parts[0] == "06-我的业务" ? parts[1] : parts.Length > 1 ? parts[0] : "公共资料" });
                    }
                }
                catch (UnauthorizedAccessException) { snapshot.Skipped++; }
                catch (IOException) { snapshot.Skipped++; }
            }
            return snapshot;
        }

        private static string RemindersPath(string root) { return CustomerInbox.PathIn(root, ".galsalia\\reminders.json"); }

        internal static List<WorkspaceReminder> ReadReminders(string root)
        {
            // The ?? turns a null read result into an empty list, so callers can always add to it.
            return Engine.ReadJson(RemindersPath(root), new List<WorkspaceReminder>()) ?? new List<WorkspaceReminder>();
        }

        internal static void SaveReminders(string root, List<WorkspaceReminder> reminders)
        {
            Engine.WriteJson(RemindersPath(root), reminders);
        }
    }

    /// <summary>
    /// Collects file changes under a workspace for the window's timer to drain.
    /// </summary>
    internal sealed class WorkspaceMonitor : IDisposable
    {
        private readonly FileSystemWatcher watcher;
        private readonly List<WorkspaceChange> queue = new List<WorkspaceChange>();
        private readonly string root;

        internal WorkspaceMonitor(string root)
        {
            // The root is stored without a trailing separator so that Substring(root.Length + 1)
            // in Changed skips exactly one separator.
            this.root = root.TrimEnd('\\', '/');
            watcher = new FileSystemWatcher(root) { IncludeSubdirectories = true };
            watcher.Created += Changed;
            watcher.Changed += Changed;
            watcher.Deleted += Changed;
            watcher.Renamed += Changed;
            watcher.EnableRaisingEvents = true;
        }

        internal bool Dirty { get; private set; }
        internal DateTime LastEvent { get; private set; }

        /// <summary>
        /// Watcher events arrive on thread-pool threads, so the queue and flags change only under
        /// the lock that Drain also takes. For a rename, FullPath is the new name and the kind is
        /// "renamed".
        /// </summary>
        private void Changed(object sender, FileSystemEventArgs e)
        {
            lock (queue)
            {
                // An event for the root itself has no relative part and is stored as an empty
                // string.
                var relative = e.FullPath.Length > root.Length ? e.FullPath.Substring(root.Length + 1) : "";
                queue.Add(new WorkspaceChange { Kind = e.ChangeType.ToString().ToLowerInvariant(), Relative = relative, At = DateTime.Now });
                LastEvent = DateTime.Now;
                Dirty = true;
            }
        }

        internal List<WorkspaceChange> Drain()
        {
            lock (queue)
            {
                // Copying and clearing under one lock hands each event out exactly once, in this
                // batch or the next.
                var result = queue.ToList();
                queue.Clear();
                Dirty = false;
                return result;
            }
        }

        /// <summary>
        /// Disposing the watcher stops new events; changes already queued stay until drained.
        /// </summary>
        public void Dispose() { watcher.Dispose(); }
    }

    internal static class WorkspaceClassification
    {
        /// <summary>
        /// Replaces the risks with what the snapshot shows: a missing framework folder, a missing
        /// customer overview, and customer folders without a state card.
        /// </summary>
        internal static void Apply(WorkspaceSnapshot snapshot, List<WorkspaceRisk> risks)
        {
            // Risks are rebuilt on every call, so a risk disappears as soon as a later snapshot no
            // longer shows it.
            risks.Clear();
            var business = snapshot.Files.Where(f => f.Relative.StartsWith("06-我的业务")).ToList();
            // With no business files no other check runs, so only the framework risk is reported.
            if (business.Count == 0) { risks.Add(new WorkspaceRisk { Kind = "framework" }); return; }
            // The overview file counts at any depth under the business folder, matched by exact
            // name.
            if (!business.Any(f => Path.GetFileName(f.Relative) == "00-客户总览.md")) risks.Add(new WorkspaceRisk { Kind = "customer-list" });
            // Files lying directly in the business folder carry its own name as customer and are
            // left out. Each remaining customer without a file whose name contains "状态卡" adds one
            // risk that does not name the customer, so two such folders give two identical
            // entries.
            foreach (var customer in business.GroupBy(f => f.Customer).Where(g => g.Key != "公共资料" && g.Key != "06-我的业务"))
                if (!customer.Any(f => Path.GetFileName(f.Relative).Contains("状态卡"))) risks.Add(new WorkspaceRisk { Kind = "customer-folder" });
        }
    }
}
