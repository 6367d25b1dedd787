using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
namespace Misavex.Cloud {
internal sealed partial class CloudClient : IDisposable
{
    internal async Task<ReminderPoll> PollReminders(string instance, string[] visible, bool claim, CancellationToken cancellation)
    {
        // The gate serialises polls with saves and is released even when validation throws.
        await commandGate.WaitAsync(cancellation);
        try
        {
            bool native = SupportsBoolArgRpc;
            bool v2 = SupportsReminderIsolationRpc;
            // The p_native field is sent only to the v2 endpoint.
            object body = v2 ? (object)new { p_device=DeviceId,ownerId=instance,subscriptions=visible,claim=claim,p_native=native } : (object)new { p_device=DeviceId,ownerId=instance,subscriptions=visible,claim=claim };
            string text = await Authorized(v2 ? "rest/v1/rpc/doto_reminder_poll_v2" : "rest/v1/rpc/doto_reminder_poll", body, cancellation);
            ReminderPoll poll = Json.Read<ReminderPoll>(text); DateTimeOffset server;
            // The poll is rejected unless it belongs to the current account, the lease is exactly
            // 90 seconds, the server time parses, and claimed holds at most 50 entries, each with
            // an id and a version of at least 1 and no id repeated. The failure carries the same
            // first flag as an interrupted transfer.
            if (poll == null || poll.account_id != Current.account || poll.revision < 0 || poll.lease_seconds != 90
                || !DateTimeOffset.TryParse(poll.server_time, out server) || poll.claimed == null || poll.claimed.Length > 50
                || poll.claimed.Any(x => x == null || string.IsNullOrEmpty(x.id) || x.version < 1)
                || poll.claimed.Select(x => x.id).Distinct().Count() != poll.claimed.Length)
                throw new CloudFailure(UiText.T("提醒状态暂时无法确认，恢复后会补查。"), true, false, false, 0);
            return poll;
        }
        finally { commandGate.Release(); }
    }
    internal async Task<SaveResult> EnqueueReminder(ReminderCommand command)
    {
        await commandGate.WaitAsync();
        try
        {
            // Only one save can be pending. Any earlier one must be resolved before another is
            // queued.
            if (!Connected || Pending != null) throw new CloudFailure(UiText.T("请先重新连接或核对上次保存。"), false, false, false, 0);
            await EnsureSession(false, null);
            // The JSON round trip stores a separate copy of the command under a fresh request id.
            Pending = new PendingSave { request_id = Guid.NewGuid().ToString(), reminder = Json.Read<ReminderCommand>(Json.Write(command)) };
            // The pending record is written to disk before anything is sent. If the write fails,
            // Pending is cleared and the request is never sent, so no save goes out without a
            // recovery record.
            try { ProtectWrite(Path.Combine(AccountDirectory, "pending.dpapi"), Pending); }
            catch { Pending = null; throw new CloudFailure(UiText.T("无法保存请求恢复信息，本次未发送。"), false, false, false, 0); }
            return await ResolvePendingSaveAsync();
        }
        finally { commandGate.Release(); }
    }
    async Task<FileTransfer> Transfer(string action, object transfer)
    {
        string text = await Authorized("rest/v1/rpc/doto_file_transfer", new { action = action, transfer = transfer }, CancellationToken.None);
        return Json.Read<FileTransfer>(text);
    }
    async Task<HttpResponseMessage> Storage(string method, string url, byte[] bytes = null, CancellationToken cancel = default(CancellationToken), Dictionary<string, string> headers = null, string contentType = null)
    {
        string officialHost = new Uri(BaseUrl).Host; const string chinaHost = "files-storage.example";
        // The URL is checked before the bearer token is attached. It must be https (http only to
        // this machine) on one of the two storage hosts, have a path under /storage/v1/, and carry
        // no user info.
        Uri uri; if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !Secure(uri) || (uri.Host != officialHost && uri.Host != chinaHost) || !uri.AbsolutePath.StartsWith("/storage/v1/", StringComparison.Ordinal) || (uri.UserInfo.Length > 0)) throw new CloudFailure(UiText.T("文件服务地址无效。"), false, false, false, 0);
        // There are at most two attempts. A 401 on the first refreshes the session for that bearer
        // and retries. A 401 on the second is returned to the caller.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            await EnsureSession(false, null);
            string bearer = Current.access_token;
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), uri))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                    if (headers != null) foreach (KeyValuePair<string, string> header in headers) request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    if (bytes != null) { request.Content = new ByteArrayContent(bytes); request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType ?? "application/octet-stream"); }
                    HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
                    if (response.StatusCode != HttpStatusCode.Unauthorized || attempt == 1) return response;
                    response.Dispose();
                }
            }
            catch (HttpRequestException) { Connected = false; throw new CloudFailure(UiText.T("文件传输中断。已保留续传信息，请恢复连接后再次保存。"), true, false, false, 0); }
            catch (TaskCanceledException) { if (cancel.IsCancellationRequested) throw; Connected = false; throw new CloudFailure(UiText.T("文件传输超时。已保留续传信息，请重试。"), true, false, false, 0); }
            await EnsureSession(true, bearer);
        }
        throw new CloudFailure(UiText.T("文件服务登录已失效。"), false, true, false, 0);
    }
    async Task<byte[]> StorageDownload(string path, long expected, CancellationToken cancel, bool missingAllowed, CloudActivity.Operation operation = null)
    {
        using (HttpResponseMessage response = await Storage("GET", ObjectUrl(path), null, cancel, null, null))
        {
            // With missingAllowed, a 404 or 400 yields null instead of a failure.
            if (missingAllowed && (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.BadRequest)) return null;
            StorageOK(response);
            long? length=response.Content.Headers.ContentLength;
            // Content-Length may be absent, so the streamed length is checked again below.
            if(length.HasValue && (length.Value!=expected))throw new CloudFailure(UiText.T("文件大小校验失败，未写入本机缓存。"),false,false,false,0);
            using (Stream s=await response.Content.ReadAsStreamAsync())
            using (MemoryStream m=new MemoryStream()) {
            byte[] buffer=new byte[65536]; int read; while((read=await s.ReadAsync(buffer,0,buffer.Length,cancel))>0)
            { if (m.Length + read > expected || m.Length + read > 52428800L) throw new CloudFailure(UiText.T("文件超出登记大小。"), false, false, false, 0); await m.WriteAsync(buffer,0,read,cancel); if(operation!=null) operation.Report(UiText.T("正在下载文件"),m.Length,expected); }
            if(m.Length!=expected)throw new CloudFailure(UiText.T("文件未下载完整，请重试。"),true,false,false,0);
            return m.ToArray();} } }
    public async Task<Asset> UploadAsset(string path,string title,string notes,bool separate,IProgress<string> progress,CancellationToken cancel)
    {
        using (CloudActivity.Operation operation=Activity.Begin(CloudActivityKind.Upload,UiText.T("上传 ")+Path.GetFileName(path)))
        {
            try { return await AddFile(path,title,notes,separate,progress,cancel,operation); }
            catch(Exception ex) { operation.Fail(ex); CloudFailure f=ex as CloudFailure; if(f!=null&&f.Transient) Connected=false; throw; }
        }
    }
    // Built copy: AddFile in CloudClient.AssetUpload.cs (UploadAsset above calls it).
