/*
 * Fetches a signed release envelope from the desktop service, verifies its RSA signature, expiry
 * and version, and then moves the release through three stages. Prepare downloads and hash-checks
 * the package into the stage folder and keeps the envelope beside it. StageAsync and Launch unpack
 * it and start the staged helper, and Apply installs it into a versioned folder under the program
 * root. Apply writes a journal entry before repointing the install record, so RecoverFailedStart
 * can put the previous executable back and ConfirmStartup, run by the new executable, can mark the
 * switch done. Prepare, StageAsync and Apply each verify the envelope again with the built-in key
 * and the current time, so an envelope that expires between stages is refused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace CalraDex
{
    internal sealed class AppRelease
    {
        public string Version = "";
        public string[] Notes = new string[0];
    }

    /// <summary>
    /// Status moves from "awaiting-start", written by Apply, to "confirmed" or "rolled-back".
    /// Previous and Next are executable paths, and Previous is empty when no install record
    /// existed.
    /// </summary>
    internal sealed class UpdateTransaction
    {
        public string Status = "", Version = "", Previous = "", Next = "";
        public string[] Notes = new string[0];
    }

    internal sealed class KnownProgramVersion
    {
        public string ExeSha = "", UninstallerSha = "", PayloadSha = "";
        public Dictionary<string, string> ProductFiles = new Dictionary<string, string>();
    }

    /// <summary>
    /// The signed update manifest inside an envelope {payload, signature}: payload is the
    /// base64 of this JSON, signature its RSA SHA-256 signature.
    /// </summary>
    internal sealed class UpdateManifest
    {
        /// <summary>
        /// The service signs these fields. build is compared with the running build, expires with
        /// the current Unix time in seconds, and sha256 with the hash of the downloaded package,
        /// ignoring case.
        /// </summary>
        public string version = "", url = "", sha256 = "";
        public int build;
        public long expires;
        public string[] notes = new string[0];
    }

    internal static class ApplicationUpdates
    {
        /// <summary>
        /// RSA public key in the XML form that RSACryptoServiceProvider.FromXmlString reads.
        /// Prepare, StageAsync and Apply use it, while VerifyEnvelope takes its key from the
        /// caller.
        /// </summary>
        internal const string PublicKey = "<RSAKeyValue><Modulus>rMIaya5DfWjGECFQbxvCy8xp8RJ9xWsMs/VbN7IFlOI5bGbDfGu/Eq5xYVSpyZvkF/BWVfptLGDtkUfMkTAwUuoQY6GY8kdidrCu0K8CjWE0osb6bulIv1633u5x/wcH59h+SYYFQsakPiAiyHAp4b3rwgNanITWQqPiFuVoSZfbr2l4O09uXxL7toLS2s/vagFXo38AqYKqTEYmzCo8UTL8B8jM8EWfa+m48Fj7nE7jSENWhKKK5Y2xYl4BixGQ6OVdxOyj2zYCihPKqiZVKB7P8pU4v6U4Zi+Rj1QJrHsmU0DZwal8E4AnwMMFOOccAJDCpHK4burdi1iNKY0q0Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        internal static string StageDirectory { get { return Path.Combine(Engine.DataRoot, "updates", "stage"); } }
        internal static string StagedHelper { get { return Path.Combine(StageDirectory, "app", "Galsalia.exe"); } }
        internal static string Journal { get { return Path.Combine(Engine.DataRoot, "updates", "journal.json"); } }
        internal static string StagedManifest { get { return Path.Combine(StageDirectory, "manifest.json"); } }
        private static string Package { get { return Path.Combine(StageDirectory, "package.zip"); } }
        /// <summary>
        /// Unix seconds, the same unit as the manifest's expires field.
        /// </summary>
        private static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        internal static bool AutomaticDownloads
        {
            get { return Engine.Setting("AutomaticDownloads", true); }
            set { Engine.SetSetting("AutomaticDownloads", value); }
        }

        /// <summary>
        /// Null when the service publishes no release.
        /// </summary>
        internal static string ReadManifest()
        {
            try
            {
                using (var web = new WebClient { Encoding = Engine.Utf8 }) return web.DownloadString(DesktopAccount.Service + "/api/desktop/updates/latest?version=0.1.0-preview.37");
            }
            catch (WebException error)
            {
                // A 404 from the service means no release and becomes null. Every other failure,
                // including other HTTP statuses and connection errors, is rethrown for
                // FriendlyReason to turn into a message.
                var response = error.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.NotFound) return null;
                throw;
            }
        }

        private static UpdateManifest Verified(string document, string publicKey, long now)
        {
            // The envelope must hold "payload" and "signature" as base64. A missing key throws
            // from the dictionary indexer, and bad base64 throws FormatException, both before any
            // check.
            var envelope = CustomerInbox.Decode<Dictionary<string, string>>(document);
            byte[] payload = Convert.FromBase64String(envelope["payload"]), signature = Convert.FromBase64String(envelope["signature"]);
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKey);
                // The signature is checked over the raw payload bytes before they are parsed, so
                // no manifest field is ever read from an unsigned document.
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new Exception("更新签名校验未通过，已停止更新。");
            }
            var manifest = CustomerInbox.Decode<UpdateManifest>(Engine.Utf8.GetString(payload));
            // An envelope is still valid in its own expiry second: expires 1000 passes at now 1000
            // and fails at now 1001.
            if (manifest.expires < now) throw new Exception("更新目录已过期，已停止更新。");
            if (!ProgramFilesAccess.ValidVersion(manifest.version)) throw new Exception("更新版本号无效，已停止更新。");
            return manifest;
        }

        /// <summary>
        /// Null when the signed release is not newer than the given build.
        /// </summary>
        internal static AppRelease VerifyEnvelope(string document, string publicKey, int build, long now)
        {
            var manifest = Verified(document, publicKey, now);
            // Equal builds count as not newer: running build 37 against manifest build 37 gives
            // null, and manifest build 38 gives a release. Missing notes become an empty array.
            return manifest.build <= build ? null : new AppRelease { Version = manifest.version, Notes = manifest.notes ?? new string[0] };
        }

        private static void CheckPackage(UpdateManifest manifest)
        {
            // A missing package fails with the same message as a wrong hash.
            if (!File.Exists(Package) || !string.Equals(Engine.HashFile(Package), manifest.sha256, StringComparison.OrdinalIgnoreCase))
                throw new Exception("更新包校验未通过，已停止更新。");
        }

        internal static void Prepare(string document, AppRelease release, Action<int> progress, CancellationToken token)
        {
            // Verification comes first, so nothing is downloaded or deleted for an envelope that
            // fails.
            var manifest = Verified(document, PublicKey, Now);
            Directory.CreateDirectory(StageDirectory);
            // The old package is removed up front because File.Move below throws when the
            // destination already exists.
            if (File.Exists(Package)) File.Delete(Package);
            // Downloading into a ".part" file keeps a partial download from ever sitting at the
            // package path.
            var part = Package + ".part";
            // Cancelling the token calls CancelAsync, which makes the pending download fail with a
            // WebException. The catch turns that into OperationCanceledException when the token
            // was cancelled and rethrows other web errors unchanged.
            using (var web = new WebClient())
            using (token.Register(web.CancelAsync))
            {
                web.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs args) { progress(args.ProgressPercentage); };
                try { web.DownloadFileTaskAsync(new Uri(manifest.url), part).GetAwaiter().GetResult(); }
                catch (WebException) { token.ThrowIfCancellationRequested(); throw; }
            }
            File.Move(part, Package);
            // A package that fails the hash is deleted and the error rethrown. The envelope is
            // written only after the package passes.
            try { CheckPackage(manifest); }
            catch { File.Delete(Package); throw; }
            File.WriteAllText(StagedManifest, document, Engine.Utf8);
            // Download progress events need not reach 100, so completion is reported explicitly
            // after the checks.
            progress(100);
        }

        /// <summary>
        /// Checks the prepared package again and unpacks it, so its helper can be started.
        /// </summary>
        internal static Task StageAsync()
        {
            return Task.Run(delegate
            {
                // The stored envelope is verified again against the current time and the package
                // hash is rechecked, since time has passed and the files could have changed since
                // Prepare.
                CheckPackage(Verified(File.ReadAllText(StagedManifest, Engine.Utf8), PublicKey, Now));
                var app = Path.GetDirectoryName(StagedHelper);
                // ZipFile.ExtractToDirectory throws when a file it would write already exists, so
                // the previous helper folder is removed first.
                if (Directory.Exists(app)) Directory.Delete(app, true);
                ZipFile.ExtractToDirectory(Package, app);
            });
        }

        internal static void Launch(AppRelease release)
        {
            // Blocks until staging finishes, so staging errors surface here before any process
            // starts.
            StageAsync().GetAwaiter().GetResult();
            var exe = Assembly.GetExecutingAssembly().Location;
            // The helper receives the running executable's path and its folder as two quoted
            // arguments, and it runs with the stage folder as its working directory.
            Process.Start(new ProcessStartInfo(StagedHelper, "--helper \"" + exe + "\" \"" + Path.GetDirectoryName(exe) + "\"") { WorkingDirectory = StageDirectory, UseShellExecute = false });
        }

        /// <summary>
        /// Installs the staged release beside the current one, points the program's record at it
        /// and leaves the journal waiting for the new version to start.
        /// </summary>
        internal static string Apply(string manifestPath)
        {
            // CheckPackage compares the staged package with this manifest's hash, so Apply fails
            // unless the staged package is the one this envelope names.
            var manifest = Verified(File.ReadAllText(manifestPath, Engine.Utf8), PublicKey, Now);
            CheckPackage(manifest);
            var target = Path.Combine(Engine.ProgramRoot, "app-" + manifest.version);
            // Reinstalling the same version replaces its folder whole, since extraction fails on
            // files that already exist.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            ZipFile.ExtractToDirectory(Package, target);
            var previous = WindowsIntegration.ReadRecord();
            var next = Path.Combine(target, "Galsalia.exe");
            // The journal is written before the record is repointed. Whenever the record names the
            // new executable, a journal entry therefore exists that remembers the previous one.
            Engine.WriteJson(Journal, new UpdateTransaction { Status = "awaiting-start", Version = manifest.version, Previous = previous == null ? "" : previous.Executable, Next = next, Notes = manifest.notes ?? new string[0] });
            Engine.WriteJson(WindowsIntegration.Record, new InstallRecord { Executable = next });
            return next;
        }

        private static UpdateTransaction ReadJournal()
        {
            return Engine.ReadJson<UpdateTransaction>(Journal, null);
        }

        /// <summary>
        /// Puts the previous version back as the program after the new one failed to start.
        /// </summary>
        internal static void RecoverFailedStart()
        {
            var journal = ReadJournal();
            // Acts only on a pending update. A confirmed, rolled-back or missing journal leaves
            // everything as it is, so repeated calls do nothing more.
            if (journal == null || journal.Status != "awaiting-start") return;
            // An empty Previous means there was no earlier record, so the record stays on the new
            // executable and only the status changes.
            if (journal.Previous != "") Engine.WriteJson(WindowsIntegration.Record, new InstallRecord { Executable = journal.Previous });
            journal.Status = "rolled-back";
            Engine.WriteJson(Journal, journal);
        }

        /// <summary>
        /// Called by the new version once it runs; returns what to tell the user, or "".
        /// </summary>
        internal static string ConfirmStartup()
        {
            var journal = ReadJournal();
            // The path check keeps an older executable that still runs from confirming the update.
            // Only the executable Apply named can mark it confirmed.
            if (journal == null || journal.Status != "awaiting-start" || !Engine.SamePath(journal.Next, Assembly.GetExecutingAssembly().Location)) return "";
            journal.Status = "confirmed";
            Engine.WriteJson(Journal, journal);
            return "已更新到 " + journal.Version + "。客户资料与助手技能保持不变。";
        }

        internal static string[] LastReleaseNotes()
        {
            var journal = ReadJournal();
            // Notes are returned only after a confirmed update; a rolled-back one gives none.
            return journal != null && journal.Status == "confirmed" ? journal.Notes : new string[0];
        }

        internal static string FriendlyReason(Exception error)
        {
            // Web errors get a generic retry message. Other errors pass through their own message,
            // such as the verification failures thrown above.
            return error is WebException ? "暂时无法连接更新服务，请稍后再试。当前版本可以继续使用。" : error.Message;
        }
    }
}
