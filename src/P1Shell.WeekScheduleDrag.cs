using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using Microsoft.Win32;
using Misavex.Cloud;

namespace Misavex
{
    // Week planning and dragging.
    public sealed partial class P1Shell
    {
        private void EnableWeekScheduleDrag(Canvas canvas, Button button, WeekEntry entry, Todo task, Meeting meeting)
        {
            var range = task == null ? WeekSchedule.ForMeeting(meeting) : WeekSchedule.ForTask(task);
            if (range == null) return;
            // End is exclusive, so one tick is taken off: a range ending at midnight has its end
            // edge on the previous day. Each day segment offers only the edges that fall on its
            // own day.
            bool startEdge = range.Start.Date == entry.Record.Day, endEdge = range.End.AddTicks(-1).Date == entry.Record.Day;
            AutomationProperties.SetHelpText(button, UiText.T("拖动安排可改期，拖动上下边缘可调整时长。"));
            Func<Point, WeekDragMode> zone = point =>
                startEdge && point.Y <= 6 ? WeekDragMode.Start :
                endEdge && point.Y >= button.ActualHeight - 6 ? WeekDragMode.End : WeekDragMode.Move;
            MouseEventHandler hover = (s, e) =>
            {
                if (weekChange != null) return;
                if (!WeekScheduleWritable(entry)) { button.ClearValue(FrameworkElement.CursorProperty); RemoveWeekGrip(button); return; }
                var point = e.GetPosition(button);
                var mode = zone(point);
                button.Cursor = mode == WeekDragMode.Move ? Cursors.SizeAll : Cursors.SizeNS;
                if (mode == WeekDragMode.Move) { RemoveWeekGrip(button); return; }
                // X is kept 4 px inside the button so the grip stays over it.
                ShowWeekGrip(canvas, button, Canvas.GetLeft(button) +
                    Math.Max(4, Math.Min(point.X, button.ActualWidth - 4)),
                    Canvas.GetTop(button) + (mode == WeekDragMode.Start ? 0 : button.ActualHeight));
            };
            button.MouseEnter += hover;
            button.MouseMove += hover;
            button.MouseLeave += (s, e) => { if (weekChange == null) { button.ClearValue(FrameworkElement.CursorProperty); RemoveWeekGrip(button); } };
            button.PreviewMouseLeftButtonDown += (s, e) =>
            {
                if (weekChange != null || !WeekScheduleWritable(entry)) return;
                // When LeaveWeekDraft returns true, the press is consumed and no drag starts.
                if (LeaveWeekDraft(() => { }))
                {
                    e.Handled = true;
                    return;
                }
                if (!button.CaptureMouse()) return;
                button.Focus();
                // Linked captures the versions of the task's linked meetings at press time, so
                // their follow-up saves are checked against what was shown.
                weekChange = new WeekChange
                {
                    Button = button,
                    Entry = entry,
                    Task = task,
                    Meeting = meeting,
                    Original = range,
                    Mode = zone(e.GetPosition(button)),
                    Down = e.GetPosition(weekTimeGrid),
                    Linked = task == null ? null : meetings.Where(m => m.CalendarLinked && m.CalendarTaskId == task.Id)
                        .ToDictionary(m => m.Id, m => m.Version)
                };
                // The press is marked handled in the preview phase, so the button's own press
                // handling does not run.
                e.Handled = true;
            };
            button.PreviewMouseMove += (s, e) =>
            {
                if (weekChange == null || weekChange.Button != button) return;
                // The button was released somewhere that sent no up event, so the drag is dropped.
                if (e.LeftButton != MouseButtonState.Pressed) { CancelWeekChange(); return; }
                UpdateWeekChange(e.GetPosition(weekTimeGrid));
            };
            button.PreviewMouseLeftButtonUp += (s, e) =>
            {
                if (weekChange == null || weekChange.Button != button) return;
                e.Handled = true;
                EndWeekPointerDrag(e.GetPosition(weekTimeGrid), e.GetPosition(weekScroll));
            };
            button.LostMouseCapture += (s, e) =>
            {
                if (weekChange != null && weekChange.Button == button) CancelWeekChange();
            };
            // A segment unloaded mid-drag cancels the drag. Otherwise only a grip owned by this
            // button is removed.
            button.Unloaded += (s, e) =>
            {
                if (weekChange != null && weekChange.Button == button) CancelWeekChange();
                else RemoveWeekGrip(button);
            };
        }

