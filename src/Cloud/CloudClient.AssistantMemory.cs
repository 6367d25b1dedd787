/*
 * Sends assistant requests for the signed-in account and mirrors the replies into a local
 * assistant cache. Suggestions and memory summaries go through AssistantInvoke, which posts JSON
 * to an edge function using the session token. Clearing memory, intelligence actions and model
 * changes use Authorized RPC calls instead. Each path records the account before awaiting and
 * throws a CloudFailure if the account changed meanwhile, so the reply is not written into the new
 * account's cache. Every cache change follows the same order: ReadAssistantCache, modify fields,
 * then CacheAssistant to persist.
 */
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Misavex.Cloud
{
    internal sealed partial class CloudClient : IDisposable
    {
        /// <summary>
        /// Returns the suggestion even while pending, turning a null suggestion text into an empty
        /// string; a null thread is cached under the key "recent".
        /// </summary>
        public async Task<AssistantSuggestion> LoadAssistantSuggestion(string thread)
        {
            AssistantReply reply = await AssistantInvoke(new { action = "suggest", thread_id = thread }, UiText.T("生成提问建议"));
            AssistantSuggestion suggestion = new AssistantSuggestion();
            suggestion.suggestion = reply.suggestion ?? "";
            suggestion.source_turn_id = reply.source_turn_id;
            suggestion.source_thread_id = reply.source_thread_id;
            suggestion.pending = reply.pending;
            // Pending replies are returned but not stored, so the cache keeps the last finished
            // suggestion for that key.
            if (!suggestion.pending)
            {
                AssistantCache cache = ReadAssistantCache();
                if (cache.suggestions == null) cache.suggestions = new Dictionary<string, AssistantSuggestion>();
                cache.suggestions[thread ?? "recent"] = suggestion;
                CacheAssistant();
            }
            return suggestion;
        }

        /// <summary>
        /// Unlike suggestions, the overview is cached even when the reply is pending or stale, so
        /// those flags travel with the cached copy.
        /// </summary>
        public async Task<AssistantMemoryOverview> LoadAssistantMemory()
        {
            AssistantReply reply = await AssistantInvoke(new { action = "memory_summary" }, UiText.T("整理记忆摘要"));
            AssistantMemoryOverview overview = new AssistantMemoryOverview();
            overview.text = reply.text;
            overview.updated_at = reply.updated_at;
            overview.pending = reply.pending;
            overview.stale = reply.stale;
            AssistantCache cache = ReadAssistantCache();
            cache.overview = overview;
            CacheAssistant();
            return overview;
        }

        /// <summary>
        /// The request hash and confirmation flag are passed straight to the RPC. When confirmed is
        /// false, the reply is returned as is and local data changes only if it reports cleared.
        /// When confirmed is true, a reply without cleared is treated as a failure.
        /// </summary>
        public async Task<AssistantClearPreview> ClearAssistantMemory(bool confirmed, string hash)
        {
            string account = Current == null ? null : Current.account;
            string body = await Authorized("rest/v1/rpc/doto_assistant_clear_memory", new { confirmed = confirmed, request_hash = hash });
            AssistantClearPreview result = Json.Read<AssistantClearPreview>(body);
            // The account check runs after the reply is parsed and before any cache write.
            if (Current == null || Current.account != account) throw new CloudFailure(UiText.T("账号已切换，请重新打开设置。"), false, false, false, 0);
            if (result == null || (confirmed && !result.cleared)) throw new CloudFailure(UiText.T("记忆清除尚未确认，请刷新核对。"), false, false, false, 0);
            // After a confirmed clear, cached memories become an empty array and the overview is
            // reset to a blank object, so no old summary remains.
            if (result.cleared)
            {
                AssistantCache cache = ReadAssistantCache();
                if (cache.state != null) cache.state.memories = new AssistantMemory[0];
                cache.overview = new AssistantMemoryOverview();
                CacheAssistant();
            }
            return result;
        }

        /// <summary>
        /// Runs an intelligence action and merges the reply with cached state by per-name version
        /// numbers. For example, a local assistant_name_version of 3 against a remote 2 keeps the
        /// local name and version, while equal versions let the remote name win. The merged state
        /// replaces cache.state and is returned.
        /// </summary>
        public async Task<AssistantState> ReadAssistantIntelligence(string action, object data)
        {
            string account = Current == null ? null : Current.account;
            // Null data is sent as an empty object rather than null.
            string body = await Authorized("rest/v1/rpc/doto_assistant_intelligence", new { action = action, data = data ?? new { } });
            AssistantState remote = Json.Read<AssistantState>(body);
            if (Current == null || Current.account != account) throw new CloudFailure(UiText.T("账号已切换，请重新打开助手。"), false, false, false, 0);
            AssistantCache cache = ReadAssistantCache();
            AssistantState local = cache.state ?? new AssistantState();
            remote = remote ?? new AssistantState();
            if (remote.assistant_name_version < local.assistant_name_version)
            {
                remote.assistant_name = local.assistant_name;
                remote.assistant_name_version = local.assistant_name_version;
            }
            if (remote.user_name_version < local.user_name_version)
            {
                remote.user_name = local.user_name;
                remote.user_name_version = local.user_name_version;
            }
            // If either merged name differs from the cached one, the cached memory overview is
            // discarded.
            if (remote.assistant_name != local.assistant_name || remote.user_name != local.user_name) cache.overview = new AssistantMemoryOverview();
            cache.state = remote;
            CacheAssistant();
            return cache.state;
        }

        /// <summary>
        /// Sends the thread's organization_version as expected_version and returns the thread from
        /// the reply; the assistant cache is not touched.
        /// </summary>
        public async Task<AssistantThread> SetAssistantModel(AssistantThread thread, string model)
        {
            string account = Current == null ? null : Current.account;
            string body = await Authorized("rest/v1/rpc/doto_assistant_intelligence", new { action = "model", data = new { thread_id = thread.id, model = model, expected_version = thread.organization_version } });
            AssistantReply reply = Json.Read<AssistantReply>(body);
            if (Current == null || Current.account != account) throw new CloudFailure(UiText.T("账号已切换，请重新打开助手。"), false, false, false, 0);
            if (reply.thread == null) throw new CloudFailure(UiText.T("模型设置尚未确认，请刷新核对。"), false, false, false, 0);
            return reply.thread;
        }

        /// <summary>
        /// Ensures a session first, then tracks the request as a Save activity under the given
        /// title. Success is reported only after status, account, content and error checks all
        /// pass; any exception reports Fail.
        /// </summary>
        private async Task<AssistantReply> AssistantInvoke(object body, string title = "")
        {
            await EnsureSession(false, null);
            // Captured after EnsureSession so the later comparison detects an account switch
            // during the request.
            string account = Current.account;
            using (CloudActivity.Operation operation = Activity.Begin(CloudActivityKind.Save, title))
            {
                using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/functions/v1/doto-assistant"))
                {
                    message.Headers.Add("apikey", publishable);
                    message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Current.access_token);
                    message.Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json");
                    try
                    {
                        using (HttpResponseMessage response = await assistantHttp.SendAsync(message))
                        {
                            if (!response.IsSuccessStatusCode)
                            {
                                // Unauthorized gets a sign-in-expired message and other statuses a
                                // retry message. Both pass true as the first flag, as network
                                // failures do below, while validation failures pass false.
                                throw new CloudFailure(response.StatusCode == System.Net.HttpStatusCode.Unauthorized ? UiText.T("登录已失效，请重新登录。") : UiText.T("助手暂时无法连接，请稍后点击顶部刷新。"), true, false, false, 0);
                            }
                            string result = await response.Content.ReadAsStringAsync();
                            AssistantReply value = Json.Read<AssistantReply>(result);
                            if (Current == null || Current.account != account) throw new CloudFailure(UiText.T("账号已切换，请重新打开助手。"), false, false, false, 0);
                            if (value == null) throw new CloudFailure(UiText.T("助手未返回有效内容。"), false, false, false, 0);
                            // A non-empty error from the service becomes the failure message
                            // unchanged.
                            if (!string.IsNullOrEmpty(value.error)) throw new CloudFailure(value.error, false, false, false, 0);
                            operation.Success();
                            return value;
                        }
                    }
                    catch (Exception error)
                    {
                        operation.Fail(error);
                        // Transport errors and timeouts or cancellations become a CloudFailure.
                        // Anything else, including the CloudFailures thrown above, is rethrown
                        // unchanged after Fail is recorded.
                        if (error is HttpRequestException || error is TaskCanceledException)
                            throw new CloudFailure(UiText.T("助手连接中断，请点击顶部刷新核对；问题已保留。"), true, false, false, 0);
                        throw;
                    }
                }
            }
        }
    }
}
