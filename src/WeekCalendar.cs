/*
 * Builds the weekly planner's grid from tasks, meetings and extra calendar entries, measured in
 * minutes of the day on a 15-minute grid. Project turns tasks, taken via the month view's
 * projection, and meetings into per-day WeekEntry records, splitting meetings that cross midnight
 * into one segment per day. Pack then assigns side-by-side lanes for overlapping timed entries.
 * WeekSchedule holds a concrete start and end for a task or meeting, applies drag moves and
 * resizes snapped to the grid, and writes the result back as a copied task or rescheduled meeting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Misavex
{
    internal sealed class WeekEntry
    {
        internal CalendarEntry Record;
        /// <summary>
        /// Start and End are minutes from midnight (0–1440); Slot is this entry's lane and Slots
        /// the lane count of its overlap group.
        /// </summary>
        internal int Start, End, Slot;
        internal bool Timed, Interval;
        internal int Slots = 1;
        /// <summary>
        /// Gives every block at least 25 minutes of height for layout, capped at midnight; e.g.
        /// Start 600, End 600 gives 625.
        /// </summary>
        internal double VisualEnd => Math.Min(1440, Math.Max(End, Start + 25));
    }

    /// <summary>
    /// Weekly planning reuses the canonical task and meeting occurrences. It does not store
    /// another copy of either schedule; a meeting occurrence is a read-only calendar copy.
    /// </summary>
    internal static class WeekCalendar
    {
        internal const int SlotMinutes = 15;

        /// <summary>
        /// Steps back to Monday: Sunday (0) becomes (0+6)%7 = 6 days back, while Monday gives 0.
        /// </summary>
        internal static DateTime Start(DateTime day) => day.Date.AddDays(-(((int)day.DayOfWeek + 6) % 7));

        /// <summary>
        /// 75 gives "01:15"; 1440 gives "24:00", which is used for segments ending at midnight.
        /// </summary>
        internal static string Clock(int minutes) => (minutes / 60).ToString("00") + ":" + (minutes % 60).ToString("00");

        /// <summary>
        /// Floors to a slot start and clamps to 1425, the last slot start, e.g. 37.9 becomes 30.
        /// </summary>
        internal static int Snap(double minute) => Math.Max(0, Math.Min(1425, (int)Math.Floor(minute / SlotMinutes) * SlotMinutes));

        internal static int[] Selection(int anchor, double minute, bool dragged)
        {
            int target = Snap(minute), first = Math.Min(anchor, target);
            // Dragging extends over whole 15-minute slots; a plain click selects thirty minutes
            // from the anchor.
            int last = dragged ? Math.Max(anchor, target) + SlotMinutes : anchor + 2 * SlotMinutes;
            // Dragging from anchor 540 up to 500 snaps the target to 495 and gives [495, 555], so
            // the anchor slot is always included.
            return new[] { first, Math.Min(1440, last) };
        }

        /// <summary>
        /// Projects one Monday-start week into calendar entries.
        /// Tasks already have their schedule in `Planned`; a meeting's timed occurrences become
        /// read-only calendar copies.
        /// </summary>
        internal static List<WeekEntry> Project(IEnumerable<Todo> tasks, IEnumerable<Meeting> meetings, DateTime start, IEnumerable<CalendarEntry> contacts = null)
        {
            var entries = new List<WeekEntry>();
            var taskList = tasks.ToList();
            var meetingList = meetings.ToList();
            var end = start.AddDays(7);
            foreach (var item in MonthCalendar.Project(taskList, Array.Empty<Meeting>(), start, end).Concat(contacts ?? Array.Empty<CalendarEntry>()))
            {
                int startMinute = item.Time.HasValue ? (int)item.Time.Value.TotalMinutes : 0;
                // Only task entries carry a duration, and their Id must match a task in the list.
                int duration = item.Type == "待办" ? taskList.First(t => t.Id == item.Id).PlannedMinutes : 0;
                entries.Add(new WeekEntry
                {
                    Record = item,
                    Start = startMinute,
                    End = Math.Min(1440, startMinute + Math.Max(0, duration)),
                    Timed = item.Time.HasValue,
                    Interval = item.Time.HasValue && duration > 0
                });
            }
            foreach (var meeting in meetingList)
            {
                if (MonthCalendar.IsLinkedMeeting(meeting) || string.IsNullOrEmpty(meeting.Start)) continue;
                var first = WorkTime.Local(meeting.Start);
                var meetingEnd = string.IsNullOrEmpty(meeting.End) ? first : WorkTime.Local(meeting.End);
                if (meetingEnd < first) meetingEnd = first;
                // A meeting ending exactly at midnight does not produce an empty segment on the
                // following day.
                var lastDay = meetingEnd > first && meetingEnd.TimeOfDay == TimeSpan.Zero ? meetingEnd.Date.AddDays(-1) : meetingEnd.Date;
                // Starts at the week's first day if the meeting began earlier. A meeting from
                // 22:00 to 02:00 the next day becomes 1320–1440 on the first day and 0–120 on the
                // second.
                for (var day = first.Date < start ? start : first.Date; day <= lastDay && day < end; day = day.AddDays(1))
                {
                    int startMinute = day == first.Date ? (int)first.TimeOfDay.TotalMinutes : 0;
                    int endMinute = meetingEnd.Date == day ? (int)meetingEnd.TimeOfDay.TotalMinutes : 1440;
                    var label = Clock(startMinute) + (endMinute > startMinute ? "—" + Clock(endMinute) : "");
                    entries.Add(new WeekEntry
                    {
                        Start = startMinute,
                        End = endMinute,
                        Timed = true,
                        Interval = endMinute > startMinute,
                        Record = new CalendarEntry
                        {
                            RecordKind = "meeting", Id = meeting.Id, Title = meeting.Title, Day = day,
                            Time = TimeSpan.FromMinutes(startMinute), TimeLabel = label, Type = "会议",
                            Hint = UiText.T(meeting.StatusLabel) + " · " + WorkTime.Show(meeting.Start) + (string.IsNullOrEmpty(meeting.Location) ? "" : " · " + meeting.Location)
                        }
                    });
                }
            }
            // Runs over all records, including meeting copies, before labels and layout are
            // finalised.
            MonthCalendar.MarkLinkedMeetings(entries.Select(e => e.Record), meetingList);
            // Entries with a period show both their start and end time.
            foreach (var entry in entries.Where(e => e.Interval))
                entry.Record.TimeLabel = Clock(entry.Start) + "—" + Clock(entry.End);
            // Lay out the timed entries of each day once the whole week has been assembled,
            // including copied meetings.
            foreach (var day in entries.Where(e => e.Timed).GroupBy(e => e.Record.Day))
                Pack(day.ToList());
            return entries.OrderBy(e => e.Record.Day).ThenBy(e => e.Timed ? 1 : 0).ThenBy(e => e.Start).ThenBy(e => e.Record.Title).ToList();
        }

        /// <summary>
        /// Partition connected interval collisions into stable horizontal lanes. Task and
        /// meeting copies carry their own start/duration, so overlapping planned work is
        /// displayed as parallel periods.
        /// </summary>
        internal static void Pack(List<WeekEntry> entries)
        {
            var cluster = new List<WeekEntry>();
            double clusterEnd = -1;
            void Flush()
            {
                if (cluster.Count == 0) return;
                int slots = cluster.Max(e => e.Slot) + 1;
                foreach (var laid in cluster) laid.Slots = slots;
                cluster.Clear();
            }
            foreach (var item in entries.OrderBy(e => e.Start).ThenByDescending(e => e.VisualEnd).ThenBy(e => e.Record.Id))
            {
                // A new overlap group starts only once the item begins at or after the group's
                // furthest visual end.
                if (item.Start >= clusterEnd) { Flush(); clusterEnd = -1; }
                int slot = 0;
                while (cluster.Any(e => e.Slot == slot && e.VisualEnd > item.Start)) slot++;
                item.Slot = slot;
                cluster.Add(item);
                clusterEnd = Math.Max(clusterEnd, item.VisualEnd);
            }
            Flush();
        }
    }

    internal sealed class WeekSchedule
    {
        internal readonly DateTime Start, End;
        internal WeekSchedule(DateTime start, DateTime end) { Start = start; End = end; }
        /// <summary>
        /// A task without a valid date, time and positive duration within one day has no
        /// displayable week period and yields null.
        /// </summary>
        internal static WeekSchedule ForTask(Todo task)
        {
            // The duration must fit within the planned day; e.g. 23:00 plus 90 minutes exceeds
            // 1440 and yields null.
            if (task == null || task.PlannedMinutes <= 0 || !DateTime.TryParseExact(task.Planned, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day) || !TimeSpan.TryParse(task.PlannedTime, System.Globalization.CultureInfo.InvariantCulture, out var at) || at.TotalMinutes < 0 || at.TotalMinutes + task.PlannedMinutes > 1440) return null;
            var begin = day + at;
            return new WeekSchedule(begin, begin.AddMinutes(task.PlannedMinutes));
        }
        internal static WeekSchedule ForMeeting(Meeting meeting)
        {
            if (meeting == null || string.IsNullOrEmpty(meeting.Start) || string.IsNullOrEmpty(meeting.End)) return null;
            DateTime start = WorkTime.Local(meeting.Start), end = WorkTime.Local(meeting.End);
            // Needs both stamps and a positive length; otherwise the meeting cannot be dragged in
            // the week grid.
            return end > start ? new WeekSchedule(start, end) : null;
        }
        internal Todo ForSave(Todo task)
        {
            // The caller's task is left unchanged; only the copy gets the new date, HH:mm time and
            // whole-minute duration.
            var copy = task.Copy();
            copy.Planned = WorkTime.Date(Start);
            copy.PlannedTime = Start.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            copy.PlannedMinutes = (int)(End - Start).TotalMinutes;
            return copy;
        }
        internal Meeting ForSave(Meeting meeting) => meeting.WithSchedule(WorkTime.Stamp(Start), WorkTime.Stamp(End));
        internal WeekSchedule Adjust(WeekDragMode mode, DateTime segment, int dayShift, double minutes, bool task)
        {
            const int snap = WeekCalendar.SlotMinutes;
            if (mode == WeekDragMode.Move)
            {
                // A move keeps the duration and snaps the start to 15-minute steps; a task must
                // also end within its day.
                double latest = task ? 1440 - (End - Start).TotalMinutes : 1440 - snap;
                var movedStart = Start.Date.AddDays(dayShift).AddMinutes(Snap(Start.TimeOfDay.TotalMinutes + minutes, 0, latest));
                return new WeekSchedule(movedStart, movedStart + (End - Start));
            }
            // Resizes below this threshold return the same instance unchanged.
            if (Math.Abs(minutes) < 0.01) return this;
            if (mode == WeekDragMode.Start)
            {
                // segment is the start of the day being dragged. The new start stays at least one
                // slot before End, and is left unchanged when End lies less than one slot into
                // that day.
                double firstMax = Math.Min(1440 - snap, (End - segment).TotalMinutes - snap);
                if (firstMax < 0) return this;
                return new WeekSchedule(segment.AddMinutes(Snap((Start - segment).TotalMinutes + minutes, 0, firstMax)), End);
            }
            // The new end stays at least one slot after Start, measured from this segment, and
            // cannot pass midnight. Start 540 and End 600 dragged by +7 gives 607, which rounds
            // back to 600.
            double last = Math.Max(0, (Start - segment).TotalMinutes + snap);
            if (last > 1440) return this;
            return new WeekSchedule(Start, segment.AddMinutes(Snap((End - segment).TotalMinutes + minutes, last, 1440)));
        }
        private static double Snap(double minute, double first, double last)
        {
            const int snap = WeekCalendar.SlotMinutes;
            var stepped = Math.Round(minute / snap, MidpointRounding.AwayFromZero) * snap;
            // Rounds to the nearest step, midpoints away from zero, then clamps to the
            // grid-aligned bounds; if the bounds cross, the lower bound wins.
            return Math.Max(Math.Ceiling(first / snap) * snap, Math.Min(stepped, Math.Floor(last / snap) * snap));
        }

        internal static string Label(Misavex.Cloud.WorkRecord record)
        {
            if (record.kind == "meeting") return WorkTime.Show(record.start_at) + " – " + WorkTime.Show(record.end_at);
            if (!DateTime.TryParseExact(record.planned_date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day) || !TimeSpan.TryParse(record.planned_time, System.Globalization.CultureInfo.InvariantCulture, out var at)) return UiText.T("未设置");
            int start = (int)at.TotalMinutes;
            // A task planned at 09:00 for 90 minutes shows its date followed by "09:00–10:30";
            // without a duration only the start is shown.
            return WorkTime.Date(day) + " " + WeekCalendar.Clock(start) + (record.planned_minutes > 0 ? "–" + WeekCalendar.Clock(start + record.planned_minutes) : "");
        }
    }
}
