/*
 * Keeps the install record, a JSON file under the data root naming the current executable, which
 * shortcut repair reads and updates rewrite. Desktop and start-menu shortcuts are created through
 * the shell's COM object. ProgramFilesAccess resolves the program's folder under the 64-bit or
 * 32-bit Program Files and refuses parents that ordinary users may write to. It also stores
 * per-version receipts of installed files, checks version strings, and runs a program elevated and
 * waits for its exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace CalraDex
{
    internal sealed class InstallRecord
    {
        public string Executable = "";
    }

    internal sealed class ProgramReceipt
    {
        public Dictionary<string, string> Files = new Dictionary<string, string>();
    }

    /// <summary>
    /// The program's registration (the record the uninstaller and updates read) and its shortcuts.
    /// </summary>
    internal static class WindowsIntegration
    {
        /// <summary>
        /// AppExe and Uninstaller are fixed names under the engine's app folder, while the record
        /// may point elsewhere, such as a versioned folder written by Apply.
        /// </summary>
        internal static string AppExe { get { return Path.Combine(Engine.AppDir, "Galsalia.exe"); } }
        internal static string Uninstaller { get { return Path.Combine(Engine.AppDir, "Uninstall.exe"); } }
        internal static string Record { get { return Path.Combine(Engine.DataRoot, "install.json"); } }

        /// <summary>
        /// Both must hold: an executable without a record, or a record without the executable,
        /// counts as not installed.
        /// </summary>
        internal static bool Installed() { return File.Exists(AppExe) && ReadRecord() != null; }

        internal static InstallRecord ReadRecord()
        {
            return Engine.ReadJson<InstallRecord>(Record, null);
        }

        /// <summary>
        /// Writes the desktop and start-menu shortcuts through the Windows shell; what cannot be
        /// written comes back as a warning.
        /// </summary>
        internal static List<string> RepairShortcuts()
        {
            var warnings = new List<string>();
            var record = ReadRecord();
            // Shortcuts follow the record, so after an update they target the versioned
            // executable. Without a record they fall back to AppExe.
            var exe = record == null ? AppExe : record.Executable;
            Type shellType = null;
            object shell = null;
            // The shell object is bound late by ProgID. An unregistered ProgID gives a null type,
            // and a runtime that throws NotImplementedException is treated the same way; both end
            // in a single warning with no shortcuts.
            try { shellType = Type.GetTypeFromProgID("WScript.Shell"); if (shellType != null) shell = Activator.CreateInstance(shellType); }
            catch (NotImplementedException) { }
            if (shell == null) { warnings.Add("此系统不提供 Windows 快捷方式服务，桌面与开始菜单入口未创建。"); return warnings; }
            foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
            {
                var path = Environment.GetFolderPath(folder);
                // GetFolderPath returns an empty string for a folder it does not know. That folder
                // is skipped with a warning, and the other one is still tried.
                if (path == "") { warnings.Add("未找到" + (folder == Environment.SpecialFolder.Programs ? "开始菜单" : "桌面") + "位置，入口未创建。"); continue; }
                try
                {
                    // Both folders get the same link name with the target and "--app" set through
                    // late-bound calls, so a rerun rewrites the same links. A failure is reported
                    // with the folder path, and the loop goes on.
                    object link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { Path.Combine(path, "Galsalia.lnk") });
                    link.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { exe });
                    link.GetType().InvokeMember("Arguments", BindingFlags.SetProperty, null, link, new object[] { "--app" });
                    link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
                }
                catch (Exception error) { warnings.Add(path + "：" + error.Message); }
            }
            // An empty list means both shortcuts were written.
            return warnings;
        }
    }

    /// <summary>
    /// Installs under Program Files through an elevated run of this program.
    /// </summary>
    internal static class ProgramFilesAccess
    {
        internal static bool Elevated { get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); } }

        /// <summary>
        /// The Program Files folder for a kind, "x64" or "x86"; the environment variable names the
        /// folder where the system API gives none.
        /// </summary>
        private static string Folder(string kind)
        {
            var folder = Environment.GetFolderPath(kind == "x86" ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles);
            // Gives an empty string when neither the API nor the variable knows the folder. Root
            // turns that into an error, and IsRoot and Kind treat it as no such root.
            return folder != "" ? folder : Environment.GetEnvironmentVariable(kind == "x86" ? "ProgramFiles(x86)" : "ProgramFiles") ?? "";
        }

        internal static string Root(string kind)
        {
            // Only "x64" and "x86" are accepted, so any other value fails here rather than
            // silently choosing a folder.
            if (kind != "x64" && kind != "x86") throw new Exception("安装类型无效。");
            var folder = Folder(kind);
            if (folder == "") throw new Exception("未找到 Program Files 位置。");
            return Path.Combine(Path.GetFullPath(folder), "Galsalia");
        }

        internal static bool IsRoot(string path)
        {
            foreach (var kind in new[] { "x64", "x86" })
                if (Folder(kind) != "" && Engine.SamePath(path, Root(kind))) return true;
            return false;
        }

        /// <summary>
        /// Anything that is not the 32-bit root, including a path under neither root, is reported
        /// as "x64".
        /// </summary>
        internal static string Kind(string root) { return Folder("x86") != "" && Engine.SamePath(root, Root("x86")) ? "x86" : "x64"; }

        internal static void Plain(string path) { Engine.PlainPath(path); }

        /// <summary>
        /// The parent must exist, be no link, and give ordinary users no right to write into it.
        /// </summary>
        internal static void AssertProtected(string directory)
        {
            if (!Directory.Exists(directory)) throw new Exception("安装位置不存在：" + directory);
            Plain(directory);
            AuthorizationRuleCollection rules;
            // Inherited rules are included along with explicit ones. Identities come back as SIDs
            // so they can be compared with the list below. A platform without ACL support skips
            // the check entirely.
            try { rules = Directory.GetAccessControl(directory).GetAccessRules(true, true, typeof(SecurityIdentifier)); }
            catch (PlatformNotSupportedException) { return; }
            catch (NotImplementedException) { return; }
            // Everyone, the built-in Users group and Authenticated Users count as ordinary users.
            var open = new[] { new SecurityIdentifier(WellKnownSidType.WorldSid, null), new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null) };
            const FileSystemRights write = FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
            // A single Allow rule granting any one of these rights to any one of these groups is
            // enough to refuse. Deny rules and rules for other accounts are not weighed.
            foreach (FileSystemAccessRule rule in rules)
                if (rule.AccessControlType == AccessControlType.Allow && Array.IndexOf(open, rule.IdentityReference) >= 0 && (rule.FileSystemRights & write) != 0)
                    throw new UnauthorizedAccessException("安装位置允许普通用户写入：" + directory);
        }

        internal static void CreateRoot(string root) { Directory.CreateDirectory(root); }

        /// <summary>
        /// One JSON file per version, named after the version, under root\receipts.
        /// </summary>
        private static string ReceiptPath(string root, string version) { return Path.Combine(root, "receipts", version + ".json"); }

        internal static void SaveReceipt(string root, string version, Dictionary<string, string> files)
        {
            Engine.WriteJson(ReceiptPath(root, version), new ProgramReceipt { Files = files });
        }

        internal static ProgramReceipt ReadReceipt(string root, string version)
        {
            // A missing receipt throws from File.ReadAllText rather than giving null.
            return CustomerInbox.Decode<ProgramReceipt>(File.ReadAllText(ReceiptPath(root, version), Engine.Utf8));
        }

        internal static bool ValidVersion(string version)
        {
            // Three dot-separated numbers with an optional lowercase tag and number. "1.2.3" and
            // "0.1.0-preview.37" pass; "1.2", "v1.2.3" and "1.2.3-RC.1" fail.
            return version != null && Regex.IsMatch(version, @"^\d+\.\d+\.\d+(-[a-z]+\.\d+)?$");
        }

        internal static int RunElevated(string exe, string arguments, bool visible)
        {
            // The runas verb works only through shell execution, so nothing can be redirected. A
            // declined elevation prompt makes Process.Start throw.
            using (var process = Process.Start(new ProcessStartInfo(exe, arguments) { Verb = "runas", UseShellExecute = true, WindowStyle = visible ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden }))
            {
                // Blocks the caller until the elevated process ends, then passes its exit code
                // through.
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
