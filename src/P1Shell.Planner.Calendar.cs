using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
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
            // This runs only during a drag or a change, and only while the week scroll exists. A
            // change takes precedence over a drag.
            if (weekDragDay == null && weekChange == null || weekScroll == null) return;
            var point = Mouse.GetPosition(weekScroll);
            // Within 30 px of the top or bottom edge, the view scrolls 12 px per 40 ms tick, about
            // 300 px a second.
            if (point.Y < 30) weekScroll.ScrollToVerticalOffset(weekScroll.VerticalOffset - 12);
            else if (point.Y > weekScroll.ActualHeight - 30) weekScroll.ScrollToVerticalOffset(weekScroll.VerticalOffset + 12);
            if (weekChange != null) UpdateWeekChange(Mouse.GetPosition(weekTimeGrid));
            else UpdateWeekDrag(Mouse.GetPosition(weekDragDay));
        };
        weekClockTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // Each minute the items in weekPositions are placed again, but only on the week page with
        // no item open.
        weekClockTimer.Tick += delegate { if (IsWeekPage && view.Id == null) foreach (Action p in weekPositions) p(); };
        weekClockTimer.Start();
        Window.PreviewKeyDown += delegate(object s, KeyEventArgs e) {
            // Escape first cancels a change in progress and goes no further.
            if (e.Key == Key.Escape && weekChange != null) {
                CancelWeekChange();
                e.Handled = true;
                return;
            }
            if (weekDraft == null && weekDragDay == null) return;
            if (e.Key == Key.Escape) {
                // While saving, Escape is consumed but leaves the composer open.
                if (!weekSaving) CloseWeekComposer();
                e.Handled = true;
            } else if (e.Key == Key.S && (Keyboard.Modifiers & ModifierKeys.Control) != 0) {
                SaveWeekDraft();
                e.Handled = true;
            }
        };
        Window.Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) {
            // When LeaveWeekDraft returns true, this close is cancelled. Its callback sets the
            // flag and closes again, and the flag lets that second close through without asking.
            if (!weekClosingApproved && LeaveWeekDraft(delegate { weekClosingApproved = true; Window.Close(); })) e.Cancel = true;
        };
        // Any change in progress is dropped when the window loses activation.
        Window.Deactivated += delegate { CancelWeekChange(); };
        Window.Closed += delegate { weekDragTimer.Stop(); weekClockTimer.Stop(); };
    }

    void ChangeWeek(DateTime date) {
        if (LeaveWeekDraft(delegate { ChangeWeek(date); })) return;
        // Dates in year 1 or 9999 are ignored, keeping a margin from DateTime's limits.
        if (date.Year < 2 || date.Year > 9998) return; view.CalendarDay = date.Date; view.CalendarMonth = MonthCalendar.First(date); view.CalendarUnscheduled = false; view.AgendaOpen = false; Refresh();
    }

    void ShowWeekDatePicker(Button target) {
        // If a draft must be left first, the picker opens again from the callback once that is
        // settled.
        if (LeaveWeekDraft(delegate { ShowWeekDatePicker(target); })) return;
        if (calendarMonthPopup != null) calendarMonthPopup.IsOpen = false;
        var calendar = new Calendar { Style = (Style)Window.Resources["AppCalendar"], SelectedDate = view.CalendarDay, DisplayDate = view.CalendarDay, FirstDayOfWeek = DayOfWeek.Monday };
        calendar.SetResourceReference(FrameworkElement.LanguageProperty, "UiTextCulture");
        AutomationProperties.SetName(calendar, UiText.T("周历日期选择"));
        // The popup is given the window's resources so the calendar style resolves inside it.
        calendarMonthPopup = new Popup { PlacementTarget = target, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, Resources = Window.Resources, Child = calendar };
        calendar.SelectedDatesChanged += delegate { if (calendar.SelectedDate != null) { DateTime picked = calendar.SelectedDate.Value.Date; if (picked.Year < 2 || picked.Year > 9998) return; view.CalendarDay = picked; view.CalendarMonth = MonthCalendar.First(picked); view.CalendarUnscheduled = false; view.AgendaOpen = false; Refresh(); calendarMonthPopup.IsOpen = false; } };
        calendarMonthPopup.PreviewKeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Escape) { calendarMonthPopup.IsOpen = false; e.Handled = true; } };
        calendarMonthPopup.IsOpen = true; calendar.Focus();
    }

    void RevealWeekDate(DateTime date) {
        if (!IsWeekPage || view.Id != null || view.CalendarDay != date.Date || weekScroll == null) return;
        WeekEntry entry = weekEntries.FirstOrDefault(delegate(WeekEntry e) { return e.Timed && e.Record.Day == date.Date; });
        if (entry == null) return;
        const double cell = 64;
        // At 64 px per hour, a Start of 540 gives an offset of 576.
        double offset = entry.Start * cell / 60;
        // The view scrolls only when the entry's first 24 px are out of view, leaving 32 px above
        // it and never going below 0.
        if (offset < weekScroll.VerticalOffset || offset + 24 > weekScroll.VerticalOffset + weekScroll.ViewportHeight)
            weekScroll.ScrollToVerticalOffset(Math.Max(0, offset - 32));
    }

    Grid WeekColumns() {
        var g = new Grid(); g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(WeekGutter) }); for (int i = 0; i < 7; i++) g.ColumnDefinitions.Add(new ColumnDefinition());
        return g;
    }
}
}
