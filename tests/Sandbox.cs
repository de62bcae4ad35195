/*
 * Creates a unique temp home and points HOME, USERPROFILE and XDG_DATA_HOME at it, so code under
 * test resolves its data there. It then lays out a workspace with one customer, Acme, whose state
 * card carries the id ACME-001 that other tests search for. Dispose deletes the whole tree.
 */
using System;
using System.IO;

namespace CalraDex.Tests
{
    /// <summary>
    /// Each test gets its own home folder (data, assistant profile, documents) and a workspace
    /// with one customer.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        internal readonly string Home = Path.Combine(Path.GetTempPath(), "galsalia-test-" + Guid.NewGuid().ToString("N"));
        internal string Workspace { get { return Path.Combine(Home, "ws"); } }
        internal string CustomerDir { get { return Path.Combine(Workspace, "06-我的业务", "Acme"); } }

        internal Sandbox()
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("USERPROFILE", Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
            // Clearing this variable drops any assistant path that an earlier test set.
            Environment.SetEnvironmentVariable("GALSALIA_ASSISTANT", null);
            Directory.CreateDirectory(Path.Combine(CustomerDir, "原始资料"));
            File.WriteAllText(Path.Combine(CustomerDir, "02-客户状态卡.md"), "---\n客户ID: ACME-001\n---\n# 状态卡\n阶段：初次接触\n");
            File.WriteAllText(Path.Combine(CustomerDir, "00-客户档案.md"), "# Acme\n域名：acme.example\n");
            File.WriteAllText(Path.Combine(Workspace, "06-我的业务", "00-客户总览.md"), "# 客户总览\n");
        }

        public void Dispose()
        {
            // Only an IOException while deleting is swallowed, so such a cleanup failure does not
            // fail the test.
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }
    }
}
