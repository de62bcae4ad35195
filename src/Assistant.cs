using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalraDex
{
    internal sealed class AssistantReceipt
    {
        public string Backup = "";
        public string At = "";
    }

    internal sealed class AssistantSetup
    {
        public string State = "";
        public string Message = "";
        public AssistantReceipt Receipt;
        public string ConfigPath = "";
        public string Path = "";
        public string[] ManagedFiles = new string[0];
    }

    internal sealed class AssistantConflict : Exception
    {
        internal AssistantConflict(string hash, string previousWorkspace) : base("已有指向其他工作区的 Galsalia 连接。")
        {
            Hash = hash;
            PreviousWorkspace = previousWorkspace;
        }

        internal string Hash { get; private set; }
        internal string PreviousWorkspace { get; private set; }
    }

    /// <summary>
    /// Keeps this program's connector entry in the assistant's MCP configuration, leaving every
    /// other entry as it was and backing the file up before each change.
    /// </summary>
    internal static class AssistantRegistration
    {
        private const string Name = "galsalia-customer-inbox";

        /// <summary>
        /// The assistant's per-user folder, under %USERPROFILE% where that is set.
        /// </summary>
        internal static string Profile() { return Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".workbuddy"); }

        private static string ConfigPath(string profile) { return Path.Combine(profile, "mcp.json"); }

        private static Dictionary<string, object> Read(string path)
        {
            return Engine.ReadJson(path, new Dictionary<string, object>()) ?? new Dictionary<string, object>();
        }

        private static Dictionary<string, object> Servers(Dictionary<string, object> config)
        {
            object value;
            var servers = config.TryGetValue("mcpServers", out value) ? value as Dictionary<string, object> : null;
            if (servers == null) config["mcpServers"] = servers = new Dictionary<string, object>();
            return servers;
        }

        private static Dictionary<string, object> Entry(Dictionary<string, object> config)
        {
            object value;
            return Servers(config).TryGetValue(Name, out value) ? value as Dictionary<string, object> : null;
        }

        private static string Workspace(Dictionary<string, object> entry)
        {
            object value;
            var args = entry.TryGetValue("args", out value) ? (value as IEnumerable ?? new object[0]).Cast<object>().Select(Convert.ToString).ToList() : new List<string>();
            int at = args.IndexOf("--workspace");
            return at >= 0 && at + 1 < args.Count ? args[at + 1] : "";
        }

        private static string Hash(object entry) { return CustomerInbox.Hash(Engine.Utf8.GetBytes(CustomerInbox.Serialize(entry))); }

        internal static AssistantReceipt Receipt(string dataRoot)
        {
            var path = Path.Combine(dataRoot, "assistant-receipt.json");
            return Engine.ReadJson<AssistantReceipt>(path, null);
        }

        internal static AssistantSetup Inspect(string root, string appPath, string profile = null, string dataRoot = null)
        {
            var path = ConfigPath(profile ?? Profile());
            var setup = new AssistantSetup { ConfigPath = path, Path = path, Receipt = Receipt(dataRoot ?? Engine.DataRoot) };
            var entry = Entry(Read(path));
            if (entry == null) { setup.State = "unprepared"; setup.Message = "连接未准备。"; return setup; }
            var workspace = Workspace(entry);
            object command, disabled;
            entry.TryGetValue("command", out command);
            if (Engine.SamePath(workspace, root)) setup.ManagedFiles = new[] { path };
            if (entry.TryGetValue("disabled", out disabled) && true.Equals(disabled)) setup.State = "disabled";
            else if (setup.ManagedFiles.Length > 0 && Engine.SamePath(Convert.ToString(command), appPath)) setup.State = "ready";
            else
            {
                setup.State = "repair";
                setup.Message = setup.ManagedFiles.Length > 0 ? "连接指向的程序已变化：" + command : "连接指向其他工作区：" + workspace;
            }
            return setup;
        }

        private static string Backup(string path, string dataRoot)
        {
            if (!File.Exists(path)) return "";
            var backup = Path.Combine(dataRoot, "assistant-backups", "mcp-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(backup));
            File.Copy(path, backup);
            return backup;
        }

        /// <summary>
        /// An entry for another workspace is replaced only when expectedHash names it, as given by
        /// the AssistantConflict of an earlier call.
        /// </summary>
        internal static AssistantReceipt Prepare(string root, string exe, string profile, string dataRoot, string expectedHash)
        {
            root = CustomerInbox.Root(root);
            var path = ConfigPath(profile);
            var config = Read(path);
            var existing = Entry(config);
            if (existing != null && !Engine.SamePath(Workspace(existing), root) && Hash(existing) != expectedHash)
                throw new AssistantConflict(Hash(existing), Workspace(existing));
            var entry = CustomerInbox.Decode<Dictionary<string, Dictionary<string, Dictionary<string, object>>>>(CustomerInbox.Serialize(CustomerInboxBridge.Configuration(root)))["mcpServers"][Name];
            entry["command"] = exe;
            var receipt = new AssistantReceipt { Backup = Backup(path, dataRoot), At = DateTimeOffset.UtcNow.ToString("o") };
            Servers(config)[Name] = entry;
            Engine.WriteJson(path, config);
            Engine.WriteJson(Path.Combine(dataRoot, "assistant-receipt.json"), receipt);
            return receipt;
        }

        private static bool Remove(string profile, string dataRoot, Func<Dictionary<string, object>, bool> match)
        {
            var path = ConfigPath(profile);
            var config = Read(path);
            var entry = Entry(config);
            if (entry == null || !match(entry)) return false;
            Backup(path, dataRoot);
            Servers(config).Remove(Name);
            Engine.WriteJson(path, config);
            return true;
        }

        internal static void Unlink(string root)
        {
            if (!Remove(Profile(), Engine.DataRoot, entry => Engine.SamePath(Workspace(entry), root))) throw new Exception("当前工作区没有需要删除的助手配置。");
        }

        internal static string Disconnect(string profile, string dataRoot)
        {
            return Remove(profile, dataRoot, entry => true) ? "" : "当前没有 Galsalia 的助手连接。";
        }
    }

    /// <summary>
    /// The connector records here that an assistant initialized it for this workspace.
    /// </summary>
    internal static class AssistantPresence
    {
        private static string PathOf(string root) { return CustomerInbox.PathIn(root, ".galsalia\\assistant-presence.json"); }

        internal static string Start(string root, string client)
        {
            var id = Guid.NewGuid().ToString("N");
            Engine.WriteJson(PathOf(root), new Dictionary<string, object> { { "Id", id }, { "Client", client }, { "At", DateTimeOffset.UtcNow.ToString("o") }, { "Active", true } });
            return id;
        }

        internal static void End(string root, string id)
        {
            var path = PathOf(root);
            if (id == "" || !File.Exists(path)) return;
            var record = CustomerInbox.Decode<Dictionary<string, object>>(File.ReadAllText(path, Engine.Utf8));
            if ((string)record["Id"] != id) return;
            record["Active"] = false;
            Engine.WriteJson(path, record);
        }

        internal static bool Responded(string root, AssistantReceipt receipt)
        {
            var path = PathOf(root);
            if (receipt == null || !File.Exists(path)) return false;
            var record = CustomerInbox.Decode<Dictionary<string, object>>(File.ReadAllText(path, Engine.Utf8));
            return DateTimeOffset.Parse((string)record["At"]) >= DateTimeOffset.Parse(receipt.At);
        }
    }
}
