/*
 * Runs the install and self-update flows of the main window. Installing does the desktop setup
 * and, when product deployment is checked, the product install on a worker thread, while progress
 * text is posted back to the UI thread. An update check reads a manifest, verifies it and prepares
 * the release in the background, then sets updateReady. The update button uses that flag to either
 * launch the prepared release or check again. The busy and checkingUpdate flags stop an update
 * check from starting during an install or another check. Tray setup and the ecosystem handler
 * refresh the account first, then check for updates only when automatic downloads are on, then
 * check online products.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CalraDex
{
    internal sealed partial class MainWindow : MonitorForm
    {
        async void Install(object s, EventArgs e)
        {
            await InstallNow();
        }

        async Task InstallNow()
        {
            // Re-entry guard: a second click while busy or disabled does nothing.
            if (busy || !primary.Enabled) return;
            bool product = deployProduct.Checked;
            // The consent assessment is passed only when the product is being deployed and consent
            // is required, otherwise null. These values are copied before the worker starts so the
            // background lambda reads these copies rather than the fields.
            SkillAssessment approved = product && assessment.RequiresConsent ? assessment : null;
            LocalState old = state;
            string selected = workspace;
            Detection detected = detection;
            busy = true;
            Page("INSTALLING", "正在为你准备工作入口。", "安装完成后，桌面、开始菜单和系统应用列表都能找到 Galsalia。", true, 1);
            progressLabel = LabelOf("正在校验安装文件…", 11, Brand.Teal, true);
            content.Controls.Add(progressLabel);
            content.Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, Width = U(700), Height = U(8), Margin = new Padding(0, 0, 0, U(22)) });
            Showcase();
            Actions("正在安装…", null, "", null, "请稍等，资料保存完成后即可开始", false);
            primary.Enabled = false;
            List<string> warnings = new List<string>();
            string deploymentError = null;
            try
            {
                await Task.Run(() =>
                {
                    Action<string> progress = message =>
                    {
                        // Progress can arrive after the page has been rebuilt, so the label is
                        // updated only while the handle exists and the label is not disposed.
                        if (IsHandleCreated) BeginInvoke(new Action(() => { if (progressLabel != null && !progressLabel.IsDisposed) progressLabel.Text = message; }));
                    };
                    warnings = Engine.InstallDesktop(progress);
                    if (product)
                    {
                        // A product install failure is kept as a message instead of thrown, so the
                        // desktop warnings still reach Complete. A failure in InstallDesktop
                        // instead escapes to the outer catch and shows the failure page.
                        try { state = Engine.Install(selected, detected, old, approved, progress); }
                        catch (Exception error) { deploymentError = error.Message; }
                    }
                });
                busy = false;
                // Success is reported only when the product was chosen and deployed without error,
                // so a desktop-only install passes false.
                Complete(product && deploymentError == null, deploymentError, warnings);
                NotifyInstalled();
            }
            catch (Exception ex)
            {
                busy = false;
                Page("INSTALLATION", "这一步尚未完成。", ex.Message, true, 1);
                // Even after a failure, the saved program location is shown if Windows integration
                // already completed.
                if (WindowsIntegration.Installed()) Card("Galsalia 程序已保存", Engine.AppDir + "\r\n可从系统已安装的应用中找到卸载入口。");
                Actions("返回检查  →", (_, __) => Setup(), "关闭", (_, __) => Close(), "", false);
            }
        }

        async void DownloadUpdate(object s, EventArgs e)
        {
            await CheckUpdates(true);
        }

        async Task CheckOnlineProducts()
        {
            // Any failure here is swallowed, and the badge is touched only if the form still
            // exists.
            try { await Task.Run(() => OnlineProducts.Refresh(false)); productUpdatesAvailable = await Task.Run(() => OnlineProducts.UpdatesAvailable().Length > 0); if (!IsDisposed) SetUpdateBadge(); } catch { }
        }

        async void TakeEcosystemUpdate(object s, EventArgs e)
        {
            await RefreshDesktopAccount();
            if (ApplicationUpdates.AutomaticDownloads) await CheckUpdates(false);
            await TryAutomaticSkillUpdate();
            await CheckOnlineProducts();
        }

        async void TrayReady(object s, EventArgs e)
        {
            trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("打开 Galsalia", null, IconOpen);
            trayUpdate = new ToolStripMenuItem("版本与更新", null, IconUpdate);
            trayMenu.Items.Add(trayUpdate);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("退出 Galsalia", null, IconExit);
            trayIcon = new NotifyIcon { Icon = Icon, Text = "Galsalia", ContextMenuStrip = trayMenu, Visible = true };
            trayIcon.DoubleClick += IconDoubleClick;
            trayIcon.MouseClick += IconClick;
            // A non-empty result from ConfirmStartup replaces the status message shown on the
            // updates page.
            string replacement = ApplicationUpdates.ConfirmStartup();
            if (replacement.Length > 0) updateMessage = replacement;
            updateTimer.Start(); await RefreshDesktopAccount(); if (ApplicationUpdates.AutomaticDownloads) await CheckUpdates(false); await CheckOnlineProducts();
        }

        async Task CheckUpdates(bool manual)
        {
            // Skips the check during an install, during another check or after disposal.
            if (checkingUpdate || busy || IsDisposed) return;
            checkingUpdate = true; updateMessage = "正在检查新版…"; UpdateStatus();
            try
            {
                string document = await Task.Run(() => ApplicationUpdates.ReadManifest());
                if (document == null) updateMessage = "更新服务尚未开放。当前版本可以继续使用。";
                else
                {
                    // The verifier is given the current Unix time in seconds; a null result is
                    // reported as already being on the newest version.
                    AppRelease release = ApplicationUpdates.VerifyEnvelope(document, ApplicationUpdates.PublicKey, 37, (long)(DateTime.UtcNow - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds);
                    if (release == null) updateMessage = "当前已是最新可用版本。";
                    else
                    {
                        // updateReady is cleared before preparing, so a cancelled or failed
                        // preparation leaves the button checking again rather than launching.
                        pendingRelease = release; updateReady = false;
                        await Task.Run(() => ApplicationUpdates.Prepare(document, release, percent => { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => { updateMessage = "正在后台准备新版 · " + percent + "%"; UpdateStatus(); })); }, updateCancellation.Token));
                        updateReady = true;
                        updateMessage = "新版 " + release.Version + " 已准备好，方便时重启即可。";
                        SetUpdateBadge();
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { updateMessage = ex.Message; }
            finally { checkingUpdate = false; UpdateStatus(); if (!IsDisposed && (manual || updatesPage)) Updates(); }
        }

        async void UpdateButtonPressed(object s, EventArgs e)
        {
            // If Launch throws, the window stays open and the error becomes the status message.
            if (updateReady) { try { ApplicationUpdates.Launch(pendingRelease); allowExit = true; Close(); } catch (Exception ex) { updateMessage = ex.Message; UpdateStatus(); } }
            else await CheckUpdates(true);
        }
    }
}
