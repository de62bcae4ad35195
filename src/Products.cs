using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace CalraDex
{
    internal sealed class EcosystemProduct
    {
        public string Id = "", Name = "", Version = "", Description = "", Status = "", Url = "", Manual = "", GuideUrl = "", Kind = "";
    }

    internal sealed class RemoteProductRelease
    {
        public string Name = "", Version = "", DownloadUrl = "", Sha256 = "";
    }

    internal sealed class ProductCatalog
    {
        public EcosystemProduct[] products = new EcosystemProduct[0];
        public RemoteProductRelease[] releases = new RemoteProductRelease[0];
        public RemoteProductRelease skill;
        public string fetchedAt = "";
    }

    internal sealed class PreparedProduct
    {
        public string Package = "", Manual = "", Instruction = "";
    }

    internal sealed class ProductInventory
    {
        public bool Installed, UpdateAvailable, RepairNeeded;
        public string Version = "";
        public LocalState State;
        public Detection Assistant;
        public SkillAssessment Assessment;
        public RemoteProductRelease LatestRelease;
    }

    /// <summary>
    /// The service's product catalog, kept in the data folder between checks.
    /// </summary>
    internal static class OnlineProducts
    {
        private static string CatalogPath { get { return Path.Combine(Engine.DataRoot, "products", "catalog.json"); } }
        internal static string PreparedPath { get { return Path.Combine(Engine.DataRoot, "products", "prepared.json"); } }

        internal static ProductCatalog Catalog()
        {
            return Engine.ReadJson(CatalogPath, new ProductCatalog());
        }

        /// <summary>
        /// Fetches the catalog the service holds now. Failures come back as the message; the kept
        /// catalog stays in use.
        /// </summary>
        internal static string Refresh(bool all)
        {
            // On any failure the catalog file is not rewritten, so the previous catalog stays in
            // place.
            try
            {
                var catalog = DesktopAccount.Request<ProductCatalog>("/api/desktop/products?appVersion=0.1.0-preview.37", null);
                // The fetch time is stored in round-trip format so Status can parse it back and
                // show it in local time.
                catalog.fetchedAt = DateTimeOffset.UtcNow.ToString("o");
                Engine.WriteJson(CatalogPath, catalog);
                return "已获取 " + catalog.products.Length + " 个产品的最新资料。";
            }
            catch (Exception error) { return "暂时无法连接产品目录：" + error.Message; }
        }

        internal static EcosystemProduct[] Current() { return Catalog().products ?? new EcosystemProduct[0]; }

        internal static Dictionary<string, string> Prepared()
        {
            return Engine.ReadJson(PreparedPath, new Dictionary<string, string>());
        }

        /// <summary>
        /// Releases newer than the package kept for a product that was prepared before.
        /// </summary>
        internal static RemoteProductRelease[] UpdatesAvailable()
        {
            var prepared = Prepared();
            var catalog = Catalog();
            // Releases are matched to products by Name, while the prepared record is keyed by
            // product Id. Products never prepared yield no update.
            return catalog.releases.Where(r => catalog.products.Any(p => p.Name == r.Name && prepared.ContainsKey(p.Id) && ProductCenterService.Newer(r.Version, prepared[p.Id]))).ToArray();
        }

        internal static string Status
        {
            get
            {
                DateTimeOffset fetched;
                return DateTimeOffset.TryParse(Catalog().fetchedAt, out fetched) ? "产品资料更新于 " + fetched.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "尚未联网获取产品资料";
            }
        }
    }

    internal static class EcosystemProducts
    {
        /// <summary>
        /// Downloads the product's package, keeps it only when its SHA-256 matches the catalog,
        /// and builds the instruction the user pastes into the assistant.
        /// </summary>
        internal static PreparedProduct Prepare(string id, Action<string> progress)
        {
            var catalog = OnlineProducts.Catalog();
            var product = catalog.products.FirstOrDefault(p => p.Id == id);
            if (product == null) throw new Exception("产品资料已变化，请刷新产品中心。");
            // Only the first release with the product's name is used.
            var release = catalog.releases.FirstOrDefault(r => r.Name == product.Name);
            if (release == null || string.IsNullOrEmpty(release.DownloadUrl) || string.IsNullOrEmpty(release.Sha256)) throw new Exception("该产品暂未提供可校验的下载包。");
            var package = Path.Combine(Engine.DataRoot, "products", product.Id, product.Id + "-" + release.Version + ".zip");
            // A kept package whose hash still matches is reused without downloading. Because the
            // path includes the version, each release gets its own file.
            if (!File.Exists(package) || !string.Equals(Engine.HashFile(package), release.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                if (progress != null) progress("正在下载 " + product.Name + "…");
                byte[] data;
                using (var web = new WebClient()) data = web.DownloadData(release.DownloadUrl);
                // The hash is checked before anything is written, so a download that fails the
                // check leaves no file behind.
                if (!string.Equals(CustomerInbox.Hash(data), release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new Exception("产品包完整性校验未通过，未保存。");
                Directory.CreateDirectory(Path.GetDirectoryName(package));
                File.WriteAllBytes(package, data);
            }
            var prepared = OnlineProducts.Prepared();
            // The version is recorded even when the package was reused. UpdatesAvailable compares
            // against this record.
            prepared[product.Id] = release.Version;
            Engine.WriteJson(OnlineProducts.PreparedPath, prepared);
            return new PreparedProduct
            {
                Package = package,
                Manual = product.Manual,
                Instruction = "请在 WorkBuddy 导入并启用产品包 " + product.Name + " V" + release.Version + "：\r\n" + package + "\r\n导入前先核对包名与版本；使用方法见：" + product.Manual
            };
        }
    }

    internal static class ProductCenterService
    {
        internal static bool AutomaticSkillUpdates
        {
            get { return Engine.Setting("AutomaticSkillUpdates", false); }
            set { Engine.SetSetting("AutomaticSkillUpdates", value); }
        }

        internal static ProductInventory Read()
        {
            var state = Engine.LoadState();
            var assistant = Engine.Detect();
            var assessment = Engine.InspectSkill(assistant);
            bool installed = state != null && state.SkillFilesInstalled && File.Exists(Path.Combine(state.SkillPath, "SKILL.md"));
            // "Older" means the copy this app carries is newer than the installed skill.
            // RepairNeeded excludes that case, so the two flags are never both set.
            bool older = installed && Newer(Engine.CarriedSkillVersion, assessment.CurrentVersion);
            return new ProductInventory
            {
                State = state, Assistant = assistant, Assessment = assessment, Installed = installed, Version = assessment.CurrentVersion,
                UpdateAvailable = older, RepairNeeded = installed && !older && !assessment.SameContent, LatestRelease = OnlineProducts.Catalog().skill
            };
        }

        internal static bool CanAutomaticallyUpdate(ProductInventory inventory)
        {
            // Automatic updates skip any installation that needs the user's consent.
            return inventory.Installed && inventory.UpdateAvailable && inventory.Assistant.CanInstall && !inventory.Assessment.RequiresConsent;
        }

        /// <summary>
        /// Compares dotted versions part by part; a pre-release such as 0.1.0-preview.37 comes
        /// before 0.1.0.
        /// </summary>
        internal static bool Newer(string candidate, string current)
        {
            // An empty candidate is never newer, and any candidate is newer than an empty current
            // version.
            if (string.IsNullOrEmpty(candidate)) return false;
            if (string.IsNullOrEmpty(current)) return true;
            string[] a = candidate.Split(new[] { '-' }, 2), b = current.Split(new[] { '-' }, 2);
            int order = Compare(a[0], b[0]);
            // When the dotted cores are equal, a version without a "-" suffix wins over one with
            // it. So Newer("0.1.0", "0.1.0-preview.37") is true, and two suffixes are compared
            // like cores.
            if (order == 0) order = a.Length == b.Length ? (a.Length == 1 ? 0 : Compare(a[1], b[1])) : a.Length < b.Length ? 1 : -1;
            return order > 0;
        }

        private static int Compare(string a, string b)
        {
            string[] x = a.Split('.'), y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                string p = i < x.Length ? x[i] : "0", q = i < y.Length ? y[i] : "0";
                int m, n;
                // Parts that both parse as integers compare by value, so "preview.37" beats
                // "preview.4". Any other pair compares ordinally, and a missing part counts as
                // "0", so "1.2" equals "1.2.0".
                int order = int.TryParse(p, out m) && int.TryParse(q, out n) ? m.CompareTo(n) : string.CompareOrdinal(p, q);
                if (order != 0) return order;
            }
            return 0;
        }
    }

    /// <summary>
    /// Basic run statistics, sent only while the user has allowed them.
    /// </summary>
    internal static class OperationalReporting
    {
        internal static bool Enabled { get { return Engine.Setting("Reporting", false); } }

        internal static void SetEnabled(bool value) { Engine.SetSetting("Reporting", value); }

        internal static Task TrySync(bool online)
        {
            // While reporting is disabled, nothing is sent and an already completed task is
            // returned.
            if (!Enabled) return Task.FromResult(0);
            return Task.Run(delegate
            {
                try
                {
                    DesktopAccount.Request<Dictionary<string, object>>("/api/desktop/telemetry", new { installId = Engine.InstallId, appVersion = "0.1.0-preview.37", assistant = Engine.Detect().CanInstall, os = Environment.OSVersion.Platform.ToString(), online = online });
                }
                catch (Exception) { }
            });
        }
    }
}
