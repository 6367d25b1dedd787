/*
 * Keeps an in-memory copy of cloud work data: tasks, people, projects, matters, meetings and
 * follow-ups. Every conversion between these types is a JSON round trip through Json, so the
 * results are deep copies. WorkCommand carries one edited record together with the version it was
 * edited from. WorkData.WithDraft applies a command to a copy of a Snapshot so the change shows
 * before the server confirms it. WorkData.ValidReceipt then checks the server's SaveResult against
 * that command. Lookups go through All and Find, which search the records array and the separate
 * tasks array together, and Invalid checks a whole snapshot's references before it is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Script.Serialization;

namespace Misavex.Cloud {
internal sealed class WorkRecord {
  /// <summary>
  /// One flat class holds the fields of every kind. Which fields apply depends on kind, and Payload
  /// is where that choice is made.
  /// </summary>
  public string kind, id, title, notes, status, updated_at, created_at, completed_at, cancelled_at, owner, matter_id, direct_project_id, origin_meeting_id, waiting_person, follow_at, reminder_at, previous_status, previous_waiting, previous_follow, planned_date, planned_time, due_date, due_time, project_id, phase, cancel_reason, organization, department, role, phone, email, avatar_jpeg, start_at, end_at, location, agenda, discussion, minutes, decisions, calendar_task_id, task_id, person_id, person_name, occurred_at, recorded_at, outcome, next_at, reverted_at;
  public long version, schedule_revision;
  public int planned_minutes;
  public bool is_self, followed, deleted;
  public Dictionary<string,string> participants = new Dictionary<string,string>();
  public string[] attendees = new string[0], matter_ids = new string[0], task_ids = new string[0];
  /// <summary>
  /// Serializes the whole record to a dictionary, then keeps only the names listed for its kind.
  /// For example, a "project" gives exactly id, kind, title, notes, status, owner, due_date and
  /// followed. avatar_jpeg is sent only for the person whose id is "self", and an unknown kind
  /// throws.
  /// </summary>
  public Dictionary<string,object> Payload() {
    Dictionary<string,object> all = Json.Read<Dictionary<string,object>>(Json.Write(this));
    string names = "id kind title notes status";
    if (kind == "task") names += " planned_date planned_time planned_minutes due_date due_time owner matter_id direct_project_id origin_meeting_id participants waiting_person follow_at reminder_at cancel_reason";
    else if (kind == "person") { names += " is_self organization department role phone email"; if (id == "self") names += " avatar_jpeg"; }
    else if (kind == "project") names += " owner due_date followed";
    else if (kind == "matter") names += " owner due_date due_time project_id phase participants followed";
    else if (kind == "meeting") names += " start_at end_at location agenda discussion minutes decisions cancel_reason project_id attendees matter_ids task_ids calendar_task_id";
    else if (kind == "followup") names += " task_id person_id person_name occurred_at recorded_at outcome next_at reverted_at";
    else throw new ArgumentException("不支持的记录类型。");
    var fields = names.Split(' ');
    // Every listed name becomes a key; a name the serialized record lacks maps to null.
    return fields.ToDictionary(x => x, x => all.ContainsKey(x) ? all[x] : null);
  }
  /// <summary>
  /// The JSON round trip also copies participants and the arrays, so the copy shares no collections
  /// with this record.
  /// </summary>
  public WorkRecord Copy() { return Json.Read<WorkRecord>(Json.Write(this)); }
  public bool Active { get { return kind == "task" ? (status == "todo" || status == "doing" || status == "waiting") : status == "active"; } }
  /// <summary>
  /// CloudTask fields carry the same names as WorkRecord fields, so the round trip moves them
  /// across. kind must be set here because CloudTask has no such field.
  /// </summary>
  public static WorkRecord FromTask(CloudTask task) {
    WorkRecord r = Json.Read<WorkRecord>(Json.Write(task));
    r.kind = "task";
    return r;
  }
  /// <summary>
  /// Only the fields that CloudTask declares survive; person, meeting and follow-up fields are
  /// dropped.
  /// </summary>
  public CloudTask AsTask() { return Json.Read<CloudTask>(Json.Write(this)); }
}
internal sealed class WorkCommand {
  public string kind, action, parent_id, reason; public long expected_version; public long? parent_version;
  public Dictionary<string,object> record;
  /// <summary>
  /// The payload is captured now, and expected_version is the record's current version. parent_id
  /// and parent_version are both null when there is no parent.
  /// </summary>
  public static WorkCommand Make(WorkRecord r, string action = "save", WorkRecord parent = null, string reason = null) {
    return new WorkCommand { kind = r.kind, action = action, record = r.Payload(), expected_version = r.version, parent_id = parent == null ? null : parent.id, parent_version = parent == null ? (long?)null : parent.version, reason = reason };
  }
  /// <summary>
  /// version is not part of Payload, so it is restored from expected_version.
  /// </summary>
  public WorkRecord Draft() { WorkRecord r = Json.Read<WorkRecord>(Json.Write(record)); r.kind = kind; r.version = expected_version; return r; }
  /// <summary>
  /// Only a "task_meeting" command carries a nested "new_meeting" object; every other command gives
  /// null.
  /// </summary>
  internal WorkRecord NewMeeting() {
    object value;
    return action == "task_meeting" && record != null && record.TryGetValue("new_meeting", out value) ? Json.Read<WorkRecord>(Json.Write(value)) : null;
  }
  /// <summary>
  /// Maps meeting id to the version the client saw. Each call builds a new dictionary, so
  /// ValidReceipt can remove entries from it. The result is empty unless this is a task
  /// "reschedule" that has a non-null "linked_meeting_versions".
  /// </summary>
  internal Dictionary<string,long> ScheduledMeetings() {
    object value;
    return action == "reschedule" && kind == "task" && record != null && record.TryGetValue("linked_meeting_versions", out value) && value != null ? Json.Read<Dictionary<string,long>>(Json.Write(value)) : new Dictionary<string,long>();
  }
}
internal sealed class NotificationHistory { }
internal sealed class WorkHistory { public string kind, id, recorded_at, reason; public long version; public Dictionary<string,object> snapshot; }
internal sealed class Snapshot {
  /// <summary>
  /// The serializer builds objects through the constructor, so these initializers are the values
  /// used when the JSON omits a key.
  /// </summary>
  public string account_id, server_time; public long revision, reminder_settings_version = 1; public int schema_version, reminder_schema, notification_schema;
  public bool reminder_email, reminder_popups = true;
  public CloudTask[] tasks = new CloudTask[0];
  public CloudReminder[] reminders = new CloudReminder[0];
  public NotificationHistory[] notification_history = new NotificationHistory[0];
  /// <summary>
  /// Holds the non-task kinds only; tasks live in tasks. Invalid accepts only those five kinds
  /// here, and WithDraft routes task drafts to tasks.
  /// </summary>
  public WorkRecord[] records = new WorkRecord[0];
  public WorkHistory[] history = new WorkHistory[0];
  public LedgerEntry[] ledger = new LedgerEntry[0], ledger_history = new LedgerEntry[0];
  public AssetLink[] asset_links = new AssetLink[0];
  public Dictionary<string,Dictionary<string,object>[]> import_legacy = new Dictionary<string,Dictionary<string,object>[]>();
}
internal sealed class SaveResult {
  public CloudTask task; public WorkRecord record; public WorkRecord[] related_meetings; public string kind, command_id; public Dictionary<string,object> ledger; public long revision; public string request_id;
}
internal static class WorkData {
  /// <summary>
  /// A delete must come back marked deleted at the unchanged version; any other action must come
  /// back not deleted with the version raised by one. For example, a save with expected_version 4
  /// needs version 5. A reschedule must also return exactly the linked meetings, each tied to this
  /// task and one version above its expected value.
  /// </summary>
  internal static bool ValidReceipt(WorkCommand command, SaveResult result) {
    if (command == null || command.record == null || result == null || result.record == null) return false;
    object idValue;
    // The payload's "id" must be a string equal to the returned record's id, and the kinds must
    // match.
    if (!command.record.TryGetValue("id", out idValue) || !(idValue is string) || result.record.id != (string)idValue || result.kind != command.kind) return false;
    if (command.action == "delete") return command.expected_version > 0 && result.record.deleted && result.record.version == command.expected_version;
    if (command.action == "reschedule") {
      Dictionary<string,long> expected = command.ScheduledMeetings();
      if (result.related_meetings == null || result.related_meetings.Length != expected.Count) return false;
      foreach (WorkRecord related in result.related_meetings) {
        long expectedVersion;
        if (related == null || related.kind != "meeting" || String.IsNullOrEmpty(related.id) || related.deleted || related.calendar_task_id != result.record.id || !expected.TryGetValue(related.id, out expectedVersion) || related.version != expectedVersion + 1) return false;
        // Removing each matched id makes a repeated meeting fail on its second lookup, so together
        // with the count check the two sets must match exactly.
        expected.Remove(related.id);
      }
    }
    // A reschedule that passes the meeting checks still has to meet this version rule.
    return !result.record.deleted && result.record.version == command.expected_version + 1;
  }
  internal static bool CanKeepFollowDraft(WorkCommand command, WorkRecord parent) {
    // Non-follow commands always pass. A follow draft is kept only while its parent task is still
    // waiting on the same person the draft names.
    return command.action != "follow" || (parent != null && parent.status == "waiting" && parent.waiting_person == command.Draft().person_id);
  }
  /// <summary>
  /// Works on a deep copy, so source stays unchanged, while every lookup still reads source. The
  /// payload is laid over the existing record's full values, so fields the payload omits keep their
  /// stored values.
  /// </summary>
  internal static Snapshot WithDraft(Snapshot source, WorkCommand command) {
    Snapshot snapshot = Json.Read<Snapshot>(Json.Write(source));
    // The payload must contain an "id" key, or the indexer throws.
    WorkRecord existing = Find(source, command.kind, (string)command.record["id"]);
    Dictionary<string,object> values = existing == null ? new Dictionary<string,object>() : Json.Read<Dictionary<string,object>>(Json.Write(existing));
    foreach (KeyValuePair<string,object> change in command.record) values[change.Key] = change.Value;
    WorkRecord draft = Json.Read<WorkRecord>(Json.Write(values));
    draft.kind = command.kind;
    // The draft keeps the expected version, not a raised one, because the server has not yet
    // confirmed the change.
    draft.version = command.expected_version;
    if (command.action == "follow") {
      WorkRecord parent = Find(source, "task", command.parent_id);
      draft.task_id = command.parent_id;
      // When the draft names no person, it takes the task's waiting person; person_name becomes
      // empty when that person is not found.
      if (parent != null && draft.person_id == null) { draft.person_id = parent.waiting_person; WorkRecord person = Find(source, "person", parent.waiting_person); draft.person_name = person == null ? "" : person.title; }
      draft.recorded_at = source.server_time;
    }
    // Removes any entry with the same id and appends the draft, so the changed item moves to the
    // end of its array.
    if (draft.kind == "task") snapshot.tasks = snapshot.tasks.Where(t => t.id != draft.id).Concat(new[] { draft.AsTask() }).ToArray();
    else snapshot.records = snapshot.records.Where(r => r.kind != draft.kind || r.id != draft.id).Concat(new[] { draft }).ToArray();
    WorkRecord meeting = command.NewMeeting();
    // The new meeting gets version 0, below the minimum of 1 that Invalid requires of stored
    // records.
    if (meeting != null) { meeting.kind = "meeting"; meeting.version = 0; snapshot.records = snapshot.records.Where(r => r.kind != "meeting" || r.id != meeting.id).Concat(new[] { meeting }).ToArray(); }
    return snapshot;
  }
  public static IEnumerable<WorkRecord> All(Snapshot s) {
    // Each call converts every task again, so every Find is a linear scan that builds new objects.
    // A null snapshot gives no records.
    return s == null ? Enumerable.Empty<WorkRecord>() : s.records.Concat(s.tasks.Select(WorkRecord.FromTask));
  }
  public static WorkRecord Find(Snapshot s, string kind, string id) { return All(s).FirstOrDefault(x => x.kind == kind && x.id == id); }
  /// <summary>
  /// A task with a matter takes the matter's project, or null when the matter is missing; a task
  /// without a matter uses direct_project_id.
  /// </summary>
  public static string EffectiveProject(Snapshot s, WorkRecord task) {
    WorkRecord matter = Find(s, "matter", task.matter_id);
    return task.matter_id == null ? task.direct_project_id : (matter == null ? null : matter.project_id);
  }
  /// <summary>
  /// For a matter, a meeting is related when it lists the matter or lists a task in that matter.
  /// For a project, it is related through its own project_id, a listed matter, or a listed task's
  /// effective project. Any other kind gives false.
  /// </summary>
  public static bool RelatedMeeting(Snapshot s, WorkRecord m, string kind, string id) {
    if (kind == "matter") return Enumerable.Contains(m.matter_ids, id) || Enumerable.Any(m.task_ids, t => { WorkRecord x = Find(s, "task", t); return x != null && x.matter_id == id; });
    return kind == "project" && (m.project_id == id || Enumerable.Any(m.matter_ids, t => { WorkRecord x = Find(s, "matter", t); return x != null && x.project_id == id; }) || Enumerable.Any(m.task_ids, t => { WorkRecord x = Find(s, "task", t); return x != null && EffectiveProject(s, x) == id; }));
  }
  public static string Invalid(Snapshot s) {
    // Returns null both when the snapshot is valid and when schema_version is 0; otherwise it
    // returns the message of the first check that fails.
    if (s.schema_version == 0) return null;
    if (s.schema_version != 1 || s.records == null || s.history == null) return "云端工作快照不完整。";
    // Records need a known non-task kind, a non-empty id and a version of at least 1. Comparing
    // the distinct "kind|id" count with the array length finds duplicates.
    if (s.records.Any(r => r == null || !new[] { "person", "matter", "project", "meeting", "followup" }.Contains(r.kind) || String.IsNullOrEmpty(r.id) || r.version < 1) || s.records.Select(r => r.kind + "|" + r.id).Distinct().Count() != s.records.Length) return "云端工作记录异常。";
    // Exactly one person may be marked is_self, and that person must have the id "self".
    if (s.records.Count(r => r.kind == "person" && r.is_self) != 1 || !s.records.Any(r => r.kind == "person" && r.id == "self" && r.is_self)) return "自己联系人不完整。";
    // A null id counts as an allowed empty reference.
    Func<string,string,bool> exists = (kind, id) => id == null || Find(s, kind, id) != null;
    // All includes the tasks, so task references are checked here too.
    foreach (WorkRecord r in All(s)) {
      if (r.participants == null || r.attendees == null || r.matter_ids == null || r.task_ids == null) return "云端关联不完整。";
      if (!exists("person", r.owner) || r.participants.Keys.Any(p => !exists("person", p)) || !exists("person", r.waiting_person) || !exists("matter", r.matter_id) || !exists("project", r.project_id) || !exists("project", r.direct_project_id) || !exists("meeting", r.origin_meeting_id) || r.attendees.Any(p => !exists("person", p)) || r.matter_ids.Any(id => !exists("matter", id)) || r.task_ids.Any(id => !exists("task", id))) return "云端关联缺失，已保留旧快照。";
      // A meeting's calendar task must exist and must also appear in that meeting's own task_ids.
      if (r.kind == "meeting" && r.calendar_task_id != null && (!exists("task", r.calendar_task_id) || !r.task_ids.Contains(r.calendar_task_id))) return "云端联动会议关联不完整，已保留旧快照。";
      if (r.kind == "followup" && (!exists("task", r.task_id) || !exists("person", r.person_id))) return "联系记录关联缺失。";
    }
    return null;
  }
}
}