        private bool WeekScheduleWritable(WeekEntry entry)
        {
            if (weekSaving || !commands.Writable) return false;
            if (cloudHost != null && cloudHost.Background != null)
            {
                // The key "RecordKind|Id" must match the keys carried by background jobs; a record
                // with a job in flight cannot be dragged.
                string key = entry.Record.RecordKind + "|" + entry.Record.Id;
                if (cloudHost.Background.Items.Any(job => job.keys.Contains(key))) return false;
            }
            return true;
        }

        private void ShowWeekGrip(Canvas canvas, Button owner, double x, double y)
        {
            // The grip is rebuilt when there is none, when it sits on another canvas or when
            // another button owns it.
            if (weekGrip == null || weekGrip.Parent != canvas || weekGripOwner != owner)
            {
                RemoveWeekGrip();
                weekGrip = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = Blue,
                    BorderBrush = UiTheme.Brush("#FFFFFF"), BorderThickness = new Thickness(1), IsHitTestVisible = false };
                weekGripOwner = owner; Panel.SetZIndex(weekGrip, 12); canvas.Children.Add(weekGrip);
            }
            // The 8 px grip is centred on the point and clamped inside the canvas.
            Canvas.SetLeft(weekGrip, Math.Max(0, Math.Min(x - 4, canvas.ActualWidth - 8)));
            Canvas.SetTop(weekGrip, Math.Max(0, Math.Min(y - 4, canvas.ActualHeight - 8)));
        }

        private void RemoveWeekGrip(Button owner = null)
        {
            // A null owner removes any grip; a given owner removes it only when that owner holds
            // it.
            if (weekGrip == null || (owner != null && owner != weekGripOwner)) return;
            if (weekGrip.Parent is Canvas parent) parent.Children.Remove(weekGrip);
            weekGrip = null; weekGripOwner = null;
        }

        private void UpdateWeekChange(Point point)
        {
            WeekChange change = weekChange;
            double xDiff = point.X - change.Down.X, yDiff = point.Y - change.Down.Y;
            // Nothing changes until the pointer passes the system drag distance. Resizing counts
            // only vertical travel, while Move also accepts horizontal travel. A press that never
            // passes the threshold leaves Dragged false, and the release is then treated as a
            // click.
            if (!change.Dragged)
            {
                if (Math.Abs(yDiff) < SystemParameters.MinimumVerticalDragDistance)
                    if (change.Mode != WeekDragMode.Move || Math.Abs(xDiff) < SystemParameters.MinimumHorizontalDragDistance) return;
                change.Dragged = true;
                ToolTipService.SetIsEnabled(change.Button, false); change.Button.Cursor = change.Mode == WeekDragMode.Move ? Cursors.SizeAll : Cursors.SizeNS;
                weekDragTimer.Start();
            }
            DateTime segment = change.Entry.Record.Day;
            int column = WeekColumnAt(point.X);
            int segmentColumn = weekDays.FindIndex(day => (DateTime)day.Tag == segment);
            int daysOffset = change.Mode == WeekDragMode.Move ? column - segmentColumn : 0;
            // Vertical travel is scaled by 60/64, so 32 px of pointer movement gives 30. Only Move
            // shifts days; resizing keeps the column of the pressed segment.
            var proposed = change.Original.Adjust(change.Mode, segment, daysOffset, yDiff * MinutesPerHour / 64, change.Task != null);
            // Redraws happen only when the proposed range changes, not on every mouse move.
            if (change.Proposed == null || proposed.Start != change.Proposed.Start || proposed.End != change.Proposed.End)
            { change.Proposed = proposed; DrawWeekChange(change); }
            if (change.Mode == WeekDragMode.Move) { RemoveWeekGrip(change.Button); return; }
            bool startEdge = change.Mode == WeekDragMode.Start;
            // The edge day again uses the exclusive end. If that day is not shown there is no
            // preview border, and the grip is removed.
            DateTime edgeDay = (startEdge ? proposed.Start : proposed.End.AddTicks(-1)).Date;
            Canvas edgeCanvas = weekDays.FirstOrDefault(day => (DateTime)day.Tag == edgeDay);
            Border edge = weekChangePreview.FirstOrDefault(item => item.Parent == edgeCanvas);
            if (edge == null) { RemoveWeekGrip(change.Button); return; }
            Point position = weekTimeGrid.TranslatePoint(point, edgeCanvas);
            // The inset is at most half the width, so a narrow preview cannot invert the clamp
            // range.
            double left = Canvas.GetLeft(edge), inset = Math.Min(4, edge.Width / 2);
            ShowWeekGrip(edgeCanvas, change.Button, Math.Max(left + inset, Math.Min(position.X, left + edge.Width - inset)),
                Canvas.GetTop(edge) + (startEdge ? 0 : edge.Height));
        }

