using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        /// <summary>
        /// A new Person gets a 32-character hex id from Guid "N" format. When editing, the same
        /// Person instance is passed to SavePersonForm with no copy, unlike EditTask. The after
        /// callback is passed through unchanged so callers such as PersonChoice can react to the
        /// saved person.
        /// </summary>
        private void EditPerson(Person original, Action<Person> after)
        {
            var f = new Form(Window, original == null ? UiText.T("新建人员") : UiText.T("编辑人员资料"), false);
            var p = original ?? new Person { Id = Guid.NewGuid().ToString("N") };
            var name = f.Input(UiText.T("姓名 *"), p.Name, false);
            var org = f.Input(UiText.T("公司 / 组织"), p.Organization, false);
            var dept = f.Input(UiText.T("部门"), p.Department, false);
            var role = f.Input(UiText.T("职务 / 关系"), p.Role, false);
            var desc = f.Input(UiText.T("人物说明"), p.Description, true);
            var phone = f.Input(UiText.T("电话"), p.Phone, false);
            var email = f.Input(UiText.T("邮箱"), p.Email, false);
            RunForm(f, () => SavePersonForm(f, p, name, org, dept, role, desc, phone, email, after));
        }

        private ComboBox PersonChoice(Form f, string label, string selected)
        {
            // The cast throws InvalidCastException unless f.Select returns a PersonComboBox for
            // these arguments. SetPeople is called right after so the combo holds the current
            // people list alongside the id/Display items.
            var combo = (PersonComboBox)f.Select(label, people.Select(p => K(p.Id, p.Display)), selected, true, null, null);
            combo.SetPeople(people);
            f.Button(UiText.T("新建人员并选用"), () =>
            {
                // After the nested person dialog saves, people is reloaded from the store and
                // passed to the combo again. The new person is then appended by hand as the last
                // item, so selecting Count - 1 picks exactly that person.
                EditPerson(null, p =>
                {
                    people = store.People();
                    combo.SetPeople(people);
                    combo.Items.Add(new ComboBoxItem { Content = p.Display, Tag = p.Id });
                    combo.SelectedIndex = combo.Items.Count - 1;
                });
            });
            return combo;
        }

        /// <summary>
        /// Builds one checkbox-and-note card per entry in people and returns the note boxes keyed
        /// by person Id. An id in original with no matching person gets no card, so
        /// ReadParticipants will not return it.
        /// </summary>
        private Dictionary<string, TextBox> ParticipantFields(Form f, Dictionary<string, string> original)
        {
            var fields = new Dictionary<string, TextBox>();
            var group = f.Group(UiText.T("参与人员与角色"), original.Count > 0);
            group.Children.Add(new TextBlock { Text = UiText.T("勾选参与人，再填写角色或分工。"), FontSize = 12, Foreground = Muted, Margin = new Thickness(0, 0, 0, 12) });
            foreach (Person person in people)
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.42, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.58, GridUnitType.Star) });
                var check = new CheckBox
                {
                    Content = new TextBlock { Text = person.Display, TextWrapping = TextWrapping.Wrap },
                    IsChecked = original.ContainsKey(person.Id),
                    Margin = new Thickness(0, 0, 12, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                var note = new TextBox
                {
                    Text = original.ContainsKey(person.Id) ? original[person.Id] : "",
                    Height = 40,
                    MaxLength = 200
                };
                note.IsEnabled = check.IsChecked == true;
                // The CheckBox rides on the note's Tag, and ReadParticipants casts it back from
                // there; anything else stored in Tag would break that cast.
                note.Tag = check;
                note.ToolTip = UiText.T("角色或分工，例如方案确认、报价沟通");
                // The hint and the note share one grid cell so the hint draws over the empty box.
                // Because the hint is not hit-testable, clicks still reach the TextBox.
                var noteHost = new Grid();
                Grid.SetColumn(noteHost, 1);
                noteHost.Children.Add(note);
                var hint = new TextBlock
                {
                    Text = UiText.T("角色或分工"),
                    FontSize = 12,
                    Foreground = Muted,
                    Margin = new Thickness(12, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false
                };
                noteHost.Children.Add(hint);
                // The hint shows only while the note is empty. The next line sets its first state
                // because the initial Text was assigned before this handler existed.
                note.TextChanged += (s, e) => hint.Visibility = note.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                hint.Visibility = note.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                AutomationProperties.SetName(check, UiText.T("参与：") + person.Display);
                AutomationProperties.SetName(note, UiText.T("参与角色：") + person.Display);
                var card = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12),
                    Margin = new Thickness(0, 0, 0, 8),
                    BorderThickness = new Thickness(1),
                    Child = grid
                };
                // This one closure keeps the note's enabled state and the card's colours in step
                // with the checkbox. It is called once below to paint the starting state.
                Action update = () =>
                {
                    note.IsEnabled = check.IsChecked == true;
                    card.Background = check.IsChecked == true ? UiTheme.Brush("#F1F5FF") : UiTheme.Brush("#FFFFFF");
                    card.BorderBrush = check.IsChecked == true ? UiTheme.Brush("#91ACF2") : UiTheme.Brush("#E1E7F0");
                };
                check.Checked += (s, e) => update();
                check.Unchecked += (s, e) => update();
                update();
                grid.Children.Add(check);
                grid.Children.Add(noteHost);
                group.Children.Add(card);
                // Indexer assignment means two people with the same Id would leave only the later
                // note in the map.
                fields[person.Id] = note;
                // The tracked snapshot joins check state and note text, e.g. "True|报价沟通" or
                // "False|". A null IsChecked contributes an empty string.
                f.Track(() => check.IsChecked + "|" + note.Text);
            }
            return fields;
        }

        /// <summary>
        /// Keeps only rows whose checkbox is checked. The note text is returned untrimmed and may
        /// be empty, so a checked person with no role maps to "".
        /// </summary>
        private static Dictionary<string, string> ReadParticipants(Dictionary<string, TextBox> fields)
        {
            return fields
                .Where(p => ((CheckBox)p.Value.Tag).IsChecked == true)
                .ToDictionary(p => p.Key, p => p.Value.Text);
        }

        /// <summary>
        /// Returns the selected item's Tag as the option key. It returns null when nothing is
        /// selected or the selection is not a ComboBoxItem, and the cast throws if Tag is not a
        /// string.
        /// </summary>
        private static string Value(ComboBox c)
        {
            var item = c.SelectedItem as ComboBoxItem;
            if (item != null)
                return (string)item.Tag;
            return null;
        }

        /// <summary>
        /// A new matter takes the given projectId, which then preselects the project choice. The
        /// original is passed to SaveMatterForm alongside m, so the save can tell a new matter from
        /// an edit.
        /// </summary>
        private void EditMatter(Matter original, string projectId = null)
        {
            var m = original ?? new Matter { Id = Guid.NewGuid().ToString("N"), ProjectId = projectId };
            var f = new Form(Window, original == null ? UiText.T("新建事项") : UiText.T("编辑事项"), false);
            var title = f.Input(UiText.T("事项名称 *"), m.Title, false);
            var desc = f.Input(UiText.T("目标 / 范围"), m.Description, true);
            var owner = PersonChoice(f, UiText.T("事项负责人"), m.Owner);
            var project = f.Select(UiText.T("所属项目"), ProjectChoices(UiText.T("独立事项")), m.ProjectId ?? "", false, null, null);
            var phase = f.Input(UiText.T("阶段"), m.Phase, false);
            var due = f.Schedule(UiText.T("事项截止"), m.Due, m.DueTime);
            var participants = ParticipantFields(f, m.Participants);
            RunForm(f, () => SaveMatterForm(f, m, original, title, desc, owner, project, phase, due, participants));
        }

        /// <summary>
        /// Trims non-blank text and turns blank or null into null: "  a " gives "a", and "   "
        /// gives null.
        /// </summary>
        private static string Null(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
                return text.Trim();
            return null;
        }

        private void EditTask(Todo original, string matterId, string projectId = null, Meeting source = null, DateTime? defaultDate = null, Meeting recoveredMeeting = null)
        {
            // && binds tighter than ||, so the form counts as new when there is no original, or
            // when recovering a meeting and the original has Version 0.
            bool isNew = original == null || recoveredMeeting != null && original.Version == 0L;
            // Edits work on original.Copy(), so the form changes only a copy, which is what
            // SaveTaskForm receives.
            var t = original == null ? new Todo { Id = Guid.NewGuid().ToString("N"), MatterId = matterId, DirectProjectId = projectId } : original.Copy();
            var f = new Form(Window, isNew ? UiText.T("新建待办") : UiText.T("编辑待办"), false);
            if (original == null && defaultDate.HasValue)
            {
                t.Planned = WorkTime.Date(defaultDate.Value);
                t.PlannedTime = WorkTime.Now.ToString("HH:mm");
            }
            var title = f.Input(UiText.T("待办标题 *"), t.Title, false);
            var notes = f.Input(UiText.T("补充说明"), t.Notes, true);
            var owner = PersonChoice(f, UiText.T("待办负责人"), t.Owner);
            var matterChoices = new[] { K("", UiText.T("独立待办")) }
                .Concat(matters.Select(m => K(m.Id, m.Title + (m.Status == "completed" ? UiText.T("（已完成）") : ""))));
            string selectedMatter = source == null || source.MatterIds.Count <= 1 ? t.MatterId ?? "" : null;
            var matter = f.Select(UiText.T("所属事项"), matterChoices, selectedMatter, false, null, null);
            if (source != null)
                f.Info(UiText.T("来源会议：") + source.Title + (source.MatterIds.Count > 1 ? UiText.T("\n本次涉及多个事项，请明确选择一个事项，或选择独立待办。") : ""));
            var project = f.Select(UiText.T("所属项目（事项内自动跟随）"), ProjectChoices(UiText.T("不归属项目")), EffectiveProjectId(t) ?? "", false, null, null);
            // The project picker is usable only while no matter is chosen, since a matter's
            // project then applies. Later matter changes go through SyncProjectWithMatter.
            project.IsEnabled = string.IsNullOrEmpty(Value(matter));
            matter.SelectionChanged += (s, e) => SyncProjectWithMatter(matter, project);
            f.Info(UiText.T("所属事项确定后，项目随事项归属；脱离事项时，请在直属项目中明确保留或取消项目归属。"));
            var planned = f.Schedule(UiText.T("计划安排"), t.Planned, t.PlannedTime);
            var minutes = Enumerable.Range(1, 96).Select(n => n * 15).Concat(new[] { t.PlannedMinutes });
            var durationChoices = new[] { K("0", UiText.T("只记录开始时间")) }
                .Concat(minutes.Where(n => n > 0).Distinct().OrderBy(n => n)
                    .Select(n => K(n.ToString(), n >= MinutesPerHour
                        ? (n / MinutesPerHour) + UiText.T("小时") + (n % MinutesPerHour > 0 ? (n % MinutesPerHour) + UiText.T("分钟") : "")
                        : n + UiText.T("分钟"))));
            var duration = f.Select(UiText.T("计划用时（不影响截止时间）"), durationChoices, t.PlannedMinutes.ToString(), false, null, null);
            var due = f.Schedule(UiText.T("截止安排"), t.Due, t.DueTime);
            var reminder = t.Status != "waiting" ? f.Moment(UiText.T("提醒时间"), t.ReminderAt, true) : null;
            var participants = ParticipantFields(f, t.Participants);
            TaskMeetingFields linkedMeeting = null;
            if (source == null && isNew && (view.Page == "task" || recoveredMeeting != null))
            {
                linkedMeeting = new TaskMeetingFields(() => { }, recoveredMeeting);
                f.InsertAfter(duration, linkedMeeting);
                f.Track(() => linkedMeeting.Snapshot);
            }
            RunForm(f, () => SaveTaskForm(f, t, original, source, title, notes, owner, matter, project, planned, duration, due, reminder, participants, linkedMeeting));
        }

        private void EditFollow(Todo t)
        {
            var f = new Form(Window, t.Status == "waiting" ? UiText.T("调整等待安排") : UiText.T("设为等待中"), false);
            f.Info(UiText.T("目标：") + t.Title + UiText.T("\n跟进人固定为自己；每条待办只等一个人。调整安排不计为实际联系。"));
            var person = PersonChoice(f, UiText.T("等待对象 *"), t.WaitingPerson);
            var at = f.Moment(UiText.T("下次跟进 *"), t.FollowAt, false);
            RunForm(f, () => SaveWaitingForm(f, t, person, at));
        }

        private void SetSimpleState(Todo t)
        {
            var f = new Form(Window, UiText.T("取消等待"), false);
            f.Info(UiText.T("只取消等待安排，待办仍继续推进；原等待对象和时间保留在变更历史。"));
            var status = f.Select(UiText.T("恢复为"), new[] { K("todo", "待处理"), K("doing", "进行中") }, "todo", false, null, null);
            RunForm(f, () => SaveStatusForm(f, t, status));
        }

        private void Follow(Todo t, FollowUp recovered = null)
        {
            var f = new Form(Window, UiText.T("记录跟进"), false);
            f.Info(t.Title + UiText.T("\n当前等：") + P(t.WaitingPerson));
            // A recovered follow-up keeps its own id and prefilled values; otherwise a fresh id is
            // made before the form runs and passed to SaveFollow.
            string id = recovered != null ? recovered.Id : Guid.NewGuid().ToString("N");
            var content = f.Input(UiText.T("本次结果 *"), recovered == null ? "" : recovered.Content, true);
            var occurred = f.Moment(UiText.T("实际联系时间 *"), recovered == null ? null : recovered.Occurred, false);
            var outcomes = new[] { K("continue", UiText.T("继续等待")), K("received", UiText.T("结果已收到，完成待办")) };
            var outcome = f.Select(UiText.T("本次处理"), outcomes, recovered != null && recovered.Outcome == "received" ? "received" : "continue", false, null, null);
            var next = f.Moment(UiText.T("下次跟进（继续等待时必填）"), recovered == null ? null : recovered.Next, false);
            // The next-follow time is editable only while the outcome is "continue", and the
            // SelectionChanged handler below keeps it in step.
            next.IsEnabled = Value(outcome) == "continue";
            outcome.SelectionChanged += (s, e) => next.IsEnabled = Value(outcome) == "continue";
            RunForm(f, () => SaveFollow(f, t, id, content, occurred, outcome, next));
        }

        private void Correct(FollowUp h, string recoveredReason = null)
        {
            var f = new Form(Window, UiText.T("更正跟进记录"), false);
            f.Info(UiText.T("只更正文案，当前任务状态和跟进时间保持原值。原文会保留。"));
            var content = f.Input(UiText.T("更正内容 *"), h.Content, true);
            // A reason recovered from an earlier attempt is prefilled; otherwise the reason starts
            // empty.
            var reason = f.Input(UiText.T("更正原因 *"), recoveredReason ?? "", true);
            RunForm(f, () => SaveCorrection(f, h, content, reason));
        }

        private void CancelTask(Todo t)
        {
            var f = new Form(Window, UiText.T("取消待办"), false);
            f.Info(UiText.T("不再推进「") + t.Title + UiText.T("」。取消不算完成，保留关联与历史。"));
            // The reason starts empty each time, unlike Correct, which can recover one.
            var reason = f.Input(UiText.T("取消原因 *"), "", true);
            RunForm(f, () => SaveCancel(f, t, reason));
        }

        private void Restore(Todo t)
        {
            var f = new Form(Window, t.Status == "cancelled" ? UiText.T("恢复待办") : UiText.T("重新打开待办"), false);
            var states = new[] { K("todo", "待处理"), K("doing", "进行中"), K("waiting", "等待中") };
            var status = f.Select(UiText.T("恢复状态"), states, t.PreviousStatus ?? "todo", false, null, null);
            var person = PersonChoice(f, UiText.T("恢复等待对象"), t.PreviousWaiting);
            var at = f.Moment(UiText.T("恢复跟进时间"), t.PreviousFollow, false);
            at.IsEnabled = Value(status) == "waiting";
            status.SelectionChanged += (s, e) => at.IsEnabled = Value(status) == "waiting";
            RunForm(f, () => SaveRestore(f, t, status, person, at));
        }

        private void CompleteMatter(Matter m)
        {
            var f = new Form(Window, UiText.T("完成事项检查"), false);
            var related = store.All().Where(t => t.MatterId == m.Id).ToList();
            var open = related.Where(t => t.Active).ToList();
            f.Info(UiText.T("事项：") + m.Title + UiText.T("\n未结束：") + open.Count + UiText.T(" 条；已取消：") + related.Count(t => t.Status == "cancelled") + UiText.T(" 条。"));
            foreach (Todo task in open)
                f.Info(UiText.T("未结束：") + task.Title + " · " + UiText.T(task.StatusLabel) + " · " + P(task.Owner));
            foreach (Todo task in related.Where(t => t.Status == "cancelled"))
                f.Info(UiText.T("已取消：") + task.Title + UiText.T("\n原因：") + task.CancelReason);
            f.Info(FinanceSummary(m.Id) + UiText.T("\n完成事项不会自动结清费用，后续仍可补资料、合同和收支。"));
            f.Save.IsEnabled = !open.Any();
            RunForm(f, () => SaveMatterCompletion(f, m));
        }

        private void Poll()
        {
            // Outside cloud mode only due reminders are polled locally, and the follow and account
            // checks below are skipped.
            if (!commands.IsCloud)
            {
                PollDueReminders();
                return;
            }
            // RemoteReminderPoll is an optional hook; when unset, the cloud poll goes straight to
            // the account and follow checks.
            if (RemoteReminderPoll != null)
                RemoteReminderPoll();
            // Follows are polled for the signed-in account, which CheckAssistantAccount takes up.
            // The account's first poll is a requested one, which learns whether it has follows
            // (unsupported accounts are polled only on the assistant and following pages); later
            // ones keep RefreshProjectFollows' own interval (1 minute, 15 seconds on the following
            // page), so this 10-second tick only offers it the chance.
            CheckAssistantAccount();
            RefreshProjectFollows(projectFollowPolledAt == DateTime.MinValue);
        }

        private void ReminderDetail(Reminder r)
        {
            var t = tasks.Find(x => x.Id == r.TaskId);
            detail.Children.Add(Txt(t == null ? UiText.T("已删除的待办") : t.Title, 18, true));
            Line(UiText.T("提醒状态"), ReminderLabel(r));
            Line(UiText.T("原计划"), WorkTime.Show(r.Due));
            if (t != null)
            {
                Line(UiText.T("等待对象"), t.WaitingPerson == null ? UiText.T("无") : P(t.WaitingPerson));
                Line(UiText.T("所属事项"), M(t.MatterId));
            }
            if (r.Snoozed != null)
                Line(UiText.T("稍后时间"), WorkTime.Show(r.Snoozed));
            if (t != null)
                detail.Children.Add(Btn(UiText.T("查看待办"), new Action(() => Open("task", t.Id)), true));
            // An "invalid" reminder shows no actions. Otherwise it can be marked read or snoozed,
            // and cancelling a snooze is offered only when one is set.
            if (r.State != "invalid")
            {
                detail.Children.Add(Btn(UiText.T("标为已查看"), new Func<Task>(() => MarkRecentRemindersRead(new[] { r.Id })), false));
                detail.Children.Add(Btn(UiText.T("稍后提醒"), new Action(() => Snooze(r)), false));
                if (r.Snoozed != null)
                    detail.Children.Add(Btn(UiText.T("取消稍后提醒"), new Func<Task>(() => MarkSeen(r)), false));
            }
        }

        private void Snooze(Reminder r)
        {
            // Reminder versions are captured before the dialog opens and handed to SaveSnooze.
            // This lets the save see the reminder as it stood when the user started.
            var expected = commands.CaptureReminderVersions(new[] { r.Id });
            var f = new Form(Window, UiText.T("稍后提醒"), false);
            f.Info(UiText.T("原计划：") + WorkTime.Show(r.Due) + UiText.T("\n只推迟提示，不改变跟进时间或截止日期。"));
            var choice = f.Select(UiText.T("稍后多久"), new[] { K("10", UiText.T("10 分钟")), K("60", UiText.T("1 小时")), K("custom", UiText.T("自定义时间")) }, "10", false, null, null);
            var custom = f.Moment(UiText.T("自定义时间"), null, false);
            // The custom time starts disabled because "10" is preselected. It becomes usable only
            // while "custom" is the selected choice.
            custom.IsEnabled = false;
            choice.SelectionChanged += (s, e) => custom.IsEnabled = Value(choice) == "custom";
            RunForm(f, () => SaveSnooze(f, r, expected, choice, custom));
        }
    }
}
