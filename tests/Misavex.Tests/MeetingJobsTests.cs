/*
 * Exercises the meeting operations of ShellCommands on a fresh store: saving with attendees and
 * matters, toggling an attendee, linking tasks, creating a task from a meeting and a meeting from
 * a task, and moving a task together with its calendar-linked meeting. Results are mostly read
 * back from the store rather than taken from the returned objects. A new meeting is saved at
 * version 1, and the edits checked here each add one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
namespace Misavex.Tests {
    // Meeting jobs through ShellCommands as P1Shell.MeetingScopes.cs and
    // P1Shell.WeekSavesAndAssistantInput.cs call them.
    public class MeetingJobsTests : IDisposable {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own database folder,
        /// which Dispose removes.
        /// </summary>
        readonly Db db = new Db();
        public void Dispose() => db.Dispose();

        /// <summary>
        /// The meeting runs from 24 to 25 hours ahead of now, so it lies in the future and spans
        /// one hour.
        /// </summary>
        Task<Meeting> NewMeeting(string title) => db.Cmd.SaveMeeting(new Meeting { Id = Db.Id(), Title = title, Start = Db.At(24), End = Db.At(25) });
        /// <summary>
        /// Reads the persisted copy; Single throws if the id is missing or appears twice.
        /// </summary>
        Meeting Stored(string id) => db.Store.Meetings().Single(x => x.Id == id);

        [Fact] public async Task SaveWithAttendees() {
            var p = await db.NewPerson("钱七");
            var m = await db.NewMatter("年度预算");
            var saved = await db.Cmd.SaveMeeting(new Meeting { Id = Db.Id(), Title = "预算评审", Start = Db.At(24), End = Db.At(26), Location = "3楼",
                Status = "planned", Attendees = { "self", p.Id }, MatterIds = { m.Id } });   // MeetingEditScope.Save
            // Both lists are sorted before comparing, so the stored order of attendees does not
            // matter.
            Assert.Equal(new[] { "self", p.Id }.OrderBy(x => x), saved.Attendees.OrderBy(x => x));
            Assert.Equal((1L, "3楼"), (saved.Version, saved.Location));
            Assert.Contains(db.Store.MatterMeetings(m.Id), x => x.Id == saved.Id);
            await db.Cmd.SetAttendee(saved, p.Id, false);   // AttendeeRemovalScope.RemoveAttendee
            var s = Stored(saved.Id);
            // Removing the attendee rewrites the meeting, taking its version from 1 to 2.
            Assert.Equal(new[] { "self" }, s.Attendees); Assert.Equal(2L, s.Version);
            // Passes the re-read copy s, which carries version 2, not the earlier saved object.
            await db.Cmd.SetAttendee(s, p.Id, true);   // AttendeeAddScope.Save
            Assert.Contains(p.Id, Stored(saved.Id).Attendees);
        }

        [Fact] public async Task LinkAndUnlinkTask() {
            var m = await NewMeeting("周会");
            var t = await db.NewTask("整理纪要");
            await db.Cmd.LinkMeetingTask(m, t, true);   // LinkTaskScope.Link
            var s = Stored(m.Id);
            // Linking changes the meeting: its task list gains the task and its version goes to 2.
            Assert.Equal(new[] { t.Id }, s.TaskIds); Assert.Equal(2L, s.Version);
            // The task keeps a null OriginMeetingId, which only tasks created from a meeting
            // receive.
            Assert.Null(db.Store.Find(t.Id).OriginMeetingId);
            // s is passed because it holds the version left by the link.
            await db.Cmd.LinkMeetingTask(s, t, false);   // MeetingTaskScope.Unlink
            Assert.Empty(Stored(m.Id).TaskIds);
        }

        [Fact] public async Task TaskFromMeeting() {
            var m = await NewMeeting("供应商见面");
            var t = await db.Cmd.CreateMeetingTask(m, new Todo { Id = Db.Id(), Title = "发需求清单" });   // SaveTaskForm with a source meeting
            // Creating the task from the meeting records the meeting as its origin, and the new
            // task starts at version 1.
            Assert.Equal((m.Id, 1L), (t.OriginMeetingId, t.Version));
            var s = Stored(m.Id);
            Assert.Contains(t.Id, s.TaskIds);
            // A cancelled meeting takes no new tasks.
            var c = await db.Cmd.SaveMeeting(new Meeting { Id = s.Id, Version = s.Version, Title = s.Title, Start = s.Start, End = s.End, Status = "cancelled", CancelReason = "对方改期" });
            // The cancelled meeting c returned by the save above is the one handed to
            // CreateMeetingTask.
            await Assert.ThrowsAsync<InvalidOperationException>(() => db.Cmd.CreateMeetingTask(c, new Todo { Id = Db.Id(), Title = "再约" }));
        }

        [Fact] public async Task TaskWithNewMeeting() {
            var t = new Todo { Id = Db.Id(), Title = "方案讨论", Planned = "2030-05-06", PlannedTime = "10:00", PlannedMinutes = 60 };
            // Automatic builds the meeting fields from the task's plan and a new meeting id; the
            // stored meeting then points back at the saved task and is marked calendar-linked.
            var saved = await db.Cmd.CreateTaskMeeting(t, TaskMeetingFields.Automatic(t, Db.Id()));   // SaveTaskForm / SubmitWeekComposer
            var m = db.Store.Meetings().Single();
            Assert.Equal(saved.Id, m.CalendarTaskId); Assert.True(m.CalendarLinked);
            // WorkTime.Local turns the stored stamp into local time: planned 2030-05-06 at 10:00
            // for 60 minutes gives 10:00 to 11:00.
            Assert.Equal(new DateTime(2030, 5, 6, 10, 0, 0), WorkTime.Local(m.Start));
            Assert.Equal(new DateTime(2030, 5, 6, 11, 0, 0), WorkTime.Local(m.End));
        }

        [Fact] public async Task RescheduleTaskWithItsMeeting() {
            var t = new Todo { Id = Db.Id(), Title = "评审", Planned = "2030-05-06", PlannedTime = "10:00", PlannedMinutes = 60 };
            t = await db.Cmd.CreateTaskMeeting(t, TaskMeetingFields.Automatic(t, Db.Id()));
            // EndWeekPointerDrag: the linked meetings' versions taken at press time, the task moved by WeekSchedule.ForSave.
            var linked = db.Store.Meetings().Where(m => m.CalendarLinked && m.CalendarTaskId == t.Id).ToDictionary(m => m.Id, m => m.Version);
            var moved = t.Copy(); moved.Planned = "2030-05-07"; moved.PlannedTime = "14:00"; moved.PlannedMinutes = 90;
            // The linked set must match the one the caller saw.
            await Assert.ThrowsAsync<InvalidOperationException>(() => db.Cmd.RescheduleTask(moved, new Dictionary<string, long>()));
            await db.Cmd.RescheduleTask(moved, linked);
            var s = db.Store.Find(t.Id);
            Assert.Equal(("2030-05-07", "14:00", 90), (s.Planned, s.PlannedTime, s.PlannedMinutes));
            var m2 = db.Store.Meetings().Single();
            Assert.Equal(new DateTime(2030, 5, 7, 14, 0, 0), WorkTime.Local(m2.Start));
            // The meeting follows the task: 14:00 plus 90 minutes ends at 15:30.
            Assert.Equal(new DateTime(2030, 5, 7, 15, 30, 0), WorkTime.Local(m2.End));
            // A calendar-linked meeting is moved only through its task.
            await Assert.ThrowsAsync<InvalidOperationException>(() => db.Cmd.RescheduleMeeting(m2.WithSchedule(Db.At(48), Db.At(49))));
        }
    }
}
