// Stand-in for the workspace functions of the cloud backend (rest/v1/rpc/doto_*): one account's
// records with versions and history, the account revision, the work, ledger and reminder commands
// with their stored receipts, reminders derived from tasks, the reminder poll and the UI language.
// The rules mirror the client's own offline rules (src/TaskStore.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Misavex.StandIn {
sealed partial class Workspace {
  internal readonly string AccountId;
  internal long Revision;
  Dictionary<string,Dictionary<string,object>> records = new Dictionary<string,Dictionary<string,object>>();
  List<Dictionary<string,object>> history = new List<Dictionary<string,object>>(), reminders = new List<Dictionary<string,object>>();
  Dictionary<string,Dictionary<string,object>> ledger = new Dictionary<string,Dictionary<string,object>>();
  List<Dictionary<string,object>> ledgerHistory = new List<Dictionary<string,object>>(), links = new List<Dictionary<string,object>>();
  bool popups = true, mail; long settingsVersion = 1;
  string language = "system"; long languageVersion;
  readonly Dictionary<string,string> receipts = new Dictionary<string,string>();
  readonly Dictionary<string,Tuple<string,DateTime>> leases = new Dictionary<string,Tuple<string,DateTime>>();
  internal readonly Dictionary<string,byte[]> Objects = new Dictionary<string,byte[]>();
  internal readonly Dictionary<string,Dictionary<string,object>> Transfers = new Dictionary<string,Dictionary<string,object>>();
  internal readonly AssistantSpace Assistant = new AssistantSpace();

  static readonly string[] TaskStatus = { "todo", "doing", "waiting", "completed", "cancelled" };
  static readonly Dictionary<string,string[]> Fields = new Dictionary<string,string[]> {
    { "task", "title notes status planned_date planned_time planned_minutes due_date due_time owner matter_id direct_project_id origin_meeting_id participants waiting_person follow_at reminder_at cancel_reason".Split(' ') },
    { "person", "title notes status is_self organization department role phone email avatar_jpeg".Split(' ') },
    { "project", "title notes status owner due_date followed".Split(' ') },
    { "matter", "title notes status owner due_date due_time project_id phase participants followed".Split(' ') },
    { "meeting", "title notes status start_at end_at location agenda discussion minutes decisions cancel_reason project_id attendees matter_ids task_ids calendar_task_id".Split(' ') },
    { "followup", "title notes status task_id person_id person_name occurred_at recorded_at outcome next_at reverted_at".Split(' ') } };
  /// <summary>Keys the client reads into non-nullable members: a JSON null there would fail its parse.</summary>
  static readonly HashSet<string> NonNull = new HashSet<string>("version schedule_revision planned_minutes is_self followed deleted participants attendees matter_ids task_ids revision Version Size Files Amount QuoteVersion Invalid Voided Lines".Split(' '));
  internal static readonly string[] LedgerKinds = { "assets", "contracts", "budgets", "quotes", "decisions", "payments", "refunds" };

  internal Workspace(string account, string name, string email) {
    AccountId = account;
    string now = J.Now();
    Put(new Dictionary<string,object> { { "kind", "person" }, { "id", "self" }, { "title", name }, { "is_self", true }, { "email", email }, { "version", 1L }, { "created_at", now }, { "updated_at", now } }, null, now);
  }

  // ---- records ----
  Dictionary<string,object> Get(string kind, string id) { Dictionary<string,object> r; return id != null && records.TryGetValue(kind + "|" + id, out r) ? r : null; }
  IEnumerable<Dictionary<string,object>> Of(string kind) { return records.Values.Where(r => J.S(r, "kind") == kind); }
  /// <summary>Stores a changed record and appends its version to the history.</summary>
  void Put(Dictionary<string,object> r, string reason, string now) {
    records[J.S(r, "kind") + "|" + J.S(r, "id")] = r;
    history.Add(new Dictionary<string,object> { { "kind", J.S(r, "kind") }, { "id", J.S(r, "id") }, { "version", J.L(r, "version") }, { "recorded_at", now }, { "reason", reason }, { "snapshot", J.Copy(r) } });
  }
  /// <summary>A record as the client reads it: a copy without nulls in its non-nullable members.</summary>
  static Dictionary<string,object> Out(Dictionary<string,object> r) {
    var copy = J.Copy(r);
    foreach (var key in copy.Keys.ToList()) if (copy[key] == null && NonNull.Contains(key)) copy.Remove(key);
    return copy;
  }
  static bool Active(Dictionary<string,object> r) { string s = J.S(r, "status"); return J.S(r, "kind") == "task" ? s == "todo" || s == "doing" || s == "waiting" : s == "active"; }
  void Need(string kind, string id) { if (id != null && Get(kind, id) == null) throw HttpError.Code("DOTO_REFERENCE_MISSING"); }
  static string Text(Dictionary<string,object> r, string key) { string value = J.S(r, key); return string.IsNullOrWhiteSpace(value) ? null : value; }

