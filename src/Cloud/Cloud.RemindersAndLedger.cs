using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Misavex.Cloud {
    /// <summary>
    /// Status summary for the cloud panel. Kind is one of attention, fetch, save, upload, offline
    /// or online, and Action is login, resolve, reconnect or null when there is nothing for the
    /// user to press.
    /// </summary>
    internal sealed class CloudStatusView {
        internal string Kind, Title, Detail, Action;
        internal CloudActivityItem[] Items;
        internal bool Active { get { return Kind == "fetch" || Kind == "save" || Kind == "upload"; } }
        /// <summary>
        /// The checks run in a fixed priority and the first match wins. Sign-in comes first. An
        /// unconfirmed save and a conflict follow, but only while not busy. Then the first activity
        /// item, busy, reading, offline or no snapshot, cache warning, last error, and finally
        /// online. For example, pending with busy true skips the first two attention cases and
        /// reports the running transfer instead.
        /// </summary>
        internal static CloudStatusView Select(bool signedIn, bool online, bool hasSnapshot, bool pending, bool busy, bool reading, bool conflict, CloudActivityItem[] items, string lastError, string cacheWarning) {
            CloudStatusView value = new CloudStatusView { Items = items };
            if (!signedIn) return value.Set("attention", UiText.T("未登录"), UiText.T("登录后可获取和保存云端数据。"), "login");
            if (pending && !busy) return value.Set("attention", UiText.T("保存结果尚未确认"), online ? UiText.T("你的输入已保留，请先核对保存结果。") : UiText.T("当前连接不可用。恢复连接后，请先核对保存结果。"), "resolve");
            if (conflict && !busy) return value.Set("attention", UiText.T("记录已在另一处更新"), UiText.T("请在当前表单比较版本，确认后再保存。"), null);
            CloudActivityItem active = items.FirstOrDefault();
            if (active != null) {
                // Upload wins outright. Otherwise busy or a Save item gives "save", because ||
                // binds tighter than ?:, so a Fetch item shown while busy is labelled as saving.
                string kind = active.Kind == CloudActivityKind.Upload ? "upload" : busy || active.Kind == CloudActivityKind.Save ? "save" : "fetch";
                return value.Set(kind, kind == "upload" ? UiText.T("正在上传") : kind == "save" ? UiText.T("正在保存") : UiText.T("正在获取"), active.Detail ?? active.Title, null);
            }
            if (busy) return value.Set("save", UiText.T("正在保存"), UiText.T("正在等待云端确认并核对最新数据。"), null);
            if (reading) return value.Set("fetch", UiText.T("正在获取"), UiText.T("正在读取云端最新内容。"), null);
            // Reaching here with a snapshot but no connection means the cache is shown read-only.
            // With no snapshot at all, the title says the cloud has never been reached. In both
            // cases lastError, when present, replaces the default detail.
            if (!online || !hasSnapshot) return value.Set("offline", hasSnapshot ? UiText.T("离线 · 缓存只读") : UiText.T("尚未连接云端"), lastError ?? UiText.T("暂时无法获取最新数据，请重新连接。"), "reconnect");
            if (!string.IsNullOrEmpty(cacheWarning)) return value.Set("attention", UiText.T("需要处理"), cacheWarning, "reconnect");
            if (!string.IsNullOrEmpty(lastError)) return value.Set("attention", UiText.T("本次操作未完成"), lastError, "reconnect");
            return value.Set("online", UiText.T("已连接云端"), UiText.T("当前没有传输中的操作。"), null);
        }
        /// <summary>
        /// Fills all four fields and returns the same instance, so each branch in Select can end in
        /// a single return.
        /// </summary>
        private CloudStatusView Set(string kind, string title, string detail, string action) { Kind = kind; Title = title; Detail = detail; Action = action; return this; }
    }

    internal sealed class CloudReminder {
        public string id, task_id, kind, due, state, snoozed;
        public long revision, version;
    }

    internal sealed class ReminderClaim {
        public string id;
        public long version;
    }

    internal sealed class ReminderPoll {
        public string account_id, server_time;
        public long revision;
        public bool enabled;
        public int lease_seconds;
        /// <summary>
        /// Starts as an empty array rather than null, so ValidClaims can filter it directly.
        /// </summary>
        public ReminderClaim[] claimed = new ReminderClaim[0];
        public string ServerTime, NextDueAt;
        public DateTimeOffset? WakeAtUtc;
    }

    internal sealed class ReminderCommand {
        public string action, at;
        public int minutes;
        public bool enabled;
        public bool? email_enabled;
        public long settings_version;
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public Dictionary<string, long> versions = new Dictionary<string, long>();
    }

    internal static class ReminderData {
        /// <summary>
        /// Returns null when the reminder part of the snapshot is acceptable, or a user-facing
        /// message otherwise. Schema 0 means the snapshot carries no reminder data and passes
        /// unchecked.
        /// </summary>
        internal static string Invalid(Snapshot s) {
            if (s.reminder_schema == 0) return null;
            if (s.reminder_schema != 1 || s.reminders == null || s.reminder_settings_version < 1) return UiText.T("云端提醒快照不完整。");
            // Rejects any record with a missing id or task, a revision or version below 1, an
            // unknown kind or state, or an unparsable due or snoozed time. Also rejects the set
            // when two records share an id, by comparing the distinct id count with the array
            // length.
            if (s.reminders.Any(r => r == null || string.IsNullOrEmpty(r.id) || string.IsNullOrEmpty(r.task_id) || r.revision < 1 || r.version < 1 || !new[] { "explicit", "follow" }.Contains(r.kind) || !new[] { "pending", "seen", "invalid" }.Contains(r.state) || !DateTimeOffset.TryParse(r.due, out DateTimeOffset stamp) || (r.snoozed != null && !DateTimeOffset.TryParse(r.snoozed, out stamp))) || s.reminders.Select(r => r.id).Distinct().Count() != s.reminders.Length) return UiText.T("云端提醒记录异常。");
            // Reminders in the invalid state are exempt. Every other reminder must point at an
            // open task whose schedule_revision equals the reminder's revision. Its kind must be
            // follow exactly when the task is waiting, and explicit otherwise.
            foreach (CloudReminder r in s.reminders.Where(r => r.state != "invalid")) {
                CloudTask task = s.tasks.FirstOrDefault(x => x.id == r.task_id);
                if (task == null || task.schedule_revision != r.revision || !new[] { "todo", "doing", "waiting" }.Contains(task.status) || r.kind != (task.status == "waiting" ? "follow" : "explicit")) return UiText.T("云端提醒与待办安排不一致。");
                string expected = task.status == "waiting" ? task.follow_at : task.reminder_at;
                // DateTimeOffset equality compares instants, so two strings with different offsets
                // that name the same moment count as matching.
                if (expected == null || DateTimeOffset.Parse(expected) != DateTimeOffset.Parse(r.due)) return UiText.T("云端提醒时间与待办安排不一致。");
            }
            return null;
        }
        /// <summary>
        /// Keeps only claims that still refer to a pending reminder at the same version whose
        /// effective time is at or before the server clock. The effective time is the snoozed time
        /// when set, else the due time. Example: due 09:00, snoozed to 09:30, server time 09:15
        /// drops the claim. A disabled poll yields no claims at all.
        /// </summary>
        internal static ReminderClaim[] ValidClaims(ReminderPoll p, Snapshot s) {
            if (!p.enabled) return new ReminderClaim[0];
            return p.claimed.Where(c => s.reminders.Any(r => r.id == c.id && r.version == c.version && r.state == "pending" && DateTimeOffset.Parse(r.snoozed ?? r.due) <= DateTimeOffset.Parse(p.server_time))).ToArray();
        }
    }

    /// <summary>
    /// Single-row SQLite store for the last snapshot and the UI preferences, called through the
    /// Windows system winsqlite3 library. The handle in db is owned by this object until Dispose.
    /// </summary>
    internal sealed class WorkspaceCache : IDisposable {
        private IntPtr db;
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_open_v2(byte[] path, out IntPtr db, int flags, IntPtr vfs);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_close_v2(IntPtr db);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int length, out IntPtr statement, IntPtr tail);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_step(IntPtr statement);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_finalize(IntPtr statement);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_bind_text(IntPtr statement, int index, byte[] value, int bytes, IntPtr destructor);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sqlite3_column_text(IntPtr statement, int index);
        /// <summary>
        /// SQLITE_TRANSIENT: tells SQLite to copy the bound bytes, so the managed array may be
        /// freed after the bind call returns.
        /// </summary>
        private static readonly IntPtr Transient = new IntPtr(-1);
        /// <summary>
        /// Appends a NUL so the byte array can be passed where SQLite expects a C string.
        /// </summary>
        private static byte[] Utf8(string value) { return Encoding.UTF8.GetBytes(value + "\0"); }
        /// <summary>
        /// Flags are 1 (read-only) or 2|4 (read-write plus create), since | binds tighter than ?:.
        /// SQLite may return a handle even when open fails, so Dispose runs before the throw.
        /// Read-only mode neither creates the folder nor the table.
        /// </summary>
        public WorkspaceCache(string path, bool readOnly = false) { if (!readOnly) Directory.CreateDirectory(Path.GetDirectoryName(path)); if (sqlite3_open_v2(Utf8(path), out db, readOnly ? 1 : 2 | 4, IntPtr.Zero) != 0) { Dispose(); throw new IOException(UiText.T("无法打开本机缓存。")); } if (!readOnly) Run("CREATE TABLE IF NOT EXISTS snapshot(id INTEGER PRIMARY KEY CHECK(id=1),payload TEXT NOT NULL)"); }
        private IntPtr Prepare(string sql) { IntPtr statement; if (sqlite3_prepare_v2(db, Utf8(sql), -1, out statement, IntPtr.Zero) != 0) throw new IOException(UiText.T("缓存操作失败。")); return statement; }
        /// <summary>
        /// Executes a statement that must finish with SQLITE_DONE (101) and always finalizes it.
        /// </summary>
        private void Run(string sql) { IntPtr s = Prepare(sql); try { if (sqlite3_step(s) != 101) throw new IOException(UiText.T("缓存操作失败。")); } finally { sqlite3_finalize(s); } }
        /// <summary>
        /// Serializes before opening the transaction so a serialization error leaves the database
        /// untouched. BEGIN IMMEDIATE takes the write lock up front. On any failure a rollback is
        /// attempted, its own error is ignored, and the original exception propagates.
        /// </summary>
        public void Put(Snapshot value) {
            string text = Json.Write(value);
            Run("BEGIN IMMEDIATE");
            try {
                // The CHECK(id=1) constraint keeps one row, and INSERT OR REPLACE overwrites it,
                // so only the newest snapshot is kept.
                IntPtr s = Prepare("INSERT OR REPLACE INTO snapshot(id,payload) VALUES(1,?)");
                try {
                    // The byte count excludes the trailing NUL that Utf8 adds.
                    if (sqlite3_bind_text(s, 1, Utf8(text), Encoding.UTF8.GetByteCount(text), Transient) != 0 || sqlite3_step(s) != 101) throw new IOException(UiText.T("缓存写入失败。"));
                }
                finally { sqlite3_finalize(s); }
                Run("COMMIT");
            }
            catch {
                try { Run("ROLLBACK"); } catch { }
                throw;
            }
        }
        /// <summary>
        /// Returns null when no row exists (step does not give SQLITE_ROW, 100). The column text is
        /// scanned to its NUL terminator and copied out before finalize, because the pointer is
        /// invalid afterwards.
        /// </summary>
        public Snapshot Get() { IntPtr s = Prepare("SELECT payload FROM snapshot WHERE id=1"); try { if (sqlite3_step(s) != 100) return null; IntPtr p = sqlite3_column_text(s, 0); int n = 0; while (Marshal.ReadByte(p, n) != 0) n++; byte[] b = new byte[n]; Marshal.Copy(p, b, 0, n); return Json.Read<Snapshot>(Encoding.UTF8.GetString(b)); } finally { sqlite3_finalize(s); } }
        /// <summary>
        /// Creates its table on first use and writes without an explicit transaction, unlike Put.
        /// </summary>
        internal void PutUiPreferences(UiPreferences value) {
            Run("CREATE TABLE IF NOT EXISTS ui_preferences(id INTEGER PRIMARY KEY CHECK(id=1),payload TEXT NOT NULL)");
            string text = Json.Write(value);
            IntPtr s = Prepare("INSERT OR REPLACE INTO ui_preferences(id,payload) VALUES(1,?)");
            try { if (sqlite3_bind_text(s, 1, Utf8(text), Encoding.UTF8.GetByteCount(text), Transient) != 0 || sqlite3_step(s) != 101) throw new IOException("UI preference cache write failed"); } finally { sqlite3_finalize(s); }
        }
        internal UiPreferences GetUiPreferences() {
            IntPtr s = Prepare("SELECT payload FROM ui_preferences WHERE id=1");
            try { if (sqlite3_step(s) != 100) return null; IntPtr p = sqlite3_column_text(s,0); int n=0; while (Marshal.ReadByte(p,n) != 0) n++; byte[] b=new byte[n]; Marshal.Copy(p,b,0,n); return Json.Read<UiPreferences>(Encoding.UTF8.GetString(b)); } finally { sqlite3_finalize(s); }
        }
        /// <summary>
        /// Zeroing the handle makes repeated calls harmless.
        /// </summary>
        public void Dispose() { if (db != IntPtr.Zero) { sqlite3_close_v2(db); db = IntPtr.Zero; } }
    }

    internal sealed class LedgerEntry {
        public string kind;
        public Dictionary<string, object> body;
        /// <summary>
        /// Turns the loosely typed body into the concrete record type named by kind, throwing on an
        /// unknown kind.
        /// </summary>
        public LedgerRecord Record() { return LedgerData.Read(kind, body); }
    }
    internal sealed class LedgerCommand {
        public string kind, action = "save", link_kind, link_id, purpose;
        public long expected_version;
        public bool separate;
        public Dictionary<string, object> body;
        /// <summary>
        /// Round-trips the record through JSON so body holds the same field names the record
        /// serializes to. The record's current Version becomes the version the server is expected
        /// to find.
        /// </summary>
        public static LedgerCommand Make(LedgerRecord r, string action = "save") { return new LedgerCommand { kind = LedgerData.Kind(r), action = action, expected_version = r.Version, body = Json.Read<Dictionary<string, object>>(Json.Write(r)) }; }
    }
    internal static class LedgerData {
        /// <summary>
        /// Only local drafts are touched. The existing device is kept when the stored asset is also
        /// local at the same Location, compared case-insensitively. Otherwise the given device is
        /// assigned.
        /// </summary>
        internal static void BindLocalDevice(Asset draft, Asset current, string device) { if (draft.Source == "local") draft.SourceDevice = current != null && current.Source == "local" && string.Equals(current.Location, draft.Location, StringComparison.OrdinalIgnoreCase) ? current.SourceDevice : device; }
        internal static readonly string[] Kinds = new[] { "assets", "contracts", "budgets", "quotes", "decisions", "payments", "refunds" };
        /// <summary>
        /// Accepts a save result only if it echoes the command id taken from body["Id"] and the
        /// same kind. Any exception, such as a missing key or an unknown kind, counts as rejection.
        /// </summary>
        internal static bool ValidReceipt(LedgerCommand command, SaveResult result) {
            try {
                if (result.ledger == null || result.command_id != (string)command.body["Id"] || result.kind != command.kind) return false;
                LedgerRecord saved = Read(result.kind, result.ledger), submitted = Read(command.kind, command.body);
                // Same record: the server must have bumped the version by exactly one, e.g.
                // expected 3 requires saved 4.
                if (saved.Id == submitted.Id) return saved.Version == command.expected_version + 1;
                Asset a = submitted as Asset, b = saved as Asset;
                // A different id is accepted only for a first save, not marked separate, of a
                // managed asset. The server must have answered with an existing managed asset of
                // equal Hash and Size.
                return command.action == "save" && command.expected_version == 0 && !command.separate && a != null && b != null && a.Source == "managed" && b.Source == "managed" && a.Hash == b.Hash && a.Size == b.Size && b.Version > 0;
            }
            catch { return false; }
        }
        internal static string Kind(LedgerRecord r) {
            if (r is Asset) return "assets";
            if (r is Contract) return "contracts";
            if (r is Budget) return "budgets";
            if (r is Quote) return "quotes";
            if (r is Decision) return "decisions";
            if (r is Payment) return "payments";
            if (r is Refund) return "refunds";
            throw new ArgumentException("未知资料或费用类型。");
        }
        /// <summary>
        /// Serializes body and parses it back as the type for kind, so body can be a dictionary or
        /// any object with matching fields.
        /// </summary>
        internal static LedgerRecord Read(string kind, object body) {
            string text = Json.Write(body);
            switch (kind) {
                case "assets": return Json.Read<Asset>(text);
                case "contracts": return Json.Read<Contract>(text);
                case "budgets": return Json.Read<Budget>(text);
                case "quotes": return Json.Read<Quote>(text);
                case "decisions": return Json.Read<Decision>(text);
                case "payments": return Json.Read<Payment>(text);
                case "refunds": return Json.Read<Refund>(text);
                default: throw new ArgumentException("未知资料或费用类型。");
            }
        }
        /// <summary>
        /// Returns null when the ledger part of the snapshot is usable, or a message otherwise. Any
        /// exception while reading, such as an unknown kind, yields the distinct message saying the
        /// old cache is kept.
        /// </summary>
        internal static string Invalid(Snapshot s) {
            try {
                if (s.ledger == null || s.ledger_history == null || s.asset_links == null) return "云端资料响应不完整。";
                HashSet<string> keys = new HashSet<string>();
                foreach (LedgerEntry entry in s.ledger) {
                    LedgerRecord r = entry.Record();
                    // Uniqueness is per kind plus id, so the same id may appear under two
                    // different kinds.
                    if (string.IsNullOrWhiteSpace(r.Id) || r.Version < 1 || r.Files == null || !keys.Add(entry.kind + "|" + r.Id)) return "云端资料版本不完整。";
                }
                // History entries are not checked for ids or duplicates, only for a positive
                // version and a non-null file list.
                foreach (LedgerEntry entry in s.ledger_history) { LedgerRecord r = entry.Record(); if (r.Version < 1 || r.Files == null) return "资料历史不完整。"; }
                return null;
            }
            catch { return "云端资料响应不完整，已保留原缓存。"; }
        }
    }

    /// <summary>
    /// Plain data record with no behaviour in this file.
    /// </summary>
    internal sealed class FileTransfer {
        public string id, asset_id, object_path, sha256, state, created_at;
        public long size;
    }
    internal sealed class UploadTicket {
        public string id, asset_id, path, sha256, ext, tus_url;
        public long size;
    }
}
