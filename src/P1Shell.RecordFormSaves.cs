/*
 * Form-save handlers and two control-sync helpers for the shell. A save handler reads values from
 * WPF controls and may ask the user to confirm through the Form, returning early on refusal. It
 * then awaits one command through `commands`, and after that it sets `view` to select the saved
 * record, accepts the form or shows a note. Accept and Note come after the awaited command, so a
 * command that throws leaves the form open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        async Task SaveQuickUnscheduled()
        {
            // The writable check runs before an id is assigned or anything is sent.
            commands.RequireWritable();
            // The id survives a failed Create because it is cleared only after success, so a retry
            // reuses the same id.
            if(quickId==null) quickId=Guid.NewGuid().ToString("N");
            var created=await commands.Create(quickId, quick.Text, "", null, null);
            quickId=null;
            quick.Text="";
            // Navigates to the current-task page, clears the plan, owner, waiting, matter, project
            // and query filters, and selects the created task.
            view.Page="task"; view.State="当前";
            view.Plan=null;
            view.Owner=view.Waiting=view.Matter=view.Project=null;
            view.Query=""; view.Kind="task"; view.Id=created.Id;
            Refresh();
            Note(UiText.T("已保存到未安排；可编辑补充人员、事项和日期。"));
        }
        async void SubmitQuick()
        {
            // The async void entry point hands the actual save to SafeAsync.
            await SafeAsync(SaveQuickUnscheduled);
        }
        async Task SavePersonForm(Form f, Person p, TextBox name, TextBox org, TextBox dept, TextBox role, TextBox desc, TextBox phone, TextBox email, Action<Person> after)
        {
            // Skips the person being edited by Id, and compares trimmed input against stored names
            // as they are. The saved Name is the untrimmed text.
            if(people.Any(x=>x.Id!=p.Id && x.Name==name.Text.Trim()) && !f.Confirm(UiText.T("存在同名人员。仍创建/保存独立联系人吗？"))) return;
            var saved=await commands.SavePerson(new Person{ Id=p.Id, Version=p.Version, Name=name.Text, Organization=org.Text, Department=dept.Text, Role=role.Text, Description=desc.Text, Phone=phone.Text, Email=email.Text });
            f.Accept();
            // With a callback, the saved person goes to the caller instead of changing the
            // selection.
            if(after!=null) after(saved);
            else { view.Kind="person"; view.Id=saved.Id; }
            Note(UiText.T("人员资料已保存。"));
        }
        async Task SaveMatterForm(Form f, Matter m, Matter original, TextBox title, TextBox desc, ComboBox owner, ComboBox project, TextBox phase, SchedulePicker due, Dictionary<string, TextBox> participants)
        {
            if(matters.Any(x=>x.Id!=m.Id && x.Title==title.Text.Trim()) && !f.Confirm(UiText.T("已有同名事项，仍保存为独立事项吗？"))) return;
            string projectId=Null(Value(project));
            // Only edits of an existing matter need ConfirmMove, and only when the project
            // actually changes.
            if(original!=null && m.ProjectId!=projectId && !ConfirmMove(m, projectId)) return;
            // Followed is copied from the existing matter because the form has no control for it.
            var saved=await commands.SaveMatter(new Matter{ Id=m.Id, Version=m.Version, Title=title.Text, Description=desc.Text, Owner=Value(owner), ProjectId=projectId, Followed=m.Followed, Phase=phase.Text, Due=due.DateValue, DueTime=due.TimeValue, Participants=ReadParticipants(participants) });
            view.Kind="matter"; view.Id=saved.Id;
            f.Accept();
            Note(UiText.T("事项已保存，可添加下一步待办。"));
        }
        void SyncProjectWithMatter(ComboBox matter, ComboBox project)
        {
            // The project picker is disabled whenever a matter is chosen, and its selection then
            // follows that matter's project.
            project.IsEnabled=string.IsNullOrEmpty(Value(matter));
            if(project.IsEnabled) return;
            var found=matters.Find(x=>x.Id==Value(matter));
            string derived=found!=null ? (found.ProjectId ?? "") : "";
            // An unknown matter or one without a project yields "", and if no item carries the tag
            // the selection becomes null.
            project.SelectedItem=project.Items.Cast<ComboBoxItem>().FirstOrDefault(i=>(string)i.Tag==derived);
        }
        async Task SaveTaskForm(Form f, Todo t, Todo original, Meeting source, TextBox title, TextBox notes, ComboBox owner, ComboBox matter, ComboBox project, SchedulePicker planned, ComboBox duration, SchedulePicker due, MomentPicker reminder, Dictionary<string, TextBox> participants, TaskMeetingFields linkedMeeting)
        {
            // Checks the raw picker value before Null normalizes it, so a meeting linked to
            // several matters needs an explicit choice.
            if(source!=null && source.MatterIds.Count>1 && Value(matter)==null) throw new ArgumentException(UiText.T("请选择一个主事项，或明确选择独立待办。"));
            var edited=t.Copy();
            edited.Title=title.Text; edited.Notes=notes.Text; edited.Owner=Value(owner);
            edited.MatterId=Null(Value(matter));
            // A direct project is kept only for a task with no matter.
            edited.DirectProjectId=edited.MatterId==null ? Null(Value(project)) : null;
            edited.Planned=planned.DateValue; edited.PlannedTime=planned.TimeValue;
            // Duration applies only with a planned time, and int.Parse throws on a non-numeric
            // duration value.
            edited.PlannedMinutes=edited.PlannedTime==null ? 0 : int.Parse(Value(duration));
            edited.ValidatePlanDuration();
            edited.Due=due.DateValue; edited.DueTime=due.TimeValue;
            if(reminder!=null) edited.ReminderAt=reminder.Stamp;
            edited.Participants=ReadParticipants(participants);
            // Ordinal string comparison of "date time", with a missing due time treated as 23:59.
            // For example, planned 18:00 against a due date with no time on the same day compares
            // with 23:59 and does not prompt.
            if(edited.Planned!=null && edited.Due!=null && string.CompareOrdinal(edited.Planned+" "+edited.PlannedTime, edited.Due+" "+(edited.DueTime ?? "23:59"))>0 && !f.Confirm(UiText.T("计划晚于截止，仍按此安排保存吗？"))) return;
            if(original!=null && (original.MatterId!=edited.MatterId || original.DirectProjectId!=edited.DirectProjectId)
                && !f.Confirm(UiText.T("待办归属将改变：\n原：")+M(original.MatterId)+" / "+ProjectName(EffectiveProjectId(original))+UiText.T("\n新：")+M(edited.MatterId)+" / "+ProjectName(EffectiveProjectId(edited))+UiText.T("\n只移动本条待办，会议引用与首次来源保留。继续吗？"))) return;
            // Read may yield null, which falls through to the other save paths.
            var meeting=linkedMeeting==null ? null : linkedMeeting.Read(edited);
            Todo saved;
            // A linked meeting takes precedence over a source meeting, and otherwise the task is
            // saved on its own.
            if(meeting!=null) saved=await commands.CreateTaskMeeting(edited, meeting);
            else if(source!=null) saved=await commands.CreateMeetingTask(source, edited);
            else saved=await commands.SaveTask(edited);
            view.Kind="task"; view.Id=saved.Id;
            f.Accept();
            Note(meeting==null ? UiText.T("待办已保存，相关人员和事项视图已更新。") : UiText.T("待办与关联会议已保存。"));
        }
        async Task SaveWaitingForm(Form f, Todo t, ComboBox person, MomentPicker at)
        {
            string stamp=at.Stamp;
            // Asks for confirmation only when a stamp is given and it is before the current work
            // time.
            if(stamp!=null && WorkTime.Local(stamp)<WorkTime.Now && !f.Confirm(UiText.T("这个时间已经过去，保存后会进入逾期跟进并触发提醒。继续吗？"))) return;
            // The chosen person and stamp go with the "waiting" status and no reason.
            await commands.ChangeStatus(t, "waiting", Value(person), stamp, null);
            f.Accept();
            Note(UiText.T("等待安排已保存，其他人的待办保持原值。"));
        }
        async Task SaveStatusForm(Form f, Todo t, ComboBox status)
        {
            await commands.ChangeStatus(t, Value(status), null, null, null);
            f.Accept();
        }
        async Task SaveFollow(Form f, Todo t, string id, TextBox content, MomentPicker occurred, ComboBox outcome, MomentPicker next)
        {
            // Only the "received" outcome completes the task.
            bool received=Value(outcome)=="received";
            if(received && !f.Confirm(UiText.T("确认这条待办要求的完整结果已收到？\n只完成本条待办，不会结束事项或其他人的等待。"))) return;
            // The next follow-up stamp is sent only when the result has not been received.
            await commands.RecordFollowUp(t, id, occurred.Stamp, content.Text, received, received ? null : next.Stamp);
            f.Accept();
            Note(received ? UiText.T("本条待办已完成，事项和其他待办保持原状态。") : UiText.T("已记录本次联系，继续等待下次跟进。"));
        }
        async Task SaveCorrection(Form f, FollowUp h, TextBox content, TextBox reason)
        {
            await commands.CorrectFollowUp(h, content.Text, reason.Text);
            f.Accept();
        }
        async Task SaveCancel(Form f, Todo t, TextBox reason)
        {
            await commands.ChangeStatus(t, "cancelled", null, null, reason.Text);
            f.Accept();
            Note(UiText.T("待办已取消，可从已取消中恢复。"));
        }
        async Task SaveRestore(Form f, Todo t, ComboBox status, ComboBox person, MomentPicker at)
        {
            bool waiting=Value(status)=="waiting";
            // Person and stamp are used only when restoring to "waiting".
            string next=waiting ? at.Stamp : null;
            if(waiting && next!=null && WorkTime.Local(next)<WorkTime.Now && !f.Confirm(UiText.T("原跟进时间已过期。确认仍恢复到这个时间并立即待跟进？"))) return;
            await commands.ChangeStatus(t, Value(status), waiting ? Value(person) : null, next, null);
            f.Accept();
            Note(UiText.T("待办已恢复，历史联系记录保留。"));
        }
        async Task SaveMatterCompletion(Form f, Matter m)
        {
            await commands.EndMatter(m, true);
            f.Accept();
            Note(UiText.T("事项已完成。需要新增待办时请先重新打开事项。"));
        }
        async Task SaveSnooze(Form f, Reminder r, Dictionary<string, long> expected, ComboBox choice, MomentPicker custom)
        {
            // The "custom" choice takes its time from the picker, and any other choice is a number
            // parsed from its value.
            bool useCustom=Value(choice)=="custom"; string snoozed=useCustom ? custom.Stamp : null;
            // A custom choice with no time is rejected before any command is sent.
            if(useCustom && snoozed==null) throw new ArgumentException(UiText.T("请填写稍后提醒时间。"));
            // A preset sends the parsed number with no stamp, while a custom choice sends 0 with
            // the stamp. `expected` is passed through unchanged.
            await commands.MarkReminders(new[] { r.Id }, "snooze", useCustom ? 0 : int.Parse(Value(choice)), snoozed, expected);
            f.Accept(); ClearReminderBanner(); Note(UiText.T("稍后提醒已保存，业务时间保持原值。"));
        }
        void UpdateFollowUpNext(ComboBox outcome, MomentPicker next)
        {
            // The next-follow-up picker is enabled only for the "continue" outcome.
            next.IsEnabled=Value(outcome)=="continue";
        }
    }
}
