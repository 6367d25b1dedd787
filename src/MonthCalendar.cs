/*
 * Builds calendar rows from tasks, meetings and follow-up contacts. It also works out the
 * Monday-first day grid for a month view. The private parsers turn stored strings into dates,
 * clock times and UTC+8 moments, and anything that fails to parse is treated as absent. Project
 * and ProjectContacts filter the parsed values to the half-open range from inclusive to until
 * exclusive. Project runs MarkLinkedMeetings on its task rows before sorting, and both projections
 * return their rows through Order, so the sort keys there decide display order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Misavex {
    internal sealed class CalendarEntry {
        internal string RecordKind, Id, Title, Type, TimeLabel, Hint, FollowUpId, LinkedMeetingId, LinkedMeetingTitle;
        internal DateTime Day; internal TimeSpan? Time; internal bool Complete;
    }
    internal static class MonthCalendar {
        internal static DateTime First(DateTime day) { return new DateTime(day.Year, day.Month, 1); }
        /// <summary>
        /// Returns whole weeks from the Monday on or before the 1st. For example, a 31-day month
        /// starting on a Wednesday has a lead of 2 days; ceil((2 + 31) / 7) gives 5 rows, or 35
        /// days, and the tail spills into the next month.
        /// </summary>
        internal static List<DateTime> Days(DateTime month) {
            DateTime first = First(month);
            // Shifts DayOfWeek so Monday maps to 0 and Sunday to 6.
            DateTime start = first.AddDays(-(((int)first.DayOfWeek + 6) % 7));
            int rows = (int)Math.Ceiling((((first - start).Days + DateTime.DaysInMonth(first.Year, first.Month)) / 7.0));
            return Enumerable.Range(0, rows * 7).Select(i => start.AddDays(i)).ToList();
        }
        private static DateTime? Date(string value) { DateTime day; return DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day) ? day.Date : default(DateTime?); }
        private static TimeSpan? Time(string value) { DateTime day; return DateTime.TryParseExact(value, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out day) ? day.TimeOfDay : default(TimeSpan?); }
        /// <summary>
        /// Values with no offset are read as local time, because DateTimeStyles.None is used. The
        /// result is moved to UTC+8 and keeps only that wall-clock time.
        /// </summary>
        private static DateTime? Moment(string value) { DateTimeOffset moment; return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out moment) ? moment.ToOffset(TimeSpan.FromHours(8)).DateTime : default(DateTime?); }
        /// <summary>
        /// A task counts as unscheduled only when it is active and none of its planned date, due
        /// date or follow-up moment parses.
        /// </summary>
        internal static bool Unscheduled(Todo task) {
            return task.Active && Date(task.Planned) == null && Date(task.Due) == null && Moment(task.FollowAt) == null;
        }
        internal static bool IsLinkedMeeting(Meeting meeting) { return meeting.CalendarLinked; }
        internal static bool Unscheduled(Meeting meeting) {
            return !IsLinkedMeeting(meeting) && meeting.Status == "planned" && Moment(meeting.Start) == null;
        }
        internal static void MarkLinkedMeetings(IEnumerable<CalendarEntry> entries, IEnumerable<Meeting> meetings) {
            // When several linked meetings share a CalendarTaskId, the one with the lowest Id
            // under default string ordering wins.
            Dictionary<string, Meeting> byTask = meetings.Where(IsLinkedMeeting).GroupBy(m => m.CalendarTaskId).ToDictionary(g => g.Key, g => g.OrderBy(m => m.Id).First());
            // Only task rows are annotated; meeting rows are left as they are.
            foreach (CalendarEntry row in entries.Where(e => e.RecordKind == "task")) {
                Meeting meeting;
                if (!byTask.TryGetValue(row.Id, out meeting)) continue;
                row.LinkedMeetingId = meeting.Id;
                row.LinkedMeetingTitle = meeting.Title;
            }
        }
        internal static List<CalendarEntry> Project(IEnumerable<Todo> tasks, IEnumerable<Meeting> meetings, DateTime from, DateTime until) {
            List<CalendarEntry> rows = new List<CalendarEntry>();
            List<Meeting> meetingItems = meetings.ToList();
            foreach (Todo task in tasks) {
                // A waiting task with a follow-up moment yields just the follow-up entry; its
                // planned and due dates are skipped.
                DateTime? planned = Date(task.Planned), due = Date(task.Due), follow = Moment(task.FollowAt);
                if (task.Status == "waiting" && follow != null) { AddTask(rows, task, follow.Value.Date, follow.Value.TimeOfDay, "跟进", from, until); continue; }
                if (planned != null) AddTask(rows, task, planned.Value, Time(task.PlannedTime), "待办", from, until);
                // A due date equal to the planned date is not shown twice, so only the planned
                // entry appears.
                if (due != null && (planned == null || due != planned)) AddTask(rows, task, due.Value, Time(task.DueTime), "截止", from, until);
            }
            foreach (Meeting meeting in meetingItems) {
                // Linked meetings are never drawn themselves; instead they annotate their task's
                // row in MarkLinkedMeetings.
                if (IsLinkedMeeting(meeting)) continue;
                DateTime? starts = Moment(meeting.Start);
                if (starts == null) continue;
                DateTime? ends = Moment(meeting.End);
                // An end before the start is discarded, and the meeting is treated as open-ended.
                if (ends < starts) ends = null;
                // An end exactly at midnight after the start closes on the previous day. For
                // example, Monday 09:00 to Wednesday 00:00 gives Tuesday as the last day.
                DateTime last = ends == null ? starts.Value.Date : ends > starts && ends.Value.TimeOfDay == TimeSpan.Zero ? ends.Value.Date.AddDays(-1) : ends.Value.Date;
                // Each day of the meeting gets its own row, clamped to the from date and stopping
                // before until.
                for (DateTime day = starts.Value.Date < from.Date ? from.Date : starts.Value.Date; day <= last && day < until.Date; day = day.AddDays(1)) {
                    bool first = day == starts.Value.Date, final = day == last;
                    // A one-day meeting shows "start—end", the first of several days shows "start
                    // →", and later days show the cross-day label. The final day shows "至 end"
                    // only when the end falls on it.
                    string time = first && final ? starts.Value.ToString("HH:mm") + (ends == null ? "" : "—" + ends.Value.ToString("HH:mm")) :
                        !first ? (final && ends != null && ends.Value.Date == day ? UiText.T("至 ") + ends.Value.ToString("HH:mm") : UiText.T("跨日")) : starts.Value.ToString("HH:mm") + " →";
                    // Only the first day carries a Time, so continuation days sort with the
                    // untimed rows.
                    rows.Add(new CalendarEntry { RecordKind = "meeting", Id = meeting.Id, Title = meeting.Title, Day = day, Time = first ? starts.Value.TimeOfDay : default(TimeSpan?), Type = "会议", TimeLabel = time, Hint = UiText.T(meeting.StatusLabel) + " · " + WorkTime.Show(meeting.Start) + (ends == null ? "" : UiText.T(" 至 ") + WorkTime.Show(meeting.End)) + (String.IsNullOrWhiteSpace(meeting.Location) ? "" : " · " + meeting.Location) });
                }
            }
            MarkLinkedMeetings(rows, meetingItems);
            return Order(rows);
        }
        internal static List<CalendarEntry> Order(IEnumerable<CalendarEntry> rows) {
            // Untimed rows come before timed rows on the same day. Kind, Id and FollowUpId break
            // any remaining ties, so equal rows keep a stable order.
            return rows.OrderBy(e => e.Day).ThenBy(e => e.Time == null ? 0 : 1).ThenBy(e => e.Time).ThenBy(e => e.Title, StringComparer.CurrentCulture).ThenBy(e => e.RecordKind).ThenBy(e => e.Id).ThenBy(e => e.FollowUpId).ToList();
        }
        internal static List<CalendarEntry> ProjectContacts(IEnumerable<Todo> tasks, IEnumerable<FollowUp> contacts, DateTime from, DateTime until) {
            // Task Ids must be unique, otherwise ToDictionary throws.
            Dictionary<string, Todo> byId = tasks.ToDictionary(t => t.Id);
            List<CalendarEntry> rows = new List<CalendarEntry>();
            foreach (FollowUp item in contacts) {
                Todo task; DateTime? moment = Moment(item.Occurred);
                // Contacts are dropped when their task is unknown, their moment does not parse, or
                // the moment falls outside the range.
                if (!byId.TryGetValue(item.TaskId, out task) || moment == null || moment.Value < from.Date || moment.Value >= until.Date) continue;
                // A reverted contact takes precedence over its outcome, and any unrecognised
                // outcome falls back to the waiting text.
                string outcome = item.Reverted != null ? UiText.T("结果已撤回") : item.Outcome == "progress" ? UiText.T("已记录进展") : item.Outcome == "received" ? UiText.T("已收到完整结果") : UiText.T("继续等待");
                // A ten-character Occurred value, such as a bare yyyy-MM-dd date, is treated as
                // all-day with no time.
                rows.Add(new CalendarEntry { RecordKind = "task", Id = task.Id, FollowUpId = item.Id, Title = task.Title, Type = UiText.T("跟进记录"), Day = moment.Value.Date, Time = item.Occurred.Length == 10 ? default(TimeSpan?) : moment.Value.TimeOfDay, TimeLabel = item.Occurred.Length == 10 ? UiText.T("全天") : moment.Value.ToString("HH:mm"), Complete = true, Hint = UiText.T("实际联系 · ") + item.PersonName + " · " + outcome });
            }
            return Order(rows);
        }
        private static void AddTask(List<CalendarEntry> list, Todo task, DateTime date, TimeSpan? time, string type, DateTime from, DateTime until) {
            // The range is half-open, so a date equal to until.Date is excluded.
            if (date < from.Date || date >= until.Date) return;
            // Untimed due entries get their own label. The overdue note applies only to timed
            // follow-up entries whose moment is earlier than WorkTime.Now.
            list.Add(new CalendarEntry { RecordKind = "task", Id = task.Id, Title = task.Title, Type = type, Day = date, Time = time, TimeLabel = time == null ? (type == "截止" ? UiText.T("当天截止") : UiText.T("全天")) : time.Value.ToString(@"hh\:mm"), Complete = task.Status == "completed", Hint = UiText.T(task.StatusLabel) + (type == "跟进" && time != null && date.Add(time.Value) < WorkTime.Now ? UiText.T(" · 跟进已逾期") : "") + (task.Due == null ? "" : UiText.T(" · 截止 ") + task.Due + " " + task.DueTime) });
        }
    }
}
