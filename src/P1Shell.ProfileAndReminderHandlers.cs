/*
 * Drives the shell's profile editor, cloud search refresh, UI language saving, reminder
 * read-marking and week date picker. ProfileEditScope keeps a draft profile fed by its text boxes,
 * redraws a preview as fields change, and commits the draft through the cloud host on save. The
 * reminder helper classes share a ReminderPopoverState that points back to the shell. Every
 * mark-as-read path goes through MarkRecentRemindersRead, which tracks in-flight ids in
 * markingReminders so a reminder already being marked is skipped by overlapping calls.
 * RefreshCloudSearch uses a serial counter to drop stale work, and SaveLanguageSetting uses the
 * languageSaving flag to block re-entry.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Misavex.Cloud;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        private sealed partial class ProfileEditScope
        {
            /// <summary>
            /// Rebuilds the 72-unit avatar preview and the display name from the current text;
            /// Reset is enabled only when the draft holds avatar data, so both null and empty
            /// disable it.
            /// </summary>
            public void RenderPreview()
            {
                portrait.Child = ProfileAvatar.View(draft.avatar_jpeg, name.Text, 72d);
                // A blank or whitespace-only name shows the localized placeholder instead.
                displayName.Text = string.IsNullOrWhiteSpace(name.Text) ? UiText.T("我的账号") : name.Text.Trim();
                reset.IsEnabled = !string.IsNullOrEmpty(draft.avatar_jpeg);
            }

            public void PickAvatar(object s, RoutedEventArgs e)
            {
                try
                {
                    BitmapSource source = ProfileAvatar.PickSource(shell.Window);
                    // A null source means nothing was picked, so no crop is shown and any earlier
                    // error stays.
                    if (source != null)
                    {
                        // The crop callback stores the cropped value, redraws and clears the form
                        // error, matching ApplyCrop.
                        shell.ShowAccountCrop(f, source, value =>
                        {
                            draft.avatar_jpeg = value;
                            redraw();
                            f.SetError(null);
                        });
                    }
                }
                catch (Exception error)
                {
                    // Failures while picking are shown on the form rather than propagated.
                    f.SetError(error.Message);
                }
            }

            public void ResetAvatar(object s, RoutedEventArgs e)
            {
                // Clearing to null makes AvatarValue return "" and disables Reset on the next
                // redraw.
                draft.avatar_jpeg = null;
                redraw();
            }

            public void NameChanged(object s, TextChangedEventArgs e)
            {
                redraw();
            }

            public string AvatarValue()
            {
                return draft.avatar_jpeg ?? "";
            }

            public async Task SaveAsync()
            {
                // The writability check runs before any draft field is overwritten.
                shell.commands.RequireWritable();
                // An empty name stops the save with a localized message and leaves the draft
                // unchanged.
                if (string.IsNullOrWhiteSpace(name.Text))
                {
                    throw new ArgumentException(UiText.T("请填写名字。"));
                }
                draft.title = name.Text.Trim();
                draft.organization = org.Text.Trim();
                draft.department = dept.Text.Trim();
                draft.role = role.Text.Trim();
                draft.phone = phone.Text.Trim();
                // Notes are kept untrimmed, unlike every other field.
                draft.notes = notes.Text;
                draft.is_self = true;
                // The form is accepted only after the commit completes; if it throws, the form
                // stays open with the draft already updated.
                await shell.cloudHost.Commit(WorkCommand.Make(draft, "save", null, null));
                f.Accept();
                shell.Note(UiText.T("个人资料已保存。"));
            }

            public void ApplyCrop(string value)
            {
                draft.avatar_jpeg = value;
                redraw();
                f.SetError(null);
            }
        }

        private async void RefreshCloudSearch()
        {
            // Each call takes a new serial; an older call that sees a newer serial after an await
            // returns. Example: calls 1 and 2 overlap, call 1 wakes, finds 2 != 1 and quits.
            int serial = ++cloudSearchSerial;
            try
            {
                // Polls every 50 ms while the host is reading, giving up if the user leaves the
                // search page.
                while (cloudHost.Reading && !cloudHost.Closed)
                {
                    await Task.Delay(50);
                    if (serial != cloudSearchSerial || view.Page != "search")
                    {
                        return;
                    }
                }
                // When offline or busy the refresh is skipped, but the list is still re-rendered
                // below.
                if (cloudHost.Online && !cloudHost.Busy)
                {
                    await cloudHost.Refresh(true);
                }
                // Checked again because the serial, page or host state may have changed during the
                // refresh.
                if (serial == cloudSearchSerial && view.Page == "search" && !cloudHost.Closed)
                {
                    RenderList();
                    CloudState();
                    // One-shot flag, cleared after the first render even if no Row item exists.
                    if (selectFirstSearchResult)
                    {
                        selectFirstSearchResult = false;
                        // Only items whose Tag is a Row are eligible for selection.
                        ListBoxItem first = list.Items.Cast<ListBoxItem>().FirstOrDefault(x => x.Tag is Row);
                        if (first != null)
                        {
                            list.SelectedItem = first;
                            first.Focus();
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // The method is async void, so errors are reported as a cloud notice here instead
                // of escaping to the dispatcher.
                CloudNotice(error.Message);
            }
        }

        private async void LanguageChoiceChanged(object s, SelectionChangedEventArgs e)
        {
            // Selection changes arriving while either flag is set do not start another save.
            if (updatingLanguage || languageSaving)
            {
                return;
            }
            await SaveLanguageSetting();
        }

        private async Task SaveLanguageSetting()
        {
            if (languageChoice == null || languageChoice.SelectedItem == null || cloudHost == null)
            {
                return;
            }
            string language = (string)((ComboBoxItem)languageChoice.SelectedItem).Tag;
            UiPreferences current = cloudHost.Client.UiPreferences;
            // Nothing is saved if preferences are not loaded or the language is unchanged.
            if (current == null || language == current.language)
            {
                return;
            }
            languageSaving = true;
            languageError.Visibility = Visibility.Collapsed;
            UpdateLanguageSettings();
            try
            {
                try
                {
                    UiPreferences saved = await cloudHost.Client.SaveUiLanguage(language, current.version);
                    // The UI switches to the language the server returned.
                    UiText.Select(saved.language);
                    Note(UiText.T("语言已保存。"));
                }
                catch (Exception error)
                {
                    // Save errors are shown inline and not rethrown.
                    if (languageError != null)
                    {
                        languageError.Text = UiText.Error(error.Message);
                        languageError.Visibility = Visibility.Visible;
                    }
                }
            }
            finally
            {
                // Runs on success and failure alike, so the settings controls are always
                // re-enabled.
                languageSaving = false;
                UpdateLanguageSettings();
            }
        }

        private async Task MarkAllRecentRemindersRead()
        {
            // Only recent reminders still in the pending state are marked.
            await MarkRecentRemindersRead(
                RecentReminders(store.Reminders(), ReminderNow)
                    .Where(r => r.State == "pending")
                    .Select(r => r.Id)
                    .ToArray()
            );
        }

        /// <summary>
        /// Shared by the popover's reminder items and task links; when seen is set, opening a link
        /// does not mark its reminder read.
        /// </summary>
        private sealed class ReminderPopoverState
        {
            public P1Shell shell;
            public bool seen;
        }

        private sealed class ReminderItem
        {
            public ReminderPopoverState state;
            public Reminder r;

            public bool Matches(Todo t)
            {
                return t.Id == r.TaskId;
            }

            public async Task MarkRead()
            {
                await state.shell.MarkRecentRemindersRead(new string[] { r.Id });
            }
        }

        private sealed class ReminderTaskLink
        {
            public ReminderItem item;
            public ReminderPopoverState state;
            public Todo task;

            /// <summary>
            /// Closes the popover first, marks the reminder read in the background only if it is
            /// unseen and the session is writable, then clears the banner, opens the task if one
            /// was found, and refreshes.
            /// </summary>
            public void Open(object s, RoutedEventArgs e)
            {
                state.shell.CloseReminderPopover();
                if (!state.seen && state.shell.commands.Writable)
                {
                    // MarkRead is handed to SafeAsync rather than awaited, so navigation continues
                    // without waiting for the save.
                    state.shell.SafeAsync(MarkRead);
                }
                state.shell.ClearReminderBanner();
                if (task != null)
                {
                    state.shell.Open("task", item.r.TaskId);
                }
                state.shell.Refresh();
            }

            public async Task MarkRead()
            {
                await state.shell.MarkRecentRemindersRead(new string[] { item.r.Id });
            }
        }

        private async Task MarkRecentRemindersRead(string[] ids)
        {
            // Drops ids already being marked and duplicates. Example: ["a","a","b"] with "b" in
            // flight becomes ["a"].
            ids = ids.Where(NotMarkingReminder).Distinct().ToArray();
            if (ids.Length == 0)
            {
                return;
            }
            // The writability check follows the filter, so a call whose ids were all filtered
            // returns quietly even when read-only.
            commands.RequireWritable();
            foreach (string id in ids)
            {
                // Ids are recorded before the first await so overlapping calls filter them out.
                markingReminders.Add(id);
            }
            RefreshReminderPopover();
            try
            {
                await commands.MarkReminders(ids, "seen", 0, null, null);
                foreach (string id in ids)
                {
                    // Waits for each reminder's save in turn before the banner is cleared.
                    await commands.WaitForSave("reminder", id);
                }
                ClearReminderBanner();
                Refresh();
            }
            finally
            {
                // Ids are released even when marking fails, so they can be marked again later.
                foreach (string id in ids)
                {
                    markingReminders.Remove(id);
                }
                RefreshReminderSurface();
            }
        }

        private sealed class WeekDatePicker
        {
            public Calendar calendar;
            public P1Shell shell;
            public Button target;

            public void Show()
            {
                shell.ShowWeekDatePicker(target);
            }

            public void DateChosen(object s, SelectionChangedEventArgs e)
            {
                // Cleared selections are ignored.
                if (calendar.SelectedDate.HasValue)
                {
                    DateTime date = calendar.SelectedDate.Value;
                    shell.calendarMonthPopup.IsOpen = false;
                    shell.ChangeWeek(date);
                    // Revealing the date is queued at ContextIdle priority, so it runs after the
                    // dispatcher's higher-priority work queued by the week change.
                    shell.Window.Dispatcher.BeginInvoke(
                        new Action(() => shell.RevealWeekDate(date)),
                        DispatcherPriority.ContextIdle
                    );
                }
            }

            public void KeyPressed(object s, KeyEventArgs e)
            {
                // Escape closes the popup, returns focus to the button that opened it, and marks
                // the key handled so it goes no further.
                if (e.Key == Key.Escape)
                {
                    shell.calendarMonthPopup.IsOpen = false;
                    target.Focus();
                    e.Handled = true;
                }
            }
        }
    }
}
