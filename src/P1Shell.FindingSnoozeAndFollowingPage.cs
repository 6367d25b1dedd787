/*
 * Builds the finding side panels (source version, snooze menu and custom snooze picker) and the
 * "following" workspace inside the shared content grid. The snooze paths compute reminder times in
 * a fixed UTC+8 offset, check them against the finding's deadline, and pass them to
 * SaveProjectFindingSnooze. The following page is built lazily on first display.
 * RenderFollowingChrome snapshots the grid's margin, border and sibling visibilities when the page
 * is entered, and HideFollowingChrome restores them when it is left. Its list, search, tabs and
 * detail panes share fields such as followingStatus, followingFilter, followingSelection and the
 * catalog and detail generation counters.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Misavex.Cloud;

namespace Misavex {
    public sealed partial class P1Shell {
        private void ShowProjectFindingSourceVersion(
            ProjectFinding finding, ProjectFollowSource source
        ) {
            // Captured before the new layer replaces projectFollowBack, so returning to the
            // finding card restores the back action that card had.
            var previous = projectFollowBack;
            // Only offered when a follow layer is already open. Otherwise the source view has
            // neither a back button nor a back action.
            var returnToFinding = projectFollowLayer == null ? null : new Action(() => {
                ShowProjectFollowLayer(UiText.T("查看发现"), null,
                    ProjectFollowScroll(ProjectFindingCard(finding)), null, previous, 740, 620);
                projectFollowClose.Focus();
            });
            var page = new StackPanel { Margin = new Thickness(22, 20, 22, 15) };
            ProjectFollowField(page, UiText.T("版本"),
                source.version.ToString(CultureInfo.InvariantCulture));
            // Reuses the comparison renderer with a single evidence entry that has only an after
            // side, so just this source version is shown.
            AddProjectFindingComparison(page, new[] { new ProjectFollowEvidence {
                after = source } });
            ShowProjectFollowLayer(UiText.F("来源 · {0}", source.title), null,
                ProjectFollowScroll(page), returnToFinding == null
                    ? null : ProjectFollowAction(UiText.T("返回"), returnToFinding, false),
                returnToFinding, 680, 490);
            projectFollowClose.Focus();
        }
        /// <summary>
        /// Moves times in the 22:00–08:00 UTC+8 quiet window to 08:00. For example, 22:30 becomes
        /// 08:00 the next day, 03:15 becomes 08:00 the same day, and 15:00 is returned unchanged.
        /// The result always carries the +08:00 offset.
        /// </summary>
        private static DateTimeOffset NextProjectReminder(DateTimeOffset time) {
            var local = time.ToOffset(TimeSpan.FromHours(8));
            if (local.Hour >= 22) {
                // local.Date is the calendar date in UTC+8, because ToOffset has already shifted
                // the clock.
                local = new DateTimeOffset(local.Date.AddDays(1).AddHours(8),
                    TimeSpan.FromHours(8));
            } else if (local.Hour < 8) {
                local = new DateTimeOffset(local.Date.AddHours(8),
                    TimeSpan.FromHours(8));
            }
            return local;
        }
        private void ShowProjectFindingSnoozeMenu(
            Button trigger, ProjectFinding finding, TextBlock feedback
        ) {
            var menu = new ContextMenu { Placement = PlacementMode.Bottom,
                PlacementTarget = trigger };
            // Taken in UTC+8 so that the tomorrow 09:00 option is based on the UTC+8 calendar
            // date.
            var now = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8));
            var deadline = ProjectTime(finding.deadline);
            // The one-hour option passes through NextProjectReminder, so at 21:30 it becomes 08:00
            // the next day instead of 22:30.
            var options = new[] {
                new { Name = UiText.T("1 小时后"),
                    At = NextProjectReminder(now.AddHours(1)) },
                new { Name = UiText.T("明天 09:00"),
                    At = new DateTimeOffset(now.Date.AddDays(1).AddHours(9),
                        TimeSpan.FromHours(8)) }
            };
            foreach (var item in options) {
                var option = item;
                // Each handler captures its own option, so every menu item saves the time shown in
                // its own header.
                RoutedEventHandler click = async (sender, e) =>
                    await SaveProjectFindingSnooze(finding, option.At, feedback);
                var menuItem = new MenuItem {
                    Header = option.Name + " · " + ProjectTimeLabel(
                        option.At.ToString("o")),
                    IsEnabled = option.At < deadline
                };
                if (!menuItem.IsEnabled) {
                    menuItem.Header = menuItem.Header + " · " +
                        UiText.T("超过关注结束时间");
                } else menuItem.Click += click;
                menu.Items.Add(menuItem);
            }
            var custom = new MenuItem {
                Header = UiText.T("选择时间"), IsEnabled = now.AddMinutes(1) < deadline
            };
            custom.Click += (sender, e) => ShowProjectFindingSnoozeCustom(
                finding, feedback, trigger);
            menu.Items.Add(custom);
            // Detaching the menu when it closes means the button gets no lingering context menu.
            // The menu only opens through this method, which attaches a fresh one each time.
            menu.Closed += (sender, e) => trigger.ContextMenu = null;
            trigger.ContextMenu = menu;
            menu.IsOpen = true;
        }
        private void ShowProjectFindingSnoozeCustom(
            ProjectFinding finding, TextBlock feedback, Button trigger
        ) {
            // Captured before this layer is shown, so done returns to whatever was open before the
            // picker. With no back action it closes the layer.
            var back = projectFollowBack;
            Action done = () => {
                if (back != null) back();
                else CloseProjectFollowLayer();
            };
            var page = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
            ProjectFollowField(page, UiText.T("结束时间"),
                ProjectTimeLabel(finding.deadline));
            // Defaults to today's date in UTC+8 with a 09:00 clock. The user can still pick a time
            // that fails the checks below.
            var date = new DatePicker {
                SelectedDate = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)).Date,
                Margin = new Thickness(0, 0, 0, 10)
            };
            AutomationProperties.SetName(date, UiText.T("日期"));
            page.Children.Add(date);
            var clock = new TextBox { Text = "09:00", MaxLength = 5,
                Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 8) };
            AutomationProperties.SetName(clock, UiText.T("时间（24 小时制）"));
            page.Children.Add(clock);
            var status = ProjectFollowText("", 12, false, Muted);
            page.Children.Add(status);
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            actions.Children.Add(ProjectFollowAction(UiText.T("取消"), done, false));
            bool confirmed = false;
            // Declared first so the async handler can refer to its own button and change its
            // label.
            Button confirmTime = null;
            // Saving takes two clicks. The first valid click only shows a preview of the reminder
            // time and relabels the button. The second click saves. Editing the date or the time
            // returns the button to the first step.
            confirmTime = ProjectFollowAction(UiText.T("确认时间"), async () => {
                var parsed = ParseProjectFollowClock(clock.Text);
                // A negative value from ParseProjectFollowClock means the text is not a valid
                // 24-hour time. Otherwise the value is split into hour and minute by
                // MinutesPerHour.
                if (!date.SelectedDate.HasValue || parsed < 0) {
                    status.Text = UiText.T("请选择有效的日期与 24 小时制时间。");
                    return;
                }
                var local = new DateTime(date.SelectedDate.Value.Year,
                    date.SelectedDate.Value.Month, date.SelectedDate.Value.Day,
                    parsed / MinutesPerHour, parsed % MinutesPerHour, 0);
                // The chosen wall-clock time is read as UTC+8, whatever the machine's own time
                // zone is.
                var when = new DateTimeOffset(local, TimeSpan.FromHours(8));
                // Accepts times from one minute from now up to, but not including, the deadline.
                // The same check runs on both clicks, so a preview that has gone stale while
                // waiting is rejected.
                if (when < DateTimeOffset.UtcNow.AddMinutes(1) ||
                    when >= ProjectTime(finding.deadline)) {
                    status.Text = UiText.T("提醒时间必须晚于此刻且早于关注结束时间。");
                    return;
                }
                if (!confirmed) {
                    confirmed = true;
                    status.Text = UiText.F("将在 {0} 再次提醒。", ProjectTimeLabel(when.ToString("o")));
                    confirmTime.Content = UiText.T("确认提醒");
                    return;
                }
                // On a failed save the layer stays open and confirmed stays true, so the next
                // click retries the save directly.
                if (await SaveProjectFindingSnooze(finding, when, feedback)) {
                    done();
                    trigger.Focus();
                }
            }, true);
            actions.Children.Add(confirmTime);
            // Clears the preview so a changed date or time must be confirmed again before it can
            // be saved.
            Action reset = () => { confirmed = false; confirmTime.Content = UiText.T("确认时间"); status.Text = ""; };
            date.SelectedDateChanged += (sender, e) => reset();
            clock.TextChanged += (sender, e) => reset();
            ShowProjectFollowLayer(UiText.T("稍后提醒"), null,
                ProjectFollowScroll(page), actions, done, 455, 330);
            date.Focus();
        }
        private bool IsFollowingPage {
            get {
                // The account page takes precedence, so the following page is not active while
                // HasAccountPage is true, even when view.Page is "following".
                return view.Page == "following" && !HasAccountPage;
            }
        }
        /// <summary>
        /// Returns true when the following page is shown. Otherwise it hides the page, restores the
        /// previous chrome, and returns false.
        /// </summary>
        private bool RenderFollowingChrome() {
            if (!IsFollowingPage) {
                HideFollowingChrome();
                return false;
            }
            var grid = (Grid)contentSurface.Child;
            // The snapshot and the reload happen only on the transition into the page. Calls made
            // while the page is already visible just reapply child visibility and button state.
            var reenter = !followingWasVisible;
            if (reenter) {
                followingWasVisible = true;
                followingMarginBefore = grid.Margin;
                followingBorderBefore = contentSurface.BorderThickness;
                followingBorderBrushBefore = contentSurface.BorderBrush;
                // The snapshot is taken before BuildFollowingPage runs. On first entry
                // followingPage is still null, so every existing child is recorded.
                foreach (UIElement child in grid.Children) {
                    if (child != followingPage) {
                        followingHiddenChrome[child] = child.Visibility;
                    }
                }
                contentSurface.BorderThickness = new Thickness(1);
                contentSurface.BorderBrush = UiTheme.Brush("#DCE3EE");
                grid.Margin = new Thickness(26, 20, 26, 18);
            }
            if (followingPage == null) {
                BuildFollowingPage(grid);
            }
            // Runs on every call, so siblings added to the grid after entry are collapsed too.
            foreach (UIElement child in grid.Children) {
                child.Visibility = child == followingPage
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            CheckAssistantAccount();
            // On re-entry the list is redrawn. The catalog is refreshed when nothing is selected,
            // and otherwise the selected item's detail is reloaded.
            if (reenter) {
                RenderFollowingList(true);
                if (followingSelection == null) {
                    RefreshProjectFollows(true);
                } else {
                    LoadFollowingDetail(followingSelection);
                }
            }
            UpdateFollowingButtons();
            return true;
        }
        private void HideFollowingChrome() {
            // Safe to call repeatedly, because it does nothing unless RenderFollowingChrome has
            // set followingWasVisible.
            if (!followingWasVisible) {
                return;
            }
            followingWasVisible = false;
            // followingPage exists here, because followingWasVisible is only set in
            // RenderFollowingChrome, which also builds the page.
            followingPage.Visibility = Visibility.Collapsed;
            var grid = (Grid)contentSurface.Child;
            grid.Margin = followingMarginBefore;
            contentSurface.BorderThickness = followingBorderBefore;
            contentSurface.BorderBrush = followingBorderBrushBefore;
            foreach (var item in followingHiddenChrome) {
                // Children removed from the grid since the snapshot are skipped. Clearing the map
                // afterwards stops it keeping references to them.
                if (grid.Children.Contains(item.Key)) {
                    item.Key.Visibility = item.Value;
                }
            }
            followingHiddenChrome.Clear();
        }
        private void ResetFollowingWorkspace() {
            // Returns every selection, cache, counter and flag to its initial state, with the
            // status tab back on "active" and an empty filter.
            followingSelection = followingFindingId = followingComposerThread = null;
            followingCurrentDetail = null;
            followingLinkedFinding = null;
            followingHistoryExpanded = false;
            followingListOffset = 0d;
            followingFilter = "";
            followingStatus = "active";
            followingLoadedFilter = null;
            followingCatalog = new ProjectFollowItem[0];
            followingCounts.Clear();
            followingMatched = 0;
            followingDrafts.Clear();
            followingErrors.Clear();
            followingRetryActions.Clear();
            followingCollapsed.Clear();
            followingMessageRetries.Clear();
            followingLatestById.Clear();
            followingHighlight.Clear();
            followingReadInFlight.Clear();
            followingSending.Clear();
            // Changing the generation counters means any value captured under an earlier
            // generation no longer matches.
            followingCatalogGeneration++;
            followingDetailGeneration++;
            projectFollowWorkspaceSchema = 0;
            followingListSignature = followingDetailSignature = null;
            followingLoaded = followingLoading = followingLoadFailed = false;
            followingDeferRefreshUntil = DateTime.MinValue;
            // The controls are touched only if the page has been built. Otherwise the state reset
            // above is the whole effect.
            if (followingPage != null) {
                // Clearing the search box fires its TextChanged handler, which restarts the search
                // timer. That is why the timer is stopped afterwards.
                if (followingSearch.Text.Length > 0) {
                    followingSearch.Text = "";
                }
                followingSearchDelay.Stop();
                followingDetail.Children.Clear();
                followingList.Visibility = Visibility.Visible;
                followingDetail.Visibility = Visibility.Collapsed;
                RenderFollowingList(true);
            }
        }
        private void BuildFollowingPage(Grid parent) {
            followingPage = new Grid();
            // Spans every row of the parent grid, so the following page covers the whole content
            // surface once its siblings are collapsed.
            Grid.SetRowSpan(followingPage, parent.RowDefinitions.Count);
            parent.Children.Add(followingPage);
            // Three rows: the toolbar with the heading and new button, the tab and search bar, and
            // the scrollable rows list.
            followingList = new Grid();
            followingList.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            followingList.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            followingList.RowDefinitions.Add(new RowDefinition());
            var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 17) };
            followingNew = FollowingButton(UiText.T("＋ 新关注"),
                StartFollowingComposer, true);
            followingNew.Height = 39;
            followingNew.MinWidth = 126;
            DockPanel.SetDock(followingNew, Dock.Right);
            toolbar.Children.Add(followingNew);
            var heading = ProjectFollowText(UiText.T("正在关注"), 24, true);
            AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
            heading.VerticalAlignment = VerticalAlignment.Center;
            toolbar.Children.Add(heading);
            followingList.Children.Add(toolbar);
            var controls = new DockPanel();
            followingSearchDelay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
            // Debounce: every keystroke stops and restarts the 220 ms timer, so the catalog loads
            // only after typing pauses, and only once.
            followingSearchDelay.Tick += (s, e) => {
                followingSearchDelay.Stop();
                LoadFollowingCatalog(false);
            };
            followingSearch = new TextBox {
                Padding = new Thickness(36, 0, 10, 0), MaxLength = 120,
                Height = 36, VerticalContentAlignment = VerticalAlignment.Center,
                Text = followingFilter
            };
            var search = UiText.T("搜索关注事项");
            AutomationProperties.SetName(followingSearch, search);
            var searchBox = new Grid {
                Width = 274, MaxWidth = 295,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 8)
            };
            searchBox.Children.Add(followingSearch);
            var icon = NavIcon("search", followingSearch);
            icon.HorizontalAlignment = HorizontalAlignment.Left;
            icon.Margin = new Thickness(10, 0, 0, 0);
            searchBox.Children.Add(icon);
            // A placeholder overlaid on the text box. It is not hit-testable, so clicks pass
            // through to the box. It shows only while the box is empty.
            var hint = FollowingLabel(search, 13, false, Muted);
            hint.Margin = new Thickness(36, 0, 5, 0);
            hint.IsHitTestVisible = false;
            hint.Visibility = followingSearch.Text.Length == 0
                ? Visibility.Visible : Visibility.Collapsed;
            searchBox.Children.Add(hint);
            followingSearch.TextChanged += (s, e) => {
                // The filter is stored trimmed, but the placeholder is tied to the raw text, so
                // typing spaces hides it without changing the filter.
                followingFilter = followingSearch.Text.Trim();
                hint.Visibility = followingSearch.Text.Length == 0
                    ? Visibility.Visible : Visibility.Collapsed;
                followingListScroll.ScrollToTop();
                // Incremented on each keystroke, ahead of the delayed load, so the generation
                // changes as soon as the text does.
                followingCatalogGeneration++;
                followingSearchDelay.Stop();
                followingSearchDelay.Start();
            };
            DockPanel.SetDock(searchBox, Dock.Right);
            controls.Children.Add(searchBox);
            var tabs = new StackPanel { Orientation = Orientation.Horizontal };
            for (int i = 0; i < FollowingStates.Length; i++) {
                // Copied into a local variable so that each tab's click handler selects its own
                // status.
                string status = FollowingStates[i];
                var tab = FollowingButton("", () => SelectFollowingStatus(status), false);
                tab.MinWidth = 84; tab.Height = 43;
                tab.Margin = new Thickness(0, 0, 12, 0);
                tabs.Children.Add(tab);
                followingTabs.Add(status, tab);
            }
            controls.Children.Add(tabs);
            var tabBar = new Border { Child = controls,
                BorderBrush = UiTheme.Brush("#DCE3EE"),
                BorderThickness = new Thickness(0, 0, 0, 1) };
            Grid.SetRow(tabBar, 1);
            followingList.Children.Add(tabBar);
            followingRows = new StackPanel();
            followingListScroll = ProjectFollowScroll(followingRows);
            followingListScroll.PreviewKeyDown += NavigateFollowingRows;
            Grid.SetRow(followingListScroll, 2);
            followingList.Children.Add(followingListScroll);
            followingPage.Children.Add(followingList);
            followingDetail = new Grid { Visibility = Visibility.Collapsed };
            followingPage.Children.Add(followingDetail);
            // Below 865 px wide the page is compact. The list is redrawn only when the compact
            // flag flips and no item is open in detail view. The search box width is updated on
            // every resize.
            followingPage.SizeChanged += (s, e) => {
                var compact = e.NewSize.Width < 865;
                searchBox.Width = compact ? 222 : 290;
                if (compact != followingCompact) {
                    followingCompact = compact;
                    if (followingSelection == null) RenderFollowingList(true);
                }
            };
        }
        private void SelectFollowingStatus(string status) {
            // Clicking the current tab does nothing, so it triggers no reload.
            if (followingStatus == status) return;
            followingStatus = status;
            // The cached catalog and match count are dropped before loading, so no rows from the
            // previous status remain while the new catalog loads.
            followingLoaded = false;
            followingCatalog = new ProjectFollowItem[0];
            followingMatched = 0;
            followingListScroll.ScrollToTop();
            AnimateProjectFollow(followingTabs[status], 150, 0);
            LoadFollowingCatalog(false);
        }
    }
}
