using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Misavex.Tests {
    // The pure rules of the month and week views that the calendar jobs rest on.
    public class CalendarRulesTests {
        static readonly DateTime Monday = new DateTime(2026, 3, 2);
        static Todo Task(string id, string planned, string time = null, int minutes = 0) =>
            new Todo { Id = id, Title = id, Planned = planned, PlannedTime = time, PlannedMinutes = minutes };
        static Meeting Meeting(string id, string start, string end) =>
            new Meeting { Id = id, Title = id, Start = start, End = end, Status = "planned" };

        [Fact] public void MonthGridHasWholeMondayFirstWeeks() {
            // March 2026 starts on a Sunday and has 31 days: six rows from Monday 23 February.
            var days = MonthCalendar.Days(new DateTime(2026, 3, 15));
            Assert.Equal(42, days.Count);
            Assert.Equal(new DateTime(2026, 2, 23), days[0]);
            // February 2027 starts on a Monday and has 28 days: exactly four rows.
            Assert.Equal(28, MonthCalendar.Days(new DateTime(2027, 2, 1)).Count);
        }

        [Fact] public void MonthProjectionShowsEachRecordOnItsDays() {
            var waiting = Task("w", "2026-03-03"); waiting.Status = "waiting"; waiting.FollowAt = "2026-03-04T01:30:00Z";
            var sameDay = Task("s", "2026-03-05"); sameDay.Due = "2026-03-05";
            var apart = Task("a", "2026-03-05"); apart.Due = "2026-03-06";
            var linked = Meeting("linked", "2026-03-05T02:00:00Z", "2026-03-05T03:00:00Z");
            linked.CalendarTaskId = "a"; linked.TaskIds.Add("a");
            var overnight = Meeting("m", "2026-03-02T14:00:00Z", "2026-03-04T16:00:00Z");
            var rows = MonthCalendar.Project(new[] { waiting, sameDay, apart }, new[] { linked, overnight }, Monday, Monday.AddDays(7));
            // A waiting task shows only its follow-up, at Beijing time.
            var follow = Assert.Single(rows, r => r.Id == "w");
            Assert.Equal(new DateTime(2026, 3, 4), follow.Day); Assert.Equal(new TimeSpan(9, 30, 0), follow.Time);
            // A due date on the planned day adds no second entry; another day does.
            Assert.Single(rows, r => r.Id == "s");
            Assert.Equal(new[] { "待办", "截止" }, rows.Where(r => r.Id == "a").Select(r => r.Type));
            // A linked meeting shows through its task, not as a meeting.
            Assert.DoesNotContain(rows, r => r.Id == "linked");
            Assert.All(rows.Where(r => r.Id == "a"), r => Assert.Equal("linked", r.LinkedMeetingId));
            // 22:00 on the 2nd to midnight on the 5th covers the 2nd to the 4th only.
            Assert.Equal(new[] { 2, 3, 4 }, rows.Where(r => r.Id == "m").Select(r => r.Day.Day));
        }

        [Fact] public void WeekSelectionSnapsToSlotsWithinTheDay() {
            Assert.Equal(600, WeekCalendar.Snap(607.9));
            Assert.Equal(1425, WeekCalendar.Snap(2000));
            Assert.Equal(new[] { 600, 645 }, WeekCalendar.Selection(600, 640, true));
            Assert.Equal(new[] { 600, 630 }, WeekCalendar.Selection(600, 640, false));
            Assert.Equal(new[] { 1425, 1440 }, WeekCalendar.Selection(1425, 1430, true));
        }

        [Fact] public void OverlappingWeekEntriesShareLanes() {
            var entries = new List<WeekEntry> {
                new WeekEntry { Start = 600, End = 660, Record = new CalendarEntry { Id = "a" } },
                new WeekEntry { Start = 615, End = 645, Record = new CalendarEntry { Id = "b" } },
                new WeekEntry { Start = 650, End = 700, Record = new CalendarEntry { Id = "c" } },
                new WeekEntry { Start = 700, End = 720, Record = new CalendarEntry { Id = "d" } } };
            WeekCalendar.Pack(entries);
            Assert.Equal(new[] { 0, 1, 1, 0 }, entries.Select(e => e.Slot));
            Assert.Equal(new[] { 2, 2, 2, 1 }, entries.Select(e => e.Slots));
        }

        [Fact] public void WeekScheduleMovesAndResizesWithinLimits() {
            Assert.Null(WeekSchedule.ForTask(Task("late", "2026-03-02", "23:00", 90)));
            var plan = WeekSchedule.ForTask(Task("t", "2026-03-02", "09:00", 50));
            // A task moved late keeps its length and ends by midnight: 1390 steps down to 1380.
            var moved = plan.Adjust(WeekDragMode.Move, Monday, 1, 2000, true);
            Assert.Equal(Monday.AddDays(1).AddMinutes(1380), moved.Start);
            Assert.Equal(TimeSpan.FromMinutes(50), moved.End - moved.Start);
            var saved = moved.ForSave(Task("t", "2026-03-02", "09:00", 50));
            Assert.Equal("2026-03-03", saved.Planned); Assert.Equal("23:00", saved.PlannedTime); Assert.Equal(50, saved.PlannedMinutes);
            // A start dragged past the end stays a whole slot before it (575 steps down to 570); an end
            // stays one slot after the start.
            Assert.Equal(Monday.AddMinutes(570), plan.Adjust(WeekDragMode.Start, Monday, 0, 300, true).Start);
            Assert.Equal(Monday.AddMinutes(555), plan.Adjust(WeekDragMode.End, Monday, 0, -300, true).End);
        }
    }
}
