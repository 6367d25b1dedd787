/*
 * Runs the task actions of the shell: completing a task with a ten-second undo window, cancelling,
 * restoring, correcting the latest contact record, logging a contact, ending a matter and showing
 * reminder banners. Most handlers copy the current task or matter into a local before building a
 * Form, so the Ok callback acts on that item even if the selection changes later. Completion
 * stores before and after snapshots and an expiry time in shared fields, which UndoComplete reads.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        async void CompleteClicked(object sender, EventArgs e)
        {
            await SafeAsync(() => CompleteTask(current));
        }
        async Task CompleteTask(Todo t)
        {
            // The snapshot is taken before ChangeStatus so that undo can restore the fields as
            // they were before completion.
            var before = t.Copy();
            var after = await commands.ChangeStatus(t, "completed", null, null, null);
            // If the save is not confirmed, no undo state is set and no note is shown.
            if (!await commands.WaitForSave("task", t.Id)) return;
            // In cloud mode the after-state is read back from the store instead of using the value
            // ChangeStatus returned. UndoComplete uses only its Version.
            undoBefore = before; undoAfter = commands.IsCloud ? store.Find(t.Id) : after;
            // For example, a task completed at 12:00:00 UTC can be undone until 12:00:10.
            undoUntil = DateTime.UtcNow.AddSeconds(10); undoButton.Visibility = Visibility.Visible; Refresh();
            Note(UiText.T("待办已完成，10 秒内可以撤销。"));
        }
        async Task UndoComplete()
        {
            if (undoBefore == null || DateTime.UtcNow > undoUntil) { Note(UiText.T("撤销时间已过，请从已完成中重新打开。")); return; }
            // The old fields are saved with the completed record's Version rather than the older
            // snapshot's Version.
            Todo back = undoBefore.Copy(); back.Version = undoAfter.Version;
            // undoBefore is cleared after the save, so a second undo takes the expired branch.
            await commands.SaveTask(back); undoBefore = null; undoButton.Visibility = Visibility.Collapsed;
            Refresh(); Note(UiText.T("已撤销完成。"));
        }
        void CancelTaskClicked(object sender, EventArgs e)
        {
            var t = current; var f = new Form(); f.Title = UiText.T("取消这条待办"); f.Row(UiText.T("原因（写入备注，可选）"), out var reason);
            f.Ok(async () => { await commands.ChangeStatus(t, "cancelled", null, null, reason.Text); f.Accept(); Note(UiText.T("待办已取消，可从已取消中恢复。")); });
        }
        void RestoreClicked(object sender, EventArgs e)
        {
            // A past follow-up time only adds an informational text row to the form.
            var t = current; var reopen = t.FollowAt != null && WorkTime.Local(t.FollowAt) < WorkTime.Now;
            var f = new Form(); f.Title = UiText.T("恢复待办"); f.Choice(UiText.T("谁先跟进"), out ComboBox status); f.Choice(UiText.T("等待谁"), out ComboBox person);
            f.MomentRow(UiText.T("下次跟进"), out MomentPicker at, t.FollowAt);
            // The follow-up picker is enabled only while the selected status is "waiting".
            status.SelectionChanged += (s, a) => at.IsEnabled = Value(status) == "waiting";
            if (reopen) f.Text(UiText.T("保存，原时间已过，恢复为待跟进"), out _);
            f.Ok(async () =>
            {
                var waiting = Value(status) == "waiting";
                // Only the waiting status carries a person and a next follow-up time. Other
                // statuses pass null for both.
                var next = waiting ? at.Stamp : null;
                // Returning without Accept leaves the form open so the user can change the time.
                if (waiting && next != null && WorkTime.Local(next) < WorkTime.Now && !f.Confirm(UiText.T("原跟进时间已过期。确认仍恢复到这个时间并立即待跟进？"))) return;
                await commands.ChangeStatus(t, Value(status), waiting ? Value(person) : null, next, null); f.Accept(); Note(UiText.T("待办已恢复，历史联系记录保留。"));
            });
        }
        void CorrectClicked(object sender, EventArgs e)
        {
            // Only the last entry in followUps can be corrected. An empty list does nothing.
            if (followUps.Count == 0) return; var h = followUps[followUps.Count - 1];
            var f = new Form(); f.Title = UiText.T("更正最近联系记录"); f.Text(UiText.T("更正后的内容"), out TextBox content, h.Content); f.Text(UiText.T("更正原因"), out TextBox reason);
            f.Ok(async () => { await commands.CorrectFollowUp(h, content.Text, reason.Text); f.Accept(); });
        }
        void FollowUpFormClicked(object sender, EventArgs e)
        {
            // The id is generated once, when the form opens, so every Ok press on this form sends
            // the same id.
            var t = current; var id = Guid.NewGuid().ToString("N"); var outcome = new CheckBox { Content = UiText.T("这是完成本条待办所需的完整交付结果"), IsChecked = true };
            var f = new Form(); f.Title = UiText.T("记录一次联系"); f.Text(UiText.T("实际发生了什么"), out TextBox content); f.When(UiText.T("实际联系时间"), out var occurred); f.Add(outcome);
            f.When(UiText.T("下次跟进"), out var next);
            // The outcome box starts checked, and while it is checked the next follow-up time is
            // ignored when saving.
            outcome.Checked += delegate { next.IsEnabled = false; }; outcome.Unchecked += delegate { next.IsEnabled = true; };
            f.Ok(async () =>
            {
                var received = outcome.IsChecked == true;
                if (received && !f.Confirm(UiText.T("确认这条待办要求的完整结果已收到？\n只完成本条待办，不会结束事项或其他人的等待。"))) return;
                await commands.RecordFollowUp(t, id, occurred.Stamp, content.Text, received, received ? null : next.Stamp);
                f.Accept();
                Note(received ? UiText.T("本条待办已完成，事项和其他待办保持原状态。") : UiText.T("已记录本次联系，继续等待下次跟进。"));
            });
        }

        void EndMatterClicked(object sender, EventArgs e)
        {
            var m = matter; if (m == null) return;
            var f = new Form(); f.Title = UiText.T("确认完成这个事项？");
            f.Ok(async () => { await commands.EndMatter(m, true); f.Accept(); Note(UiText.T("事项已完成。需要新增待办时请先重新打开事项。")); });
        }

        void ShowReminder(Reminder r)
        {
            // A reminder whose task is not in tasks is ignored.
            var t = tasks.FirstOrDefault(x => x.Id == r.TaskId); if (t == null) return;
            // The callbacks handle open, dismiss and snooze. Open marks the reminder seen only if
            // it is not "invalid" and commands are writable. Dismiss marks it seen
            // unconditionally.
            ShowReminderBanner(r, t,
                () => SafeAsync(async () => { if (r.State != "invalid" && commands.Writable) await commands.MarkReminders(new[] { r.Id }, "seen", 0, null, null); ClearReminderBanner(); Open("task", t.Id); Refresh(); }),
                async () => { await commands.MarkReminders(new[] { r.Id }, "seen", 0, null, null); ClearReminderBanner(); Refresh(); },
                async () => { Snooze(r); await Task.FromResult(true); });
        }
    }
}
