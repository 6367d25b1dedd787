/*
 * Sends JSON requests to a cloud backend and turns its responses into results or CloudFailure
 * exceptions with localized messages. Send is the transport step: it handles headers, a local
 * rate-limit window, and mapping error statuses and error tokens to messages.
 * ResolvePendingSaveAsync resends the request held in Pending and checks the receipt before
 * clearing it. SignOutAsync and claiming reminder polls are serialized through commandGate. The
 * class also shares the Connected, RetryAfterUtc and ServerClockOffset fields across these calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Misavex.Cloud {
sealed partial class CloudClient : IDisposable {
    /// <summary>
    /// Resends the request held in Pending with the same request_id and validates the receipt. The
    /// route is picked by which field is set, in the order reminder, ledger, command, then a plain
    /// task save.
    /// </summary>
    public async Task<SaveResult> ResolvePendingSaveAsync() {
        if (Pending == null) throw new CloudFailure(UiText.T("没有需要核对的请求。"));
        try {
            // The task-save route also sends the expected base version, so the version check
            // further down can compare against it.
            string body = Pending.reminder != null
                ? await Authorized("rest/v1/rpc/doto_reminder_command_v2", new { p_request_id = Pending.request_id, p_command = Pending.reminder }, CancellationToken.None)
                : Pending.ledger != null
                    ? await Authorized("rest/v1/rpc/doto_ledger_command", new { p_request_id = Pending.request_id, p_command = Pending.ledger }, CancellationToken.None)
                    : Pending.command != null
                        ? await Authorized("rest/v1/rpc/doto_work_command", new { p_request_id = Pending.request_id, p_command = Pending.command }, CancellationToken.None)
                        : await Authorized("rest/v1/rpc/doto_save_task", new { p_request_id = Pending.request_id, p_base_version = Pending.expected_version, p_task = Pending.task.Payload() }, CancellationToken.None);
            SaveResult result;
            // A body that will not parse is reported with the second constructor argument true,
            // the same flag Send uses for network, timeout and 5xx failures.
            try { result = Json.Read<SaveResult>(body); }
            catch (Exception) { throw new CloudFailure(UiText.T("保存响应不完整，请核对上次保存。"), true); }
            // The receipt must echo this request_id and carry a revision of at least 1.
            if (result == null || result.request_id != Pending.request_id || result.revision < 1)
                throw new CloudFailure(UiText.T("保存响应不完整，请核对上次保存。"), true);
            if (Pending.reminder != null) {
                // A reminder receipt must be of kind "reminder", and its command_id must equal the
                // action of the pending reminder.
                if (result.kind != "reminder" || result.command_id != Pending.reminder.action)
                    throw new CloudFailure(UiText.T("提醒保存响应不完整，请核对上次保存。"), true);
            } else if (Pending.ledger != null) {
                if (!LedgerData.ValidReceipt(Pending.ledger, result)) throw new CloudFailure(UiText.T("资料保存响应不完整，请核对上次保存。"), true);
            } else if (Pending.command != null) {
                if (!WorkData.ValidReceipt(Pending.command, result)) throw new CloudFailure(UiText.T("保存响应未能确认，请核对上次保存。"), true);
            } else {
                if (result.task == null || result.task.id != Pending.task.id) throw new CloudFailure(UiText.T("保存响应不完整，请核对上次保存。"), true);
                // The saved task must be exactly one version ahead: an expected_version of 4 needs
                // a receipt version of 5, and any other value fails.
                if (result.task.version != Pending.expected_version + 1) throw new CloudFailure(UiText.T("保存版本未能确认，请核对上次保存。"), true);
            }
            // Pending is cleared only after every check for the chosen route has passed.
            Connected = true;
            ClearPending();
            return result;
        } catch (CloudFailure failure) {
            // Failures flagged Transient or AuthInvalid keep Pending, so the same request can be
            // checked again later. Any other failure drops it.
            if (!failure.Transient && !failure.AuthInvalid) ClearPending();
            throw;
        }
    }
    /// <summary>
    /// Ends the current session and removes the account's local snapshot and cached files.
    /// </summary>
    public async Task SignOutAsync(bool localOnly) {
        await commandGate.WaitAsync();
        try {
        if (Current == null) return;
        // If the server logout throws, the snapshot deletion and session forgetting below are
        // skipped. The gate is still released by the finally block.
        if (!localOnly) await Authorized("auth/v1/logout?scope=local", new object(), CancellationToken.None);
        var snapshot = Path.Combine(AccountDirectory, "snapshot.db");
        if (File.Exists(snapshot)) File.Delete(snapshot);
        ClearFileCache(); ForgetInvalidSession();
        } finally { commandGate.Release(); }
    }

    /// <summary>
    /// Posts by default. Failed responses are classified, roughly in order, as auth-route codes,
    /// conflict and business tokens, session tokens, grant-specific statuses, then generic status
    /// codes.
    /// </summary>
    async Task<string> Send(string route, object data, string token, CancellationToken cancellation, HttpMethod method = null) {
        // Stops before any network call while a 429 back-off window is still open. The remaining
        // time is rounded up, so 2.3 seconds left is reported as 3.
        if (DateTime.UtcNow < RetryAfterUtc)
            throw new CloudFailure(UiText.T("请求较频繁，请稍后再试。"), true, false, false, (int)Math.Ceiling((RetryAfterUtc - DateTime.UtcNow).TotalSeconds));
        try {
            using (var request = new HttpRequestMessage(method ?? HttpMethod.Post, BaseUrl + "/" + route)) {
                // Only GET goes without a body. A null method means POST, so it is given a JSON
                // body.
                if (method != HttpMethod.Get) request.Content = new StringContent(Json.Write(data), Encoding.UTF8, "application/json");
                if (token != null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                using (var response = await http.SendAsync(request, cancellation)) {
                    // The body is read even on failure, because most error handling below matches
                    // tokens in this text.
                    string text = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode) {
                        int status = (int)response.StatusCode;
                        if (route.StartsWith("auth/")) {
                            // The lookahead stops a seventh digit from being treated as part of a
                            // shorter match. The value is clamped to the range 1 to 86400, so 0
                            // becomes 1 and 999999 becomes 86400. This path does not set
                            // RetryAfterUtc.
                            var lim = System.Text.RegularExpressions.Regex.Match(text, "DOTO_MAIL_RATE_LIMIT:([0-9]{1,6})(?![0-9])");
                            if (lim.Success) { int seconds = Math.Max(1, Math.Min(86400, int.Parse(lim.Groups[1].Value, CultureInfo.InvariantCulture))); throw new CloudFailure(UiText.T("验证码发送较频繁，请在 ") + seconds + UiText.T(" 秒后重试；输入已保留。"), false, false, false, seconds); }
                            if (text.Contains("DOTO_MAIL_UNAVAILABLE")) throw new CloudFailure(UiText.T("验证码邮件暂未发送，请稍后重试；输入已保留。"));
                            string errorCode = null;
                            // Bodies that are not JSON objects fall through with errorCode left
                            // null. Only these two exception types are swallowed.
                            try { var envelope = Json.Read<Dictionary<string, object>>(text); object code; if (envelope != null && envelope.TryGetValue("error_code", out code)) errorCode = code as string; } catch (ArgumentException) { } catch (InvalidOperationException) { }
                            // On the OTP route, signup_disabled gets its own message ahead of the
                            // general table.
                            if (route == "auth/v1/otp" && errorCode == "signup_disabled") throw new CloudFailure(UiText.T("请确认邮箱是否正确；尚未注册时，请先返回登录页创建账号。"));
                            var auth = new Dictionary<string, string> { { "signup_disabled", UiText.T("暂未开放注册，请稍后再试。") }, { "email_provider_disabled", UiText.T("邮箱登录暂未启用，请联系维护。") }, { "email_not_confirmed", UiText.T("邮箱尚未验证，请点击“继续邮箱验证”。") }, { "user_already_exists", UiText.T("该邮箱已注册，请返回登录。") }, { "email_exists", UiText.T("该邮箱已注册，请返回登录。") }, { "weak_password", UiText.T("密码未满足安全要求，请增加长度并使用字母、数字和符号。") }, { "email_address_invalid", UiText.T("请填写有效的邮箱地址。") }, { "otp_expired", UiText.T("验证码不正确或已过期，请检查最新邮件，或重新发送。") }, { "captcha_failed", UiText.T("安全验证未通过或已过期，请重新提交并验证；输入已保留。") }, { "invalid_credentials", UiText.T("邮箱或密码不正确，或账号尚未确认。") }, { "otp_disabled", UiText.T("邮箱验证码登录暂未启用，请使用密码登录。") }, { "same_password", UiText.T("新密码不能与原密码相同，请换一个新密码。") }, { "reauthentication_needed", UiText.T("重设验证已过期，请重新找回密码。") }, { "insufficient_aal", UiText.T("此账号需要额外安全验证，暂时无法在此重设密码。") }, { "email_address_not_authorized", UiText.T("发信服务尚未允许向此邮箱发送邮件，请联系维护。") } };
                            if (errorCode != null && auth.ContainsKey(errorCode)) throw new CloudFailure(auth[errorCode]);
                        }
                        // A version conflict passes true as the fourth argument, which no other
                        // failure here does.
                        if (text.Contains("DOTO_VERSION_CONFLICT")) throw new CloudFailure(UiText.T("这条记录或关联记录已在另一处更新。你的修改已保留，请比较云端最新内容。"), false, false, true);
                        var business = new Dictionary<string, string> { { "DOTO_ASSISTANT_MODEL_FORBIDDEN", UiText.T("当前账号尚未开通推理模型。") }, { "DOTO_ASSISTANT_MEMORY_CHANGED", UiText.T("记忆已在另一处更新，请取消后重新确认清除。") }, { "DOTO_ASSISTANT_CONFIRM_REQUIRED", UiText.T("请先确认后再清除记忆。") }, { "DOTO_ASSISTANT_THREAD_CONFLICT", UiText.T("这段对话已在另一处更改，请点击顶部刷新后重试。") }, { "DOTO_ASSISTANT_ARCHIVED", UiText.T("这段对话已归档，请先在设置中取消归档。") }, { "DOTO_REMINDER_CONFLICT", UiText.T("提醒状态或设置已在另一处更新，请刷新后重试。") },
            { "DOTO_INVALID_REMINDER_TIME", UiText.T("稍后提醒时间必须晚于服务器当前时间，且不超过十年。") }, { "DOTO_REFUND_EXCEEDS_PAYMENT", UiText.T("有效退款不能超过原付款；请先处理退款再更正或作废付款。") }, { "DOTO_DUPLICATE_PAYMENT", UiText.T("同日同金额已有付款，请填写重复记录说明。") }, { "DOTO_INVALID_AMOUNT", UiText.T("金额必须在允许范围内，最多两位小数。") }, { "DOTO_AMOUNT_REQUIRED", UiText.T("请填写明确金额和选定依据。") }, { "DOTO_INVALID_QUOTE", UiText.T("请选择有效且金额完整的报价版本。") }, { "DOTO_FILE_NOT_VERIFIED", UiText.T("文件未完成校验，资料尚未保存。请保留表单重试。") },
            { "DOTO_FILE_IMMUTABLE", UiText.T("托管文件不能覆盖，请新增文件版本。") }, { "DOTO_HISTORY_IMMUTABLE", UiText.T("历史不能改写，请新增变更记录。") }, { "DOTO_INVALID_URL", UiText.T("请填写不含账号密码的 http 或 https 链接。") }, { "DOTO_INVALID_LOCAL_PATH", UiText.T("请选择本机磁盘的完整路径。") }, { "DOTO_INVALID_REFUND", UiText.T("请检查退款关联、日期和变更原因。") }, { "DOTO_REFERENCE_MISSING", UiText.T("关联记录已不存在，请刷新后重新选择。") },
            { "DOTO_PARENT_CLOSED", UiText.T("所属事项或项目已结束，请先重新打开。") }, { "DOTO_UNFINISHED_CHILDREN", UiText.T("还有未结束的事项或待办，请先处理后再完成。") }, { "DOTO_REFERENCED", UiText.T("这条记录已有业务或历史引用，不能删除，请保留记录。") }, { "DOTO_PERSON_REQUIRED", UiText.T("请选择负责人或等待对象。") }, { "DOTO_WAITING_REQUIRED", UiText.T("等待中必须填写等待对象和下次跟进时间。") }, { "DOTO_INVALID_PARTICIPANT", UiText.T("负责人无需重复列为参与人，角色说明最多 200 字。") }, { "DOTO_PROJECT_EXCLUSIVE", UiText.T("待办已有所属事项，项目将自动跟随事项。") }, { "DOTO_REASON_REQUIRED", UiText.T("请填写取消或更正原因。") }, { "DOTO_NOT_WAITING", UiText.T("只有等待中的待办可以记录联系。") }, { "DOTO_FOLLOW_INVALID", UiText.T("请填写联系内容；实际时间不能在未来，下次跟进须晚于本次联系。") }, { "DOTO_MEETING_CLOSED", UiText.T("已取消的会议不能新增待办，请先恢复。") }, { "DOTO_MEETING_TIME", UiText.T("会议结束不能早于开始，请检查日期时间。") }, { "DOTO_ORIGIN_IMMUTABLE", UiText.T("首次来源会议不能更改。") }, { "DOTO_EMAIL_INVALID", UiText.T("邮箱格式不正确。") }, { "DOTO_REOPEN_FIRST", UiText.T("请先恢复记录，再更改结束方式。") }, { "DOTO_SELF_PROTECTED", UiText.T("自己联系人不能改为其他身份。") }, { "DOTO_INVALID_INPUT", UiText.T("请检查必填字段、文本长度和选择内容。") }, { "DOTO_INVALID_FIELD", UiText.T("提交字段与当前版本不兼容，请更新客户端。") } };
                        // Each key is matched as a substring of the body, and the first key found
                        // throws.
                        foreach (var item in business) if (text.Contains(item.Key)) throw new CloudFailure(item.Value);
                        // Session-ending tokens throw with the third argument true, like the 401
                        // case below.
                        if (text.Contains("DOTO_SESSION_EXPIRED") || text.Contains("refresh_token_not_found") || text.Contains("refresh_token_already_used")) throw new CloudFailure(UiText.T("登录已失效，请重新登录。"), false, true);
                        if (text.Contains("DOTO_ACCOUNT_DENIED")) throw new CloudFailure(UiText.T("账号不可用，请确认邮箱已验证且账号未被停用。"), false, true);
            if (text.Contains("DOTO_PROFILE_NAME_REQUIRED")) throw new CloudFailure(UiText.T("注册姓名缺失或无效，请联系维护补全账号资料。"));
                        if (text.Contains("DOTO_INVALID_SCHEDULE")) throw new CloudFailure(UiText.T("截止时间不能早于计划时间，时刻必须配有日期。"));
                        // The password and PKCE grant checks come before the generic 401 check, so
                        // a 401 from PKCE gets the Google message.
                        if (route.Contains("grant_type=password") && (status == 400 || status == 422)) throw new CloudFailure(UiText.T("邮箱或密码不正确，或账号尚未确认。"));
                        if (route.Contains("grant_type=pkce") && (status == 400 || status == 401 || status == 422)) throw new CloudFailure(UiText.T("Google 授权码已失效或无法核对，请重新点击 Google 登录。"));
                        // For rest/ routes this message is passed as-is, without going through
                        // UiText.
                        if (status == 401) throw new CloudFailure(route.StartsWith("rest/") ? "访问凭据已过期。" : UiText.T("登录已失效，请重新登录。"), false, true);
                        // A refresh-token grant with a 401 response is already handled by the line
                        // above.
                        if (route.Contains("grant_type=refresh_token") && (status == 400 || status == 422)) throw new CloudFailure(UiText.T("登录已失效，请重新登录。"), false, true);
                        if (status == 403) throw new CloudFailure(UiText.T("云端拒绝了这次操作，请检查账号权限。"));
                        // Back-off length comes from Retry-After. A delta of 12.2 seconds gives
                        // 13. A date 40 seconds ahead gives 40. With no header the default is 30.
                        // Storing RetryAfterUtc makes later Send calls fail early until that time
                        // passes.
                        if (status == 429) {
                            var after = response.Headers.RetryAfter; int seconds = 30;
                            if (after != null && after.Delta.HasValue) seconds = Math.Max(1, (int)Math.Ceiling(after.Delta.Value.TotalSeconds));
                            else if (after != null && after.Date.HasValue) seconds = Math.Max(1, (int)Math.Ceiling((after.Date.Value - DateTimeOffset.UtcNow).TotalSeconds));
                            RetryAfterUtc = DateTime.UtcNow.AddSeconds(seconds); Connected = false;
                            throw new CloudFailure(UiText.T("请求较频繁，请在 ") + seconds + UiText.T(" 秒后重试；输入已保留。"), true, false, false, seconds);
                        }
                        // Server errors mark the client disconnected and are flagged like network
                        // errors.
                        if (status >= 500) { Connected = false; throw new CloudFailure(UiText.T("云端暂时不可用，当前只读，请稍后重试。"), true); }
                        // Any other non-success status ends up here, with the numeric status in
                        // the message.
                        throw new CloudFailure(UiText.T("云端没有接受这次操作（") + status + UiText.T("），请检查输入或联系维护。"));
                    }
                    return text;
                }
            }
        } catch (HttpRequestException) {
            // A transport failure marks the client disconnected and is reported with the transient
            // flag.
            Connected = false;
            throw new CloudFailure(UiText.T("暂时无法连接云端，请检查网络后重试。"), true);
        } catch (TaskCanceledException) {
            // A cancellation requested by the caller is rethrown unchanged. Any other
            // TaskCanceledException is treated as a timeout, which may have happened after a save
            // was already received.
            if (cancellation.IsCancellationRequested) throw;
            Connected = false;
            throw new CloudFailure(UiText.T("连接超时；保存可能已到达云端，请核对后继续。"), true);
        }
    }
    /// <summary>
    /// Asks the server for due reminders and fills WakeAtUtc from NextDueAt when it parses. The
    /// claim flag adds serialization through commandGate.
    /// </summary>
    public async Task<ReminderPoll> PollDueReminderAsync(string instance, string[] visible, bool claim, CancellationToken cancellation, bool native, bool v2 = false) {
            // The gate is taken only when claiming, so non-claiming polls can overlap with
            // commands.
            if (claim) await commandGate.WaitAsync();
            try {
                // The native flag is passed as a query string, while the v2 flag picks the RPC
                // name.
                string body = await Authorized((v2 ? "rest/v1/rpc/doto_reminder_poll_v2" : "rest/v1/rpc/doto_reminder_poll") + (native ? "?native=true" : ""),
                    new { p_instance = instance, p_visible = visible ?? new string[0], p_claim = claim }, cancellation);
                var poll = Json.Read<ReminderPoll>(body); if (poll == null) return null;
                // Native polls skip the ServerTime check and leave ServerClockOffset unchanged.
                if (native) { poll.WakeAtUtc = null; if (poll.NextDueAt != null) { DateTimeOffset due; if (DateTimeOffset.TryParse(poll.NextDueAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out due)) poll.WakeAtUtc = due.ToUniversalTime(); } return poll; }
                // A non-native reply without a parseable ServerTime is discarded as null.
                DateTimeOffset serverNow; if (!DateTimeOffset.TryParse(poll.ServerTime, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out serverNow)) return null;
                poll.WakeAtUtc = null;
                // A poll cancelled after its reply arrives returns null before it can update the
                // clock offset.
                if (cancellation.IsCancellationRequested) return null;
                // The offset is server time minus local time: a server at 10:00:05 against a local
                // 10:00:00 stores +5 seconds.
                ServerClockOffset = serverNow.ToUniversalTime() - DateTime.UtcNow;
                if (poll.NextDueAt != null) {
                    DateTimeOffset due;
                    // An unparseable NextDueAt leaves WakeAtUtc null, while the rest of the poll
                    // is still returned.
                    if (DateTimeOffset.TryParse(poll.NextDueAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out due))
                        poll.WakeAtUtc = due.ToUniversalTime();
                }
                return poll;
			} finally { if (claim) commandGate.Release(); }
		}
	}
}
