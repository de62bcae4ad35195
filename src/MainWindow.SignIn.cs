/*
 * Signs the desktop app into an online account, signs it out, and opens the account site. The
 * email path is a two-step sequence. BeginNativeAccountLink makes a verifier, sends the challenge
 * derived from it, and stores the server's challenge and the verifier in shared fields.
 * ConfirmNativeAccountLink needs those fields and sends them with the six-digit code. The browser
 * path in BeginAccountLink opens a confirmation page and polls until the site approves. Each
 * successful path fetches the profile, saves desktopSession through DesktopAccount.Save, clears
 * the offline flag and refreshes the footer.
 */
using System;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace CalraDex {
    internal sealed partial class MainWindow : MonitorForm {
        private async void SignOut(object sender, EventArgs e)
        {
            // The old session is captured before local state is cleared, so the logout request can
            // still send its token. Local sign-out finishes first, so a failed remote revoke still
            // leaves this machine signed out; the message points the user to the website.
            DesktopSession old = desktopSession;
            DesktopAccount.Clear();
            desktopSession = null;
            desktopAccountOffline = false;
            UpdateAccountFooter();
            try
            {
                await Task.Run(() => DesktopAccount.Request<DesktopGrant>("/api/desktop/logout", null, old.token));
            }
            catch { MessageBox.Show(this, "本机已退出。联网撤销未完成时，可在官网“我的”中的已连接设备撤销登录。", "Galsalia"); }
        }

        private async void BeginNativeAccountLink(TextBox email, TextBox code, CheckBox accepted, Label hint, Button send) {
            if (!accepted.Checked) {
                hint.Text = "请先阅读并同意使用许可和隐私说明。";
                return;
            }
            // nativeRetryAfter is the cooldown shared by send attempts; until it passes, no
            // request is made.
            if (DateTime.UtcNow < nativeRetryAfter) {
                hint.Text = "请稍后再获取验证码。";
                return;
            }
            var address = email.Text.Trim();
            try {
                var parsed = new System.Net.Mail.MailAddress(address);
                if (parsed.Address != address) throw new Exception();
            } catch {
                hint.Text = "请填写正确的邮箱。";
                email.Focus();
                return;
            }
            nativeSending = true;
            send.Enabled = false;
            send.Text = "正在提交…";
            try {
                var verifier = DesktopAccount.Verifier();
                var challenge = await Task.Run(() => DesktopAccount.Request<DesktopNativeChallenge>("/api/desktop/login/start", new { email = address, codeChallenge = DesktopAccount.Challenge(verifier), appVersion = AppVersion, ageConfirmed = true, consentVersion = "2026-10-13-v1" }));
                // If the window closed or the email was edited while waiting, the reply is
                // dropped, so a challenge is never paired with a different address.
                if (email.IsDisposed || email.Text.Trim() != address) return;
                // Only a 64-character lowercase hex challenge is kept.
                if (!Regex.IsMatch(challenge.challenge ?? "", "^[a-f0-9]{64}$")) throw new Exception("验证码回复无效。");
                nativeChallenge = challenge.challenge;
                nativeVerifier = verifier;
                // The cooldown is never under 60 seconds: a retryAfter of 30 gives 60, and 120
                // gives 120.
                nativeRetryAfter = DateTime.UtcNow.AddSeconds(Math.Max(60, challenge.retryAfter));
                hint.Text = challenge.message;
                code.Focus();
            } catch (DesktopApiException exception) {
                nativeChallenge = "";
                nativeVerifier = "";
                // A server-supplied wait is applied only when positive; otherwise the earlier
                // cooldown stands.
                if (exception.RetryAfter > 0) nativeRetryAfter = DateTime.UtcNow.AddSeconds(exception.RetryAfter);
                if (!hint.IsDisposed) hint.Text = exception.Message;
            } catch (Exception exception) {
                nativeChallenge = "";
                nativeVerifier = "";
                if (!hint.IsDisposed) hint.Text = exception.Message;
            } finally {
                nativeSending = false;
                // Re-enabled only once the cooldown has passed, so after a successful send the
                // button stays disabled here.
                if (!send.IsDisposed) send.Enabled = DateTime.UtcNow >= nativeRetryAfter;
            }
        }

        private async void ConfirmNativeAccountLink(TextBox code, CheckBox accepted, Label hint) {
            // Requires a challenge from BeginNativeAccountLink and exactly six digits.
            if (!accepted.Checked || string.IsNullOrEmpty(nativeChallenge) || !Regex.IsMatch(code.Text, "^\\d{6}$")) {
                hint.Text = "请获取并输入六位验证码，同时确认使用与隐私说明。";
                return;
            }
            primary.Enabled = false;
            // Values are copied before awaiting, so the request uses what was current at click
            // time.
            var challenge = nativeChallenge;
            var verifier = nativeVerifier;
            var value = code.Text;
            try {
                var grant = await Task.Run(() => DesktopAccount.Request<DesktopGrant>("/api/desktop/login/verify", new { challenge = challenge, codeVerifier = verifier, code = value }));
                var profile = await Task.Run(() => DesktopAccount.Request<DesktopProfile>("/api/desktop/session", null, grant.token));
                // The window may have closed during the two awaits.
                if (IsDisposed) return;
                desktopSession = new DesktopSession { token = grant.token, expiresAt = grant.expiresAt, user = profile.user };
                DesktopAccount.Save(desktopSession);
                // Clearing the challenge and verifier stops the same code from being submitted
                // again.
                nativeChallenge = "";
                nativeVerifier = "";
                desktopAccountOffline = false;
                UpdateAccountFooter();
            } catch (Exception exception) {
                if (!hint.IsDisposed) hint.Text = exception.Message;
            } finally {
                if (!IsDisposed && primary != null && !primary.IsDisposed) primary.Enabled = true;
            }
        }

        private async Task BeginAccountLink()
        {
            // Cancels any earlier link attempt, so only one polling loop stays active.
            if (accountLinkCancellation != null) accountLinkCancellation.Cancel();
            accountLinkCancellation = new CancellationTokenSource();
            CancellationToken cancellation = accountLinkCancellation.Token;
            primary.Enabled = false;
            try {
                var verifier = DesktopAccount.Verifier();
                var link = await Task.Run(() => DesktopAccount.Request<DesktopLink>("/api/desktop/authorize/start", new { codeChallenge = DesktopAccount.Challenge(verifier), appVersion = AppVersion }));
                var verifyingURL = new Uri(link.verificationUrl);
                // The page's scheme, host and path and an eight-character uppercase hex user code
                // are checked before anything is shown or opened.
                if (verifyingURL.Scheme != "https" || verifyingURL.Host != "portal.example" || verifyingURL.AbsolutePath != "/account" || !Regex.IsMatch(link.userCode ?? "", "^[A-F0-9]{8}$")) throw new Exception("账号连接地址不正确。");
                Page("CONNECT YOUR ACCOUNT", "在官网确认这台电脑。", "完成邮箱登录后，核对连接码，再点击“连接这台电脑”。此请求10分钟内有效。");
                accountPage = true;
                Card("连接码", link.userCode);
                Card("正在等待官网确认", "请在刚打开的浏览器页面中操作。你可以继续使用终端；不会读取业务资料或助手会话。");
                Actions("再次打开确认页  →", (s, args) => Open(link.verificationUrl), "取消连接", new EventHandler(AccountLinkCancel));
                Open(link.verificationUrl);
                // The wait is capped at ten minutes: expiresIn 900 gives 600 seconds, and 300
                // stays 300.
                var deadline = DateTime.UtcNow.AddSeconds(Math.Min(600, link.expiresIn));
                while (DateTime.UtcNow < deadline)
                {
                    // Polls every three seconds. Cancelling here throws
                    // OperationCanceledException, which ends the attempt without a message.
                    await Task.Delay(3000, cancellation);
                    var grant = await Task.Run(() => DesktopAccount.Request<DesktopGrant>("/api/desktop/authorize/poll", new { authorizationId = link.id, pollingSecret = link.secret, codeVerifier = verifier }));
                    // Checked again after the poll, because the request itself does not take the
                    // token.
                    cancellation.ThrowIfCancellationRequested();
                    // A pending status keeps the loop waiting for approval on the site.
                    if (grant.status == "pending") continue;
                    if (string.IsNullOrEmpty(grant.token)) throw new Exception("连接未完成，请重试。");
                    var profile = await Task.Run(() => DesktopAccount.Request<DesktopProfile>("/api/desktop/session", null, grant.token));
                    cancellation.ThrowIfCancellationRequested();
                    desktopSession = new DesktopSession { token = grant.token, expiresAt = grant.expiresAt, user = profile.user };
                    DesktopAccount.Save(desktopSession);
                    desktopAccountOffline = false;
                    UpdateAccountFooter();
                    return;
                }
                // Reached only when the deadline passes without approval.
                throw new Exception("连接请求已过期，请重新发起。");
            } catch (OperationCanceledException) {} catch (Exception exception) {
                if (!IsDisposed) MessageBox.Show(this, exception.Message, "Galsalia", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            } finally {
                if (!IsDisposed && primary != null && !primary.IsDisposed) primary.Enabled = true;
            }
        }

        private async Task OpenDesktopBridgedAccount()
        {
            // Without a session there is nothing to bridge, so the plain account page opens.
            if (desktopSession == null) {
                Open("https://portal.example/account?lang=zh");
                return;
            }
            try {
                var ticket = await Task.Run(() => DesktopAccount.Request<DesktopBrowserTicket>("/api/desktop/web-session/start", new { }));
                var uri = new Uri(ticket.url);
                // The ticket URL must be https on the expected host and path, with no query and a
                // fragment of '#' plus 64 lowercase hex characters.
                if (uri.Scheme != "https" || uri.Host != "portal.example" || uri.AbsolutePath != "/desktop-signin" || uri.Query != "" || !Regex.IsMatch(uri.Fragment ?? "", "^#[a-f0-9]{64}$")) throw new Exception("官网登录衔接地址无效。");
                Open(ticket.url);
            } catch (Exception exception) {
                if (!IsDisposed) MessageBox.Show(this, "官网登录衔接尚未完成。" + exception.Message, "Galsalia");
            }
        }

        private async void StartAutomaticSkillUpdate()
        {
            // The async void wrapper lets the update be started without the caller awaiting it.
            await TryAutomaticSkillUpdate();
        }
    }
}
