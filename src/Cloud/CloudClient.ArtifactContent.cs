/*
 * Resolves assistant-generated artifacts to verified local files and wraps several
 * assistant-related cloud calls. ArtifactContentPath uses a cached file only when its state, size
 * and SHA-256 match the cached record. Otherwise it asks the server to read the artifact, then
 * either builds the document locally, uploads it and reports completion, or downloads the stored
 * object. Either way the bytes are checked again before an atomic write. ArtifactContentPath and
 * ImportAssistantArtifact run inside an Activity operation that is marked Success or Fail before
 * returning or rethrowing. The other methods post through Authorized or AssistantInvoke and parse
 * the JSON replies.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Credentials;
using Windows.Security.Credentials.UI;

namespace Misavex.Cloud {
sealed partial class CloudClient : IDisposable {
    public async Task<string> ArtifactContentPath(string id, bool online) {
        // The account is captured before any await so the check after the bytes are obtained can
        // detect a sign-in change during the work.
        string account = Current.account;
        AssistantArtifact file = CachedArtifact(id);
        string path = file == null ? null : GeneratedPath(file);
        // A cache hit needs all four conditions, and the whole file is hashed synchronously on
        // this call.
        if (file != null && file.state == "ready" && File.Exists(path) &&
            new FileInfo(path).Length == file.size && FileHash(path) == file.sha256) return path;
        // When offline and no valid cache exists, the method fails rather than returning a partial
        // or stale file.
        if (!online) throw new CloudFailure(UiText.T("附件尚未完整缓存，请联网后查看。"), false);
        file = await ArtifactCommand("read", new { id });
        path = GeneratedPath(file);
        if (file.state == "failed") throw new CloudFailure(file.error ?? UiText.T("附件生成失败。"), false);
        if (file.state == "generating") throw new CloudFailure(UiText.T("图片仍在生成，请稍后查看。"), false);
        // content_ready is reported as a generation activity because the bytes are built locally
        // from document_json. Any other state that got this far is reported as a download.
        using (var operation = Activity.Begin(file.state == "content_ready" ?
            CloudActivityKind.Generation : CloudActivityKind.Download, UiText.T("生成附件 · ") + file.filename)) {
        try {
            byte[] bytes;
            if (file.state == "content_ready") {
                operation.Report(UiText.T("正在生成文档"));
                bytes = await Task.Run(() => AssistantDocuments.Build(file.document_json));
                // 10485760 bytes is 10 MiB. Empty output is rejected as well.
                if (bytes.Length == 0 || bytes.Length > 10485760)
                    throw new CloudFailure(UiText.T("生成文件超过本版10 MiB限制。"), false);
                operation.Report(UiText.T("正在保存对话附件"));
                using (var saved = await Storage("POST", ObjectUrl(file.object_path), bytes)) {
                    if (!saved.IsSuccessStatusCode) {
                        // A 400 or 409 on upload skips StorageOK. Other failure statuses go
                        // through StorageOK first. In both cases the stored object is read back
                        // and its bytes replace the locally built ones.
                        if (saved.StatusCode != HttpStatusCode.BadRequest && saved.StatusCode != HttpStatusCode.Conflict)
                            StorageOK(saved);
                        using (var stored = await Storage("GET", ObjectUrl(file.object_path))) {
                            StorageOK(stored);
                            bytes = await stored.Content.ReadAsByteArrayAsync();
                            if (bytes.Length > 10485760) throw new CloudFailure(UiText.T("云端附件大小异常。"), false);
                        }
                    }
                }
                // Completion reports the size and hash of whichever bytes were kept, built or read
                // back.
                file = await ArtifactCommand("complete", new { id, size = bytes.Length, sha256 = Hash(bytes) });
                // If the server's returned record disagrees with those bytes, its stored object is
                // downloaded so the later check compares against that record.
                if (file.sha256 != Hash(bytes) || file.size != bytes.Length)
                    bytes = await Download(file.object_path, file.size, CancellationToken.None, false);
            } else {
                bytes = await Download(file.object_path, file.size, CancellationToken.None, false);
            }
            // A switch of account while awaiting discards the result instead of writing it under
            // the previous account's path.
            if (Current == null || Current.account != account)
                throw new CloudFailure(UiText.T("账号已切换。"), false);
            // This check applies to both branches against the latest record, so a mismatched
            // download never reaches disk.
            if (bytes.Length != file.size || Hash(bytes) != file.sha256)
                throw new CloudFailure(UiText.T("附件校验失败，请重试。"), false);
            if (File.Exists(path)) PreserveChangedCache(path);
            AtomicWrite(path, bytes);
            operation.Success();
            return path;
        } catch (Exception ex) { operation.Fail(ex); throw; }
        }
    }
    public async Task<AssistantArtifact> ImportAssistantArtifact(string id, string filename, string project) {
        using (var operation = Activity.Begin(CloudActivityKind.Save, UiText.T("添加到项目资料 · ") + filename)) {
        try {
            AssistantArtifact result = await ArtifactCommand("import", new {
                id, filename, project, flock = DeviceId });
            operation.Success();
            return result;
        } catch (Exception ex) { operation.Fail(ex); throw; }
        }
    }
    public async Task<AssistantSkill[]> Skills() {
        var response = await AssistantInvoke(new { action = "skills" }, UiText.T("读取可用技能"));
        var skills = response.skills;
        // The whole list is rejected if it is null, has over 100 entries, holds a null or invalid
        // skill, or repeats an id. For example, ids a, b, a give 2 distinct against a length of 3.
        if (skills == null || skills.Length > 100 || skills.Any(skill => skill == null || !skill.IsValid) ||
            skills.Select(skill => skill.id).Distinct().Count() != skills.Length)
            throw new CloudFailure(UiText.T("暂时无法加载技能"), false);
        return skills;
    }
    public async Task<ProjectFollowReply> ProjectFollow(string action, object data = null) {
        var account = Current == null ? null : Current.account;
        var body = await Authorized("rest/v1/rpc/doto_project_follow",
            new { p_action = action, p_data = data ?? new object() });
        var reply = Json.Read<ProjectFollowReply>(body);
        // The account check comes after the reply is parsed, so a reply arriving after an account
        // switch is refused.
        if (Current == null || Current.account != account)
            throw new CloudFailure(UiText.T("账号已切换，请重新打开助手。"), false);
        if (reply == null) throw new CloudFailure(UiText.T("暂时无法加载关注"), false);
        return reply;
    }
    public async Task<NotificationLease> NoticeCommand(string id, long version, string lease, bool ok) {
        var body = await Authorized("rest/v1/rpc/doto_system_notice",
            new { p_id = id, p_version = version, p_lease = lease, p_ok = ok });
        return Json.Read<NotificationLease>(body);
    }
    public async Task<string> TestNotification() {
        var body = await Authorized("functions/v1/doto-notifications", new { action = "test" });
        var reply = Json.Read<TestNotificationReply>(body);
        return reply.state;
    }
    public async Task<NotificationHistory[]> NotificationHistory() {
        var body = await Authorized("rest/v1/rpc/doto_notification_history", new { });
        // A null parse result becomes an empty array, so callers can iterate without a null check.
        return Json.Read<NotificationHistory[]>(body) ?? new NotificationHistory[0];
    }
}
}
