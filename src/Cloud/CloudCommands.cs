/*
 * Implements the shell command surface for a cloud-backed workspace by turning edits to reminders,
 * tasks, meetings, people, matters, projects and ledger records into commands sent through the
 * host. Most write paths first check host.Writable, then build a WorkRecord from the caller's
 * object or rebuild one from host.Snapshot at the caller's version, and pass it to host.Commit or
 * host.CommitLedger. Ledger saves are first replayed against a temporary in-memory TaskStore
 * projected from the snapshot, so local rules run before anything is sent. Assistant-proposed
 * actions are checked against snapshot versions and queued under their request id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Misavex.Cloud {
    internal sealed class CloudCommands : ShellCommands {
        /// <summary>
        /// Supplies the snapshot, writability, client and the commit and queue operations that
        /// every command here goes through.
        /// </summary>
        readonly P5Host host;
        public override Dictionary<string, long> CaptureReminderVersions(IEnumerable<string> ids) {
            // Dedupes the ids and maps each to the version of the matching reminder in the
            // snapshot; one missing id throws, so no partial map is returned. Example: ids a, a, b
            // with versions 3 and 7 give {a: 3, b: 7}.
            return ids.Distinct().ToDictionary(id=>id, id=>(host.Snapshot.reminders.FirstOrDefault(x=>x.id==id)??throw new System.InvalidOperationException((UiText.T("提醒已更新，请刷新后重新打开。")))).version);
        }
        public override long ReminderSettingsVersion { get { return host.Snapshot.reminder_settings_version; } }
        /// <summary>
        /// The writability check runs before the empty check, so a read-only host throws even for
        /// an empty list. When no expected versions are passed, they are captured from the current
        /// snapshot.
        /// </summary>
        public override async Task MarkReminders(IEnumerable<string> ids, string action, int minutes = 0, string at = null, Dictionary<string, long> expected = null) { RequireWritable(); string[] distinct = ids.Distinct().ToArray(); if (distinct.Length == 0) return; await host.CommitReminder(new ReminderCommand { action = action, versions = expected ?? CaptureReminderVersions(distinct), minutes = minutes, at = at }); }
        /// <summary>
        /// Settings changes carry settings_version instead of per-reminder versions; the default 0
        /// is sent unchanged.
        /// </summary>
        public override Task SetReminderPopups(bool enabled, long expectedVersion = 0) { RequireWritable(); return host.CommitReminder(new ReminderCommand { action = "settings", enabled = enabled, settings_version = expectedVersion }); }
        internal CloudCommands(TaskStore store, P5Host host) : base(store) { this.host = host; }
        public override bool Writable { get { return host.Writable; } }
        public override bool IsCloud { get { return true; } }
        public override Task<bool> WaitForSave(string kind, string id) { return host.WaitBackgroundRecord(kind, id); }
        /// <summary>
        /// Throws rather than returning false, so a write path stops before building any command.
        /// </summary>
        public override void RequireWritable() { if (!host.Writable) throw new System.InvalidOperationException((UiText.T("当前只能查看缓存。请先重新连接，或核对上次保存结果。"))); }
        /// <summary>
        /// Rebuilds a record from the snapshot but overwrites its version with the caller's, so the
        /// commit is checked against the version the caller edited rather than the latest one seen.
        /// Throws if the record is gone.
        /// </summary>
        WorkRecord Existing(string kind, string id, long version) {
            WorkRecord r = WorkData.Find(host.Snapshot, kind, id);
            if (r == null) throw new System.InvalidOperationException((UiText.T("记录已不存在，请刷新。")));
            r = r.Copy(); r.version = version; return r;
        }
        /// <summary>
        /// Shared work-record commit; action defaults to save, while parent and reason are only
        /// filled by follow, correct and meeting_task callers.
        /// </summary>
        async Task Save(WorkRecord r, string action = "save", WorkRecord parent = null, string reason = null) {
            RequireWritable();
            await host.Commit(WorkCommand.Make(r, action, parent, reason));
        }
        internal static WorkRecord TaskRecord(Todo t) {
            return new WorkRecord { kind="task", id=t.Id, version=t.Version, title=t.Title, notes=t.Notes, status=t.Status,
                owner=t.Owner, matter_id=t.MatterId, direct_project_id=t.DirectProjectId, origin_meeting_id=t.OriginMeetingId,
                planned_date=t.Planned, planned_time=t.PlannedTime, planned_minutes=t.PlannedMinutes, due_date=t.Due,
                due_time=t.DueTime, waiting_person=t.WaitingPerson,
                follow_at=t.FollowAt, reminder_at=t.ReminderAt, cancel_reason=t.CancelReason,
                participants=t.Participants.Keys.Where(p=>p!=t.Owner).ToDictionary(p=>p,p=>t.Participants[p]) };
        }
        public override Task<Todo> Create(string id, string title, string notes, string planned, string due) {
            return SaveTask(new Todo { Id = id, Title = title, Notes = notes, Planned = planned, Due = due });
        }
        /// <summary>
        /// Plan duration is validated before the record is built, so an invalid duration throws
        /// before any commit. Returns the instance it was given; this method does not write the
        /// commit's outcome back into it.
        /// </summary>
        public async override Task<Todo> SaveTask(Todo t) { t.ValidatePlanDuration();
 await Save(TaskRecord(t)); return t; }
        internal static WorkCommand TaskMeetingCommand(Todo t, Meeting m) {
            // Validates the task and meeting as a pair, then embeds the meeting payload under
            // new_meeting so both travel in one task_meeting commit.
            TaskStore.ValidateTaskMeeting(t,m); WorkCommand c = WorkCommand.Make(TaskRecord(t), "task_meeting");
            c.record["new_meeting"] = MeetingRecord(m).Payload(); return c;
        }
        public async override Task<Todo> CreateTaskMeeting(Todo t, Meeting m) {
            RequireWritable();
            await host.Commit(TaskMeetingCommand(t,m));
            return t;
        }
        internal static WorkCommand RescheduleCommand(WorkRecord record, Dictionary<string, long> meetings = null) {
            WorkCommand command = WorkCommand.Make(record, "reschedule");
            // Tasks keep only their plan fields and other kinds keep start and end, so a
            // reschedule cannot alter anything else on the record.
            string[] allowed = record.kind == "task" ? new[] { "id", "title", "planned_date", "planned_time", "planned_minutes" } : new[] { "id", "title", "start_at", "end_at" };
            command.record = allowed.ToDictionary(field => field, field => command.record[field]);
            // Linked meeting versions are attached for tasks even when null.
            if (record.kind == "task") command.record["linked_meeting_versions"] = meetings;
            return command;
        }
        public override Task RescheduleTask(Todo task, Dictionary<string, long> linked) {
            RequireWritable();
            // linked maps meeting ids to the versions the caller expects them to have.
            return host.Commit(RescheduleCommand(TaskRecord(task), linked));
        }
        public override Task RescheduleMeeting(Meeting meeting) {
            RequireWritable();
            return host.Commit(RescheduleCommand(MeetingRecord(meeting)));
        }
        public override async Task<Person> SavePerson(Person p) {
            // The avatar is not part of this mapping, so it is carried over from the snapshot
            // record; a new person gets none. is_self is true only for the id self.
            WorkRecord existing = WorkData.Find(host.Snapshot, "person", p.Id);
            await Save(new WorkRecord { kind="person", id=p.Id, version=p.Version, title=p.Name, notes=p.Description,
                organization=p.Organization, department=p.Department, role=p.Role, phone=p.Phone, email=p.Email,
                is_self=p.Id=="self", avatar_jpeg=existing == null ? null : existing.avatar_jpeg });
            return p;
        }
        public override async Task<Matter> SaveMatter(Matter m) {
            // Status is not taken from the Matter: an existing matter keeps its snapshot status
            // and a new one starts active; EndMatter is the path that changes it.
            WorkRecord old = WorkData.Find(host.Snapshot, "matter", m.Id);
            await Save(new WorkRecord { kind="matter", id=m.Id, version=m.Version, title=m.Title, notes=m.Description,
                owner=m.Owner, project_id=m.ProjectId, status=old == null ? "active" : old.status, phase=m.Phase,
                due_date=m.Due, due_time=m.DueTime, followed=m.Followed,
                participants=m.Participants.Where(p=>p.Key!=m.Owner).ToDictionary(p=>p.Key,p=>p.Value) });
            return m;
        }
        public override async Task<Matter> EndMatter(Matter m, bool complete) {
            // complete false sets status back to active, reopening the matter.
            WorkRecord r = Existing("matter", m.Id, m.Version); r.status = complete ? "completed" : "active"; await Save(r); return m;
        }
        public override async Task<Todo> ChangeStatus(Todo t, string status, string person, string at, string reason) {
            // Waiting person and follow time are overwritten on every status change, even with
            // null; the cancel reason is replaced only when cancelling.
            WorkRecord r = TaskRecord(t); r.status = status; r.waiting_person = person; r.follow_at = at;
            if (status == "cancelled") r.cancel_reason = reason;
            await Save(r); return t;
        }
        public override async Task<Todo> RecordFollowUp(Todo t, string id, string occurred,
                                                         string content, bool received, string next) {
            // Records contact with the task's waiting person. Received sets outcome received and
            // clears next_at; otherwise the outcome is continue_waiting with the given next time.
            // The task record is sent as parent of the follow action.
            WorkRecord r = new WorkRecord { kind = "followup", id = id, title = UiText.T("联系记录"), notes = content, person_id = t.WaitingPerson,
                person_name = store.PersonName(t.WaitingPerson), occurred_at = occurred,
                outcome = received ? "received" : "continue_waiting",
                next_at = received ? null : next };
            await Save(r, "follow", TaskRecord(t)); return t;
        }
        public override async Task CorrectFollowUp(FollowUp h, string content, string reason) {
            // Only the notes change; the reason travels with the correct action.
            WorkRecord r = Existing("followup", h.Id, h.Version); r.notes = content; await Save(r, "correct", null, reason);
        }
        public override async Task<Project> SaveProject(Project p) {
            // Target is sent as due_date, and status is preserved from the snapshot as for
            // matters.
            WorkRecord old = WorkData.Find(host.Snapshot, "project", p.Id);
            await Save(new WorkRecord { kind="project", id=p.Id, version=p.Version, title=p.Title, notes=p.Description,
                owner=p.Owner, due_date=p.Target, status=old == null ? "active" : old.status, followed=p.Followed }); return p;
        }
        public override async Task<Project> EndProject(Project p, bool complete) {
            WorkRecord r = Existing("project", p.Id, p.Version); r.status = complete ? "completed" : "active"; await Save(r); return p;
        }
        public override async Task<Matter> MoveMatter(Matter m, string project) {
            // Works from the snapshot record at the caller's version, so only project_id differs
            // from the stored matter.
            WorkRecord r = Existing("matter", m.Id, m.Version); r.project_id = project; await Save(r); return m;
        }
        public override async Task FollowMatter(Matter m, bool followed) {
            WorkRecord r = Existing("matter", m.Id, m.Version); r.followed = followed; await Save(r);
        }
        internal static WorkRecord MeetingRecord(Meeting m) {
            // Collections are converted to arrays and the direct project id is sent as project_id.
            return new WorkRecord { kind="meeting", id=m.Id, version=m.Version, title=m.Title, start_at=m.Start,
                end_at=m.End, location=m.Location, status=m.Status, attendees=m.Attendees.ToArray(),
                matter_ids=m.MatterIds.ToArray(), task_ids=m.TaskIds.ToArray(), calendar_task_id=m.CalendarTaskId,
                project_id=m.DirectProjectId, agenda=m.Agenda, discussion=m.Discussion, minutes=m.Minutes,
                decisions=m.Decisions, cancel_reason=m.CancelReason };
        }
        public override async Task<Meeting> SaveMeeting(Meeting m) {
            WorkRecord old = WorkData.Find(host.Snapshot, "meeting", m.Id);
            WorkRecord r = MeetingRecord(m);
            // Task links and the calendar task are taken from the snapshot, not the Meeting, so a
            // plain save cannot change them; a new meeting starts with no tasks. LinkMeetingTask
            // and CreateMeetingTask are the paths that alter links.
            r.task_ids = old == null ? new string[0] : old.task_ids; r.calendar_task_id = old == null ? null : old.calendar_task_id;
            await Save(r); return m;
        }
        public override async Task<Todo> CreateMeetingTask(Meeting m, Todo t) {
            // The meeting is sent as parent at the caller's version; a meeting missing from the
            // snapshot throws before the task is committed.
            await Save(TaskRecord(t), "meeting_task", Existing("meeting", m.Id, m.Version)); return t;
        }
        public override async Task LinkMeetingTask(Meeting m, Todo t, bool link) {
            WorkRecord r = Existing("meeting", m.Id, m.Version);
            // Distinct keeps repeated links from duplicating an id; unlinking an absent id leaves
            // the list as is but still commits.
            r.task_ids = link
                ? r.task_ids.Concat(new[] { t.Id }).Distinct().ToArray()
                : r.task_ids.Where(x=>x!=t.Id).ToArray();
            await Save(r);
        }
        public override async Task SetAttendee(Meeting m, string person, bool present) {
            WorkRecord r = Existing("meeting", m.Id, m.Version);
            // Same add-or-remove pattern as task links, applied to attendee ids.
            r.attendees = present ? r.attendees.Concat(new[]{person}).Distinct().ToArray()
                : r.attendees.Where(x=>x!=person).ToArray();
            await Save(r);
        }
        public override Task DeleteTask(Todo t) { return Save(TaskRecord(t), "delete"); }
        public override Task DeletePerson(Person p) { return Save(Existing("person", p.Id, p.Version), "delete"); }
        public override Task DeleteMatter(Matter m) { return Save(Existing("matter", m.Id, m.Version), "delete"); }
        public override Task DeleteProject(Project p) { return Save(Existing("project", p.Id, p.Version), "delete"); }
        public override Task DeleteMeeting(Meeting m) { return Save(Existing("meeting", m.Id, m.Version), "delete"); }
        /// <summary>
        /// Runs a ledger save against a temporary in-memory store projected from the snapshot. The
        /// candidate takes the server version so the local save matches the projection, and the
        /// result is given back the caller's version for the commit. Example: caller 4, server 6
        /// saves locally at 6 and sends 4. The store is disposed in every case.
        /// </summary>
        LedgerRecord Validate(LedgerRecord r) {
            TaskStore work = new TaskStore(":memory:", false);
            try {
                work.ProjectCloud(host.Snapshot); work.CloudProjectionReadOnly = false;
                LedgerRecord candidate = LedgerData.Read(LedgerData.Kind(r), Json.Read<object>(Json.Write(r)));
                LedgerRecord server = host.Snapshot.ledger.Where(e => e.kind == LedgerData.Kind(r)).Select(e => e.Record()).FirstOrDefault(x => x.Id == r.Id);
                if (server != null) candidate.Version = server.Version;
                LedgerRecord result = SaveLocal(work, candidate);
                result.Version = r.Version; return result;
            } finally { if (work != null) work.Dispose(); }
        }
        public async override Task<LedgerRecord> SaveLedger(LedgerRecord r) {
            RequireWritable();
            // Assets are bound to this device using the record already in the local store.
            if (r is Asset a) LedgerData.BindLocalDevice(a, store.Record<Asset>(r.Id), host.Client.DeviceId);
            Decision replacement = r as Decision, current = replacement == null ? null : store.CurrentDecision(replacement.MatterId);
            // A decision whose PreviousId differs from the matter's current decision is sent as
            // given; every other record goes through local validation first.
            bool difference = replacement != null && replacement.PreviousId != current?.Id;
            LedgerRecord result = await host.CommitLedger(LedgerCommand.Make(difference ? r : Validate(r)));
            return result;
        }
        public async override Task<Asset> AddReference(Asset a, string kind, string id, string purpose) {
            RequireWritable();
            // Local-source assets are stamped with this device id before validation; link fields
            // are set afterwards on the command.
            if (a.Source=="local") a.SourceDevice = host.Client.DeviceId;
            LedgerCommand command = LedgerCommand.Make(Validate(a));
            command.link_kind=kind; command.link_id=id; command.purpose=purpose;
            LedgerRecord result = await host.CommitLedger(command); return (Asset) result;
        }
        public override Task<Asset> ImportAsset(string path, string title, string notes, string kind, string id,
                                                string purpose, bool separate, IProgress<string> progress,
                                                CancellationToken cancellation) {
            RequireWritable();
            // The upload is queued through the host, and the returned task comes from that queue.
            return host.QueueUpload(path, title, notes, kind, id, purpose, separate, cancellation);
        }
        /// <summary>
        /// Shared by link and unlink; the asset must exist in the local store or an
        /// ArgumentException is thrown before any commit.
        /// </summary>
        async Task Link(string asset, string kind, string id, string purpose, string action) {
            RequireWritable(); Asset existing = store.Record<Asset>(asset);
            if (existing == null) throw new System.ArgumentException(UiText.T("请选择资料。"));
            LedgerCommand command = LedgerCommand.Make(existing, action);
            command.link_kind=kind; command.link_id=id; command.purpose=purpose;
            await host.CommitLedger(command);
        }
        public override Task LinkAsset(string asset, string kind, string id, string purpose) {
            return Link(asset, kind, id, purpose, "link");
        }
        public override Task UnlinkAsset(AssetLink link) {
            return Link(link.AssetId, link.Kind, link.RecordId, link.Purpose, "unlink");
        }
        public async override Task DeleteLedger(LedgerRecord r) {
            RequireWritable(); await host.CommitLedger(LedgerCommand.Make(r, "delete"));
        }
        public async override Task<string> AssetPath(Asset a) {
            // Managed assets are resolved through the client with the local path and the online
            // flag, without cancellation; other sources use the local path directly.
            if (a.Source == "managed")
                return await host.Client.EnsureAsset(a, store.AssetPath(a), host.Online, default(CancellationToken));
            return store.AssetPath(a);
        }
        internal Task AdmitAssistantAction(AssistantAction action) {
            RequireWritable();
            // The request id must parse as a GUID and a command must be present.
            if (!Guid.TryParse(action.request_id, out _) || action.command == null)
                throw new System.ArgumentException(UiText.T("操作方案无效，请重新整理。"));
            BackgroundSave existing = host.Background == null
                ? null : host.Background.Items.FirstOrDefault(j => j.id == action.request_id);
            // A request id already in the background queue returns a completed task, so admitting
            // the same action twice queues it once.
            if (existing != null) return Task.FromResult(0);
            if (action.domain == "work") {
                // The command is round-tripped through JSON into a WorkCommand, limited to four
                // actions, and must match the action's kind and id.
                var command = Json.Read<WorkCommand>(Json.Write(action.command));
                if (!new[] { "save", "delete", "correct", "progress" }.Contains(command.action)
                    || command.kind != action.kind || command.Draft().id != action.id)
                    throw new System.ArgumentException(UiText.T("操作方案不匹配，请重新整理。"));
                WorkRecord current = WorkData.Find(host.Snapshot, command.kind, action.id);
                // A missing record counts as version 0, so a proposal creating a record must
                // expect 0; any other mismatch means the data changed since it was planned.
                if ((current == null ? 0L : current.version) != command.expected_version)
                    throw new System.InvalidOperationException(UiText.T("记录已更新，请重新查询并核对变更。"));
                // Progress entries also require the parent task to still be at the version the
                // proposal saw.
                if (command.action == "progress") {
                    WorkRecord parent = WorkData.Find(host.Snapshot, "task", command.parent_id);
                    if (parent == null || parent.version != command.parent_version)
                        throw new System.InvalidOperationException(UiText.T("待办已更新，请重新查询后记录进展。"));
                }
                return host.QueueWork(command, action.request_id);
            }
            if (action.domain == "ledger") {
                var command = Json.Read<LedgerCommand>(Json.Write(action.command));
                // The ledger id is read from the body's Id entry and compared with the action id.
                if (!new[] { "save", "delete", "link", "unlink" }.Contains(command.action)
                    || command.kind != action.kind
                    || (string) command.body["Id"] != action.id)
                    throw new System.ArgumentException(UiText.T("操作方案不匹配，请重新整理。"));
                LedgerRecord record = LedgerData.Read(command.kind, command.body);
                string kind = command.kind;
                LedgerRecord current = host.Snapshot.ledger.Where(e => e.kind == kind).Select(e => e.Record())
                    .FirstOrDefault(x => x.Id == record.Id);
                if ((current == null ? 0L : current.Version) != command.expected_version)
                    throw new System.InvalidOperationException(UiText.T("资料或费用已更新，请重新查询并核对变更。"));
                // Save proposals are rebuilt through local validation, keeping the proposed link
                // fields and separate flag; other actions are queued as proposed.
                if (command.action == "save") { LedgerCommand proposed = command; command = LedgerCommand.Make(Validate(record), "save");
                    command.link_kind=proposed.link_kind; command.link_id=proposed.link_id; command.purpose=proposed.purpose; command.separate=proposed.separate; }
                return host.QueueLedger(command, action.request_id);
            }
            // Any domain other than work or ledger is rejected.
            throw new System.ArgumentException(UiText.T("不支持的业务操作。"));
        }
    }
}
