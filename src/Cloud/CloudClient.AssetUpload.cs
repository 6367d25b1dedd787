/*
 * Adds a local file to cloud storage as a managed asset and brings assets back into a local cache,
 * with SHA checks at both ends. AddFile reads and hashes the whole file, may return an existing
 * ledger asset with the same hash, then finds or creates a persisted UploadTicket and asks
 * Transfer to prepare it. Unless a remote copy already exists, small files go up in one POST and
 * larger ones through Tus. Tus keeps its session URL in the ticket via SaveTicket so a later call
 * can resume at the server's offset. EnsureAssetCache serves a verified cache file or downloads
 * one, and gives up if the signed-in account changes across its awaits.
 */
using System;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Misavex.Cloud
{
    internal sealed partial class CloudClient : IDisposable
    {
        /// <summary>
        /// Tus resumable upload. When the ticket already holds a session URL, a HEAD request reads
        /// the server's confirmed offset; otherwise a new session is created and the upload starts
        /// from zero.
        /// </summary>
        async Task Tus(UploadTicket ticket, FileTransfer transfer, byte[] bytes, IProgress<string> progress, CancellationToken cancel, CloudActivity.Operation operation)
        {
            operation.Report(UiText.T("正在建立上传连接"));
            var uploaded = 0L;
            if (ticket.tus_url != null)
            {
                using var head = await Storage("HEAD", ticket.tus_url, null, cancel, TusHeaders());
                // A 404 or 410 means the session no longer exists. Clearing and saving the URL
                // makes the next block create a fresh session instead of reusing a dead one.
                if (head.StatusCode == HttpStatusCode.NotFound || head.StatusCode == HttpStatusCode.Gone)
                {
                    ticket.tus_url = null;
                    SaveTicket(ticket);
                }
                else
                {
                    StorageOK(head);
                    uploaded = long.Parse(head.Headers.GetValues("Upload-Offset").Single());
                }
            }
            if (ticket.tus_url == null)
            {
                var create = TusHeaders();
                create["Upload-Length"] = ticket.size.ToString();
                // Per the tus protocol, Upload-Metadata is comma-separated key and base64-value
                // pairs, so each value goes through B64.
                create["Upload-Metadata"] = $"bucketName {B64("doto-files")},objectName {B64(transfer.object_path)},contentType {B64("application/octet-stream")},cacheControl {B64("3600")}";
                using var created = await Storage("POST", BaseUrl + "/storage/v1/upload/resumable", new byte[0], cancel, create);
                StorageOK(created);
                if (created.Headers.Location == null) throw new CloudFailure(UiText.T("续传地址未返回，请重试。"), true);
                // Location may be relative, so it is resolved against BaseUrl. It is saved at once
                // so an interruption after this point can resume the same session.
                ticket.tus_url = new Uri(new Uri(BaseUrl), created.Headers.Location).AbsoluteUri;
                SaveTicket(ticket);
            }
            // The offset is later used as an array index, so an out-of-range server value is
            // rejected before the loop.
            if (uploaded < 0 || uploaded > bytes.LongLength) throw new CloudFailure(UiText.T("云端续传进度无效。"));
            operation.Report(UiText.T("正在上传，显示云端已确认字节"), uploaded, bytes.LongLength);
            while (uploaded < bytes.LongLength)
            {
                cancel.ThrowIfCancellationRequested();
                // Splits the remainder into pieces of at most Chunk bytes. For example, a 20-byte
                // array with a Chunk of 6 gives pieces of 6, 6, 6 and then 2.
                var length = (int)Math.Min(Chunk, bytes.LongLength - uploaded);
                var part = new byte[length];
                Buffer.BlockCopy(bytes, (int)uploaded, part, 0, length);
                var headers = TusHeaders();
                headers["Upload-Offset"] = uploaded.ToString();
                // The percentage reflects bytes confirmed before this PATCH and uses long
                // arithmetic. For example, 5 of 20 bytes reports 25.
                progress.Report(UiText.T("正在上传 ") + uploaded * 100 / bytes.LongLength + UiText.T("% · 可暂停后续传"));
                using var response = await Storage("PATCH", ticket.tus_url, part, cancel, headers, "application/offset+octet-stream");
                StorageOK(response);
                var next = long.Parse(response.Headers.GetValues("Upload-Offset").Single());
                // The server must confirm exactly the bytes sent. Any other offset stops the
                // upload with a failure flagged true, and a later call resumes from the HEAD
                // offset.
                if (next != uploaded + length) throw new CloudFailure(UiText.T("续传进度未确认，请重试。"), true);
                uploaded = next;
                operation.Report(UiText.T("正在上传，显示云端已确认字节"), uploaded, bytes.LongLength);
            }
        }

        public async Task<Asset> AddFile(string path, string title, string notes, bool separate, IProgress<string> progress, CancellationToken cancel, CloudActivity.Operation operation)
        {
            path = Path.GetFullPath(path.Trim());
            // Rejects missing paths and reparse points such as symbolic links.
            if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException(UiText.T("请选择可访问的普通文件。"));
            var local = new FileInfo(path);
            // 52428800 is 50 × 1024 × 1024.
            if (local.Length > 52428800L) throw new IOException(UiText.T("单个文件最多 50 MiB。"));
            operation.Report(UiText.T("正在校验文件"));
            progress.Report(UiText.T("正在校验文件…"));
            var bytes = await Task.Run(() => File.ReadAllBytes(path), cancel);
            cancel.ThrowIfCancellationRequested();
            var sha = Hash(bytes);
            if (!separate)
            {
                var snapshot = await ReadSnapshot(cancel);
                // Deduplication runs only when separate is false. It returns the first asset
                // record whose hash matches exactly.
                var existing = snapshot.ledger.Where(e => e.kind == "assets").Select(e => (Asset)e.Record()).FirstOrDefault(a => a.Hash == sha);
                if (existing != null) return existing;
            }
            var extension = Path.GetExtension(path).ToLowerInvariant();
            // ".PDF" becomes ".pdf". An empty or bare "." extension, one longer than 16 characters
            // with its dot, or one with non-ASCII or punctuation characters becomes ".bin".
            if (extension.Length < 2 || extension.Length > 16 || extension.Skip(1).Any(c => !char.IsLetterOrDigit(c) || c > 127)) extension = ".bin";
            // Matching on path, hash and size means an edited file gets a new ticket. An unchanged
            // one reuses its asset_id and any saved tus_url.
            var ticket = Tickets().FirstOrDefault(t => t.path == path && t.sha256 == sha && t.size == bytes.LongLength);
            if (ticket == null)
            {
                ticket = new UploadTicket { id = Guid.NewGuid().ToString("N"), asset_id = Guid.NewGuid().ToString("N"), path = path, sha256 = sha, size = bytes.LongLength, ext = extension };
                SaveTicket(ticket);
            }
            operation.Report(UiText.T("正在准备文件传输"));
            var transfer = await Transfer("prepare", ticket);
            if (transfer.state != "staged") throw new CloudFailure(UiText.T("这份文件已有完成或清理记录，请重新打开添加资料。"));
            cancel.ThrowIfCancellationRequested();
            operation.Report(UiText.T("正在检查已上传副本"));
            // If the object is already stored, the upload is skipped, and the downloaded bytes
            // still pass the hash check below.
            var remote = await StorageDownload(transfer.object_path, ticket.size, cancel, true);
            if (remote == null && bytes.Length <= Chunk)
            {
                operation.Report(UiText.T("正在上传文件，等待云端确认"));
                progress.Report(UiText.T("正在上传文件…"));
                using var upload = await Storage("POST", ObjectUrl(transfer.object_path), bytes, cancel);
                // A 400 or 409 reply is not raised here; the download and hash comparison that
                // follow decide whether the stored object is accepted.
                if (upload.StatusCode != HttpStatusCode.BadRequest && upload.StatusCode != HttpStatusCode.Conflict) StorageOK(upload);
            }
            else if (remote == null) await Tus(ticket, transfer, bytes, progress, cancel, operation);
            if (remote == null)
            {
                operation.Report(UiText.T("文件已传输，正在校验云端副本"));
                progress.Report(UiText.T("上传完成，正在校验云端文件…"));
                remote = await Download(transfer.object_path, ticket.size, cancel);
            }
            // This comparison is case-sensitive, unlike the one in EnsureAssetCache.
            if (Hash(remote) != sha) throw new CloudFailure(UiText.T("云端文件校验失败，未登记为资料。"));
            operation.Success();
            return new Asset { Id = ticket.asset_id, Source = "managed", Location = transfer.object_path, OriginalName = Path.GetFileName(path), Hash = sha, Size = ticket.size, Title = title.Trim(), Notes = notes, SourceDevice = DeviceId };
        }

        async Task<string> EnsureAssetCache(Asset asset, string cachePath, bool online, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            // The account is captured so the checks after each await can detect a switch. A switch
            // surfaces as cancellation, not as a failure.
            var boundAccount = Current?.account;
            var cached = await Task.Run(() => VerifiedAssetCache(asset, cachePath), cancel);
            cancel.ThrowIfCancellationRequested();
            if (boundAccount != null && (Current == null || Current.account != boundAccount)) throw new OperationCanceledException();
            if (cached) return cachePath;
            if (!online) throw new CloudFailure(UiText.T("这份资料尚未完整缓存，联网后可下载打开。"));
            using var operation = Activity.Begin(CloudActivityKind.Download, UiText.T("下载 ") + (asset.OriginalName ?? asset.Title));
            try
            {
                var bytes = await StorageDownload(asset.Location, asset.Size, cancel, false, operation);
                operation.Report(UiText.T("正在校验下载内容"));
                if (!string.Equals(Hash(bytes), asset.Hash, StringComparison.OrdinalIgnoreCase)) throw new CloudFailure(UiText.T("资料校验失败，未替换本机文件。"));
                cancel.ThrowIfCancellationRequested();
                if (Current == null || Current.account != boundAccount) throw new OperationCanceledException();
                // The cache is checked again before writing, because it may have become valid
                // during the download. The existing file goes through PreserveChangedCache before
                // AtomicWrite replaces it.
                if (!VerifiedAssetCache(asset, cachePath))
                {
                    PreserveChangedCache(cachePath);
                    AtomicWrite(cachePath, bytes);
                }
                operation.Success();
                return cachePath;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                operation.Fail(ex);
                // A transient CloudFailure also marks the client as disconnected.
                if (ex is CloudFailure transient && transient.Transient) Connected = false;
                throw;
            }
        }
    }
}
