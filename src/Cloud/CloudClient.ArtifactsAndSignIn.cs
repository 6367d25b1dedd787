using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Misavex.Cloud {
    internal sealed partial class CloudClient : IDisposable {
        /// <summary>
        /// Guid.Parse puts the id in canonical form and throws on a malformed id. Each artifact
        /// gets its own directory.
        /// </summary>
        private string GeneratedPath(AssistantArtifact file) {
            string id=Guid.Parse(file.id).ToString();
            string directory=System.IO.Path.Combine(AccountDirectory,"generated",id);
            System.IO.Directory.CreateDirectory(directory);
            return System.IO.Path.Combine(directory,
                GeneratedDocument.SafeName(file.filename,file.format));
        }
        internal async Task<string> EnsureArtifact(string id,bool online) {
            if(!Guid.TryParse(id,out Guid parsed))
                throw new ArgumentException(UiText.T("文件编号无效。"));
            AssistantArtifact file=null;
            if(!online) {
                for(int page=0;page<200;page++) {
                    string path=
                        "artifacts?select=id,file_name,content_type,format,purpose,status,"+
                        "latest_revision_id,source,created_at,updated_at&"+
                        "account_id=eq."+Current.account+"&limit="+ArtifactPageSize;
                    if(!string.IsNullOrWhiteSpace(searchCursor)) path+="&offset="+searchCursor;
                    string encoded=await Send(path,null,Current.access_token,CancellationToken.None);
                    int count=Json.ArrayItems(encoded).Count();
                    file=Json.Read<AssistantArtifact[]>(encoded).FirstOrDefault(
                        x=>string.Equals(x.id,parsed.ToString(),
                            StringComparison.OrdinalIgnoreCase));
                    // Stop when the file is found or a short page shows there are no more.
                    if(file!=null || count<ArtifactPageSize) break;
                    // Stop if the cursor would not advance, to avoid fetching the same page again.
                    // The loop is capped at 200 pages.
                    if(!string.IsNullOrWhiteSpace(nextSearchCursor) &&
                        string.Equals(nextSearchCursor,searchCursor,
                            StringComparison.Ordinal)) break;
                    searchCursor=nextSearchCursor;
                }
            }
            if(file==null) {
                if(!online) {
                    string offlinePath=ArtifactCachedPath(parsed.ToString());
                    if(offlinePath!=null) return offlinePath;
                }
                if(!online)
                    throw new CloudFailure(UiText.T("这个文件不在本地离线副本中，请连接云端后再打开。"),
                        true,false,false,0);
                string encoded=await Send("artifacts/"+
                    Uri.EscapeDataString(parsed.ToString()),null,
                    Current.access_token,CancellationToken.None);
                file=Json.Read<AssistantArtifact>(encoded);
            }
            if(file==null || !string.Equals(file.id,parsed.ToString(),
                StringComparison.OrdinalIgnoreCase))
                throw new CloudFailure(UiText.T("文件不存在或已删除。"),true,
                    false,false,0);
            string destination=null;
            if(online) {
                // The revision id must be 36 characters, the hyphenated GUID length.
                if(file.latest_revision_id==null || file.latest_revision_id.Length!=36)
                    throw new ArgumentException(UiText.T("文件没有可下载版本。"));
                destination=GeneratedPath(file);
                // An existing non-empty file is reused. A zero-length file counts as missing and
                // is downloaded again.
                if(!File.Exists(destination) || new FileInfo(destination).Length==0)
                    await DownloadFile("artifact-revisions/"+Uri.EscapeDataString(
                        file.latest_revision_id)+"/download",destination,
                        CancellationToken.None);
            } else {
                destination=ArtifactCachedPath(parsed.ToString());
                if(destination==null)
                    throw new CloudFailure(UiText.T("这个文件不在本地离线副本中，请连接云端后再打开。"),
                        true,false,false,0);
            }
            // These checks run only on a non-empty file. A preview failure is rethrown as
            // ArgumentException, keeping the inner exception.
            if(File.Exists(destination) && new FileInfo(destination).Length>0) {
                AttachmentStore.EnforceImportServerLimit(destination);
                try { GeneratedDocument.AssertPreviewable(destination,file.format); }
                catch(Exception ex) { throw new ArgumentException(ex.Message,ex); }
            }
            return destination;
        }
        internal async Task<AssistantArtifact> AddArtifactToProject(
            string id,string filename,string project) {
            if(!Guid.TryParse(id,out Guid artifact) ||
                !Guid.TryParse(project,out Guid selected))
                throw new ArgumentException(UiText.T("文件或项目编号无效。"));
            string encoded=await RunCommand("project.artifact.add",
                new Dictionary<string,object>{
                    {"artifact_id",artifact.ToString()},
                    {"project_id",selected.ToString()}},CancellationToken.None,filename);
            AssistantArtifacts parsed=Json.Read<AssistantArtifacts>(
                JsonValue(encoded,"assistant_artifacts"));
            // If the reply does not list the artifact, a minimal one with just its id and filename
            // is returned.
            return (parsed.items??new AssistantArtifact[0]).FirstOrDefault(
                x=>string.Equals(x.id,artifact.ToString(),
                    StringComparison.OrdinalIgnoreCase)) ??
                new AssistantArtifact{id=artifact.ToString(),filename=filename};
        }
        internal async Task<AssistantSkill[]> AssistantSkills() {
            // Both gates are held for the whole call, and the finally releases both of them.
            await Task.WhenAll(foregroundRefreshGate.WaitAsync(),commandGate.WaitAsync());
            try{
                if(!Connected) {
                    // With no session, or an unresolved pending save, an empty list is returned
                    // instead of refreshing. A refresh failure also gives an empty list.
                    if(Current==null || Pending!=null)
                        return new AssistantSkill[0];
                    try{ await EnsureSession(false,null); }
                    catch{ return new AssistantSkill[0]; }
                }
                string encoded=await Send("assistant/v1/skills?limit=50",
                    null,Current.access_token,CancellationToken.None);
                return Json.Read<AssistantSkills>(encoded).items ??
                    new AssistantSkill[0];
            } finally {
                commandGate.Release();
                foregroundRefreshGate.Release();
            }
        }
        internal Dictionary<string,AssistantSkill> ReadAssistantSkillSelections() {
            if(Current==null) return new Dictionary<string,AssistantSkill>();
            // The cache is per account. Callers get a copy, so editing it does not change the
            // cache.
            if(assistantSkillAccount==Current.account && assistantSkillSelections!=null)
                return new Dictionary<string,AssistantSkill>(assistantSkillSelections);
            // The empty cache is set before reading. If the file fails to read or decrypt, this
            // account keeps an empty set until the account changes.
            assistantSkillAccount=Current.account;
            assistantSkillSelections=new Dictionary<string,AssistantSkill>();
            try{
                string path=System.IO.Path.Combine(
                    AccountDirectory,"assistant-skills.dpapi");
                if(File.Exists(path)) {
                    Dictionary<string,AssistantSkill> stored=
                        ProtectedRead<Dictionary<string,AssistantSkill>>(path);
                    if(stored!=null) {
                        Guid unused;
                        // Entries whose key is not a GUID, or whose skill is null or invalid, are
                        // dropped.
                        foreach(KeyValuePair<string,AssistantSkill> pair in stored.Where(
                            p=>Guid.TryParse(p.Key,out unused) && p.Value!=null &&
                                p.Value.IsValid))
                            assistantSkillSelections[pair.Key]=pair.Value;
                    }
                }
            } catch(IOException) {
            } catch(UnauthorizedAccessException) {
            } catch(CryptographicException) {
            } catch(ArgumentException) {
            } catch(InvalidOperationException) {
            }
            return new Dictionary<string,AssistantSkill>(
                assistantSkillSelections);
        }
        internal bool SaveAssistantSkillSelection(string thread,AssistantSkill skill) {
            Guid parsed;
            if(Current==null || !Guid.TryParse(thread,out parsed) ||
                (skill!=null && !skill.IsValid)) return false;
            Dictionary<string,AssistantSkill> selections=
                ReadAssistantSkillSelections();
            // A null skill clears the thread's selection.
            if(skill==null) selections.Remove(thread);
            else selections[thread]=skill;
            try{
                ProtectWrite(System.IO.Path.Combine(
                    AccountDirectory,"assistant-skills.dpapi"),selections);
                // The cache is replaced only after the write succeeds. Since selections is a copy,
                // a failed write leaves the cache unchanged.
                assistantSkillSelections=selections;
                return true;
            } catch(IOException) {
                return false;
            } catch(UnauthorizedAccessException) {
                return false;
            } catch(CryptographicException) {
                return false;
            }
        }

        private sealed class RecoveryGrant {
            internal string Account;
            internal string Email;
            internal string Access;
            internal DateTime Expires;
        }
        private sealed class CalendarPreference {
            public string task_view;
        }
        internal async Task<SaveResult> CompleteExactSave(PendingSave request) {
            await commandGate.WaitAsync();
            try {
                if(!Connected)
                    throw new CloudFailure(UiText.T("连接不可用，请重新连接后重试。"),
                        true,false,false,0);
                await EnsureSession(false,null);
                // Only one save can be pending. A different request is refused until the earlier
                // result is checked.
                if(Pending!=null && Pending.request_id!=request.request_id)
                    throw new CloudFailure(UiText.T("请先核对前一个保存结果。"),
                        true,false,false,0);
                if(Pending==null) {
                    // The request goes through a serialize and read round trip before storing, so
                    // the checkpoint is a separate object. It is written to disk before Pending is
                    // set.
                    PendingSave checkpoint=Json.Read<PendingSave>(Json.Write(request));
                    ProtectWrite(System.IO.Path.Combine(AccountDirectory,"pending.dpapi"),
                        checkpoint);
                    Pending=checkpoint;
                }
                WorkCommand command=request.command;
                // An activity is shown only for a person record carrying an avatar. Otherwise the
                // using holds null, which C# allows.
                using (CloudActivity.Operation activity=command!=null &&
                    command.kind=="person" && command.record.ContainsKey(
                    "avatar_jpeg") && command.record["avatar_jpeg"]!=null ?
                    Activity.Begin(CloudActivityKind.Upload,UiText.T("上传头像与个人资料")) : null) {
                    return await ResolvePendingSaveAsync();
                }
            } finally {
                commandGate.Release();
            }
        }
        // Built copy: ProjectFollow in CloudClient.ArtifactContent.cs.
#if FIRST_COMMIT_COPY
        internal async Task<ProjectFollowReply> ProjectFollow(
            string action,object data=null) {
            Dictionary<string,object> body=new Dictionary<string,object>();
            if(Current!=null && !string.IsNullOrWhiteSpace(Current.project))
                body["project_id"]=Current.project;
            // Public properties of data become body fields. A property named project_id replaces
            // the session's value.
            if(data!=null)
                foreach(System.Reflection.PropertyInfo property in data.GetType().GetProperties())
                    body[property.Name]=property.GetValue(data,null);
            string encoded=await Send("project/v1/follow/"+Uri.EscapeDataString(action),
                body.Count==0 ? null : Json.Write(body));
            ProjectFollowReply parsed=Json.Read<ProjectFollowReply>(encoded);
            if(parsed.membership!=null && Current!=null)
                foreach(string field in new[]{"project_id","role","follow_owner_id",
                    "following","note","visibility","follower_count","updated_at"})
                    if(parsed.membership.Field==field)
                        Current.project=parsed.membership.project_id;
            return parsed;
        }
#endif
        internal bool SystemNotificationsEnabled {
            // Notifications are on by default. The marker file's presence turns them off.
            get{return !File.Exists(Path.Combine(root,"system-notifications-off"));}
        }
        internal void SetSystemNotifications(bool enabled) {
            string off=Path.Combine(root,"system-notifications-off");
            Directory.CreateDirectory(root);
            if(enabled){if(File.Exists(off))File.Delete(off);}
            else File.WriteAllText(off,"off");
        }
        internal async Task<NotificationLease> SystemNotice(string id,long version,
            string lease=null,bool ok=false) {
            if(Current==null || !Connected)
                throw new CloudFailure(UiText.T("没有可用的登录状态。"),true,false,false,0);
            Dictionary<string,object> body=new Dictionary<string,object> {
                {"notificationId",id},{"notificationVersion",version}};
            if(lease!=null) body["leaseToken"]=lease;
            if(ok) body["ok"]=true;
            // Without a lease the call reserves the notification. With a lease it completes it.
            string path=lease==null ? "alert/v1/reserve" : "alert/v1/complete";
            string encoded=await Send(path,body,Current.access_token,
                CancellationToken.None);
            NotificationEnvelope parsed=Json.Read<NotificationEnvelope>(encoded);
            // When no lease comes back, a lease holding only the notification id is returned.
            return parsed.lease ?? new NotificationLease{
                notification_id=parsed.notification_id};
        }
        internal async Task<string> TestEmailNotification() {
            if(Current==null || !Connected)
                throw new CloudFailure(UiText.T("没有可用的登录状态。"),true,false,false,0);
            return await Send("alert/v1/test",null,Current.access_token,
                CancellationToken.None);
        }
        internal async Task<NotificationHistory[]> ReadNotificationHistory() {
            if(Current==null || !Connected)
                throw new CloudFailure(UiText.T("没有可用的登录状态。"),true,false,false,0);
            string encoded=await Send("alert/v1/history",null,Current.access_token,
                CancellationToken.None);
            return Json.Read<NotificationHistoryPage>(encoded).notifications ??
                new NotificationHistory[0];
        }
        internal async Task SignIn(string email,string password,bool remember,
            CaptchaProof proof=null) {
            // Signing in drops any recovery grant in progress.
            DiscardPasswordRecovery();
            email=RegistrationEmail(email);
            if(string.IsNullOrEmpty(password))
                throw new ArgumentException(UiText.T("请输入密码。"));
            string r=await Send("auth/v1/token?grant_type=password",new{email,password,
                gotrue_meta_security=CaptchaSecurity(proof,"signin",email)},
                null,CancellationToken.None,null);
            AuthReply reply=Json.Read<AuthReply>(r);
            await AdoptSession(reply,remember);
        }
        private async Task AdoptSession(AuthReply reply,bool remember) {
            if(reply==null || reply.user==null ||
                string.IsNullOrEmpty(reply.refresh_token) ||
                string.IsNullOrEmpty(reply.access_token))
                throw new CloudFailure(UiText.T("登录响应不完整，请重试。"),false,
                    false,false,0);
            // The account id is normalized through Guid, so the instance lock and stored session
            // use the same form.
            if(!Guid.TryParse(reply.user.id,out Guid uid))
                throw new CloudFailure(UiText.T("账号信息无效。"),false,false,false,0);
            AcquireInstance(uid.ToString());
            Current=new Session{project=Project,account=uid.ToString(),
                email=reply.user.email,access_token=reply.access_token,
                refresh_token=reply.refresh_token,expires_at=Now+reply.expires_in,
                remember=remember};
            try{
                // If loading the snapshot or the account's language, storing the session or loading
                // the pending save fails, all session state is rolled back and the instance released
                // before rethrowing. The language is read as the Google sign-in reads it.
                RestoreUiLanguage();await ReadWorkspace(true,true,false);StoreSession();LoadPending();
            } catch{Current=null;Connected=false;Pending=null;ReleaseInstance();throw;}
        }
        internal async Task RequestPasswordRecovery(string email,
            CaptchaProof proof=null) {
            // Recovery is allowed only while signed out.
            RequireRecoverySignedOut();
            DiscardPasswordRecovery();
            email=RegistrationEmail(email);
            string r=await Send("auth/v1/recover",new{email,
                gotrue_meta_security=CaptchaSecurity(proof,"recovery",email)},
                null,CancellationToken.None,null);
        }
        internal async Task VerifyPasswordRecovery(string email,
            string code) {
            RequireRecoverySignedOut();
            DiscardPasswordRecovery();
            email=RegistrationEmail(email);
            code=(code??"").Trim();
            // The trimmed code must be 6 to 10 ASCII digits. The explicit range rejects other
            // Unicode digits that char.IsDigit would accept.
            if(code.Length<6 || code.Length>10 || code.Any(c=>c<'0' || c>'9'))
                throw new ArgumentException(UiText.T("请输入邮件中的数字验证码。"));
            string encoded=await Send("auth/v1/verify",new{email,token=code,
                type="recovery"},
                null,CancellationToken.None,null);
            AuthReply reply=Json.Read<AuthReply>(encoded);
            Guid account;
            // The verified user must be the same address the code was sent to. Otherwise the reply
            // is refused rather than stored as a grant.
            if(reply==null || reply.user==null ||
                !Guid.TryParse(reply.user.id,out account) ||
                !string.Equals(reply.user.email,email,
                    StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrEmpty(reply.access_token) || reply.expires_in<=30)
                throw new CloudFailure(UiText.T("重设验证未能确认，请重新发送验证码。"),
                    false,false,false,0);
            // Lifetime is the server's expiry minus 30 s, capped at 600 s. For example, expires_in
            // 3600 gives 600 s and expires_in 90 gives 60 s. The check above (expires_in > 30)
            // keeps this positive.
            passwordRecovery=new RecoveryGrant{Account=account.ToString(),
                Email=email,Access=reply.access_token,
                Expires=DateTime.UtcNow.AddSeconds(Math.Min(600,
                    reply.expires_in-30))};
            // Only the grant keeps the access token. The refresh token is never kept.
            reply.access_token=null;
            reply.refresh_token=null;
        }
        internal async Task ResetPasswordWithCode(
            string password,string confirmation) {
            RequireRecoverySignedOut();
            ValidatePassword(password);
            if(!string.Equals(password,confirmation,StringComparison.Ordinal))
                throw new ArgumentException(
                    UiText.T("两次输入的新密码不一致，请重新检查。"));
            if(!PasswordRecoveryReady) {
                DiscardPasswordRecovery();
                throw new CloudFailure(
                    UiText.T("重设验证已过期，请重新发送验证码。"),
                    false,true,false,0);
            }
            RecoveryGrant grant=passwordRecovery;
            // The grant is taken off the field before the request, so a second reset cannot send
            // it at the same time. Only the catch below may restore it.
            passwordRecovery=null;
            bool result=false;
            string changed=null;
            try {
                string encoded=await Send("auth/v1/user",new{password},grant.Access,
                    CancellationToken.None,HttpMethod.Put);
                result=true;
                changed=encoded;
                AuthUser confirmed=Json.Read<AuthUser>(changed);
                if(confirmed==null || confirmed.id!=grant.Account ||
                    !string.Equals(confirmed.email,grant.Email,
                        StringComparison.OrdinalIgnoreCase))
                    throw new CloudFailure(
                        UiText.T(
                            "重设结果未能确认，请先尝试用新密码登录；若仍不能登录，再重新找回密码。"),
                        true,false,false,0);
            } catch(CloudFailure failure) {
                // The grant is put back only when the server refused before the password changed,
                // the failure was neither transient nor an invalid token, and the grant is still
                // unexpired. In every other case the access token is dropped, so a grant whose
                // outcome is unknown is never sent again.
                if(!result && !failure.Transient && !failure.AuthInvalid &&
                    DateTime.UtcNow<grant.Expires)
                    passwordRecovery=grant;
                else grant.Access=null;
                // A transient failure may come after the server already applied the new password,
                // so the user is told to try signing in with it before starting recovery again.
                if(failure.Transient)
                    throw new CloudFailure(
                        UiText.T(
                            "重设结果尚未确认，请先尝试用新密码登录；若仍不能登录，再重新找回密码。"),
                        true,false,false,0);
                throw;
            } catch(Exception) {
                grant.Access=null;
                throw new CloudFailure(
                    UiText.T(
                        "重设结果尚未确认，请先尝试用新密码登录；若仍不能登录，再重新找回密码。"),
                    true,false,false,0);
            }
            // This ends the recovery session with local scope. A failure here is ignored because
            // the password has already changed, and the finally clears the token either way.
            try {
                await Send("auth/v1/logout?scope=local",new{},
                    grant.Access,CancellationToken.None,null);
            } catch(CloudFailure) {
            } finally {
                grant.Access=null;
            }
        }
    }
}
