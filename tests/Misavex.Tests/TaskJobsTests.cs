/*
 * Drives the task workflows that the shell's forms call. It covers create then edit, status moves
 * with their versions and change history, undo of completion, waiting with follow-ups and their
 * reminders, and cancel then restore. Each step passes the task returned by the previous call into
 * the next one, because a save carrying an out-of-date version is refused.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
namespace Misavex.Tests {
    // Task jobs through ShellCommands as P1Shell calls them (P1Shell.FinanceForms.cs,
    // P1Shell.RecordFormSaves.cs, P1Shell.TaskActions.cs).
    public class TaskJobsTests : IDisposable {
        readonly Db db = new Db();
        public void Dispose() => db.Dispose();

        [Fact] public async Task CreateAndEdit() {
            // Quick add (SaveQuickUnscheduled), then the task form's SaveTask on a copy (SaveTaskForm).
            var t = await db.Cmd.Create(Db.Id(), "  写周报 ", "", null, null);
            Assert.Equal(("写周报", 1L, "todo", "self"), (t.Title, t.Version, t.Status, t.Owner));
            var e = t.Copy(); e.Title = "写月报"; e.Notes = "附数据"; e.Planned = "2030-05-06"; e.PlannedTime = "09:30"; e.PlannedMinutes = 90; e.Due = "2030-05-07";
            var saved = await db.Cmd.SaveTask(e);
            var stored = db.Store.All().Single();
            // Editing the copy bumps the stored version to 2.
            Assert.Equal(("写月报", "附数据", 2L), (stored.Title, stored.Notes, stored.Version));
            Assert.Equal(("2030-05-06", "09:30", 90, "2030-05-07"), (stored.Planned, stored.PlannedTime, stored.PlannedMinutes, stored.Due));
            // The returned task carries the new version, so it can go straight into the next save.
            Assert.Equal(stored.Version, saved.Version);
        }

        [Fact] public async Task StartCompleteReopen() {
            // TogglePin starts it, CompleteTask completes it, the status form reopens it.
            var t = await db.NewTask("发合同");
            t = await db.Cmd.ChangeStatus(t, "doing", null, null, null);
            Assert.Equal("doing", t.Status);
            t = await db.Cmd.ChangeStatus(t, "completed", null, null, null);
            // Completing from doing records doing as PreviousStatus and sets Completed.
            Assert.True(t.Done); Assert.NotNull(t.Completed); Assert.Equal("doing", t.PreviousStatus);
            t = await db.Cmd.ChangeStatus(t, "todo", null, null, null);
            // Reopening clears Done and Completed.
            Assert.Equal(("todo", false, null), (t.Status, t.Done, t.Completed));
            // Three status changes from version 1 give version 4, with one change entry each.
            Assert.Equal(4L, t.Version);
            Assert.Equal(3, db.Store.Changes(t.Id).Count);
        }

        [Fact] public async Task UndoCompletionRestoresTheTask() {
            // UndoComplete: the copy from before completion saved with the completed record's version.
            var t = await db.Cmd.ChangeStatus(await db.NewTask("对账"), "doing", null, null, null);
            var before = t.Copy();
            var after = await db.Cmd.ChangeStatus(t, "completed", null, null, null);
            // Takes the fields from before completion and the version from after it. Without the
            // newer version the save would be stale.
            var back = before.Copy(); back.Version = after.Version;
            var undone = await db.Cmd.SaveTask(back);
            // The task is back in doing and the completion time is cleared.
            Assert.Equal(("doing", null), (undone.Status, undone.Completed));
        }

        [Fact] public async Task WaitFollowUpAndCorrect() {
            var p = await db.NewPerson("李四");
            var t = await db.NewTask("等报价");
            var follow = Db.At(2);
            t = await db.Cmd.ChangeStatus(t, "waiting", p.Id, follow, null);   // SaveWaitingForm
            Assert.Equal(("waiting", p.Id, follow), (t.Status, t.WaitingPerson, t.FollowAt));
            // Entering waiting creates one pending reminder, of kind follow, due at the follow
            // time.
            var r = db.Store.Reminders().Single(x => x.State == "pending");
            Assert.Equal(("follow", follow), (r.Kind, r.Due));

            var next = Db.At(5);   // FollowUpFormClicked, reply not yet received
            t = await db.Cmd.RecordFollowUp(t, Db.Id(), Db.At(-1), "已电话沟通", false, next);
            // Without a reply the task stays waiting, and the new follow time replaces the old
            // one.
            Assert.Equal(("waiting", next), (t.Status, t.FollowAt));
            // The pending reminder moves to the new follow time; a second one is not added.
            Assert.Equal(next, db.Store.Reminders().Single(x => x.State == "pending").Due);
            var h = db.Store.FollowUps(t.Id).Single();
            // The history entry records the outcome continue_waiting, the waiting person and the
            // next follow time.
            Assert.Equal(("continue_waiting", p.Id, next), (h.Outcome, h.PersonId, h.Next));

            await db.Cmd.CorrectFollowUp(h, "已邮件沟通", "方式记错");   // CorrectClicked
            var c = db.Store.FollowUps(t.Id).Single();
            // A correction edits the single entry in place, bumping its version to 2, and keeps
            // the old text only in the correction note.
            Assert.Equal(("已邮件沟通", 2L), (c.Content, c.Version));
            var note = db.Store.Corrections(h.Id).Single();
            Assert.Contains("原文：已电话沟通", note); Assert.Contains("改为：已邮件沟通", note);

            // With the reply received (true), the task completes and FollowAt is cleared.
            t = await db.Cmd.RecordFollowUp(t, Db.Id(), Db.At(0), "报价已收到", true, null);
            Assert.Equal(("completed", null), (t.Status, t.FollowAt));
            // No pending reminder is left for it.
            Assert.DoesNotContain(db.Store.Reminders(), x => x.State == "pending");
        }

        [Fact] public async Task CancelAndRestore() {
            var t = await db.NewTask("订会议室");
            t = await db.Cmd.ChangeStatus(t, "cancelled", null, null, "会议改线上");   // CancelTaskClicked
            Assert.Equal(("cancelled", "会议改线上"), (t.Status, t.CancelReason)); Assert.NotNull(t.Cancelled);
            // An ended task cannot switch straight to the other end state.
            await Assert.ThrowsAsync<ArgumentException>(() => db.Cmd.ChangeStatus(t, "completed", null, null, null));
            t = await db.Cmd.ChangeStatus(t, "todo", null, null, null);   // RestoreClicked
            // Restoring clears the cancellation time.
            Assert.Equal(("todo", null), (t.Status, t.Cancelled));
            // The change history keeps the cancel reason after the restore.
            Assert.Contains(db.Store.Changes(t.Id), x => x.Contains("原因：会议改线上"));
        }
    }
}
