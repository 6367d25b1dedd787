/*
 * A persisted queue of cloud saves for one account. At construction, jobs are loaded from a
 * protected file, and jobs that were interrupted are marked paused or unknown. PrepareUpload
 * copies a user file into a staging folder for a new job, and the caller hands that job to Add.
 * Pump works through queued jobs one at a time: it uploads the staged file, completes the save,
 * reads the snapshot back until it covers the receipt, then removes the job. Queue changes go
 * through Write, which saves the file before swapping the list and raising Changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Misavex.Cloud
{
/// <summary>
/// A small durable queue for online saves. Jobs are kept in a protected jobs file under the
/// background job directory; uploads are staged there in a folder per job.
/// </summary>
internal sealed class BackgroundSaves
{
    private readonly CloudClient client;
    private readonly string file;
    private readonly string account;
    private readonly string directory;
    /// <summary>
    /// Write replaces this list only after the file write succeeds, although Persist callers have
    /// already changed job objects in place.
    /// </summary>
    private List<BackgroundSave> jobs;
    private bool running;
    private bool stopped;
    private CancellationTokenSource uploadCancel;
    internal event Action Changed;
    internal Action<Snapshot> Confirmed;
    internal Action<BackgroundSave> Completed;
    internal Action<Exception> Failed;
    internal bool Running { get { return running; } }
    /// <summary>
    /// Counts copies in progress; it rises before a copy starts and drops in a finally block.
    /// </summary>
    internal int Preparing { get; private set; }
    /// <summary>
    /// Set only when Pump cannot record a failed job's state; Pump will not start while it is set,
    /// and any successful Write clears it.
    /// </summary>
    internal string Fault { get; private set; }
    internal string LastCompleted { get; private set; }
    internal BackgroundSave Active { get; private set; }
    internal BackgroundSave[] Items { get { return jobs.ToArray(); } }
    internal string Account { get { return account; } }

    internal BackgroundSaves(CloudClient client)
    {
        this.client = client;
        account = client.Current.account;
        directory = client.BackgroundDirectory;
        Directory.CreateDirectory(directory);
        file = System.IO.Path.Combine(directory, "jobs.dpapi");
        jobs = CloudClient.ReadBackground(file) ?? new List<BackgroundSave>();
        // A job with no request yet never reached the ledger step, so it is paused. Once a request
        // exists, its server outcome is unknown and must be checked.
        foreach (var job in jobs)
            if (job.state == "running" || job.state == "upload")
                job.state = job.request == null ? "paused" : "unknown";
    }

    private void Signal() { var changed = Changed; if (changed != null) changed(); }
    /// <summary>
    /// The file is written first, so if writing throws, the list, Fault and listeners are left as
    /// they were.
    /// </summary>
    private void Write(List<BackgroundSave> next) { CloudClient.WriteBackground(file, next); jobs = next; Fault = null; Signal(); }
    /// <summary>
    /// Hands Write a new list after a job object was changed in place.
    /// </summary>
    private void Persist() { Write(jobs.ToList()); }

    internal void Add(BackgroundSave job, string replace = null)
    {
        if (stopped || client.Current == null || client.Current.account != account) throw new InvalidOperationException(UiText.T("账号已变化，请重新打开表单。"));
        var old = jobs.FirstOrDefault(j => j.id == replace);
        // The replaced job may not be swapped out if its result could already exist on the server:
        // it is running, it holds a receipt, or it owns the client's pending request.
        if (old != null && (old == Active || old.receipt != null || (client.Pending != null && old.request != null && client.Pending.request_id == old.request.request_id)))
            throw new InvalidOperationException(UiText.T("请先核对这项保存的结果，再修改内容。"));
        // No two jobs may share a key; the job being replaced is left out of this check.
        if (jobs.Where(j => j.id != replace).Any(j => j.keys.Intersect(job.keys).Any()))
            throw new InvalidOperationException(UiText.T("这条记录还有未完成的后台保存。请从云端图标查看、重试或编辑原任务，避免覆盖。"));
        // A replacement is still allowed at 100 jobs, because it does not grow the list.
        if (jobs.Count >= 100 && old == null) throw new InvalidOperationException(UiText.T("后台任务较多，请先处理未完成的保存。"));
        // Keep the staged upload of the replaced job.
        if (old != null && job.upload == null) job.upload = old.upload;
        var next = jobs.Where(j => j.id != replace).ToList();
        next.Add(Json.Read<BackgroundSave>(Json.Write(job)));
        Write(next);
    }

    internal async Task<BackgroundSave> PrepareUpload(string source, string title, string notes, string kind, string id, string purpose, bool separate, CancellationToken cancel)
    {
        if (string.IsNullOrWhiteSpace(title) || title.Trim().Length > 200 || (notes ?? "").Length > 20000 ||
            (purpose ?? "").Length > 2000)
            throw new ArgumentException(UiText.T("请检查资料名称、说明和用途长度。"));
        source = System.IO.Path.GetFullPath(source.Trim());
        // Only an existing file without the reparse-point attribute is accepted.
        if (!File.Exists(source) || (File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) throw new ArgumentException(UiText.T("请选择可访问的普通文件。"));
        var job = new BackgroundSave { title = UiText.T("上传资料 · ") + title.Trim() };
        var staged = System.IO.Path.Combine(directory, job.id);
        Directory.CreateDirectory(staged);
        // The job id is fresh, so the target is new, and CreateNew below fails rather than
        // overwrite anything.
        var target = System.IO.Path.Combine(staged, Path.GetFileName(source));
        Preparing++;
        Signal();
        try
        {
            await Task.Run(() =>
            {
                using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, System.IO.FileShare.Read))
                using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, System.IO.FileShare.None))
                {
                    // 52428800 bytes is 50 × 1024 × 1024, the 50 MiB limit; it is checked after
                    // opening, so the partial target is removed by the catch.
                    if (input.Length > 52428800) throw new ArgumentException(UiText.T("单个文件最多 50 MiB。"));
                    var buffer = new byte[65536]; int read;
                    // Cancellation is checked after each 64 KiB read, before that chunk is
                    // written.
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { cancel.ThrowIfCancellationRequested(); output.Write(buffer, 0, read); }
                    // Flushes through to disk before the job refers to the copy.
                    output.Flush(true);
                }
            }, cancel);
            job.upload = new BackgroundUpload { path = target, title = title.Trim(), notes = notes ?? "", link_kind = kind, link_id = id, purpose = purpose ?? "", separate = separate };
            // The key holds the job id, so two uploads never clash in Add.
            job.keys = new[] { "upload|" + job.id };
            return job;
        }
        catch { if (File.Exists(target)) File.Delete(target); throw; }
        finally { Preparing--; Signal(); }
    }

    internal void Retry(string id)
    {
        // Any job not currently running goes back to queued, including conflict and unknown ones;
        // Pump must be called to pick it up.
        var job = jobs.FirstOrDefault(j => j.id == id); if (job == null || job == Active) return;
        job.state = "queued"; job.error = null; Persist();
    }

    /// <summary>
    /// Cancels only the upload step; completing the save and reading the snapshot do not use this
    /// token.
    /// </summary>
    internal void Pause() { var c = uploadCancel; if (c != null) c.Cancel(); }
    /// <summary>
    /// Stop cannot be undone: Add and Pump refuse to run afterwards.
    /// </summary>
    internal void Stop() { stopped = true; Pause(); }

    internal void Discard(string id)
    {
        var job = jobs.FirstOrDefault(j => j.id == id); if (job == null) return;
        if (job == Active || job.receipt != null || (client.Pending != null && job.request != null && client.Pending.request_id == job.request.request_id) || job.state == "unknown")
            throw new InvalidOperationException(UiText.T("这项操作结果尚未确认，需先核对，不能直接放弃。"));
        Write(jobs.Where(j => j.id != id).ToList());
        // Staged files are removed only after the job leaves the saved list.
        CleanStaged(job);
    }

    private void CleanStaged(BackgroundSave job)
    {
        if (job.upload == null) return;
        try
        {
            var folder = Path.GetFullPath(Path.Combine(directory, job.id));
            var file = Path.GetFullPath(job.upload.path);
            // Deletes only when the folder sits directly under the background directory and the
            // file directly under the folder.
            if (Path.GetDirectoryName(folder) != Path.GetFullPath(directory) || Path.GetDirectoryName(file) != folder) return;
            if (File.Exists(file)) File.Delete(file);
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        }
        catch { }
    }

    internal async Task Pump()
    {
        // The running flag keeps a second call from working the queue at the same time.
        if (running || stopped || client.Current == null || client.Current.account != account || !client.Connected || Fault != null) return;
        running = true;
        try
        {
            while (!stopped && client.Current != null && client.Current.account == account && client.Connected)
            {
                // While the client holds a pending request, only the job owning that request may
                // run, so that save finishes first.
                var job = jobs.FirstOrDefault(j => j.state == "queued" && (client.Pending == null || (j.request != null && j.request.request_id == client.Pending.request_id)));
                if (job == null || (client.Pending != null && (job.request == null || job.request.request_id != client.Pending.request_id))) break;
                Active = job;
                // "upload" marks a job whose staged file has not yet become a request.
                job.state = job.upload != null && job.request == null ? "upload" : "running";
                job.error = null; Persist();
                try
                {
                    if (job.upload != null && job.request == null)
                    {
                        var request = job.upload;
                        uploadCancel = new CancellationTokenSource();
                        var asset = await client.UploadAsset(request.path, request.title, request.notes, request.separate, new Progress<string>(), uploadCancel.Token);
                        var command = LedgerCommand.Make(asset, "save");
                        command.link_kind = request.link_kind; command.link_id = request.link_id; command.purpose = request.purpose; command.separate = request.separate;
                        // Using the job id as request id lets the pending check match this job.
                        // Persisting here means a restart sees a request and marks the job unknown
                        // instead of uploading again.
                        job.request = new PendingSave { request_id = job.id, ledger = command };
                        job.state = "running"; Persist();
                    }
                    // The receipt is kept, so a later retry reads back the result instead of
                    // saving again.
                    if (job.receipt == null) { job.receipt = await client.CompleteExactSave(job.request); Persist(); }
                    var snapshot = await client.ReadSnapshot(CancellationToken.None);
                    // For example, with receipt revision 12 and snapshot revision 11 this throws;
                    // because the receipt is set, the job becomes unknown and the loop stops.
                    if (snapshot.revision < job.receipt.revision) throw new CloudFailure(UiText.T("最新保存尚未读回，请稍后核对。"), true, false, false, 0);
                    if (!stopped && Confirmed != null) Confirmed(snapshot);
                    Write(jobs.Where(j => j.id != job.id).ToList()); LastCompleted = job.title; CleanStaged(job);
                    if (!stopped && Completed != null) Completed(job);
                }
                catch (Exception e)
                {
                    var cloud = e as CloudFailure;
                    // Cancel gives paused. A conflict failure gives conflict. Otherwise the job is
                    // failed only if no receipt or pending request shows the save may have landed;
                    // in every other case it is unknown.
                    job.state = e is OperationCanceledException ? "paused" : (cloud != null && cloud.Conflict ? "conflict" : (job.receipt == null && !(client.Pending != null && job.request != null && client.Pending.request_id == job.request.request_id) ? "failed" : "unknown"));
                    job.error = e is OperationCanceledException ? UiText.T("上传已暂停，可以从云端图标继续。") : e.Message;
                    try { Persist(); }
                    catch { Fault = UiText.T("后台恢复记录暂时无法更新，请检查磁盘空间后重新打开程序。"); }
                    if (!stopped && !(e is OperationCanceledException) && Failed != null) Failed(e);
                    // The loop moves on only if the outcome is settled. The failed job is no
                    // longer queued, so it is not picked again.
                    if (client.Pending != null || job.receipt != null || Fault != null) break;
                }
                finally { if (uploadCancel != null) { uploadCancel.Dispose(); uploadCancel = null; } Active = null; Signal(); }
            }
        }
        finally { running = false; Active = null; Signal(); }
    }
}
}
