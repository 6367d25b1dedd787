using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Misavex.Cloud
{
    // CloudClient
    internal sealed partial class CloudClient : IDisposable
    {
        private string TicketsPath { get { return Path.Combine(AccountDirectory, "uploads.dpapi"); } }

        private List<UploadTicket> Tickets()
        {
            // No file means no pending uploads, returned as an empty list rather than null.
            if (!File.Exists(TicketsPath)) return new List<UploadTicket>();
            return ProtectedRead<List<UploadTicket>>(TicketsPath);
        }

        private void SaveTicket(UploadTicket ticket)
        {
            List<UploadTicket> tickets = Tickets();
            // Replacing by id keeps one entry per ticket. Each save re-reads the file, so the last
            // writer wins.
            tickets.RemoveAll(delegate (UploadTicket t) { return t.id == ticket.id; });
            tickets.Add(ticket);
            ProtectWrite(TicketsPath, tickets);
        }

        /// <summary>
        /// Lower-case hex without dashes, 64 characters; asset hashes and cache file names are
        /// compared in this form.
        /// </summary>
        private static string Hash(byte[] bytes)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Streams the file so it is hashed without loading it whole.
        /// </summary>
        private static string FileHash(string path)
        {
            using (FileStream input = File.OpenRead(path))
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
        }

        // Built copies: Transfer and Storage in CloudClient.RemindersAndStorage.cs.
#if FIRST_COMMIT_COPY
        private async Task<FileTransfer> Transfer(string action, object transfer)
        {
            return await Invoke<FileTransfer>(new { action = action, transfer_id = transfer });
        }

        // One-time signed upload/download intent; bytes go directly to Supabase Storage.
        private async Task<HttpResponseMessage> Storage(string method, string url, byte[] bytes, CancellationToken cancel, Dictionary<string, string> headers = null, string contentType = null)
        {
            using (Cancellation.Linked(cancel, CloudHttp.Cancel))
            using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url))
            {
                // GET passes null bytes and gets no content. Content-Type is a content header, so
                // it is only set when a body exists.
                if (bytes != null) request.Content = new ByteArrayContent(bytes);
                if (request.Content != null && !string.IsNullOrWhiteSpace(contentType))
                    request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                // TryAddWithoutValidation keeps non-standard headers from being rejected.
                if (headers != null) foreach (KeyValuePair<string, string> pair in headers) request.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
                return await CloudHttp.Send(request, CloudHttp.Write, cancel);
            }
        }
#endif

        // Translate storage-specific statuses without echoing temporary URLs or token details.
        private static void StorageOK(HttpResponseMessage r)
        {
            if (r.IsSuccessStatusCode) return;
            int code = (int)r.StatusCode;
            if (code == 401) throw new CloudFailure(UiText.T("文件服务登录已失效。"), false, true, false, 0);
            if (code == 413) throw new CloudFailure(UiText.T("文件超过云端允许大小（本版上限 50 MiB）。"), false, false, false, 0);
            if (code == 403) throw new CloudFailure(UiText.T("文件访问被拒绝，请重新连接并确认当前账号。"), false, false, false, 0);
            // Only 5xx and 429, the transient statuses in HTTP, set the second flag. 401 alone
            // sets the third.
            throw new CloudFailure(UiText.T("文件服务暂未完成请求（") + code + UiText.T("）。保留输入后重试。"), code >= 500 || code == 429, false, false, 0);
        }

        private string ObjectUrl(string path)
        {
            // Each segment is escaped separately so '/' separators survive: "a b/c#d" becomes
            // "a%20b/c%23d".
            return BaseUrl + "/storage/v1/object/doto-files/" + string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
        }

        private async Task<byte[]> Download(string path, long expected, CancellationToken cancel, bool missingAllowed = false, CloudActivity.Operation operation = null)
        {
            if (cancel.IsCancellationRequested) throw new OperationCanceledException(cancel);
            if (operation != null) operation.State(UiText.T("正在打开加密文件的校验流..."));
            using (HttpResponseMessage response = await Storage("GET", ObjectUrl(path), null, cancel))
            {
                StorageOK(response);
                Stream source = await response.Content.ReadAsStreamAsync();
                // The response stream is disposed on every exit, including a length or hash
                // failure.
                try
                {
                    // The length is rejected up front only when the stream can report it;
                    // otherwise the running count below decides.
                    if (source.CanSeek && source.Length != expected)
                        throw new CloudFailure(UiText.T("文件长度不符合记录，请重试或保留工作区。"), false, false, true, 0);
                    using (MemoryStream output = new MemoryStream())
                    using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                    {
                        // Reads go in 256 KiB blocks; total is a long so counts past 2 GiB cannot
                        // overflow.
                        byte[] block = new byte[256 * 1024]; long total = 0;
                        while (true)
                        {
                            int read = await source.ReadAsync(block, 0, block.Length, cancel);
                            if (read == 0) break;
                            total += read;
                            // The download aborts as soon as more bytes than recorded arrive,
                            // instead of buffering an oversized body.
                            if (total > expected) throw new CloudFailure(UiText.T("文件长度不符合记录，请重试或保留工作区。"), false, false, true, 0);
                            output.Write(block, 0, read);
                            sha.TransformBlock(block, 0, read, null, 0);
                            if (operation != null) operation.Completed(total, expected);
                        }
                        // A short body is rejected too. With expected 0 an empty body passes after
                        // one zero-length read.
                        if (total != expected) throw new CloudFailure(UiText.T("文件长度不符合记录，请重试或保留工作区。"), false, false, true, 0);
                        // TransformFinalBlock must run before sha.Hash can be read, even with no
                        // remaining bytes.
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        string dataHash = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                        // The object name is compared with the data hash only when missingAllowed
                        // is set. EnsureAsset passes false and checks asset.Hash itself.
                        if (missingAllowed && dataHash != path.Split('/').Last()) throw new CloudFailure(UiText.T("云端返回的不是指定文件。"), false, false, true, 0);
                        if (operation != null) operation.State(UiText.T("文件校验完成，正在准备打开..."));
                        return output.ToArray();
                    }
                }
                finally { source.Dispose(); }
            }
        }

        // Built copies: UploadAsset in CloudClient.RemindersAndStorage.cs; its core is AddFile in CloudClient.AssetUpload.cs.
