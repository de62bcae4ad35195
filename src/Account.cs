using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace CalraDex
{
    internal sealed class EmptyRequest
    {
    }

    internal sealed class DesktopApiException : Exception
    {
        internal DesktopApiException(string message, int status, int retryAfter) : base(message)
        {
            Status = status;
            RetryAfter = retryAfter;
        }

        internal int Status { get; private set; }
        internal int RetryAfter { get; private set; }
    }

    internal sealed class DesktopNotice
    {
        public string id = "", title = "", body = "";
    }

    /// <summary>
    /// JSON over HTTP to the vendor service, and the signed-in session kept protected on disk.
    /// </summary>
    internal static class DesktopAccount
    {
        internal static string Service
        {
            get
            {
                var value = Environment.GetEnvironmentVariable("GALSALIA_SERVICE");
                return (string.IsNullOrEmpty(value) ? "https://portal.example" : value).TrimEnd('/');
            }
        }

        private static string SessionPath { get { return Path.Combine(Engine.DataRoot, "account.dat"); } }

        internal static T Request<T>(string path, object body, string token = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(Service + path);
            request.Method = body == null ? "GET" : "POST";
            request.Accept = "application/json";
            request.Timeout = 20000;
            if (!string.IsNullOrEmpty(token)) request.Headers["Authorization"] = "Bearer " + token;
            try
            {
                if (body != null)
                {
                    var data = Engine.Utf8.GetBytes(CustomerInbox.Serialize(body));
                    request.ContentType = "application/json; charset=utf-8";
                    using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
                }
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Engine.Utf8))
                    return CustomerInbox.Decode<T>(reader.ReadToEnd());
            }
            catch (WebException error)
            {
                var response = error.Response as HttpWebResponse;
                if (response == null) throw;
                using (response)
                using (var reader = new StreamReader(response.GetResponseStream(), Engine.Utf8))
                {
                    Dictionary<string, object> reply = null;
                    try { reply = CustomerInbox.Decode<Dictionary<string, object>>(reader.ReadToEnd()); } catch (ArgumentException) { }
                    object message, retry;
                    int seconds;
                    if (!int.TryParse(response.Headers["Retry-After"], out seconds) && reply != null && reply.TryGetValue("retryAfter", out retry) && retry is int) seconds = (int)retry;
                    var text = reply != null && reply.TryGetValue("message", out message) ? Convert.ToString(message) : "服务暂时无法完成请求（" + (int)response.StatusCode + "）。";
                    throw new DesktopApiException(text, (int)response.StatusCode, seconds);
                }
            }
        }

        private static string Base64Url(byte[] data) { return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        internal static string Verifier()
        {
            var data = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(data);
            return Base64Url(data);
        }

        internal static string Challenge(string verifier)
        {
            using (var sha = SHA256.Create()) return Base64Url(sha.ComputeHash(System.Text.Encoding.ASCII.GetBytes(verifier)));
        }

        internal static DesktopSession Load()
        {
            if (!File.Exists(SessionPath)) return null;
            try { return CustomerInbox.Decode<DesktopSession>(Engine.Utf8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(SessionPath), null, DataProtectionScope.CurrentUser))); }
            catch (CryptographicException) { return null; }
        }

        internal static void Save(DesktopSession session)
        {
            Directory.CreateDirectory(Engine.DataRoot);
            File.WriteAllBytes(SessionPath, ProtectedData.Protect(Engine.Utf8.GetBytes(CustomerInbox.Serialize(session)), null, DataProtectionScope.CurrentUser));
        }

        internal static void Clear()
        {
            if (File.Exists(SessionPath)) File.Delete(SessionPath);
        }
    }
}