  /// <summary>
  /// A command under its request id: a repeat returns the stored receipt and changes nothing; a
  /// failed command leaves the workspace as it was.
  /// </summary>
  internal Dictionary<string,object> Receipt(string requestId, Func<Dictionary<string,object>> apply) {
    Guid parsed; if (requestId == null || !Guid.TryParse(requestId, out parsed)) throw HttpError.Code("DOTO_INVALID_INPUT");
    string stored; if (receipts.TryGetValue(requestId, out stored)) return J.Obj(stored);
    string before = J.Write(State());
    Dictionary<string,object> result;
    try { result = apply(); } catch { Load(J.Obj(before)); throw; }
    Revision++;
    result["request_id"] = requestId; result["revision"] = Revision;
    receipts[requestId] = J.Write(result);
    return result;
  }
  Dictionary<string,object> State() {
    return new Dictionary<string,object> { { "records", records }, { "history", history }, { "reminders", reminders }, { "ledger", ledger }, { "ledger_history", ledgerHistory }, { "links", links }, { "popups", popups }, { "mail", mail }, { "settings", settingsVersion } };
  }
  void Load(Dictionary<string,object> s) {
    Func<string,List<Dictionary<string,object>>> list = key => ((object[])s[key]).Cast<Dictionary<string,object>>().ToList();
    Func<string,Dictionary<string,Dictionary<string,object>>> map = key => J.M(s, key).ToDictionary(p => p.Key, p => (Dictionary<string,object>)p.Value);
    records = map("records"); ledger = map("ledger"); history = list("history"); reminders = list("reminders"); ledgerHistory = list("ledger_history"); links = list("links");
    popups = J.B(s, "popups"); mail = J.B(s, "mail"); settingsVersion = J.L(s, "settings");
  }

  internal Dictionary<string,object> Snapshot() {
    var alive = new HashSet<string>(records.Keys);
    return new Dictionary<string,object> {
      { "account_id", AccountId }, { "server_time", DateTimeOffset.UtcNow.ToString("o") }, { "revision", Revision },
      { "schema_version", 1 }, { "reminder_schema", 1 }, { "notification_schema", 1 },
      { "reminder_settings_version", settingsVersion }, { "reminder_email", mail }, { "reminder_popups", popups },
      { "tasks", Of("task").Select(Out).ToArray() },
      { "records", records.Values.Where(r => J.S(r, "kind") != "task").Select(Out).ToArray() },
      { "history", history.Where(h => alive.Contains(J.S(h, "kind") + "|" + J.S(h, "id"))).Select(h => { var c = J.Copy(h); c["snapshot"] = Out(J.M(h, "snapshot")); return c; }).ToArray() },
      { "reminders", reminders.Select(J.Copy).ToArray() },
      { "ledger", ledger.Values.Select(Out).ToArray() }, { "ledger_history", ledgerHistory.Select(Out).ToArray() },
      { "asset_links", links.Select(J.Copy).ToArray() }, { "import_legacy", new Dictionary<string,object>() } };
  }

