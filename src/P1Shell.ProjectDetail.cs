/*
 * Builds the detail sections for projects, matters, tasks and people, and the meeting editor, by
 * appending headings, lines, links and buttons to the shared detail panel. Records come from the
 * shell's record lists and the store, and all writes go through the commands object. Each section
 * appends in a fixed order, so the order of calls sets the page layout. Detail buttons that save
 * go through RunEvent, which awaits the command and then rebuilds the page. Form dialogs run their
 * save inside RunForm and call Accept only after the awaited command returns. Linking a matter,
 * completing a project and linking a person to a meeting each check state first and can stop
 * before saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Web;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        /// <summary>
        /// Sections appear in this order: header and actions, info, linked matters, project tasks,
        /// matter costs, waiting tasks, meetings, people with roles, then files. Linked matters are
        /// those whose ProjectId equals p.Id. That one list feeds the count, the cost section, the
        /// meeting reasons and the people roles.
        /// </summary>
        void ProjectDetail(Project p)
        {
            detail.Children.Add(Txt(p.Title, 18, true));
            // Status "active" shows as in progress, and any other value shows as completed.
            Line(UiText.T("状态"), UiText.T(p.Status == "active" ? "进行中" : "已完成")); var a = Actions();
            a.Children.Add(Btn(UiText.T("编辑项目"), () => EditProject(p), true));
            // The flag is flipped before saving, so the saved project carries the new state.
            a.Children.Add(Btn(p.Followed ? UiText.T("取消关注") : UiText.T("关注项目"), () => { p.Followed = !p.Followed; return RunEvent(() => commands.SaveProject(p)); }));
            // One button both completes and reopens. An active project opens the completion check
            // form, which can refuse. Any other status is reopened at once through EndProject with
            // false.
            a.Children.Add(Btn(p.Status == "active" ? UiText.T("完成项目") : UiText.T("重新打开项目"), async () => { if (p.Status == "active") CompleteProject(p); else await RunEvent(() => commands.EndProject(p, false)); }));
            Section(UiText.T("项目信息"));
            Line(UiText.T("项目说明"), p.Description);
            // The owner's label comes from P, and the link opens that person's page.
            detail.Children.Add(RecordLink(UiText.T("负责人：") + P(p.Owner), () => Open("person", p.Owner)));
            Line(UiText.T("目标日期"), p.Target);
            // The completion time appears only once Completed is set.
            if (p.Completed != null) Line(UiText.T("完成时间"), WorkTime.Show(p.Completed));
            var pm = matters.Where(x => x.ProjectId == p.Id).ToList(); Section(UiText.T("关联事项 · ") + pm.Count); a = Actions();
            // A new matter can only be created on an active project, but linking an existing
            // matter is offered in every status.
            if (p.Status == "active") a.Children.Add(Btn(UiText.T("在此项目新建事项"), () => EditMatter(null, p.Id), false));
            a.Children.Add(Btn(UiText.T("关联已有事项"), () => LinkMatter(p), false));
            if (pm.Count == 0) detail.Children.Add(Txt(UiText.T("尚未关联事项，可新建或从已有事项中选择。"), 12));
            // Removal calls MoveMatter with a null target, which leaves the matter without a
            // project. The project page is then reopened, so the removed matter no longer lists
            // here.
            foreach (var m in pm) { detail.Children.Add(RecordLink(m.Title + " · " + UiText.T(m.Status == "active" ? "进行中" : "已完成"), () => Open("matter", m.Id))); detail.Children.Add(Btn(UiText.T("移出项目：") + m.Title, async () => { await RunEvent(() => commands.MoveMatter(m, null)); Refresh(); Open("project", p.Id); }, false)); }
            // store.ProjectTasks decides which tasks belong. Each task is labelled as direct when
            // it has no MatterId, and otherwise names its source matter.
            var tasksInProject = store.ProjectTasks(p.Id); Section(UiText.T("项目待办 · ") + tasksInProject.Count);
            if (p.Status == "active") detail.Children.Add(Btn(UiText.T("新建项目直属待办"), () => EditTask(null, null, p.Id), false));
            foreach (var t in tasksInProject) detail.Children.Add(RecordLink(t.Title + " · " + UiText.T(t.StatusLabel) + "\n" + (t.MatterId == null ? UiText.T("项目直属") : UiText.T("来源事项：") + M(t.MatterId)), () => Open("task", t.Id)));
            if (tasksInProject.Count == 0) detail.Children.Add(Txt(UiText.T("暂无待办。可在事项中拆分下一步，或新增直属待办。"), 12));
            Section(UiText.T("事项费用")); foreach (var item in pm) detail.Children.Add(RecordLink(item.Title + "\n" + FinanceSummary(item.Id), () => Open("matter", item.Id)));
            // The waiting section reuses tasksInProject and keeps only tasks whose Status is
            // "waiting".
            Section(UiText.T("等待跟进")); Links(tasksInProject.Where(t => t.Status == "waiting"), UiText.T("暂无等待中的待办"));
            Section(UiText.T("相关会议")); detail.Children.Add(Btn(UiText.T("在此项目新建会议"), () => EditMeeting(null, null, p.Id, null), false));
            var related = store.ProjectMeetings(p.Id); if (!related.Any()) detail.Children.Add(Txt(UiText.T("暂无相关会议。"), 12));
            // A meeting can show several reasons joined with " / ": a direct project link, a
            // MatterIds entry among the linked matters, or a TaskIds entry among the project
            // tasks. For example, a meeting linked directly to this project that also lists one of
            // its matters shows both reasons.
            foreach (var m in related) { var why = new List<string>(); if (m.DirectProjectId == p.Id) why.Add(UiText.T("直接关联项目")); if (m.MatterIds.Overlaps(pm.Select(x => x.Id))) why.Add(UiText.T("经关联事项")); if (m.TaskIds.Overlaps(tasksInProject.Select(t => t.Id))) why.Add(UiText.T("经待办关联")); detail.Children.Add(RecordLink(m.Title + " · " + UiText.T(m.StatusLabel) + "\n" + string.Join(" / ", why), () => Open("meeting", m.Id))); }
            // Collects every person ID that touches the project: the owner, matter owners and
            // participants, task owners and participants, waiting persons and meeting attendees.
            // The same ID can occur many times.
            Section(UiText.T("相关人员与职责")); var names = new[] { p.Owner }.Concat(pm.Select(m => m.Owner)).Concat(pm.SelectMany(m => m.Participants.Keys)).Concat(tasksInProject.Select(t => t.Owner)).Concat(tasksInProject.SelectMany(t => t.Participants.Keys)).Concat(tasksInProject.Where(t => t.WaitingPerson != null).Select(t => t.WaitingPerson)).Concat(related.SelectMany(m => m.Attendees));
            // The HashSet shows each ID once, and its roles are found by checking every source
            // again. Someone who owns a matter and attends a meeting therefore gets one link that
            // lists both roles.
            foreach (var id in new HashSet<string>(names)) { var roles = new List<string>(); if (id == p.Owner)roles.Add(UiText.T("项目负责人")); if (pm.Any(m => m.Owner == id))roles.Add(UiText.T("事项负责人")); if (tasksInProject.Any(t => t.Owner == id))roles.Add(UiText.T("待办负责人")); if (pm.Any(m => m.Participants.ContainsKey(id)) || tasksInProject.Any(t => t.Participants.ContainsKey(id)))roles.Add(UiText.T("参与工作")); if (tasksInProject.Any(t => t.WaitingPerson == id))roles.Add(UiText.T("等待对象")); if (related.Any(m => m.Attendees.Contains(id))) roles.Add(UiText.T("会议名单（详见会议状态）")); detail.Children.Add(RecordLink(P(id) + " · " + string.Join("、", roles), () => Open("person", id))); }
            LinkedFiles("project", p.Id);
        }

        /// <summary>
        /// The message counts tasks whose MatterId is this matter, because their effective project
        /// follows the matter. The method returns Confirm's answer.
        /// </summary>
        bool ConfirmMove(Matter m, string target) => Confirm(UiText.T("事项「") + m.Title + UiText.T("」\n从：") + ProjectName(m.ProjectId) + UiText.T("\n移至：") + ProjectName(target) + "\n" + tasks.Count(t => t.MatterId == m.Id) + UiText.T(" 条待办的有效项目将跟随变化；通过事项或待办显示的会议随之更新。直接关联原项目的会议继续保留。"), UiText.T("确认事项归属"));

        /// <summary>
        /// All matters are listed, and those already in this project are disabled. Any chosen
        /// matter whose ProjectId differs, including one with no project, must pass ConfirmMove. If
        /// the user declines, the method returns before MoveMatter and before Accept.
        /// </summary>
        void LinkMatter(Project p) { var f = new Form(Window, UiText.T("关联已有事项"), false); f.Info(UiText.T("选择已有事项，不会复制事项或待办。每次关联一件，属于其他项目时需确认转移。")); var choice = f.Select(UiText.T("选择事项 *"), matters.Select(m => K(m.Id, m.Title + " · " + ProjectName(m.ProjectId)))); foreach (ComboBoxItem item in choice.Items) if (matters.Find(x => x.Id == (string)item.Tag).ProjectId == p.Id) item.IsEnabled = false; RunForm(f, async () => { var m = matters.Find(x => x.Id == Value(choice)); if (m.ProjectId != p.Id && !ConfirmMove(m, p.Id)) return; await commands.MoveMatter(m, p.Id); f.Accept(); }); }

        /// <summary>
        /// Active matters in the project and direct tasks that are not completed or cancelled block
        /// completion. Save is enabled only when both counts are zero, so one active matter and no
        /// pending tasks keeps it disabled. After EndProject with true, the result is unfollowed
        /// and saved again. In cloud mode the record is first looked up in the store by Id, and
        /// Single needs exactly one match.
        /// </summary>
        void CompleteProject(Project p) { var f = new Form(Window, UiText.T("完成项目检查"), false); var active = matters.Where(x => x.ProjectId == p.Id && x.Status == "active").ToList(); var pending = tasks.Where(t => t.DirectProjectId == p.Id && t.MatterId == null && t.Status != "completed" && t.Status != "cancelled").ToList(); f.Info(UiText.T("未结束事项 ") + active.Count + UiText.T(" 件，未结束直属待办 ") + pending.Count + UiText.T(" 条。需先处理完这些记录。")); foreach (var m in active) f.Button(UiText.T("查看事项：") + m.Title, () => Open("matter", m.Id)); foreach (var t in pending) f.Button(UiText.T("查看待办：") + t.Title, () => Open("task", t.Id)); f.Info(UiText.T("项目完成不会删除历史，也不表示合同与费用已结清。")); f.Save.Content = UiText.T("完成项目"); f.Save.IsEnabled = active.Count + pending.Count == 0; RunForm(f, async () => { var done = await commands.EndProject(p, true); if (commands.IsCloud) done = store.Projects().Single(x => x.Id == p.Id); done.Followed = false; await commands.SaveProject(done); f.Accept(); }); }

        void MatterProjectMeetings(Matter m)
        {
            // A matter without a ProjectId shows as an independent matter instead of a project
            // link.
            Section(UiText.T("项目与关注")); if (m.ProjectId != null) detail.Children.Add(RecordLink(UiText.T("项目：") + ProjectName(m.ProjectId), () => Open("project", m.ProjectId))); else Line(UiText.T("项目"), UiText.T("独立事项"));
            // The matter's flag is flipped first, so FollowMatter receives the new value.
            detail.Children.Add(Btn(m.Followed ? UiText.T("取消关注") : UiText.T("关注事项"), () => { m.Followed = !m.Followed; return RunEvent(() => commands.FollowMatter(m, m.Followed)); }, false));
            Section(UiText.T("相关会议")); detail.Children.Add(Btn(UiText.T("在此事项新建会议"), () => EditMeeting(null, m.Id, null, null), false));
            var related = store.MatterMeetings(m.Id);
            if (!related.Any()) detail.Children.Add(Txt(UiText.T("暂无相关会议。"), 12));
            // A meeting that lists this matter in MatterIds is marked as directly linked. Any
            // other meeting from store.MatterMeetings is labelled as reached through the matter's
            // tasks.
            foreach (var mt in related) detail.Children.Add(RecordLink(mt.Title + " · " + UiText.T(mt.StatusLabel) + " · " + (mt.MatterIds.Contains(m.Id) ? UiText.T("直接关联事项") : UiText.T("经事项待办")), () => Open("meeting", mt.Id)));
        }

        void TaskProjectMeetings(Todo t)
        {
            // The label says whether the effective project comes through the task's matter
            // (MatterId is set) or is the task's own direct project.
            Section(UiText.T("项目与会议")); var pid = EffectiveProjectId(t);
            if (pid != null) detail.Children.Add(RecordLink((t.MatterId == null ? UiText.T("直属项目：") : UiText.T("经事项归属项目：")) + ProjectName(pid), () => Open("project", pid)));
            // The origin meeting stays shown even after it is unlinked. The suffix is added when
            // that meeting no longer lists the task in TaskIds, or is not found in meetings.
            if (t.OriginMeetingId != null) detail.Children.Add(RecordLink(UiText.T("首次来源：") + MeetingName(t.OriginMeetingId) + (meetings.Any(m => m.Id == t.OriginMeetingId && m.TaskIds.Contains(t.Id)) ? "" : UiText.T("（已解除展示关联）")), () => Open("meeting", t.OriginMeetingId)));
            // Current links come only from meetings' TaskIds and are separate from the origin
            // meeting.
            var related = meetings.Where(m => m.TaskIds.Contains(t.Id)).ToList();
            if (related.Count == 0) detail.Children.Add(Txt(UiText.T("暂无当前会议关联。"), 12));
            foreach (var m in related) detail.Children.Add(RecordLink(m.Title + " · " + UiText.T(m.StatusLabel), () => Open("meeting", m.Id)));
        }

        void MatterFinance(Matter m)
        {
            // A single summary link that opens the finance page for this matter.
            Section(UiText.T("费用")); detail.Children.Add(RecordLink(FinanceSummary(m.Id), () => Open("finance", m.Id)));
        }

        /// <summary>
        /// Contracts where the person is the counterparty, and the matters whose quotes, decisions
        /// or payments name them.
        /// </summary>
        void PersonContractsFinance(Person p)
        {
            var contracts = store.Records<Contract>().Where(c => c.Counterparty == p.Id).ToList();
            // Matter IDs come from quotes by supplier, decisions by person and payments by payee.
            // Distinct shows a matter once even when a quote and a payment both name it. The
            // heading adds contracts to these matters, so 2 contracts and 3 matters show 5.
            var ids = store.Records<Quote>().Where(q => q.Supplier == p.Id).Select(q => q.MatterId).Concat(store.Records<Decision>().Where(d => d.Person == p.Id).Select(d => d.MatterId)).Concat(store.Records<Payment>().Where(x => x.Payee == p.Id).Select(x => x.MatterId)).Distinct().ToList();
            Section(UiText.T("合同与费用 · ") + (contracts.Count + ids.Count));
            foreach (var c in contracts) detail.Children.Add(RecordLink(UiText.T("合同：") + c.Title + " · " + Money.Format(c.Amount), () => Open("contract", c.Id)));
            foreach (var id in ids) detail.Children.Add(RecordLink(UiText.T("费用：") + M(id) + "\n" + FinanceSummary(id), () => Open("finance", id)));
            if (contracts.Count + ids.Count == 0) detail.Children.Add(Txt(UiText.T("暂无合同或费用记录。"), 12));
        }

        /// <summary>
        /// Runs one save from a detail button, then rebuilds the page; a failure is shown and the
        /// page stays as it was.
        /// </summary>
        System.Threading.Tasks.Task RunEvent(Func<System.Threading.Tasks.Task> save) => SafeAsync(async () => { await save(); Refresh(); });

        void PersonProjectsMeetings(Person p)
        {
            // Owned projects are listed with no empty-state notice.
            Section(UiText.T("负责项目")); foreach (var pr in projects.Where(x => x.Owner == p.Id)) detail.Children.Add(RecordLink(pr.Title, () => Open("project", pr.Id)));
            Section(UiText.T("参会记录")); var newMeeting = Actions(); newMeeting.Children.Add(Btn(UiText.T("为此人新建会议"), () => EditMeeting(null, null, null, p.Id), false)); newMeeting.Children.Add(Btn(UiText.T("关联已参加的会议"), () => LinkPersonMeeting(p), false));
            var related = meetings.Where(m => m.Attendees.Contains(p.Id)).ToList();
            if (related.Count == 0) detail.Children.Add(Txt(UiText.T("暂无参会记录。负责项目或事项不代表参加其中所有会议。"), 12));
            // The label follows the meeting status: recorded reads as actually attended, cancelled
            // as cancelled, and any other status as planned. Removal calls SetAttendee with false
            // and then rebuilds the page through RunEvent.
            foreach (var m in related) { detail.Children.Add(RecordLink(m.Title + " · " + (m.Status == "recorded" ? UiText.T("实际参加") : m.Status == "cancelled" ? UiText.T("会议已取消") : UiText.T("计划参加")) + "\n" + (m.Start == null ? UiText.T("时间待定") : WorkTime.Show(m.Start)), () => Open("meeting", m.Id))); detail.Children.Add(Btn(UiText.T("移除参会关系：") + m.Title, () => RunEvent(() => commands.SetAttendee(m, p.Id, false)), false)); }
        }
        /// <summary>
        /// Only recorded meetings are offered, and those already listing the person are disabled.
        /// On save the attendees are checked again, and the method returns without saving or
        /// accepting if the person is already there.
        /// </summary>
        void LinkPersonMeeting(Person p) { var f = new Form(Window, UiText.T("关联已参加的会议"), false); f.Info(UiText.T("只选择已记录会议。保存会把此人加入该会议的实际参会名单。")); var choice = f.Select(UiText.T("选择已记录会议 *"), meetings.Where(m => m.Status == "recorded").Select(m => K(m.Id, m.Title + " · " + WorkTime.Show(m.Start)))); foreach (ComboBoxItem item in choice.Items) if (meetings.Find(x => x.Id == (string)item.Tag).Attendees.Contains(p.Id)) item.IsEnabled = false; RunForm(f, async () => { var m = meetings.Find(x => x.Id == Value(choice)); if (m.Attendees.Contains(p.Id)) return; await commands.SetAttendee(m, p.Id, true); f.Accept(); }); }

        /// <summary>
        /// A null original creates a new meeting. The matter, project and person arguments
        /// preselect links only for a new meeting and are ignored when editing; defaultDate is also
        /// used only for new meetings.
        /// </summary>
        void EditMeeting(Meeting original, string matter, string project, string person, DateTime? defaultDate = null)
        {
            // The "N" Guid format gives 32 hex digits without hyphens.
            var m = original ?? new Meeting { Id = Guid.NewGuid().ToString("N"), DirectProjectId = project }; if (original == null) { if (matter != null) m.MatterIds.Add(matter); if (person != null) m.Attendees.Add(person); }
            // Combines the date part of defaultDate with the current time of day, so a meeting
            // created for a chosen day starts at the present clock time on that day.
            if (original == null && defaultDate.HasValue) m.Start = WorkTime.Stamp(defaultDate.Value.Date + WorkTime.Now.TimeOfDay);
            var f = new Form(Window, original == null ? UiText.T("新建会议") : UiText.T("编辑会议与纪要"), false);
            f.SaveOnLeave = true;
            // Each checkbox that turns a time on gets the same text as its automation name, so
            // screen readers announce what it enables.
            var title = f.Input(UiText.T("会议名称 *"), m.Title, false); var start = f.Moment(UiText.T("开始时间"), m.Start, true); start.EnabledChoice.Content = UiText.T("设置开始时间"); AutomationProperties.SetName(start.EnabledChoice, UiText.T("设置开始时间")); var end = f.Moment(UiText.T("结束时间"), m.End, true); end.EnabledChoice.Content = UiText.T("设置结束时间"); AutomationProperties.SetName(end.EnabledChoice, UiText.T("设置结束时间")); var location = f.Input(UiText.T("地点"), m.Location, false);
            var status = f.Select(UiText.T("记录状态"), new[] { K("planned", "计划中"), K("recorded", UiText.T("已记录（参会名单代表实际参加）")), K("cancelled", "已取消") }, m.Status);
            var attendees = MultiChoice(f, UiText.T("参会人员"), people.Select(p => K(p.Id, p.Display)), m.Attendees); var linked = MultiChoice(f, UiText.T("关联事项"), matters.Select(x => K(x.Id, x.Title + " · " + ProjectName(x.ProjectId))), m.MatterIds); var direct = f.Select(UiText.T("直接关联项目（额外关联，可不选）"), ProjectChoices(UiText.T("不设置直接项目")), m.DirectProjectId ?? ""); f.Info(UiText.T("事项所属项目会自动汇集此会议；这里的直接项目是额外关联。会议保存后，可在详情新建或关联待办。"));
            // The cancel reason box is editable only while the status is cancelled, and this is
            // re-checked on every selection change.
            var agenda = f.Input(UiText.T("会前议题"), m.Agenda, true); var discussion = f.Input(UiText.T("讨论记录"), m.Discussion, true); var minutes = f.Input(UiText.T("会议纪要"), m.Minutes, true); var decisions = f.Input(UiText.T("会议决定文本"), m.Decisions, true); f.Info(UiText.T("会议决定只保存文字，不会生成财务方案选定记录。资料可在会议详情中添加或关联。")); var reason = f.Input(UiText.T("取消原因（已取消时必填）"), m.CancelReason, true); reason.IsEnabled = m.Status == "cancelled"; status.SelectionChanged += (_, __) => reason.IsEnabled = Value(status) == "cancelled";
            RunForm(f, async () => {
                // Read before the fields are copied, so the check below can tell a ticked box with
                // no usable stamp from an unticked one.
                var dateWasSet = start.EnabledChoice.IsChecked == true;
                m.Title = title.Text; m.Start = start.Stamp; m.End = end.Stamp; m.Location = location.Text; m.Status = Value(status); m.DirectProjectId = Null(Value(direct)); m.Attendees = Selected(attendees); m.MatterIds = Selected(linked); m.Agenda = agenda.Text; m.Discussion = discussion.Text; m.Minutes = minutes.Text; m.Decisions = decisions.Text; m.CancelReason = reason.Text;
                // Stamp rejects an incomplete date. A ticked start box with no usable value is
                // rejected here rather than saved as "no start time".
                if (dateWasSet && m.Start is null) throw new Exception(UiText.T("请填写完整的日期、24 小时制小时和两位数分钟"));
                // End and start are compared as stamp strings with ordinal order, so the check
                // holds only if character order matches time order. It is skipped when the start
                // box is unticked.
                if (m.End is not null && dateWasSet && string.CompareOrdinal(m.End, m.Start) < 0) throw new Exception(UiText.T("结束时间不能早于开始时间"));
                // Both stamps are passed through Stamp again before saving.
                if (m.Start is not null) m.Start = WorkTime.Stamp(m.Start); if (m.End is not null) m.End = WorkTime.Stamp(m.End);
                // A cancelled status needs a non-empty reason, otherwise the save throws this
                // message.
                if (m.Status == "cancelled" && m.CancelReason.Length == 0) throw new Exception(UiText.T("取消会议时请填写取消原因"));
                // Accept is reached only if SaveMeeting completes without throwing.
                await commands.SaveMeeting(m);
                f.Accept();
            });
        }
    }
}
