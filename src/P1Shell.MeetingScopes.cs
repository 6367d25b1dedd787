/*
 * Small scope objects hold the state that the shell's meeting, attendee, task-link, cloud-sync and
 * profile screens need inside their handlers and commands. Each scope keeps the shell plus the
 * controls or records it was built around. Its methods read those controls, call shell.commands to
 * change data, then close the form with Accept or ask the shell to Refresh or Note. Combo box
 * selections are turned back into records by comparing each record's Id with P1Shell.Value of the
 * box. The profile scope switches its grid between one and two columns as its width changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Misavex.Cloud;

namespace Misavex {
    public sealed partial class P1Shell {
        private sealed partial class AttendeeRemovalScope {
            public async Task RemoveAttendee() {
                // Declining the prompt returns before any command runs, so the attendee list is
                // left as it was.
                if (!owner.shell.Confirm(UiText.T("从「") + m.Title + UiText.T("」参会名单中移除「") + owner.p.Name + UiText.T("」？会议与待办保留，会议名单也会同步更新。"), "请确认")) {
                    return;
                }
                // The false flag removes this person from the meeting. The shell is refreshed only
                // after the awaited command finishes, so the redraw shows the new list.
                await owner.shell.commands.SetAttendee(m, owner.p.Id, false);
                owner.shell.Refresh();
            }
        }
        private sealed class AttendeeAddScope {
            public Form f;
            public ComboBox choice;
            public P1Shell shell;
            public Person p;
            public async Task Save() {
                // The chosen combo box item is matched to a recorded meeting by Id. A blank or
                // stale choice finds nothing and is rejected below instead of being passed to
                // SetAttendee.
                Meeting meeting = shell.meetings.Find(IsChosen);
                if (meeting == null) {
                    throw new ArgumentException(UiText.T("请选择已记录会议；若没有，请先新建并记录会议。"));
                }
                await shell.commands.SetAttendee(meeting, p.Id, true);
                // The form is accepted only after SetAttendee(true) has completed.
                f.Accept();
            }
            public bool IsChosen(Meeting x) {
                return x.Id == P1Shell.Value(choice);
            }
        }
        private sealed class MeetingItemScope {
            public AttendeeAddScope owner;
            public ComboBoxItem item;
            public bool Matches(Meeting m) {
                // The item's Tag is cast to string and compared with the meeting Id.
                return m.Id == (string)item.Tag;
            }
        }
        private sealed class MeetingEditScope {
            public Meeting m;
            public Form f;
            public TextBox title;
            public MomentPicker start;
            public MomentPicker end;
            public TextBox location;
            public ComboBox status;
            public Dictionary<string, CheckBox> attendees;
            public Dictionary<string, CheckBox> linked;
            public ComboBox direct;
            public TextBox agenda;
            public TextBox discussion;
            public TextBox minutes;
            public TextBox decisions;
            public TextBox reason;
            public P1Shell shell;
            public Meeting original;
            public void OnStatusChanged(object s, SelectionChangedEventArgs e) {
                // The cancel reason box is editable only while the status value is "cancelled".
                reason.IsEnabled = P1Shell.Value(status) == "cancelled";
            }
            public async Task Save() {
                HashSet<string> matters = P1Shell.Selected(linked);
                // The warning appears only when editing an existing meeting, its linked matter set
                // has changed, and it already has tasks. For example, changing matters {A} to
                // {A,B} on a meeting with 3 tasks asks first, and declining aborts the save.
                if (original != null && !matters.SetEquals(original.MatterIds) && original.TaskIds.Any() && !f.Confirm(UiText.T("会议关联事项已改变，现有 ") + original.TaskIds.Count + UiText.T(" 条待办仍保留各自的原归属。要转移待办，请之后单独编辑。继续保存吗？"))) {
                    return;
                }
                // Id and Version come from m, and every other field is read from the form
                // controls. The result of SaveMeeting is kept because the view below uses its Id
                // and Updated time.
                Meeting saved = await shell.commands.SaveMeeting(new Meeting {
                    Id = m.Id,
                    Version = m.Version,
                    Title = title.Text,
                    Start = start.Stamp,
                    End = end.Stamp,
                    Location = location.Text,
                    Status = P1Shell.Value(status),
                    Attendees = P1Shell.Selected(attendees),
                    MatterIds = matters,
                    DirectProjectId = P1Shell.Null(P1Shell.Value(direct)),
                    Agenda = agenda.Text,
                    Discussion = discussion.Text,
                    Minutes = minutes.Text,
                    Decisions = decisions.Text,
                    CancelReason = reason.Text
                });
                // The view is pointed at the saved meeting's returned Id before the form closes.
                shell.view.Kind = "meeting";
                shell.view.Id = saved.Id;
                f.Accept();
                shell.Note(UiText.T("会议已保存 · ") + WorkTime.Show(saved.Updated));
            }
        }
        private sealed class MeetingScope {
            public P1Shell shell;
            public Meeting m;
            public void EditThisMeeting() {
                shell.EditMeeting(m, null, null, null, null);
            }
            public void OpenDirectProject() {
                shell.Open("project", m.DirectProjectId);
            }
            public bool IsLinkedMatter(Matter x) {
                // A matter counts only if it is linked to this meeting and also belongs to a
                // project.
                return m.MatterIds.Contains(x.Id) && x.ProjectId != null;
            }
            public bool ShowsTask(Todo t) {
                return m.TaskIds.Contains(t.Id);
            }
            public void NewTask() {
                // A matter is preset only when exactly one is linked, and the direct project only
                // when none are. For example, {A} gives matter A and no project, {} gives no
                // matter and DirectProjectId, and {A,B} gives neither.
                shell.EditTask(null, m.MatterIds.Count == 1 ? m.MatterIds.First() : null, m.MatterIds.Count == 0 ? m.DirectProjectId : null, m, null, null);
            }
            public void LinkTask() {
                shell.LinkTask(m);
            }
            public bool HasTask(Todo t) {
                return m.TaskIds.Contains(t.Id);
            }
        }
        private sealed class OpenPersonScope {
            public MeetingScope owner;
            public string id;
            /// <summary>
            /// Each open scope binds one id so a click handler can open that record without
            /// arguments.
            /// </summary>
            public void OpenPerson() {
                owner.shell.Open("person", id);
            }
        }
        private sealed class OpenMatterScope {
            public MeetingScope owner;
            public string id;
            public void OpenMatter() {
                owner.shell.Open("matter", id);
            }
        }
        private sealed class OpenProjectScope {
            public MeetingScope owner;
            public string id;
            public void OpenProject() {
                owner.shell.Open("project", id);
            }
        }
        private sealed class DecisionScope {
            public MeetingScope owner;
            public string id;
            public void EditDecision() {
                // The decision editor is given this meeting's Id along with the decision id.
                owner.shell.EditDecision(id, owner.m.Id, null);
            }
        }
        private sealed class MeetingTaskScope {
            public MeetingScope owner;
            public Todo t;
            public void OpenTask() {
                owner.shell.Open("task", t.Id);
            }
            public async Task Unlink() {
                if (!owner.shell.Confirm(UiText.T("只解除「") + t.Title + UiText.T("」与本次会议的展示关联？\n待办、状态、所属事项和首次来源会议均保留。"), "请确认")) {
                    return;
                }
                // Passing false removes only the link between this meeting and the task. The shell
                // is then refreshed so the task list updates.
                await owner.shell.commands.LinkMeetingTask(owner.m, t, false);
                owner.shell.Refresh();
            }
        }
        private sealed class LinkTaskScope {
            public Form f;
            public TextBox search;
            public ComboBox choice;
            public System.Action fill;
            public P1Shell shell;
            public Meeting m;
            public void Fill() {
                // The list is rebuilt from scratch on every call, so earlier items never pile up.
                choice.Items.Clear();
                foreach (Todo a in shell.tasks.Where(MatchesSearch)) {
                    ItemCollection e = choice.Items;
                    ComboBoxItem b = new ComboBoxItem();
                    // Tasks already linked stay visible with a suffix but are disabled below, so
                    // they can't be chosen again.
                    b.Content = a.Title + (m.TaskIds.Contains(a.Id) ? UiText.T("（已关联）") : "") + " · " + UiText.T(a.StatusLabel) + " · " + shell.P(a.Owner) + " · " + shell.M(a.MatterId);
                    b.Tag = a.Id;
                    b.IsEnabled = !m.TaskIds.Contains(a.Id);
                    e.Add(b);
                }
            }
            public void OnSearchChanged(object s, TextChangedEventArgs e) {
                // This calls the stored fill delegate rather than Fill directly.
                fill();
            }
            public async Task Link() {
                Todo task = shell.tasks.Find(IsChosen);
                if (task == null) {
                    throw new ArgumentException(UiText.T("请选择一条待办。"));
                }
                await shell.commands.LinkMeetingTask(m, task, true);
                f.Accept();
                // The note is shown after the form has been accepted.
                shell.Note(UiText.T("已关联原待办，未创建副本。"));
            }
            public bool MatchesSearch(Todo t) {
                // The search is a case-insensitive substring test over the title, owner display
                // and matter display joined with spaces. An empty search box matches every task,
                // because IndexOf of an empty string returns 0.
                return (t.Title + " " + shell.P(t.Owner) + " " + shell.M(t.MatterId)).IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            public bool IsChosen(Todo x) {
                return x.Id == P1Shell.Value(choice);
            }
        }
        private async Task SyncCloud() {
            // When changes are pending they are resolved, and otherwise the cloud state is just
            // refreshed.
            if (cloudHost.HasPending) {
                await cloudHost.Resolve();
            } else {
                await cloudHost.Refresh(false);
            }
        }
        private sealed class ReconnectScope {
            public bool allowed;
            public Button check;
            public P1Shell shell;
            public Form f;
            public bool CanWrite() {
                // Writing needs both the scope's allowed flag and a writable cloud host.
                return allowed && shell.cloudHost.Writable;
            }
            public async void Reconnect() {
                // After the refresh, input is unlocked only if the host became writable. Otherwise
                // the form stays locked and unchanged.
                await shell.cloudHost.Refresh(false);
                if (shell.cloudHost.Writable) {
                    f.SetCloudInputLocked(false);
                    f.SetError(UiText.T("已重新连接，当前输入已保留。"));
                }
            }
            public void OnPendingChanged(object s, EventArgs e) {
                // The check button is visible only while changes are pending. The state-changed
                // handler applies the same rule.
                check.Visibility = shell.cloudHost.HasPending ? Visibility.Visible : Visibility.Collapsed;
            }
            public void OnStateChanged(object s, EventArgs e) {
                check.Visibility = shell.cloudHost.HasPending ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        private async void ResolvePending() {
            await cloudHost.Resolve();
        }
        private sealed partial class ProfileEditScope {
            public WorkRecord draft;
            public Form f;
            public Border portrait;
            public Grid header;
            public TextBlock displayName;
            public WrapPanel buttons;
            public Button reset;
            public global::System.Windows.Controls.Grid layout;
            public StackPanel[] cells;
            public TextBox name;
            public TextBox org;
            public TextBox dept;
            public TextBox role;
            public TextBox phone;
            public TextBox notes;
            public bool? wide;
            public System.Action arrange;
            public System.Action redraw;
            public P1Shell shell;
            public WorkRecord recovered;
            public void ReopenRecovered() {
                // The recovered record is passed back so the profile editor reopens with it.
                shell.EditMyProfile(recovered);
            }
            public void OnHeaderSizeChanged(object s, SizeChangedEventArgs e) {
                // Below 560 pixels, the buttons move to row 1, span all three columns, align left
                // and get a 14-pixel top gap. Otherwise they sit right-aligned in row 0, column 2.
                bool a = header.ActualWidth < 560;
                Grid.SetRow(buttons, a ? 1 : 0);
                Grid.SetColumn(buttons, a ? 0 : 2);
                Grid.SetColumnSpan(buttons, a ? 3 : 1);
                Grid.SetColumnSpan(displayName, a ? 2 : 1);
                buttons.Margin = new Thickness(0, a ? 14 : 0, 0, 0);
                buttons.HorizontalAlignment = a ? global::System.Windows.HorizontalAlignment.Left : global::System.Windows.HorizontalAlignment.Right;
            }
            public void Arrange() {
                // The cached wide flag skips relayout when the width stays on the same side of
                // 620. Because it starts as null, the first call always lays out.
                bool a = layout.ActualWidth >= 620;
                if (wide != null && wide.Value == a) {
                    return;
                }
                wide = a;
                layout.ColumnDefinitions[1].Width = new global::System.Windows.GridLength(a ? 24 : 0);
                layout.ColumnDefinitions[2].Width = a ? new global::System.Windows.GridLength(1, global::System.Windows.GridUnitType.Star) : new global::System.Windows.GridLength(0);
                // In wide mode the six cells fill two columns with a 24-pixel gutter column
                // between them. For example, i=3 goes to row 1, column 2. In narrow mode each cell
                // takes its own row across all three columns.
                for (int i = 0; i < 6; i++) {
                    Grid.SetRow(cells[i], a ? i / 2 : i);
                    Grid.SetColumn(cells[i], a ? (i % 2) * 2 : 0);
                    Grid.SetColumnSpan(cells[i], a ? 1 : 3);
                }
                // The seventh cell always spans the full width, below the field rows in either
                // layout.
                Grid.SetRow(cells[6], a ? 3 : 6);
                Grid.SetColumnSpan(cells[6], 3);
            }
            public void OnLayoutSizeChanged(object s, SizeChangedEventArgs e) {
                // This calls the stored arrange delegate rather than Arrange directly.
                arrange();
            }
        }
    }
}
