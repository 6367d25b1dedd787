using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
namespace Misavex.Tests {
    // ShellCommands members added for the P1Shell jobs (src/AttachmentEx.cs).
    public class ShellCommandsAddedTests : IDisposable {
        readonly Db db = new Db();
        public void Dispose() => db.Dispose();

        // Reminder detail "取消稍后提醒" (P1Shell.7.cs ReminderDetail) -> CancelSnooze.
        [Fact]
        public async Task CancelSnoozeDropsTheSnoozeAndKeepsTheReminderPending() {
            await db.Cmd.SaveTask(new Todo { Id = Db.Id(), Title = "交材料", ReminderAt = Db.At(-0.5) });
            var r = db.Store.Reminders().Single();
            await db.Cmd.MarkReminders(new[] { r.Id }, "snooze", 15);
            Assert.NotNull(db.Store.Reminders().Single().Snoozed);
            Assert.Empty(db.Store.DueReminders(WorkTime.Now));
            await db.Cmd.CancelSnooze(r.Id);
            var after = db.Store.Reminders().Single();
            Assert.Null(after.Snoozed);
            Assert.Equal("pending", after.State);
            Assert.Single(db.Store.DueReminders(WorkTime.Now));
        }
    }
}