  // ---- doto_work_command ----
  internal Dictionary<string,object> Work(Dictionary<string,object> command) {
    string kind = J.S(command, "kind"), action = J.S(command, "action") ?? "save", now = J.Now();
    var record = J.M(command, "record"); string id = J.S(record, "id");
    if (record == null || string.IsNullOrWhiteSpace(id) || !Fields.ContainsKey(kind)) throw HttpError.Code("DOTO_INVALID_INPUT");
    long expected = J.L(command, "expected_version");
    var result = new Dictionary<string,object> { { "kind", kind } };
    Dictionary<string,object> saved;
    switch (action) {
      case "save": case "progress":
        if (action == "progress") Parent("task", J.S(command, "parent_id"), command);
        if (kind == "followup") throw HttpError.Code("DOTO_HISTORY_IMMUTABLE");
        saved = Save(kind, record, expected, now); break;
      case "delete": saved = Delete(kind, id, expected); break;
      case "follow": saved = Follow(record, expected, Parent("task", J.S(command, "parent_id"), command), now, result); break;
      case "correct": {
        var old = Get("followup", id); if (kind != "followup" || old == null || J.L(old, "version") != expected) throw HttpError.Conflict();
        string reason = Text(command, "reason"); if (reason == null) throw HttpError.Code("DOTO_REASON_REQUIRED");
        if (Text(record, "notes") == null) throw HttpError.Code("DOTO_FOLLOW_INVALID");
        saved = J.Copy(old); saved["notes"] = J.S(record, "notes"); saved["version"] = expected + 1; saved["updated_at"] = now; Put(saved, reason, now); break;
      }
      case "task_meeting": {
        var meeting = J.M(record, "new_meeting"); if (kind != "task" || meeting == null) throw HttpError.Code("DOTO_INVALID_INPUT");
        saved = Save("task", record, expected, now);
        meeting = J.Copy(meeting); meeting["task_ids"] = new object[] { id }; meeting["calendar_task_id"] = id;
        result["related_meetings"] = new[] { Out(Save("meeting", meeting, 0, now)) }; break;
      }
      case "meeting_task": {
        var meeting = Parent("meeting", J.S(command, "parent_id"), command);
        if (kind != "task" || expected != 0) throw HttpError.Conflict();
        if (J.S(meeting, "status") == "cancelled") throw HttpError.Code("DOTO_MEETING_CLOSED");
        var draft = J.Copy(record); draft["origin_meeting_id"] = J.S(meeting, "id");
        saved = Save("task", draft, 0, now, true);
        var changed = J.Copy(meeting); changed["task_ids"] = J.A(meeting, "task_ids").Concat(new[] { id }).Distinct().ToArray();
        changed["version"] = J.L(meeting, "version") + 1; changed["updated_at"] = now; Put(changed, null, now); break;
      }
      case "reschedule": saved = Reschedule(kind, record, expected, now, result); break;
      default: throw HttpError.Code("DOTO_INVALID_INPUT");
    }
    result["record"] = Out(saved);
    if (kind == "task" && action != "delete") result["task"] = Out(saved);
    return result;
  }

  Dictionary<string,object> Parent(string kind, string id, Dictionary<string,object> command) {
    var parent = Get(kind, id);
    if (parent == null || J.Get(command, "parent_version") == null || J.L(parent, "version") != J.L(command, "parent_version")) throw HttpError.Conflict();
    return parent;
  }

  /// <summary>Creates (expected 0) or updates a record: the sent fields overlay the stored ones.</summary>
  Dictionary<string,object> Save(string kind, Dictionary<string,object> sent, long expected, string now, bool fromMeeting = false) {
    string id = J.S(sent, "id"); var old = Get(kind, id);
    if (old == null ? expected != 0 : J.L(old, "version") != expected) throw HttpError.Conflict();
    var r = old == null ? new Dictionary<string,object> { { "kind", kind }, { "id", id }, { "created_at", now } } : J.Copy(old);
    foreach (string field in Fields[kind]) if (sent.ContainsKey(field)) r[field] = sent[field];
    if (Text(r, "title") == null) throw HttpError.Code("DOTO_INVALID_INPUT");
    switch (kind) {
      case "task": TaskRules(r, old, now, fromMeeting); break;
      case "person":
        if (J.B(r, "is_self") != (id == "self")) throw HttpError.Code("DOTO_SELF_PROTECTED");
        r["is_self"] = id == "self";
        if (Text(r, "email") != null) { try { if (new System.Net.Mail.MailAddress(J.S(r, "email").Trim()).Address != J.S(r, "email").Trim()) throw new FormatException(); } catch (FormatException) { throw HttpError.Code("DOTO_EMAIL_INVALID"); } }
        break;
      case "project": case "matter": {
        string status = J.S(r, "status") ?? "active"; if (status != "active" && status != "completed") throw HttpError.Code("DOTO_INVALID_INPUT");
        r["status"] = status; r["followed"] = J.B(r, "followed"); Need("person", J.S(r, "owner"));
        bool ending = status == "completed" && (old == null || J.S(old, "status") != "completed");
        if (kind == "matter") {
          Need("project", J.S(r, "project_id")); Participants(r);
          if (ending && Of("task").Any(t => J.S(t, "matter_id") == id && Active(t))) throw HttpError.Code("DOTO_UNFINISHED_CHILDREN");
          var project = Get("project", J.S(r, "project_id"));
          if (status == "active" && project != null && !Active(project) && (old == null || J.S(old, "status") != "active" || J.S(old, "project_id") != J.S(r, "project_id"))) throw HttpError.Code("DOTO_PARENT_CLOSED");
        } else if (ending && (Of("matter").Any(m => J.S(m, "project_id") == id && Active(m)) || Of("task").Any(t => J.S(t, "direct_project_id") == id && Active(t)))) throw HttpError.Code("DOTO_UNFINISHED_CHILDREN");
        r["completed_at"] = status == "completed" ? (old != null && J.S(old, "status") == "completed" ? J.S(old, "completed_at") : now) : null;
        break;
      }
      case "meeting": {
        string status = J.S(r, "status") ?? "planned"; if (!new[] { "planned", "recorded", "cancelled" }.Contains(status)) throw HttpError.Code("DOTO_INVALID_INPUT");
        r["status"] = status;
        var start = J.Time(J.S(r, "start_at")); var end = J.Time(J.S(r, "end_at"));
        if (start != null && end != null && end < start) throw HttpError.Code("DOTO_MEETING_TIME");
        string[] attendees = J.A(r, "attendees"), matters = J.A(r, "matter_ids"), tasks = J.A(r, "task_ids");
        foreach (string p in attendees) Need("person", p); foreach (string m in matters) Need("matter", m); foreach (string t in tasks) Need("task", t);
        Need("project", J.S(r, "project_id"));
        r["attendees"] = attendees.Distinct().ToArray(); r["matter_ids"] = matters.Distinct().ToArray(); r["task_ids"] = tasks.Distinct().ToArray();
        // Unlinking the calendar task also clears the calendar link.
        if (J.S(r, "calendar_task_id") != null && !tasks.Contains(J.S(r, "calendar_task_id"))) r["calendar_task_id"] = null;
        break;
      }
    }
    r["version"] = expected + 1; r["updated_at"] = now;
    Put(r, null, now);
    return r;
  }

