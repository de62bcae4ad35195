using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace CalraDex.Tests
{
    /// <summary>
    /// Account, products, notices and reporting against the stand-in service.
    /// </summary>
    [Collection("home")]
    public class ServiceTests
    {
        /// <summary>
        /// Begins a login by sending a code challenge derived from the verifier. The same verifier
        /// must later be sent to the verify call, so callers keep it.
        /// </summary>
        static DesktopNativeChallenge Start(string email, string verifier)
        {
            return DesktopAccount.Request<DesktopNativeChallenge>("/api/desktop/login/start", new { email = email, codeChallenge = DesktopAccount.Challenge(verifier), appVersion = "0.1.0-preview.37", ageConfirmed = true, consentVersion = "2026-10-13-v1" });
        }

        [Fact]
        public void SignInKeepsTheSessionUntilSignOutRevokesIt()
        {
            using (var box = new Sandbox())
            using (var service = new ServiceStandIn())
            {
                var verifier = DesktopAccount.Verifier();
                var challenge = Start("alice@example.com", verifier);
                var code = service.Wait(l => l.StartsWith("login code for alice@example.com")).Split(' ').Last();
                var grant = DesktopAccount.Request<DesktopGrant>("/api/desktop/login/verify", new { challenge = challenge.challenge, codeVerifier = verifier, code = code });
                var profile = DesktopAccount.Request<DesktopProfile>("/api/desktop/session", null, grant.token);
                DesktopAccount.Save(new DesktopSession { token = grant.token, expiresAt = grant.expiresAt, user = profile.user });
                // The session survives a Save and Load round trip, and the email comes back masked
                // by the service.
                Assert.Equal("a***@example.com", DesktopAccount.Load().user.maskedEmail);
                Assert.StartsWith(DesktopAccount.Service + "/desktop-signin#", DesktopAccount.Request<DesktopBrowserTicket>("/api/desktop/browser-ticket", new EmptyRequest(), grant.token).url);
                // Logout is called with the token before the local session is cleared. Afterwards
                // the same token gets a 401, which shows the server revoked it rather than the
                // client just forgetting it.
                DesktopAccount.Request<DesktopGrant>("/api/desktop/logout", null, grant.token);
                DesktopAccount.Clear();
                Assert.Null(DesktopAccount.Load());
                var expired = Assert.Throws<DesktopApiException>(() => DesktopAccount.Request<DesktopProfile>("/api/desktop/session", null, grant.token));
                Assert.Equal(401, expired.Status);
            }
        }

        [Fact]
        public void AskingForASecondCodeTooSoonGivesARetryDelay()
        {
            using (var box = new Sandbox())
            using (var service = new ServiceStandIn())
            {
                // Two starts for one address in a row, each with a fresh verifier: the second is
                // refused with 429 and a positive retry delay.
                Start("bob@example.com", DesktopAccount.Verifier());
                var error = Assert.Throws<DesktopApiException>(() => Start("bob@example.com", DesktopAccount.Verifier()));
                Assert.Equal(429, error.Status);
                Assert.True(error.RetryAfter > 0);
            }
        }

        [Fact]
        public void AProductPackageIsKeptOnlyWhenItsHashMatches()
        {
            using (var box = new Sandbox())
            {
                var data = Path.Combine(box.Home, "data.json");
                // The copied data file marks the mail-kit product with BadHash, while expert-team
                // is left as it was.
                File.WriteAllText(data, File.ReadAllText(Path.Combine(AssistantTests.Repo, "stubs", "service", "data.json")).Replace("\"Id\": \"mail-kit\",", "\"Id\": \"mail-kit\", \"BadHash\": true,"));
                using (var service = new ServiceStandIn("--data \"" + data + "\""))
                {
                    // The assertion only checks that the refresh message includes the digit 2.
                    Assert.Contains("2", OnlineProducts.Refresh(true));
                    // Prepare returns the package path inside its instruction text. The package's
                    // hash must equal the Sha256 the catalog lists for the release named after the
                    // first current product.
                    var prepared = EcosystemProducts.Prepare("expert-team", null);
                    Assert.Contains(prepared.Package, prepared.Instruction);
                    Assert.Equal(OnlineProducts.Catalog().releases.First(r => r.Name == OnlineProducts.Current()[0].Name).Sha256, Engine.HashFile(prepared.Package));
                    // Right after Prepare no update is listed. Overwriting the prepared file to
                    // claim expert-team is at 0.3.0 makes the catalog's 0.3.1 the single update.
                    Assert.Empty(OnlineProducts.UpdatesAvailable());
                    File.WriteAllText(OnlineProducts.PreparedPath, "{\"expert-team\":\"0.3.0\"}");
                    Assert.Equal("0.3.1", OnlineProducts.UpdatesAvailable().Single().Version);
                    // The hash mismatch must throw with the expected Chinese wording and leave no
                    // mail-kit folder under the products data.
                    Assert.Contains("校验未通过", Assert.Throws<Exception>(() => EcosystemProducts.Prepare("mail-kit", null)).Message);
                    Assert.False(Directory.Exists(Path.Combine(Engine.DataRoot, "products", "mail-kit")));
                }
            }
        }

        [Fact]
        public void OpeningTheProductCenterFetchesACatalogThatChanged()
        {
            using (var box = new Sandbox())
            {
                var data = Path.Combine(box.Home, "data.json");
                var original = File.ReadAllText(Path.Combine(AssistantTests.Repo, "stubs", "service", "data.json"));
                File.WriteAllText(data, original);
                using (var service = new ServiceStandIn("--data \"" + data + "\""))
                {
                    // The first pass refreshes the catalog and prepares expert-team at the served
                    // version.
                    OnlineProducts.Refresh(false);
                    EcosystemProducts.Prepare("expert-team", null);
                }
                // Raising the version to 0.3.2 and renaming the second product lets the second
                // refresh show that both the product list and the available update follow the
                // changed catalog.
                File.WriteAllText(data, original.Replace("\"Version\": \"0.3.1\"", "\"Version\": \"0.3.2\"").Replace("开发信素材包", "开发信素材库"));
                using (var service = new ServiceStandIn("--data \"" + data + "\""))
                {
                    OnlineProducts.Refresh(false);
                    Assert.Equal("开发信素材库", OnlineProducts.Current()[1].Name);
                    Assert.Equal("0.3.2", OnlineProducts.UpdatesAvailable().Single().Version);
                }
            }
        }

        [Fact]
        public void TheInstalledSkillIsReadWhenNoAssistantIsFound()
        {
            using (var box = new Sandbox())
            {
                Environment.SetEnvironmentVariable("GALSALIA_ASSISTANT", AssistantTests.StandIn);
                Engine.Install(box.Workspace, Engine.Detect(), null, null, delegate { });
                Environment.SetEnvironmentVariable("GALSALIA_ASSISTANT", Path.Combine(box.Home, "missing.exe"));
                var inventory = ProductCenterService.Read();
                Assert.False(inventory.Assistant.CanInstall);
                Assert.Equal(Engine.CarriedSkillVersion, inventory.Version);
                Assert.False(inventory.UpdateAvailable || inventory.RepairNeeded);
            }
        }

        [Fact]
        public void WithTheServiceDownTheKeptCatalogStays()
        {
            using (var box = new Sandbox())
            {
                // The first refresh keeps a catalog. Pointing the service at loopback port 9 makes
                // the next refresh return a message beginning with the expected Chinese wording,
                // while the two kept products remain.
                using (var service = new ServiceStandIn()) OnlineProducts.Refresh(true);
                Environment.SetEnvironmentVariable("GALSALIA_SERVICE", "http://127.0.0.1:9");
                Assert.StartsWith("暂时无法连接产品目录", OnlineProducts.Refresh(true));
                Assert.Equal(2, OnlineProducts.Current().Length);
                Environment.SetEnvironmentVariable("GALSALIA_SERVICE", null);
            }
        }

        [Fact]
        public void NoticesAreFetchedAtStartAndRememberedAsShown()
        {
            using (var box = new Sandbox())
            using (var service = new ServiceStandIn())
            {
                Engine.Prepare(null, box.Workspace);
                var seen = Path.Combine(Engine.DataRoot, "notices-seen.json");
                using (var window = new MainWindow(true))
                {
                    window.Show();
                    // Pumps window messages for up to about five seconds, 100 rounds of 50 ms,
                    // until the seen-notices file appears.
                    for (int i = 0; i < 100 && !File.Exists(seen); i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
                }
                Assert.Contains("n-2026-12", File.ReadAllText(seen));
            }
        }

        [Fact]
        public void ReportsAreSentOnlyWithConsent()
        {
            using (var box = new Sandbox())
            using (var service = new ServiceStandIn())
            {
                // TrySync(true) runs before SetEnabled. The checks require the later report to
                // carry online false and no line at all to show online true.
                OperationalReporting.TrySync(true).Wait();
                OperationalReporting.SetEnabled(true);
                OperationalReporting.TrySync(false).Wait();
                var report = service.Wait(l => l.StartsWith("report:"));
                Assert.Contains("\"online\":false", report);
                Assert.False(service.Said(l => l.Contains("\"online\":true")));
            }
        }
    }
}
