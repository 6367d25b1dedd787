/*
 * A checkbox panel lets the user attach a meeting to a task while editing it. When the box is
 * ticked, Read turns the task into a meeting through Automatic. The meeting id is fixed when the
 * panel is built, either fresh or taken from a recovered meeting, so every Read from one panel
 * yields the same meeting identity. Toggling the box shows or hides the hint text and calls the
 * caller's change callback.
 */
using System;
using System.Linq;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Misavex
{
    internal sealed class TaskMeetingFields : StackPanel
    {
        internal readonly CheckBox Create;
        /// <summary>
        /// Stays fixed for the panel's lifetime, so repeated reads produce the same meeting id and
        /// do not create a new one each time.
        /// </summary>
        private readonly string id;

        internal TaskMeetingFields(Action changed, Meeting recovered = null)
        {
            Create = new CheckBox
            {
                Content = UiText.T("同时创建会议"),
                MinHeight = 40, Margin = new System.Windows.Thickness(0, 8, 0, 0)
            };
            id = recovered == null ? Guid.NewGuid().ToString("N") : recovered.Id;
            AutomationProperties.SetName(Create, UiText.T("同时创建会议"));
            Children.Add(Create);
            var hint = new TextBlock
            {
                Text = UiText.T("自动带入待办信息，会议会在待办旁显示图标。"),
                FontSize = 12, Foreground = UiTheme.Brush("#708090"), TextWrapping = System.Windows.TextWrapping.Wrap,
                Visibility = System.Windows.Visibility.Collapsed,
                Margin = new System.Windows.Thickness(0, 0, 0, 8)
            };
            Children.Add(hint);
            // Both handlers report through the same optional callback, so the owner can re-check
            // its dirty state whichever way the box changes.
            Create.Checked += (s, e) => { hint.Visibility = System.Windows.Visibility.Visible; if (changed != null) changed(); };
            Create.Unchecked += (s, e) => { hint.Visibility = System.Windows.Visibility.Collapsed; if (changed != null) changed(); };
            // This runs after the handlers are attached, so restoring a recovered meeting also
            // shows the hint and fires the callback once.
            if (recovered != null) Create.IsChecked = true;
        }

        /// <summary>
        /// Compared as a plain string, so the caller can tell whether the meeting choice changed.
        /// </summary>
        internal string Snapshot => Create.IsChecked == true ? "meeting" : "no-meeting";

        internal Meeting Read(Todo task)
        {
            // An indeterminate (null) check state counts as unticked and yields no meeting.
            return Create.IsChecked != true ? null : Automatic(task, id);
        }

        internal static Meeting Automatic(Todo task, string id)
        {
            task.ValidatePlanDuration();
            // A start is set only when both date and time are planned. End also needs a positive
            // duration, e.g. 09:30 with 45 minutes ends at 10:15; otherwise it stays null.
            var start = task.Planned != null && task.PlannedTime != null
                ? WorkTime.ParseInput(task.Planned + " " + task.PlannedTime) : null;
            var meeting = new Meeting
            {
                Id = id, CalendarTaskId = task.Id, Title = (task.Title ?? "").Trim(),
                Agenda = task.Notes ?? "", Start = start,
                End = start != null && task.PlannedMinutes > 0
                    ? WorkTime.Stamp(WorkTime.Local(start).AddMinutes(task.PlannedMinutes))
                    : null,
                DirectProjectId = task.MatterId == null ? task.DirectProjectId : null,
                Attendees = new System.Collections.Generic.HashSet<string>(
                    task.Participants.Keys.Concat(new[] { task.Owner }).Where(p => !string.IsNullOrEmpty(p)))
            };
            meeting.TaskIds = new System.Collections.Generic.HashSet<string> { task.Id };
            if (task.MatterId != null) meeting.MatterIds.Add(task.MatterId);
            TaskStore.ValidateTaskMeeting(task, meeting);
            return meeting;
        }
    }
}
