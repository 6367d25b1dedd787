/*
 * Sends assistant messages to a cloud function and returns the reply, which arrives either as one
 * JSON body or as a server-sent event stream; it also records action states and handles generated
 * artifacts for assistant turns. Each public method notes the signed-in account before its network
 * call and compares it with Current afterwards, failing if the account changed in between. Replies
 * and action states go into the local assistant cache, and artifacts pass through CacheArtifact. A
 * download is either built locally from artifact data or fetched as a PNG and checked against an
 * MD5 digest, and WriteAssistantArtifact then stores the bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Configuration;
using System.Web.Script.Serialization;
using System.Web.SessionState;

namespace Misavex.Cloud {
    internal sealed partial class CloudClient : IDisposable {
        /// <summary>
        /// Posts one assistant turn and returns its final reply; update receives every non-final
        /// stream event in arrival order. The action name is chosen by priority: a skill id wins
        /// over attachments, so a call with both sends send_with_skill and still includes
        /// input_files and skill_id.
        /// </summary>
        public async Task<AssistantReply> SendAssistantAsync(
            string thread,
            string request,
            string message,
            string model,
            Action<AssistantStreamEvent> update,
            CancellationToken cancel,
            AssistantInputFile[] inputFiles = null,
            string skillId = null,
            bool projectFollow = false,
            string followId = null,
            bool followCompose = false,
            string findingId = null) {
            // The account is captured before EnsureSession so that a refresh landing on another
            // account is rejected instead of sending under it. If Current is null beforehand,
            // account is null, and any session whose account is set then fails the comparison.
            string account = Current == null ? null : Current.account;
            await EnsureSession(false, null);
            var saved = Current;
            if (saved == null || saved.account != account) throw new CloudFailure(UiText.T("账号已切换，请重新打开助手。"));
            CloudActivity.Operation operation = Activity.Begin(CloudActivityKind.Save, UiText.T("助手回复"));
            try {
                using (HttpRequestMessage restMessage = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/functions/v1/doto-assistant")) {
                    restMessage.Headers.Add("apikey", publishable);
                    restMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", saved.access_token);
                    // The offset is cast to whole minutes, so UTC+8 gives 480 and UTC-5:30 gives
                    // -330. stream is always requested, but the server may still answer with plain
                    // JSON, which is handled below.
                    Dictionary<string, object> payload = new Dictionary<string, object> {
                        { "action", skillId != null ? "send_with_skill" : inputFiles != null && inputFiles.Length > 0 ? "send_with_attachments" : "send" },
                        { "thread_id", thread },
                        { "request_id", request },
                        { "message", message },
                        { "model_id", model },
                        { "stream", true },
                        { "ui_locale", UiText.IsEnglish ? "en-US" : "zh-CN" },
                        { "device_utc_offset_minutes", (int)DateTimeOffset.Now.Offset.TotalMinutes }
                    };
                    if (inputFiles != null && inputFiles.Length > 0) payload["input_files"] = inputFiles;
                    if (skillId != null) payload["skill_id"] = skillId;
                    // Follow fields are sent only with projectFollow; findingId is ignored unless
                    // followId is also given, while followCompose does not depend on followId.
                    if (projectFollow) {
                        payload["project_follow"] = true;
                        if (followId != null) {
                            payload["follow_id"] = followId;
                            payload["follow_context"] = true;
                            if (findingId != null) payload["follow_finding_id"] = findingId;
                        }
                        if (followCompose) payload["follow_compose"] = true;
                    }
                    restMessage.Content = new StringContent(Json.Write(payload), Encoding.UTF8, "application/json");
                    try {
                        // ResponseHeadersRead returns as soon as headers arrive, so stream events
                        // can be read as they come instead of after the whole body is buffered.
                        using (HttpResponseMessage response = await assistantHttp.SendAsync(
                            restMessage, HttpCompletionOption.ResponseHeadersRead, cancel)) {
                            if (!response.IsSuccessStatusCode) throw new CloudFailure(UiText.T("助手暂时无法连接，请重试。"), true);
                            // A missing or different media type means the whole body is one
                            // AssistantReply, so it goes through the same skill check and caching
                            // as a streamed final reply.
                            if (response.Content.Headers.ContentType == null || response.Content.Headers.ContentType.MediaType != "text/event-stream")
                            {
                                string body = await response.Content.ReadAsStringAsync();
                                AssistantReply immediate = Json.Read<AssistantReply>(body);
                                if (!string.IsNullOrEmpty(immediate.error)) {
                                    // Server errors are mapped in order: the skill case first,
                                    // then the attachment cases. The attachment test checks only
                                    // inputFiles != null, so an empty array also takes it.
                                    if (skillId != null && immediate.error == "不支持此操作。") throw new CloudFailure(UiText.T("云端技能暂不可用，草稿已保留。"));
                                    if (inputFiles != null && (immediate.error == "不支持此操作。" || immediate.error == "内容过长，请分段发送。")) {
                                        throw new CloudFailure(UiText.T("云端附件分析尚未启用，草稿已保留。"));
                                    }
                                    throw new CloudFailure(UiText.T(immediate.error));
                                }
                                VerifyAssistantSkillReply(skillId, immediate);
                                CacheAssistantAttachmentTurn(saved.account, thread, immediate.turn);
                                operation.Success();
                                return immediate;
                            }
                            // ReadLineAsync does not take the token itself, so disposing the
                            // response on cancel breaks a pending read; the catch below then turns
                            // that exception into OperationCanceledException.
                            using (CancellationTokenRegistration registration = cancel.Register(() => response.Dispose()))
                            using (Stream rawStream = await response.Content.ReadAsStreamAsync())
                            using (StreamReader reader = new StreamReader(rawStream, Encoding.UTF8)) {
                                AssistantReply final = null;
                                List<string> eventData = new List<string>();
                                // Server-sent events are parsed line by line. Each data: line adds
                                // its payload, with the optional space after the colon trimmed,
                                // and a blank line joins the collected lines with "\n" and handles
                                // them as one event. Lines with other prefixes, such as event: or
                                // id:, are ignored, as is a blank line with nothing collected.
                                for (string line; (line = await reader.ReadLineAsync()) != null;) {
                                    cancel.ThrowIfCancellationRequested();
                                    // The account is checked again on every line, so a sign-out or
                                    // account switch during a long reply stops it.
                                    if (Current == null || Current.account != account) throw new CloudFailure(UiText.T("账号已切换，请重新打开助手。"));
                                    if (line.StartsWith("data:")) {
                                        eventData.Add(line.Substring(5).TrimStart());
                                    } else if (line.Length == 0 && eventData.Count > 0) {
                                        AssistantStreamEvent value = Json.Read<AssistantStreamEvent>(string.Join("\n", eventData)); eventData.Clear();
                                        // An error event ends the call at once. A final event is
                                        // kept but reading continues to end of stream, so a later
                                        // final replaces an earlier one.
                                        if (value.type == "error") throw new CloudFailure(value.text);
                                        if (value.type == "final") final = value.reply;
                                        else if (update != null) update(value);
                                    }
                                }
                                // A stream that closes without any final event fails with the same
                                // true flag as the failed connection above.
                                if (final == null) throw new CloudFailure(UiText.T("助手回复中断，请重新打开对话核对。"), true);
                                VerifyAssistantSkillReply(skillId, final);
                                CacheAssistantAttachmentTurn(saved.account, thread, final.turn);
                                operation.Success();
                                return final;
                            }
                        }
                    } catch (Exception ex) {
                        // When cancellation was requested, the activity is marked successful and
                        // any exception, including one from the disposed response, is rethrown as
                        // OperationCanceledException carrying the token; every other failure is
                        // recorded and rethrown unchanged.
                        if (cancel.IsCancellationRequested) {
                            operation.Success();
                            throw new OperationCanceledException(cancel);
                        }
                        operation.Fail(ex);
                        throw;
                    }
                }
            } finally {
                // Runs on every path, after Success or Fail has been called.
                operation.Dispose();
            }
        }

        /// <summary>
        /// Returns the state the server confirms, which can differ from the one requested. Only the
        /// four known states are accepted. The cache is updated only when the thread is cached, the
        /// turn exists with a result, and index lies within its actions; otherwise the confirmed
        /// state is just returned.
        /// </summary>
        public async Task<string> ReportAssistantAction(string thread, string turn, int index, string state) {
            string account = Current == null ? null : Current.account;
            AssistantActionReceipt receipt = Json.Read<AssistantActionReceipt>(await Authorized("rest/v1/rpc/doto_assistant_action_state", new { thread_id = thread, turn_id = turn, action_index = index, next_state = state }));
            if (Current == null || Current.account != account) throw new CloudFailure(UiText.T("账号已切换，请重新打开助手。"));
            if (receipt == null || !new[] { "pending", "submitted", "done", "dismissed" }.Contains(receipt.state)) throw new CloudFailure(UiText.T("操作结果尚未确认，请重新打开对话核对。"));
            string result = receipt.state;
            AssistantCache local = ReadAssistantCache();
            AssistantTurn[] turns;
            if (local.turns.TryGetValue(thread, out turns)) {
                AssistantTurn current = turns.FirstOrDefault(x => x.id == turn);
                if (current != null && current.result != null && current.result.actions.Length > index) {
                    current.result.actions[index].state = result;
                    CacheAssistant();
                }
            }
            return result;
        }

        /// <summary>
        /// Each listed artifact is passed to CacheArtifact, but the array returned is the server's
        /// own, not the values CacheArtifact returns.
        /// </summary>
        public async Task<AssistantArtifact[]> ListAssistantArtifactsAsync(string turn) {
            string account = Current.account;
            AssistantArtifact[] result = Json.Read<AssistantArtifact[]>(await Authorized("rest/v1/rpc/doto_assistant_artifact", new { action = "list", data = new { turn_id = turn } }));
            if (Current == null || Current.account != account) throw new CloudFailure(UiText.T("账号已切换。"));
            foreach (AssistantArtifact item in result) CacheArtifact(item);
            return result;
        }

        /// <summary>
        /// action and data are sent unchanged; the caller gets the object returned by CacheArtifact
        /// rather than the raw server object.
        /// </summary>
        public async Task<AssistantArtifact> SetAssistantArtifactPreferenceAsync(string action, object data) {
            string account = Current.account;
            AssistantArtifact result = Json.Read<AssistantArtifact>(await Authorized("rest/v1/rpc/doto_assistant_artifact", new { action, data }));
            if (Current == null || Current.account != account) throw new CloudFailure(UiText.T("账号已切换。"));
            return CacheArtifact(result);
        }

        /// <summary>
        /// Returns the stored file's path. Offline, the artifact data is fetched and the document
        /// is built locally; online, a one-time token is prepared and a PNG is downloaded. status
        /// is captured along with the account, so a session status change also aborts the download.
        /// </summary>
        public async Task<string> DownloadAssistantArtifactAsync(string id, bool online) {
            string account = Current.account, status = Current.status;
            CloudActivity.Operation operation = Activity.Begin(CloudActivityKind.Save, UiText.T("生成文件"));
            try
            {
                byte[] content;
                if (!online) {
                    AssistantArtifact file = await Authorized<AssistantArtifact>("rest/v1/rpc/doto_assistant_artifact", new { action = "download", data = new { id } });
                    // The build runs as a LongRunning task so it does not hold a thread-pool
                    // thread, and CancellationToken.None means it cannot be cancelled once
                    // started.
                    content = await Task.Factory.StartNew(() => GeneratedDocument.Build(file, Path.Combine(AccountDirectory, "generated", "fonts")), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                } else {
                    // Both a token and an artifact id must come back; they are sent as custom
                    // headers on the GET below.
                    var tokenPayload = await Authorized<AssistantArtifactTokenReceipt>("rest/v1/rpc/doto_assistant_artifact", new { action = "prepare_download", data = new { id } });
                    if (tokenPayload == null || string.IsNullOrEmpty(tokenPayload.artifact_id) || string.IsNullOrEmpty(tokenPayload.token)) throw new CloudFailure(UiText.T("下载地址不可用。"), false, false, false, 0);
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/functions/v1/doto-assistant"))
                    {
                        request.Headers.Add("apikey", publishable); request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Current.access_token);
                        request.Headers.Add("x-doto-artifact-token", tokenPayload.token); request.Headers.Add("x-doto-artifact-id", tokenPayload.artifact_id);
                        using (HttpResponseMessage response = await assistantHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                        {
                            if (Current == null || Current.account != account || Current.status != status || !response.IsSuccessStatusCode) throw new CloudFailure(UiText.T("下载暂时无法完成。"), true);
                            // 12 MiB is 12,582,912 bytes; taking the minimum with 16 MiB leaves
                            // that 12 MiB cap, which fits in an int.
                            long limit = 12L * 1024 * 1024;
                            HttpContent body = response.Content;
                            using (Stream stream = await body.ReadAsStreamAsync())
                            {
                                // Only image/png is accepted, and the expected digest may contain
                                // only base64 alphabet characters before it is decoded.
                                if (tokenPayload.content_type != "image/png" || tokenPayload.content_md5_base64 == null || Regex.IsMatch(tokenPayload.content_md5_base64, @"[^A-Za-z0-9+/=]")) throw new CloudFailure(UiText.T("下载地址不可用。"), false, false, false, 0);
                                content = await ReadStreamBytes(stream, (int)Math.Min(limit, 16L * 1024 * 1024), UiText.T("图像过大。"));
                                // The MD5 of the body, 16 bytes and so 24 base64 characters, is
                                // encoded and decoded back, so actual holds the raw hash; it is
                                // compared byte for byte with the decoded expected digest.
                                using (MD5 md5 = MD5.Create()) {
                                    string digest = Convert.ToBase64String(md5.ComputeHash(content));
                                    byte[] expected;
                                    byte[] actual;
                                    try {
                                        expected = Convert.FromBase64String(tokenPayload.content_md5_base64);
                                        actual = Convert.FromBase64String(digest);
                                    } catch (FormatException) {
                                        throw new CloudFailure(UiText.T("下载地址不可用。"), false, false, false, 0);
                                    }
                                    if (!SlowEquals(expected, actual)) throw new CloudFailure(UiText.T("图像校验失败。"), false, false, false, 0);
                                }
                            }
                        }
                    }
                }
                // Checked once more after either path, so bytes fetched for one session are never
                // written after the session has changed.
                if (Current == null || Current.account != account || Current.status != status) throw new CloudFailure(UiText.T("会话已变化。"), false, false, false, 0);
                string path = WriteAssistantArtifact(content);
                operation.Success(); return path;
            } catch (Exception ex) {
                operation.Fail(ex); throw;
            }
        }
    }

}