#if FIRST_COMMIT_COPY
        // Exact 50 MiB cap and full-file checksum before any asset is persisted or returned.
        public async Task<Asset> UploadAsset(string path, string title, string notes, bool separate, IProgress<string> progress, CancellationToken cancel)
        {
            // The core receives the operation's token, which carries the IoTimeout as well as the
            // caller's cancel.
            return await CloudActivity.Run(UiText.T("上传资产"), CloudActivity.IoTimeout, cancel, delegate (CloudActivity.Operation operation)
            {
                return UploadAssetCore(path, title, notes, separate, progress, operation.Cancellation, operation);
            });
        }

        private async Task<Asset> UploadAssetCore(string path, string title, string notes, bool separate, IProgress<string> progress, CancellationToken cancel, CloudActivity.Operation operation)
        {
            const int MediaLimit = 52428800; const int MediaSingleLimit = 52428800;
            // A full path keeps the fingerprint and ticket path stable however the caller spelled
            // it.
            string absolute = Path.GetFullPath(path);
            string[] media = { ".mp3", ".wav", ".ogg", ".flac", ".mp2", ".aif", ".aiff", ".asf", ".avi", ".mpeg", ".mpg", ".mp4", ".mov", ".wmv", ".mkv" };
            string extension = Path.GetExtension(absolute).ToLowerInvariant();
            UploadTicket ticket;
            if (!File.Exists(absolute)) throw new CloudFailure(UiText.T("文件不存在或已经移动，请重新选择。"), false, false, false, 0);
            FileInfo file = new FileInfo(absolute);
            // && binds tighter than ||, so this reads as "over the limit, or a media type over the
            // single-file limit". Both limits are 52428800 = 50 × 1024 × 1024 bytes, and a file of
            // exactly 50 MiB passes.
            if (file.Length > MediaLimit || media.Contains(extension) && file.Length > MediaSingleLimit) throw new CloudFailure(UiText.T("文件超过云端允许大小（本版上限 50 MiB）。"), false, false, false, 0);
            if (cancel.IsCancellationRequested) throw new OperationCanceledException(cancel);
            operation.State(UiText.T("正在读取并校验资料文件..."));
            // The whole file is held in memory, which is acceptable only because of the 50 MiB cap
            // above.
            byte[] bytes = File.ReadAllBytes(absolute);
            // A length differing from FileInfo means the file changed between the size check and
            // the read.
            if (bytes.LongLength != file.Length) throw new CloudFailure(UiText.T("读取文件时它发生了变化，请关闭编辑后重试。"), false, false, false, 0);
            string hash = Hash(bytes);
            List<UploadTicket> tickets = Tickets();
            // The fingerprint joins mode, user, lower-cased path, length, round-trip UTC write
            // time and content hash. Any change gives a new fingerprint, so a ticket only resumes
            // for the same user, mode and identical bytes.
            string fingerprint = (separate ? "independent" : "sync") + "\n" + (Supabase.Current == null ? "" : Supabase.Current.user_id) + "\n" + absolute.ToLowerInvariant() + "\n" + file.Length.ToString() + "\n" + file.LastWriteTimeUtc.ToString("O") + "\n" + hash;
            // LastOrDefault takes the most recently saved match. Expired tickets are ignored but
            // stay in the file.
            ticket = tickets.LastOrDefault(delegate (UploadTicket t) { return t.fingerprint == fingerprint && t.expires_at > Now; });
            if (ticket == null)
            {
                // The local id stands in as transfer_id and upload_id until create returns the
                // server's transfer id.
                ticket = new UploadTicket(); ticket.id = Guid.NewGuid().ToString("N"); ticket.transfer_id = ticket.id; ticket.separate = separate; ticket.upload_id = ticket.id; ticket.fingerprint = fingerprint; ticket.path = absolute;
                FileTransfer created = await Transfer("create", ticket);
                ticket.transfer_id = created.id;
                // The ticket is persisted before the upload, so an interrupted upload can resume
                // on a later attempt.
                ticket.path = absolute; ticket.fingerprint = fingerprint; if (ticket.external == null) SaveTicket(ticket);
            }
            // The ticket is passed as both ticket and transfer, which requires UploadTicket to be
            // a FileTransfer.
            await Tus(ticket, ticket, bytes, progress, cancel, operation);
            Asset result = await Invoke<Asset>(new { action = "asset-complete", record = ticket, title = string.IsNullOrWhiteSpace(title) ? Path.GetFileName(absolute) : title.Trim(), notes = notes == null ? null : notes.Trim() });
            // Remove durable reconnect state only after the metadata RPC committed.
            tickets.RemoveAll(delegate (UploadTicket t) { return t.id == ticket.id; });
            ProtectWrite(TicketsPath, tickets);
            CachePath(result, absolute);
            return result;
        }
