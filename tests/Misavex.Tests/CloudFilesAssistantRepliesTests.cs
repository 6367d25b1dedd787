using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Misavex.Cloud;
using Xunit;
namespace Misavex.Tests {
    // Cloud files opened on another device, and the assistant's replies that carry something to
    // act on (a task draft, a proposed change, a generated file, a skill), through the CloudClient
    // calls the pages make, against the backend stand-in (StandInTests in CloudJobsTests.cs).
    public class CloudFilesAssistantRepliesTests : StandInTests {
        static Task<AssistantReply> Send(CloudClient client, string thread, string message, string skill = null) {
            return client.AssistantSendStream(thread, Guid.NewGuid().ToString(), message, "gpt-6-luna", e => { }, CancellationToken.None, null, skill);
        }

        [Fact] public async Task ACloudFileUploadedOnOneDeviceOpensOnAnother() {
            var first = await SignedUp();
            var bytes = new byte[300000]; new Random(7).NextBytes(bytes);
            string source = Path.Combine(dir, "报价单.pdf"); File.WriteAllBytes(source, bytes);
            var asset = await first.UploadAsset(source, "报价单", "", false, new Progress<string>(), CancellationToken.None);
            await first.ApplyLedger(LedgerCommand.Make(asset));
            var other = Open("laptop");
            await other.SignIn(Mail, Password, true);
            Assert.NotEqual(first.DeviceId, other.DeviceId);
            // P5Host projects the snapshot into the window's store, with this account's file cache.
            using (var store = new TaskStore(":memory:") { CloudAssetDirectory = other.FilesDirectory, CloudDeviceId = other.DeviceId }) {
                store.ProjectCloud(await other.ReadSnapshot(CancellationToken.None));
                var saved = store.Record<Asset>(asset.Id);
                // OpenAsset: commands.AssetPath fetches the file to the store's path, which the open then takes.
                string fetched = await other.EnsureAsset(saved, store.AssetPath(saved), true);
                Assert.Equal(fetched, store.ResolveAssetOpenPath(saved.Id));
                Assert.Equal(bytes, File.ReadAllBytes(fetched));
            }
        }

        [Fact] public async Task ATaskDraftFromAReplyIsSavedAsATask() {
            var client = await SignedUp();
            string thread = Guid.NewGuid().ToString();
            var reply = await Send(client, thread, "新建待办：周五前提交报销单");
            var draft = reply.turn.result.draft;
            Assert.Equal("ready", await client.ReviewAssistantProposal("check", thread, reply.turn.id, null));
            // ApproveAssistantProposal saves the draft's task under the draft's id.
            var task = draft.TaskRecord(); task.ValidatePlanDuration();
            await client.ApplyWork(WorkCommand.Make(CloudCommands.TaskRecord(task)));
            var saved = (await client.ReadSnapshot(CancellationToken.None)).tasks.Single();
            Assert.Equal(draft.id, saved.id);
            Assert.Equal(draft.title, saved.title);
            Assert.Equal("self", saved.owner);
        }

        [Fact] public async Task AProposedChangeIsApplied() {
            var client = await SignedUp();
            var task = new WorkRecord { kind = "task", id = Id(), title = "盘点货架", status = "todo", owner = "self" };
            await client.ApplyWork(WorkCommand.Make(task));
            string thread = Guid.NewGuid().ToString();
            var reply = await Send(client, thread, "盘点货架已经完成了");
            var action = reply.turn.result.actions.Single();
            // ApplyAssistantActions: the state is read and claimed, the command admitted as
            // AdmitAssistantAction reads it, saved in the background under the action's request
            // id, and the state read again.
            Assert.Equal("pending", await client.AssistantActionState(thread, reply.turn.id, 0));
            Assert.Equal("submitted", await client.AssistantActionState(thread, reply.turn.id, 0, "submitted"));
            var command = Json.Read<WorkCommand>(Json.Write(action.command));
            Assert.Equal(action.id, command.Draft().id);
            await client.CompleteExactSave(new PendingSave { request_id = action.request_id, command = command });
            Assert.Equal("done", await client.AssistantActionState(thread, reply.turn.id, 0));
            Assert.Equal("completed", (await client.ReadSnapshot(CancellationToken.None)).tasks.Single().status);
        }

        [Fact] public async Task AGeneratedFileIsOpenedAndAddedToAProject() {
            var client = await SignedUp();
            var project = new WorkRecord { kind = "project", id = Id(), title = "新办公室", status = "active", owner = "self" };
            await client.ApplyWork(WorkCommand.Make(project));
            var file = (await Send(client, Guid.NewGuid().ToString(), "把本周安排写成文档")).turn.result.artifacts.Single();
            // Offline, a file that was never fetched has no local copy.
            Assert.Contains("离线副本", (await Assert.ThrowsAsync<CloudFailure>(() => client.EnsureArtifact(file.id, false))).Message);
            string path = await client.EnsureArtifact(file.id, true);
            Assert.Equal(GeneratedDocument.SafeName(file.filename, file.format), Path.GetFileName(path));
            using (var sha = SHA256.Create()) Assert.Equal(file.sha256, BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant());
            Assert.Equal(path, await client.EnsureArtifact(file.id, false));
            // "添加到项目资料": the file becomes the project's managed asset, which opens as any cloud file.
            var added = await client.ImportAssistantArtifact(file.id, "本周安排.md", project.id);
            var snapshot = await client.ReadSnapshot(CancellationToken.None);
            var asset = (Asset)snapshot.ledger.Single(e => e.kind == "assets").Record();
            Assert.Equal(added.asset_id, asset.Id);
            Assert.Equal(project.id, snapshot.asset_links.Single().RecordId);
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(await client.EnsureAsset(asset, null, true)));
        }

        [Fact] public async Task ASendWithASkillFromTheCatalogue() {
            var client = await SignedUp();
            var skill = (await client.AssistantSkills()).First();
            string thread = Guid.NewGuid().ToString();
            Assert.Equal(skill.id, (await Send(client, thread, "整理今天的讨论", skill.id)).turn.result.skill_id);
            // A skill the cloud does not answer under fails the send, so the draft stays.
            var failure = await Assert.ThrowsAsync<CloudFailure>(() => Send(client, thread, "整理今天的讨论", Guid.NewGuid().ToString()));
            Assert.Contains("技能执行尚未确认", failure.Message);
        }
    }
}
