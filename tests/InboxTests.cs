/*
 * Xunit tests in the "home" collection for notes and decision tickets in a Sandbox workspace
 * holding exactly one customer, Acme. Notes move through add, clarify, proposal, apply, undo and
 * recovery. Tickets move through submit, decide, claim, report and finish, and the revision passed
 * at each step must match the current one. Helpers build the assistant's requests as JSON text and
 * send them through the connector, so many assertions are substring checks on the returned JSON. A
 * failed check surfaces as an Exception, which the tests expect with Assert.Throws<Exception>.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CalraDex.Tests
{
    /// <summary>
    /// The customer workspace jobs, with the assistant's side played through the connector.
    /// </summary>
    [Collection("home")]
    public class InboxTests
    {
        /// <summary>
        /// Decodes the JSON text, runs the named connector tool and serializes its result back to
        /// text. A refused call throws instead of returning.
        /// </summary>
        internal static string Tool(string root, string name, string json)
        {
            return CustomerInbox.Serialize(CustomerInboxBridge.Call(root, name, CustomerInbox.Decode<Dictionary<string, object>>(json)));
        }

        internal static Dictionary<string, object> Map(string json) { return CustomerInbox.Decode<Dictionary<string, object>>(json); }

        /// <summary>
        /// Single() throws unless the workspace has exactly one customer, which the sandbox
        /// supplies.
        /// </summary>
        internal static InboxCustomer Acme(string root) { return CustomerInbox.Customers(root).Single(); }

        /// <summary>
        /// Fetched fresh on every call, so a proposal or ticket built later carries the version
        /// current at that moment.
        /// </summary>
        internal static string ContextVersion(string root) { return (string)Map(Tool(root, "read_customer_context", "{\"customerId\":\"" + Acme(root).Id + "\"}"))["ContextVersion"]; }

        /// <summary>
        /// Uses the note's Revision as held in the passed object, so a stale object yields a stale
        /// proposal. extra is spliced into the only event just before its closing brace, so it must
        /// begin with a comma. A non-empty questions array makes the proposal ask for
        /// clarification.
        /// </summary>
        internal static string Proposal(string root, CustomerNote note, string extra = "", string questions = "[]")
        {
            var c = Acme(root);
            return Tool(root, "submit_note_proposal", "{\"noteId\":\"" + note.Id + "\",\"revision\":" + note.Revision + ",\"proposal\":{\"Summary\":\"客户要选型表\",\"Questions\":" + questions + ",\"Events\":[{\"CustomerId\":\"" + c.Id + "\",\"ContextVersion\":\"" + ContextVersion(root) + "\",\"Project\":\"\",\"Contact\":\"\",\"EventDate\":\"2026-12-10\",\"Summary\":\"客户希望周五前收到选型表\",\"Source\":\"用户口述\",\"Facts\":[\"周五前要选型表\"],\"Judgments\":[],\"TeamOpinions\":[],\"OpenQuestions\":[],\"NextAction\":\"发送选型表\",\"Owner\":\"我\",\"DueDate\":\"\",\"WaitingFor\":\"us\",\"NextActionDate\":\"2026-12-12\"" + extra + "}]}}");
        }

        /// <summary>
        /// sources is a JSON array of workspace-relative paths. revision defaults to 0 for a new
        /// request.
        /// </summary>
        internal static string Ticket(string root, string id, string sources, int revision = 0)
        {
            return Tool(root, "submit_decision_request", "{\"request\":{\"RequestId\":\"" + id + "\",\"CustomerId\":\"" + Acme(root).Id + "\",\"ContextVersion\":\"" + ContextVersion(root) + "\",\"Title\":\"是否先寄样\",\"Question\":\"客户要样品\",\"Recommendation\":\"先寄两件\",\"Kind\":\"prepare\",\"Sources\":" + sources + ",\"Revision\":" + revision + "}}");
        }

        [Fact]
        public void TicketIsApprovedClaimedReportedAndFinished()
        {
            using (var box = new Sandbox())
            {
                var root = CustomerInbox.Root(box.Workspace);
                File.WriteAllText(Path.Combine(box.CustomerDir, "原始资料", "mail.txt"), "请寄样");
                var id = Guid.NewGuid().ToString("N");
                // The status card and the mail file are the evidence the request cites, so the
                // mail is written first.
                Ticket(root, id, "[\"06-我的业务/Acme/02-客户状态卡.md\",\"06-我的业务/Acme/原始资料/mail.txt\"]");
                // Revision 1 is the one the submitted ticket is expected to have. Each later step
                // expects the revision left by the one before: claim at ticket.Revision, report
                // one higher, finish two higher.
                var ticket = DecisionQueue.Decide(root, id, 1, "approve", "");
                var claim = Map(Tool(root, "claim_decision_request", "{\"ticketId\":\"" + id + "\",\"revision\":" + ticket.Revision + "}"));
                // Written before the report so the listed output exists.
                File.WriteAllText(Path.Combine(box.CustomerDir, "寄样清单.md"), "两件");
                // The lease token from the claim must accompany the report.
                var report = Tool(root, "report_decision_result", "{\"ticketId\":\"" + id + "\",\"revision\":" + (ticket.Revision + 1) + ",\"leaseToken\":\"" + claim["token"] + "\",\"result\":\"已整理寄样清单\",\"outputs\":[\"06-我的业务/Acme/寄样清单.md\"]}");
                Assert.Contains("result_review", report);
                var done = DecisionQueue.Finish(root, id, ticket.Revision + 2, true, "");
                Assert.Equal("completed", done.Status);
            }
        }

        [Fact]
        public void WorkspaceIsFoundAndWatched()
        {
            using (var box = new Sandbox())
            {
                var empty = Directory.CreateDirectory(Path.Combine(box.Home, "empty")).FullName;
                // A folder with no customer files has no customers and is not a ready workspace.
                Assert.True(CustomerInbox.Customers(empty).Count == 0 && !Engine.WorkspaceReady(empty));
                Assert.Equal("ACME-001", Acme(box.Workspace).RecordId);
                using (var monitor = new WorkspaceMonitor(box.Workspace))
                {
                    File.WriteAllText(Path.Combine(box.CustomerDir, "01-开发日志.md"), "# 日志\n");
                    // Polls up to 50 times at 100 ms, about five seconds, for the file watcher to
                    // see the write.
                    for (int i = 0; i < 50 && !monitor.Dirty; i++) System.Threading.Thread.Sleep(100);
                    // Drain returns the collected changes with workspace-relative paths.
                    Assert.Contains(monitor.Drain(), c => c.Relative.EndsWith("01-开发日志.md"));
                }
            }
        }

        [Fact]
        public void NoteIsSavedAndEmptyTextRefused()
        {
            using (var box = new Sandbox())
            {
                var note = CustomerInbox.Add(box.Workspace, "客户问交期");
                Assert.Equal("saved", CustomerInbox.List(box.Workspace).Single().Status);
                // Text that is only spaces and line breaks is refused.
                Assert.Throws<Exception>(() => CustomerInbox.Add(box.Workspace, "  \r\n "));
                Assert.Contains(note.Id, Tool(box.Workspace, "list_pending_notes", "{}"));
            }
        }

        [Fact]
        public void ClarifyRaisesRevisionAndRefusesAnOlderProposal()
        {
            using (var box = new Sandbox())
            {
                var root = CustomerInbox.Root(box.Workspace);
                var note = CustomerInbox.Add(root, "客户问交期");
                var clarified = CustomerInbox.Clarify(root, note.Id, "是 Acme 的项目");
                // Clarifying takes the note from revision 1 to 2.
                Assert.Equal(2, clarified.Revision);
                // Proposal reuses the pre-clarify note object, so it sends revision 1 and must be
                // refused.
                var error = Assert.Throws<Exception>(() => Proposal(root, note));
                Assert.Contains("重新读取原话", error.Message);
            }
        }

        [Fact]
        public void OpenQuestionsKeepANoteFromBeingFiled()
        {
            using (var box = new Sandbox())
            {
                var root = CustomerInbox.Root(box.Workspace);
                var note = CustomerInbox.Add(root, "老王说要报价");
                // A proposal with an open question leaves the note in clarify instead of proposed.
                Assert.Contains("\"status\":\"clarify\"", Proposal(root, note, questions: "[\"是哪位客户？\"]"));
                // Filing is refused while the question is open.
                Assert.Throws<Exception>(() => CustomerInbox.Apply(root, note.Id, CustomerInbox.Get(root, note.Id).Proposal.Id));
            }
        }

        [Fact]
        public void RejectingAProposalNeedsAReason()
        {
            using (var box = new Sandbox())
            {
                var root = CustomerInbox.Root(box.Workspace);
                var note = CustomerInbox.Add(root, "客户问交期");
                Proposal(root, note);
                var proposal = CustomerInbox.Get(root, note.Id).Proposal.Id;
                // A blank reason is refused.
                Assert.Throws<Exception>(() => CustomerInbox.Reject(root, note.Id, proposal, " "));
                Assert.Equal("rejected", CustomerInbox.Reject(root, note.Id, proposal, "客户不对").Status);
                // Once rejected, the note takes no new proposal, and the error names the
                // rejection.
                Assert.Contains("拒绝", Assert.Throws<Exception>(() => Proposal(root, note)).Message);
            }
        }

        [Fact]
        public void MaterialIsCopiedIntoTheCustomersOriginals()
        {
            using (var box = new Sandbox())
            {
                var source = Path.Combine(box.Home, "reply.eml");
                File.WriteAllText(source, "Subject: sample");
                var saved = CustomerInbox.SaveMaterial(box.Workspace, Acme(box.Workspace).Id, source);
                Assert.Contains("原始资料", saved);
                // The returned path is workspace-relative and PathIn resolves it to the copy on
                // disk.
                Assert.Equal("Subject: sample", File.ReadAllText(CustomerInbox.PathIn(box.Workspace, saved)));
                // Saving the same source again returns the same path.
                Assert.Equal(saved, CustomerInbox.SaveMaterial(box.Workspace, Acme(box.Workspace).Id, source));
            }
        }

        [Fact]
        public void RemindersAndDoneActionsAreKept()
        {
            using (var box = new Sandbox())
            {
                var root = CustomerInbox.Root(box.Workspace);
                WorkspaceFiles.SaveReminders(root, new List<WorkspaceReminder> { new WorkspaceReminder { Id = "r1", Title = "回访", Customer = "Acme", Due = "2026-12-20", Done = true } });
                // The Done flag survives a save and read of the reminders.
                Assert.True(WorkspaceFiles.ReadReminders(root).Single().Done);
                var note = CustomerInbox.Add(root, "客户要选型表");
                Proposal(root, note);
                CustomerInbox.Apply(root, note.Id, CustomerInbox.Get(root, note.Id).Proposal.Id);
                // Filing the proposal creates one action, from the event's NextAction.
                var action = CustomerInbox.Actions(root).Single();
                CustomerInbox.CompleteAction(root, action.Id, true);
                Assert.True(CustomerInbox.Actions(root).Single().Done);
            }
        }

        [Fact]
        public void StaleContextAndChangedEvidenceAreRefused()
        {
            using (var box = new Sandbox())
            {
                var root = CustomerInbox.Root(box.Workspace);
                var mail = Path.Combine(box.CustomerDir, "原始资料", "mail.txt");
                File.WriteAllText(mail, "周五前要选型表");
                var note = CustomerInbox.Add(root, "客户要选型表");
                // The proposal records the mail file as evidence while it still holds its first
                // text.
                Proposal(root, note, ",\"EvidencePaths\":[\"06-我的业务/Acme/原始资料/mail.txt\"]");
                // Changing the evidence after proposing must make filing fail.
                File.WriteAllText(mail, "改过的原件");
                Assert.Contains("原件已变化", Assert.Throws<Exception>(() => CustomerInbox.Apply(root, note.Id, CustomerInbox.Get(root, note.Id).Proposal.Id)).Message);
                // Captured before the status card is edited next, so the request below carries an
                // outdated context version.
                var version = ContextVersion(root);
                File.AppendAllText(Path.Combine(box.CustomerDir, "02-客户状态卡.md"), "阶段：报价\n");
                var id = Guid.NewGuid().ToString("N");
                var request = new DecisionRequest { RequestId = id, CustomerId = Acme(root).Id, ContextVersion = version, Title = "t", Question = "q", Recommendation = "r", Sources = new[] { "06-我的业务/Acme/02-客户状态卡.md" } };
                // Submit is called directly, without the connector, and refuses the outdated
                // version.
                Assert.Contains("上下文已变化", Assert.Throws<Exception>(() => DecisionQueue.Submit(root, request)).Message);
            }
        }

        [Fact]
        public void ALeaseTokenMustMatchAndBeCurrent()
        {
            using (var box = new Sandbox())
            {
                var root = CustomerInbox.Root(box.Workspace);
                var id = Guid.NewGuid().ToString("N");
                Ticket(root, id, "[\"06-我的业务/Acme/02-客户状态卡.md\"]");
                // Deciding at revision 1 leaves the ticket at 2, the revision the claim is made
                // at. The report is then made at 3.
                DecisionQueue.Decide(root, id, 1, "approve", "");
                var token = (string)Map(CustomerInbox.Serialize(DecisionQueue.Claim(root, id, 2)))["token"];
                File.WriteAllText(Path.Combine(box.CustomerDir, "out.md"), "x");
                var outputs = new[] { "06-我的业务/Acme/out.md" };
                // A token that is not the one from the claim is refused.
                Assert.Throws<Exception>(() => DecisionQueue.Report(root, id, 3, "wrong", "done", outputs));
                var ticket = Directory.GetFiles(Path.Combine(root, ".galsalia", "decisions", "tickets")).Single();
                var until = DecisionQueue.Read(root, id).LeaseUntil;
                // Moves the lease end one minute into the past by editing the ticket file. This
                // only works because LeaseUntil appears verbatim in the file, and "o" writes the
                // same round-trip format.
                File.WriteAllText(ticket, File.ReadAllText(ticket).Replace(until, DateTimeOffset.UtcNow.AddMinutes(-1).ToString("o")));
                // Even the right token is refused once the lease has run out.
                Assert.Throws<Exception>(() => DecisionQueue.Report(root, id, 3, token, "done", outputs));
            }
        }

        [Fact]
        public void TheSameCommunicationIsFiledOnce()
        {
            using (var box = new Sandbox())
            {
                var root = CustomerInbox.Root(box.Workspace);
                File.WriteAllText(Path.Combine(box.CustomerDir, "原始资料", "mail.txt"), "邮件");
                // The same CommunicationKey and evidence are used for both notes, which marks them
                // as one communication.
                var key = ",\"CommunicationKey\":\"mail:acme/msg-1\",\"EvidencePaths\":[\"06-我的业务/Acme/原始资料/mail.txt\"]";
                var first = CustomerInbox.Add(root, "客户来信");
                Proposal(root, first, key);
                CustomerInbox.Apply(root, first.Id, CustomerInbox.Get(root, first.Id).Proposal.Id);
                var second = CustomerInbox.Add(root, "同一封来信");
                // The second proposal is refused because that communication was already filed.
                Assert.Contains("已归档", Assert.Throws<Exception>(() => Proposal(root, second, key)).Message);
            }
        }

        [Fact]
        public void UndoStopsWhenTheFiledBlockWasEdited()
        {
            using (var box = new Sandbox())
            {
                var root = CustomerInbox.Root(box.Workspace);
                var note = CustomerInbox.Add(root, "客户要选型表");
                Proposal(root, note);
                CustomerInbox.Apply(root, note.Id, CustomerInbox.Get(root, note.Id).Proposal.Id);
                var state = Path.Combine(box.CustomerDir, "02-客户状态卡.md");
                // Edits the text the filing wrote, as a user might.
                File.WriteAllText(state, File.ReadAllText(state).Replace("发送选型表", "发送报价"));
                // Undo refuses rather than overwrite the edited block.
                Assert.Throws<Exception>(() => CustomerInbox.Undo(root, note.Id));
                // The user's edit is still there after the refused undo.
                Assert.Contains("发送报价", File.ReadAllText(state));
            }
        }

        [Fact]
        public void AnInterruptedFilingIsRolledBack()
        {
            using (var box = new Sandbox())
            {
                var root = CustomerInbox.Root(box.Workspace);
                var state = Path.Combine(box.CustomerDir, "02-客户状态卡.md");
                var before = File.ReadAllText(state);
                var note = CustomerInbox.Add(root, "客户要选型表");
                Proposal(root, note);
                var receipt = CustomerInbox.Apply(root, note.Id, CustomerInbox.Get(root, note.Id).Proposal.Id).Receipt;
                // As if the program stopped after writing the files but before marking the filing done.
                var path = CustomerInbox.PathIn(root, CustomerInbox.Folder + "\\receipts\\" + receipt.Id + ".json");
                // Sets the receipt back from applied to prepared.
                File.WriteAllText(path, File.ReadAllText(path).Replace("\"Status\":\"applied\"", "\"Status\":\"prepared\""));
                // Recovery treats the prepared receipt as an interrupted filing and restores the
                // status card.
                CustomerInbox.RecoverPending(root);
                Assert.Equal(before, File.ReadAllText(state));
                // The note is marked failed, not applied.
                Assert.Equal("failed", CustomerInbox.Get(root, note.Id).Status);
            }
        }

        [Fact]
        public void NoteIsProposedFiledAndUndone()
        {
            using (var box = new Sandbox())
            {
                var root = CustomerInbox.Root(box.Workspace);
                var note = CustomerInbox.Add(root, "客户刚回复，希望周五前收到选型表。");
                var state = Path.Combine(box.CustomerDir, "02-客户状态卡.md");
                var before = File.ReadAllText(state);
                // A proposal with no open questions leaves the note in proposed.
                Assert.Contains("\"status\":\"proposed\"", Proposal(root, note));
                var filed = CustomerInbox.Apply(root, note.Id, CustomerInbox.Get(root, note.Id).Proposal.Id);
                Assert.Equal("applied", filed.Status);
                // The event summary is written into the status card.
                Assert.Contains("客户希望周五前收到选型表", File.ReadAllText(state));
                Assert.Contains("发送选型表", string.Join(",", CustomerInbox.Actions(root).Select(a => a.Title)));
                CustomerInbox.Undo(root, note.Id);
                // Undo restores the status card to its exact text from before the filing.
                Assert.Equal(before, File.ReadAllText(state));
            }
        }
    }
}
