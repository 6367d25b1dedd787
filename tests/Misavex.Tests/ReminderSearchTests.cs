/*
 * Exercises the reminder lifecycle, search and today's list, each fact on its own store. Tasks
 * saved through Cmd produce reminders. DueReminders lists them by the time it is given, and
 * ClaimReminders hands each to one claimant at a time. MarkReminders and the popup setting then
 * hide or hold them back. Search and TodayTasks are checked on small fixtures, and the assertions
 * trace the expected totals, group order and list order.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
namespace Misavex.Tests {
    // Reminders as PollDueReminders (P1Shell.cs) reads and claims them and the banner and settings mark them
    // (P1Shell.ReminderAndAssetScopes.cs, P1Shell.ReminderAndProjectActions.cs); search as
    // RenderSearch calls TaskStore.Search; today's list as P1Shell.FiltersAndList.cs calls
    // TaskStore.TodayTasks. Times are Beijing time (WorkTime.Now).
    public class ReminderSearchTests : IDisposable {
        /// <summary>
        /// xUnit builds a new instance of the test class for each fact and calls Dispose after it,
        /// so this field is fresh in every test and nothing carries over between facts.
        /// </summary>
        readonly Db db = new Db();
        public void Dispose() => db.Dispose();

        /// <summary>
        /// Saves one task with a negative reminder offset, which DueReminders treats as already
        /// due, and returns that reminder. Single fails the test unless exactly one reminder is
        /// due, so the facts below start from one pending reminder.
        /// </summary>
        async Task<Reminder> DueReminder() {
            await db.Cmd.SaveTask(new Todo { Id = Db.Id(), Title = "交材料", ReminderAt = Db.At(-0.5) });
            return db.Store.DueReminders(WorkTime.Now).Single();
        }

        [Fact] public async Task DueReminders() {
            var past = await db.Cmd.SaveTask(new Todo { Id = Db.Id(), Title = "已到时", ReminderAt = Db.At(-1) });
            await db.Cmd.SaveTask(new Todo { Id = Db.Id(), Title = "未到时", ReminderAt = Db.At(1) });
            db.Store.RecoverReminders();
            var due = db.Store.DueReminders(WorkTime.Now);
            // Only the task with the negative offset is due, with kind explicit and state pending.
            // The future reminder still exists, which is why the count over all reminders is 2.
            Assert.Equal((past.Id, "explicit", "pending"), due.Select(r => (r.TaskId, r.Kind, r.State)).Single());
            Assert.Equal(2, db.Store.Reminders().Count);
            // Completing the task invalidates its reminder, and recovery does not revive it.
            await db.Cmd.ChangeStatus(past, "completed", null, null, null);
            db.Store.RecoverReminders();
            Assert.Empty(db.Store.DueReminders(WorkTime.Now));
        }

        [Fact] public async Task ClaimIsALease() {
            var r = await DueReminder(); var now = WorkTime.Now; var due = new[] { r }.ToList();
            // The first claimant A gets the reminder. B, asking at the same instant, gets nothing
            // while A's claim stands.
            Assert.Single(db.Store.ClaimReminders(due, "A", now));
            Assert.Empty(db.Store.ClaimReminders(due, "B", now));
            Assert.Single(db.Store.ClaimReminders(due, "B", now.AddSeconds(31)));   // the 30-second lease ran out
            // B's claim was taken at +31 s, so without this release it would block A at the same
            // instant. Releasing by claimant name frees it for A.
            db.Store.ReleaseReminderClaims("B");
            Assert.Single(db.Store.ClaimReminders(due, "A", now.AddSeconds(31)));
        }

        [Fact] public async Task Snooze() {
            var r = await DueReminder();
            // The reminder keeps state pending and gets a Snoozed time. It drops out of the due
            // list now and is due again at +16 minutes, one minute past the 15-minute snooze.
            await db.Cmd.MarkReminders(new[] { r.Id }, "snooze", 15);   // 稍后提醒 15 分钟
            var s = db.Store.Reminders().Single();
            Assert.Equal("pending", s.State); Assert.NotNull(s.Snoozed);
            Assert.Empty(db.Store.DueReminders(WorkTime.Now));
            Assert.Single(db.Store.DueReminders(WorkTime.Now.AddMinutes(16)));
        }

        [Fact] public async Task MarkSeen() {
            var r = await DueReminder();
            // Marking as seen changes the state itself, unlike a snooze, so the reminder leaves
            // the due list for good.
            await db.Cmd.MarkReminders(new[] { r.Id }, "seen", 0);   // banner "已查看"
            Assert.Equal("seen", db.Store.Reminders().Single().State);
            Assert.Empty(db.Store.DueReminders(WorkTime.Now));
        }

        [Fact] public async Task PopupSetting() {
            var r = await DueReminder();
            Assert.True(db.Store.ReminderPopupsEnabled);
            await db.Cmd.SetReminderPopups(false, 0);   // ReminderPopupSettingScope.Save
            Assert.False(db.Store.ReminderPopupsEnabled);
            // With popups off, ClaimReminders returns nothing, so no poller can pop the reminder
            // up.
            Assert.Empty(db.Store.ClaimReminders(new[] { r }, "A", WorkTime.Now));
            Assert.Single(db.Store.DueReminders(WorkTime.Now));   // still listed, only not popped up
            await db.Cmd.SetReminderPopups(true, 0);
            // After popups are turned back on, the claim succeeds at the same instant, so the
            // refused claim above left no lease behind.
            Assert.Single(db.Store.ClaimReminders(new[] { r }, "A", WorkTime.Now));
        }

        [Fact] public async Task Search() {
            var m = await db.NewMatter("服务器采购");
            var t = await db.Cmd.SaveTask(new Todo { Id = Db.Id(), Title = "比价", Notes = "三家服务器报价", MatterId = m.Id });
            var done = await db.Cmd.ChangeStatus(await db.NewTask("旧服务器报废"), "completed", null, null, null);
            // Local wrapper around Search. By default kind is empty and completed tasks are left
            // out.
            SearchResults Find(string q, string kind = "", bool completed = false) => db.Store.Search(new SearchOptions { Query = q, Kind = kind, IncludeCompleted = completed });
            // The surrounding spaces do not stop a match. The total of 2 is the matter, matched by
            // its title, and the open task, matched by its notes. The completed task whose title
            // also matches is excluded by default.
            var r = Find(" 服务器 ");
            Assert.Equal(2, r.Total);
            Assert.Equal(new[] { "matter", "task" }, r.Groups.Select(g => g.Kind));
            var hit = r.Groups[1].Hits.Single();
            // The task hit has rank 2 and its snippet starts with the notes label, so the snippet
            // comes from the notes field that matched.
            Assert.Equal((t.Id, 2), (hit.Id, hit.Rank)); Assert.StartsWith("说明：", hit.Snippet);
            // With kind task and IncludeCompleted on, the completed task is returned as well.
            Assert.Contains(Find("服务器", "task", true).Groups.Single().Hits, h => h.Id == done.Id);
            // A whitespace-only query finds nothing; it does not match everything.
            Assert.Equal(0, Find("  ").Total);
        }

        [Fact] public async Task TodayList() {
            // day(d) gives the date string d days from now, in the same form as Planned.
            var now = WorkTime.Now; string day(int d) => WorkTime.Date(now.AddDays(d));
            var p = await db.NewPerson("孙八");
            // Blocks on .Result so it can be used inline in the fixture setup below.
            Todo Plan(string title, int d, string owner = "self") => db.Cmd.SaveTask(new Todo { Id = Db.Id(), Title = title, Planned = day(d), Owner = owner }).Result;
            var late = Plan("昨天的", -1); var today = Plan("今天的", 0); Plan("明天的", 1); Plan("别人的", 0, p.Id);
            await db.Cmd.ChangeStatus(Plan("已完成", 0), "completed", null, null, null);
            var waiting = await db.Cmd.ChangeStatus(await db.NewTask("等回复"), "waiting", p.Id, Db.At(-2), null);
            var tasks = db.Store.All();
            // For today, with the flag false, the list holds yesterday's unfinished task and then
            // today's. Tomorrow's task, the other owner's task and the completed task are left
            // out.
            Assert.Equal(new[] { late.Id, today.Id }, TaskStore.TodayTasks(tasks, now, false, now).Select(x => x.Id));
            // With the third argument true, the list is only the waiting task whose follow time
            // has a negative offset. None of the planned tasks appear.
            Assert.Equal(new[] { waiting.Id }, TaskStore.TodayTasks(tasks, now, true, now).Select(x => x.Id));
            // Viewed for tomorrow, only tomorrow's task is listed. Yesterday's overdue task
            // appears only on the list for the current day.
            Assert.Equal(new[] { "明天的" }, TaskStore.TodayTasks(tasks, now.AddDays(1), false, now).Select(x => x.Title));
        }
    }
}