  void Participants(Dictionary<string,object> r) {
    var participants = J.M(r, "participants") ?? new Dictionary<string,object>();
    foreach (var p in participants) { Need("person", p.Key); if (p.Key == J.S(r, "owner") || (J.S(participants, p.Key) ?? "").Length > 200) throw HttpError.Code("DOTO_INVALID_PARTICIPANT"); }
    r["participants"] = participants;
  }

  void TaskRules(Dictionary<string,object> r, Dictionary<string,object> old, string now, bool fromMeeting) {
    string status = J.S(r, "status") ?? "todo"; if (!TaskStatus.Contains(status)) throw HttpError.Code("DOTO_INVALID_INPUT");
    r["status"] = status; r["owner"] = J.S(r, "owner") ?? "self"; Need("person", J.S(r, "owner")); Participants(r);
    r["planned_minutes"] = J.L(r, "planned_minutes");
    if ((J.S(r, "planned_time") != null && J.S(r, "planned_date") == null) || (J.S(r, "due_time") != null && J.S(r, "due_date") == null)) throw HttpError.Code("DOTO_INVALID_SCHEDULE");
    if (J.S(r, "planned_date") != null && J.S(r, "due_date") != null && string.CompareOrdinal(J.S(r, "due_date") + " " + (J.S(r, "due_time") ?? "23:59"), J.S(r, "planned_date") + " " + (J.S(r, "planned_time") ?? "00:00")) < 0) throw HttpError.Code("DOTO_INVALID_SCHEDULE");
    if (status == "waiting") { if (J.S(r, "waiting_person") == null || J.Time(J.S(r, "follow_at")) == null) throw HttpError.Code("DOTO_WAITING_REQUIRED"); Need("person", J.S(r, "waiting_person")); }
    else { r["waiting_person"] = null; r["follow_at"] = null; }
    if (J.S(r, "reminder_at") != null && J.Time(J.S(r, "reminder_at")) == null) throw HttpError.Code("DOTO_INVALID_INPUT");
    if (status == "cancelled" && Text(r, "cancel_reason") == null) throw HttpError.Code("DOTO_REASON_REQUIRED");
    string before = old == null ? null : J.S(old, "status");
    if ((before == "completed" && status == "cancelled") || (before == "cancelled" && status == "completed")) throw HttpError.Code("DOTO_REOPEN_FIRST");
    bool active = Active(r);
    if (J.S(r, "matter_id") != null && J.S(r, "direct_project_id") != null) throw HttpError.Code("DOTO_PROJECT_EXCLUSIVE");
    Need("matter", J.S(r, "matter_id")); Need("project", J.S(r, "direct_project_id"));
    var matter = Get("matter", J.S(r, "matter_id"));
    var project = Get("project", matter != null ? J.S(matter, "project_id") : J.S(r, "direct_project_id"));
    if (active && ((matter != null && !Active(matter)) || (project != null && !Active(project)))) throw HttpError.Code("DOTO_PARENT_CLOSED");
    if (old != null ? J.S(old, "origin_meeting_id") != J.S(r, "origin_meeting_id") : (J.S(r, "origin_meeting_id") != null && !fromMeeting)) throw HttpError.Code("DOTO_ORIGIN_IMMUTABLE");
    bool schedule = old == null || before != status || J.S(old, "waiting_person") != J.S(r, "waiting_person") || J.S(old, "follow_at") != J.S(r, "follow_at") || J.S(old, "reminder_at") != J.S(r, "reminder_at");
    if (old != null && Active(old) && !active) { r["previous_status"] = before; r["previous_waiting"] = J.S(old, "waiting_person"); r["previous_follow"] = J.S(old, "follow_at"); }
    long revision = old == null ? 1 : J.L(old, "schedule_revision", 1) + (schedule ? 1 : 0); r["schedule_revision"] = revision;
    r["completed_at"] = status == "completed" ? (before == "completed" ? J.S(old, "completed_at") : now) : null;
    r["cancelled_at"] = status == "cancelled" ? (before == "cancelled" ? J.S(old, "cancelled_at") : now) : null;
    // Reopening a completed task reverts the received follow-ups that ended it.
    if (before == "completed" && active)
      foreach (var f in Of("followup").Where(f => J.S(f, "task_id") == J.S(r, "id") && J.S(f, "outcome") == "received" && J.S(f, "reverted_at") == null).ToList()) {
        var changed = J.Copy(f); changed["reverted_at"] = now; changed["version"] = J.L(f, "version") + 1; changed["updated_at"] = now; Put(changed, null, now);
      }
    if (schedule) Derive(J.S(r, "id"), active ? r : null, revision);
  }

