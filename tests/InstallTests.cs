/*
 * Drives install, uninstall, update and tray behaviour end to end inside a per-test Sandbox,
 * launching built executables under mono through Run and checking only their exit codes. The
 * update tests point the program at a ServiceStandIn that serves a release built from this test
 * assembly. They then walk the manifest through VerifyEnvelope, Prepare, StageAsync, Apply and
 * ConfirmStartup in that order, and each step depends on files the previous one wrote. The
 * rollback test skips running an update and instead writes a journal left in the awaiting-start
 * state. The class is in the home collection because Sandbox and these tests change process-wide
 * environment variables.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CalraDex.Tests
{
    /// <summary>
    /// Install, uninstall, updates, the Program Files worker and the tray.
    /// </summary>
    [Collection("home")]
    public class InstallTests
    {
        /// <summary>
        /// Starts the executable under mono, waits for it to exit and returns its exit code. Output
        /// is not captured, so a test can only judge the result by that code. Only the executable
        /// path is quoted, which keeps a temp path with spaces intact; the arguments are appended
        /// as they are.
        /// </summary>
        static int Run(string exe, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void TheAppAloneIsInstalledThenUninstalledKeepingTheWorkspace()
        {
            using (var box = new Sandbox())
            {
                // The empty delegate discards progress callbacks. A desktop-only install is
                // expected to return at least one warning and to leave no saved state until
                // Prepare runs below.
                var warnings = Engine.InstallDesktop(delegate { });
                Assert.NotEmpty(warnings);
                Assert.True(WindowsIntegration.Installed());
                Assert.Null(Engine.LoadState());
                Assert.True(File.Exists(Path.Combine(Engine.AppDir, "product", "skill", "SKILL.md")));
                // State is created against the sandbox workspace before uninstalling, so the last
                // assertion can show that uninstall removes the app directory and the install
                // record but leaves both the workspace files and the state.
                Engine.Prepare(null, box.Workspace);
                // The uninstaller is told to wait for process 999999, a pid the test assumes is
                // not running, so it can go ahead at once; 0 is the expected exit code.
                Assert.Equal(0, Run(WindowsIntegration.Uninstaller, "--wait-for-pid 999999"));
                Assert.False(Directory.Exists(Engine.AppDir));
                Assert.Null(WindowsIntegration.ReadRecord());
                Assert.True(File.Exists(Path.Combine(box.CustomerDir, "02-客户状态卡.md")) && Engine.LoadState() != null);
            }
        }

        [Fact]
        public void ASignedReleaseIsPreparedAppliedAndConfirmed()
        {
            using (var box = new Sandbox())
            {
                var release = Directory.CreateDirectory(Path.Combine(box.Home, "release")).FullName;
                File.Copy(typeof(Engine).Assembly.Location, Path.Combine(release, "Galsalia.exe"));
                using (new ServiceStandIn("--release \"" + release + "\" 0.1.0-preview.38 38"))
                {
                    // An existing install record pointing at an old executable gives Apply a
                    // record to overwrite.
                    Engine.WriteJson(WindowsIntegration.Record, new InstallRecord { Executable = "old/Galsalia.exe" });
                    var document = ApplicationUpdates.ReadManifest();
                    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // VerifyEnvelope takes the currently installed release number and the time.
                    // With 38 already installed it returns null, meaning nothing newer; with 37 it
                    // returns the release 38 entry.
                    Assert.Null(ApplicationUpdates.VerifyEnvelope(document, ApplicationUpdates.PublicKey, 38, now));
                    var next = ApplicationUpdates.VerifyEnvelope(document, ApplicationUpdates.PublicKey, 37, now);
                    Assert.Equal("0.1.0-preview.38", next.Version);
                    int percent = 0;
                    // Prepare reports progress through the callback, and the test checks only that
                    // the last value reported is 100.
                    ApplicationUpdates.Prepare(document, next, p => percent = p, default(System.Threading.CancellationToken));
                    Assert.Equal(100, percent);
                    // Staging must come after Prepare and before Apply. Apply reads the staged
                    // manifest and returns the launched path, which must be the same path it
                    // writes into the install record.
                    ApplicationUpdates.StageAsync().Wait();
                    Assert.True(File.Exists(ApplicationUpdates.StagedHelper));
                    var launched = ApplicationUpdates.Apply(ApplicationUpdates.StagedManifest);
                    Assert.Equal(launched, WindowsIntegration.ReadRecord().Executable);
                    Assert.Contains("app-0.1.0-preview.38", launched);
                    // The new version confirms its own start; this process stands in for it.
                    var journal = CustomerInbox.Decode<UpdateTransaction>(File.ReadAllText(ApplicationUpdates.Journal));
                    // The journal's Next is rewritten to this process's own assembly before
                    // ConfirmStartup is called. The returned version string and the stored release
                    // notes then show that the transaction completed.
                    journal.Next = typeof(Engine).Assembly.Location;
                    Engine.WriteJson(ApplicationUpdates.Journal, journal);
                    Assert.Contains("0.1.0-preview.38", ApplicationUpdates.ConfirmStartup());
                    Assert.Equal(next.Notes, ApplicationUpdates.LastReleaseNotes());
                }
            }
        }

        [Fact]
        public void AFailedStartGoesBackToThePreviousVersion()
        {
            using (var box = new Sandbox())
            {
                // The record already points at the new executable, and the journal is still
                // awaiting-start with the old path as Previous. This is the state left when an
                // updated version never confirmed its start.
                Engine.WriteJson(WindowsIntegration.Record, new InstallRecord { Executable = "new/Galsalia.exe" });
                Engine.WriteJson(ApplicationUpdates.Journal, new UpdateTransaction { Status = "awaiting-start", Version = "0.1.0-preview.38", Previous = "old/Galsalia.exe", Next = "new/Galsalia.exe" });
                // ConfirmStartup called from this process confirms nothing and returns an empty
                // string. RecoverFailedStart then puts Previous back into the record and marks the
                // journal rolled-back.
                Assert.Equal("", ApplicationUpdates.ConfirmStartup());
                ApplicationUpdates.RecoverFailedStart();
                Assert.Equal("old/Galsalia.exe", WindowsIntegration.ReadRecord().Executable);
                Assert.Contains("rolled-back", File.ReadAllText(ApplicationUpdates.Journal));
            }
        }

        [Fact]
        public void TamperedExpiredOrMissingReleasesAreRefused()
        {
            using (var box = new Sandbox())
            {
                var release = Directory.CreateDirectory(Path.Combine(box.Home, "release")).FullName;
                File.WriteAllText(Path.Combine(release, "Galsalia.exe"), "x");
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                using (new ServiceStandIn()) Assert.Null(ApplicationUpdates.ReadManifest());
                // With --expired, VerifyEnvelope must throw an Exception whose message contains
                // the expected Chinese wording.
                using (new ServiceStandIn("--release \"" + release + "\" 0.1.0-preview.38 38 --expired"))
                    Assert.Contains("过期", Assert.Throws<Exception>(() => ApplicationUpdates.VerifyEnvelope(ApplicationUpdates.ReadManifest(), ApplicationUpdates.PublicKey, 37, now)).Message);
                using (new ServiceStandIn("--release \"" + release + "\" 0.1.0-preview.38 38 --tamper"))
                {
                    var document = ApplicationUpdates.ReadManifest();
                    // The forged envelope keeps the real payload but swaps in a signature of 256
                    // zero bytes, so only the signature check can reject it.
                    var envelope = CustomerInbox.Decode<System.Collections.Generic.Dictionary<string, string>>(document);
                    var forged = CustomerInbox.Serialize(new { payload = envelope["payload"], signature = Convert.ToBase64String(new byte[256]) });
                    Assert.Contains("签名", Assert.Throws<Exception>(() => ApplicationUpdates.VerifyEnvelope(forged, ApplicationUpdates.PublicKey, 37, now)).Message);
                    // The untouched envelope still verifies under --tamper, so the refusal has to
                    // come from Prepare checking the package. No package.zip may remain in the
                    // stage directory afterwards.
                    var next = ApplicationUpdates.VerifyEnvelope(document, ApplicationUpdates.PublicKey, 37, now);
                    Assert.Contains("校验未通过", Assert.Throws<Exception>(() => ApplicationUpdates.Prepare(document, next, delegate { }, default(System.Threading.CancellationToken))).Message);
                    Assert.False(File.Exists(Path.Combine(ApplicationUpdates.StageDirectory, "package.zip")));
                }
            }
        }

        [Fact]
        public void TheProgramFilesWorkerAnswersWithItsExitCodes()
        {
            using (var box = new Sandbox())
            {
                var exe = typeof(Engine).Assembly.Location;
                // ProgramFiles is redirected into the sandbox so the worker writes there. It is
                // cleared at the end because the variable is process-wide.
                Environment.SetEnvironmentVariable("ProgramFiles", Directory.CreateDirectory(Path.Combine(box.Home, "pf")).FullName);
                // The worker's exit codes are pinned here: 10 when no architecture is given, 11
                // for arm, and 0 for x64.
                Assert.Equal(10, Run(exe, "--program-files-install"));
                Assert.Equal(11, Run(exe, "--program-files-install arm"));
                Assert.Equal(0, Run(exe, "--program-files-install x64"));
                // The receipt for version 37 keys each file by its path under the root, using a
                // backslash separator. The hash stored for the executable must equal the hash of
                // the assembly that ran.
                var receipt = ProgramFilesAccess.ReadReceipt(ProgramFilesAccess.Root("x64"), "0.1.0-preview.37");
                Assert.Equal(Engine.HashFile(exe), receipt.Files["app-0.1.0-preview.37\\Galsalia.exe"]);
                Environment.SetEnvironmentVariable("ProgramFiles", null);
            }
        }

        [Fact]
        public void ClosingHidesToTheTrayWhoseMenuOpensUpdatesAndExits()
        {
            using (var box = new Sandbox())
            {
                Engine.Prepare(null, box.Workspace);
                // Closing must only hide the window, not dispose it, so the tray can bring it
                // back.
                var window = new MainWindow(true);
                window.Show();
                Application.DoEvents();
                window.Close();
                Assert.False(window.IsDisposed || window.Visible);
                // The tray menu is a private field, so it is read by reflection. Items 0, 1 and 3
                // are clicked as show, open updates and exit, and item 2 is never clicked. The
                // updates click is checked by finding the updates page's heading among the
                // window's controls.
                var menu = (ContextMenuStrip)typeof(MainWindow).GetField("trayMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
                menu.Items[0].PerformClick();
                Assert.True(window.Visible);
                menu.Items[1].PerformClick();
                Assert.Contains("每一次更新，继续向前。", StartTests.All(window).Select(c => c.Text));
                menu.Items[3].PerformClick();
                Assert.True(window.IsDisposed);
            }
        }
    }
}
