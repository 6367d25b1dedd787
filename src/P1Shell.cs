using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        private void SetupSearchAndReminders()
        {
            searchTimer.Interval = TimeSpan.FromMilliseconds(250);
            searchTimer.Tick += delegate
            {
                searchTimer.Stop();
                if (view.Page == "search")
                {
                    RequestSearch();
                }
            };
            query.MaxLength = 200;
            query.PreviewKeyDown += delegate(object s, KeyEventArgs e)
            {
                if (view.Page == "search" && e.Key == Key.Return)
                {
                    // Enter skips the debounce and searches at once.
                    searchTimer.Stop();
                    selectFirstSearchResult = true;
                    RequestSearch();
                    ListBoxItem first = list.Items.Cast<ListBoxItem>().FirstOrDefault(x => x.Tag is Row);
                    if (first != null && !commands.IsCloud)
                    {
                        list.SelectedItem = first;
                        // Focus is deferred to Input priority so it lands after the pending
                        // selection and layout work.
                        Window.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(delegate
                        {
                            ListBoxItem selected = list.SelectedItem as ListBoxItem;
                            if (selected != null)
                            {
                                selected.Focus();
                                Keyboard.Focus(selected);
                            }
                        }));
                    }
                    e.Handled = true;
                }
            };
            SystemEvents.PowerModeChanged += PowerChanged;
            Window.Closed += delegate
            {
                closed = true;
                searchTimer.Stop();
                // SystemEvents is static and would otherwise keep this shell alive and keep
                // calling it after close.
                SystemEvents.PowerModeChanged -= PowerChanged;
                // Claims are released so this reminder owner does not keep holding them. A failure
                // during shutdown is ignored.
                try { store.ReleaseReminderClaims(reminderOwner); } catch { }
            };
            Window.PreviewKeyDown += delegate(object s, KeyEventArgs e)
            {
                // Global shortcuts are off while a dialog or picker owns the keyboard.
                if (dialogOpen || HasOpenPicker(Window))
                {
                    return;
                }
                if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && e.Key == Key.K)
                {
                    OpenGlobalSearch();
                    e.Handled = true;
                    return;
                }
                // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
                // both are checked.
                if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0 && (e.Key == Key.Left || e.SystemKey == Key.Left))
                {
                    GoBack();
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Escape && (view.Page == "search" || view.Id != null))
                {
                    GoBack();
                    e.Handled = true;
                }
            };
        }
        private void PowerChanged(object sender, PowerModeChangedEventArgs e)
        {
            // The closed check covers a resume event already queued when the window closed.
            if (e.Mode == PowerModes.Resume && !closed)
            {
                // SystemEvents may raise this off the UI thread, so the work is marshalled to the
                // dispatcher. If a dialog is open, only the recovery flag is set, and the next
                // poll does the full recheck.
                Window.Dispatcher.BeginInvoke(new Action(delegate
                {
                    recoveryCheck = true;
                    if (!dialogOpen)
                    {
                        Refresh();
                        Poll();
                    }
                }));
            }
        }
        private void ShowProblem(string source, string text, Action retry)
        {
            // Only one problem is shown at a time, and a newer one replaces the old.
            problemSource = source;
            problems.Children.Clear();
            TextBlock message = Txt(text, 14, true);
            message.Foreground = UiTheme.Brush("#B22222");
            problems.Children.Add(message);
            problems.Children.Add(Btn(UiText.T("重试"), retry, false));
        }
        private void ClearProblem(string source)
        {
            // Only the source that raised the problem can clear it, so a successful search leaves
            // a reminder error visible.
            if (problemSource == source)
            {
                problems.Children.Clear();
                problemSource = null;
            }
        }
        private void FocusSearch()
        {
            Window.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(delegate
            {
                if (view.Page == "search" && !dialogOpen)
                {
                    query.Focus();
                    Keyboard.Focus(query);
                    query.SelectAll();
                }
            }));
        }
        private void QueryChanged()
        {
            // Text set during a render must not start a search or reset the view.
            if (refreshing)
            {
                return;
            }
            selectFirstSearchResult = false;
            view.Query = query.Text;
            if (view.Page == "search")
            {
                view.SearchLimits.Clear();
                view.Id = null;
                view.Kind = null;
                RenderDetail();
                // Restarting on every change means the search runs 250 ms after the last
                // keystroke.
                searchTimer.Stop();
                searchTimer.Start();
                return;
            }
            Safe(RenderList);
        }
        private void SearchFilters(WrapPanel row)
        {
            heading.Text = UiText.T("全局搜索");
            newButton.Content = UiText.T("新建待办");
            row.Children.Add(Choice(UiText.T("搜索类型"),
                new[] { K("", UiText.T("全部类型")) }.Concat(TaskStore.SearchKinds.Select(k => K(k, TaskStore.SearchKindName(k)))),
                view.SearchKind, s => { view.SearchKind = s; ResetSearch(); }, false));
            foreach (bool completed in new[] { true, false })
            {
                CheckBox box = new CheckBox { Content = completed ? UiText.T("包含已完成") : UiText.T("包含已取消"), IsChecked = completed ? view.SearchCompleted : view.SearchCancelled, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 8), MinHeight = 40 };
                AutomationProperties.SetName(box, completed ? UiText.T("包含已完成") : UiText.T("包含已取消"));
                box.Checked += delegate(object s, RoutedEventArgs e) { if (!refreshing) { if (completed) { view.SearchCompleted = true; } else { view.SearchCancelled = true; } ResetSearch(); } };
                box.Unchecked += delegate(object s, RoutedEventArgs e) { if (!refreshing) { if (completed) { view.SearchCompleted = false; } else { view.SearchCancelled = false; } ResetSearch(); } };
                row.Children.Add(box);
            }
            row.Children.Add(Btn(UiText.T("清除搜索条件"), delegate { view.SearchKind = ""; view.SearchCompleted = view.SearchCancelled = false; view.SearchLimits.Clear(); view.Query = ""; view.Id = null; Refresh(); FocusSearch(); }, false));
        }
        /// <summary>
        /// Cloud mode asks the server (RemoteSearch); locally the list is rebuilt, which runs
        /// RenderSearch against the store.
        /// </summary>
        private void RequestSearch()
        {
            if (RemoteSearch != null) RemoteSearch(); else RenderList();
        }
        private void ResetSearch()
        {
            view.SearchLimits.Clear();
            view.Id = null;
            view.Kind = null;
            searchTimer.Stop();
            RequestSearch();
            RenderDetail();
        }
        private static string SearchStatus(SearchHit h)
        {
            if (h.Kind == "task")
            {
                return Todo.Label(h.Status);
            }
            if (h.Kind == "meeting")
            {
                // Any other meeting status reads as planned.
                return h.Status == "cancelled" ? "已取消" : h.Status == "recorded" ? "已记录" : "计划中";
            }
            if (h.Kind == "contract")
            {
                // A cancelled contract reads the same as a terminated one.
                return h.Status == "cancelled" ? "已终止" : ContractStatus(h.Status);
            }
            // Other kinds read as in progress, and people and assets as saved, unless completed.
            return h.Status == "completed" ? "已完成" : h.Kind == "person" || h.Kind == "asset" ? UiText.T("已保存") : "进行中";
        }
        private void RenderSearch()
        {
            // The previous value is restored, not cleared, so a nested render leaves the outer
            // guard in place.
            bool old = refreshing; refreshing = true;
            try
            {
                // With no snapshot yet, an explanatory row is shown instead of an empty result
                // that would look like "no matches".
                if (SearchHasSnapshot != null && !SearchHasSnapshot())
                {
                    list.Items.Clear();
                    EmptyRow(UiText.T("首次搜索需要联网"), UiText.T("连接云端后才能读取完整记录；读取失败不代表没有搜索结果。"));
                    return;
                }
                SearchResults results = store.Search(new SearchOptions
                {
                    Query = view.Query, Kind = view.SearchKind, IncludeCompleted = view.SearchCompleted,
                    IncludeCancelled = view.SearchCancelled, Limits = view.SearchLimits
                });
                // The list and problem are cleared only after Search returns. On an exception the
                // old rows stay, as the error text says.
                list.Items.Clear(); ClearProblem("search");
                if (results.Query.Length == 0)
                {
                    EmptyRow(UiText.T("输入关键词开始搜索"), UiText.T("可以搜索事项、待办、人物描述、会议纪要、项目、资料名称或合同编号。")); return;
                }
                if (results.Total == 0)
                {
                    EmptyRow(UiText.T("没有找到“") + results.Query + "”", UiText.T("尝试更短的关键词，或清除类型与状态筛选。已完成、已取消记录需要勾选对应选项。"));
                    return;
                }
                foreach (SearchGroup group in results.Groups)
                {
                    Group(group.Label + " · " + group.Total + UiText.T(" 条"));
                    foreach (SearchHit hit in group.Hits)
                    {
                        AddRow(new Row { Kind = hit.Kind, Id = hit.Id, Title = hit.Title, Meta = TaskStore.SearchKindName(hit.Kind) + " · " + SearchStatus(hit) + " · " + hit.Context, Note = hit.Snippet });
                    }
                    if (group.Hits.Count < group.Total)
                    {
                        string kind = group.Kind; int count = group.Hits.Count;
                        Button more = Btn(UiText.T("显示更多") + group.Label + UiText.T("（已显示 ") + count + " / " + group.Total + "）", delegate
                        {
                            ScrollViewer sv = FindScroll(list); double offset = sv == null ? 0 : sv.VerticalOffset;
                            // Each click raises that group's limit to the shown count plus 10. For
                            // example, 10 of 37 becomes 20.
                            view.SearchLimits[kind] = count + 10;
                            RenderList();
                            // The saved offset is reapplied after the rebuilt list has been laid
                            // out.
                            Window.Dispatcher.BeginInvoke(new Action(delegate { ScrollViewer again = FindScroll(list); if (again != null) { again.ScrollToVerticalOffset(offset); } }));
                        }, false);
                        // The container is not focusable, so Tab reaches the button itself.
                        list.Items.Add(new ListBoxItem { Content = more, Focusable = false });
                    }
                }
            }
            catch (Exception error)
            {
                ShowProblem("search", UiText.T("搜索未完成；已显示的结果可能不是当前条件。输入已保留。\n") + error.Message, delegate { Refresh(); });
            }
            finally { refreshing = old; }
        }
        private void ReminderFilters(WrapPanel row)
        {
            row.Children.Add(Choice(UiText.T("提醒状态"), new[] { K("all", UiText.T("全部提醒")), K("pending", UiText.T("未查看")), K("seen", UiText.T("已查看")), K("snoozed", UiText.T("稍后提醒")), K("invalid", UiText.T("已失效")) }, view.ReminderState, s => { view.ReminderState = s; RenderList(); }, false));
#if FIRST_COMMIT_COPY
            // A sync runs only when the store reports that something changed.
            row.Children.Add(Btn(UiText.T("全部标为已查看"), async delegate { try { if (store.MarkAllRemindersSeen()) { await commands.Sync(); } Refresh(); RestoreFocus(UiText.T("全部标为已查看")); } catch (Exception error) { ErrorBox(error); } }, false));
#endif
            // Built: every due pending reminder is marked seen through MarkReminders, which saves
            // the change itself (in the cloud program, on the server), so no sync follows.
            row.Children.Add(Btn(UiText.T("全部标为已查看"), async delegate { try { await commands.MarkReminders(store.DueReminders(WorkTime.Now).Select(r => r.Id).ToList(), "seen"); Refresh(); RestoreFocus(UiText.T("全部标为已查看")); } catch (Exception error) { ErrorBox(error); } }, false));
            row.Children.Add(Btn(UiText.T("提醒设置"), ReminderSettings, false));
        }
        private bool ReminderStateMatches(Reminder r)
        {
            // "snoozed" is not a stored state. It means pending with a snooze time, so such a
            // reminder also matches "pending".
            return view.ReminderState == "all" || view.ReminderState == "snoozed" && r.State == "pending" && r.Snoozed != null || view.ReminderState == r.State;
        }
        private void ReminderSettings()
        {
            if (OpenSettingsPage != null)
            {
                OpenSettingsPage("reminders");
                return;
            }
            // The version is read before the form opens and sent with the save.
            long expected = commands.ReminderSettingsVersion;
            Form form = new Form(Window, UiText.T("提醒设置"), false);
            form.Info(UiText.T("关闭弹窗后，今日待办和提醒中心仍会显示到时事项。退出客户端或休眠期间不发送通知，恢复后集中补查。"));
            CheckBox enabled = new CheckBox { Content = UiText.T("显示应用内到时提示"), IsChecked = store.ReminderPopupsEnabled, Margin = new Thickness(0, 12, 0, 16) };
            AutomationProperties.SetName(enabled, UiText.T("显示应用内到时提示"));
            form.Add(enabled);
            form.Track(delegate { return enabled.IsChecked == true ? "1" : "0"; });
            RunForm(form, async delegate
            {
                // Built copy: the settings form's own save, ReminderPopupSettingScope.Save (P1Shell.ReminderAndAssetScopes.cs), which saves the
                // popup setting and closes the form.
                await new ReminderPopupSettingScope { f = form, enabled = enabled, shell = this, expectedVersion = expected }.Save();
#if FIRST_COMMIT_COPY
                if (await commands.ReminderSettings(enabled.IsChecked == true, expected))
#endif
                {
                    Refresh();
                    Poll();
                    RestoreFocus(UiText.T("提醒设置"));
                }
            });
            Poll();
        }
        private void ClearReminderBanner()
        {
            banner.Children.Clear(); bannerId = null; activeReminderIds.Clear();
        }
        private void PollDueReminders()
        {
            // This skips re-entrant polls and polls while a dialog or picker is open, because the
            // banner would compete with it for focus.
            if (checkingReminders || dialogOpen || HasOpenPicker(Window) || closed)
            {
                return;
            }
            checkingReminders = true;
            try
            {
                DateTime now = WorkTime.Now;
                // Computed before any store call, so a resume, the first poll, or a gap of more
                // than 45 seconds since the last check all count as a fresh pass. For example, a
                // last check at 10:00:00 and a poll at 10:00:50 is fresh.
                bool fresh = recoveryCheck || lastReminderCheck == DateTime.MinValue || (now - lastReminderCheck).TotalSeconds > 45;
                store.RecoverReminders();
                List<Reminder> due = store.DueReminders(now);
                UpdateReminderNav(due.Count);
                ClearProblem("reminder");
                // The stamp includes the current minute, so the open reminder list is rebuilt at
                // least once a minute even if no reminder changed. For example, "r1:pending:" plus
                // "/202401150930".
                string stamp = string.Join("|", store.Reminders().Select(r => r.Id + ":" + r.State + ":" + r.Snoozed)) + "/" + now.ToString("yyyyMMddHHmm");
                if (view.Page == "reminder" && stamp != reminderListStamp)
                {
                    RenderList();
                    RenderDetail();
                }
                reminderListStamp = stamp;
                if (!store.ReminderPopupsEnabled)
                {
                    // With popups off, the nav count and reminder list are still kept current, but
                    // nothing is claimed.
                    ClearReminderBanner(); lastReminderCheck = now; recoveryCheck = false; return;
                }
                if (fresh)
                {
                    // On a fresh pass this owner's claims and the set of shown keys are dropped,
                    // so due reminders can be claimed and shown again, for example after sleep.
                    store.ReleaseReminderClaims(reminderOwner);
                    displayed.Clear();
                    ClearReminderBanner();
                }
                // While any reminder on the current banner is still due, the banner stays and no
                // new reminders are claimed. Once none are due, the banner is cleared and claiming
                // continues.
                if (activeReminderIds.Count > 0)
                {
                    if (activeReminderIds.Any(id => due.Any(r => r.Id == id)))
                    {
                        lastReminderCheck = now;
                        return;
                    }
                    ClearReminderBanner();
                }
                // The shown key is id plus snooze time. After a snooze moves to a new time, the
                // same reminder becomes a candidate again.
                List<Reminder> candidates = due.Where(r => !displayed.Contains(r.Id + "/" + r.Snoozed)).ToList();
                // Only reminders the store hands back as claimed for this owner are shown. Claims
                // are released on a fresh pass and when the window closes.
                List<Reminder> claimed = store.ClaimReminders(candidates, reminderOwner, now);
                lastReminderCheck = now;
                recoveryCheck = false;
                if (claimed.Count == 0)
                {
                    return;
                }
                ShowReminderBanner(claimed, fresh, now);
                if (view.Page == "reminder")
                {
                    RenderList();
                }
            }
            catch (Exception error)
            {
                UpdateReminderNav(null);
                // A failed check forces the next poll to run as a fresh pass.
                recoveryCheck = true;
                ShowProblem("reminder", UiText.T("暂时无法确认提醒状态，恢复后会补查。\n") + error.Message, delegate { Refresh(); Poll(); });
            }
            finally { checkingReminders = false; }
        }
        private void ShowReminderBanner(List<Reminder> claimed, bool recovered, DateTime now)
        {
            foreach (Reminder r in claimed)
            {
                displayed.Add(r.Id + "/" + r.Snoozed);
                activeReminderIds.Add(r.Id);
            }
            // claimed is never empty here, because the caller returns when nothing was claimed.
            bannerId = claimed[0].Id;
            banner.Children.Clear();
            // A batch banner is used for more than one reminder, or on a recovery pass where any
            // reminder is at least 15 minutes past due. A single reminder due at 09:00 and found
            // on resume at 09:20 still shows as a batch.
            if (claimed.Count > 1 || (recovered && claimed.Any(r => now - WorkTime.Local(r.Due) >= TimeSpan.FromMinutes(15))))
            {
                List<string> ids = claimed.Select(r => r.Id).ToList();
                banner.Children.Add(Txt((recovered ? UiText.T("恢复后补提醒") : UiText.T("到时提醒")) + " · " + claimed.Count + UiText.T(" 条待处理"), 14, true));
                banner.Children.Add(Txt(UiText.T("点击提醒查看最近通知；关闭这批提示仅标为已读，不完成待办。"), 12, false));
                WrapPanel row = new WrapPanel();
                banner.Children.Add(row);
                row.Children.Add(Btn(UiText.T("查看提醒"), delegate { ClearReminderBanner(); ShowRecentReminders(); }, false));
                row.Children.Add(Btn(UiText.T("关闭这批提示"), async delegate
                {
                    // Built: MarkReminders saves the reminders' state itself (in the cloud program,
                    // on the server), so no store write and sync follow; the same below.
                    try { await commands.MarkReminders(ids, "seen"); ClearReminderBanner(); Refresh(); Poll(); RestoreFocus(UiText.T("查看提醒")); } catch (Exception error) { ErrorBox(error); }
#if FIRST_COMMIT_COPY
                    try { store.MarkRemindersShown(ids, now); await commands.Sync(); ClearReminderBanner(); Refresh(); Poll(); RestoreFocus(UiText.T("查看提醒")); } catch (Exception error) { ErrorBox(error); }
#endif
                }, false));
                return;
            }
            Reminder r2 = claimed[0];
            Todo item = store.Find(r2.TaskId);
            // The reminder's key is already in the shown set, so a missing task is not retried
            // until the next fresh pass.
            if (item == null)
            {
                ClearReminderBanner();
                return;
            }
            banner.Children.Add(Txt(UiText.T("到时提醒 · ") + item.Title + (item.Status == "waiting" ? UiText.T(" · 等 ") + P(item.WaitingPerson) : "") + " · " + WorkTime.Show(r2.Due), 14, true));
            WrapPanel actions = new WrapPanel();
            banner.Children.Add(actions);
            actions.Children.Add(Btn(UiText.T("查看待办"), async delegate
            {
                try
                {
                    ClearReminderBanner(); await commands.MarkReminders(new[] { r2.Id }, "seen");
                    Refresh(); Open("task", item.Id); RestoreFocus(UiText.T("返回"));
#if FIRST_COMMIT_COPY
                    ClearReminderBanner(); store.Seen(r2, now);
                    bool sync = await commands.Sync(); Refresh(); ShowReminderTask(item);
                    if (sync) { RestoreFocus(UiText.T("返回")); } else { RestoreFocus(UiText.T("云端同步失败，待办已显示。")); }
#endif
                }
                catch (Exception error) { ErrorBox(error); }
            }, false));
            actions.Children.Add(Btn(UiText.T("稍后提醒"), new Action(async delegate
            {
                // The snooze ends 15 minutes from the click, not from the poll time held in now.
                try { ClearReminderBanner(); await commands.MarkReminders(new[] { r2.Id }, "snooze", 15); Refresh(); Poll(); RestoreFocus(UiText.T("稍后提醒")); }
#if FIRST_COMMIT_COPY
                try { ClearReminderBanner(); store.Snooze(r2, now, WorkTime.Now.AddMinutes(15)); bool sync = await commands.Sync(); Refresh(); Poll(); if (sync) { RestoreFocus(UiText.T("稍后提醒")); } else { RestoreFocus(UiText.T("云端同步失败，提醒已保存。")); } }
#endif
                catch (Exception error) { ErrorBox(error); }
            }), false));
            actions.Children.Add(Btn(UiText.T("关闭提醒"), async delegate
            {
                try { ClearReminderBanner(); await commands.MarkReminders(new[] { r2.Id }, "seen"); Refresh(); Poll(); RestoreFocus(UiText.T("关闭提醒")); }
#if FIRST_COMMIT_COPY
                try { ClearReminderBanner(); store.Dismiss(r2, now); bool sync = await commands.Sync(); Refresh(); Poll(); if (sync) { RestoreFocus(UiText.T("关闭提醒")); } else { RestoreFocus(UiText.T("云端同步失败，提醒已保存。")); } }
#endif
                catch (Exception error) { ErrorBox(error); }
            }, false));
        }
        /// <summary>
        /// One reminder whose actions the caller supplies: view the to-do, close (mark seen) and
        /// snooze.
        /// </summary>
        private void ShowReminderBanner(Reminder r, Todo item, Func<System.Threading.Tasks.Task> open, Func<System.Threading.Tasks.Task> seen, Func<System.Threading.Tasks.Task> snooze)
        {
            displayed.Add(r.Id + "/" + r.Snoozed);
            activeReminderIds.Add(r.Id);
            bannerId = r.Id;
            banner.Children.Clear();
            banner.Children.Add(Txt(UiText.T("到时提醒 · ") + item.Title + " · " + WorkTime.Show(r.Snoozed ?? r.Due), 14, true));
            WrapPanel actions = new WrapPanel();
            banner.Children.Add(actions);
            actions.Children.Add(Btn(UiText.T("查看待办"), open, false));
            actions.Children.Add(Btn(UiText.T("稍后提醒"), snooze, false));
            actions.Children.Add(Btn(UiText.T("关闭提醒"), seen, false));
        }
        private void RestoreFocus(string name)
        {
            Window.Dispatcher.BeginInvoke(new Action(delegate
            {
                if (dialogOpen)
                {
                    return;
                }
                // Fallback order is the named element, then the first focusable element in an open
                // detail, then the query box.
                UIElement target = FindFocusTarget(Window, name);
                if (target != null)
                {
                    target.Focus();
                    return;
                }
                if (view.Id != null)
                {
                    detail.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                    return;
                }
                query.Focus();
            }));
        }
        private static UIElement FindFocusTarget(DependencyObject node, string name)
        {
            UIElement element = node as UIElement;
            // Depth-first, the first visible, enabled, focusable element whose automation name
            // matches wins. An empty name never matches.
            if (element != null && element.IsVisible && element.IsEnabled && element.Focusable && !string.IsNullOrEmpty(name) && AutomationProperties.GetName(node) == name)
            {
                return element;
            }
            int children = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < children; i++)
            {
                UIElement found = FindFocusTarget(VisualTreeHelper.GetChild(node, i), name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
        private void SetupAssetDrop(Grid main)
        {
            // A transparent background, rather than none, lets the whole grid hit-test and receive
            // drag events.
            main.Background = Brushes.Transparent;
            TextBlock label = Txt(UiText.T("松开以添加资料"), 18, true);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.TextAlignment = TextAlignment.Center;
            TextBlock hint = Txt(UiText.T("填写信息后点击保存；原文件保留。"), 14, false);
            hint.HorizontalAlignment = HorizontalAlignment.Center;
            hint.TextAlignment = TextAlignment.Center;
            StackPanel content = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24) };
            content.Children.Add(label);
            content.Children.Add(hint);
            // The overlay is not hit-testable, so it never intercepts the drop it advertises.
            Border overlay = new Border { Background = UiTheme.Brush("#F5F3F7FF"), BorderBrush = Blue, BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(12), Child = content, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
            Grid.SetRowSpan(overlay, 5); Panel.SetZIndex(overlay, 10);
            main.Children.Add(overlay);
            AssetFileDrop.Attach(main, () => commands.Writable && !dialogOpen && !assetDropQueued, () => store.UploadLimitBytes, delegate(string path)
            {
                // The flag blocks further drops until the queued add finishes. The finally block
                // resets it even if the add throws.
                assetDropQueued = true;
                Window.Dispatcher.BeginInvoke(new Action(delegate { try { Safe(delegate { AddAsset(null, null, path); }); } finally { assetDropQueued = false; } }));
            }, Note, delegate(bool active, string error)
            {
                overlay.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
                label.Text = error ?? UiText.T("松开以添加资料");
                hint.Text = error == null ? UiText.T("填写信息后点击保存；原文件保留。") : UiText.T("请拖入一个本机文件或图片。");
            }, delegate { return view.Page == "asset"; });
        }
        private static string SourceName(Asset a)
        {
            // Any source other than managed or local, including null, reads as a web link.
            return a.Source == "managed" ? "托管副本" : a.Source == "local" ? "本机路径" : "网页链接";
        }
        private static string ContractStatus(string status)
        {
            // An unknown status reads as draft.
            return status == "signed" ? "已签署" : status == "terminated" ? "已终止" : status == "other" ? "其他" : "草稿";
        }
        private static string DecisionStatus(string status)
        {
            // An unknown status reads as pending decision.
            return status == "selected" ? "已选定" : status == "deferred" ? "暂缓" : status == "withdrawn" ? "已撤回" : UiText.T("待决策");
        }
        private string FinanceSummary(string matter)
        {
            FinanceTotals totals = store.Totals(matter);
            return UiText.T("预算 ") + (totals.Budget.HasValue ? Money.Format(totals.Budget) : UiText.T("未设定")) + UiText.T(" · 选定 ") + Money.Format(totals.Selected) + UiText.T("\n净支付 ") + Money.Format(totals.Net) + UiText.T(" · 未付 ") + totals.Unpaid;
        }
    }
}
