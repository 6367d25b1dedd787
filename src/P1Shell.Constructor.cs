/*
 * Builds the main task window: the window markup and shared control styles come from embedded
 * resources, and the rest of the layout is assembled in code. That layout is a two-column grid
 * with a branded navigation sidebar and a content area stacked as header, quick-add bar, filters,
 * list/detail body and a message strip. Event handlers route list selection, window activation,
 * Ctrl+N and a ten-second timer into the shell's Refresh, RenderDetail, Poll and undo logic,
 * sharing fields such as view, refreshing, dialogOpen and lastDay. The order matters: resources
 * are merged before styles such as "Primary" are looked up, and the first Refresh runs only after
 * every panel exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Misavex {
    public sealed partial class P1Shell {
        public P1Shell(TaskStore store, bool demo, string dataPath) {
            this.store = store;
            commands = new ShellCommands(store);
            UiText.Initialize();
            UiTheme.Initialize();
            // When no WPF Application object exists, Application.Current is null, so the
            // application-level install is skipped and only the window's own resources receive
            // theme and text entries further down.
            if (Application.Current != null) {
                UiTheme.Install(Application.Current.Resources);
                UiText.Install(Application.Current.Resources);
            }
            // The window object comes from embedded markup, and every later step reads or writes
            // Window, so this load must come first.
            using(Stream xaml = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("MainWindow.xaml"))
                Window = (Window)System.Windows.Markup.XamlReader.Load(xaml);
            // Each entry of the loaded dictionary is copied by key into Window.Resources. An entry
            // whose key already exists there is overwritten by the copied value.
            using(Stream pageXaml = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("P1Controls.xaml"))
                foreach(System.Collections.DictionaryEntry pageResource in
                        (ResourceDictionary)System.Windows.Markup.XamlReader.Load(pageXaml))
                    Window.Resources[pageResource.Key] = pageResource.Value;
            UiTheme.Install(Window.Resources);
            UiText.Install(Window.Resources);
            // A Style stored under a type key acts as the implicit style for that type within this
            // scope, so every Button and Expander inside the detail panel picks these up while
            // controls elsewhere keep their defaults.
            detail.Resources[typeof(Button)] = Window.Resources["DetailAction"] as Style;
            detail.Resources[typeof(System.Windows.Controls.Expander)] =
                Window.Resources["DetailExpander"] as Style;
            UiTheme.TrackWindow(Window);
            // The icon resource is optional. When it is present, the frame with the largest pixel
            // width is used. BitmapCacheOption.OnLoad decodes the pixels immediately, which lets
            // the stream be disposed when the using block ends.
            using(Stream iconXaml = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("app.ico"))
                if(iconXaml != null)
                    Window.Icon = new System.Windows.Media.Imaging.IconBitmapDecoder(iconXaml,
                            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad)
                        .Frames.OrderByDescending(frame => frame.PixelWidth).First();
            Window.Content = null;
            Window.Title = demo ? UiText.T("FlowySpace · P4 示例体验") : UiText.T("FlowySpace · P4 工作空间");
            // Each size is capped at the work area minus 30 pixels. For example, on a 1280×720
            // work area, MinWidth is min(900, 1250) = 900, Width is min(1320, 1250) = 1250,
            // MinHeight is min(620, 690) = 620 and Height is min(850, 690) = 690.
            Window.MinWidth = Math.Min(900, System.Windows.SystemParameters.WorkArea.Width - 30);
            Window.MinHeight = Math.Min(620, System.Windows.SystemParameters.WorkArea.Height - 30);
            Window.Width = Math.Min(1320, System.Windows.SystemParameters.WorkArea.Width - 30);
            Window.Height = Math.Min(850, System.Windows.SystemParameters.WorkArea.Height - 30);
            var root = new Grid();
            // The sidebar column is fixed at 182 pixels, and the second column, having no width
            // set, takes the remaining star space.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(182) });
            root.ColumnDefinitions.Add(new ColumnDefinition());
            var side = new DockPanel { Margin = new Thickness(9, 26, 9, 20) };
            sidebarBody = side;
            var sidebarSurface = new Border {Background = UiTheme.Chrome, ClipToBounds = true, Child = side};
            root.Children.Add(sidebarSurface);
            SetupWindowBar(root, sidebarSurface, demo);
            var logo = new StackPanel();
            sidebarLogo = logo;
            var brand = new StackPanel { Orientation = Orientation.Horizontal, Height = 40 };
            sidebarBrand = brand;
            sidebarLogoImage = ProductBrand.Image("mark", 32, 32);
            sidebarLogoImage.Margin = new Thickness(0, 0, 8, 0);
            sidebarLogoImage.VerticalAlignment = VerticalAlignment.Center;
            brand.Children.Add(sidebarLogoImage);
            sidebarBrandName = ProductBrand.Image("word", 112, 28);
            sidebarBrandName.VerticalAlignment = VerticalAlignment.Center;
            brand.Children.Add(sidebarBrandName);
            logo.Children.Add(brand);
            logo.Margin = new Thickness(7, 0, 0, 24);
            // The navigation ScrollViewer added below is the last child of side, so under
            // DockPanel's default last-child fill it gets whatever space remains after the
            // top-docked logo and the footer setup.
            DockPanel.SetDock(logo, Dock.Top);
            side.Children.Add(logo);
            SetupReminderFooter(side);
            side.Children.Add(new ScrollViewer {
                Content = nav, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            });
            // The first argument is the key under which the button is later looked up in
            // navButtons, as the tooltip assignments below do, so those keys must match these
            // exactly.
            AddNav("today", UiText.T("今天"), null);
            AddNav("search", UiText.T("搜索"), null);
            AddNav("matter", UiText.T("事项"), null);
            AddNav("project", UiText.T("项目"), null);
            AddNav("meeting", "会议", null);
            AddNav("task", UiText.T("全部待办"), null);
            AddNav("person", UiText.T("人员"), null);
            AddNav("asset", UiText.T("资料与合同"), null);
            AddNav("finance", UiText.T("费用"), null);
            // The divider is neither hit-testable nor focusable, so mouse clicks and keyboard
            // focus pass over it. It separates the main pages from the unplanned, completed and
            // cancelled lists.
            nav.Children.Add(new Border {
                Height = 1, Margin = new Thickness(8, 12, 8, 12),
                Background = UiTheme.Brush("#E6EBF2"), SnapsToDevicePixels = true,
                IsHitTestVisible = false, Focusable = false});
            AddNav("unplanned", UiText.T("未安排"), null);
            AddNav("completed", "已完成", null);
            AddNav("cancelled", "已取消", null);
            navButtons["unplanned"].ToolTip = UiText.T("还没有设置计划日期、截止日期或跟进时间的未结束待办");
            navButtons["completed"].ToolTip = UiText.T("已经完成的待办，可查看或重新打开");
            navButtons["cancelled"].ToolTip = UiText.T("已取消的待办，可查看原因或恢复");
            var content = new Grid { Margin = new Thickness(25, 22, 25, 16) };
            contentSurface = new Border {Background = UiTheme.Brush("#F4F6FA"),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 8, 8), Child = content};
            Grid.SetColumn(contentSurface, 1);
            root.Children.Add(contentSurface);
            // There are five content rows: header (0), quick bar (1), filters (2), list/detail
            // body (3, which takes all spare height as the star row) and messages (4).
            foreach(var h in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
                content.RowDefinitions.Add(new RowDefinition { Height = h });

            var header = new Grid { Margin = new Thickness(0, 0, 0, 20) };
            header.ColumnDefinitions.Add(new ColumnDefinition());
            // The title takes the stretching first column, the calendar header actions sit in
            // column 1, and the action buttons sit in column 2 at the far right.
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(actions, 2);
            header.Children.Add(actions);
            newButton.Height = 40;
            newButton.Margin = new Thickness(8, 0, 0, 0);
            newButton.Padding = new Thickness(16, 0, 16, 0);
            newButton.Content = UiText.T("新建待办");
            // This lookup works only because the control dictionary was merged into
            // Window.Resources above. If the key is missing, `as Style` yields null and the button
            // keeps its default look.
            newButton.Style = Window.Resources["Primary"] as Style;
            newButton.Click += (_, __) => NewCurrent();
            actions.Children.Add(newButton);
            Grid.SetColumn(calendarHeaderActions, 1);
            header.Children.Add(calendarHeaderActions);
            var titleStack = new StackPanel();
            var titleRow = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            heading.FontSize = 24;
            heading.FontWeight = FontWeights.SemiBold;
            heading.TextTrimming = TextTrimming.CharacterEllipsis;
            heading.Margin = new Thickness(0, 0, 16, 0);
            heading.VerticalAlignment = VerticalAlignment.Center;
            titleRow.Children.Add(heading);
            SetupCalendarTitle(titleRow);
            titleStack.Children.Add(titleRow);
            subtitle.Foreground = Muted;
            subtitle.FontSize = 12;
            subtitle.TextWrapping = TextWrapping.Wrap;
            subtitle.Margin = new Thickness(0, 6, 16, 0);
            titleStack.Children.Add(subtitle);
            header.Children.Add(titleStack);
            content.Children.Add(header);

            quickBar.Margin = new Thickness(0, 0, 0, 16);
            quickBar.ColumnDefinitions.Add(new ColumnDefinition());
            quickBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            quick.Height = 44;
            quick.ToolTip = UiText.T("只填标题即可保存，不会自动安排今天");
            AutomationProperties.SetName(quick, UiText.T("快捷待办标题"));
            var quickHost = new Grid();
            quickHost.Children.Add(quick);
            // The hint sits in the same grid cell as the text box and overlays it. With hit
            // testing off, clicks fall through to the box, and the TextChanged handler hides the
            // hint once any text exists.
            var quickHint = new TextBlock {
                Text = UiText.T("记下一件要做的事…"), Foreground = Muted, IsHitTestVisible = false,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0)};
            quickHost.Children.Add(quickHint);
            quick.TextChanged += (_, __) => quickHint.Visibility = quick.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            quickBar.Children.Add(quickHost);
            var quickAction = Btn(UiText.T("添加待办"), QuickAdd, false);
            quickAddButton = quickAction;
            quickAction.Height = 44;
            quickAction.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(quickAction, 1);
            quickBar.Children.Add(quickAction);
            // Return adds the item and marks the key as handled, so the text box does no further
            // processing of that key press.
            quick.KeyDown += (_, e) => { if(e.Key == System.Windows.Input.Key.Return) { QuickAdd(); e.Handled = true; } };
            Grid.SetRow(quickBar, 1);
            content.Children.Add(quickBar);
            // This is a second handler on the same event. Any edit of the quick text drops the
            // remembered quickId.
            quick.TextChanged += (_, __) => quickId = null;

            filters.Orientation = Orientation.Vertical;
            filters.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(filters, 2);
            content.Children.Add(filters);

            // The list takes the star width, a 22-pixel gap follows, and the detail card has a
            // fixed 455-pixel column.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(455) });
            Grid.SetRow(body, 3);
            content.Children.Add(body);

            list.FontFamily = Window.FontFamily;
            list.Foreground = Window.Foreground;
            list.Background = System.Windows.Media.Brushes.Transparent;
            list.BorderThickness = new Thickness(0);
            list.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty,
                System.Windows.Controls.ScrollBarVisibility.Disabled);
            AutomationProperties.SetName(list, UiText.T("当前记录列表"));
            // Selections made while the refreshing flag is set are ignored, so repopulating the
            // list does not rewrite the view. For a user selection, Remember() runs before
            // view.Kind and view.Id change. On the search page the whole view is refreshed;
            // elsewhere only the detail pane is re-rendered.
            list.SelectionChanged += (_, __) => {
                if(refreshing) return;
                var item = list.SelectedItem as System.Windows.Controls.ListBoxItem;
                if(item == null) return;
                var row = item.Tag as Row; if(row == null) return;
                Remember(); view.Kind = row.Kind; view.Id = row.Id;
                if(view.Page == "search") Refresh(); else RenderDetail();
            };
            body.Children.Add(list);
            detailCard.Background = UiTheme.DetailSurface;
            detailCard.CornerRadius = new CornerRadius(12);
            detailCard.Padding = new Thickness(22);
            detailCard.BorderBrush = UiTheme.Brush("#E1E7F0");
            detailCard.BorderThickness = new Thickness(1);
            // The detail panel scrolls vertically inside the bordered card, so long details do not
            // stretch the body row.
            detailCard.Child = new ScrollViewer { Content = detail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Grid.SetColumn(detailCard, 2);
            body.Children.Add(detailCard);
            SetupMonthCalendar();
            SetupWeekCalendar();

            var messages = new StackPanel();
            messages.Margin = new Thickness(0, 12, 0, 0);
            messages.Children.Add(problems);
            messages.Children.Add(banner);
            var status = new DockPanel();
            undoButton.Content = UiText.T("撤销完成");
            undoButton.Visibility = Visibility.Collapsed;
            // Undo runs through SafeAsync rather than being awaited directly in the click handler.
            undoButton.Click += (_, __) => SafeAsync(UndoComplete);
            DockPanel.SetDock(undoButton, Dock.Right);
            status.Children.Add(undoButton);
            feedback.Foreground = Muted;
            feedback.TextWrapping = TextWrapping.Wrap;
            feedback.FontSize = 12;
            // The data path is exposed only as the tooltip of the feedback line, which starts
            // collapsed.
            feedback.ToolTip = UiText.T("数据位置：") + dataPath;
            feedback.Visibility = Visibility.Collapsed;
            status.Children.Add(feedback);
            messages.Children.Add(status);
            Grid.SetRow(messages, 4);
            content.Children.Add(messages);

            query.Width = 208;
            query.Height = 40;
            query.ToolTip = UiText.T("搜索当前列表");
            AutomationProperties.SetName(query, UiText.T("搜索当前列表"));
            // Every text change re-runs the query handling. The box is sized here but not placed
            // into any panel in this constructor.
            query.TextChanged += (_, __) => QueryChanged();

            // Layout recalculates on every size change of the window.
            Window.SizeChanged += (_, __) => Layout();
            // Refresh on activation is skipped while a dialog or picker is open, so returning
            // focus from them does not reload the data underneath.
            Window.Activated += (_, __) => { if(!dialogOpen && !HasOpenPicker(Window)) Safe(UserRefresh); };
            // The Control test is a bitwise check, so Ctrl+Shift+N also passes. On the following
            // page the key is marked handled even when cloudHost is offline, so Ctrl+N then does
            // nothing instead of falling through to NewCurrent.
            Window.PreviewKeyDown += (_, e) => {
                if(dialogOpen || (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == 0
                   || e.Key != System.Windows.Input.Key.N) return;
                if(IsFollowingPage) {
                    if(cloudHost.Online) StartFollowingComposer();
                    e.Handled = true;
                    return;
                }
                NewCurrent();
                e.Handled = true;
            };
            // The ten-second tick detects a day change. For example, a tick shortly after midnight
            // sees lastDay differ from today, stores the new date, moves view.Day when the view
            // follows today, and refreshes unless a dialog is open. Each tick also updates the
            // greeting and polls.
            timer.Interval = TimeSpan.FromSeconds(10);
            timer.Tick += (_, __) => Safe(() => {
                if(lastDay != WorkTime.Now.Date) {
                    lastDay = WorkTime.Now.Date;
                    if(view.FollowToday) view.Day = lastDay;
                    if(!dialogOpen) Refresh();
                }
                if(!HasAccountPage && view.Page == "today" && view.Day == WorkTime.Now.Date)
                    heading.Text = TodayGreeting();
                Poll();
                // undoUntil is compared against DateTime.UtcNow, so it must be stored as a UTC
                // time. Once it passes, the pending undo is dropped and the button is hidden.
                if(undoBefore != null && DateTime.UtcNow > undoUntil) { undoBefore = null; undoButton.Visibility = Visibility.Collapsed; }
            });
            timer.Start();
            // Stopping the timer on close keeps its ticks from touching a window that is already
            // gone.
            Window.Closed += (_, __) => timer.Stop();
            SetupAssetDrop(content);
            SetupSearchAndReminders();
            // The first Refresh runs only after every panel, calendar and handler above exists,
            // and Poll runs once more when the window has loaded.
            Refresh();
            Window.Loaded += (_, __) => Poll();
        }
    }
}