  /// <summary>
  /// Reminders follow the task's schedule: the old ones become invalid, and an active task with a
  /// follow or reminder time gets one pending reminder for its new schedule revision.
  /// </summary>
  void Derive(string task, Dictionary<string,object> r, long revision) {
    foreach (var old in reminders.Where(x => J.S(x, "task_id") == task && J.S(x, "state") != "invalid")) { old["state"] = "invalid"; old["version"] = J.L(old, "version") + 1; leases.Remove(J.S(old, "id")); }
    if (r == null) return;
    bool waiting = J.S(r, "status") == "waiting"; string due = waiting ? J.S(r, "follow_at") : J.S(r, "reminder_at");
    if (due == null) return;
    reminders.Add(new Dictionary<string,object> { { "id", Guid.NewGuid().ToString("N") }, { "task_id", task }, { "revision", revision }, { "version", 1L }, { "kind", waiting ? "follow" : "explicit" }, { "due", due }, { "state", "pending" }, { "snoozed", null } });
  }

  Dictionary<string,object> Delete(string kind, string id, long expected) {
    var old = Get(kind, id);
    if (old == null || expected < 1 || J.L(old, "version") != expected) throw HttpError.Conflict();
    Func<Dictionary<string,object>,string,bool> has = (r, key) => J.A(r, key).Contains(id);
    bool referenced = links.Any(l => J.S(l, "RecordId") == id && (J.S(l, "Kind") ?? "").TrimEnd('s') == kind);
    switch (kind) {
      case "task":
        referenced |= J.S(old, "origin_meeting_id") != null || Of("meeting").Any(m => has(m, "task_ids")) || Of("followup").Any(f => J.S(f, "task_id") == id) || !Active(old)
          || history.Where(h => J.S(h, "kind") == "task" && J.S(h, "id") == id).Select(h => J.S(J.M(h, "snapshot"), "status")).Distinct().Count() > 1;
        break;
      case "person":
        if (id == "self") throw HttpError.Code("DOTO_SELF_PROTECTED");
        referenced |= records.Values.Any(r => J.S(r, "owner") == id || J.S(r, "waiting_person") == id || J.S(r, "previous_waiting") == id || J.S(r, "person_id") == id || has(r, "attendees") || (J.M(r, "participants") ?? new Dictionary<string,object>()).ContainsKey(id));
        break;
      case "matter": referenced |= Of("task").Any(t => J.S(t, "matter_id") == id) || Of("meeting").Any(m => has(m, "matter_ids")); break;
      case "project": referenced |= records.Values.Any(r => J.S(r, "project_id") == id || J.S(r, "direct_project_id") == id); break;
      case "meeting": referenced |= J.S(old, "status") != "planned" || J.A(old, "task_ids").Any() || Of("task").Any(t => J.S(t, "origin_meeting_id") == id); break;
      case "followup": throw HttpError.Code("DOTO_HISTORY_IMMUTABLE");
    }
    if (referenced) throw HttpError.Code("DOTO_REFERENCED");
    records.Remove(kind + "|" + id);
    if (kind == "task") Derive(id, null, 0);
    var gone = J.Copy(old); gone["deleted"] = true; return gone;
  }