#endif

        // Apply resumable-upload headers consistently.
        private static Dictionary<string, string> TusHeaders()
        {
            return new Dictionary<string, string> { { "Tus-Resumable", "1.0.0" } };
        }

        private static string B64(string s)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s));
        }

        // Built copy: Tus in CloudClient.AssetUpload.cs.
#if FIRST_COMMIT_COPY
        // Resume only an unchanged local file; each chunk carries an offset precondition.
        private async Task Tus(UploadTicket ticket, FileTransfer transfer, byte[] bytes, IProgress<string> progress, CancellationToken cancel, CloudActivity.Operation operation)
        {
            string endpoint = string.IsNullOrWhiteSpace(transfer.resumable_url) ? Supabase.Url + "/storage/v1/upload/resumable" : transfer.resumable_url.TrimEnd('/');
            string location;
            // HEAD reads how far the server already has this upload, the tus resume step.
            using (HttpRequestMessage head = new HttpRequestMessage(new HttpMethod("HEAD"), endpoint + "/" + Uri.EscapeDataString(transfer.upload_id)))
            using (HttpResponseMessage found = await CloudHttp.Send(head, CloudHttp.Write, cancel))
            {
                // With the default endpoint the location is built from upload_id. With a
                // server-given URL the HEAD response must carry a Location header.
                location = string.IsNullOrWhiteSpace(transfer.resumable_url) ? Uri.EscapeDataString(transfer.upload_id) : found.Headers.Location == null ? null : found.Headers.Location.ToString();
                if (string.IsNullOrWhiteSpace(location)) throw new CloudFailure(UiText.T("未能恢复原上传位置，请重新选择文件。"), false, false, false, 0);
                if (string.IsNullOrWhiteSpace(transfer.resumable_url)) location = endpoint + "/" + location.TrimStart('/');
                IEnumerable<string> offsets;
                // A missing Upload-Offset means starting from 0. A non-numeric value makes
                // long.Parse throw FormatException.
                long offset = found.Headers.TryGetValues("Upload-Offset", out offsets) ? long.Parse(offsets.First()) : 0;
                // The offset is range-checked before it drives BlockCopy. Equal to the length
                // means nothing is left to send.
                if (offset < 0 || offset > bytes.LongLength) throw new CloudFailure(UiText.T("服务返回的上传位置无效。"), false, false, false, 0);
                if (operation != null) operation.Completed(offset, bytes.LongLength);
                while (offset < bytes.LongLength)
                {
                    if (cancel.IsCancellationRequested) throw new OperationCanceledException(cancel);
                    operation.State(UiText.T("正在上传 Supabase 资产（") + (bytes.LongLength == 0 ? "100" : (offset * 100 / bytes.LongLength).ToString()) + UiText.T("%）..."));
                    // The last chunk is shorter. Casting to int is sound because bytes is capped
                    // at 50 MiB.
                    int size = (int)Math.Min(transfer.chunk_size, bytes.LongLength - offset);
                    byte[] part = new byte[size]; Buffer.BlockCopy(bytes, (int)offset, part, 0, size);
                    using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod("PATCH"), location))
                    {
                        // tus requires this content type on every PATCH.
                        request.Content = new ByteArrayContent(part); request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/offset+octet-stream");
                        foreach (KeyValuePair<string, string> pair in TusHeaders()) request.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
                        // Upload-Offset is the tus precondition: the server refuses a chunk whose
                        // offset differs from its own, so a stale or repeated chunk is not
                        // appended. x-upsert false keeps an existing object from being replaced.
                        request.Headers.TryAddWithoutValidation("x-upsert", "false"); request.Headers.TryAddWithoutValidation("Upload-Offset", offset.ToString());
                        using (HttpResponseMessage sent = await CloudHttp.Send(request, CloudHttp.Write, cancel)) { StorageOK(sent); }
                    }
                    // The offset advances locally only after StorageOK accepted the chunk; a
                    // failed PATCH throws first.
                    offset += size;
                    if (operation != null) operation.Completed(offset, bytes.LongLength);
                    // Integer percent, floored: 3 MiB sent of 12 MiB reports "25%".
                    if (progress != null) progress.Report(UiText.T("上传中 ") + (bytes.LongLength == 0 ? "100" : (offset * 100 / bytes.LongLength).ToString()) + "%");
                }
            }
        }