        /// <summary>
        /// This returns the last column whose left edge is at or left of x. Points left of the
        /// first column give 0 and points past the last give the last.
        /// </summary>
        private int WeekColumnAt(double x)
        {
            for (int i = 1; i < weekDays.Count; i++)
                if (x < weekDays[i].TranslatePoint(new Point(), weekTimeGrid).X) return i - 1;
            return weekDays.Count - 1;
        }

        /// <summary>
        /// The ghost replaces the dragged entry and each affected day is repacked. changed keeps
        /// the entries displaced by the previous preview, so they are placed again even when this
        /// preview no longer moves them.
        /// </summary>
        private void DrawWeekChange(WeekChange change)
        {
            ClearWeekChangePreview();
            var changed = new HashSet<WeekEntry>(weekPreviewPositions.Keys);
            weekPreviewPositions.Clear();
            var timedByDay = weekEntries.Where(entry => entry.Timed).ToLookup(entry => entry.Record.Day);
            CalendarEntry original = change.Entry.Record;
            foreach (Canvas canvas in weekDays)
            {
                DateTime day = (DateTime)canvas.Tag;
                var proposed = change.Proposed;
                // The proposal is clipped to this day; the next line does the same for its end. A
                // day that holds neither the original nor any part of the proposal is skipped.
                DateTime proposedStart = proposed.Start > day ? proposed.Start : day;
                DateTime proposedEnd = proposed.End < day.AddDays(1) ? proposed.End : day.AddDays(1);
                var currents = timedByDay[day].Where(entry => entry.Record.Id == original.Id &&
                    entry.Record.RecordKind == original.RecordKind && entry.Record.Type == original.Type).ToArray();
                if (currents.Length == 0 && proposedEnd <= proposedStart) continue;
                // Copies are packed so the real entries keep their slots until the preview ends.
                var mapped = timedByDay[day].Except(currents).ToDictionary(entry => entry,
                    entry => new WeekEntry { Record = entry.Record, Start = entry.Start, End = entry.End });
                var entries = mapped.Values.ToList();
                WeekEntry ghost = null;
                if (proposedEnd > proposedStart)
                {
                    // Positions are minutes from the day's start; 09:30 gives 570.
                    ghost = new WeekEntry { Record = original, Start = (int)(proposedStart - day).TotalMinutes,
                        End = (int)(proposedEnd - day).TotalMinutes };
                    entries.Add(ghost);
                }
                WeekCalendar.Pack(entries);
                // Originals are stored as null, and copies are stored only when their slot or slot
                // count changed.
                foreach (var entry in currents) weekPreviewPositions[entry] = null;
                foreach (var pair in mapped)
                    if (pair.Key.Slot != pair.Value.Slot || pair.Key.Slots != pair.Value.Slots)
                        weekPreviewPositions[pair.Key] = pair.Value;
                if (ghost == null) continue;
                var label = new TextBlock { FontSize = 12, Foreground = CalendarInk(original),
                    TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
                var preview = new Border { Tag = ghost, CornerRadius = new CornerRadius(4), BorderBrush = Blue, BorderThickness = new Thickness(1),
                    Background = CalendarFill(original), Child = label, Padding = new Thickness(5, 0, 5, 0), IsHitTestVisible = false };
                PositionWeekPreview(canvas, preview);
                Panel.SetZIndex(preview, 10);
                canvas.Children.Add(preview); weekChangePreview.Add(preview);
            }
            // Old and new keys together cover entries returning to place and entries newly
            // displaced.
            changed.UnionWith(weekPreviewPositions.Keys);
            ApplyWeekEventPositions(changed);
        }

        private static void PositionWeekPreview(Canvas canvas, Border preview)
        {
            var ghost = (WeekEntry)preview.Tag;
            PlaceWeekEvent(canvas, preview, ghost);
            // Below 80 px wide and at least 38 px tall, the end time moves to its own line. The
            // title is shown from 38 px tall, or 56 px when narrow.
            bool narrow = preview.Width < 80 && preview.Height >= 38;
            string time = WeekCalendar.Clock(ghost.Start) + "–" + (narrow ? "\n" : "") + WeekCalendar.Clock(ghost.End);
            ((TextBlock)preview.Child).Text = preview.Height >= (narrow ? 56 : 38) ? ghost.Record.Title + "\n" + time : time;
        }

        private void ApplyWeekEventPositions(IEnumerable<WeekEntry> changed)
        {
            foreach (WeekEntry entry in changed)
                if (weekEventPositions.TryGetValue(entry, out var place)) place();
        }

        private void ClearWeekChangePreview()
        {
            foreach (var preview in weekChangePreview)
                if (preview.Parent is Canvas canvas) canvas.Children.Remove(preview);
            weekChangePreview.Clear();
        }

        private void CancelWeekChange()
        {
            // The field is cleared before anything else because ReleaseMouseCapture below raises
            // LostMouseCapture, which calls back into this method; that call then finds no change
            // and returns.
            WeekChange change = weekChange; weekChange = null;
            if (change == null) return;
            weekDragTimer.Stop(); ClearWeekChangePreview(); RemoveWeekGrip(change.Button);
            var changed = weekPreviewPositions.Keys.ToArray(); weekPreviewPositions.Clear();
            ApplyWeekEventPositions(changed);
            change.Button.ClearValue(FrameworkElement.CursorProperty); ToolTipService.SetIsEnabled(change.Button, true);
            if (change.Button.IsMouseCaptured) change.Button.ReleaseMouseCapture();
        }

        // Built copy: EndWeekPointerDrag (P1Shell.WeekSavesAndAssistantInput.cs).
#if FIRST_COMMIT_COPY
        private async void FinishWeekChange(Point point, Point viewport)
        {
            WeekChange change = weekChange;
            if (change == null) return;
            CancelWeekChange();
            // Proposed is still null when the threshold was never passed, so the range is rebuilt
            // from the release point with no day shift.
            var proposal = change.Proposed ?? change.Original.Adjust(change.Mode, change.Entry.Record.Day,
                0, (point.Y - change.Down.Y) * MinutesPerHour / 64, change.Task != null);
            DateTime dropStart = proposal.Start;
            dropStart = proposal.AllDay ? WeekCalendar.WholeDayOnDate(dropStart.Date, userTimeZone).Start
                : userTimeZone.ToUtc(WeekCalendar.RoundTenMinute(userTimeZone.ToUser(dropStart)));
            // This holds the end instant, not a length; the length passed to PlanAsync is duration
            // - dropStart. Both ends are rounded to ten minutes in the user's time zone and then
            // converted back to UTC.
            var duration = proposal.AllDay ? WeekCalendar.WholeDayOnDate(proposal.End.AddTicks(-1).Date, userTimeZone).End :
                userTimeZone.ToUtc(WeekCalendar.RoundTenMinute(userTimeZone.ToUser(proposal.End)));
            // A click without a drag on the task whose clock is current opens the timing panel and
            // saves nothing.
            if (!change.Dragged && change.Task != null && IsCurrentClock(change.Task))
            {
                double finish = change.Task.RunningElapsed;
                if (change.Task.StartedAt.HasValue)
                {
                    TimeSpan elapsed = (change.Task.UsedUtc ?? DateTime.UtcNow) - change.Task.StartedAt.Value;
                    if (elapsed.TotalSeconds > 0) finish = Math.Max(0, change.Task.Elapsed) + elapsed.TotalSeconds;
                }
                ShowTimingPanel(change.Task.Title, IsRunning(change.Task), finish);
                return;
            }
            // A click without a drag saves nothing.
            if (!change.Dragged) return;
            // When the rounded range equals the stored one, no save is sent.
            if ((change.Task != null ? change.Task.Start : change.Meeting.Start) == dropStart &&
                (change.Task != null ? change.Task.Finish : change.Meeting.End) == duration) return;
            // While weekSaving is true, WeekScheduleWritable refuses new drags; finally always
            // clears it.
            weekSaving = true;
            try
            {
                CommandResult result;
                if (NeedsOwnerConfirmation(change.Task != null ? change.Task.Whose : change.Meeting.Whose))
                {
                    result = await ConfirmWeekMoveAsync(change, dropStart, duration);
                    // A null result means the confirmation was declined, so the calendar is
                    // redrawn to drop the preview.
                    if (result == null) { RenderWeekCalendar(); return; }
                }
                else
                {
                    result = await commands.PlanAsync(change.Entry.Record.RecordKind, change.Entry.Record.Id,
                        new WorkSchedule(dropStart, duration - dropStart, false, !proposal.AllDay),
                        change.Entry.Record.Version);
                    // Linked meetings are re-planned with their own schedule, using the version
                    // captured at press time. Meetings linked after the press fall back to their
                    // current version.
                    if (change.Task != null && change.Linked != null && result.Item != null)
                    {
                        var relatedResults = new List<CommandResult>();
                        foreach (var related in meetings.Where(m => m.CalendarLinked && m.CalendarTaskId == change.Task.Id))
                        {
                            long version = change.Linked.TryGetValue(related.Id, out long old) ? old : related.Version;
                            relatedResults.Add(await commands.PlanAsync("meeting", related.Id, WorkSchedule.From(related), version));
                        }
                        result.Related = relatedResults.ToArray();
                    }
                }
                await ApplyCloudResultAsync(result, viewport);
            }
            catch (ConflictException) { MessageBox.Show(UiText.T("张望烛火最新记载与这次要移动的记载基准不一致。请重新打开日历后再拖。"), "星时"); }
            catch { MessageBox.Show(UiText.T("文件还没有保存成功。这里暂时保留原来的显示，请检查权限后再试。"), "星时"); }
            finally { weekSaving = false; Refresh(); }
        }
#endif

        /// <summary>
        /// This returns reschedule jobs that are queued or running and not yet reflected in the
        /// snapshot: either there is no receipt or snapshot, or the snapshot revision is older than
        /// the receipt.
        /// </summary>
        private BackgroundSave[] PendingWeekSchedules()
        {
            if (cloudHost == null || cloudHost.Background == null) return new BackgroundSave[0];
            return cloudHost.Background.Items.Where(job => (job.state == "queued" || job.state == "running") &&
                job.request != null && job.request.command != null && job.request.command.action == "reschedule" &&
                (job.receipt == null || cloudHost.Snapshot == null || cloudHost.Snapshot.revision < job.receipt.revision)).ToArray();
        }

        private void ProjectWeekSchedules(List<Todo> tasks, List<Meeting> meetings)
        {
            var pending = PendingWeekSchedules();
            // The shown job ids are kept so RefreshWeekPendingSchedule can tell when the pending
            // set changes. SequenceEqual also counts a change in order.
            displayedWeekSaves = pending.Select(job => job.id).ToArray();
            foreach (BackgroundSave job in pending)
            {
                WorkRecord draft = job.request.command.Draft();
                if (draft.kind == "task")
                {
                    // A draft is applied only to the exact version it was based on, and to a copy,
                    // so a newer record is never overwritten.
                    int index = tasks.FindIndex(item => item.Id == draft.id && item.Version == draft.version);
                    if (index < 0) continue;
                    Todo copy = tasks[index].Copy();
                    copy.Planned = draft.planned_date; copy.PlannedTime = draft.planned_time; copy.PlannedMinutes = draft.planned_minutes;
                    tasks[index] = copy;
                }
                else
                {
                    int index = meetings.FindIndex(meeting => meeting.Id == draft.id && meeting.Version == draft.version);
                    if (index >= 0) meetings[index] = meetings[index].WithSchedule(draft.start_at, draft.end_at);
                }
            }
        }

        private void RefreshWeekPendingSchedule()
        {
            // Nothing is redrawn off the week page, with a record open, or while a cloud form or
            // picker is open.
            if (!IsWeekPage || view.Id != null || CloudFormOpen || CloudPickerOpen) return;
            if (!displayedWeekSaves.SequenceEqual(PendingWeekSchedules().Select(job => job.id))) RenderWeekCalendar();
        }

        private bool IsCalendarPage { get { return !HasAccountPage && view.Page == "task" && (view.TaskView == "week" || view.TaskView == "month"); } }

        private void SetupCalendarTitle(Panel titleLine)
        {
            calendarViewChoice = Choice(UiText.T("待办视图"), new[] { K("month", UiText.T("月历")), K("week", UiText.T("周")), K("list", UiText.T("清单")) }, "month", SwitchCalendarView, false);
            calendarViewChoice.Background = System.Windows.Media.Brushes.Transparent;
            calendarViewChoice.BorderBrush = System.Windows.Media.Brushes.Transparent;
            calendarViewChoice.MinWidth = 94;
            calendarViewChoice.MaxWidth = 110;
            calendarViewChoice.Height = 36;
            calendarViewChoice.Margin = new Thickness(0);
            calendarViewChoice.Visibility = Visibility.Collapsed; titleLine.Children.Add(calendarViewChoice);
            titleLine.Children.Add(calendarHeaderNavigation);
        }

        private void ResetCalendarFilters()
        {
            view.State = "全部历史"; view.Owner = view.Plan = view.Waiting = view.Matter = view.Project = null; view.Query = ""; view.CalendarType = "all";
        }

        private void SwitchCalendarView(string target)
        {
            if (target != "month" && target != "week" && target != "list") return;
            Action switchView = () =>
            {
                // Leaving the list view resets its filters.
                if (view.TaskView == "list" && target != "list") ResetCalendarFilters();
                view.TaskView = target; lastTaskView = target;
                WriteTaskViewPreference?.Invoke(target); view.Kind = view.Id = null; Refresh();
            };
            // If a draft holds the switch, it runs later through the callback, and the heading
            // puts the selector back on the current view.
            if (LeaveWeekDraft(switchView)) { CalendarViewHeading(); return; }
            switchView();
        }

        private void SetupMonthCalendar()
        {
            calendarSurface.RowDefinitions.Add(new RowDefinition());
            calendarSurface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumnSpan(calendarSurface, 3); body.Children.Insert(0, calendarSurface); calendarSurface.Visibility = Visibility.Collapsed;
            calendarMonthCard.CornerRadius = new CornerRadius(6); calendarMonthCard.BorderThickness = new Thickness(1);
            calendarMonthCard.BorderBrush = UiTheme.Brush("#E1E7F0");
            calendarMonthCard.Background = UiTheme.Brush("#FFFFFF");
            calendarMonthCard.Child = calendarDates; calendarSurface.Children.Add(calendarMonthCard);
            // The clip is rebuilt on every resize so content stays inside the rounded corners.
            calendarMonthCard.SizeChanged += (s, e) => { calendarMonthCard.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, calendarMonthCard.ActualWidth, calendarMonthCard.ActualHeight), 6, 6); UpdateCalendarCapacity(); };
            calendarAgendaCard.CornerRadius = new CornerRadius(6); calendarAgendaCard.Background = UiTheme.Brush("#FFFFFF");
            calendarAgendaCard.BorderBrush = UiTheme.Brush("#E1E7F0"); calendarAgendaCard.BorderThickness = new Thickness(1);
            calendarAgendaCard.Margin = new Thickness(0, 12, 0, 0); Grid.SetRow(calendarAgendaCard, 1); calendarSurface.Children.Add(calendarAgendaCard);
            calendarSurface.SizeChanged += (s, e) => { SizeCalendarAgenda(); UpdateCalendarCapacity(); };
        }

        private void SizeCalendarAgenda()
        {
            // The agenda takes 38% of the surface, clamped to 128–248 px and never more than
            // desired; a 500 px surface gives 190.
            calendarAgendaCard.Height = Math.Min(calendarAgendaDesired, Math.Max(128, Math.Min(248, calendarSurface.ActualHeight * 0.38)));
        }

        private void CalendarViewHeading()
        {
            calendarViewChoice.Visibility = !HasAccountPage && view.Page == "task" ? Visibility.Visible : Visibility.Collapsed;
            calendarViewChoice.Margin = IsCalendarPage ? new Thickness(0, 0, 16, 0) : new Thickness(0);
            calendarHeaderNavigation.Visibility = calendarHeaderActions.Visibility = IsCalendarPage ? Visibility.Visible : Visibility.Collapsed;
            var selected = calendarViewChoice.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == view.TaskView);
            if (selected != null && calendarViewChoice.SelectedItem != selected)
            {
                // refreshing is held true only while the selection is set in code, then restored
                // to its earlier value.
                bool old = refreshing; refreshing = true; calendarViewChoice.SelectedItem = selected; refreshing = old;
            }
        }

    }
}