  Dictionary<string,object> Follow(Dictionary<string,object> sent, long expected, Dictionary<string,object> task, string now, Dictionary<string,object> result) {
    string id = J.S(sent, "id");
    if (expected != 0 || Get("followup", id) != null) throw HttpError.Conflict();
    if (J.S(task, "status") != "waiting") throw HttpError.Code("DOTO_NOT_WAITING");
    bool received = J.S(sent, "outcome") == "received";
    var occurred = J.Time(J.S(sent, "occurred_at")); var next = J.Time(J.S(sent, "next_at"));
    if (Text(sent, "notes") == null || occurred == null || occurred > DateTimeOffset.UtcNow.AddMinutes(1) || (!received && (next == null || next <= occurred)) || (!received && J.S(sent, "outcome") != "continue_waiting")) throw HttpError.Code("DOTO_FOLLOW_INVALID");
    var person = Get("person", J.S(task, "waiting_person"));
    var follow = new Dictionary<string,object> { { "kind", "followup" }, { "id", id }, { "title", J.S(sent, "title") ?? "联系记录" }, { "notes", J.S(sent, "notes") }, { "task_id", J.S(task, "id") },
      { "person_id", J.S(task, "waiting_person") }, { "person_name", person == null ? "" : J.S(person, "title") }, { "occurred_at", J.S(sent, "occurred_at") }, { "recorded_at", now },
      { "outcome", received ? "received" : "continue_waiting" }, { "next_at", received ? null : J.S(sent, "next_at") }, { "reverted_at", null }, { "version", 1L }, { "created_at", now }, { "updated_at", now } };
    Put(follow, null, now);
    // A received reply completes the task; otherwise it keeps waiting until the next time.
    var changed = J.Copy(task); changed["status"] = received ? "completed" : "waiting"; changed["follow_at"] = received ? null : J.S(sent, "next_at");
    TaskRules(changed, task, now, false); changed["version"] = J.L(task, "version") + 1; changed["updated_at"] = now; Put(changed, null, now);
    result["task"] = Out(changed);
    return follow;
  }

  Dictionary<string,object> Reschedule(string kind, Dictionary<string,object> sent, long expected, string now, Dictionary<string,object> result) {
    string id = J.S(sent, "id"); var old = Get(kind, id);
    if (old == null || J.L(old, "version") != expected || (kind != "task" && kind != "meeting")) throw HttpError.Conflict();
    var r = J.Copy(old); var moved = new List<Dictionary<string,object>>();
    if (kind == "task") {
      var expectedMeetings = J.M(sent, "linked_meeting_versions") ?? new Dictionary<string,object>();
      var linked = Of("meeting").Where(m => J.S(m, "calendar_task_id") == id && J.A(m, "task_ids").Contains(id)).ToList();
      if (linked.Count != expectedMeetings.Count || linked.Any(m => !expectedMeetings.ContainsKey(J.S(m, "id")) || J.L(expectedMeetings, J.S(m, "id")) != J.L(m, "version"))) throw HttpError.Conflict();
      foreach (string field in new[] { "planned_date", "planned_time", "planned_minutes" }) r[field] = J.Get(sent, field);
      long minutes = J.L(r, "planned_minutes"); DateTime start;
      if (minutes <= 0 || !DateTime.TryParseExact(J.S(r, "planned_date") + " " + (J.S(r, "planned_time") ?? "").PadRight(5).Substring(0, 5), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out start)) throw HttpError.Code("DOTO_INVALID_SCHEDULE");
      TaskRules(r, old, now, false);
      // Linked meetings move with the plan; the plan is Beijing time, stamps are UTC.
      foreach (var meeting in linked) {
        var m = J.Copy(meeting); var utc = new DateTimeOffset(start, TimeSpan.FromHours(8)).UtcDateTime;
        m["start_at"] = utc.ToString("o"); m["end_at"] = utc.AddMinutes(minutes).ToString("o"); m["version"] = J.L(meeting, "version") + 1; m["updated_at"] = now;
        Put(m, null, now); moved.Add(Out(m));
      }
    } else {
      if (J.S(old, "calendar_task_id") != null && J.A(old, "task_ids").Contains(J.S(old, "calendar_task_id"))) throw HttpError.Conflict();
      var start = J.Time(J.S(sent, "start_at")); var end = J.Time(J.S(sent, "end_at"));
      if (start == null || end == null || end <= start) throw HttpError.Code("DOTO_MEETING_TIME");
      r["start_at"] = J.S(sent, "start_at"); r["end_at"] = J.S(sent, "end_at");
    }
    r["version"] = expected + 1; r["updated_at"] = now; Put(r, null, now);
    result["related_meetings"] = moved.ToArray();
    return r;
  }

