/*
 * Handles the cloud client's background cleanup of file transfers, reading and saving the synced
 * interface language, finishing a Google PKCE sign-in, and the assistant thread calls: list, read
 * turns, command and proposal review. Most methods record the signed-in account before an awaited
 * Authorized RPC and compare it with Current afterwards, so a reply that arrives after an account
 * switch is rejected or dropped instead of being cached. Language replies go through
 * CacheUiLanguage and assistant replies through CacheAssistant, so later reads can use the local
 * copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
using UglyToad.PdfPig;

namespace Misavex.Cloud {
    internal sealed partial class CloudClient : IDisposable {
        /// <summary>
        /// Any failure, including one partway through the loop, is caught and only sets
        /// CacheWarning. Transfers removed before the failure stay removed, and the rest are
        /// retried on a later call.
        /// </summary>
        internal async Task CleanupTransfers() {
            try {
                FileTransfer[] transfers = Json.Read<FileTransfer[]>(await Authorized("rest/v1/rpc/doto_file_transfer", new { action = "list", payload = new { } }, CancellationToken.None));
                foreach (FileTransfer transfer in transfers) {
                    // A staged transfer created eight days ago is abandoned and then falls through
                    // to the object delete below. One created three days ago is not
                    // delete_pending, so it is skipped. Only delete_pending transfers reach the
                    // delete without being abandoned first.
                    if (transfer.state == "staged" && DateTimeOffset.Parse(transfer.created_at) < DateTimeOffset.UtcNow.AddDays(-7.0)) {
                        await Transfer("abandon", new { id = transfer.id });
                    } else if (transfer.state != "delete_pending") {
                        continue;
                    }
                    // The storage object is deleted by sending its object_path as a prefix in a
                    // JSON body. StorageOK checks the response before the transfer is reported as
                    // removed.
                    using (HttpResponseMessage response = await Storage("DELETE", BaseUrl + "/storage/v1/object/doto-files", Encoding.UTF8.GetBytes(Json.Write(new { prefixes = new string[1] { transfer.object_path } })), CancellationToken.None, null, "application/json")) {
                        StorageOK(response);
                    }
                    await Transfer("removed", new { id = transfer.id });
                }
                // The set is built from the list as first fetched, not from states changed in the
                // loop. Local upload tickets are then kept only where their id matches a transfer
                // listed as staged.
                HashSet<string> active = new HashSet<string>(transfers.Where((FileTransfer t) => t.state == "staged").Select((FileTransfer t) => t.id));
                ProtectWrite(TicketsPath, Tickets().Where((UploadTicket t) => active.Contains(t.id)).ToList());
            } catch {
                CacheWarning = UiText.T("部分临时文件尚待清理，重新连接后会重试。");
            }
        }

        /// <summary>
        /// Must be called while signed in. If the account changes while the request is in flight,
        /// the method throws OperationCanceledException rather than CloudFailure, so the reply is
        /// never stored for the wrong account.
        /// </summary>
        internal async Task<UiPreferences> ReadUiLanguage(CancellationToken cancellation = default(CancellationToken)) {
            if (Current == null) {
                throw new CloudFailure(UiText.T("请先登录。"));
            }
            string account = Current.account;
            UiPreferences preferences = Json.Read<UiPreferences>(await Authorized("rest/v1/rpc/doto_ui_language", new { }, cancellation));
            if (Current == null || Current.account != account) {
                throw new OperationCanceledException();
            }
            if (!ValidUiPreferences(preferences, account)) {
                throw new CloudFailure(UiText.T("云端语言设置不完整，请重试。"));
            }
            UiPreferences = preferences;
            CacheUiLanguage(preferences);
            return preferences;
        }

        /// <summary>
        /// Saving uses a version check: the caller passes the version it last saw, and the server's
        /// reply must carry the same language with that version plus one (for example, 4 becomes
        /// 5). Any other reply is treated as a failure.
        /// </summary>
        internal async Task<UiPreferences> SaveUiLanguage(string language, long version) {
            if (language != "system" && language != "zh-CN" && language != "en-US") {
                throw new ArgumentException("Invalid UI language");
            }
            if (Current == null || !Connected) {
                throw new CloudFailure(UiText.T("请联网后修改语言设置。"));
            }
            string account = Current.account;
            try {
                UiPreferences saved = Json.Read<UiPreferences>(await Authorized("rest/v1/rpc/doto_ui_language", new { language = language, version = version }, CancellationToken.None));
                if (Current == null || Current.account != account) {
                    throw new OperationCanceledException();
                }
                if (!ValidUiPreferences(saved, account) || saved.language != language || saved.version != version + 1L) {
                    throw new CloudFailure(UiText.T("云端语言设置不完整，请重试。"));
                }
                UiPreferences = saved;
                CacheUiLanguage(saved);
                return saved;
            } catch (CloudFailure) {
            }
            // A CloudFailure from the save is swallowed here, and the cloud value is read again.
            // If that value already has the requested language at a newer version, the save is
            // treated as having succeeded, for example when the write landed but its reply was
            // lost. OperationCanceledException is not caught and passes straight to the caller.
            UiPreferences remote = await ReadUiLanguage(CancellationToken.None);
            if (remote.language == language && remote.version > version) {
                return remote;
            }
            throw new CloudFailure(UiText.T("语言设置未保存。已读取云端设置，请重新选择。"));
        }

        /// <summary>
        /// Refused while any session is active. The authorization code is exchanged together with
        /// the verifier that the flow consumes.
        /// </summary>
        internal async Task CompleteGoogleSignIn(GoogleOAuth flow, string code, bool remember, CancellationToken cancellation) {
            if (Current != null) {
                throw new CloudFailure(UiText.T("当前已登录，请先退出登录再切换账号。"));
            }
            cancellation.ThrowIfCancellationRequested();
            AuthReply reply = Json.Read<AuthReply>(await Send("auth/v1/token?grant_type=pkce", new { auth_code = code, code_verifier = flow.ConsumeVerifier() }, null, cancellation, null));
            if (reply == null || reply.user == null || string.IsNullOrEmpty(reply.access_token) || string.IsNullOrEmpty(reply.refresh_token) || reply.expires_in <= 0L) {
                throw new CloudFailure(UiText.T("Google 登录响应不完整，请重新登录。"));
            }
            GoogleUser user = Json.Read<GoogleUser>(await Send("auth/v1/user", null, reply.access_token, cancellation, HttpMethod.Get));
            Guid account;
            // The profile fetched with the new access token must match the token reply's user id
            // and email (email compared case-insensitively). It must also have a confirmed email
            // and at least one identity whose provider is google.
            if (user == null || !Guid.TryParse(user.id, out account) || user.id != reply.user.id || !string.Equals(user.email, reply.user.email, StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(user.email_confirmed_at) || user.identities == null || !user.identities.Any((GoogleIdentity x) => x.provider == "google")) {
                throw new CloudFailure(UiText.T("无法核对 Google 账号，请重新登录。"));
            }
            // When GoogleExpectedAccount is set, only that account id may sign in.
            if (GoogleExpectedAccount != null && account.ToString() != GoogleExpectedAccount) {
                throw new CloudFailure(UiText.T("验收窗口需要使用原账号对应的 Google 邮箱，请重新选择账号。"));
            }
            RegistrationEmail(user.email);
            // This is the last cancellation check. Once past it, password recovery is discarded
            // and the session is adopted with no token to stop them.
            cancellation.ThrowIfCancellationRequested();
            DiscardPasswordRecovery();
            await AdoptSession(reply, remember);
        }

        internal async Task<AssistantThread[]> ListAssistantThreads() {
            string account = (Current == null) ? null : Current.account;
            AssistantReply reply = Json.Read<AssistantReply>(await Authorized("rest/v1/rpc/doto_assistant_session", new { action = "list" }, CancellationToken.None));
            if (Current == null || Current.account != account) {
                throw new CloudFailure(UiText.T("账号已切换，请重新打开助手。"));
            }
            // Null arrays from the server become empty arrays. ReadAssistantCache() is called
            // before the assistantCache field is written directly on the next line.
            ReadAssistantCache().threads = reply.threads ?? new AssistantThread[0];
            assistantCache.archived = reply.archived ?? new AssistantThread[0];
            CacheAssistant();
            return assistantCache.threads;
        }

        internal async Task<AssistantThread> CommandAssistantThread(AssistantThread thread, string action) {
            string account = (Current == null) ? null : Current.account;
            // organization_version is sent with the command. The returned thread counts only if it
            // carries the same id; otherwise the user is asked to refresh.
            AssistantReply reply = Json.Read<AssistantReply>(await Authorized("rest/v1/rpc/doto_assistant_thread_command", new { action = action, thread_id = thread.id, organization_version = thread.organization_version }, CancellationToken.None));
            if (Current == null || Current.account != account) {
                throw new CloudFailure(UiText.T("账号已切换，请重新打开助手。"));
            }
            if (reply.thread == null || reply.thread.id != thread.id) {
                throw new CloudFailure(UiText.T("会话状态尚未确认，请点击顶部刷新核对。"));
            }
            return reply.thread;
        }

        internal async Task<AssistantTurn[]> ReadAssistantTurns(string thread) {
            string account = (Current == null) ? null : Current.account;
            AssistantReply reply = Json.Read<AssistantReply>(await Authorized("rest/v1/rpc/doto_assistant_session", new { action = "read", thread_id = thread }, CancellationToken.None));
            if (Current == null || Current.account != account) {
                throw new CloudFailure(UiText.T("账号已切换，请重新打开助手。"));
            }
            // Turns are cached per thread id, and each read replaces what was previously cached
            // for that thread.
            ReadAssistantCache().turns[thread] = reply.turns ?? new AssistantTurn[0];
            CacheAssistant();
            return assistantCache.turns[thread];
        }

        internal async Task<string> ReviewAssistantProposal(string action, string thread, string turn, string skillId) {
            string account = (Current == null) ? null : Current.account;
            // The review request is cancelled after five seconds.
            using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5.0))) {
                // A result carrying the localized stop message and skillId is sent only for the
                // stop action; every other action sends null.
                AssistantProposalReview review = Json.Read<AssistantProposalReview>(await Authorized("rest/v1/rpc/doto_assistant_proposal_review", new { action = action, thread_id = thread, turn_id = turn, result = (action == "stop") ? new { message = UiText.T("已停止生成。"), skill_id = skillId } : null }, timeout.Token));
                // After an account switch this returns null instead of throwing, the same value it
                // returns when the review itself is null.
                if (Current == null || Current.account != account) {
                    return null;
                }
                return (review == null) ? null : review.state;
            }
        }
    }
}
