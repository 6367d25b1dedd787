/*
 * Tracks the cloud requests now running so they can be shown, along with the time of the last
 * success and the last error. Begin gives each request a rising id and stores an item, then
 * returns an Operation handle. Through that handle the caller sets detail and progress, records
 * success or failure, and finally removes the item with Dispose. All state, including the state
 * changed through Operation, sits behind the single gate lock. Items hands out sorted copies so
 * that readers never touch live items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Misavex.Cloud {
/// <summary>
/// What a running request does; CloudActivity.Items lists higher values first.
/// </summary>
internal enum CloudActivityKind { Save, Connection, Upload, Download, Generation }
internal sealed class CloudActivityItem {
  internal long Id;
  internal CloudActivityKind Kind;
  internal string Title;
  internal string Detail;
  internal long? Bytes;
  internal long? Total;
  internal DateTime StartedUtc;
  /// <summary>
  /// A shallow copy is enough because every field is a value or a string.
  /// </summary>
  internal CloudActivityItem Copy() { return (CloudActivityItem)MemberwiseClone(); }
}
internal sealed class CloudActivity {
  private readonly object gate = new object();
  private readonly Dictionary<long, CloudActivityItem> active = new Dictionary<long, CloudActivityItem>();
  /// <summary>
  /// Starts at 0, so the first id is 1.
  /// </summary>
  private long sequence;
  private DateTime? lastContact;
  private string lastError;
  internal DateTime? LastContactUtc { get { lock (gate) return lastContact; } }
  internal string LastError { get { lock (gate) return lastError; } }
  /// <summary>
  /// Sorts Generation first and Save last, and ties keep the order in which requests started.
  /// </summary>
  internal CloudActivityItem[] Items { get { lock (gate) return active.Values.OrderByDescending(x => x.Kind).ThenBy(x => x.Id).Select(x => x.Copy()).ToArray(); } }
  internal Operation Begin(CloudActivityKind kind, string title) {
    long id;
    lock (gate) { id = ++sequence; active[id] = new CloudActivityItem { Id = id, Kind = kind, Title = title, StartedUtc = DateTime.UtcNow }; }
    return new Operation(this, id);
  }
  /// <summary>
  /// Begins an upload or download whose Cancellation follows cancel.
  /// </summary>
  internal Operation Start(string title, bool upload, CancellationToken cancel) {
    Operation operation = Begin(upload ? CloudActivityKind.Upload : CloudActivityKind.Download, title);
    operation.Cancellation = cancel;
    return operation;
  }
  internal Operation BeginRequest(string route) {
    // The title checks run in order, so a route containing both "command" and "snapshot" gets the
    // snapshot title but the Save kind. Only Save or Connection can come from here.
    bool save = route.Contains("command") || route.EndsWith("doto_save_task") || route.Contains("logout");
    string title = route.Contains("snapshot") ? UiText.T("获取最新数据") : route.Contains("revision") ? UiText.T("检查数据更新") : route.Contains("search") ? UiText.T("搜索云端记录") : route.Contains("reminder_poll") ? UiText.T("检查跨设备提醒") : route.Contains("file_transfer") ? UiText.T("核对文件传输") : save ? UiText.T("保存云端修改") : UiText.T("连接云端");
    return Begin(save ? CloudActivityKind.Save : CloudActivityKind.Connection, title);
  }
  internal sealed class Operation : IDisposable {
    private readonly CloudActivity owner;
    private readonly long id;
    private bool disposed;
    internal Operation(CloudActivity owner, long id) { this.owner = owner; this.id = id; }
    internal CancellationToken Cancellation { get; set; }
    internal void State(string detail) { Report(detail); }
    /// <summary>
    /// Keeps the current detail and shows bytes of total.
    /// </summary>
    internal void Completed(long bytes, long total) {
      string detail;
      // Reads the current detail under the lock so Report can write it back unchanged.
      lock (owner.gate) { CloudActivityItem item; detail = owner.active.TryGetValue(id, out item) ? item.Detail : null; }
      Report(detail, bytes, total);
    }
    /// <summary>
    /// Records the outcome and removes the item.
    /// </summary>
    internal void Complete(bool success) { if (success) Success(); Dispose(); }
    internal void Report(string detail, long? bytes = null, long? total = null) {
      lock (owner.gate) {
        CloudActivityItem item;
        // After Dispose the item is gone, so later reports are ignored.
        if (!owner.active.TryGetValue(id, out item)) return;
        item.Detail = detail;
        // A null total or one of 0 or less clears Total, and Bytes is then dropped. Otherwise
        // bytes is clamped to the range 0 to Total: bytes 150 of total 100 gives 100, and -5 gives
        // 0.
        item.Total = total > 0 ? total : null;
        item.Bytes = item.Total == null || bytes == null ? null : (long?)Math.Max(0, Math.Min(bytes.Value, item.Total.Value));
      }
    }
    internal void Success() { lock (owner.gate) { owner.lastContact = DateTime.UtcNow; owner.lastError = null; } }
    internal void Fail(Exception error) {
      // Cancellation leaves the previous error in place.
      if (error is OperationCanceledException) return;
      // A CloudFailure's message is shown as it is; any other exception is replaced by a general
      // message.
      lock (owner.gate) owner.lastError = error is CloudFailure ? error.Message : UiText.T("本次操作未完成，请检查当前表单。");
    }
    /// <summary>
    /// The disposed flag makes repeated Dispose calls harmless.
    /// </summary>
    public void Dispose() { lock (owner.gate) { if (disposed) return; disposed = true; owner.active.Remove(id); } }
  }
}
}