  // ---- doto_ledger_command ----
  internal Dictionary<string,object> Ledger(Dictionary<string,object> command, CloudServer server) {
    string kind = J.S(command, "kind"), action = J.S(command, "action") ?? "save", now = J.Now();
    var body = J.M(command, "body"); string id = J.S(body, "Id");
    if (!LedgerKinds.Contains(kind) || body == null || string.IsNullOrWhiteSpace(id)) throw HttpError.Code("DOTO_INVALID_INPUT");
    long expected = J.L(command, "expected_version"); string key = kind + "|" + id;
    Dictionary<string,object> entry; ledger.TryGetValue(key, out entry); var old = entry == null ? null : J.M(entry, "body");
    string linkKind = J.S(command, "link_kind"), linkId = J.S(command, "link_id"), purpose = J.S(command, "purpose");
    var result = new Dictionary<string,object> { { "kind", kind }, { "command_id", id } };
    bool managed = kind == "assets" && (J.S(body, "Source") ?? "managed") == "managed";
    if (action == "save" && managed && old == null && expected == 0 && !J.B(command, "separate")) {
      // A first save of a file already held as a managed asset returns that asset.
      var same = ledger.Values.Where(e => J.S(e, "kind") == "assets").Select(e => J.M(e, "body")).FirstOrDefault(a => (J.S(a, "Source") ?? "managed") == "managed" && J.S(a, "Hash") == J.S(body, "Hash") && J.L(a, "Size") == J.L(body, "Size"));
      if (same != null) { if (linkKind != null && linkId != null) Link(J.S(same, "Id"), linkKind, linkId, purpose, true); result["ledger"] = Out(same); return result; }
    }
    if (old == null ? expected != 0 || action != "save" : J.L(old, "Version") != expected) throw HttpError.Conflict();
    var saved = J.Copy(action == "save" ? body : old);
    switch (action) {
      case "save":
        if (managed) {
          if (old != null && (J.S(old, "Location") != J.S(body, "Location") || J.S(old, "Hash") != J.S(body, "Hash"))) throw HttpError.Code("DOTO_FILE_IMMUTABLE");
          byte[] bytes; string location = J.S(body, "Location") ?? "";
          if (!Objects.TryGetValue(location, out bytes) || bytes.LongLength != J.L(body, "Size", -1) || CloudServer.Sha256(bytes) != J.S(body, "Hash")) throw HttpError.Code("DOTO_FILE_NOT_VERIFIED");
          foreach (var transfer in Transfers.Values.Where(t => J.S(t, "object_path") == location)) transfer["state"] = "completed";
        }
        if (kind == "payments" || kind == "refunds") {
          if (J.L(saved, "Amount") <= 0) throw HttpError.Code("DOTO_INVALID_AMOUNT");
          if (kind == "refunds") {
            var payment = ledger.Values.Where(e => J.S(e, "kind") == "payments").Select(e => J.M(e, "body")).FirstOrDefault(p => J.S(p, "Id") == J.S(saved, "PaymentId"));
            if (payment == null) throw HttpError.Code("DOTO_INVALID_REFUND");
            long refunded = ledger.Values.Where(e => J.S(e, "kind") == "refunds").Select(e => J.M(e, "body")).Where(x => J.S(x, "PaymentId") == J.S(payment, "Id") && J.S(x, "Id") != id && !J.B(x, "Voided")).Sum(x => J.L(x, "Amount"));
            if (!J.B(saved, "Voided") && refunded + J.L(saved, "Amount") > J.L(payment, "Amount")) throw HttpError.Code("DOTO_REFUND_EXCEEDS_PAYMENT");
          }
        }
        if (linkKind != null && linkId != null) Link(id, linkKind, linkId, purpose, true);
        break;
      case "delete":
        if (links.Any(l => J.S(l, "AssetId") == id) || ledger.Values.Select(e => J.M(e, "body")).Any(b => (J.Get(b, "Files") as object[] ?? new object[0]).Contains(id))) throw HttpError.Code("DOTO_REFERENCED");
        break;
      case "link": case "unlink":
        if (kind != "assets" || linkKind == null || linkId == null) throw HttpError.Code("DOTO_INVALID_INPUT");
        Link(id, linkKind, linkId, purpose, action == "link"); break;
      default: throw HttpError.Code("DOTO_INVALID_INPUT");
    }
    saved["Version"] = expected + 1; saved["Updated"] = now; if (!(J.Get(saved, "Files") is object[])) saved["Files"] = new object[0];
    if (action == "delete") ledger.Remove(key); else ledger[key] = new Dictionary<string,object> { { "kind", kind }, { "body", saved } };
    ledgerHistory.Add(new Dictionary<string,object> { { "kind", kind }, { "body", J.Copy(saved) } });
    result["ledger"] = Out(saved);
    return result;
  }