#if FIRST_COMMIT_COPY
    async Task<Asset> UploadAssetCore(string path,string title,string notes,bool separate,IProgress<string> progress,CancellationToken cancel,CloudActivity.Operation operation)
    {
        FileInfo file=new FileInfo(path);
        byte[] bytes=await Task.Run(()=>
        {
            using(FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
            {
                // This is the same 50 MiB limit the download enforces.
                if(stream.Length>52428800L) throw new IOException(UiText.T("文件超过 50 MiB。"));
                using(MemoryStream m=new MemoryStream()){ stream.CopyTo(m); return m.ToArray(); }
            }
        });
        string sha=Sha256(bytes);
        Func<Asset,bool> retrySame=a=>a.Source=="managed" && a.Hash==sha;
        Snapshot snapshot=separate?null:await CommandLocked("rpc/doto_existing_attachment", new { sha256 = sha, file_size = bytes.LongLength }, Snapshot.Default(), "existing upload: "+sha);
        Asset existing=snapshot==null?null:snapshot.assets.FirstOrDefault(retrySame);
        // A reused asset's object is downloaded and size-checked first. A mismatch throws instead
        // of returning the asset.
        if(existing!=null){if(!string.IsNullOrEmpty(existing.ObjectPath))await StorageDownload(ClaimPath(existing.ObjectPath),existing.SizeBytes,cancel,false);ClaimCurrentActiveRoute(existing); return existing;}
        Func<UploadTicket,bool> sameTransfer=t=>t.path==path && t.sha256==sha && t.size==bytes.LongLength;
        UploadTicket ticket=null;
        if(separate)
        {
            FileTransfer start=await Transfer("create", new { sha256 = sha, file_path = path }); start.ticket.kind="asset_upload";
            // The server ticket must match this path, hash and size, or the upload stops as a
            // conflict.
            if(start.kind=="already_owned"){ClaimCurrentActiveRoute(start.asset);return start.asset;} if(!sameTransfer(start.ticket))throw new CloudFailure(UiText.T("同一个文件的续传状态冲突。"),false,false,false,0); ticket=start.ticket;
            if(start.kind=="completed") { if(snapshot!=null){ Asset exact=await FindRetriedUpload(sha,existing); if(exact!=null){ClaimCurrentActiveRoute(exact);return exact;} } await Transfer("finish", new { id = ticket.id, local_mutation_id = Guid.NewGuid().ToString() }); }
        }
        else
        {
            ActivePromise promise = await BeginActivePromise("asset_upload","hash:"+(string.IsNullOrEmpty(sha)?"none":sha),file.Name);
            try
            {
                ticket = Json.Read<UploadTicket>(await Authorized("rest/v1/rpc/doto_prepare_attachment", new { title = title, notes = notes, sha256 = sha, file_size = bytes.LongLength, expected_revision = Snapshot.Default().revision, local_mutation_id = Guid.NewGuid().ToString(), lease_owner = "windows-"+Guid.NewGuid().ToString() }));
                ClaimActivePromise(promise, Guid.Parse(ticket.lease_owner), ticket.owner_ordinal);
            }
            catch(Exception ex) { await FinishActivePromise(); if(!Ambiguous(ex))throw; snapshot=await Command("rpc/doto_existing_attachment", new { sha256 = sha, file_size = bytes.LongLength }, Snapshot.Default(), "existing upload: "+sha); existing=snapshot.assets.FirstOrDefault(retrySame); if(existing!=null){if(!string.IsNullOrEmpty(existing.ObjectPath))await StorageDownload(ClaimPath(existing.ObjectPath),existing.SizeBytes,cancel,false);ClaimCurrentActiveRoute(existing);return existing;} throw; }
        }
        Asset asset=await UploadToTicketCore(ticket,file,bytes,sha,progress,cancel,operation,retrySame,ClaimCurrentActiveRoute);
        ClaimCurrentActiveRoute(asset);
        await FinishActivePromise();
        return asset;
    }
#endif
}
}
