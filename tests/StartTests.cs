/*
 * Checks that the connector answers JSON-RPC lines read from a reader, and that the main window
 * shows the Sandbox workspace. All walks a control tree depth first, and other test classes use it
 * to find control texts.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace CalraDex.Tests
{
    [Collection("home")]
    public class StartTests
    {
        [Fact]
        public void ConnectorAnswersAToolCallAfterInitialize()
        {
            using (var box = new Sandbox())
            {
                // Each request is one newline-terminated JSON line, with initialize before
                // tools/call. The second reply must carry the sandbox customer's id and no error
                // flag.
                var input = new StringReader(
                    "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"clientInfo\":{\"name\":\"test\"}}}\n" +
                    "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/call\",\"params\":{\"name\":\"find_customers\",\"arguments\":{\"query\":\"acme\"}}}\n");
                var output = new StringWriter();
                CustomerInboxBridge.Run(CustomerInbox.Root(box.Workspace), input, output);
                // Empty entries are dropped so a trailing newline does not count as a reply.
                var lines = output.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(2, lines.Length);
                Assert.Contains("ACME-001", lines[1]);
                Assert.DoesNotContain("\"isError\":true", lines[1]);
            }
        }

        [Fact]
        public void AppWindowOpensOnTheWorkspace()
        {
            using (var box = new Sandbox())
            {
                // Prepare runs on the workspace before the window opens. DoEvents lets the window
                // lay out so the heading, the progress section and the one-customer summary can be
                // found.
                Engine.Prepare(null, box.Workspace);
                using (var window = new MainWindow(true))
                {
                    window.Show();
                    Application.DoEvents();
                    var texts = All(window).Select(c => c.Text).ToList();
                    Assert.Contains("我的工作台。", texts);
                    Assert.Contains("客户进展", texts);
                    Assert.Contains(texts, t => t.StartsWith("1 个客户"));
                }
            }
        }

        /// <summary>
        /// A recursive iterator that yields each child and then all of its descendants before
        /// moving to the next sibling. The parent itself is not yielded.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (var inner in All(child)) yield return inner;
            }
        }
    }
}
