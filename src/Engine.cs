using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace CalraDex
{
    internal sealed class Detection
    {
        public string Exe = "";
        public bool CanInstall;
        public string Detail = "";
    }

    internal sealed class SkillAssessment
    {
        public bool RequiresConsent;
        public bool Downgrade;
        public bool SameContent;
        public string CurrentVersion = "";
    }

    internal sealed class LocalState
    {
        public string Workspace = "";
        public Detection Assistant;
        public bool SkillFilesInstalled;
        public string SkillPath = "";
    }

    internal sealed class PreparedWorkspace
    {
        public LocalState State;
        public bool Created;
        public string Message = "";
    }

    /// <summary>
    /// Local state, the workspace template and the skill the app carries in its product folder,
    /// and the desktop install into the program root.
    /// </summary>
    internal static class Engine
    {
        internal const string SkillName = "galsalia-trade-workbench";
        internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static string programRoot;

        internal static string DataRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galsalia"); } }
        internal static string ProgramRoot { get { return programRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Galsalia"); } }
        internal static string AppDir { get { return Path.Combine(ProgramRoot, "app-0.1.0-preview.37"); } }
        private static string Running { get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); } }
        private static string Product { get { return Path.Combine(Running, "product"); } }
        private static string StatePath { get { return Path.Combine(DataRoot, "state.json"); } }
        private static string SkillRecord { get { return Path.Combine(DataRoot, "skill-installed.json"); } }

        private static string SettingsPath { get { return Path.Combine(DataRoot, "settings.json"); } }

        internal static void SelectProgramRoot(string root) { programRoot = root; }

        private static Dictionary<string, object> Settings()
        {
            return ReadJson(SettingsPath, new Dictionary<string, object>());
        }

        internal static bool Setting(string name, bool fallback)
        {
            object value;
            return Settings().TryGetValue(name, out value) && value is bool ? (bool)value : fallback;
        }

        internal static void SetSetting(string name, object value)
        {
            var settings = Settings();
            settings[name] = value;
            WriteJson(SettingsPath, settings);
        }

        /// <summary>
        /// A random id made once per installation; it identifies no person or machine.
        /// </summary>
        internal static string InstallId
        {
            get
            {
                object value;
                if (Settings().TryGetValue("InstallId", out value)) return (string)value;
                var id = Guid.NewGuid().ToString("N");
                SetSetting("InstallId", id);
                return id;
            }
        }

        /// <summary>
        /// Refuses a path that is a link or junction.
        /// </summary>
        internal static void PlainPath(string path)
        {
            if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new Exception("路径是链接，已停止：" + path);
        }

        internal static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        internal static void WriteJson(string path, object value)
        {
            PlainPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, Json.Serialize(value), Utf8);
            if (File.Exists(path)) File.Delete(path);
            File.Move(temporary, path);
        }

        /// <summary>
        /// The JSON file read as T, or the fallback where there is no file.
        /// </summary>
        internal static T ReadJson<T>(string path, T fallback)
        {
            return File.Exists(path) ? Json.Deserialize<T>(File.ReadAllText(path, Utf8)) : fallback;
        }

        internal static string HashFile(string path)
        {
            using (var stream = File.OpenRead(path)) return Hash(stream);
        }

        private static string Hash(Stream stream)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        internal static void Open(string target)
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }

        internal static LocalState LoadState()
        {
            return ReadJson<LocalState>(StatePath, null);
        }

        private static void SaveState(LocalState state) { WriteJson(StatePath, state); }

        /// <summary>
        /// Brings the recorded skill flag in line with the files actually present.
        /// </summary>
        internal static void ResolveState(LocalState state)
        {
            if (state == null) return;
            bool present = !string.IsNullOrEmpty(state.SkillPath) && File.Exists(Path.Combine(state.SkillPath, "SKILL.md"));
            if (state.SkillFilesInstalled == present) return;
            state.SkillFilesInstalled = present;
            SaveState(state);
        }

        internal static string ProposedWorkspace(string parent)
        {
            return Path.GetFileName(parent.TrimEnd('\\', '/')) == "客户资料" ? parent : Path.Combine(parent, "客户资料");
        }

        internal static bool WorkspaceReady(string workspace)
        {
            return !string.IsNullOrEmpty(workspace) && Directory.Exists(Path.Combine(workspace, "06-我的业务"));
        }

        /// <summary>
        /// Lays the workspace template into the folder; files already there are kept.
        /// </summary>
        private static void Template(string workspace)
        {
            CopyDirectory(Path.Combine(Product, "workspace"), workspace, false);
        }

        private static void CopyDirectory(string source, string target, bool overwrite)
        {
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var destination = Path.Combine(target, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                if (overwrite || !File.Exists(destination)) File.Copy(file, destination, overwrite);
            }
            Directory.CreateDirectory(target);
        }

        internal static PreparedWorkspace Prepare(Detection assistant, string workspace)
        {
            var state = LoadState() ?? new LocalState();
            if (string.IsNullOrEmpty(workspace)) workspace = string.IsNullOrEmpty(state.Workspace) ? ProposedWorkspace(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Galsalia")) : state.Workspace;
            PlainPath(workspace);
            bool created = !WorkspaceReady(workspace);
            Template(workspace);
            state.Workspace = workspace;
            if (assistant != null) state.Assistant = assistant;
            SaveState(state);
            return new PreparedWorkspace { State = state, Created = created, Message = (created ? "已按模板建好客户资料目录：" : "已有资料保持原样，缺少的模板文件已补齐：") + workspace };
        }

        internal static void SelectWorkspace(LocalState state, string workspace)
        {
            if (!string.IsNullOrEmpty(workspace)) { state.Workspace = workspace; SaveState(state); }
            WriteJson(Path.Combine(DataRoot, "customer-workspace.json"), new { Path = state.Workspace });
        }

        internal static Detection Detect()
        {
            var exe = Environment.GetEnvironmentVariable("GALSALIA_ASSISTANT");
            if (string.IsNullOrEmpty(exe)) exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "WorkBuddy", "WorkBuddy.exe");
            if (!File.Exists(exe)) return new Detection { Detail = "未找到 WorkBuddy。可先安装 WorkBuddy，再重新检测。" };
            return new Detection { Exe = exe, CanInstall = true, Detail = "已找到 WorkBuddy：" + exe + "\r\n技能位置：" + SkillTarget() };
        }

        private static string SkillTarget() { return Path.Combine(AssistantRegistration.Profile(), "skills", SkillName); }

        private static string Version(string skillText)
        {
            foreach (var line in skillText.Split('\n'))
                if (line.Trim().StartsWith("version:")) return line.Trim().Substring(8).Trim();
            return "";
        }

        /// <summary>
        /// One hash for a set of files: each relative path (with '/') and its hash, in order.
        /// </summary>
        private static string ContentHash(IEnumerable<KeyValuePair<string, string>> files)
        {
            var text = string.Join("\n", files.Select(p => p.Key.Replace('\\', '/') + ":" + p.Value).OrderBy(x => x, StringComparer.Ordinal));
            return CustomerInbox.Hash(Utf8.GetBytes(text));
        }

        private static string DirectoryHash(string dir)
        {
            return ContentHash(Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => new KeyValuePair<string, string>(f.Substring(dir.Length + 1), HashFile(f))));
        }

        /// <summary>
        /// Compares a skill package with the installed skill. Replacing needs consent when it is a
        /// downgrade or when the installed files are not the ones this app last installed.
        /// </summary>
        private static SkillAssessment Assess(string packageHash, string packageVersion)
        {
            var target = SkillTarget();
            var result = new SkillAssessment();
            if (!File.Exists(Path.Combine(target, "SKILL.md"))) return result;
            var installed = DirectoryHash(target);
            result.CurrentVersion = Version(File.ReadAllText(Path.Combine(target, "SKILL.md"), Utf8));
            result.SameContent = installed == packageHash;
            result.Downgrade = ProductCenterService.Newer(result.CurrentVersion, packageVersion);
            string recorded = "";
            if (File.Exists(SkillRecord)) Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(SkillRecord, Utf8)).TryGetValue("Hash", out recorded);
            result.RequiresConsent = !result.SameContent && (result.Downgrade || installed != recorded);
            return result;
        }

        internal static string CarriedSkillVersion { get { return Version(File.ReadAllText(Path.Combine(Product, "skill", "SKILL.md"), Utf8)); } }

        internal static SkillAssessment InspectSkill(Detection detection)
        {
            return Assess(DirectoryHash(Path.Combine(Product, "skill")), CarriedSkillVersion);
        }

        internal static SkillAssessment AssessStandardSkillPackage(ZipArchive archive, string version)
        {
            var files = new List<KeyValuePair<string, string>>();
            foreach (var entry in archive.Entries.Where(e => e.Name != ""))
                using (var stream = entry.Open()) files.Add(new KeyValuePair<string, string>(entry.FullName, Hash(stream)));
            return Assess(ContentHash(files), version);
        }

        internal static LocalState Install(string workspace, Detection detection, LocalState old, SkillAssessment approved, Action<string> progress)
        {
            var state = old ?? new LocalState();
            if (string.IsNullOrEmpty(state.Workspace)) state.Workspace = workspace;
            progress("正在准备客户资料工作区…");
            PlainPath(state.Workspace);
            Template(state.Workspace);
            state.Assistant = detection;
            SaveState(state);
            if (detection == null || !detection.CanInstall) throw new Exception("未找到 WorkBuddy，技能尚未部署。");
            var assessment = InspectSkill(detection);
            if (assessment.RequiresConsent && approved == null) throw new Exception("已有同名技能，需要确认备份后再替换。");
            var target = SkillTarget();
            if (!assessment.SameContent)
            {
                progress("正在部署技能文件…");
                if (Directory.Exists(target))
                {
                    // The old skill is kept whole outside the skills folder before it is replaced.
                    CopyDirectory(target, Path.Combine(DataRoot, "skill-backups", DateTime.Now.ToString("yyyyMMdd-HHmmss")), true);
                    Directory.Delete(target, true);
                }
                CopyDirectory(Path.Combine(Product, "skill"), target, true);
            }
            WriteJson(SkillRecord, new Dictionary<string, string> { { "Hash", DirectoryHash(target) } });
            state.SkillFilesInstalled = true;
            state.SkillPath = target;
            SaveState(state);
            progress("技能与工作区已就绪。");
            return state;
        }

        /// <summary>
        /// Puts the program into the program root and registers it; returns shortcut warnings.
        /// </summary>
        internal static List<string> InstallDesktop(Action<string> progress)
        {
            if (ProgramFilesAccess.IsRoot(ProgramRoot)) ProgramFilesDeployment.Ensure(progress);
            else EnsureApplicationFiles(progress);
            WriteJson(WindowsIntegration.Record, new InstallRecord { Executable = WindowsIntegration.AppExe });
            progress("正在创建桌面入口…");
            return WindowsIntegration.RepairShortcuts();
        }

        internal static void EnsureApplicationFiles(Action<string> progress)
        {
            progress("正在复制程序文件…");
            if (SamePath(Running, AppDir)) return;
            Directory.CreateDirectory(AppDir);
            foreach (var file in Directory.GetFiles(Running)) File.Copy(file, Path.Combine(AppDir, Path.GetFileName(file)), true);
            CopyDirectory(Product, Path.Combine(AppDir, "product"), true);
        }

        internal static Dictionary<string, string> ProductFileHashes()
        {
            return Directory.GetFiles(Product, "*", SearchOption.AllDirectories).ToDictionary(f => f.Substring(Product.Length + 1).Replace('/', '\\'), HashFile);
        }

        internal static string Prompt(LocalState state, bool real)
        {
            return real
                ? "请使用外贸客户开发工作台技能，在工作区 " + state.Workspace + " 开始真实工作：先读 06-我的业务 中的客户总览，再按我接下来的输入建档或更新客户。"
                : "请使用外贸客户开发工作台技能，打开工作区 " + state.Workspace + " 中的 01-开始实操.html，带我完成第一个练习。";
        }

        internal static string GuidePath(LocalState state)
        {
            return Path.Combine(Product, "workspace", "01-开始实操.html");
        }
    }
}