  void Link(string asset, string kind, string record, string purpose, bool add) {
    links.RemoveAll(l => J.S(l, "AssetId") == asset && J.S(l, "Kind") == kind && J.S(l, "RecordId") == record);
    if (add) links.Add(new Dictionary<string,object> { { "AssetId", asset }, { "Kind", kind }, { "RecordId", record }, { "Purpose", purpose } });
  }

  // ---- reminders ----
  internal Dictionary<string,object> ReminderCommand(Dictionary<string,object> command) {
    string action = J.S(command, "action"); var versions = J.M(command, "versions") ?? new Dictionary<string,object>();
    switch (action) {
      case "seen": case "snooze": {
        if (versions.Count == 0) throw HttpError.Code("DOTO_INVALID_INPUT");
        var chosen = versions.Select(v => reminders.FirstOrDefault(r => J.S(r, "id") == v.Key && J.L(r, "version") == J.L(versions, v.Key) && J.S(r, "state") != "invalid")).ToList();
        if (chosen.Any(r => r == null)) throw HttpError.Code("DOTO_REMINDER_CONFLICT");
        string snoozed = null;
        if (action == "snooze") {
          var at = J.S(command, "at") != null ? J.Time(J.S(command, "at")) : DateTimeOffset.UtcNow.AddMinutes(J.L(command, "minutes"));
          if (at == null || at <= DateTimeOffset.UtcNow || at > DateTimeOffset.UtcNow.AddYears(10)) throw HttpError.Code("DOTO_INVALID_REMINDER_TIME");
          snoozed = at.Value.UtcDateTime.ToString("o");
        }
        foreach (var r in chosen) { if (action == "seen") r["state"] = "seen"; else { r["state"] = "pending"; r["snoozed"] = snoozed; } r["version"] = J.L(r, "version") + 1; leases.Remove(J.S(r, "id")); }
        break;
      }
      case "settings": case "settings_v2":
        if (J.L(command, "settings_version") != settingsVersion) throw HttpError.Code("DOTO_REMINDER_CONFLICT");
        popups = J.B(command, "enabled");
        if (action == "settings_v2" && J.Get(command, "email_enabled") != null) mail = J.B(command, "email_enabled");
        settingsVersion++; break;
      default: throw HttpError.Code("DOTO_INVALID_INPUT");
    }
    return new Dictionary<string,object> { { "kind", "reminder" }, { "command_id", action } };
  }

  /// <summary>
  /// Reports the due reminders; with claim they are leased for 90 s to the polling window, so
  /// another window of the account does not show them too.
  /// </summary>
  internal Dictionary<string,object> Poll(Dictionary<string,object> body) {
    bool claim = J.B(body, "claim") || J.B(body, "p_claim");
    string owner = J.S(body, "ownerId") ?? J.S(body, "p_instance") ?? "";
    var now = DateTimeOffset.UtcNow; var claimed = new List<Dictionary<string,object>>();
    Func<Dictionary<string,object>,DateTimeOffset?> when = r => J.Time(J.S(r, "snoozed") ?? J.S(r, "due"));
    var pending = reminders.Where(r => J.S(r, "state") == "pending" && when(r) != null).ToList();
    if (claim && popups)
      foreach (var r in pending.Where(r => when(r) <= now).OrderBy(r => when(r))) {
        Tuple<string,DateTime> lease; string id = J.S(r, "id");
        if (leases.TryGetValue(id, out lease) && lease.Item2 > DateTime.UtcNow && lease.Item1 != owner) continue;
        if (claimed.Count == 50) break;
        leases[id] = Tuple.Create(owner, DateTime.UtcNow.AddSeconds(90));
        claimed.Add(new Dictionary<string,object> { { "id", id }, { "version", J.L(r, "version") } });
      }
    var next = pending.Select(when).Where(t => t > now).OrderBy(t => t).FirstOrDefault();
    string server = now.ToString("o"), nextDue = next == null ? null : next.Value.ToString("o");
    return new Dictionary<string,object> { { "account_id", AccountId }, { "revision", Revision }, { "enabled", popups }, { "lease_seconds", 90 }, { "server_time", server }, { "ServerTime", server },
      { "claimed", claimed.ToArray() }, { "next_due_at", nextDue }, { "NextDueAt", nextDue } };
  }

  // ---- UI language ----
  internal Dictionary<string,object> UiLanguage(Dictionary<string,object> body) {
    string wanted = J.S(body, "language");
    if (wanted != null) {
      if (wanted != "system" && wanted != "zh-CN" && wanted != "en-US") throw HttpError.Code("DOTO_INVALID_INPUT");
      if (J.L(body, "version", -1) != languageVersion) throw HttpError.Conflict();
      language = wanted; languageVersion++;
    }
    return new Dictionary<string,object> { { "account_id", AccountId }, { "version", languageVersion }, { "language", language } };
  }
}
}
