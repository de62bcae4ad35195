using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace CalraDex.Tests
{
    /// <summary>
    /// Detection, the skill, the connection in the assistant's MCP config, handoff and presence.
    /// </summary>
    [Collection("home")]
    public class AssistantTests
    {
        /// <summary>
        /// Four levels up from the assembly folder: for tests/bin/Debug/net48, the steps go to
        /// Debug, bin, tests and then the repository root.
        /// </summary>
        internal static readonly string Repo = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(AssistantTests).Assembly.Location), "..", "..", "..", ".."));
        internal static string StandIn { get { return Path.Combine(Repo, "stubs", "assistant", "bin", "Debug", "net48", "WorkBuddy.exe"); } }
        /// <summary>
        /// Location of the assembly holding Engine, given to Prepare and Inspect as the program
        /// path the connection refers to.
        /// </summary>
        static string App { get { return Assembly.GetAssembly(typeof(Engine)).Location; } }
        /// <summary>
        /// Per-sandbox assistant config, so the tests never touch the real home folder's file.
        /// </summary>
        static string Config(Sandbox box) { return Path.Combine(box.Home, ".workbuddy", "mcp.json"); }

        [Fact]
        public void SkillIsInstalledAndReplacedOnlyWithConsent()
        {
            using (var box = new Sandbox())
            {
                // The variable is process-wide and is not reset in this test.
                Environment.SetEnvironmentVariable("GALSALIA_ASSISTANT", StandIn);
                var detection = Engine.Detect();
                Assert.True(detection.CanInstall);
                var state = Engine.Install(box.Workspace, detection, null, null, delegate { });
                var skill = Path.Combine(box.Home, ".workbuddy", "skills", Engine.SkillName, "SKILL.md");
                Assert.True(state.SkillFilesInstalled && File.Exists(skill));
                Assert.True(Engine.LoadState().SkillFilesInstalled);
                // Editing the installed SKILL.md makes it differ from what was installed, which
                // InspectSkill must report as needing consent.
                File.AppendAllText(skill, "本地修改\n");
                var assessment = Engine.InspectSkill(detection);
                Assert.True(assessment.RequiresConsent && !assessment.Downgrade);
                // With no assessment passed, Install must refuse to overwrite the edited skill.
                Assert.Throws<Exception>(() => Engine.Install(box.Workspace, detection, state, null, delegate { }));
                Engine.Install(box.Workspace, detection, state, assessment, delegate { });
                Assert.DoesNotContain("本地修改", File.ReadAllText(skill));
                // Single() also checks that exactly one backup was made, holding the local edit.
                Assert.Contains("本地修改", File.ReadAllText(Directory.GetFiles(Path.Combine(box.Home, ".local", "share", "Galsalia", "skill-backups"), "SKILL.md", SearchOption.AllDirectories).Single()));
                // Assumes the installed front matter reads version 0.4.7. Raising it to 0.9.0
                // makes the shipped skill older than the installed one.
                File.WriteAllText(skill, File.ReadAllText(skill).Replace("version: 0.4.7", "version: 0.9.0"));
                Assert.True(Engine.InspectSkill(detection).Downgrade);
            }
        }

        [Fact]
        public void ConnectingKeepsOtherEntriesAndDisconnectingRemovesOnlyOurs()
        {
            using (var box = new Sandbox())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Config(box)));
                // A foreign server entry that connecting and disconnecting must both leave alone.
                File.WriteAllText(Config(box), "{\"mcpServers\":{\"other\":{\"type\":\"stdio\",\"command\":\"x\"}}}");
                Assert.Equal("unprepared", AssistantRegistration.Inspect(box.Workspace, App).State);
                var receipt = AssistantRegistration.Prepare(box.Workspace, App, AssistantRegistration.Profile(), Engine.DataRoot, "");
                Assert.Contains("\"other\"", File.ReadAllText(receipt.Backup));
                Assert.Equal("ready", AssistantRegistration.Inspect(box.Workspace, App).State);
                Assert.Contains("--customer-inbox-mcp", File.ReadAllText(Config(box)));
                AssistantRegistration.Unlink(box.Workspace);
                // Compared as exact text, so Unlink must restore the file byte for byte,
                // formatting included.
                Assert.Equal("{\"mcpServers\":{\"other\":{\"type\":\"stdio\",\"command\":\"x\"}}}", File.ReadAllText(Config(box)));
            }
        }

        [Fact]
        public void AConnectionForAnotherWorkspaceIsReplacedOnlyWithItsHash()
        {
            using (var box = new Sandbox())
            {
                var other = Directory.CreateDirectory(Path.Combine(box.Home, "other")).FullName;
                AssistantRegistration.Prepare(other, App, AssistantRegistration.Profile(), Engine.DataRoot, "");
                // An empty hash refuses the takeover, and the exception names the workspace that
                // holds the connection.
                var conflict = Assert.Throws<AssistantConflict>(() => AssistantRegistration.Prepare(box.Workspace, App, AssistantRegistration.Profile(), Engine.DataRoot, ""));
                Assert.Equal(other, conflict.PreviousWorkspace);
                // A wrong hash is refused just like an empty one. Only conflict.Hash, used next,
                // is accepted.
                Assert.Throws<AssistantConflict>(() => AssistantRegistration.Prepare(box.Workspace, App, AssistantRegistration.Profile(), Engine.DataRoot, "0"));
                AssistantRegistration.Prepare(box.Workspace, App, AssistantRegistration.Profile(), Engine.DataRoot, conflict.Hash);
                Assert.Equal("ready", AssistantRegistration.Inspect(box.Workspace, App).State);
            }
        }

        [Fact]
        public void HandoffOpensTheDetectedAssistantWithThePrompt()
        {
            using (var box = new Sandbox())
            {
                var note = CustomerInbox.Add(box.Workspace, "客户要样品");
                Assert.Throws<Exception>(() => CustomerInbox.AssistantUrl("x", false));
                Environment.SetEnvironmentVariable("GALSALIA_ASSISTANT", StandIn);
                Assert.Equal(StandIn, CustomerInbox.AssistantUrl("x", false));
                var prompt = CustomerInboxBridge.Prompt(box.Workspace, note);
                Assert.Contains(note.Id, prompt);
                Assert.Contains(box.Workspace, prompt);
            }
        }

        [Fact]
        public void PresenceIsRecordedOnlyAfterInitialize()
        {
            using (var box = new Sandbox())
            {
                var receipt = AssistantRegistration.Prepare(box.Workspace, App, AssistantRegistration.Profile(), Engine.DataRoot, "");
                // A tools/list request alone must not count as the assistant having connected.
                CustomerInboxBridge.Run(box.Workspace, new StringReader("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}\n"), new StringWriter());
                Assert.False(AssistantPresence.Responded(box.Workspace, receipt));
                CustomerInboxBridge.Run(box.Workspace, new StringReader("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{}}\n"), new StringWriter());
                Assert.True(AssistantPresence.Responded(box.Workspace, receipt));
            }
        }

        [Fact]
        public void TheStandInAssistantStartsTheConfiguredConnector()
        {
            using (var box = new Sandbox())
            {
                var receipt = AssistantRegistration.Prepare(box.Workspace, App, AssistantRegistration.Profile(), Engine.DataRoot, "");
                var start = new ProcessStartInfo("mono", "\"" + StandIn + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
                using (var process = Process.Start(start))
                {
                    // Output is read to the end before WaitForExit, so a full output pipe cannot
                    // block the child.
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    Assert.Contains("galsalia-customer-inbox: 10 tools", output);
                }
                // Presence is checked after the child exits, so it must have been recorded on disk
                // by the child's connector.
                Assert.True(AssistantPresence.Responded(box.Workspace, receipt));
            }
        }
    }
}
