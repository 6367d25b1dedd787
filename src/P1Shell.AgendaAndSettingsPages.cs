/*
 * Builds the day agenda panel shown under the month calendar, the menu and back-history handling
 * for creating calendar records, and the settings workspace that takes over the main content area.
 * RenderCalendarAgenda rebuilds the agenda card's content on every call from the view state and
 * stores a desired height for sizing. SetupSettingsPages wires the settings delegates and window
 * events once. BeginAccountPage builds the navigation pane and workspace the first time, then
 * rebuilds the tabs and a fresh card for each section; MountAccountForm places an inline form in
 * that card. A non-null accountPageFrame marks the settings page as open, and an inline form may
 * hold a leave until it resolves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        private void RenderCalendarAgenda(List<Todo> taskRows, List<Meeting> meetingRows)
        {
            // Fade only when the card is hidden now and is about to open, so re-rendering an
            // agenda that is already open does not flash it again.
            bool animate = calendarAgendaCard.Visibility != Visibility.Visible && view.AgendaOpen;
            calendarAgendaCard.Visibility = view.AgendaOpen ? Visibility.Visible : Visibility.Collapsed;
            // The whole tree is built fresh on each call and only replaces the card's Child near
            // the end.
            var layout = new Grid
            {
                Margin = new Thickness(16, 8, 16, 8)
            };
            // Row 0 is a fixed 28-pixel header; row 1 takes the remaining height for the scrolling
            // list.
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
            layout.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star)
            });
            // Header columns: heading (auto), day count (star, column 1), collapse button (auto,
            // column 2).
            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            header.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            header.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            layout.Children.Add(header);
            // Collapsing hides the card directly and calls Layout to give back the space, without
            // re-rendering the agenda.
            var collapse = CalendarButton(UiText.T("收起当天安排"), () =>
            {
                view.AgendaOpen = false;
                calendarAgendaCard.Visibility = Visibility.Collapsed;
                Layout();
            });
            collapse.Style = (Style)Window.Resources["MonthCollapse"];
            collapse.Content = WindowIcon("chevron-down", collapse);
            collapse.ToolTip = UiText.T("收起当天安排");
            collapse.Width = 36; collapse.Height = 28; collapse.MinHeight = 0;
            collapse.Margin = new Thickness(0);
            collapse.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(collapse, 2);
            header.Children.Add(collapse);
            // Matches calendarEntries by exact Day; in unscheduled mode this list is only used by
            // the count text, which is blank there anyway.
            var selected = calendarEntries.Where(e => e.Day == view.CalendarDay).ToList();
            var heading = new TextBlock
            {
                Text = view.CalendarUnscheduled ? UiText.T("未安排") : view.CalendarDay.ToString(UiText.DatePattern("M月d日 dddd"), UiText.Culture),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Height = 20,
                LineHeight = 20,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                VerticalAlignment = VerticalAlignment.Center
            };
            header.Children.Add(heading);
            var total = new TextBlock
            {
                Text = view.CalendarUnscheduled ? "" : UiText.T("当天安排 · ") + selected.Count,
                FontSize = 14,
                Foreground = Muted,
                Height = 20,
                LineHeight = 20,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 0, 0)
            };
            Grid.SetColumn(total, 1);
            header.Children.Add(total);
            var list = new StackPanel();
            var scroll = new ScrollViewer
            {
                Content = list,
                Margin = new Thickness(0, 12, 0, 0),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            Grid.SetRow(scroll, 1);
            layout.Children.Add(scroll);
            AutomationProperties.SetName(scroll, UiText.T("当天安排清单"));
            // Three outcomes: grouped unscheduled records, an empty-day message, or one button per
            // entry of the selected day.
            if (view.CalendarUnscheduled)
            {
                // Unscheduled mode reads the raw task and meeting rows, not calendarEntries, and
                // stamps each built entry with the currently selected day.
                var tasks = taskRows.Where(MonthCalendar.Unscheduled).ToList();
                var timeless = meetingRows.Where(MonthCalendar.Unscheduled).ToList();
                AddCalendarUnscheduled(list, UiText.T("待办"), tasks.Select(t => new CalendarEntry
                {
                    RecordKind = "task", Id = t.Id, Title = t.Title,
                    Type = "待办", TimeLabel = UiText.T("未安排"),
                    Hint = UiText.T(t.StatusLabel), Day = view.CalendarDay
                }));
                AddCalendarUnscheduled(list, UiText.T("会议 · 时间待定"), timeless.Select(m => new CalendarEntry
                {
                    RecordKind = "meeting", Id = m.Id, Title = m.Title,
                    Type = "会议", TimeLabel = UiText.T("时间待定"),
                    Hint = UiText.T(m.StatusLabel), Day = view.CalendarDay
                }));
                // AddCalendarUnscheduled adds nothing, not even a label, for an empty group, so
                // without this message both groups empty would leave a blank list.
                if (tasks.Count + timeless.Count == 0)
                {
                    list.Children.Add(Txt(UiText.T("没有未安排的记录。"), 14, false));
                }
            }
            else if (selected.Count == 0)
            {
                // The wording depends on whether calendar filters are active, so an empty day can
                // be told apart from a filtered-out one.
                list.Children.Add(new TextBlock
                {
                    Text = CalendarHasFilters() ? UiText.T("这一天没有符合筛选条件的安排。") : UiText.T("这一天还没有安排待办或会议。"),
                    FontSize = 14,
                    Foreground = Muted,
                    Margin = new Thickness(4, 14, 0, 0)
                });
            }
            else
            {
                foreach (var entry in selected)
                {
                    // Each entry sits in a border with only a 1-pixel top edge, drawing a
                    // separator line above every row.
                    var separator = new Border
                    {
                        BorderBrush = UiTheme.Brush("#E1E7F0"),
                        BorderThickness = new Thickness(0, 1, 0, 0),
                        Child = CalendarEventButton(entry, true)
                    };
                    list.Children.Add(separator);
                }
            }
            // The count uses the same predicates as the lists, so the height matches the rows
            // actually drawn.
            var count = view.CalendarUnscheduled
                ? taskRows.Count(MonthCalendar.Unscheduled) + meetingRows.Count(MonthCalendar.Unscheduled)
                : selected.Count;
            // Height estimate is 62 plus 35 per row, plus 56 for the two group labels in
            // unscheduled mode, with 96 as a floor. Example: 3 entries gives 62 + 105 = 167;
            // unscheduled with 2 gives 62 + 70 + 56 = 188; an empty day gives max(96, 62) = 96.
            calendarAgendaDesired = Math.Max(96, 62 + count * 35 + (view.CalendarUnscheduled ? 56 : 0));
            // The desired height is stored before SizeCalendarAgenda runs.
            SizeCalendarAgenda();
            calendarAgendaCard.Child = layout;
            // Animates only when the window is visible and system client-area animation is on;
            // FillBehavior.Stop drops the animated value at the end, so opacity falls back to its
            // base value.
            if (animate && Window.IsVisible && SystemParameters.ClientAreaAnimation)
            {
                calendarAgendaCard.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160))
                    {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                        FillBehavior = FillBehavior.Stop
                    });
            }
        }
        private void AddCalendarUnscheduled(Panel parent, string label, IEnumerable<CalendarEntry> entries)
        {
            // Materialised once so the empty check, MarkLinkedMeetings and the label count all
            // work on the same list.
            var list = entries.ToList();
            if (list.Count == 0) return;
            // Linked meetings are marked on the entries before their buttons are built from them.
            MonthCalendar.MarkLinkedMeetings(list, meetings);
            parent.Children.Add(Txt(label + " · " + list.Count, 12, true));
            foreach (var entry in list)
            {
                parent.Children.Add(CalendarEventButton(entry, true));
            }
        }
        private void NewCalendarRecord()
        {
            var menu = new ContextMenu();
            menu.Resources = Window.Resources;
            menu.PlacementTarget = newButton;
            menu.Placement = PlacementMode.Bottom;
            menu.Style = (Style)Window.Resources["MonthCreateMenu"];
            // With bottom placement, an offset of button width minus 184 lines up the menu's right
            // edge with the button's. Example: a 120-wide button gives an offset of -64.
            const double menuWidth = 184;
            menu.MinWidth = menuWidth;
            menu.HorizontalOffset = newButton.ActualWidth - menuWidth;
            foreach (var kind in new[] { "task", "meeting" })
            {
                var task = kind == "task";
                var content = new StackPanel { Orientation = Orientation.Horizontal };
                // This button is only passed to NavIcon with the accent foreground and is never
                // added to the menu.
                var triggerButton = new Button { Foreground = UiTheme.AccentInk };
                var icon = NavIcon(kind, triggerButton);
                icon.Margin = new Thickness(0, 0, 10, 0); content.Children.Add(icon);
                content.Children.Add(new TextBlock
                {
                    Text = task ? UiText.T("新建待办") : UiText.T("新建会议"),
                    FontSize = 14, VerticalAlignment = VerticalAlignment.Center
                });
                var item = new MenuItem { Header = content };
                item.Style = (Style)Window.Resources["MonthCreateItem"];
                // Both items go through NewCalendarWithHistory so a create that opens no record
                // leaves no back step.
                item.Click += (s, e) => NewCalendarWithHistory(delegate
                {
                    // On the week page a new task opens the week composer at the current time
                    // snapped to the grid, with a 30-minute slot capped at 1440 minutes. Example:
                    // a snapped start of 1425 gives an end of min(1440, 1455) = 1440.
                    if (task && IsWeekPage)
                    {
                        var start = WeekCalendar.Snap(WorkTime.Now.TimeOfDay.TotalMinutes);
                        OpenWeekComposer(view.CalendarDay, start, Math.Min(1440, start + 30));
                    }
                    else if (task) EditTask(null, null, null, null, view.CalendarDay);
                    else EditMeeting(null, null, null, null, view.CalendarDay);
                });
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }
        /// <summary>
        /// A double-click or Shift+Enter on a month day opens a new to-do planned on that day, as
        /// the task item of the new menu does.
        /// </summary>
        private void OpenCalendarComposer(DateTime day)
        {
            NewCalendarWithHistory(delegate { EditTask(null, null, null, null, day); });
        }
        private void NewCalendarWithHistory(Action create)
        {
            // Records the back-stack depth so the entry pushed by Remember can be detected
            // afterwards.
            int depth = back.Count;
            Remember();
            create();
            // If create left no record open (view.Id still null) and the stack grew, that one
            // extra entry is popped again.
            if (view.Id == null && back.Count > depth) back.Pop();
        }
        internal bool CanOpenAccountPage
        {
            get
            {
                // Blocked by any open dialog; otherwise allowed with no cloud forms, or when the
                // only one on the stack is the account page's own inline form.
                return !dialogOpen && (cloudForms.Count == 0 ||
                    (cloudForms.Count == 1 && cloudForms.Peek() == accountInlineForm));
            }
        }

        private void SetupSettingsPages()
        {
            OpenSettingsPage = OpenAccountPage;
            AccountPageVisible = () => accountPageFrame != null;
            RenderAccountPage = RenderAccountChrome;
            AccountNavigation = LeaveAccountPage;
            // Escape and back close the innermost layer first: memory-clear overlay (kept open
            // while a clear is submitting), memory overview, avatar crop, then the settings page
            // itself.
            AccountBack = () =>
            {
                if (assistantMemoryClearOverlay != null)
                {
                    if (!assistantClearSubmitting) CloseAssistantMemoryClear();
                }
                else if (assistantMemoryOverlay != null) CloseAssistantMemoryOverview();
                else if (accountCropBack != null) accountCropBack();
                else LeaveAccountPage(null);
            };
            // Global events otherwise keep references to closed windows.
            UiTheme.Changed += UpdateAppearanceChoices;
            Window.Closed += (s, e) => UiTheme.Changed -= UpdateAppearanceChoices;
            UiText.Changed += RefreshLanguage;
            Window.Closed += (s, e) => UiText.Changed -= RefreshLanguage;
            // Deactivation and minimising both stop the about-page progress motion.
            Window.Deactivated += (s, e) => StopAboutProgressMotion();
            Window.StateChanged += (s, e) =>
            {
                if (Window.WindowState == WindowState.Minimized) StopAboutProgressMotion();
            };
            Window.PreviewKeyDown += (s, e) =>
            {
                // Shortcuts apply only while the settings page is open, with no dialog and no open
                // picker, and never to keys already handled.
                if (e.Handled || accountPageFrame == null || dialogOpen || HasOpenPicker(Window)) return;
                // A bitmask test, so Ctrl combined with other modifiers also counts as primary.
                bool primary = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
                if (e.Key == Key.S && primary && accountInlineForm != null)
                {
                    accountInlineForm.Submit();
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    AccountBack();
                    e.Handled = true;
                }
            };
            Window.Closing += (s, e) =>
            {
                // When a cloud host desktop exists and is not exiting, the close goes ahead
                // without the settings leave check; the check runs only without a host or desktop,
                // or while the desktop is exiting.
                if (cloudHost != null && cloudHost.Desktop != null && !cloudHost.Desktop.Exiting) return;
                // A true result means an inline form is holding the leave, so this close is
                // cancelled and Window.Close is handed over to run again once the form lets go.
                if (accountPageFrame != null && LeaveAccountPage(() => Window.Close()))
                    e.Cancel = true;
            };
        }

        private bool LeaveAccountPage(Action next, bool keepSidebar = false)
        {
            // Returns true only when an inline form defers the leave; on the immediate path next
            // is not called.
            if (accountPageFrame == null) return false;
            // A crop owns its parent form, so return from it before leaving.
            if (accountCropBack != null) accountCropBack();
            // When RequestInlineLeave returns true the form keeps the leave and will run this
            // delegate later, closing the workspace and then running next.
            if (accountInlineForm != null && accountInlineForm.RequestInlineLeave(
                delegate
                {
                    CloseAccountWorkspace(keepSidebar);
                    if (next != null) next();
                })) return true;
            CloseAccountWorkspace(keepSidebar);
            return false;
        }

        private bool BeginAccountPage(string section, Action replay, bool replace = false)
        {
            // A pending week draft may take over, with replay run again later, so opening stops
            // here.
            if (LeaveWeekDraft(replay)) return false;
            if (!CanOpenAccountPage) return false;
            // Reopening the section already shown is a no-op unless replace is set.
            if (accountPageFrame != null && accountSection == section && !replace)
                return false;
            if (accountCropBack != null) accountCropBack();
            if (accountInlineForm != null && accountInlineForm.RequestInlineLeave(
                delegate
                {
                    ReleaseAccountEditor();
                    replay();
                })) return false;
            ReleaseAccountEditor();
            // First open only: the sidebar state, content corners and margins, and the banner
            // parent's margin are saved in fields before being zeroed for the full-bleed settings
            // layout.
            if (accountNavigationPane == null)
            {
                accountSidebarWasCollapsed = sidebarCollapsed;
                accountContentCorners = contentSurface.CornerRadius;
                accountContentMargin = contentSurface.Margin;
                contentSurface.CornerRadius = new CornerRadius(0);
                contentSurface.Margin = new Thickness(0);
                var status = banner.Parent as FrameworkElement;
                if (status != null)
                {
                    accountStatusMargin = status.Margin;
                    status.Margin = new Thickness(0);
                }

                accountPageTabs = new StackPanel { Margin = new Thickness(10, 28, 10, 0) };
                var heading = Txt(UiText.T("设置"), 14, true);
                heading.Margin = new Thickness(16, 4, 0, 24);
                accountPageTabs.Children.Add(heading);
                accountNavigationPane = new Border
                {
                    Background = UiTheme.Navigation,
                    BorderBrush = windowSurface.BorderBrush,
                    BorderThickness = new Thickness(0, 0, 1, 0),
                    SnapsToDevicePixels = true,
                    Child = accountPageTabs
                };

                // A 232-pixel navigation column plus the content; contentSurface is moved out of
                // workspaceGrid into this grid.
                var settings = new Grid();
                settings.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(232) });
                settings.ColumnDefinitions.Add(new ColumnDefinition());
                workspaceGrid.Children.Remove(contentSurface);
                settings.Children.Add(accountNavigationPane);
                Grid.SetColumn(contentSurface, 1);
                settings.Children.Add(contentSurface);
                // Recompute the rounded clip from actual bounds so size
                // changes keep the same five-pixel corners.
                settings.SizeChanged += (s, e) =>
                {
                    // Skips zero sizes, which would make an empty clip rectangle.
                    if (settings.ActualWidth > 0 && settings.ActualHeight > 0)
                    {
                        settings.Clip = new RectangleGeometry(
                            new Rect(0, 0, settings.ActualWidth, settings.ActualHeight),
                            5, 5);
                    }
                };
                // Takes the saved content margin so the settings workspace sits where the content
                // surface was.
                accountWorkspaceBorder = new Border
                {
                    Background = UiTheme.Brush("#FFFFFF"),
                    BorderBrush = windowSurface.BorderBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Margin = accountContentMargin,
                    SnapsToDevicePixels = true,
                    UseLayoutRounding = true,
                    Child = settings
                };
                Grid.SetColumn(accountWorkspaceBorder, 1);
                workspaceGrid.Children.Add(accountWorkspaceBorder);
                SetSidebarState(true, Window.IsVisible && SystemParameters.ClientAreaAnimation);
            }
            accountSection = section;
            while (accountPageTabs.Children.Count > 1) accountPageTabs.Children.RemoveAt(1);
            foreach (var item in new[] { Tuple.Create("general", UiText.T("通用"), "settings"),
                Tuple.Create("profile", UiText.T("个人资料"), "person"),
                Tuple.Create("reminders", UiText.T("通知"), "reminder"),
                Tuple.Create("archive", UiText.T("已归档对话"), "archive"),
                Tuple.Create("connection", UiText.T("账号与连接"), "connection"),
                Tuple.Create("about", UiText.T("关于"), "about") })
            {
                // Copied to a local so each tab's click lambda captures its own section key.
                var key = item.Item1;
                var tab = Btn(item.Item2, () => OpenAccountPage(key));
                tab.Style = (Style)Window.Resources["Nav"];
                tab.Margin = new Thickness(0, 0, 0, 4); tab.MinHeight = 44;
                tab.Padding = new Thickness(0);
                tab.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                var content = new Grid();
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
                content.ColumnDefinitions.Add(new ColumnDefinition());
                var icon = NavIcon(item.Item3, tab);
                icon.HorizontalAlignment = HorizontalAlignment.Center;
                content.Children.Add(icon);
                var label = new TextBlock { Text = item.Item2, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap };
                Grid.SetColumn(label, 1); content.Children.Add(label);
                tab.Content = content;
                tab.Tag = key == section ? "selected" : null;
                // If the label already ends with the settings word only the page word is appended,
                // avoiding a doubled word in the accessible name.
                AutomationProperties.SetName(tab, item.Item2 + (item.Item2.EndsWith(UiText.T("设置")) ? UiText.T("页") : UiText.T("设置页")));
                accountPageTabs.Children.Add(tab);
            }
            // The frame is created once, spanning rows 1 to 3 of the content surface's grid, and
            // reused by later sections.
            if (accountPageFrame == null)
            {
                accountPageFrame = new Grid();
                Grid.SetRow(accountPageFrame, 1);
                Grid.SetRowSpan(accountPageFrame, 3);
                ((Grid)contentSurface.Child).Children.Add(accountPageFrame);
            }
            // A new card per call; the profile section stretches to full height, others stay
            // top-aligned.
            accountPageCard = new Border
            {
                Background = UiTheme.Brush("#FFFFFF"),
                BorderBrush = UiTheme.Brush("#E1E7F0"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(22),
                VerticalAlignment = section == "profile" ? VerticalAlignment.Stretch : VerticalAlignment.Top
            };
            accountPageFrame.Children.Clear();
            accountPageFrame.Children.Add(accountPageCard);
            Refresh();
            return true;
        }

        private bool RenderAccountChrome()
        {
            // Returns false when no settings page is open.
            if (accountPageFrame == null) return false;
            // The crop title takes precedence; any section not matched, including reminders, gets
            // the notifications title.
            heading.Text = accountCropBack != null ? UiText.T("调整头像") : accountSection == "general" ? UiText.T("通用")
                : accountSection == "profile" ? UiText.T("个人资料")
                : accountSection == "connection" ? UiText.T("账号与连接")
                : accountSection == "archive" ? UiText.T("已归档对话") : accountSection == "about" ? UiText.T("关于") : UiText.T("通知");
            subtitle.Visibility = Visibility.Collapsed;
            // Hides the normal page chrome so only the settings heading and card remain.
            quickBar.Visibility = filters.Visibility = body.Visibility = Visibility.Collapsed;
            newButton.Visibility = banner.Visibility = Visibility.Collapsed;
            backButton.IsEnabled = true;
            UpdateConnectionPage();
            UpdateLanguageSettings();
            return true;
        }
        private void MountAccountForm(Form form, Func<System.Threading.Tasks.Task> save)
        {
            accountInlineForm = form;
            accountPageCard.Child = form.Surface;
            form.Surface.HorizontalAlignment = HorizontalAlignment.Stretch;
            ConfigureCommandForm(form);
            form.ShowInline(save, delegate(bool accepted)
            {
                // Ignores completions from a form that has since been replaced or released.
                if (accountInlineForm != form) return;
                // An accepted save with a pending leave only releases the editor; any other
                // completion closes the settings workspace.
                if (accepted && form.HasPendingInlineLeave) ReleaseAccountEditor();
                else EndAccountPage();
                if (accepted) BackgroundFormNotice(form);
            });
            CloudState();
        }
        private void ReleaseAccountEditor()
        {
            // The field is cleared before DetachInline runs, so a completion fired for the old
            // form fails the check above and returns early.
            var old = accountInlineForm;
            accountInlineForm = null;
            accountCropBack = null;
            connectionEmail = connectionState = null;
            connectionUpdated = null;
            connectionRefresh = null;
            assistantArchiveSettingsRows = null;
            ClearAppearanceChoices();
            ClearAboutPage();
            // Detaching and finishing apply only when a form was actually mounted.
            if (old != null) { old.DetachInline(); FinishCommandForm(old); }
        }
        private void EndAccountPage()
        {
            // Closes the workspace without keeping the sidebar state.
            CloseAccountWorkspace(false);
        }
    }
}
