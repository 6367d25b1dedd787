/*
 * Builds a reminder popover once, docks it to the bottom-left of contentSurface, and slides it in
 * and out sideways through the shared reminderSlide transform. RefreshReminderPopover updates the
 * summary on every call but rebuilds the rows only when a stamp string changes. BuildReminderDeck
 * measures candidate pages from ReminderPage until they no longer fit the height. The
 * reminderMotion counter lets a newer reveal, close or Closed event cancel an older close
 * animation. reminderDeckStart, reminderDeckExpanded and reminderDeckHistory hold the paging
 * position. EnsureReminderPopover must run before RefreshReminderDeck or DismissReminderPopover
 * can do anything, since both read reminderPopover.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        /// <summary>
        /// Builds the controls on the first call and returns early after that. The header has three
        /// columns: a stretching heading, then the collapse button and the read-all button, both
        /// sized to their content.
        /// </summary>
        private void EnsureReminderPopover()
        {
            if (reminderPopover != null) return;
            Grid root = new Grid { Margin = new Thickness(14, 12, 14, 10) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());
            Grid header = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel heading = new StackPanel();
            heading.Children.Add(new TextBlock { Text = UiText.T("最近提醒"), FontSize = 14, FontWeight = FontWeights.SemiBold });
            reminderPopoverSummary = new TextBlock { FontSize = 12, Foreground = Muted, Margin = new Thickness(0, 5, 0, 0) };
            heading.Children.Add(reminderPopoverSummary);
            header.Children.Add(heading);
            // The click runs MarkAllRecentRemindersRead without blocking the UI thread.
            reminderReadAll = Btn(UiText.T("全部已读"), async delegate { await MarkAllRecentRemindersRead(); }, false);
            reminderCollapse = new Button { Content = UiText.T("收起"), FontSize = 12, MinHeight = 32, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0), Style = (Style)Window.Resources["Nav"], VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
            AutomationProperties.SetName(reminderCollapse, UiText.T("收起展开的提醒"));
            // Collapsing returns to the first page and empties the back stack, so a later expand
            // starts over from the first page.
            reminderCollapse.Click += delegate { reminderDeckExpanded = false; reminderDeckStart = 0; reminderDeckHistory.Clear(); RefreshReminderDeck(); };
            Grid.SetColumn(reminderCollapse, 1); header.Children.Add(reminderCollapse);
            reminderReadAll.Margin = new Thickness(4, 0, 0, 0); reminderReadAll.Padding = new Thickness(6, 4, 6, 4); reminderReadAll.MinHeight = 32; reminderReadAll.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(reminderReadAll, 2);
            header.Children.Add(reminderReadAll);
            root.Children.Add(header);
            reminderPopoverRows = new StackPanel(); Grid.SetRow(reminderPopoverRows, 1); root.Children.Add(reminderPopoverRows);
            // The card carries reminderSlide as its RenderTransform, so setting or animating X
            // moves the whole card. It is Focusable so focus has a place to land when no pager
            // button exists.
            reminderPopoverCard = new Border { Width = 340, Background = UiTheme.Brush("#FFFFFF"), BorderBrush = UiTheme.Brush("#DCE3EE"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = root, RenderTransform = reminderSlide, Focusable = true };
            // Sharing the window resources lets the "Nav" style lookups inside the card resolve.
            // The foreground and font family are set on the card so its text uses them.
            reminderPopoverCard.Resources = Window.Resources;
            reminderPopoverCard.SetValue(TextElement.ForegroundProperty, UiTheme.Brush("#233047"));
            reminderPopoverCard.SetValue(TextElement.FontFamilyProperty, Window.FontFamily);
            AutomationProperties.SetName(reminderPopoverCard, UiText.T("最近提醒浮层"));
            // Clipping to the fixed 340 width hides the card while X is negative, so it seems to
            // slide out of the left edge.
            Grid popupRoot = new Grid { Width = 340, ClipToBounds = true };
            popupRoot.Children.Add(reminderPopoverCard);
            // StaysOpen keeps outside clicks from closing the popup, so closing happens only
            // through the code below.
            reminderPopover = new Popup { Child = popupRoot, PlacementTarget = contentSurface, Placement = PlacementMode.Custom, AllowsTransparency = true, StaysOpen = true, PopupAnimation = PopupAnimation.None };
            // Ignores the offset and returns the single point that ReminderDockPoint gives.
            reminderPopover.CustomPopupPlacementCallback = delegate(Size size, Size target, Point offset) { return new[] { new CustomPopupPlacement(ReminderDockPoint(size, target), PopupPrimaryAxis.None) }; };
            reminderPopover.Opened += delegate { AnimateReminderReveal(SystemParameters.ClientAreaAnimation); };
            KeyboardNavigation.SetTabNavigation(reminderPopoverCard, KeyboardNavigationMode.Cycle);
            // Escape closes the popup and hands focus back to the account reminder when the
            // sidebar is collapsed, otherwise to the footer button.
            reminderPopoverCard.PreviewKeyDown += delegate(object sender, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Escape) { CloseReminderPopover(); if (sidebarCollapsed) AccountReminderFocus(); else footerReminderButton.Focus(); e.Handled = true; } };
            // After closing, the motion counter is bumped so any pending close completion is
            // ignored. Closing and hit-test state are reset, and the animation is dropped with X
            // set back to 0.
            reminderPopover.Closed += delegate { reminderMotion++; reminderClosing = false; footerReminderButton.Tag = null; reminderPopoverCard.IsHitTestVisible = true; reminderSlide.BeginAnimation(TranslateTransform.XProperty, null); reminderSlide.X = 0d; };
        }

        /// <summary>
        /// Aligns the panel's bottom with the surface's bottom at x 0. For example, panel 300 and
        /// surface 500 give (0, 200). A panel taller than the surface gives y 0.
        /// </summary>
        internal static Point ReminderDockPoint(Size panel, Size surface) { return new Point(0, Math.Max(0, surface.Height - panel.Height)); }

        /// <summary>
        /// Reads X before clearing the animation, because X drops to its base value once the
        /// animation is removed.
        /// </summary>
        private void AnimateReminderReveal(bool animate)
        {
            double x = reminderSlide.X;
            reminderMotion++; reminderClosing = false; reminderPopoverCard.IsHitTestVisible = true;
            reminderSlide.BeginAnimation(TranslateTransform.XProperty, null); reminderSlide.X = 0;
            // Slides only from a negative X, over a time proportional to the distance. Full width
            // (-340) takes 220 ms, -170 takes 110 ms, and the floor is 50 ms. FillBehavior.Stop is
            // harmless because the base value is already 0.
            if (animate && x < 0) reminderSlide.BeginAnimation(TranslateTransform.XProperty, new System.Windows.Media.Animation.DoubleAnimation(x, 0, TimeSpan.FromMilliseconds(Math.Max(50, 220 * Math.Abs(x) / 340.0))) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }, FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop });
        }

        private void CloseReminderPopover()
        {
            // Animates only when the system enables client-area animation and the window is shown.
            DismissReminderPopover(SystemParameters.ClientAreaAnimation && Window.IsVisible);
        }

        private void DismissReminderPopover(bool animate)
        {
            // Without animation the popup closes at once. The counter bump makes any running close
            // animation's Completed do nothing. A second animated call while closing returns so
            // the slide does not restart.
            if (reminderPopover == null || !reminderPopover.IsOpen) return;
            if (!animate) { reminderMotion++; reminderPopover.IsOpen = false; return; }
            if (reminderClosing) return;
            // Pins the base value at the current X, possibly mid-reveal, so the slide continues
            // from where the card is instead of jumping.
            double x = reminderSlide.X;
            int motion = ++reminderMotion;
            reminderClosing = true;
            reminderPopoverCard.IsHitTestVisible = false;
            footerReminderButton.Tag = null;
            reminderSlide.BeginAnimation(TranslateTransform.XProperty, null);
            reminderSlide.X = x;
            // A full 340 px run takes 160 ms. Starting at -170 it takes 80 ms, with a floor of 50
            // ms.
            System.Windows.Media.Animation.DoubleAnimation a = new System.Windows.Media.Animation.DoubleAnimation(x, -340, TimeSpan.FromMilliseconds(Math.Max(50, 160 * Math.Abs(-340 - x) / 340.0))) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
            // motion is captured at start. A later reveal or close increments reminderMotion, so
            // this stale completion then leaves the popup alone.
            a.Completed += delegate { if (motion == reminderMotion && reminderClosing) reminderPopover.IsOpen = false; };
            // Without FillBehavior.Stop the card holds at -340 until Closed clears the animation.
            reminderSlide.BeginAnimation(TranslateTransform.XProperty, a, System.Windows.Media.Animation.HandoffBehavior.SnapshotAndReplace);
        }

        private void RefreshReminderPopover()
        {
            // Returns quietly until EnsureReminderPopover has built the rows.
            if (reminderPopoverRows == null) return;
            var list = RecentReminders(store.Reminders(), ReminderNow);
            // Only "pending" and "seen" reminders are shown, and at most the first 30 seen ones in
            // RecentReminders order.
            var unread = list.Where(r => r.State == "pending").ToList();
            var read = list.Where(r => r.State == "seen").Take(30).ToList();
            string stamp = commands.Writable + "/" + reminderDeckExpanded + "/" + reminderDeckStart + "/" + contentSurface.ActualHeight + "/" + string.Join("|", list.Select(r => r.Id + "/" + r.State + "/" + r.Snoozed + "/" + (tasks.Find(t => t.Id == r.TaskId) ?? new Todo()).Title)) + "/" + string.Join(",", markingReminders.OrderBy(x => x));
            reminderPopoverSummary.Text = unread.Count > 0 ? unread.Count + UiText.T(" 条未读") : UiText.T("暂无未读提醒");
            // The summary and the enabled state are refreshed even when the stamp is unchanged.
            reminderReadAll.IsEnabled = commands.Writable && unread.Count > 0 && markingReminders.Count == 0;
            if (stamp == reminderPopoverStamp) return;
            reminderPopoverStamp = stamp;
            BuildReminderDeck(unread, read);
        }

        private void RefreshReminderDeck()
        {
            // Clearing the stamp forces a rebuild even when the data is the same.
            reminderPopoverStamp = null;
            RefreshReminderPopover();
            if (reminderPopover.IsOpen && SystemParameters.ClientAreaAnimation)
            {
                var y = new TranslateTransform();
                reminderPopoverRows.RenderTransform = y;
                y.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(-6, 0, TimeSpan.FromMilliseconds(160)) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }, FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop });
            }
            // Focus is moved after the current handler returns, so it goes to whichever button the
            // rebuilt deck now shows, and only while the popup is open and not closing.
            Window.Dispatcher.BeginInvoke(new Action(delegate
            {
                if (reminderPopover.IsOpen && !reminderClosing)
                {
                    if (reminderCollapse.IsVisible) reminderCollapse.Focus();
                    else if (reminderMore != null) reminderMore.Focus();
                    else reminderPopoverCard.Focus();
                }
            }));
        }

        /// <summary>
        /// Fits as many rows as the height allows, starting at reminderDeckStart.
        /// </summary>
        private void BuildReminderDeck(List<Reminder> unread, List<Reminder> read)
        {
            var all = unread.Concat(read).ToList();
            int total = all.Count;
            if (!reminderDeckExpanded) reminderDeckStart = 0;
            // Clamps start to 0..total-1. For example, total 5 with start 7 gives 4, and total 0
            // gives 0.
            reminderDeckStart = Math.Max(0, Math.Min(reminderDeckStart, Math.Max(0, total - 1)));
            // Falls back to the window height when the surface is not laid out yet. A collapsed
            // deck is capped at 390.
            double surface = contentSurface.ActualHeight > 0 ? contentSurface.ActualHeight : Window.Height - 52;
            double available = Math.Max(0, surface - 80);
            if (!reminderDeckExpanded) available = Math.Min(390, available);
            int limit = total - reminderDeckStart;
            int visibleCount = 0;
            StackPanel visible = null;
            // Tries every row count from 0 to limit, measuring at width 310. The 58 reserved is
            // the pager's 52 height plus its 6 margin, needed when rows remain or start > 0.
            // Example: available 300, start 0, limit 4, page heights 40, 110, 180, 250. Count 3
            // gives 238 and fits. Count 4 needs no reserve, so 250 fits and all rows show.
            for (int count = 0; count <= limit; count++)
            {
                var candidate = ReminderPage(unread, read, reminderDeckStart, count);
                candidate.Measure(new Size(310, double.PositiveInfinity));
                double height = candidate.DesiredSize.Height + (count < limit || reminderDeckStart > 0 ? 58 : 0);
                if (height <= available) { visibleCount = count; visible = candidate; }
                // Rows alone already over budget cannot shrink with more rows, so the search
                // stops.
                if (candidate.DesiredSize.Height > available) break;
            }
            reminderVisibleCount = visibleCount;
            reminderHiddenCount = limit - visibleCount;
            reminderMore = null;
            reminderPrevious = null;
            reminderPopoverRows.Children.Clear();
            // If not even the empty page fits, an empty panel is shown.
            reminderPopoverRows.Children.Add(visible ?? new StackPanel());
            reminderCollapse.Visibility = reminderDeckExpanded ? Visibility.Visible : Visibility.Collapsed;
            // No pager is shown when everything fits on the first page.
            if (reminderHiddenCount == 0 && reminderDeckStart == 0) return;
            Grid pager = new Grid { Height = 52, Margin = new Thickness(0, 6, 0, 0) };
            pager.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pager.ColumnDefinitions.Add(new ColumnDefinition());
            if (reminderDeckStart > 0)
            {
                reminderPrevious = new Button { Content = UiText.T("上一组"), Style = (Style)Window.Resources["Nav"], Padding = new Thickness(8, 4, 8, 4), MinHeight = 38, Margin = new Thickness(0, 0, 8, 14), VerticalAlignment = VerticalAlignment.Top };
                AutomationProperties.SetName(reminderPrevious, UiText.T("上一组提醒"));
                // Pops the exact earlier start. An empty stack goes back to 0.
                reminderPrevious.Click += delegate { reminderDeckStart = reminderDeckHistory.Count > 0 ? reminderDeckHistory.Pop() : 0; RefreshReminderDeck(); };
                pager.Children.Add(reminderPrevious);
            }
            if (reminderHiddenCount > 0)
            {
                Grid control = new Grid { Height = 52 }; Grid.SetColumn(control, 1); pager.Children.Add(control);
                // Two translucent borders behind the button give a stacked-card look. They ignore
                // clicks.
                control.Children.Add(new Border { Background = UiTheme.Brush("#EEF2F8"), BorderBrush = UiTheme.Brush("#DCE3EE"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Margin = new Thickness(12, 14, 12, 0), Opacity = 0.55, IsHitTestVisible = false });
                control.Children.Add(new Border { Background = UiTheme.Brush("#F5F7FB"), BorderBrush = UiTheme.Brush("#DCE3EE"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Margin = new Thickness(6, 7, 6, 7), Opacity = 0.8, IsHitTestVisible = false });
                string text = (reminderDeckExpanded ? UiText.T("还有 ") : UiText.T("展开其余 ")) + reminderHiddenCount + UiText.T(" 条提醒");
                reminderMore = new Button { Style = (Style)Window.Resources["Nav"], Background = UiTheme.Brush("#EEF2F8"), BorderBrush = UiTheme.Brush("#DCE3EE"), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 0, 14), Height = 38, MinHeight = 0, HorizontalContentAlignment = HorizontalAlignment.Stretch };
                var content = new Grid(); content.ColumnDefinitions.Add(new ColumnDefinition()); content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                content.Children.Add(new TextBlock { Text = text, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
                var icon = WindowIcon("chevron-down", reminderMore); Grid.SetColumn(icon, 1); content.Children.Add(icon);
                reminderMore.Content = content;
                AutomationProperties.SetName(reminderMore, text);
                // The first click only expands, which raises the height budget and shows the
                // collapse button. Later clicks push the current start and advance by the visible
                // count. With 0 visible the start stays put.
                reminderMore.Click += delegate { if (!reminderDeckExpanded) reminderDeckExpanded = true; else if (reminderVisibleCount > 0) { reminderDeckHistory.Push(reminderDeckStart); reminderDeckStart += reminderVisibleCount; } RefreshReminderDeck(); };
                control.Children.Add(reminderMore);
            }
            reminderPopoverRows.Children.Add(pager);
        }

        /// <summary>
        /// Builds one page from the combined list. The counts passed are group totals, not visible
        /// counts.
        /// </summary>
        private StackPanel ReminderPage(List<Reminder> unread, List<Reminder> read, int start, int count)
        {
            StackPanel rows = new StackPanel();
            var visible = unread.Concat(read).Skip(start).Take(count).ToList();
            // Shows an empty unread group on the first page when nothing is unread.
            if (start == 0 && unread.Count == 0) AddReminderGroup(rows, UiText.T("未读"), new List<Reminder>(), false, 0);
            var unreadVisible = visible.Where(r => r.State == "pending").ToList();
            if (unreadVisible.Count > 0) AddReminderGroup(rows, UiText.T("未读"), unreadVisible, false, unread.Count);
            var readVisible = visible.Where(r => r.State == "seen").ToList();
            if (readVisible.Count > 0) AddReminderGroup(rows, UiText.T("已读"), readVisible, true, read.Count);
            else if (read.Count == 0 && start + count == unread.Count) AddReminderGroup(rows, UiText.T("已读"), new List<Reminder>(), true, 0);
            return rows;
        }
    }
}
