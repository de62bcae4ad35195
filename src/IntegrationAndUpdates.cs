/*
 * Installs and checks the program files through an elevated helper process, and runs an update
 * behind a progress window before watching the new build start. Ensure calls FilesReady, which
 * compares a saved receipt of relative paths and hashes with freshly computed ones. If they
 * differ, Ensure relaunches this executable elevated with --program-files-install, and
 * HandleWorker in that process writes the files, saves the receipt and adopts older versions whose
 * hashes match an embedded list. After an update, StartAndMonitor uses the journal's
 * awaiting-start status to decide whether to roll back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CalraDex
{
    internal static class ProgramFilesDeployment
    {
        /// <summary>
        /// Returns false only when the first argument is not the worker switch, so the caller
        /// carries on normally. Otherwise the result goes into Environment.ExitCode: 10 for a wrong
        /// argument count or a non-elevated process, 12 for access denied, 11 for any other failure
        /// and 0 on success.
        /// </summary>
        internal static bool HandleWorker(string[] args)
        {
            if (args.Length == 0 || args[0] != "--program-files-install") return false;
            if (args.Length != 2 || !ProgramFilesAccess.Elevated) { Environment.ExitCode = 10; return true; }
            try {
                string root = ProgramFilesAccess.Root(args[1]);
                ProgramFilesAccess.AssertProtected(Path.GetDirectoryName(root));
                ProgramFilesAccess.Plain(root); ProgramFilesAccess.CreateRoot(root); Engine.SelectProgramRoot(root);
                Engine.EnsureApplicationFiles(delegate(string unused) {});
                // This must be built exactly as in FilesReady, or the receipt saved here could
                // never pass that later check.
                var expected = ExpectedFiles("0.1.0-preview.37", Engine.HashFile(Assembly.GetExecutingAssembly().Location), "21230ca6b2f93aeb057abc002f1ea408730947dbf38d76695a47828e65c09905", "13d8394edae8f681ed54606d4334c22a441cc6d394132741c132cb16bc3a6127", Engine.ProductFileHashes());
                ProgramFilesAccess.SaveReceipt(root, "0.1.0-preview.37", expected);
                // A failure while adopting older versions still yields exit code 11, even though
                // the current receipt is already saved.
                AdoptKnownVersions(root);
                Environment.ExitCode = 0;
            } catch (UnauthorizedAccessException) { Environment.ExitCode = 12; }
            catch { Environment.ExitCode = 11; }
            return true;
        }
        /// <summary>
        /// Keys are relative to the program root. For version 1.2 the executable key is
        /// app-1.2\Galsalia.exe, and a product entry lib\a.dll becomes app-1.2\product\lib\a.dll; a
        /// duplicate product key makes Add throw.
        /// </summary>
        internal static Dictionary<string,string> ExpectedFiles(string version, string exe, string uninstall, string payload, Dictionary<string,string> product)
        {
            string prefix = "app-" + version + "\\";
            var values = new Dictionary<string,string>{ {prefix + "Galsalia.exe", exe}, {prefix + "Uninstall.exe", uninstall}, {prefix + "product.zip", payload} };
            foreach (var item in product) values.Add(prefix + "product\\" + item.Key, item.Value);
            return values;
        }
        private static void AdoptKnownVersions(string root)
        {
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("known-program-files.json"))
            using (StreamReader reader = new StreamReader(input, Engine.Utf8)) {
                var historical = new JavaScriptSerializer().Deserialize<Dictionary<string, KnownProgramVersion>>(reader.ReadToEnd());
                foreach (var pair in historical) {
                    if (!ProgramFilesAccess.ValidVersion(pair.Key) || pair.Key == "0.1.0-preview.37") continue;
                    string directory = Path.Combine(root, "app-" + pair.Key), exe = Path.Combine(directory, "Galsalia.exe"), uninstall = Path.Combine(directory, "Uninstall.exe");
                    if (!File.Exists(exe) || !File.Exists(uninstall)) continue;
                    ProgramFilesAccess.Plain(exe); ProgramFilesAccess.Plain(uninstall);
                    // A receipt is written only when the executable and the uninstaller both match
                    // their listed hashes; the payload and product hashes are copied from the list
                    // without checking those files.
                    if (Engine.HashFile(exe) != pair.Value.ExeSha || Engine.HashFile(uninstall) != pair.Value.UninstallerSha) continue;
                    ProgramFilesAccess.SaveReceipt(root, pair.Key, ExpectedFiles(pair.Key, pair.Value.ExeSha, pair.Value.UninstallerSha, pair.Value.PayloadSha, pair.Value.ProductFiles));
                }
            }
        }
        internal static bool FilesReady()
        {
            // Any exception, such as a missing or unreadable receipt, counts as not ready.
            try {
                var receipt = ProgramFilesAccess.ReadReceipt(Engine.ProgramRoot, "0.1.0-preview.37");
                var expected = ExpectedFiles("0.1.0-preview.37", Engine.HashFile(Assembly.GetExecutingAssembly().Location), "21230ca6b2f93aeb057abc002f1ea408730947dbf38d76695a47828e65c09905", "13d8394edae8f681ed54606d4334c22a441cc6d394132741c132cb16bc3a6127", Engine.ProductFileHashes());
                // Equal counts plus every expected key being present means the receipt holds
                // exactly the expected entries.
                if (receipt.Files.Count != expected.Count) return false;
                foreach (var item in expected) { string hash; if (!receipt.Files.TryGetValue(item.Key, out hash) || hash != item.Value) return false;
                    // Each file is rehashed from disk, so a matching receipt over changed files
                    // still fails.
                    string file = Path.Combine(Engine.ProgramRoot, item.Key); Engine.PlainPath(file); if (!File.Exists(file) || Engine.HashFile(file) != hash) return false; }
                return true;
            } catch { return false; }
        }
        internal static void Ensure(Action<string> progress)
        {
            if (FilesReady()) return;
            progress("正在安装程序文件，请完成 Windows 授权…");
            // Success is judged afterwards only by rechecking the files, not by the worker's exit
            // code.
            ProgramFilesAccess.RunElevated(Assembly.GetExecutingAssembly().Location, "--program-files-install " + ProgramFilesAccess.Kind(Engine.ProgramRoot), false);
            if (!FilesReady()) throw new Exception("程序文件尚未完成校验，请重新运行安装程序。客户资料已保留。");
        }
    }
    internal sealed class UpdateProgressWindow : MonitorForm
    {
        internal string LaunchPath;
        /// <summary>
        /// While true, the FormClosing handler cancels every close attempt.
        /// </summary>
        private bool working;
        internal UpdateProgressWindow(string manifest)
        {
            LaunchPath = ""; working = true;
            Text = "更新 Galsalia · 0.1.0-preview.37"; ClientSize = new Size(580,245); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            BackColor = Brand.Canvas; ForeColor = Brand.Ink; AutoScaleMode = AutoScaleMode.None; Font = new Font("Microsoft YaHei UI", 13.333333f, FontStyle.Regular, GraphicsUnit.Pixel);
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch {}
            Controls.Add(new Label { Text = "正在更新 Galsalia。", Font = new Font(Font.FontFamily, 30.666666f, FontStyle.Bold, GraphicsUnit.Pixel), Location = new Point(36,42), Size = new Size(510,48) });
            Controls.Add(new Label { Text = "保留原安装位置和客户资料，即将重新打开。", ForeColor = Brand.Muted, Location = new Point(38,110), Size = new Size(500,30) });
            Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, Location = new Point(38,173), Size = new Size(500,6) });
            ScaleDisplay(WindowDpi()/96f);
            FormClosing += delegate(object s, FormClosingEventArgs e){ if(working) e.Cancel=true; };
            Shown += async delegate {
                // Apply runs on a pool thread so the marquee keeps moving. On failure, LaunchPath
                // falls back to the recorded executable. The finally block clears working before
                // Close, so that close is not cancelled.
                try { LaunchPath = await Task.Run<string>(delegate { return ApplicationUpdates.Apply(manifest); }); }
                catch(Exception ex) { MessageBox.Show(this,"本次更新未完成，原版本和客户资料已保留。\r\n"+ex.Message,"Galsalia",MessageBoxButtons.OK,MessageBoxIcon.Information); var previous=WindowsIntegration.ReadRecord(); LaunchPath=previous==null?"":previous.Executable;
                } finally { working=false; Close(); } };
        }
        /// <summary>
        /// Polls the journal every 200 ms for up to 150 rounds, about 30 seconds, and returns as
        /// soon as it is no longer awaiting-start. The loop ends early if the new process exits. If
        /// the journal is still pending, the process is asked to close, given 3 seconds, rechecked
        /// and then killed; the start is then recovered and the recorded executable relaunched.
        /// </summary>
        internal static void StartAndMonitor(string executable)
        {
            if (String.IsNullOrEmpty(executable)) return;
            try {
                using (Process process = Process.Start(new ProcessStartInfo(executable, "--app") { UseShellExecute = false })) {
                    for (int i = 0; i < 150; i++) { Thread.Sleep(200); if (!Pending()) return; if (process.HasExited) break; }
                    if (!Pending()) return;
                    if (!process.HasExited) { process.CloseMainWindow(); if (!process.WaitForExit(3000)) { if (!Pending()) return; process.Kill(); process.WaitForExit(3000); } }
                    ApplicationUpdates.RecoverFailedStart();
                    var record = WindowsIntegration.ReadRecord(); if (record != null) Process.Start(new ProcessStartInfo(record.Executable, "--app") { UseShellExecute = false });
                    MessageBox.Show("新版启动未完成，已恢复原版本入口。客户资料不受影响。", "Galsalia");
                }
            } catch (Exception ex) {
                // Recovery runs only if the journal still says awaiting-start, and its own errors
                // are swallowed so the message is still shown.
                if (Pending()) { try { ApplicationUpdates.RecoverFailedStart(); var record = WindowsIntegration.ReadRecord(); if (record != null) Process.Start(new ProcessStartInfo(record.Executable, "--app") { UseShellExecute = false }); } catch {} }
                MessageBox.Show("请从桌面重新打开 Galsalia。\r\n" + ex.Message, "Galsalia");
            }
        }
        private static bool Pending()
        {
            // A missing or unparsable journal counts as not pending, which makes StartAndMonitor
            // stop watching.
            try { var item = new JavaScriptSerializer().Deserialize<UpdateTransaction>(File.ReadAllText(ApplicationUpdates.Journal, Engine.Utf8)); return item.Status == "awaiting-start"; } catch { return false; }
        }
    }
}
