/*
 * Checks the cloud client's rules that need no server: loading its configuration, validating
 * downloaded snapshots, and accepting save receipts. Each test writes its own configuration JSON
 * into a per-instance temp directory through Client. Open then builds a CloudClient over that
 * file, with a state folder in the same directory, and the directory is removed on Dispose.
 * Snapshot tests start from the minimal snapshot that Work builds and break one record or link at
 * a time: Invalid returns null for an acceptable snapshot and non-null otherwise. Receipt tests
 * pair a command from WorkCommand.Make or LedgerCommand.Make with a hand-built SaveResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Misavex.Cloud;
using Xunit;
namespace Misavex.Tests {
    // The cloud client's own rules that need no server: its configuration, the snapshot checks and
    // the save receipts.
    public class CloudRulesTests : IDisposable {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own directory
        /// and never shares config or state files with another.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "misavex-cloud-" + Guid.NewGuid().ToString("N"));
        public CloudRulesTests() { Directory.CreateDirectory(dir); }
        /// <summary>
        /// An IOException during cleanup is swallowed, so a file still held open cannot fail a test
        /// whose assertions already passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(dir, true); } catch (IOException) { } }

        /// <summary>
        /// The defaults form a configuration the client accepts, and each refusal test overrides
        /// one field. The JSON is joined by hand without escaping, so arguments must not contain
        /// quotes or backslashes.
        /// </summary>
        CloudClient Client(string url, string project = "PROJECT_REF", string key = "sb_publishable_test") {
            string path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, "{\"project_ref\":\"" + project + "\",\"url\":\"" + url + "\",\"publishable_key\":\"" + key + "\",\"verification_url\":\"https://verify.example/\"}", Encoding.UTF8);
            return Open(path);
        }
        /// <summary>
        /// Every client made in one test uses the same state folder under the test directory.
        /// </summary>
        CloudClient Open(string config) { return new CloudClient(config, Path.Combine(dir, "state")); }

        [Fact] public async Task ConfiguredLoopbackAddressCarriesTheCalls() {
            // Port 0 makes the OS pick a free port. The listener is stopped at once so
            // HttpListener can bind the same port for the fake server.
            var free = new TcpListener(IPAddress.Loopback, 0); free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            string origin = "http://127.0.0.1:" + port;
            using (var server = new HttpListener())
            using (var client = Client(origin + "/")) {
                server.Prefixes.Add(origin + "/"); server.Start();
                // GetContext blocks until a request arrives, so it runs on a pool thread while the
                // client sends; only the first request gets an answer.
                var answered = Task.Run(() => {
                    var call = server.GetContext();
                    call.Response.StatusCode = 200; call.Response.Close(Encoding.UTF8.GetBytes("{}"), false);
                    return call.Request.Url.AbsolutePath;
                });
                // The request path reaching this listener shows that the client built its call on
                // the configured loopback origin.
                await client.SendEmailCodeAsync("user@example.com", null);
                Assert.Equal("/auth/v1/otp", await answered);
                // GoogleOAuth takes the client's BaseUrl, so its authorization address must start
                // with the same origin followed by the authorize path.
                using (var google = new GoogleOAuth(client.BaseUrl))
                    Assert.StartsWith(origin + "/auth/v1/authorize?provider=google", google.Authorization.AbsoluteUri);
            }
            // The shipped configuration is accepted as it stands.
            string shipped = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(shipped, "src", "cloud-config.json"))) shipped = Path.GetDirectoryName(shipped.TrimEnd('/', '\\'));
            using (var client = Open(Path.Combine(shipped, "src", "cloud-config.json")))
                Assert.Equal("http://127.0.0.1:54321", client.BaseUrl);
        }

        [Fact] public async Task AVerifiedCachedFileOpensOfflineWithoutTheSession() {
            // OpenAsset offline (EnsureAsset): the local copy is checked before any session is needed.
            string path = Path.Combine(dir, "报价单.pdf"); var bytes = new byte[] { 1, 2, 3 }; File.WriteAllBytes(path, bytes);
            // BitConverter yields uppercase hex pairs joined by dashes, so removing the dashes
            // leaves a 64-character uppercase SHA-256 string for Asset.Hash.
            string hash; using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
            // No sign-in happens on this client, so the returned path can only come from checking
            // the local file's size and hash.
            using (var client = Client("https://project-ref.example"))
                Assert.Equal(path, await client.EnsureAsset(new Asset { Location = "assets/a.pdf", Size = bytes.Length, Hash = hash }, path, false));
        }

        /// <summary>
        /// Each case changes one default: a different project ref, a key with a secret prefix
        /// instead of a publishable one, and an http URL to a non-loopback host.
        /// </summary>
        [Fact] public void MismatchedOrPlainHttpConfigIsRefused() {
            Assert.Throws<InvalidOperationException>(() => Client("https://project-ref.example", project: "OTHER"));
            Assert.Throws<InvalidOperationException>(() => Client("https://project-ref.example", key: "sb_secret_test"));
            Assert.Throws<InvalidOperationException>(() => Client("http://project-ref.example"));
        }

        static CloudTask Task1(string id, string status = "todo") => new CloudTask { id = id, title = id, status = status, version = 1 };
        /// <summary>
        /// is_self is true only for the id "self", so a snapshot from Work has exactly one self
        /// person unless a test sets the flag on another record.
        /// </summary>
        static WorkRecord Rec(string kind, string id) => new WorkRecord { kind = kind, id = id, title = id, status = "active", version = 1, is_self = id == "self" };
        /// <summary>
        /// Every snapshot holds the self person and tasks t1 and t2, so added records can point at
        /// them as valid targets.
        /// </summary>
        static Snapshot Work(params WorkRecord[] more) {
            var records = new List<WorkRecord> { Rec("person", "self") }; records.AddRange(more);
            return new Snapshot { schema_version = 1, account_id = "a", server_time = "2025-01-01T00:00:00+08:00", tasks = new[] { Task1("t1"), Task1("t2") }, records = records.ToArray() };
        }

        [Fact] public void WorkSnapshotWithBrokenRecordsOrLinksIsRefused() {
            // The baseline meeting lists t1 among its tasks and also uses it as its calendar task.
            // It must pass before each later case breaks one rule.
            var meeting = Rec("meeting", "m1"); meeting.task_ids = new[] { "t1" }; meeting.calendar_task_id = "t1";
            Assert.Null(WorkData.Invalid(Work(meeting)));
            // A record of kind task placed among records is refused.
            Assert.NotNull(WorkData.Invalid(Work(Rec("task", "t3"))));
            // A second person flagged as self is refused.
            var other = Rec("person", "p2"); other.is_self = true;
            Assert.NotNull(WorkData.Invalid(Work(other)));
            // An owner naming no person in the snapshot is refused.
            var owned = Rec("matter", "x"); owned.owner = "nobody";
            Assert.NotNull(WorkData.Invalid(Work(owned)));
            // The same meeting now uses t2 as its calendar task while task_ids still holds only
            // t1. This is refused even though t2 exists.
            meeting.calendar_task_id = "t2";
            Assert.NotNull(WorkData.Invalid(Work(meeting)));
            // A follow-up whose person_id matches no record is refused, even with a valid task_id.
            var follow = Rec("followup", "f"); follow.task_id = "t1"; follow.person_id = "gone";
            Assert.NotNull(WorkData.Invalid(Work(follow)));
        }

        [Fact] public void LedgerAndReminderSnapshotRulesHold() {
            var s = Work();
            // All entries share the Id L1, so the cases test uniqueness per kind and the version
            // range.
            Func<string, long, LedgerEntry> entry = (kind, version) => new LedgerEntry { kind = kind, body = new Dictionary<string, object> { { "Id", "L1" }, { "Version", version }, { "Files", new string[0] } } };
            // The same Id under two different kinds is accepted.
            s.ledger = new[] { entry("assets", 1), entry("payments", 1) };
            Assert.Null(LedgerData.Invalid(s));
            // The same kind and Id twice is refused, and so, next, is a version of 0.
            s.ledger = new[] { entry("assets", 1), entry("assets", 2) };
            Assert.NotNull(LedgerData.Invalid(s));
            s.ledger = new[] { entry("assets", 0) };
            Assert.NotNull(LedgerData.Invalid(s));

            var waiting = Task1("t1", "waiting"); waiting.waiting_person = "self"; waiting.follow_at = "2025-01-02T09:00:00+08:00";
            s.tasks = new[] { waiting };
            s.reminder_schema = 1;
            // The due time is the task's follow_at written in UTC, the same instant.
            var reminder = new CloudReminder { id = "r", task_id = "t1", kind = "follow", state = "pending", due = "2025-01-02T01:00:00Z", revision = 1, version = 1 };
            s.reminders = new[] { reminder };
            Assert.Null(ReminderData.Invalid(s));
            // A waiting task's follow reminder must be of kind follow, so explicit is refused;
            // revision 2 is refused as well.
            reminder.kind = "explicit";
            Assert.NotNull(ReminderData.Invalid(s));
            reminder.kind = "follow"; reminder.revision = 2;
            Assert.NotNull(ReminderData.Invalid(s));
            // With the state set to invalid, the same revision 2 no longer makes the snapshot
            // fail.
            reminder.state = "invalid";
            Assert.Null(ReminderData.Invalid(s));
        }

        [Fact] public void APersonHistoryEntryWithoutATimeLeavesTheProjectionWhole() {
            // t1 starts waiting on p2; p2's earlier name came without a recorded time.
            var s = Work(Rec("person", "p2"));
            s.history = new[] {
                new WorkHistory { kind = "task", id = "t1", version = 1, recorded_at = "2025-01-01T01:00:00Z", snapshot = new Dictionary<string, object> { { "status", "todo" } } },
                new WorkHistory { kind = "task", id = "t1", version = 2, recorded_at = "2025-01-01T02:00:00Z", snapshot = new Dictionary<string, object> { { "status", "waiting" }, { "waiting_person", "p2" } } },
                new WorkHistory { kind = "person", id = "p2", version = 1, snapshot = new Dictionary<string, object> { { "title", "旧名" } } } };
            // An in-memory store keeps the projection free of files.
            using (var store = new TaskStore(":memory:")) {
                store.ProjectCloud(s);
                // The person entry without recorded_at must not stop t1's history from projecting:
                // t1 still has exactly one change line, and it names p2 by id.
                Assert.Contains("新等待：p2", store.Changes("t1").Single());
            }
        }

        static SaveResult Receipt(string kind, string id, long version, bool deleted = false) => new SaveResult { kind = kind, record = new WorkRecord { kind = kind, id = id, version = version, deleted = deleted } };

        [Fact] public void WorkReceiptsMustConfirmTheSentVersion() {
            var task = Rec("task", "t1"); task.version = 4;
            var save = WorkCommand.Make(task);
            // A save of version 4 is confirmed only by a receipt for the same kind and id at
            // version 5; version 4 or another id fails.
            Assert.True(WorkData.ValidReceipt(save, Receipt("task", "t1", 5)));
            Assert.False(WorkData.ValidReceipt(save, Receipt("task", "t1", 4)));
            Assert.False(WorkData.ValidReceipt(save, Receipt("task", "t9", 5)));
            var delete = WorkCommand.Make(task, "delete");
            // A delete is confirmed by the unchanged version 4 with deleted set, and a bumped
            // version is refused.
            Assert.True(WorkData.ValidReceipt(delete, Receipt("task", "t1", 4, true)));
            Assert.False(WorkData.ValidReceipt(delete, Receipt("task", "t1", 5)));

            var move = WorkCommand.Make(task, "reschedule");
            // The reschedule states that meeting m1 was seen at version 2, so the receipt must
            // return m1 at version 3, still pointing at t1; returning it at 2 fails.
            move.record["linked_meeting_versions"] = new Dictionary<string, long> { { "m1", 2 } };
            var moved = Receipt("task", "t1", 5);
            moved.related_meetings = new[] { new WorkRecord { kind = "meeting", id = "m1", version = 3, calendar_task_id = "t1" } };
            Assert.True(WorkData.ValidReceipt(move, moved));
            moved.related_meetings[0].version = 2;
            Assert.False(WorkData.ValidReceipt(move, moved));
        }

        [Fact] public void LedgerReceiptsMustConfirmTheSentVersionOrTheSameManagedFile() {
            var asset = new Asset { Id = "a1", Version = 3, Hash = "h", Size = 10 };
            var save = LedgerCommand.Make(asset);
            // The receipt carries the asset serialized through Json into a dictionary, as a ledger
            // body from the server would.
            Func<Asset, SaveResult> receipt = a => new SaveResult { kind = "assets", command_id = "a1", ledger = Json.Read<Dictionary<string, object>>(Json.Write(a)) };
            // An asset sent at version 3 is confirmed at 4 and refused at 3.
            Assert.True(LedgerData.ValidReceipt(save, receipt(new Asset { Id = "a1", Version = 4 })));
            Assert.False(LedgerData.ValidReceipt(save, receipt(new Asset { Id = "a1", Version = 3 })));
            var first = LedgerCommand.Make(new Asset { Id = "a1", Hash = "h", Size = 10 });
            // A first save with no version accepts a receipt for another existing asset only when
            // hash and size match the sent file.
            Assert.True(LedgerData.ValidReceipt(first, receipt(new Asset { Id = "old", Version = 2, Hash = "h", Size = 10 })));
            Assert.False(LedgerData.ValidReceipt(first, receipt(new Asset { Id = "old", Version = 2, Hash = "other", Size = 10 })));
        }
    }
}
