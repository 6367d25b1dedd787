/*
 * Starts a local CloudServer on a free loopback port, writes a cloud-config.json that points at
 * it, and creates CloudClient instances that each use their own storage folder under one temporary
 * directory. StandInTests owns the server, the folder and every client made through Open, and
 * releases them all in Dispose. SignedUp registers an account, reads back the code the server
 * recorded, and confirms it. CloudJobsTests then uses those clients for sign-up, sign-in and
 * session restore, saved records and versions, ledger entries, uploads, reminders, the language
 * setting and Google sign-in. It also checks the client's conflict, replay and token-refresh
 * branches against the server's replies and snapshots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Misavex.Cloud;
using Misavex.StandIn;
using Xunit;
namespace Misavex.Tests {
    // The backend stand-in of stubs/CloudServer, started on a free port of 127.0.0.1, and clients of
    // the cloud program on it (P5Program: the client on cloud-config.json, single instance).
    public abstract class StandInTests : IDisposable {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own server, port and
        /// account data.
        /// </summary>
        protected readonly CloudServer server = new CloudServer();
        /// <summary>
        /// The Guid suffix keeps parallel test classes from sharing a folder; Dispose deletes it.
        /// </summary>
        protected readonly string dir = Path.Combine(Path.GetTempPath(), "misavex-cloudjobs-" + Guid.NewGuid().ToString("N"));
        readonly string config;
        /// <summary>
        /// Every client made by Open is tracked here, so Dispose can release any client that a test
        /// did not Close itself.
        /// </summary>
        readonly List<CloudClient> clients = new List<CloudClient>();
        /// <summary>
        /// Each test starts with an empty server, so registering the same address in every test
        /// does not collide.
        /// </summary>
        protected const string Mail = "zhang.san@example.com", Password = "secret-123";

        protected StandInTests() {
            // Port 0 lets the system choose a free port. The directory has to exist before the
            // config file is written into it.
            server.Start(0); Directory.CreateDirectory(dir);
            config = Path.Combine(dir, "cloud-config.json");
            // Both the service url and the verification url come from server.BaseUrl, so every
            // client built on this config talks only to this server.
            File.WriteAllText(config, "{\"project_ref\":\"PROJECT_REF\",\"url\":\"" + server.BaseUrl + "\",\"publishable_key\":\"sb_publishable_test\",\"verification_url\":\"" + server.BaseUrl + CloudServer.VerificationPath + "\"}", Encoding.UTF8);
        }
        public void Dispose() {
            // Clients are disposed before the server stops. An IOException from deleting the
            // folder, such as from a file still held open, is swallowed so cleanup cannot fail a
            // test.
            foreach (var client in clients) client.Dispose();
            server.Dispose(); try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        /// <summary>A client of the cloud program; another device of the account keeps its own storage folder.</summary>
        private protected CloudClient Open(string device = "state") { var client = new CloudClient(config, Path.Combine(dir, device), null, true); clients.Add(client); return client; }
        /// <summary>
        /// Removing the client from the list first keeps Dispose from disposing it a second time.
        /// </summary>
        private protected void Close(CloudClient client) { clients.Remove(client); client.Dispose(); }

        /// <summary>Registers, reads the mailed code and confirms it, as the sign-up form does.</summary>
        private protected async Task<CloudClient> SignedUp(bool remember = true) {
            // The default device name "state" means SignedUp and any later Open() without an
            // argument share one storage folder.
            var client = Open();
            await client.RegisterAsync(Mail, Password, "张三", new Dictionary<string, string> { { "organization", "测试单位" } }, null);
            // LastCode returns the code the server recorded for this address under the "signup"
            // purpose. remember is passed through to decide whether the session is kept for the
            // next start.
            await client.FinishRegistrationSignInAsync(Mail, server.LastCode(Mail, "signup"), remember);
            return client;
        }
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens.
        /// </summary>
        protected static string Id() => Guid.NewGuid().ToString("N");
    }

    // Each cloud job through CloudClient as the cloud program joins it (RestoreLocalIdentity on
    // start), against the backend stand-in.
    public class CloudJobsTests : StandInTests {
        /// <summary>
        /// The "o" format is round-trip ISO 8601 in UTC. For example, At(-1) is an hour ago, so it
        /// is already due, and At(48) is two days ahead.
        /// </summary>
        static string At(double hours) => DateTime.UtcNow.AddHours(hours).ToString("o");
        static WorkRecord Task(string title, string id = null) => new WorkRecord { kind = "task", id = id ?? Id(), title = title, status = "todo", owner = "self" };
        static WorkRecord Find(Snapshot s, string kind, string id) => WorkData.Find(s, kind, id);
        /// <summary>
        /// action defaults to "save". The parent argument is only used by the "follow" save, which
        /// attaches a follow-up to a waiting task.
        /// </summary>
        async Task<SaveResult> Save(CloudClient client, WorkRecord record, string action = "save", WorkRecord parent = null) => await client.ApplyWork(WorkCommand.Make(record, action, parent));

        [Fact] public async Task SignUpAndConfirmWithTheMailedCode() {
            var client = Open();
            await client.RegisterAsync(Mail, Password, "张三", null, null);
            Assert.Null(client.Current);
            string code = server.LastCode(Mail, "signup");
            // A wrong code is refused with the expired-code text, and the right one still works.
            var wrong = await Assert.ThrowsAsync<CloudFailure>(() => client.FinishRegistrationSignInAsync(Mail, code == "000000" ? "111111" : "000000", true));
            Assert.Contains("验证码不正确或已过期", wrong.Message);
            await client.FinishRegistrationSignInAsync(Mail, code, true);
            Assert.Equal(Mail, client.Current.email);
            // The account id is a GUID string.
            Assert.True(Guid.TryParse(client.Current.account, out _));
            Assert.True(client.Connected);
            // Signing up again with the confirmed address is refused.
            var again = Open();
            var exists = await Assert.ThrowsAsync<CloudFailure>(() => again.RegisterAsync(Mail, Password, "张三", null, null));
            Assert.Contains("已注册", exists.Message);
        }

        [Fact] public async Task PasswordSignInAndTheRememberedSessionRestored() {
            // The session is signed up with remember false, then signed out and closed, so the
            // next client has no remembered identity to restore.
            var first = await SignedUp(false);
            string account = first.Current.account;
            await first.SignOutAsync(false);
            Close(first);
            var client = Open();
            Assert.False(client.RestoreLocalIdentity());
            // This sign-in passes remember true, which is what lets the restarted client below
            // restore the session without a password.
            await client.SignIn(Mail, Password, true);
            Assert.Equal(account, client.Current.account);
            Close(client);
            // The next start restores the remembered session and reads the workspace with it.
            var restarted = Open();
            Assert.True(restarted.RestoreLocalIdentity());
            Assert.Equal(account, restarted.Current.account);
            var snapshot = await restarted.ReadSnapshot(CancellationToken.None);
            // The snapshot's account matches, so the restored tokens are accepted by the server
            // and not only loaded locally.
            Assert.Equal(account, snapshot.account_id);
        }

        [Fact] public async Task SignOutEndsTheSession() {
            var client = await SignedUp();
            // The access token is captured before sign-out and then sent directly to the REST
            // endpoint. The Unauthorized reply shows the server ended the session, not just the
            // client.
            string token = client.Current.access_token;
            await client.SignOutAsync(false);
            Assert.Null(client.Current);
            Assert.Equal(HttpStatusCode.Unauthorized, await Rest(token, "doto_task_revision"));
            // A fresh client on the same folder finds nothing remembered after sign-out.
            Assert.False(Open().RestoreLocalIdentity());
        }

        [Fact] public async Task EmailCodeSignIn() {
            var first = await SignedUp(); string account = first.Current.account;
            await first.SignOutAsync(false);
            var client = Open();
            await client.SendEmailCodeAsync(Mail, null);
            // The sign-in code is recorded under the "email" purpose, separate from the sign-up
            // code.
            await client.VerifyEmailCodeAsync(Mail, server.LastCode(Mail, "email"), true);
            Assert.Equal(account, client.Current.account);
            // An address with no account gets the "not registered yet" text.
            var unknown = await Assert.ThrowsAsync<CloudFailure>(() => Open().SendEmailCodeAsync("nobody@example.com", null));
            Assert.Contains("尚未注册", unknown.Message);
        }

        [Fact] public async Task PasswordRecovery() {
            var first = await SignedUp(); await first.SignOutAsync(false);
            var client = Open();
            await client.RequestPasswordRecovery(Mail);
            // The steps run in order: request, verify the code (which sets PasswordRecoveryReady),
            // then reset with the new password given twice.
            await client.VerifyPasswordRecovery(Mail, server.LastCode(Mail, "recovery"));
            Assert.True(client.PasswordRecoveryReady);
            await client.ResetPasswordWithCode("another-456", "another-456");
            // Resetting leaves the client signed out, and the old password is refused afterwards.
            Assert.Null(client.Current);
            Assert.Contains("邮箱或密码不正确", (await Assert.ThrowsAsync<CloudFailure>(() => client.SignIn(Mail, Password, false))).Message);
            Assert.Null(client.Current);
            await client.SignIn(Mail, "another-456", false);
            Assert.Equal(Mail, client.Current.email);
        }

        [Fact] public async Task LoadTheWorkspace() {
            var client = await SignedUp();
            var snapshot = await client.ReadSnapshot(CancellationToken.None);
            // Same revision: nothing to fetch; after a change the refresh brings the new snapshot.
            Assert.Null(await client.RefreshAsync(snapshot.revision, CancellationToken.None));
            await Save(client, Task("写周报"));
            Assert.Equal("写周报", (await client.RefreshAsync(snapshot.revision, CancellationToken.None)).tasks.Single().title);
            // A second window of the same account is refused by the single-instance lock.
            var other = Open();
            // other uses the same default folder as the signed-in client, and its sign-in is
            // refused with the already-open text.
            var locked = await Assert.ThrowsAsync<CloudFailure>(() => other.SignIn(Mail, Password, true));
            Assert.Contains("已在本机打开", locked.Message);
        }

        [Fact] public async Task SaveATaskAPersonAMatterAProjectAndAMeeting() {
            var client = await SignedUp();
            var person = new WorkRecord { kind = "person", id = Id(), title = "李四", organization = "合作方", email = "li.si@example.com" };
            var project = new WorkRecord { kind = "project", id = Id(), title = "新办公室", status = "active", owner = "self" };
            var matter = new WorkRecord { kind = "matter", id = Id(), title = "装修报价", status = "active", owner = "self", project_id = project.id, participants = new Dictionary<string, string> { { person.id, "报价" } } };
            var task = Task("约李四看现场"); task.matter_id = matter.id; task.planned_date = "2030-01-02"; task.planned_time = "09:30"; task.planned_minutes = 60;
            var meeting = new WorkRecord { kind = "meeting", id = Id(), title = "现场会", status = "planned", start_at = At(24), end_at = At(25), attendees = new[] { "self", person.id }, matter_ids = new[] { matter.id } };
            // Records are saved in dependency order: the person and project before the matter that
            // names them, and the matter before the task and meeting. Each one is stored at
            // version 1.
            foreach (var record in new[] { person, project, matter, task, meeting }) {
                var receipt = await Save(client, record);
                Assert.Equal(1, receipt.record.version); Assert.Equal(record.kind, receipt.kind);
            }
            var snapshot = await client.ReadSnapshot(CancellationToken.None);
            Assert.Equal(project.id, Find(snapshot, "matter", matter.id).project_id);
            Assert.Equal(new[] { "self", person.id }, Find(snapshot, "meeting", meeting.id).attendees);
            // An edit is saved at the next version.
            var edited = Find(snapshot, "task", task.id); edited.status = "doing";
            // The edit sends the version read from the snapshot (1), so it is accepted and stored
            // at version 2.
            Assert.Equal(2, (await Save(client, edited)).record.version);
            snapshot = await client.ReadSnapshot(CancellationToken.None);
            Assert.Equal("doing", snapshot.tasks.Single().status);
            // A refusal comes back in the client's words.
            var closed = Find(snapshot, "matter", matter.id); closed.status = "completed";
            Assert.Contains("未结束", (await Assert.ThrowsAsync<CloudFailure>(() => Save(client, closed))).Message);
            var referenced = Find(snapshot, "person", person.id);
            Assert.Contains("不能删除", (await Assert.ThrowsAsync<CloudFailure>(() => Save(client, referenced, "delete"))).Message);
        }

        [Fact] public async Task RecordAFollowUp() {
            var client = await SignedUp();
            var person = new WorkRecord { kind = "person", id = Id(), title = "王五" };
            await Save(client, person);
            // The task waits on the saved person, and its follow-up time of an hour ago makes it
            // already due.
            var task = Task("等王五回复"); task.status = "waiting"; task.waiting_person = person.id; task.follow_at = At(-1);
            await Save(client, task);
            var waiting = Find(await client.ReadSnapshot(CancellationToken.None), "task", task.id);
            var follow = new WorkRecord { kind = "followup", id = Id(), title = "联系记录", notes = "电话未接通", occurred_at = At(-0.5), outcome = "continue_waiting", next_at = At(48) };
            // The follow-up goes out as a "follow" action with the waiting task, read back at its
            // stored version, as its parent.
            var receipt = await Save(client, follow, "follow", waiting);
            Assert.Equal(1, receipt.record.version);
            Assert.Equal("电话未接通", Find(await client.ReadSnapshot(CancellationToken.None), "followup", follow.id).notes);
        }

        [Fact] public async Task SaveALedgerRecord() {
            var client = await SignedUp();
            var budget = new Budget { Title = "装修预算", Amount = 500000 };
            var receipt = await client.ApplyLedger(LedgerCommand.Make(budget));
            // A ledger receipt's command_id is the record's own id.
            Assert.Equal(budget.Id, receipt.command_id);
            var payment = new Payment { Title = "首付款", Amount = 10000, Payee = "装修公司", Date = "2030-01-02" };
            await client.ApplyLedger(LedgerCommand.Make(payment));
            var snapshot = await client.ReadSnapshot(CancellationToken.None);
            // Ledger entries are grouped by kind ("budgets"); Record() returns the typed record,
            // which is cast back to Budget.
            var stored = (Budget)snapshot.ledger.Single(e => e.kind == "budgets").Record();
            Assert.Equal(500000, stored.Amount);
            // A refund larger than its payment is refused with the client's text.
            var refund = new Refund { Title = "退款", Amount = 20000, PaymentId = payment.Id, Date = "2030-01-03" };
            Assert.Contains("退款不能超过原付款", (await Assert.ThrowsAsync<CloudFailure>(() => client.ApplyLedger(LedgerCommand.Make(refund)))).Message);
            Assert.Null(client.Pending);
        }

        /// <summary>
        /// Seeding Random with size makes each case's bytes repeatable, and the read-back compares
        /// them byte for byte.
        /// </summary>
        [Theory]
        [InlineData(200 * 1024)]
        [InlineData(7 * 1024 * 1024)] // above one 6 MiB chunk: the resumable (TUS) upload
        public async Task UploadAFileAndReadItBack(int size) {
            var client = await SignedUp();
            var matter = new WorkRecord { kind = "matter", id = Id(), title = "合同资料", status = "active", owner = "self" };
            await Save(client, matter);
            var bytes = new byte[size]; new Random(size).NextBytes(bytes);
            string path = Path.Combine(dir, "合同.pdf"); File.WriteAllBytes(path, bytes);
            var asset = await client.UploadAsset(path, "合同扫描件", "", false, new Progress<string>(), CancellationToken.None);
            // The link fields attach the uploaded asset to the matter with a purpose, which
            // appears as the snapshot's single asset link.
            var command = LedgerCommand.Make(asset); command.link_kind = "matter"; command.link_id = matter.id; command.purpose = "合同";
            await client.ApplyLedger(command);
            var snapshot = await client.ReadSnapshot(CancellationToken.None);
            Assert.Equal(matter.id, snapshot.asset_links.Single().RecordId);
            var saved = (Asset)snapshot.ledger.Single(e => e.kind == "assets").Record();
            // EnsureAsset is given a target path and returns the path it wrote, which is then read
            // and compared.
            string opened = await client.EnsureAsset(saved, Path.Combine(dir, "opened.pdf"), true);
            Assert.Equal(bytes, File.ReadAllBytes(opened));
            // The same file again is the asset already held.
            Assert.Equal(saved.Id, (await client.UploadAsset(path, "再次添加", "", false, new Progress<string>(), CancellationToken.None)).Id);
        }

        [Fact] public async Task PollAndSnoozeAReminder() {
            var client = await SignedUp();
            var task = Task("提交材料"); task.reminder_at = At(-0.2);
            await Save(client, task);
            // The reminder time of 0.2 hours (12 minutes) ago makes it due, so this poll claims
            // it.
            var poll = await client.PollReminders("window-1", new string[0], true, CancellationToken.None);
            var snapshot = await client.ReadSnapshot(CancellationToken.None); var reminder = snapshot.reminders.Single();
            Assert.Equal(reminder.id, poll.claimed.Single().id);
            // Snoozing names each reminder with the version read from the snapshot. The receipt's
            // command_id is the action name.
            var receipt = await client.EnqueueReminder(new ReminderCommand { action = "snooze", minutes = 30, versions = new Dictionary<string, long> { { reminder.id, reminder.version } } });
            Assert.Equal("snooze", receipt.command_id);
            // Allowing 29 of the 30 minutes leaves a minute for the time spent between the snooze
            // and this check.
            Assert.True(DateTimeOffset.Parse((await client.ReadSnapshot(CancellationToken.None)).reminders.Single().snoozed) > DateTimeOffset.UtcNow.AddMinutes(29));
            // The popup setting goes by its own version.
            await client.EnqueueReminder(new ReminderCommand { action = "settings", enabled = false, settings_version = snapshot.reminder_settings_version });
            // The popup setting saved with its own settings version is now off in the snapshot.
            Assert.False((await client.ReadSnapshot(CancellationToken.None)).reminder_popups);
        }

        [Fact] public async Task ChangeTheUiLanguage() {
            var client = await SignedUp();
            var read = await client.ReadUiLanguage();
            // This save uses the version just read. The second save reuses that now-stale version
            // and is refused, after which the client holds the cloud's value, "en-US".
            await client.SaveUiLanguage("en-US", read.version);
            // A change from a stale version is not saved; the client reads the cloud's setting back.
            Assert.Contains("语言设置未保存", (await Assert.ThrowsAsync<CloudFailure>(() => client.SaveUiLanguage("zh-CN", read.version))).Message);
            Assert.Equal("en-US", client.UiPreferences.language);
        }

        [Fact] public async Task GoogleSignIn() {
            var client = Open();
            // As the sign-in screen does it (AuthenticationSurface.SignInGoogle): the browser opens
            // the authorization address and is sent on to the flow's loopback callback, whose code
            // completes the sign-in.
            using (var flow = new GoogleOAuth(client.BaseUrl))
            using (var browser = new HttpClient()) {
                // The code task is taken before the browser request and awaited only after it.
                // HttpClient follows redirects by default, so the GET reaches the loopback
                // callback that yields the code.
                var code = flow.Wait(CancellationToken.None);
                Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync(flow.Authorization)).StatusCode);
                await client.CompleteGoogleLogin(flow, await code, true, CancellationToken.None);
            }
            // The signed-in address is the one the server reports for its Google account.
            Assert.Equal(server.GoogleEmail, client.Current.email);
            // The session is remembered for the next start.
            Close(client);
            // The Google session is remembered just like a password sign-in.
            Assert.True(Open().RestoreLocalIdentity());
        }

        // ---- the client's branches ----

        [Fact] public async Task AStaleVersionIsAConflict() {
            // The second save sends version 1 as the current version and moves the task to version
            // 2. The third save still claims version 1, so it is a conflict, and nothing stays
            // pending.
            var client = await SignedUp();
            var task = Task("初稿");
            await Save(client, task);
            task.title = "别处已改"; task.version = 1; await Save(client, task);
            task.title = "本机旧版"; task.version = 1;
            var conflict = await Assert.ThrowsAsync<CloudFailure>(() => Save(client, task));
            Assert.True(conflict.Conflict);
            Assert.Null(client.Pending);
        }

        [Fact] public async Task AReplayWithTheSameRequestIdGetsTheStoredReceipt() {
            var client = await SignedUp();
            // The same request id is used for both CompleteExactSave calls. The second call
            // replays the first, and afterwards nothing is pending.
            var request = new PendingSave { request_id = Guid.NewGuid().ToString(), command = WorkCommand.Make(Task("只保存一次")) };
            await client.CompleteExactSave(request);
            // The replay goes out under the same request id, and its receipt passes the client's checks.
            await client.CompleteExactSave(request);
            Assert.Null(client.Pending);
        }

        [Fact] public async Task AnExpiredSessionIsRefreshedOnce() {
            var client = await SignedUp();
            string access = client.Current.access_token, refresh = client.Current.refresh_token;
            // After the access tokens expire, the save still succeeds. Both tokens are replaced,
            // which shows the client refreshed the session and retried.
            server.ExpireAccessTokens();
            await Save(client, Task("过期后保存"));
            Assert.NotEqual(access, client.Current.access_token);
            Assert.NotEqual(refresh, client.Current.refresh_token);
        }

        /// <summary>
        /// Posts an empty JSON body to the rpc endpoint with the given bearer token and returns
        /// only the HTTP status, bypassing CloudClient.
        /// </summary>
        async Task<HttpStatusCode> Rest(string token, string function) {
            using (var http = new HttpClient()) {
                http.DefaultRequestHeaders.Add("apikey", "sb_publishable_test");
                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                return (await http.PostAsync(server.BaseUrl + "/rest/v1/rpc/" + function, new StringContent("{}", Encoding.UTF8, "application/json"))).StatusCode;
            }
        }
    }
}
