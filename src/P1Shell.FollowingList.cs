using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Misavex.Cloud;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        private void RenderFollowingList(bool force)
        {
            // Nothing renders while the detail view owns the page or the row panel does not exist
            // yet.
            if (followingRows == null || followingSelection != null) return;
            foreach (var item in followingTabs)
            {
                followingCounts.TryGetValue(item.Key, out var count);
                var text = UiText.T(item.Key == "active" ? "进行中" : item.Key == "paused" ? "已暂停" : "已结束");
                // The ended tab shows no count.
                if (item.Key != "ended") text += "  " + count.ToString(UiText.Culture);
                var label = FollowingLabel(text, 15, item.Key == followingStatus, item.Key == followingStatus ? UiTheme.AccentInk : Muted);
                label.HorizontalAlignment = HorizontalAlignment.Stretch;
                var border = new Border
                {
                    BorderThickness = new Thickness(0, 0, 0, 2),
                    Padding = new Thickness(12, 0, 12, 0),
                    BorderBrush = item.Key == followingStatus ? UiTheme.AccentInk : Brushes.Transparent,
                    Child = label
                };
                item.Value.Content = border;
                AutomationProperties.SetName(item.Value, text);
            }
            // The signature covers every input that changes the list. The dictionaries and sets
            // are sorted first so equal contents always give equal JSON, whatever their
            // enumeration order.
            var signature = Json.Write(new
            {
                followingLoaded, working = followingLoading && !followingLoaded, failed = followingLoadFailed,
                followingCloud = cloudHost != null && cloudHost.Online,
                followingStatus, followingFilter, catalog = followingCatalog, matched = followingMatched,
                collapsed = followingCollapsed.OrderBy(x => x.Key), errors = followingErrors.OrderBy(x => x.Key),
                busy = projectFollowBusy.OrderBy(x => x)
            });
            // The tabs above are redrawn on every call, but the rows are rebuilt only when the
            // signature changed or the caller forces it.
            if (!force && signature == followingListSignature) return;
            followingListSignature = signature;
            // Focus and scroll offset are captured before Clear(), which discards the focused
            // button and the laid-out content.
            var focused = Keyboard.FocusedElement as Button;
            var focusId = followingRowButtons.Contains(focused) ? AutomationProperties.GetAutomationId(focused) : null;
            var offset = followingListScroll.VerticalOffset;
            followingRows.Children.Clear();
            // Rows re-register themselves, so keyboard navigation only ever sees the current
            // buttons.
            followingRowButtons.Clear();
            followingRows.Children.Add(FollowingTableHeader());
            if (followingCatalog.Length == 0)
            {
                if (followingLoading && !followingLoaded)
                {
                    AddFollowingSkeleton();
                    // No "load more" or group is shown under the skeleton.
                    return;
                }
                if (followingLoadFailed)
                    AddFollowingListMessage(UiText.T("关注列表暂时无法加载。"), UiText.T("重试"), () => LoadFollowingCatalog(false));
                else if (cloudHost == null || !cloudHost.Online)
                    AddFollowingListMessage(UiText.T("连接后可查看关注事项。"), null, null);
                else if (followingFilter.Length > 0)
                    AddFollowingListMessage(UiText.T("没有找到相关事项"), UiText.T("清除搜索"), () => { followingSearch.Clear(); return Task.FromResult(0); });
                else if (followingStatus == "active")
                    AddFollowingListMessage(UiText.T("还没有正在关注的事"), UiText.T("新关注"), () => { StartFollowingComposer(); return Task.FromResult(0); });
                else
                    AddFollowingListMessage(UiText.T(followingStatus == "paused" ? "还没有已暂停的关注" : "还没有已结束的关注"), null, null);
                return;
            }
            // When a refresh fails and a list is already loaded, the banner sits above the old
            // rows.
            if (followingLoadFailed) AddFollowingListMessage(UiText.T("刷新未完成，正在显示最近一次列表。"), UiText.T("重试"), () => LoadFollowingCatalog(false));
            if (followingStatus == "active")
            {
                // Unread items sort by latest update, newest first. The rest sort by start time,
                // with id as a tie-break to keep the order stable.
                AddFollowingGroup("unread", UiText.T("有新进展"), followingCatalog.Where(IsFollowingUnread).OrderByDescending(FollowingUpdated).ToArray());
                AddFollowingGroup("tracking", UiText.T("持续关注"), followingCatalog.Where(x => !IsFollowingUnread(x)).OrderByDescending(x => ProjectTime(x.started_at)).ThenBy(x => x.id).ToArray());
            }
            else foreach (var item in followingCatalog) followingRows.Children.Add(FollowingListRow(item));
            // "Load more" appears only while fewer items are loaded than the server matched.
            if (followingCatalog.Length < followingMatched)
                followingRows.Children.Add(FollowingButton(UiText.T("加载更多关注"), () => LoadFollowingCatalog(true)));
            // This runs at Loaded priority so the new rows are laid out before focus and scroll
            // are restored.
            Window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                // Skip the restore if the page was left, a detail opened, or a newer render
                // replaced these rows.
                if (!IsFollowingPage || followingSelection != null || signature != followingListSignature) return;
                // Focus is restored only when nothing else took it in the meantime, matching on
                // the "follow-" + id automation id.
                if (focusId != null && Keyboard.FocusedElement == null)
                {
                    var restored = followingRowButtons.FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == focusId);
                    if (restored != null) restored.Focus();
                }
                followingListScroll.ScrollToVerticalOffset(offset);
            }));
        }

        private static bool IsFollowingUnread(ProjectFollowItem item)
        {
            // Only an explicit false for project_available excludes an item from unread.
            return item.unread > 0 && item.project_available != false;
        }

        private void AddFollowingGroup(string key, string title, ProjectFollowItem[] items)
        {
            // An empty group shows no header at all.
            if (items.Length == 0) return;
            // A missing key leaves collapsed false, so groups start expanded.
            followingCollapsed.TryGetValue(key, out var collapsed);
            var label = title + "  " + items.Length.ToString(UiText.Culture);
            var header = FollowingButton(label, () =>
            {
                // The value captured at render time is toggled. The header is rebuilt on every
                // render, so it never goes stale.
                followingCollapsed[key] = !collapsed;
                RenderFollowingList(true);
            });
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 0) };
            panel.Children.Add(FollowingGlyph(collapsed ? "right" : "down", Muted));
            var text = FollowingLabel(label, 16, true);
            text.Margin = new Thickness(10, 0, 0, 0);
            panel.Children.Add(text);
            header.Content = panel;
            header.Height = 47; header.HorizontalContentAlignment = HorizontalAlignment.Left;
            AutomationProperties.SetItemStatus(header, UiText.T(collapsed ? "已折叠" : "已展开"));
            followingRows.Children.Add(header);
            if (!collapsed) foreach (var item in items) followingRows.Children.Add(FollowingListRow(item));
        }

        /// <summary>
        /// The star weights are 36:48, or 42:58 in compact mode, where the time column is zero
        /// wide. With full set, the two fixed columns (43, 38) mirror the row's menu and chevron
        /// columns so the header lines up with the rows.
        /// </summary>
        private Grid FollowingColumns(bool full)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(followingCompact ? 42 : 36, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(followingCompact ? 58 : 48, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(followingCompact ? 0 : 116) });
            if (full)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(43) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
            }
            return grid;
        }

        private UIElement FollowingTableHeader()
        {
            var grid = FollowingColumns(true);
            grid.Height = 56;
            string[] headers = { UiText.T("关注事项"), UiText.T("最新进展"), UiText.T("更新时间") };
            for (var i = 0; i < headers.Length; i++)
            {
                var header = headers[i];
                // Each pass adds exactly one child, so the child count equals the loop index.
                var column = grid.Children.Count;
                var label = FollowingLabel(header, 14, false, Muted);
                label.Margin = new Thickness(column == 0 ? 18 : 12, 0, 0, 0);
                if (column == 2 && followingCompact) label.Visibility = Visibility.Collapsed;
                Grid.SetColumn(label, column);
                grid.Children.Add(label);
            }
            return FollowingLine(grid);
        }

        private UIElement FollowingListRow(ProjectFollowItem item)
        {
            var grid = new Grid { Height = 62 };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(43) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
            var open = FollowingButton(item.goal, () => OpenFollowingDetail(item.id, null));
            AutomationProperties.SetAutomationId(open, "follow-" + item.id);
            AutomationProperties.SetItemStatus(open, FollowingStateLabel(item));
            open.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            // Registering the button makes it reachable by Up and Down keys and by focus restore.
            followingRowButtons.Add(open);
            grid.Children.Add(open);
            var full = FollowingColumns(false);
            full.Margin = new Thickness(0);
            open.Content = full;
            var first = new DockPanel { Margin = new Thickness(20, 0, 12, 0), LastChildFill = true };
            // The first match wins: quotes, then files, then tasks.
            var iconKey = item.scope != null && item.scope.Contains("quotes") ? "finance" :
                item.scope != null && item.scope.Contains("files") ? "asset" :
                item.scope != null && item.scope.Contains("tasks") ? "task" : "project";
            var icon = NavIcon(iconKey, open, UiTheme.AccentInk);
            icon.HorizontalAlignment = HorizontalAlignment.Center; icon.VerticalAlignment = VerticalAlignment.Center;
            var iconFrame = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(9), Background = UiTheme.Brush("#E8EFFF"), Child = icon, Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(iconFrame, Dock.Left);
            first.Children.Add(iconFrame);
            var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var title = FollowingLabel(item.goal, 15, true);
            title.SetValue(UiText.PreserveProperty, true);
            title.ToolTip = item.goal;
            titles.Children.Add(title);
            var details = UiText.F("项目：{0}", item.project_title);
            var updatedLabel = FollowingTimeLabel(FollowingUpdated(item));
            // Compact mode has no time column, so the time moves into the subtitle.
            if (followingCompact && updatedLabel.Length > 0) details += "  ·  " + updatedLabel;
            var sub = FollowingLabel(details, 12, false, Muted);
            sub.Margin = new Thickness(0, 3, 0, 0);
            titles.Children.Add(sub);
            first.Children.Add(titles);
            full.Children.Add(first);
            var current = new DockPanel { Margin = new Thickness(12, 0, 10, 0) };
            var progressText = FollowingProgress(item);
            var activeProgress = item.latest_finding != null || item.progress_turn_id != null;
            // A failure glyph takes precedence over the progress glyph.
            var status = FollowingGlyph(item.failure != null ? "alert" : activeProgress ? "point" : "clock", Muted);
            status.Margin = new Thickness(0, 0, 13, 0);
            DockPanel.SetDock(status, Dock.Left);
            current.Children.Add(status);
            var progress = FollowingLabel(progressText, 14, false);
            progress.ToolTip = progressText;
            current.Children.Add(progress);
            Grid.SetColumn(current, 1);
            full.Children.Add(current);
            if (!followingCompact)
            {
                var updated = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
                updated.Children.Add(FollowingLabel(updatedLabel, 14, false, IsFollowingUnread(item) ? null : Muted));
                if (IsFollowingUnread(item)) updated.Children.Add(FollowingDot());
                Grid.SetColumn(updated, 2);
                full.Children.Add(updated);
            }
            else if (IsFollowingUnread(item))
            {
                var unread = FollowingDot();
                unread.HorizontalAlignment = HorizontalAlignment.Right;
                unread.Margin = new Thickness(0, 0, 5, 0);
                Grid.SetColumn(unread, 1);
                full.Children.Add(unread);
                // In compact mode the dot shares column 1 with the progress text, so the wider
                // right margin keeps the text clear of it.
                current.Margin = new Thickness(12, 0, 24, 0);
            }
            var more = FollowingMenuButton(item, true);
            // The menu sits in the outer grid, outside the open button, so clicking it does not
            // open the detail.
            Grid.SetColumn(more, 1);
            grid.Children.Add(more);
            var chevron = FollowingButton(UiText.T("打开详情"), () => OpenFollowingDetail(item.id, null));
            // The chevron repeats the open button's action, so it is left out of the tab order.
            chevron.IsTabStop = false;
            chevron.Content = FollowingGlyph("right", Muted);
            Grid.SetColumn(chevron, 2);
            grid.Children.Add(chevron);
            // Remove consumes the highlight so a row flashes once. The flash is skipped when
            // system animations are off. With FillBehavior.Stop the colour returns to its base
            // value afterwards.
            if (followingHighlight.Remove(item.id) && SystemParameters.ClientAreaAnimation)
            {
                var brush = (SolidColorBrush)open.Background;
                brush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(((SolidColorBrush)UiTheme.Brush("#E8EFFF")).Color, Colors.Transparent, TimeSpan.FromMilliseconds(600)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop });
            }
            return FollowingLine(grid);
        }

        private Button FollowingMenuButton(ProjectFollowItem item, bool includeOpen)
        {
            // The menu is built on each click so enabled states reflect the busy set and item
            // state at that moment.
            var more = FollowingButton(UiText.T("更多关注操作"), () => { });
            more.Width = 36; more.Height = 34; more.VerticalAlignment = VerticalAlignment.Center;
            more.Content = FollowingGlyph("more", Muted);
            more.Click += (s, e) =>
            {
                var menu = new ContextMenu();
                if (includeOpen) AddFollowingMenuItem(menu, UiText.T("打开详情"), () => OpenFollowingDetail(item.id, null));
                // Ended items get no state actions. Retry is offered only for active items with a
                // failure, and every state action is disabled while one is pending.
                if (item.state != "ended")
                {
                    var paused = item.state == "paused";
                    AddFollowingMenuItem(menu, UiText.T(paused ? "恢复关注" : "暂停关注"), () => ApplyFollowingState(item, paused ? "resume" : "pause"), !projectFollowBusy.Contains(item.id));
                    AddFollowingMenuItem(menu, UiText.T("结束关注"), () => ApplyFollowingState(item, "stop"), !projectFollowBusy.Contains(item.id));
                    if (item.failure != null && item.state == "active") AddFollowingMenuItem(menu, UiText.T("重试"), () => ApplyFollowingState(item, "retry"), !projectFollowBusy.Contains(item.id));
                }
                AddFollowingMenuItem(menu, UiText.T("打开关联对话"), () => { OpenFollowingConversation(item); return Task.FromResult(0); });
                menu.PlacementTarget = more; menu.IsOpen = true;
            };
            return more;
        }

        private void AddFollowingMenuItem(ContextMenu menu, string label, Func<Task> action, bool enabled = true)
        {
            var item = new MenuItem { Header = label, IsEnabled = enabled };
            AutomationProperties.SetName(item, label);
            item.Click += (s, e) => action();
            menu.Items.Add(item);
        }

        private void NavigateFollowingRows(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Up && e.Key != Key.Down) return;
            var current = Keyboard.FocusedElement as Button;
            var index = followingRowButtons.IndexOf(current);
            // Arrow keys are ignored unless focus is on a row's open button.
            if (index < 0) return;
            var target = index + (e.Key == Key.Down ? 1 : -1);
            // At the first or last row the key is left unhandled.
            if (target >= 0 && target < followingRowButtons.Count)
            {
                followingRowButtons[target].Focus();
                followingRowButtons[target].BringIntoView();
                e.Handled = true;
            }
        }

        private void StartFollowingComposer()
        {
            Navigate("assistant");
            // If navigation did not reach the assistant page, stop here.
            if (!IsAssistantPage) return;
            NewAssistantConversation();
            followingComposerThread = assistantThreadId;
            assistantNotice.Text = UiText.T("告诉 Milo 要持续关注的项目和变化。");
            UpdateAssistantInput();
            assistantInput.Focus();
        }

        private void OpenFollowingConversation(ProjectFollowItem item)
        {
            Navigate("assistant");
            if (IsAssistantPage) SelectAssistantThread(item.thread_id);
        }

        internal async Task OpenFollowingDetail(string id, string findingId, ProjectFinding linkedFinding = null)
        {
            // Each open bumps the generation. A response whose generation is no longer current is
            // dropped, so a slow earlier request cannot overwrite a later selection.
            var generation = ++followingDetailGeneration;
            // 历史进展 collapses when another follow is opened; reloads of the same one keep it.
            if (id != followingSelection) followingHistoryExpanded = false;
            // Clearing the signature forces a full list rebuild on return.
            followingSelection = id; followingFindingId = findingId; followingComposerThread = null; followingListSignature = null;
            followingCurrentDetail = null; followingLinkedFinding = linkedFinding;
            // Saved before the list is hidden; ReturnToFollowingList scrolls back to it.
            followingListOffset = followingListScroll.VerticalOffset;
            followingList.Visibility = Visibility.Collapsed; followingDetail.Visibility = Visibility.Visible;
            followingDetail.Children.Clear(); followingDetail.Children.Add(FollowingDetailLoadingSkeleton());
            // Built copy: LoadFollowingDetail (P1Shell.FollowingDetail.cs) reads and renders the detail
            // through the window's cloudHost.
            var detailHost = cloudHost;
#if FIRST_COMMIT_COPY
            // The host is refreshed and kept locally so the response can be checked against the
            // host that served it.
            var detailHost = cloudHost = CloudHost(); ApplyCloudState();
#endif
            try
            {
                // Having no host or client is reported through the same catch path as binding
                // failures.
                if (detailHost == null || detailHost.Client == null) throw new AccountBindingException(AccountBindingKind.Offline);
#if FIRST_COMMIT_COPY
                var response = await detailHost.Client.ReadProjectFollowAsync(id, findingId);
                if (!IsCurrentCloudHost(detailHost, response.Context)) return;
#endif
                if (generation != followingDetailGeneration || followingSelection != id) return;
                await LoadFollowingDetail(id);
#if FIRST_COMMIT_COPY
                RenderFollowingDetail(response);
#endif
            }
            catch (AccountBindingException ex)
            {
#if FIRST_COMMIT_COPY
                // Cloud state is reset before the generation check, so it happens even when this
                // request is stale.
                cloudHost = BackgroundCloudHost();
                ApplyCloudState();
#endif
                if (generation != followingDetailGeneration || followingSelection != id) return;
                followingDetail.Children.Clear();
                followingDetail.Children.Add(FollowingLabel(UiText.T("关注详情暂时无法打开。") + " " + ex.Message, 15, true));
                followingDetail.Children.Add(FollowingButton(UiText.T("返回列表"), () => { ReturnToFollowingList(); return Task.FromResult(0); }));
            }
            catch (Exception ex)
            {
                if (generation != followingDetailGeneration || followingSelection != id) return;
                followingDetail.Children.Clear();
                followingDetail.Children.Add(FollowingLabel(UiText.T("关注详情暂时无法打开。") + " " + ex.Message, 15, true));
                followingDetail.Children.Add(FollowingButton(UiText.T("返回列表"), () => { ReturnToFollowingList(); return Task.FromResult(0); }));
            }
        }

        private void ReturnToFollowingList()
        {
            followingSelection = followingFindingId = null;
            // Bumping the generation invalidates any detail load still in flight.
            followingCurrentDetail = null; followingLinkedFinding = null; followingDetailGeneration++;
            followingDetail.Children.Clear(); followingDetail.Visibility = Visibility.Collapsed;
            followingList.Visibility = Visibility.Visible; followingDeferRefreshUntil = DateTime.UtcNow.AddSeconds(3);
            UpdateFollowingButtons();
            Window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                if (IsFollowingPage && followingSelection == null)
                    followingListScroll.ScrollToVerticalOffset(followingListOffset);
            }));
        }
    }
}
