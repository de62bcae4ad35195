// Stand-in for the Galsalia vendor web service, for machines without access to it.
// Serves, on 127.0.0.1 only, the endpoints the desktop client calls: e-mail code sign-in
// (the "mailed" code is printed on this console), sessions, the product catalog with its
// packages, notices, telemetry and the signed app update manifest. Packages are built at
// start; their SHA-256 hashes and the manifest signature are computed, not canned.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace GalsaliaService
{
    internal sealed class Challenge
    {
        public string Email, CodeChallenge, Code;
        public DateTime Expiry;
        public int Failures;
    }

    internal sealed class User
    {
        public string Id, Email;
        public long RegisteredAt;
    }

    internal sealed class Session
    {
        public string Email;
        public long ExpiresAt;
    }

    internal sealed class Reply
    {
        public int Status = 200;
        public object Body;
        public byte[] Bytes;
        public int RetryAfter;
    }

    internal static class Program
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        private static readonly RandomNumberGenerator Random = RandomNumberGenerator.Create();
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Challenge> Challenges = new Dictionary<string, Challenge>();
        private static readonly Dictionary<string, DateTime> LastStart = new Dictionary<string, DateTime>();
        private static readonly Dictionary<string, User> Users = new Dictionary<string, User>();
        private static readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        private static readonly Dictionary<string, byte[]> Packages = new Dictionary<string, byte[]>();
        private static readonly List<object> Products = new List<object>();
        private static readonly List<object> Releases = new List<object>();
        private static object skill, notices, update;
        private static string baseUrl;

        private static int Main(string[] args)
        {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), Utf8) { AutoFlush = true });
            var home = AppDomain.CurrentDomain.BaseDirectory;
            int port = 5080;
            string dataPath = Path.Combine(home, "data.json"), releaseDir = null, releaseVersion = null;
            int releaseBuild = 0;
            bool expired = false, tamper = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
                else if (args[i] == "--data" && i + 1 < args.Length) dataPath = args[++i];
                else if (args[i] == "--release" && i + 3 < args.Length)
                {
                    releaseDir = Path.GetFullPath(args[++i]);
                    releaseVersion = args[++i];
                    releaseBuild = int.Parse(args[++i]);
                }
                else if (args[i] == "--expired") expired = true;
                else if (args[i] == "--tamper") tamper = true;
                else
                {
                    Console.Error.WriteLine("usage: GalsaliaService [--port N] [--data FILE] [--release DIR VERSION BUILD] [--expired] [--tamper]");
                    return 2;
                }
            }
            baseUrl = "http://127.0.0.1:" + port;
            LoadCatalog(dataPath);
            if (releaseDir != null) LoadRelease(Path.Combine(home, "update-key.xml"), releaseDir, releaseVersion, releaseBuild, expired, tamper);

            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl + "/");
            listener.Start();
            Console.WriteLine("listening on " + baseUrl);
            while (true)
            {
                var context = listener.GetContext();
                System.Threading.ThreadPool.QueueUserWorkItem(delegate { Serve(context); });
            }
        }

        private static void LoadCatalog(string path)
        {
            var data = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Utf8));
            foreach (Dictionary<string, object> item in (System.Collections.IEnumerable)data["products"])
            {
                string id = Text(item, "Id"), version = Text(item, "Version");
                string name = id + "-" + version, url = baseUrl + "/packages/" + name + ".zip";
                var product = new Dictionary<string, object>();
                foreach (var field in new[] { "Id", "Name", "Version", "Description", "Status", "Url", "Manual", "GuideUrl", "Kind" })
                    product[field] = field == "Url" ? url : Text(item, field);
                var readme = "# " + product["Name"] + "\n\n版本：" + version + "\n\n" + product["Description"] + "\n";
                var bytes = Zip(new Dictionary<string, byte[]> { { "README.md", Utf8.GetBytes(readme) }, { "product.json", Utf8.GetBytes(Json.Serialize(product)) } });
                Packages[name] = bytes;
                object bad;
                bool badHash = item.TryGetValue("BadHash", out bad) && bad is bool && (bool)bad;
                var published = badHash ? bytes.Concat(new byte[] { 0 }).ToArray() : bytes;
                Products.Add(product);
                Releases.Add(new Dictionary<string, object> { { "Name", product["Name"] }, { "Version", version }, { "DownloadUrl", url }, { "Sha256", Sha256(published) } });
            }
            var skillVersion = Text(data, "skillVersion");
            var skillMd = "---\nname: galsalia-trade-workbench\nversion: " + skillVersion
                + "\ndescription: 外贸标准技能：客户开发、询盘回复与订单跟进的工作流程。\n---\n\n"
                + "# 外贸标准技能\n\n按客户开发、询盘回复、报价与订单跟进的步骤协助外贸业务员工作。\n";
            var skillZip = Zip(new Dictionary<string, byte[]> { { "SKILL.md", Utf8.GetBytes(skillMd) } });
            Packages["skill-" + skillVersion] = skillZip;
            skill = new Dictionary<string, object> { { "Name", "外贸标准技能" }, { "Version", skillVersion }, { "DownloadUrl", baseUrl + "/packages/skill-" + skillVersion + ".zip" }, { "Sha256", Sha256(skillZip) } };
            object list;
            notices = data.TryGetValue("notices", out list) && list != null ? list : new object[0];
        }

        private static void LoadRelease(string keyPath, string dir, string version, int build, bool expired, bool tamper)
        {
            var files = new Dictionary<string, byte[]>();
            foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                files[file.Substring(dir.TrimEnd(Path.DirectorySeparatorChar).Length + 1).Replace(Path.DirectorySeparatorChar, '/')] = File.ReadAllBytes(file);
            var package = Zip(files);
            var hash = Sha256(package);
            if (tamper)
            {
                package = (byte[])package.Clone();
                package[package.Length - 1] ^= 0xFF;
            }
            Packages["update-" + version] = package;
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var manifest = new Dictionary<string, object>
            {
                { "version", version },
                { "build", build },
                { "notes", new[] { "本地测试服务发布的版本 " + version + "。", "更新包含 " + files.Count + " 个文件。" } },
                { "url", baseUrl + "/packages/update-" + version + ".zip" },
                { "sha256", hash },
                { "expires", expired ? now - 86400 : now + 7 * 86400 }
            };
            var payload = Utf8.GetBytes(Json.Serialize(manifest));
            byte[] signature;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(File.ReadAllText(keyPath));
                signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            update = new Dictionary<string, object> { { "payload", Convert.ToBase64String(payload) }, { "signature", Convert.ToBase64String(signature) } };
            Console.WriteLine("release " + version + " (build " + build + "): " + files.Count + " files, sha256 " + hash);
        }

        private static void Serve(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Utf8)) body = reader.ReadToEnd();
                lock (Gate) reply = Route(context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Request.Headers["Authorization"], body);
            }
            catch (Exception error) when (error is ArgumentException || error is InvalidOperationException)
            {
                reply = Error(400, "请求格式不正确。");
            }
            catch (Exception error)
            {
                Console.WriteLine("error: " + error.Message);
                reply = Error(500, "服务内部错误。");
            }
            try
            {
                var response = context.Response;
                response.StatusCode = reply.Status;
                response.ContentType = reply.Bytes != null ? "application/zip" : "application/json; charset=utf-8";
                if (reply.RetryAfter > 0) response.Headers["Retry-After"] = reply.RetryAfter.ToString();
                var bytes = reply.Bytes ?? Utf8.GetBytes(Json.Serialize(reply.Body));
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception error)
            {
                Console.WriteLine("error: " + error.Message);
            }
        }

        private static Reply Route(string method, string path, string authorization, string body)
        {
            bool get = method == "GET", post = method == "POST";
            if (post && path == "/api/desktop/login/start") return LoginStart(Parse(body));
            if (post && path == "/api/desktop/login/verify") return LoginVerify(Parse(body));
            if (get && path == "/api/desktop/products") return Ok(new Dictionary<string, object> { { "products", Products }, { "releases", Releases }, { "skill", skill } });
            if (get && path == "/api/desktop/notifications") return Ok(notices);
            if (get && path == "/api/desktop/updates/latest") return update != null ? Ok(update) : Error(404, "暂无可用更新。");
            if (post && path == "/api/desktop/telemetry")
            {
                Parse(body);
                Console.WriteLine("report: " + body.Replace("\r", " ").Replace("\n", " "));
                return Ok(new Dictionary<string, object>());
            }
            byte[] package;
            if (get && path.StartsWith("/packages/") && path.EndsWith(".zip") && Packages.TryGetValue(path.Substring(10, path.Length - 14), out package))
                return new Reply { Bytes = package };
            // The client sends logout as POST from one menu and as GET from another.
            bool session = get && path == "/api/desktop/session", ticket = post && path == "/api/desktop/browser-ticket";
            bool logout = (post || get) && path == "/api/desktop/logout";
            if (!session && !ticket && !logout) return Error(404, "未找到");
            var token = authorization != null && authorization.StartsWith("Bearer ") ? authorization.Substring(7).Trim() : "";
            Session current;
            if (!Sessions.TryGetValue(token, out current) || current.ExpiresAt < Now()) return Error(401, "登录已失效，请重新登录。");
            if (ticket) return Ok(new Dictionary<string, object> { { "url", baseUrl + "/desktop-signin#" + RandomHex(32) }, { "expiresIn", 60 } });
            if (logout)
            {
                Sessions.Remove(token);
                Console.WriteLine("revoked " + token.Substring(0, 8));
                return Ok(new Dictionary<string, object> { { "status", "revoked" } });
            }
            var user = Users[current.Email];
            var at = user.Email.IndexOf('@');
            var masked = user.Email.Substring(0, 1) + "***" + user.Email.Substring(at);
            var profile = new Dictionary<string, object> { { "id", user.Id }, { "maskedEmail", masked }, { "email", user.Email }, { "registeredAt", user.RegisteredAt } };
            return Ok(new Dictionary<string, object> { { "user", profile }, { "expiresAt", current.ExpiresAt } });
        }

        private static Reply LoginStart(Dictionary<string, object> request)
        {
            var email = Text(request, "email").Trim().ToLowerInvariant();
            if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return Error(400, "邮箱地址格式不正确。");
            DateTime last;
            if (LastStart.TryGetValue(email, out last) && (DateTime.UtcNow - last).TotalSeconds < 60)
            {
                var left = (int)Math.Ceiling(60 - (DateTime.UtcNow - last).TotalSeconds);
                var reply = Error(429, "请求过于频繁，请 " + left + " 秒后再试。");
                reply.RetryAfter = left;
                ((Dictionary<string, object>)reply.Body)["retryAfter"] = left;
                return reply;
            }
            var bytes = new byte[4];
            Random.GetBytes(bytes);
            var code = (BitConverter.ToUInt32(bytes, 0) % 1000000).ToString("D6");
            var id = RandomHex(32);
            LastStart[email] = DateTime.UtcNow;
            Challenges[id] = new Challenge { Email = email, CodeChallenge = Text(request, "codeChallenge"), Code = code, Expiry = DateTime.UtcNow.AddMinutes(10) };
            Console.WriteLine("login code for " + email + ": " + code);
            return Ok(new Dictionary<string, object> { { "challenge", id }, { "retryAfter", 60 }, { "message", "验证码已发送至 " + email + "，10 分钟内有效。" } });
        }

        private static Reply LoginVerify(Dictionary<string, object> request)
        {
            var id = Text(request, "challenge");
            Challenge challenge;
            if (!Challenges.TryGetValue(id, out challenge) || challenge.Expiry < DateTime.UtcNow)
            {
                Challenges.Remove(id);
                return Error(400, "验证码已失效，请重新获取。");
            }
            string expected;
            using (var sha = SHA256.Create())
                expected = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(Text(request, "codeVerifier")))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            if (expected != challenge.CodeChallenge) return Error(400, "登录校验未通过，请重新获取验证码。");
            if (Text(request, "code").Trim() != challenge.Code)
            {
                if (++challenge.Failures >= 5)
                {
                    Challenges.Remove(id);
                    return Error(400, "验证码错误次数过多，请重新获取。");
                }
                return Error(400, "验证码不正确。");
            }
            Challenges.Remove(id);
            if (!Users.ContainsKey(challenge.Email))
                Users[challenge.Email] = new User { Id = RandomHex(16), Email = challenge.Email, RegisteredAt = Now() };
            var token = RandomHex(32);
            var expires = Now() + 30 * 86400;
            Sessions[token] = new Session { Email = challenge.Email, ExpiresAt = expires };
            return Ok(new Dictionary<string, object> { { "status", "approved" }, { "token", token }, { "expiresAt", expires } });
        }

        private static Dictionary<string, object> Parse(string body)
        {
            var value = Json.Deserialize<Dictionary<string, object>>(body);
            if (value == null) throw new ArgumentException("empty body");
            return value;
        }

        private static string Text(Dictionary<string, object> map, string key)
        {
            object value;
            return map.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : "";
        }

        private static Reply Ok(object body)
        {
            return new Reply { Body = body };
        }

        private static Reply Error(int status, string message)
        {
            return new Reply { Status = status, Body = new Dictionary<string, object> { { "message", message } } };
        }

        private static byte[] Zip(Dictionary<string, byte[]> files)
        {
            using (var memory = new MemoryStream())
            {
                using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    foreach (var file in files)
                    {
                        // A fixed entry time keeps a package's bytes, and so its hash, the same across starts.
                        var entry = archive.CreateEntry(file.Key);
                        entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
                        using (var stream = entry.Open()) stream.Write(file.Value, 0, file.Value.Length);
                    }
                }
                return memory.ToArray();
            }
        }

        private static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        private static string RandomHex(int bytes)
        {
            var data = new byte[bytes];
            Random.GetBytes(data);
            return string.Concat(data.Select(b => b.ToString("x2")));
        }

        private static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }
}
