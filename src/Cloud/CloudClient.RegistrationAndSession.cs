/*
 * Runs the account flows against an auth service: signup, resending the signup mail, emailed
 * sign-in codes, and code verification that signs the device in. Unauthenticated calls pass a null
 * token to Send. Authenticated calls go through Authorized, which records activity and retries
 * once after a token refresh. EnsureSession refreshes the shared Current session under sessionGate
 * and persists it with StoreSession. Every entry point that starts a sign-in first rejects an
 * already signed-in client and discards any pending password recovery.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Misavex.Cloud
{
    sealed partial class CloudClient : IDisposable
    {
        public async Task RegisterAsync(string email, string password, string name, Dictionary<string, string> optional, CaptchaProof proof)
        {
            if (Current != null) throw new CloudFailure(UiText.T("请先退出当前账号再注册。"), false, false);
            DiscardPasswordRecovery();
            ValidateRegistration(email, password, name);
            email = RegistrationEmail(email);
            Dictionary<string, string> extra = new Dictionary<string, string>();
            extra["name"] = name.Trim();
            // Only these four keys are copied from optional. A value is kept only if it is
            // non-blank, and it is trimmed before the 200-character check, so " Acme " is stored
            // as "Acme".
            foreach (string key in new[] { "organization", "department", "role", "phone" })
            {
                string value;
                if (optional != null && optional.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value))
                {
                    if (value.Trim().Length > 200) throw new ArgumentException(UiText.T("选填资料每项最多 200 个字。"));
                    extra[key] = value.Trim();
                }
            }
            string raw = await Send("auth/v1/signup", new { email = email, password = password, data = extra, gotrue_meta_security = CaptchaSecurity(proof, "signup", email) }, null, CancellationToken.None);
            Dictionary<string, object> map = Json.Read<Dictionary<string,object>>(raw);
            // A usable reply must carry an id or a user. If it also carries an access_token, the
            // server skipped email verification, so it is rejected and no session is adopted.
            if (map == null || (!map.ContainsKey("id") && !map.ContainsKey("user"))) throw new CloudFailure(UiText.T("注册响应不完整。请先检查邮箱，或返回登录页继续验证。"), false, false);
            if (map.ContainsKey("access_token") && map["access_token"] != null) throw new CloudFailure(UiText.T("邮箱验证配置异常，请联系维护。此设备没有建立登录。"), false, false);
        }

        public async Task ResendRegistrationAsync(string email, CaptchaProof proof)
        {
            if (Current != null) throw new CloudFailure(UiText.T("当前已经登录。"), false, false);
            DiscardPasswordRecovery();
            email = RegistrationEmail(email);
            // The captcha proof is bound to the "resend" action and the normalized email.
            await Send("auth/v1/resend", new { email = email, type = "signup", gotrue_meta_security = CaptchaSecurity(proof, "resend", email) }, null, CancellationToken.None);
        }

        public async Task SendEmailCodeAsync(string email, CaptchaProof proof)
        {
            if (Current != null) throw new CloudFailure(UiText.T("当前已经登录。"), false, false);
            DiscardPasswordRecovery();
            email = RegistrationEmail(email);
            // create_user is false, so requesting a code never creates an account for an unknown
            // address.
            await Send("auth/v1/otp", new { email = email, create_user = false, gotrue_meta_security = CaptchaSecurity(proof, "signin", email) }, null, CancellationToken.None);
        }

        public async Task VerifyEmailCodeAsync(string email, string code, bool remember)
        {
            if (Current != null) throw new CloudFailure(UiText.T("当前已经登录。"), false, false);
            DiscardPasswordRecovery();
            email = RegistrationEmail(email);
            code = (code ?? "").Trim();
            // The trimmed code must be 6 to 10 ASCII digits, so " 123456 " passes, while "12345"
            // or "12a456" fail before any request is sent.
            if (code.Length < 6 || code.Length > 10 || code.Any(c => c < '0' || c > '9')) throw new ArgumentException(UiText.T("请输入邮件中的数字验证码。"));
            string raw = await Send("auth/v1/verify", new { email = email, token = code, type = "email" }, null, CancellationToken.None);
            AuthReply reply = Json.Read<AuthReply>(raw);
            // The verified user's email must match the requested one, ignoring case, before a
            // session is adopted.
            if (reply == null || reply.user == null || !string.Equals(reply.user.email, email, StringComparison.OrdinalIgnoreCase)) throw new CloudFailure(UiText.T("验证返回的账号不匹配，请重新登录。"), false, false);
            try
            {
                await AdoptSession(reply, remember);
            }
            catch (Exception)
            {
                throw new CloudFailure(UiText.T("验证码已验证，但工作区暂未加载完成。请重新发送验证码，或用密码登录。"), false, false);
            }
        }

        public async Task FinishRegistrationSignInAsync(string email, string code, bool remember)
        {
            if (Current != null) throw new CloudFailure(UiText.T("当前已经登录。"), false, false);
            DiscardPasswordRecovery();
            email = RegistrationEmail(email);
            code = (code ?? "").Trim();
            if (code.Length < 6 || code.Length > 10 || code.Any(c => c < '0' || c > '9')) throw new ArgumentException(UiText.T("请输入邮件中的数字验证码。"));
            // Uses type "signup" to confirm a new registration, unlike the "email" type used for
            // sign-in codes.
            string raw = await Send("auth/v1/verify", new { email = email, token = code, type = "signup" }, null, CancellationToken.None);
            AuthReply reply = Json.Read<AuthReply>(raw);
            if (reply == null || reply.user == null || !string.Equals(reply.user.email, email, StringComparison.OrdinalIgnoreCase)) throw new CloudFailure(UiText.T("验证返回的账号不匹配，请返回登录页重新登录。"), false, false);
            try
            {
                await AdoptSession(reply, remember);
            }
            catch (Exception)
            {
                throw new CloudFailure(UiText.T("邮箱已验证，但工作区暂未加载完成。请返回登录，用邮箱和密码重新登录。"), false, false);
            }
        }
        async Task<string> AuthorizedCore(string route, object body, CancellationToken cancellation)
        {
            // Refreshes first if the token expires within 60 seconds. The token is captured so
            // that a rejection can be matched to it.
            await EnsureSession(false, null);
            string token = Current.access_token;
            try
            {
                return await Send(route, body, token, cancellation);
            }
            catch (CloudFailure failure)
            {
                // A retry happens only when the failure is marked AuthInvalid and carries the
                // exact expiry message. Every other failure propagates unchanged.
                if (!failure.AuthInvalid || failure.Message != "访问凭据已过期。") throw;
            }
            // Passing the rejected token lets EnsureSession skip the refresh if a concurrent
            // caller already replaced it. The retry happens once, and its failure propagates.
            await EnsureSession(true, token);
            return await Send(route, body, Current.access_token, cancellation);
        }

        async Task<string> Authorized(string route, object body, CancellationToken cancellation = default(CancellationToken))
        {
            using (CloudActivity.Operation operation = Activity.BeginRequest(route))
            {
                try
                {
                    string raw = await AuthorizedCore(route, body, cancellation);
                    operation.Success();
                    return raw;
                }
                catch (Exception exception)
                {
                    operation.Fail(exception);
                    CloudFailure failure = exception as CloudFailure;
                    // Only transient failures mark the client disconnected. Auth or validation
                    // failures leave Connected unchanged.
                    if (failure != null && failure.Transient) Connected = false;
                    throw;
                }
            }
        }

        internal async Task<Snapshot> ReadSnapshot(CancellationToken cancellation)
        {
            // commandGate serializes snapshot reads with other gated commands. If WaitAsync is
            // cancelled, it throws before the try, so no Release happens for a gate that was never
            // acquired.
            await commandGate.WaitAsync(cancellation);
            try
            {
                Snapshot snapshot = await ReadSnapshotCore(cancellation);
                return snapshot;
            }
            finally
            {
                commandGate.Release();
            }
        }

        public async Task EnsureSession(bool force, string rejectedToken)
        {
            if (Current == null) throw new CloudFailure(UiText.T("请先登录。"), false, true);
            await sessionGate.WaitAsync();
            try
            {
                // Current is checked again after acquiring the gate, because a sign-out may have
                // cleared it while this call waited.
                if (Current == null) throw new CloudFailure(UiText.T("请重新登录。"), false, true);
                // A forced refresh is skipped when Current already holds a different token than
                // the rejected one.
                if (force && rejectedToken != null && Current.access_token != rejectedToken) return;
                // A non-forced call returns while more than 60 seconds remain. With expires_at
                // 1000, Now 930 returns, and Now 950 refreshes.
                if (!force && Current.expires_at > Now + 60) return;
                string account = Current.account;
                string raw = await Send("auth/v1/token?grant_type=refresh_token", new { refresh_token = Current.refresh_token }, null, CancellationToken.None);
                AuthReply reply = Json.Read<AuthReply>(raw);
                // The refreshed reply must belong to the same account captured before the request
                // and must carry both new tokens. Otherwise the session is left untouched and the
                // caller must sign in again.
                if (reply.user == null || reply.user.id != account || string.IsNullOrEmpty(reply.access_token) || string.IsNullOrEmpty(reply.refresh_token))
                    throw new CloudFailure(UiText.T("登录身份发生变化，请重新登录。"), false, true);
                Current.access_token = reply.access_token;
                Current.refresh_token = reply.refresh_token;
                // Expiry is stored as an absolute time. With Now 1000 and expires_in 3600,
                // expires_at becomes 4600.
                Current.expires_at = Now + reply.expires_in;
                // Persists the rotated tokens so that the stored refresh token matches the one the
                // server now expects.
                StoreSession();
            }
            finally
            {
                sessionGate.Release();
            }
        }
    }
}
