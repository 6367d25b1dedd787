/*
 * Refreshes the account's task snapshot from the cloud and sends edits as saves that are written
 * to disk before they go out. Every method except ApplyWork holds commandGate for its whole body,
 * so refreshes and saves run one at a time. ApplyWork adds an upload activity around ExecuteCore.
 * RefreshAsync asks for the server revision first and reads the full snapshot through
 * ReadSnapshotCore only when the server is ahead. Each save path builds a PendingSave, stores it
 * in Pending, writes it to pending.dpapi and then calls ResolvePendingSaveAsync; Resolve runs that
 * last step on whatever Pending already holds.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Misavex.Cloud
{
    internal sealed partial class CloudClient : IDisposable
    {
        public async Task<Snapshot> RefreshAsync(long revision, CancellationToken cancellation)
        {
            await commandGate.WaitAsync(cancellation);
            try
            {
                RevisionReply reply = Json.Read<RevisionReply>(await Authorized(
                    "rest/v1/rpc/doto_task_revision",
                    new EmptyRequest(),
                    cancellation));
                // A reply for another account, or with a revision older than the caller's, is
                // rejected rather than treated as new data. For a local revision of 7, a server
                // revision of 5 throws, 7 returns null and 9 reads the full snapshot.
                if (reply == null || reply.account_id != Current.account || reply.revision < revision)
                    throw new CloudFailure(UiText.T("云端修订信息异常，已保留当前内容。"), false, false, false, 0);
                if (reply.revision == revision)
                {
                    Connected = true;
                    // Null tells the caller its snapshot is current; Connected is still set
                    // because the server answered.
                    return null;
                }
                return await ReadSnapshotCore(cancellation);
            }
            finally { commandGate.Release(); }
        }

        private async Task<Snapshot> ReadSnapshotCore(CancellationToken cancellation)
        {
            string body = await Authorized(
                "rest/v1/rpc/doto_task_snapshot",
                new EmptyRequest(),
                cancellation);
            // Checked after the body arrives, so a cancelled refresh never validates or writes the
            // cache.
            cancellation.ThrowIfCancellationRequested();
            Snapshot snapshot;
            try
            {
                snapshot = Json.Read<Snapshot>(body);
            }
            catch (Exception)
            {
                // A parse failure passes true as the first flag, whereas the structural checks
                // below pass false.
                throw new CloudFailure(UiText.T("云端响应不完整，已保留原缓存。"), true, false, false, 0);
            }
            // One bad task rejects the whole snapshot: a missing id or title, a version below 1,
            // or a status outside the five listed. Repeated ids also reject it; for ids a, b, a,
            // Distinct counts 2 against a Length of 3.
            if (snapshot == null || snapshot.account_id != Current.account ||
                snapshot.tasks == null || snapshot.revision < 0 ||
                string.IsNullOrEmpty(snapshot.server_time) ||
                snapshot.tasks.Any(t => t == null || string.IsNullOrEmpty(t.id) ||
                    string.IsNullOrEmpty(t.title) || t.version < 1 ||
                    !(new[] { "todo", "doing", "waiting", "completed", "cancelled" }.Contains(t.status))) ||
                snapshot.tasks.Select(t => t.id).Distinct().Count() != snapshot.tasks.Length)
                throw new CloudFailure(UiText.T("云端数据不完整，未替换本机缓存。"), false, false, false, 0);
            // The three validators run in order and the first non-null message is thrown; later
            // validators do not run.
            string invalid = WorkData.Invalid(snapshot) ?? LedgerData.Invalid(snapshot) ?? ReminderData.Invalid(snapshot);
            if (invalid != null) throw new CloudFailure(invalid, false, false, false, 0);
            // Set only after validation passes; a cache write failure below does not undo it.
            Connected = true;
            CacheWarning = null;
            try
            {
                using (WorkspaceCache cache = new WorkspaceCache(Path.Combine(AccountDirectory, "snapshot.db"), false))
                {
                    cache.Put(snapshot);
                }
            }
            catch (Exception ex)
            {
                // Only I/O, invalid-operation and access failures become CacheWarning, and the
                // snapshot is still returned. Any other exception propagates.
                if (!(ex is IOException || ex is InvalidOperationException || ex is UnauthorizedAccessException))
                    throw;
                CacheWarning = UiText.T("云端已读取，但本机缓存更新失败。");
            }
            return snapshot;
        }

        public async Task<SaveResult> ApplyAsync(CloudTask task)
        {
            await commandGate.WaitAsync();
            try
            {
                // Saves are refused while read-only or while an earlier result is unchecked, so
                // Pending holds at most one request.
                if (!Connected) throw new CloudFailure(UiText.T("当前只读，请联网刷新后再保存。"), false, false, false, 0);
                if (Pending != null) throw new CloudFailure(UiText.T("上一次保存结果尚未核对，请先核对。"), false, false, false, 0);
                await EnsureSession(false, null);
                PendingSave pending = new PendingSave();
                pending.request_id = Guid.NewGuid().ToString();
                // Keeps the version the edit was based on, and copies the task so later changes by
                // the caller leave the stored request unchanged.
                pending.expected_version = task.version;
                pending.task = task.Copy();
                Pending = pending;
                // Pending is written before anything is sent. If the write fails, Pending is
                // cleared, so the next save is not blocked.
                try { ProtectWrite(Path.Combine(AccountDirectory, "pending.dpapi"), Pending); }
                catch
                {
                    Pending = null;
                    throw new CloudFailure(UiText.T("无法保存请求恢复信息，本次未发送，请检查本机磁盘空间。"), false, false, false, 0);
                }
                return await ResolvePendingSaveAsync();
            }
            finally { commandGate.Release(); }
        }

        public async Task<SaveResult> Resolve()
        {
            await commandGate.WaitAsync();
            try { return await ResolvePendingSaveAsync(); }
            finally { commandGate.Release(); }
        }

        public async Task<SaveResult> ApplyLedger(LedgerCommand command)
        {
            await commandGate.WaitAsync();
            try
            {
                if (!Connected || Pending != null)
                    throw new CloudFailure(UiText.T("请先重新连接或核对上次保存。"), false, false, false, 0);
                await EnsureSession(false, null);
                PendingSave pending = new PendingSave();
                pending.request_id = Guid.NewGuid().ToString();
                // The JSON round trip gives Pending its own copy of the command.
                pending.ledger = Json.Read<LedgerCommand>(Json.Write(command));
                Pending = pending;
                try { ProtectWrite(Path.Combine(AccountDirectory, "pending.dpapi"), Pending); }
                catch
                {
                    Pending = null;
                    throw new CloudFailure(UiText.T("无法保存请求恢复信息，本次未发送。"), false, false, false, 0);
                }
                return await ResolvePendingSaveAsync();
            }
            finally { commandGate.Release(); }
        }

        public async Task<SaveResult> ApplyWork(WorkCommand command)
        {
            // The activity starts only for a "person" command whose record has a non-null
            // avatar_jpeg. It is disposed whether ExecuteCore returns or throws.
            CloudActivity.Operation operation = command.kind == "person" &&
                command.record.ContainsKey("avatar_jpeg") &&
                command.record["avatar_jpeg"] != null
                ? Activity.Begin(CloudActivityKind.Upload, UiText.T("上传头像与个人资料"))
                : null;
            try { return await ExecuteCore(command); }
            finally { if (operation != null) operation.Dispose(); }
        }

        /// <summary>
        /// Follows the same order as ApplyAsync: connection and pending checks, session, persisted
        /// request, then resolution.
        /// </summary>
        public async Task<SaveResult> ExecuteCore(WorkCommand command)
        {
            await commandGate.WaitAsync();
            try
            {
                if (!Connected) throw new CloudFailure(UiText.T("当前只读，请联网刷新后再保存。"), false, false, false, 0);
                if (Pending != null) throw new CloudFailure(UiText.T("上一次保存结果尚未核对，请先核对。"), false, false, false, 0);
                await EnsureSession(false, null);
                PendingSave pending = new PendingSave();
                pending.request_id = Guid.NewGuid().ToString();
                pending.command = Json.Read<WorkCommand>(Json.Write(command));
                Pending = pending;
                try { ProtectWrite(Path.Combine(AccountDirectory, "pending.dpapi"), Pending); }
                catch
                {
                    Pending = null;
                    throw new CloudFailure(UiText.T("无法保存请求恢复信息，本次未发送。"), false, false, false, 0);
                }
                return await ResolvePendingSaveAsync();
            }
            finally { commandGate.Release(); }
        }
    }
}