#endif

        // Return a file only when its byte length and SHA-256 still match metadata.
        public async Task<string> EnsureAsset(Asset asset, string cachePath, bool online, CancellationToken cancel = default)
        {
            if (asset == null || string.IsNullOrWhiteSpace(asset.Location)) throw new CloudFailure(UiText.T("此资产没有云端文件。"), false, false, false, 0);
            // A cached copy that still verifies is returned without network, even offline.
            if (VerifiedAssetCache(asset, cachePath)) return cachePath;
            await EnsureSession(false, null);
            if (!online) throw new CloudFailure(UiText.T("当前离线 — 此文件尚未缓存。"), false, false, true, 0);
            // The default name is the content hash plus extension, the form ClearFileCache
            // recognises.
            string path = cachePath ?? Path.Combine(FilesDirectory, asset.Hash + Path.GetExtension(asset.Location));
            CloudActivity.Operation operation = Activity.Start(UiText.T("打开云端文件"), false, cancel);
            try
            {
                byte[] bytes = await Download(asset.Location, asset.Size, operation.Cancellation, false, operation);
                // Download verifies only the length here, so the content hash is checked before
                // anything is written.
                if (Hash(bytes) != asset.Hash) throw new CloudFailure(UiText.T("打开文件时发现内容与记录不一致，请重新连接后重试。"), false, false, true, 0);
                string directory = Path.GetDirectoryName(path);
                if (directory == null) directory = FilesDirectory;
                Directory.CreateDirectory(directory);
                // A verified copy already at the path is kept and only its mapping recorded.
                if (File.Exists(path) && FileHash(path) == asset.Hash)
                {
                    if (cachePath == null)
                    {
                        AssetCache mappings = ReadCacheMappings();
                        mappings.mappings[asset.Id] = path;
                        CacheMappings(mappings);
                    }
                    operation.Complete(true);
                    return path;
                }
                // A file at the target whose hash differs is treated as a local edit and moved to
                // edited-files, never overwritten.
                if (File.Exists(path)) PreserveChangedCache(path);
                // A random partial name opened with CreateNew means two concurrent opens never
                // share a temp file. WriteThrough and Flush(true) put the bytes on disk before the
                // rename, so the final name never holds a half-written file.
                string partial = path + "." + Guid.NewGuid().ToString("N") + ".partial";
                using (FileStream output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough))
                {
                    await output.WriteAsync(bytes, 0, bytes.Length);
                    output.Flush(true);
                }
                try
                {
                    File.Move(partial, path);
                }
                catch (IOException)
                {
                    // On .NET Framework File.Move fails if the target exists. The move is retried
                    // only when a verified copy now occupies the path, after moving that copy
                    // aside; any other IOException propagates.
                    if (!File.Exists(path) || !VerifiedAssetCache(asset, path)) throw;
                    PreserveChangedCache(path);
                    File.Move(partial, path);
                }
                // Never trust a filename-derived cache path: only the verified Asset id can be remembered.
                if (cachePath == null)
                {
                    AssetCache mappings = ReadCacheMappings();
                    mappings.mappings[asset.Id] = path;
                    CacheMappings(mappings);
                }
                operation.Complete(true);
                return path;
            }
            catch (Exception) { operation.Complete(false); throw; }
        }

        private static bool VerifiedAssetCache(Asset asset, string path)
        {
            // The cheap size check runs first so a wrong-length file is never hashed. Unlike the
            // other checks, this comparison ignores case.
            return path != null && File.Exists(path) && new FileInfo(path).Length == asset.Size && string.Equals(FileHash(path), asset.Hash, StringComparison.OrdinalIgnoreCase);
        }

        // Preserve in-progress external edits before reconciling a verified cloud overwrite.
        private void PreserveChangedCache(string path)
        {
            if (!File.Exists(path)) return;
            string directory = Path.Combine(AccountDirectory, "edited-files");
            Directory.CreateDirectory(directory);
            // A GUID suffix keeps repeated preserves of the same name from colliding.
            File.Move(path, Path.Combine(directory, Path.GetFileNameWithoutExtension(path) + "-" + Guid.NewGuid().ToString("N") + Path.GetExtension(path)));
            // Only the latest warning is kept.
            CacheWarning = UiText.T("外部修改的副本已保留在账号目录的 edited-files 中，本次打开云端原件。");
        }

        // Clear only SHA-256 named entries whose current bytes still match their name; keep changed ones.
        private void ClearFileCache()
        {
            if (!Directory.Exists(FilesDirectory)) return;
            // Cleanup refuses to run through a junction or symlink, so deletes stay inside the
            // real cache directory.
            if ((File.GetAttributes(FilesDirectory) & FileAttributes.ReparsePoint) != 0) throw new IOException(UiText.T("缓存目录类型异常，未执行清理。"));
            foreach (string path in Directory.GetFiles(FilesDirectory))
            {
                string name = Path.GetFileNameWithoutExtension(path);
                // Only 64-character names, the length of a SHA-256 hex string, are considered. A
                // partial such as "<hash>.pdf.<guid>.partial" has a longer stem and is left alone,
                // as are user files.
                if (name.Length != 64) continue;
                if (name.Any(delegate (char c) { return !Uri.IsHexDigit(c); }) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) continue;
                // FileHash is lower-case and the comparison is ordinal, so an upper-case hex name
                // never matches and is preserved instead of deleted.
                if (FileHash(path) == name) File.Delete(path); else PreserveChangedCache(path);
            }
        }

        // Asynchronous cleanup must not enumerate a large account tree on the caller thread.
        public async Task CleanupFiles()
        {
            // Hashing every cached file runs on the thread pool, off the caller's thread.
            await Task.Run(delegate { ClearFileCache(); });
        }

        internal UiPreferences UiPreferences { get; private set; }

        // Use only the already connected account's offline cache; do not contact the cloud.
        internal void RestoreUiLanguage()
        {
            // Reset first, so any failure or account mismatch falls back to "system".
            UiPreferences = null;
            if (Current != null)
            {
                try
                {
                    string path = Path.Combine(AccountDirectory, "snapshot.db");
                    if (File.Exists(path))
                    {
                        using (WorkspaceCache cache = new WorkspaceCache(path, true))
                        {
                            UiPreferences cached = cache.GetUiPreferences();
                            if (ValidUiPreferences(cached, Current.account)) UiPreferences = cached;
                        }
                    }
                }
                catch { }
            }
            UiText.Select(UiPreferences == null ? "system" : UiPreferences.language);
        }

        // A malformed cache result is discarded instead of being used as a language selection.
        private static bool ValidUiPreferences(UiPreferences value, string account)
        {
            // The account must match the connected one, and only these three language values are
            // accepted.
            return value != null && value.account_id == account && value.version >= 0 && (value.language == "system" || value.language == "zh-CN" || value.language == "en-US");
        }

        // Built copies: ReadUiLanguage and SaveUiLanguage in CloudClient.LanguageAndAssistantThreads.cs.
