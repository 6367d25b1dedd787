/*
 * Builds the month view of the calendar for the shell. RenderCalendar collects task, meeting and
 * contact entries for the visible days into calendarEntries, lays out a seven-column grid under a
 * fixed weekday header row, and calls BuildCalendarCell once per day. Each cell holds a date
 * button and a stack of entry buttons made by CalendarEventButton, which also builds agenda rows.
 * After layout, UpdateCalendarCapacity measures each cell's real height and hides entries that do
 * not fit behind a "+N" button. So entries must be computed before cells are built, and cells must
 * be laid out before capacity is measured.
 */
using System;
using System.Windows.Input;
using System.Windows.Automation;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        private void RenderCalendar()
        {
            // Week pages have their own renderer, so everything below runs only for the month
            // view.
            if (!IsCalendarPage) return;
            if (IsWeekPage) { RenderWeekCalendar(); return; }
            // Re-attaches the date grid as the month card's child before the grid is rebuilt.
            calendarMonthCard.Child = calendarDates;
            var days = MonthCalendar.Days(view.CalendarMonth);
            var tasks = CalendarTasks(false);
            var meetings = CalendarMeetings();
            // The end bound is one day past the last grid day. Projected tasks and meetings are
            // concatenated with contact entries for the same range, then ordered as one list.
            calendarEntries = MonthCalendar.Order(MonthCalendar.Project(tasks, meetings, days.First(), days.Last().AddDays(1))
                .Concat(CalendarContacts(days.First(), days.Last().AddDays(1))));
            // Uses the shell's meetings field, not the local list returned by CalendarMeetings.
            MonthCalendar.MarkLinkedMeetings(calendarEntries, this.meetings);
            // Every render starts from an empty grid. calendarCells must be cleared too, because
            // UpdateCalendarCapacity walks the whole list.
            calendarDates.Children.Clear(); calendarDates.RowDefinitions.Clear(); calendarDates.ColumnDefinitions.Clear(); calendarCells.Clear();
            var monthLine = UiTheme.Brush("#E1E7F0");
            for (int c = 0; c < 7; c++) calendarDates.ColumnDefinitions.Add(new ColumnDefinition());
            calendarDates.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
            // One star row per week below the 32-pixel header row. For example, 42 days give six
            // week rows.
            for (int w = 0; w < days.Count / 7; w++) calendarDates.RowDefinitions.Add(new RowDefinition());
            // 星期页头使用独立的固定行，日期行只保留单元格背景。
            var headers = new[] { UiText.T("周一"), UiText.T("周二"), UiText.T("周三"), UiText.T("周四"), UiText.T("周五"), UiText.T("周六"), UiText.T("周日") };
            for (int c = 0; c < 7; c++)
            {
                var head = new TextBlock { Text = headers[c], FontSize = 12, Foreground = Muted,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                // Each header gets a bottom line, and a right line in every column except the
                // last.
                var hb = new Border { BorderBrush = monthLine, BorderThickness = new Thickness(0, 0, c == 6 ? 0 : 1, 1), Child = head };
                Grid.SetColumn(hb, c);
                calendarDates.Children.Add(hb);
            }
            // The index places the cell in its column and row. The week count lets the last row
            // drop its bottom border.
            for (int i = 0; i < days.Count; i++) BuildCalendarCell(days[i], i, days.Count / 7);
            // Counts tasks and meetings that MonthCalendar.Unscheduled accepts. Contact entries
            // are not included.
            UpdateCalendarUnscheduled(tasks.Count(MonthCalendar.Unscheduled) + meetings.Count(MonthCalendar.Unscheduled));
            RenderCalendarAgenda(tasks, meetings);
            // 布局完成后再按实际高度调整议程区域并计算单元格容量。
            Window.Dispatcher.BeginInvoke((Action)delegate
            {
                SizeCalendarAgenda();
                UpdateCalendarCapacity();
            }, DispatcherPriority.Loaded);
            // Runs synchronously, before the sizing and capacity pass queued at Loaded priority.
            Layout();
        }

        private void BuildCalendarCell(DateTime day, int index, int weeks)
        {
            // A 26-pixel date row sits above a star row for entries. ClipToBounds keeps
            // overflowing entries inside the cell.
            var outer = new Grid();
            outer.ClipToBounds = true;
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(26) });
            outer.RowDefinitions.Add(new RowDefinition());
            // The day is stored in Tag so UpdateCalendarCapacity can read it back for the
            // accessible name. The right border is dropped in column 6 and the bottom border in
            // the last week row.
            var cell = new CalendarCell { Outer = new Border { Tag = day, BorderBrush = UiTheme.Brush("#E1E7F0"), BorderThickness = new Thickness(0, 0, index % 7 == 6 ? 0 : 1, index / 7 == weeks - 1 ? 0 : 1), Child = outer } };
            var stroke = UiTheme.Brush("#91ACF2");
            var select = CalendarButton(UiText.T("日期 ") + WorkTime.Date(day), delegate { SelectCalendarDate(day, false); });
            select.Style = (Style)Window.Resources["MonthDay"];
            select.Margin = new Thickness(0); select.Height = 26; select.MinHeight = 0; select.Padding = new Thickness(0); select.VerticalAlignment = VerticalAlignment.Stretch;
            select.HorizontalContentAlignment = HorizontalAlignment.Left; select.VerticalContentAlignment = VerticalAlignment.Center;
            // The selected day, when the unscheduled list is not selected, gets a blue tint. Days
            // outside the shown month and columns 5 and 6 (Saturday and Sunday under the
            // Monday-first headers) get a grey tint. All other days are white.
            select.Background = day == view.CalendarDay && !view.CalendarUnscheduled ? UiTheme.Brush("#EEF3FF") : day.Month != view.CalendarMonth.Month || index % 7 >= 5 ? UiTheme.Brush("#FAFBFE") : UiTheme.Brush("#FFFFFF");
            select.BorderBrush = day == view.CalendarDay && !view.CalendarUnscheduled ? (stroke) : Brushes.Transparent;
            // Moves the chosen background to the outer grid so it fills the whole cell, and leaves
            // the button transparent.
            outer.Background = select.Background; select.Background = Brushes.Transparent;
            // 选中框覆盖整个单元格，不参与命中测试。
            var outline = new Border { BorderBrush = select.BorderBrush, BorderThickness = new Thickness(1), IsHitTestVisible = false };
            // Moves the stroke from the button to an overlay spanning both rows, so the selection
            // frame surrounds the whole cell rather than only the date row.
            select.BorderBrush = Brushes.Transparent; Grid.SetRowSpan(outline, 2); outer.Children.Add(outline);
            // Only a double click (ClickCount 2) opens the composer for this day.
            outer.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) { if(e.ClickCount==2) OpenCalendarComposer(day); };
            // True only for today's date, which gets the filled accent circle.
            var dark = day == WorkTime.Now.Date;
            // 今天的日期数字使用蓝底反色显示。
            var dayMark = new TextBlock { Text = dark ? day.Day.ToString() : day.Month != view.CalendarMonth.Month ? day.ToString("M/d") : day.Day == 1 ? day.ToString(UiText.DatePattern("M月d日"), UiText.Culture) : day.Day.ToString(), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = dark ? UiTheme.OnAccent : day.Month == view.CalendarMonth.Month ? UiTheme.Brush("#35435A") : Muted };
            // Today's mark is fixed at 24 by 24 with radius 12, which draws a circle. Other marks
            // size to their text with a minimum width of 24. The text is the day number for today,
            // M/d for days outside the month, a localized month-and-day for the 1st, and the day
            // number otherwise.
            var mark = new Border { Child = dayMark, Height = 24, Width = dark ? 24 : double.NaN, MinWidth = 24, CornerRadius = new CornerRadius(12), Padding = new Thickness(4,0,4,0),
                Background = dark ? Blue : Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6,0,0,0) };
            select.Content = mark; outer.Children.Add(select);
            // Shift+Enter or Shift+Space is the keyboard path to the composer. Marking the key
            // handled stops the button from also selecting the date.
            select.PreviewKeyDown += delegate(object s, KeyEventArgs e) { if((e.Key==Key.Enter || e.Key==Key.Space) && (Keyboard.Modifiers & ModifierKeys.Shift)==ModifierKeys.Shift) { e.Handled=true; OpenCalendarComposer(day); } };
            cell.Items = new StackPanel { Margin = new Thickness(5,0,5,2) };
            Grid.SetRow(cell.Items, 1); outer.Children.Add(cell.Items);
            // Reads calendarEntries, so RenderCalendar must fill it before building cells. Entries
            // appear in the order MonthCalendar.Order produced.
            foreach (var entry in calendarEntries.Where(e => e.Day == day))
            {
                var entryButton = CalendarEventButton(entry, false);
                cell.Events.Add(entryButton);
                cell.Items.Children.Add(entryButton);
            }
            // Starts collapsed at the end of the items list. UpdateCalendarCapacity sets its text,
            // height, position and visibility.
            cell.More = CalendarButton(UiText.T("更多"), delegate { SelectCalendarDate(day, false); });
            cell.More.Style = (Style)Window.Resources["MonthEntry"]; cell.More.Height = 22; cell.More.Margin = new Thickness(0);
            cell.More.MinHeight = 0; cell.More.Padding = new Thickness(3,0,0,0); cell.More.HorizontalContentAlignment = HorizontalAlignment.Left;
            cell.More.Foreground = UiTheme.AccentInk; cell.More.Visibility = Visibility.Collapsed; cell.Items.Children.Add(cell.More);
            // The row is offset by one to skip the header row.
            Grid.SetColumn(cell.Outer, index % 7); Grid.SetRow(cell.Outer, 1 + index / 7); calendarDates.Children.Add(cell.Outer); calendarCells.Add(cell);
        }
        // 容量按实际可用高度逐个测量，隐藏溢出的条目。
        private void UpdateCalendarCapacity()
        {
            foreach (var cell in calendarCells)
            {
                // Subtracts 28 pixels: the 26-pixel date row plus the items panel's 2-pixel bottom
                // margin.
                var available = cell.Outer.ActualHeight - 28;
                // Each month entry takes 21 pixels: a 20-pixel height plus a 1-pixel bottom
                // margin. For example, a 100-pixel cell leaves 72 pixels, which fit 3 entries.
                var whole = Math.Max(0, (int)Math.Floor(available / 21.0));
                // 条目放不下时，为 +N 预留末段空间。
                int shown = cell.Events.Count <= whole ? cell.Events.Count : Math.Max(0, (int)Math.Floor((available - 18.0) / 21.0));
                for (int i = 0; i < cell.Events.Count; i++) cell.Events[i].Visibility = i < shown ? Visibility.Visible : Visibility.Collapsed;
                // solo means the cell has entries but none of them fit.
                var hidden = cell.Events.Count - shown; var solo = hidden > 0 && shown == 0;
                var outerGrid = (Grid)cell.Outer.Child;
                // 一个条目都显示不下时，把计数胶囊移到日期行右侧；否则放回条目列表末尾。
                if (solo && ReferenceEquals(cell.More.Parent, cell.Items))
                {
                    // Moves the counter into the date row, right-aligned beside the day number.
                    cell.Items.Children.Remove(cell.More);
                    Grid.SetRow(cell.More, 0); cell.More.HorizontalAlignment = HorizontalAlignment.Right;
                    cell.More.Margin = new Thickness(0, 2, 4, 0); outerGrid.Children.Add(cell.More);
                }
                else if (!solo && ReferenceEquals(cell.More.Parent, outerGrid))
                {
                    // Returns the counter to the items list. Add places it after the entry
                    // buttons.
                    outerGrid.Children.Remove(cell.More);
                    cell.More.HorizontalAlignment = HorizontalAlignment.Stretch;
                    cell.More.Margin = new Thickness(0); cell.Items.Children.Add(cell.More);
                }
                // Matches the 18 pixels reserved for the counter in the shown calculation.
                cell.More.Height = 18;
                // The solo form shows only "+N" so it fits beside the date.
                cell.More.Content = "+" + hidden + (solo ? "" : UiText.T(" 更多"));
                // 辅助名称由日期与隐藏数量生成。
                AutomationProperties.SetName(cell.More, WorkTime.Date((DateTime)cell.Outer.Tag) + UiText.T(" 另有 ") + hidden + UiText.T(" 条安排"));
                cell.More.Visibility = hidden > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        private Brush CalendarInk(CalendarEntry e)
        {
            // Checks run in order, so a non-null FollowUpId overrides the type. CalendarFill uses
            // the same precedence.
            return e.FollowUpId != null ? UiTheme.Brush("#53627A") : e.Type == "会议" ? UiTheme.CalendarMeetingInk : e.Type == "跟进" ? UiTheme.Brush("#7D5721") : UiTheme.Brush("#2457CC");
        }
        private Brush CalendarFill(CalendarEntry e)
        {
            return e.FollowUpId != null ? UiTheme.Brush("#F5F7FB") : e.Type == "会议" ? UiTheme.CalendarMeetingSurface : e.Type == "跟进" ? UiTheme.Brush("#FFF4DF") : UiTheme.Brush("#EDF2FF");
        }
        // 条目图标按类型选择，紧凑模式下缩小。
        private FrameworkElement CalendarEntryIcon(CalendarEntry entry, Button owner, bool compact)
        {
            // Meeting is tested first, so a meeting with a FollowUpId keeps the meeting icon.
            // Otherwise a follow-up id or the follow-up type selects the reminder icon, before the
            // deadline and task icons.
            var icon = NavIcon(entry.Type == "会议" ? "meeting" : entry.Type == "跟进" || entry.FollowUpId != null ? "reminder" : entry.Type == "截止" ? "today" : "task", owner);
            if (compact) icon.LayoutTransform = new ScaleTransform(0.7, 0.7);
            return icon;
        }
        // 已关联会议的条目用会议图标标记。
        private FrameworkElement LinkedMeetingBadge(CalendarEntry entry)
        {
            // A temporary button with the meeting ink is passed as the icon's owner, the same way
            // entry buttons are passed in CalendarEventButton.
            var owner = new Button { Foreground = CalendarInk(new CalendarEntry { Type = "会议" }) };
            var badge = NavIcon("meeting", owner);
            badge.LayoutTransform = new ScaleTransform(0.7, 0.7);
            // Not hit-testable, so clicks reach the entry button underneath.
            badge.IsHitTestVisible = false; badge.VerticalAlignment = VerticalAlignment.Center;
            badge.HorizontalAlignment = HorizontalAlignment.Center;
            AutomationProperties.SetName(badge, UiText.T("已创建关联会议：") + entry.LinkedMeetingTitle);
            return badge;
        }
        /// <summary>
        /// Returns an empty string when no meeting is linked, so tooltips gain nothing.
        /// </summary>
        private static string LinkedMeetingHint(CalendarEntry entry) { return entry.LinkedMeetingId != null ? UiText.T("\n已创建会议：") + entry.LinkedMeetingTitle : ""; }
        private Button CalendarEventButton(CalendarEntry entry, bool agenda)
        {
            // A click opens the record by kind and id. Month chips are 20 pixels high with a
            // 1-pixel gap, which the 21-pixel step in UpdateCalendarCapacity depends on. Agenda
            // rows are 34 pixels high.
            var button = CalendarButton(entry.Title, delegate { Open(entry.RecordKind, entry.Id); });
            button.Style = (Style)Window.Resources["MonthEntry"]; button.Height = agenda ? 34 : 20; button.MinHeight = 0;
            button.Margin = new Thickness(0, 0, 0, agenda ? 0 : 1);
            button.Padding = new Thickness(agenda ? 4 : 3, 0, 4, 0); button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.Background = agenda ? Brushes.Transparent : CalendarFill(entry); button.Foreground = CalendarInk(entry);
            button.ToolTip = entry.TimeLabel + " · " + entry.Title + "\n" + UiText.T(entry.Type) + " · " + entry.Hint + LinkedMeetingHint(entry);
            AutomationProperties.SetName(button, (agenda ? UiText.T("当天安排 ") : UiText.T("日历条目 ")) + entry.Day.ToString("yyyy-MM-dd") + " " + UiText.T(entry.Type) + " " + entry.TimeLabel + " " + entry.Title + (entry.LinkedMeetingId == null ? "" : UiText.T("，已创建会议")));
            // 单行布局：议程模式带时间列与状态列；没有关联会议时，会议标记列宽度为 0。
            var grid = new Grid();
            // In agenda mode the columns are time 140, icon 30, title, badge, and state 70. The
            // month chip drops the time and state columns, so the other column indices shift down
            // by one.
            if (agenda) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(agenda ? 30 : 20) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // The badge column is 0 wide when no meeting is linked, so the title takes its space.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(entry.LinkedMeetingId == null ? 0 : 20) });
            if (agenda) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            if (agenda) { var time = new TextBlock { Text = entry.TimeLabel, FontSize = 14, Foreground = UiTheme.Brush("#35435A"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis }; grid.Children.Add(time); }
            var icon = CalendarEntryIcon(entry, button, !agenda);
            Grid.SetColumn(icon, agenda ? 1 : 0); grid.Children.Add(icon);
            // Month chips put the time label before the title because they have no time column.
            var label = new TextBlock { Text = (agenda ? "" : entry.TimeLabel + " ") + entry.Title, FontSize = agenda ? 14 : 12, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = agenda ? UiTheme.Brush("#35435A") : CalendarInk(entry) };
            if (entry.Complete) label.TextDecorations = TextDecorations.Strikethrough;
            Grid.SetColumn(label, agenda ? 2 : 1); grid.Children.Add(label);
            if (entry.LinkedMeetingId != null) { var linked = LinkedMeetingBadge(entry); Grid.SetColumn(linked, agenda ? 3 : 2); grid.Children.Add(linked); }
            // State precedence: followed up, then complete, then pending follow-up, then the
            // translated type.
            if (agenda) { var state = new TextBlock { Text = entry.FollowUpId != null ? UiText.T("已跟进") : entry.Complete ? UiText.T("已完成") : entry.Type == "跟进" ? UiText.T("待跟进") : UiText.T(entry.Type), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, Foreground = CalendarInk(entry) }; Grid.SetColumn(state, 4); grid.Children.Add(state); }
            button.Content = grid; return button;
        }
    }
}
