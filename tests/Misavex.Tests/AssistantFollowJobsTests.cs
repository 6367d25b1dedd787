using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Misavex.Cloud;
using Misavex.StandIn;
using Xunit;
namespace Misavex.Tests {
    // The assistant and following pages' jobs through the CloudClient calls those pages make,
    // against the backend stand-in (StandInTests in CloudJobsTests.cs).
    public class AssistantFollowJobsTests : StandInTests {
        /// <summary>A send from the composer of a new conversation, whose id the page made itself.</summary>
        static async Task<AssistantReply> Send(CloudClient client, string thread, string message, List<AssistantStreamEvent> events = null) {
            // The second argument is a fresh Guid each time, so two sends to one thread are two
            // separate turns. The event callback only records when a list is passed, so callers
            // that pass nothing just drop the stream.
            return await client.AssistantSendStream(thread, Guid.NewGuid().ToString(), message, "gpt-6-luna", e => { if (events != null) events.Add(e); }, CancellationToken.None);
        }

        [Fact] public async Task SendFromTheComposerStreamsTheReply() {
            var client = await SignedUp();
            string thread = Guid.NewGuid().ToString();
            var events = new List<AssistantStreamEvent>();
            var reply = await Send(client, thread, "今天先做什么？", events);
            Assert.Equal(thread, reply.thread.id);
            Assert.Contains("今天先做什么？", reply.turn.result.text);
            // All "delta" events, joined in arrival order, must spell out exactly the final reply
            // text, so the stream and the finished turn agree.
            Assert.Equal(reply.turn.result.text, string.Concat(events.Where(e => e.type == "delta").Select(e => e.text)));
            // One send gives exactly one turn in the thread's history.
            Assert.Single(await client.AssistantHistory(thread));
        }

        [Fact] public async Task ThreadsAreTitledPinnedArchivedAndRestored() {
            var client = await SignedUp();
            string id = Guid.NewGuid().ToString();
            await Send(client, id, "整理本周的会议安排");
            await client.AssistantTitle(id);   // as the page asks after the first reply
            // Single also asserts that one send created exactly one thread.
            var thread = (await client.AssistantThreads()).Single();
            await client.OrganizeAssistantThread(thread, "pin");
            Assert.True((await client.AssistantThreads()).Single().is_pinned);
            await client.OrganizeAssistantThread(thread, "archive");
            // An archived thread drops out of the AssistantThreads list.
            Assert.Empty(await client.AssistantThreads());
            // The archived list that the pages show comes with the thread list.
            Assert.Equal(id, client.ReadAssistantCache().archived.Single().id);
            await client.OrganizeAssistantThread(thread, "restore");
            Assert.Equal(id, (await client.AssistantThreads()).Single().id);
            // Restoring moves the thread back and leaves the cached archived list empty.
            Assert.Empty(client.ReadAssistantCache().archived);
        }

        [Fact] public async Task ChangeTheModelOfAThread() {
            var client = await SignedUp();
            string id = Guid.NewGuid().ToString();
            await Send(client, id, "你好");
            var thread = (await client.AssistantThreads()).Single();
            // The returned thread carries the newly chosen model id.
            Assert.Equal("gpt-6.1-sol", (await client.AssistantModel(thread, "gpt-6.1-sol")).model_id);
        }

        [Fact] public async Task ASuggestionIsKeptForTheComposerHint() {
            var client = await SignedUp();
            await Send(client, Guid.NewGuid().ToString(), "合同审批");
            // Called with null, the test expects the result to be cached under the key "recent".
            var suggestion = await client.LoadAssistantSuggestion(null);
            Assert.Equal(suggestion.suggestion, client.ReadAssistantCache().suggestions["recent"].suggestion);
        }

        [Fact] public async Task RememberATurnDeleteAMemoryAndClearThemAll() {
            var client = await SignedUp();
            string id = Guid.NewGuid().ToString();
            await Send(client, id, "我每周一上午开例会");
            await Send(client, id, "报销找财务王五");
            var turns = await client.AssistantHistory(id);
            // Every turn of the thread is remembered with the role "user", so both messages become
            // memory sources.
            foreach (var turn in turns) await client.AssistantRemember(id, turn.id, "user");
            var state = await client.ReadAssistantIntelligence("state", null);
            // LoadAssistantMemory fills the cache's overview, which is read on the next line; the
            // state read above does not.
            await client.LoadAssistantMemory();
            Assert.Contains("每周一上午开例会", client.ReadAssistantCache().overview.text);
            var first = state.memories.First();
            // The delete passes the version read in the state call; the pair identifies the exact
            // memory to remove.
            await client.ReadAssistantIntelligence("memory_delete", new { id = first.id, expected_version = first.version });
            Assert.DoesNotContain(client.ReadAssistantCache().state.memories, m => m.id == first.id);
            // Clearing takes two steps: a call with false returns a preview and its hash, and the
            // second call passes true with that hash to actually clear.
            var preview = await client.ClearAssistantMemory(false, null);
            Assert.True((await client.ClearAssistantMemory(true, preview.hash)).cleared);
            // The settings page reads the state from the cache after clearing.
            Assert.Empty(client.ReadAssistantCache().state.memories);
        }

        [Fact] public async Task RenameTheAssistantAndTurnMemoryOff() {
            var client = await SignedUp();
            var state = await client.ReadAssistantIntelligence("state", null);
            // The rename's expected_version comes from the state's assistant_name_version.
            var renamed = await client.ReadAssistantIntelligence("assistant_name", new { value = "小米", expected_version = state.assistant_name_version });
            Assert.Equal("小米", renamed.assistant_name);
            // The version for turning memory off is taken from the rename reply, not from the
            // earlier state, so it reflects the latest change.
            Assert.False((await client.ReadAssistantIntelligence("enabled", new { enabled = false, expected_version = renamed.memory_version })).memory_enabled);
        }