#if FIRST_COMMIT_COPY
        // Online-only: callers should retain local preferences when this boundary fails.
        internal async Task<UiPreferences> ReadUiLanguage(CancellationToken cancellation)
        {
            return await Invoke<UiPreferences>(new { action = "read" });
        }

        // A long-running success must still be forgotten when Cancel wins the UI race.
        internal async Task<UiPreferences> SaveUiLanguage(string language, long version)
        {
            using (Cancellation.Linked(CloudHttp.Cancel))
            {
                UiPreferences result = await Invoke<UiPreferences>(new { action = "set", language = language, version = version });
                // The cloud save already succeeded, so a local cache failure becomes a warning
                // instead of an exception.
                CacheUiLanguage(result);
                return result;
            }
        }
#endif

        // Refresh the previous account snapshot but intentionally preserve its uncertain pending intent.
        private void CacheUiLanguage(UiPreferences value)
        {
            try
            {
                using (WorkspaceCache cache = new WorkspaceCache(Path.Combine(AccountDirectory, "snapshot.db"), false))
                    cache.PutUiPreferences(value);
            }
            catch (IOException) { CacheWarning = UiText.T("语言已保存到云端，但本机缓存未能更新。重开联网后会自动读回。"); }
            catch (UnauthorizedAccessException) { CacheWarning = UiText.T("语言已保存到云端，但本机缓存未能更新。重开联网后会自动读回。"); }
        }

        // Treat an OAuth code as single-use. Keep the flow alive through cancellation or node synchronization.
        internal async Task CompleteGoogleLogin(GoogleOAuth flow, string code, bool remember, CancellationToken cancellation)
        {
            await GoogleOAuth.WithTimeout(CompleteGoogleSignIn(flow, code, remember, cancellation), CloudHttp.RequestTimeout, cancellation);
            // The previous session and runtime token are cleared before anything of the signed-in
            // account is read.
            CurrentSession = null; RuntimeToken = null; AccessTokenEvents.OnTokenChanged("");
            RestoreUiLanguage();
            using (Cancellation.Linked(cancellation, CloudHttp.Cancel)) await ReadWorkspace(true, true, false);
            // The session is remembered only after the workspace read succeeded and an account is
            // current.
            if (remember && Current != null) StoreSession();
        }

        internal AssistantCache ReadAssistantCache()
        {
            if (Current == null) return new AssistantCache();
            // The cache is memoised per account; switching accounts reloads it from disk.
            if (assistantCacheAccount == Current.account && assistantCache != null) return assistantCache;
            assistantCacheAccount = Current.account; assistantCache = new AssistantCache();
            // An unreadable or undecryptable file leaves an empty cache rather than failing.
            try
            {
                string path = Path.Combine(AccountDirectory, "assistant.dpapi");
                if (File.Exists(path)) assistantCache = ProtectedRead<AssistantCache>(path) ?? new AssistantCache();
            }
            catch (IOException) { } catch (System.Security.Cryptography.CryptographicException) { } catch (ArgumentException) { }
            return assistantCache;
        }

        private void CacheAssistant()
        {
            // Write failures are swallowed; the in-memory cache stays in use.
            try { ProtectWrite(Path.Combine(AccountDirectory, "assistant.dpapi"), assistantCache); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private void CacheAssistantAttachmentTurn(string account, string thread, AssistantTurn turn)
        {
            // A turn that finishes after an account switch is dropped, and only turns with input
            // files are cached.
            if (Current == null || Current.account != account || turn == null || turn.result == null || turn.result.input_files == null) return;
            AssistantCache cache = ReadAssistantCache(); AssistantTurn[] cached;
            List<AssistantTurn> turns = cache.turns.TryGetValue(thread, out cached) ? cached.ToList() : new List<AssistantTurn>();
            int index = turns.FindIndex(delegate (AssistantTurn item) { return item.id == turn.id; });
            // Replacing by id keeps a repeated turn from appearing twice.
            if (index < 0) turns.Add(turn); else turns[index] = turn; cache.turns[thread] = turns.ToArray(); CacheAssistant();
        }

        internal async Task<AssistantThread[]> AssistantThreads()
        {
            // Built copy: ListAssistantThreads (CloudClient.LanguageAndAssistantThreads.cs), the session list, which also
            // keeps the archived threads that the pages read from the cache after this call.
            return await ListAssistantThreads();
#if FIRST_COMMIT_COPY
            return await Invoke<AssistantThread[]>(new { action = "threads" });
#endif
        }

        internal async Task<AssistantThread> OrganizeAssistantThread(AssistantThread thread, string action)
        {
            return thread.thread_type == "project" && action == "move"
                ? await CommandAssistantThread(thread, action)
                : await Invoke<AssistantThread>(new { action = action, thread = thread.id, name = thread.title, pinned = thread.is_pinned });
        }

        internal async Task<AssistantTurn[]> AssistantHistory(string thread)
        {
            // A null history becomes empty, and turns with no reply text are dropped.
            return (await Invoke<AssistantTurn[]>(new { action = "history", thread = thread }) ?? new AssistantTurn[0])
                .Where(delegate (AssistantTurn turn) { return AssistantReplyText(turn).Length > 0; }).ToArray();
        }

        internal Task<AssistantReply> AssistantSend(string thread, string request, string message, string model = "gpt-6-luna")
        {
            // The offset is in minutes east of UTC: UTC+8 gives 480, UTC-5 gives -300.
            return AssistantInvoke(new { action = "send", thread = thread, request = request, message = message, model = model, output_language = UiText.IsEnglish ? "en-US" : "zh-CN", timezone_offset_minutes = (int)DateTimeOffset.Now.Offset.TotalMinutes }, UiText.T("助手回复"));
        }

        // Built copy: ReviewAssistantProposal in CloudClient.LanguageAndAssistantThreads.cs.
#if FIRST_COMMIT_COPY
        internal async Task<string> ReviewAssistantProposal(string action, string thread, string turn, string skillId = null)
        {
            // client_request is sent only when a skill id is given.
            object body = string.IsNullOrWhiteSpace(skillId)
                ? (object)new { action = action, thread = thread, turn = turn }
                : new { action = action, thread = thread, turn = turn, client_request = skillId };
            return (await Invoke<AssistantReply>(body, UiText.T("应用更新"))).reply;
        }
#endif

        internal Task<AssistantReply> AssistantTitle(string thread)
        {
            return AssistantInvoke(new { action = "title", thread = thread }, UiText.T("生成对话标题"));
        }

        internal Task<AssistantReply> AssistantRemember(string thread, string turn, string role)
        {
            return AssistantInvoke(new { action = "remember", thread = thread, turn = turn, role = role }, UiText.T("提炼并保存记忆"));
        }

        internal async Task<AssistantSuggestion> AssistantSuggest(string thread = null)
        {
            return string.IsNullOrWhiteSpace(thread) ? await Invoke<AssistantSuggestion>(new { action = "suggest" }) : await Invoke<AssistantSuggestion>(new { action = "suggest", thread = thread });
        }

        internal string ReadTaskViewPreference()
        {
            if (Current == null) return "month";
            try
            {
                string path = Path.Combine(AccountDirectory, "calendar-view.dpapi");
                CalendarPreference preference = File.Exists(path) ? ProtectedRead<CalendarPreference>(path) : null;
                string value = preference == null ? null : preference.task_view;
                // Any stored value other than week or list reads as month.
                return value == "week" || value == "list" ? value : "month";
            }
            catch (IOException) { return "month"; } catch (UnauthorizedAccessException) { return "month"; } catch (System.Security.Cryptography.CryptographicException) { return "month"; } catch (ArgumentException) { return "month"; }
        }

        internal bool SaveTaskViewPreference(string value)
        {
            // Invalid values are never written; false reports both rejection and write failure.
            if (Current == null || (value != "month" && value != "week" && value != "list")) return false;
            try { ProtectWrite(Path.Combine(AccountDirectory, "calendar-view.dpapi"), new CalendarPreference { task_view = value }); return true; }
            catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
        }

        internal async Task<AssistantMemoryOverview> AssistantOverview()
        {
            return await Invoke<AssistantMemoryOverview>(new { action = "overview" });
        }

        internal async Task<AssistantClearPreview> AssistantClearMemory(bool confirmed = false, string hash = null)
        {
            using (Cancellation.Linked(CloudHttp.Cancel))
            {
                // The unconfirmed call asks only for clear_preview. The confirmed one sends the
                // fixed phrase and the caller's hash.
                object body = confirmed ? (object)new { action = "clear", confirmation = "DELETE_ALL_AI_MEMORY", confirmation_hash = hash } : new { action = "clear_preview" };
                return await InvokeFast<AssistantClearPreview>(body);
            }
        }

        // Preference changes are themselves cancellable synchronous-intent actions.
        internal async Task<AssistantState> AssistantPreferences(string action = "state", object data = null)
        {
            using (Cancellation.Linked(CloudHttp.Cancel))
                return await Invoke<AssistantState>(data == null ? (object)new { action = action } : new { action = action, data = data });
        }

        internal async Task<AssistantThread> AssistantModel(AssistantThread thread, string model)
        {
            return await Invoke<AssistantThread>(new { action = "model", thread = thread.id, model = model });
        }

        // Built copy: AssistantInvoke in CloudClient.AssistantMemory.cs.
#if FIRST_COMMIT_COPY
        private async Task<AssistantReply> AssistantInvoke(object body, string title)
        {
            using (Cancellation.Linked(CloudHttp.Cancel))
            {
                AssistantReply reply = await Invoke<AssistantReply>(body, title);
                // Artifacts are refreshed only when the reply names a thread.
                if (!string.IsNullOrWhiteSpace(reply.thread)) await AssistantArtifactsQuiet(reply.turn == null ? null : reply.turn.id);
                return reply;
            }
        }
#endif

        // Bound only the response wait; polling keeps the original client request id.
        internal async Task<AssistantReply> AssistantSendStream(string thread, string request, string message, string model, Action<AssistantStreamEvent> update, CancellationToken cancel, AssistantInputFile[] inputFiles = null, string skillId = null, bool projectFollow = false, string followId = null, bool followCompose = false, string findingId = null)
        {
            using (Cancellation.Linked(cancel, CloudHttp.Cancel))
            {
                // Verify a mutating response under the same request id when the
                // original boundary timed out, then continue after a final probe.
                AssistantReply terminalError = null;
                AssistantReply reply = await CloudHttp.PollMutation(
                    delegate
                    {
                        return AssistantReadStream(new
                        {
                            action = "send",
                            stream = true,
                            thread = thread,
                            request = request,
                            message = message,
                            model = model,
                            input_files = inputFiles,
                            skill_id = skillId,
                            output_language = UiText.IsEnglish ? "en-US" : "zh-CN",
                            timezone_offset_minutes = (int)DateTimeOffset.Now.Offset.TotalMinutes,
                            project_id = projectFollow ? followId : null,
                            follow_id = projectFollow ? null : followId,
                            follow_mode = followCompose ? "compose" : (string.IsNullOrWhiteSpace(followId) ? null : (projectFollow ? "view" : "explain")),
                            finding_id = findingId
                        }, update, delegate (string message2) { terminalError = new AssistantReply { error = message2 }; });
                    },
                    delegate { return terminalError; },
                    delegate
                    {
                        // After cancellation no non-streaming resend is made; null is returned
                        // instead.
                        if (Cancellation.Linked(cancel, CloudHttp.Cancel).IsCancellationRequested) return Task.FromResult<AssistantReply>(null);
                        // The streaming request is cancelled before the same request id is sent
                        // again without streaming.
                        AssistantCancel(request);
                        return AssistantSend(thread, request, message, model);
                    },
                    cancel);
                VerifyAssistantSkillReply(skillId, reply);
                await AssistantArtifactsQuiet(reply.turn == null ? null : reply.turn.id);
                return reply;
            }
        }

        private static void VerifyAssistantSkillReply(string skillId, AssistantReply reply)
        {
            if (skillId == null) return;
            // A pending reply is accepted as is; otherwise the turn must carry the requested skill
            // id.
            if (reply == null || !reply.pending && (reply.turn == null || reply.turn.result == null || reply.turn.result.skill_id != skillId))
                throw new CloudFailure(UiText.T("技能执行尚未确认，请刷新核对；原问题已保留。"), false, false, false, 0);
        }

        internal async Task<string> AssistantActionState(string thread, string turn, int index, string state = null)
        {
            using (Cancellation.Linked(CloudHttp.Cancel))
            return await Invoke<string>(state == null
                ? (object)new { action = "action_state", thread = thread, turn = turn, index = index }
                : new { action = "action_state", thread = thread, turn = turn, index = index, state = state });
        }

        // Propagate a selected assistant personalization even without a full workspace refresh.
        internal void SynchronizeAssistantUserName(string name, long version)
        {
            AssistantCache cache = ReadAssistantCache();
            if (cache.state == null) cache.state = new AssistantState();
            // Older versions are ignored; the same name at the same version changes nothing.
            if (version < cache.state.user_name_version) return;
            if (cache.state.user_name == name && cache.state.user_name_version == version) return;
            // A cached overview is account data; change of identity invalidates it.
            if (cache.state.user_name != name) cache.overview = new AssistantMemoryOverview();
            cache.state.user_name = name;
            cache.state.user_name_version = version;
            CacheAssistant();
        }

        internal AssistantArtifact CachedArtifact(string id)
        {
            AssistantCache cache = ReadAssistantCache();
            // A deserialised cache may lack the dictionary, so it is created on demand.
            if (cache.artifacts == null) cache.artifacts = new Dictionary<string, AssistantArtifact>(); AssistantArtifact file;
            return cache.artifacts.TryGetValue(id, out file) ? file : null;
        }

        private AssistantArtifact CacheArtifact(AssistantArtifact file)
        {
            if (file == null) return null;
            AssistantCache cache = ReadAssistantCache();
            if (cache.artifacts == null) cache.artifacts = new Dictionary<string, AssistantArtifact>(); AssistantArtifact previous;
            // On a rename of a ready artifact, a verified old local file is copied to the new name
            // rather than fetched again, and only if the new name is free.
            if (cache.artifacts.TryGetValue(file.id, out previous) && previous.filename != file.filename && file.state == "ready")
            {
                string oldPath = GeneratedPath(previous); string newPath = GeneratedPath(file);
                if (File.Exists(oldPath) && FileHash(oldPath) == file.sha256 && !File.Exists(newPath)) File.Copy(oldPath, newPath);
            }
            cache.artifacts[file.id] = file; CacheAssistant(); return file;
        }

        internal async Task<AssistantArtifact[]> AssistantArtifacts(string turn)
        {
            AssistantArtifact[] files = await Invoke<AssistantArtifact[]>(string.IsNullOrWhiteSpace(turn)
                ? (object)new { action = "artifacts" }
                : new { action = "artifacts", turn = turn });
            // A null artifact list is tolerated.
            foreach (AssistantArtifact file in files ?? new AssistantArtifact[0]) CacheArtifact(file);
            return files;
        }

        private async Task<AssistantArtifact> ArtifactCommand(string action, object data)
        {
            using (Cancellation.Linked(CloudHttp.Cancel))
            {
            AssistantArtifact file = await Invoke<AssistantArtifact>(new { action = action, data = data });
            if (file != null) CacheArtifact(file);
            return file;
            }
        }

        internal string ArtifactBrowserDirectory
        {
            get { return Path.Combine(AccountDirectory, "generated", "browser"); }
        }

        internal string ArtifactCachedPath(string id)
        {
            AssistantArtifact file = CachedArtifact(id);
            if (file == null || file.state != "ready") return null;
            string path = GeneratedPath(file);
            // Size and hash must both match; null tells the caller the file has to be fetched.
            return File.Exists(path) && new FileInfo(path).Length == file.size && FileHash(path) == file.sha256 ? path : null;
        }
    }
}
