/*
 * Draws and drives the week page of the calendar. SetupWeekCalendar wires timers, keys and window
 * events once. RenderWeekCalendar rebuilds the whole grid on every refresh and stores placer
 * actions in weekEventPositions and weekPositions, which the minute timer and drag previews call
 * later. A press on an empty day canvas captures the mouse, UpdateWeekDrag turns the pointer into
 * a snapped range, and release opens the composer for it. weekDragDay marks an active range drag
 * and weekChange an entry being moved; navigation first goes through LeaveWeekDraft, which can
 * defer the step by calling it again later.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Misavex {
public sealed partial class P1Shell {
    void SetupWeekCalendar() {
        Panel.SetZIndex(weekOverlay, 20);
        calendarSurface.Children.Add(weekOverlay);
        calendarSurface.SizeChanged += delegate { PositionWeekComposer(); };
        weekDragTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        weekDragTimer.Tick += delegate {
            // && binds tighter than ||, so a tick does nothing when neither a range drag nor an
            // entry move is active, or when no grid exists yet.
            if (weekDragDay == null && weekChange == null || weekScroll == null) return;
            var point = Mouse.GetPosition(weekScroll);
            // Within 30 px of either edge the grid scrolls 12 px every 40 ms tick, about 300 px a
            // second.
            if (point.Y < 30) weekScroll.ScrollToVerticalOffset(weekScroll.VerticalOffset - 12);
            else if (point.Y > weekScroll.ActualHeight - 30) weekScroll.ScrollToVerticalOffset(weekScroll.VerticalOffset + 12);
            // The drag is updated on every tick because scrolling moves the content under a
            // pointer that may be standing still.
            if (weekChange != null) UpdateWeekChange(Mouse.GetPosition(weekTimeGrid));
            else UpdateWeekDrag(Mouse.GetPosition(weekDragDay));
        };
        weekClockTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // Each minute only the current-time lines move, and only while the week page is shown with
        // no item open.
        weekClockTimer.Tick += delegate { if (IsWeekPage && view.Id == null) foreach (Action p in weekPositions) p(); };
        weekClockTimer.Start();
        Window.PreviewKeyDown += delegate(object s, KeyEventArgs e) {
            // Escape cancels an entry move before it can reach the composer below.
            if (e.Key == Key.Escape && weekChange != null) {
                CancelWeekChange();
                e.Handled = true;
                return;
            }
            if (weekDraft == null && weekDragDay == null) return;
            if (e.Key == Key.Escape) {
                // While a save runs Escape is still swallowed, but the composer stays open.
                if (!weekSaving) CloseWeekComposer();
                e.Handled = true;
            } else if (e.Key == Key.S && (Keyboard.Modifiers & ModifierKeys.Control) != 0) {
                SubmitWeekComposer();
                e.Handled = true;
            }
        };
        Window.Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) {
            // If the draft needs a decision, closing is cancelled; the callback sets
            // weekClosingApproved so the repeated Close passes straight through.
            if (!weekClosingApproved && LeaveWeekDraft(delegate { weekClosingApproved = true; Window.Close(); })) e.Cancel = true;
        };
        // Switching away from the window drops any entry move in progress.
        Window.Deactivated += delegate { CancelWeekChange(); };
        Window.Closed += delegate { weekDragTimer.Stop(); weekClockTimer.Stop(); };
    }

    void ChangeWeek(DateTime date) {
        // When the draft must be confirmed first, this call stops and is made again with the same
        // date afterwards.
        if (LeaveWeekDraft(delegate { ChangeWeek(date); })) return;
        // Years outside 2 to 9998 are ignored, which keeps a week and its neighbours inside
        // DateTime's years 1 to 9999.
        if (date.Year < 2 || date.Year > 9998) return; view.CalendarDay = date.Date; view.CalendarMonth = MonthCalendar.First(date); view.CalendarUnscheduled = false; view.AgendaOpen = false; Refresh();
    }

    void ShowWeekDatePicker(Button target) {
        if (LeaveWeekDraft(delegate { ShowWeekDatePicker(target); })) return;
        if (calendarMonthPopup != null) calendarMonthPopup.IsOpen = false;
        // FirstDayOfWeek is Monday to match the columns of the week grid.
        var calendar = new Calendar { Style = (Style)Window.Resources["AppCalendar"], SelectedDate = view.CalendarDay, DisplayDate = view.CalendarDay, FirstDayOfWeek = DayOfWeek.Monday };
        // A resource reference, so month and day names follow the UI culture when it changes.
        calendar.SetResourceReference(FrameworkElement.LanguageProperty, "UiTextCulture");
        AutomationProperties.SetName(calendar, UiText.T("周历日期选择"));
        // The popup gets the window's resources so the calendar style and culture resource resolve
        // inside it.
        calendarMonthPopup = new Popup { PlacementTarget = target, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, Resources = Window.Resources, Child = calendar };
        // The draft was already checked when the picker opened, so a picked date applies the same
        // fields as ChangeWeek directly.
        calendar.SelectedDatesChanged += delegate { if (calendar.SelectedDate != null) { DateTime picked = calendar.SelectedDate.Value.Date; if (picked.Year < 2 || picked.Year > 9998) return; view.CalendarDay = picked; view.CalendarMonth = MonthCalendar.First(picked); view.CalendarUnscheduled = false; view.AgendaOpen = false; Refresh(); calendarMonthPopup.IsOpen = false; } };
        calendarMonthPopup.PreviewKeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Escape) { calendarMonthPopup.IsOpen = false; e.Handled = true; } };
        calendarMonthPopup.IsOpen = true; calendar.Focus();
    }

    void RevealWeekDate(DateTime date) {
        if (!IsWeekPage || view.Id != null || view.CalendarDay != date.Date || weekScroll == null) return;
        // Only the first timed entry of that date is revealed.
        WeekEntry entry = weekEntries.FirstOrDefault(delegate(WeekEntry e) { return e.Timed && e.Record.Day == date.Date; });
        if (entry == null) return;
        const double cell = 64;
        double offset = entry.Start * cell / MinutesPerHour;
        // It scrolls only when the entry's top or its first 24 px lie outside the view, then
        // leaves 32 px above it; an entry nine hours into the day sits at 9 × 64 = 576 px and is
        // scrolled to 544.
        if (offset < weekScroll.VerticalOffset || offset + 24 > weekScroll.VerticalOffset + weekScroll.ViewportHeight)
            weekScroll.ScrollToVerticalOffset(Math.Max(0, offset - 32));
    }

    /// <summary>
    /// Builds the week page: a header of days, a row of untimed entries and a scrolled grid of
    /// 64 px per hour with one canvas per day. Timed entries are placed by their packed lanes;
    /// tasks and meetings with a period can be dragged to another time, and a press or drag on
    /// an empty part of a day opens the composer for that range.
    /// </summary>
    void RenderWeekCalendar() {
        // Any move, grip or selection belongs to the grid about to be replaced, so they are
        // cleared first.
        CancelWeekChange(); RemoveWeekGrip(); RemoveWeekSelection();
        DateTime first = WeekStart(view.CalendarDay);
        var taskRows = CalendarTasks(false);
        var meetingRows = CalendarMeetings();
        ProjectWeekSchedules(taskRows, meetingRows);
        weekEntries = WeekCalendar.Project(taskRows, meetingRows, first, CalendarContacts(first, first.AddDays(7)));
        // The agenda reads calendarEntries for the selected day, so it lists this week's entries.
        calendarEntries = weekEntries.Select(e => e.Record).ToList();
        // The old scroll position is kept across a rebuild; the first render opens at 8 × 64 px,
        // the eighth hour.
        double offset = weekScroll != null ? weekScroll.VerticalOffset : 8 * 64;
        // These maps hold actions and elements of the old grid and are filled again below.
        weekDays.Clear(); weekEventPositions.Clear(); weekPreviewPositions.Clear(); weekPositions.Clear(); weekChangePreview.Clear();
        var line = UiTheme.Brush("#E1E7F0");
        var headers = new[] { UiText.T("周一"), UiText.T("周二"), UiText.T("周三"), UiText.T("周四"), UiText.T("周五"), UiText.T("周六"), UiText.T("周日") };
        // The grid below always shows its vertical scrollbar, so the header gives up the same
        // width to keep its columns aligned.
        var header = WeekColumns(); header.Margin = new Thickness(0, 0, SystemParameters.VerticalScrollBarWidth, 0);
        var untimed = WeekColumns(); untimed.Margin = header.Margin;
        // Twenty-four hours at 64 px make the grid 1536 px tall.
        weekTimeGrid = WeekColumns(); weekTimeGrid.Height = 24 * 64;
        var hours = new Canvas();
        // Hour zero gets no label or rule; each label sits 8 px above its rule so it centres on
        // it.
        for (int h = 1; h < 24; h++) {
            var hour = new TextBlock { Text = WeekCalendar.Clock(h * MinutesPerHour), FontSize = 11, Foreground = Muted };
            Canvas.SetLeft(hour, 8); Canvas.SetTop(hour, h * 64 - 8); hours.Children.Add(hour);
            var rule = new Border { Height = 1, Background = line, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, h * 64, 0, 0), IsHitTestVisible = false };
            Grid.SetColumn(rule, 1); Grid.SetColumnSpan(rule, 7); weekTimeGrid.Children.Add(rule);
        }
        weekTimeGrid.Children.Add(hours);
        for (int i = 0; i < 7; i++) {
            DateTime day = first.AddDays(i);
            bool today = day == WorkTime.Now.Date;
            var head = new TextBlock { Text = headers[i] + " " + day.Day, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Foreground = today ? UiTheme.AccentInk : Muted, FontWeight = today ? FontWeights.SemiBold : FontWeights.Normal };
            var headBorder = new Border { Height = 32, BorderBrush = line, BorderThickness = new Thickness(1, 0, 0, 1), Child = head };
            Grid.SetColumn(headBorder, i + 1); header.Children.Add(headBorder);
            var allDay = new StackPanel { Margin = new Thickness(3, 2, 3, 2) };
            foreach (var entry in weekEntries.Where(e => !e.Timed && e.Record.Day == day)) allDay.Children.Add(CalendarEventButton(entry.Record, false));
            var allDayBorder = new Border { MinHeight = 8, BorderBrush = line, BorderThickness = new Thickness(1, 0, 0, 1), Child = allDay };
            Grid.SetColumn(allDayBorder, i + 1); untimed.Children.Add(allDayBorder);
            var shade = new Border { BorderBrush = line, BorderThickness = new Thickness(1, 0, 0, 0), IsHitTestVisible = false,
                Background = today ? UiTheme.Brush("#F7F9FF") : i >= 5 ? UiTheme.Brush("#FAFBFE") : Brushes.Transparent };
            Grid.SetColumn(shade, i + 1); Panel.SetZIndex(shade, -1); weekTimeGrid.Children.Add(shade);
            // A transparent rather than null background lets empty parts of the canvas receive
            // mouse presses.
            var canvas = new Canvas { Tag = day, Background = Brushes.Transparent, ClipToBounds = true };
            Grid.SetColumn(canvas, i + 1); weekTimeGrid.Children.Add(canvas); weekDays.Add(canvas);
            foreach (var entry in weekEntries.Where(e => e.Timed && e.Record.Day == day)) {
                var button = CalendarEventButton(entry.Record, false);
                button.VerticalContentAlignment = VerticalAlignment.Top; button.Margin = new Thickness(0);
                // A dragged entry's own segments stay in place, dimmed under the preview; entries
                // it displaces take their preview lanes.
                Action place = () => {
                    WeekEntry preview;
                    bool moved = weekPreviewPositions.TryGetValue(entry, out preview);
                    button.Opacity = moved && preview == null ? 0.35 : 1;
                    PlaceWeekEvent(canvas, button, moved && preview != null ? preview : entry);
                };
                // The drag preview calls this placer again to redraw the entry in its preview
                // lane.
                weekEventPositions[entry] = place;
                canvas.SizeChanged += (s, e) => place();
                canvas.Children.Add(button); place();
                Todo task = entry.Record.RecordKind == "task" && entry.Record.Type == "待办" ? tasks.FirstOrDefault(t => t.Id == entry.Record.Id) : null;
                Meeting meeting = entry.Record.RecordKind == "meeting" && entry.Record.Type == "会议" ? meetings.FirstOrDefault(m => m.Id == entry.Record.Id) : null;
                // Only entries whose record kind and type match a loaded to-do or meeting can be
                // dragged.
                if (task != null || meeting != null) EnableWeekScheduleDrag(canvas, button, entry, task, meeting);
            }
            if (today) {
                var now = new Border { Height = 2, Background = UiTheme.Brush("#E5484D"), IsHitTestVisible = false };
                // Above the entries; the top is shifted 1 px so the 2 px line centres on the
                // current minute.
                Panel.SetZIndex(now, 11); canvas.Children.Add(now);
                Action placeNow = () => { now.Width = canvas.ActualWidth; Canvas.SetTop(now, WorkTime.Now.TimeOfDay.TotalMinutes * 64 / MinutesPerHour - 1); };
                weekPositions.Add(placeNow); canvas.SizeChanged += (s, e) => placeNow(); placeNow();
            }
            canvas.MouseLeftButtonDown += (s, e) => {
                // Presses that start on an entry button or any other child are left to that child.
                if (e.OriginalSource != canvas || weekChange != null || weekSaving || !commands.Writable) return;
                // A dirty draft asks first; a clean one is closed and the new range starts.
                if (LeaveWeekDraft(() => { })) { e.Handled = true; return; }
                // Without capture the range could be lost when the pointer leaves the canvas, so
                // no drag starts.
                if (!canvas.CaptureMouse()) return;
                weekDragDay = canvas; weekDraftDate = day; weekDragMoved = false;
                // The anchor slot decides when a press becomes a drag in UpdateWeekDrag.
                weekDragAnchor = WeekCalendar.Snap(e.GetPosition(canvas).Y * MinutesPerHour / 64);
                UpdateWeekDrag(e.GetPosition(canvas)); weekDragTimer.Start(); e.Handled = true;
            };
            canvas.MouseMove += (s, e) => { if (weekDragDay == canvas) UpdateWeekDrag(e.GetPosition(canvas)); };
            canvas.MouseLeftButtonUp += (s, e) => {
                if (weekDragDay != canvas) return;
                UpdateWeekDrag(e.GetPosition(canvas));
                // The field is cleared before the capture is released, so LostMouseCapture keeps
                // the range.
                weekDragDay = null; weekDragTimer.Stop(); canvas.ReleaseMouseCapture(); e.Handled = true;
                OpenWeekComposer(day, weekDragStart, weekDragEnd);
            };
            // Capture lost any other way, with the drag still marked, discards the range without
            // opening the composer.
            canvas.LostMouseCapture += (s, e) => { if (weekDragDay == canvas) { weekDragDay = null; weekDragTimer.Stop(); RemoveWeekSelection(); } };
        }
        weekScroll = new ScrollViewer { Content = weekTimeGrid, VerticalScrollBarVisibility = ScrollBarVisibility.Visible, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition());
        layout.Children.Add(header);
        // A busy untimed row scrolls on its own after 96 px instead of pushing the grid down.
        var untimedScroll = new ScrollViewer { Content = untimed, MaxHeight = 96, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(untimedScroll, 1); layout.Children.Add(untimedScroll);
        Grid.SetRow(weekScroll, 2); layout.Children.Add(weekScroll);
        calendarMonthCard.Child = layout;
        UpdateCalendarUnscheduled(taskRows.Count(MonthCalendar.Unscheduled) + meetingRows.Count(MonthCalendar.Unscheduled));
        RenderCalendarAgenda(taskRows, meetingRows);
        var scroll = weekScroll;
        // The new ScrollViewer has no extent until layout, so restoring the offset waits for
        // Loaded priority; the local copy targets this viewer even if a later render replaces
        // weekScroll.
        Window.Dispatcher.BeginInvoke((Action)delegate { scroll.ScrollToVerticalOffset(offset); PositionWeekComposer(); }, DispatcherPriority.Loaded);
        Layout();
    }

    /// <summary>
    /// A ranged item spans its minutes at 64 px per hour, at least its visual end; its lane takes
    /// an equal share of the day's width.
    /// </summary>
    static void PlaceWeekEvent(Canvas canvas, FrameworkElement element, WeekEntry entry) {
        // Six pixels are kept free and the rest is split by lane count; on a 126 px canvas with
        // two lanes each lane is 60 px, so slot 1 starts at 62 with a width of 58.
        double lane = Math.Max(0, canvas.ActualWidth - 6) / Math.Max(1, entry.Slots);
        Canvas.SetLeft(element, 2 + entry.Slot * lane); Canvas.SetTop(element, entry.Start * 64.0 / MinutesPerHour);
        // An entry is at least 16 px tall so even a very short one stays clickable.
        element.Width = Math.Max(1, lane - 2); element.Height = Math.Max(16, (entry.VisualEnd - entry.Start) * 64.0 / MinutesPerHour - 1);
    }

    /// <summary>
    /// The range follows the pointer in 15-minute slots from the pressed slot; until the pointer
    /// leaves that slot, the press counts as a click of thirty minutes.
    /// </summary>
    void UpdateWeekDrag(Point point) {
        // The pointer is clamped to minutes 0 to 1439, so dragging past the grid's bottom stays
        // within the day.
        double minute = Math.Max(0, Math.Min(1439, point.Y * MinutesPerHour / 64));
        // weekDragMoved is never reset here, so returning to the pressed slot keeps the drag
        // instead of turning it back into a click.
        if (WeekCalendar.Snap(minute) != weekDragAnchor) weekDragMoved = true;
        var range = WeekCalendar.Selection(weekDragAnchor, minute, weekDragMoved);
        weekDragStart = range[0]; weekDragEnd = range[1];
        DrawWeekSelection();
    }

    void RemoveWeekSelection() {
        // The selection is removed from whichever canvas holds it; a missing or detached selection
        // is simply cleared.
        if (weekSelection != null && weekSelection.Parent is Canvas canvas) canvas.Children.Remove(weekSelection);
        weekSelection = null;
    }

    Grid WeekColumns() {
        // Header, untimed row and time grid all use these columns, a gutter plus seven equal days,
        // so they line up.
        var g = new Grid(); g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(WeekGutter) }); for (int i = 0; i < 7; i++) g.ColumnDefinitions.Add(new ColumnDefinition());
        return g;
    }
}
}