        [Fact] public async Task AFollowProposedFromANamedProjectIsCheckedAndConfirmed() {
            var client = await SignedUp();
            var project = new WorkRecord { kind = "project", id = Id(), title = "新仓库", status = "active", owner = "self" };
            await client.ApplyWork(WorkCommand.Make(project, "save", null));
            string thread = Guid.NewGuid().ToString();
            // The "＋ 新关注" composer sends with follow_compose and no follow of its own.
            var reply = await client.AssistantSendStream(thread, Guid.NewGuid().ToString(), "关注新仓库，本周内有变化提醒我", "gpt-6-luna", e => { }, CancellationToken.None, null, null, true, null, true);
            var proposal = reply.turn.result.project_follow;
            // The composer send yields a proposal in state "pending"; "check" then reports it
            // "ready" before it is confirmed.
            Assert.Equal("pending", proposal.state);
            Assert.Equal("ready", await client.ReviewAssistantProposal("check", thread, reply.turn.id, null));
            var confirmed = await client.ProjectFollow("confirm", new { thread_id = thread, envelope_id = reply.turn.id });
            Assert.Equal("applied", confirmed.state);
            // The follow's detail and its composer find the turn by project_follow_id.
            Assert.Equal(reply.turn.result.project_follow_id, confirmed.item.id);
            // A list with no filter returns the one follow, named after the project saved above.
            Assert.Equal("新仓库", (await client.ProjectFollow("list", null)).items.Single().project_title);
            // Confirming the same envelope again reports "duplicate" instead of creating a second
            // follow.
            Assert.Equal("duplicate", (await client.ProjectFollow("confirm", new { thread_id = thread, envelope_id = reply.turn.id })).state);
        }

        /// <summary>A project followed from the following page's composer and confirmed.</summary>
        async Task<ProjectFollowItem> Followed(CloudClient client) {
            var project = new WorkRecord { kind = "project", id = Id(), title = "新仓库", status = "active", owner = "self" };
            await client.ApplyWork(WorkCommand.Make(project, "save", null));
            string thread = Guid.NewGuid().ToString();
            // The message names the project title saved just before, and the send uses the
            // composer's follow flags as in the confirmed-follow test.
            var reply = await client.AssistantSendStream(thread, Guid.NewGuid().ToString(), "请关注新仓库", "gpt-6-luna", e => { }, CancellationToken.None, null, null, true, null, true);
            Assert.Equal("applied", (await client.ProjectFollow("confirm", new { thread_id = thread, envelope_id = reply.turn.id })).state);
            // direct_project_id ties this task to the followed project; it is added after
            // confirmation, and the feed in ReadSnoozeAndNotifyAFinding expects exactly one
            // finding.
            var task = new WorkRecord { kind = "task", id = Id(), title = "盘点货架", status = "todo", owner = "self", direct_project_id = project.id };
            await client.ApplyWork(WorkCommand.Make(task, "save", null));
            // Filters to active follows with an empty query and a page of 30; Single asserts there
            // is just one.
            return (await client.ProjectFollow("list", new { status = "active", query = "", offset = 0, limit = 30 })).items.Single();
        }

        [Fact] public async Task PauseResumeAndStopAFollow() {
            var client = await SignedUp();
            var item = await Followed(client);
            // Each state change passes the version returned by the previous step: item's for
            // pause, paused's for resume, resumed's for stop.
            var paused = (await client.ProjectFollow("pause", new { id = item.id, version = item.version })).item;
            Assert.Equal("paused", paused.state);
            var resumed = (await client.ProjectFollow("resume", new { id = item.id, version = paused.version })).item;
            // The resumed state is read back through GetProjectFollowAsync rather than from the
            // resume reply.
            Assert.Equal("active", (await client.GetProjectFollowAsync(item.id)).item.state);
            Assert.Equal("ended", (await client.ProjectFollow("stop", new { id = item.id, version = resumed.version })).item.state);
        }

        [Fact] public async Task ReadSnoozeAndNotifyAFinding() {
            var client = await SignedUp();
            var item = await Followed(client);
            var finding = (await client.ProjectFollow("feed", new { thread_id = item.thread_id })).findings.Single();
            // The source is looked up by the finding id together with the key of its only evidence
            // entry.
            Assert.NotNull((await client.ProjectFollow("source", new { id = finding.id, key = finding.evidence.Single().key })).source);
            var claim = await client.ProjectFollow("system_claim", null);
            // The claim's id and lease are handed back to system_ack with delivered set, which
            // acknowledges the claimed notification.
            Assert.Equal("acknowledged", (await client.ProjectFollow("system_ack", new { id = claim.id, lease = claim.lease, delivered = true })).state);
            // Two hours ahead, in round-trip "o" format, so the offset is kept.
            string at = DateTimeOffset.Now.AddHours(2).ToString("o");
            Assert.NotNull((await client.ProjectFollow("snooze", new { id = finding.id, remind_at = at })).finding.remind_at);
            // Opening the finding marks it "read", even after it was snoozed.
            Assert.Equal("read", (await client.ReadProjectFollowFindingAsync(finding.id)).state);
            var settings = (await client.ProjectFollow("list", null)).settings;
            // The settings update takes the version from the list reply; turning in_app off while
            // system stays on is echoed back.
            Assert.False((await client.ProjectFollow("settings", new { in_app = false, system = true, version = settings.version })).settings.in_app);
        }
    }
}
