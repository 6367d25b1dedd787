using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml.Linq;
using Misavex.Cloud;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        /// <summary>
        /// Every validation failure throws, lands in the catch below, and is shown in weekError
        /// while the composer stays open.
        /// </summary>
        async void SubmitWeekComposer()
        {
            // Ignores calls while there is no draft or while a save is already in flight.
            if (weekDraft == null || weekSaving) return;
            try
            {
                commands.RequireWritable();
                if (string.IsNullOrWhiteSpace(weekTitle.Text)) throw new ArgumentException(UiText.T("请填写待办标题。"));
                if (weekDate.SelectedDate == null) throw new ArgumentException(UiText.T("请选择计划日期。"));
                if (weekDragEnd <= weekDragStart) throw new ArgumentException(UiText.T("结束时间须晚于开始时间。"));
                // Form values are written onto the result of weekDraft.Copy() rather than onto
                // weekDraft itself.
                var todo = weekDraft.Copy();
                todo.Title = weekTitle.Text.Trim();
                todo.Notes = weekNotes.Text;
                todo.Owner = Value(weekOwner) ?? "self";
                todo.MatterId = Null(Value(weekMatter));
                todo.DirectProjectId = todo.MatterId == null ? view.Project : null;
                todo.Planned = WorkTime.Date(weekDate.SelectedDate.Value);
                todo.PlannedTime = WeekCalendar.Clock(weekDragStart);
                // The duration is the drag span, so a start of 540 and an end of 630 gives 90.
                todo.PlannedMinutes = weekDragEnd - weekDragStart;
                todo.ValidatePlanDuration();
                Meeting meeting = weekMeeting == null ? null : weekMeeting.Read(todo);
                // The composer is locked only after every check and the meeting read have passed,
                // so a validation error leaves it editable.
                weekSaving = true;
                weekComposer.IsEnabled = false;
                if (meeting == null) await commands.SaveTask(todo); else await commands.CreateTaskMeeting(todo, meeting);
                weekSaving = false;
                CloseWeekComposer();
                // Parsing expects the yyyy-MM-dd text set through WorkTime.Date above, and moves
                // the calendar day and month to the saved date.
                view.CalendarDay = DateTime.ParseExact(todo.Planned, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                view.CalendarMonth = MonthCalendar.First(view.CalendarDay);
                Refresh();
                // In cloud mode the note says the save was queued in the background rather than
                // finished.
                Note(commands.IsCloud ? UiText.T("已加入后台保存，可继续操作。") : meeting == null ? UiText.T("待办已保存。") : UiText.T("待办与关联会议已保存。"));
            }
            catch (Exception ex)
            {
                // Unlocks the composer, shows the message, and positions the composer again now
                // that the error text is visible.
                weekSaving = false;
                if (weekComposer != null) weekComposer.IsEnabled = true;
                if (weekError != null) { weekError.Text = ex.Message; weekError.Visibility = System.Windows.Visibility.Visible; }
                PositionWeekComposer();
            }
        }

        async void EndWeekPointerDrag(Point point, Point viewport)
        {
            // The change is read before UpdateWeekChange and CancelWeekChange run, and only this
            // local copy is used afterwards.
            WeekChange change = weekChange;
            UpdateWeekChange(point);
            CancelWeekChange();
            // With no drag, the release counts as a click only if it lies inside the pressed
            // button's bounds.
            if (!change.Dragged)
            {
                Point clickPoint = weekTimeGrid.TranslatePoint(point, change.Button);
                if (new Rect(change.Button.RenderSize).Contains(clickPoint))
                    change.Button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                return;
            }
            WeekSchedule proposed = change.Proposed;
            // A drop in the gutter or outside the scroll viewport, or one that leaves the start
            // and end unchanged, does nothing.
            if (viewport.X < WeekGutter || viewport.X >= weekScroll.ViewportWidth || viewport.Y < 0 || viewport.Y >= weekScroll.ViewportHeight ||
                (proposed.Start == change.Original.Start && proposed.End == change.Original.End)) return;
            try
            {
                commands.RequireWritable();
                // A task is rescheduled together with its Linked items, and anything else is
                // treated as a meeting.
                if (change.Task != null) await commands.RescheduleTask(proposed.ForSave(change.Task), change.Linked);
                else await commands.RescheduleMeeting(proposed.ForSave(change.Meeting));
                // Only local mode refreshes and confirms here; cloud mode gives no refresh or
                // note.
                if (!commands.IsCloud) { Refresh(); Note(UiText.T("已调整安排时间。")); }
            }
            catch (Exception ex) { Note(UiText.T(ex.Message)); }
        }

        async Task RefreshPrivateSection() => await cloudHost.Refresh(false);

        async Task RefreshAssistantThreads()
        {
            // Skips the refresh while one is running, when no cloud user is signed in, or when
            // offline.
            if (assistantLoading || cloudHost == null || cloudHost.Client.Current == null || !cloudHost.Online) return;
            assistantLoading = true;
            string loading = assistantAccount;
            UpdateAssistantInput();
            try
            {
                AssistantThread[] threads = await cloudHost.Client.AssistantThreads();
                // The account may have switched during the await, and if so the fetched threads
                // are discarded.
                if (loading != assistantAccount) return;
                assistantThreadList = threads;
                assistantArchivedThreads = cloudHost.Client.ReadAssistantCache().archived ?? new AssistantThread[0];
                RenderAssistantThreads();
                // The open thread's history is re-read only if it already has cached turns or the
                // server reports a command running in it.
                if ((assistantTurns.ContainsKey(assistantThreadId) && assistantTurns[assistantThreadId].Count > 0) ||
                    threads.Any(thread => thread.id == assistantThreadId && thread.command_running))
                    await ReadAssistantThread(assistantThreadId);
                assistantNotice.Text = "";
                RenderArchivedConversations();
                await LoadAssistantState();
                RefreshAssistantTitles();
                RefreshProjectFollows(true);
            }
            catch (Exception ex) { if (loading == assistantAccount) assistantNotice.Text = ex.Message; }
            finally { assistantLoading = false; UpdateAssistantInput(); RefreshAssistantSuggestion(); }
        }

        async Task ReadAssistantThread(string thread)
        {
            // A thread with an attachment send in progress is not read, so its local turns are not
            // replaced.
            if (assistantAttachmentSends.Contains(thread)) return;
            // Each call takes a new generation number, so when reads overlap only the latest may
            // store its turns.
            int generation = ++assistantReadGeneration; string loadingAccount = assistantAccount;
            if (cloudHost == null || !cloudHost.Online) { assistantNotice.Text = UiText.T("当前离线，仅查看已缓存的对话。"); return; }
            try
            {
                AssistantTurn[] turns = await cloudHost.Client.AssistantHistory(thread);
                await ReconcileAssistantActions(thread, turns);
                // All three conditions are checked again after the awaits, because the account,
                // the generation or the sends may have changed meanwhile.
                if (loadingAccount != assistantAccount || generation != assistantReadGeneration || assistantAttachmentSends.Contains(thread)) return;
                assistantTurns[thread] = turns.ToList();
                if (thread == assistantThreadId)
                {
                    RefreshProjectFollowFeed(thread, false);
                    // Scroll position is kept when history has loaded and the view is more than 1
                    // pixel above the bottom.
                    bool preserve = assistantHistoryFirstLoadedTurn != null && assistantScroll.ScrollableHeight - assistantScroll.VerticalOffset > 1;
                    RenderAssistantMessagesCore(preserve, false);
                    UpdateAssistantInput();
                    RefreshAssistantSuggestion();
                }
            }
            catch (Exception ex) { if (loadingAccount == assistantAccount && thread == assistantThreadId) assistantNotice.Text = ex.Message; }
        }

        async Task SubmitAssistantInput()
        {
            if (assistantProjectPicker != null || assistantSend == null || !assistantSend.IsEnabled) return;
            if (AssistantSkillPickerOpen || assistantSkillComposing) return;
            // A null thread id is looked up as "" in assistantSending.
            if (assistantSending.Contains(assistantThreadId ?? "")) return;
            string thread = assistantThreadId, text = AssistantMessageDraft();
            string followAccount = assistantAccount;
            // With attachments the proposal check is skipped. A null result means the text was not
            // a reply to a follow proposal, so it is sent as a normal message.
            bool? accepted = CurrentAssistantAttachments().Count != 0 ? null : await TryAcceptFollowingProposal(thread, text, null);
            if (accepted.HasValue)
            {
                // The input is cleared only if the account, thread and draft text are all still
                // what they were before the await.
                if (accepted.Value && SameProjectFollowAccount(followAccount) && thread == assistantThreadId &&
                    AssistantMessageDraft() == text) assistantInput.Clear();
                return;
            }
            await SendAssistantMessage(thread, text, null, true);
        }

        /// <summary>
        /// The message as it stands in the composer; SendAssistantMessage trims it.
        /// </summary>
        string AssistantMessageDraft() { return assistantInput.Text; }
    }
}
