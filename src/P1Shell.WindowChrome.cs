/*
 * Builds a borderless window whose custom 42-pixel title bar holds sidebar, back, refresh and
 * search buttons plus minimize, maximize and close caption buttons, then keeps the frame's
 * corners, border, margin and clip matched to the window state. SetupWindowBar must run first,
 * because it stores workspaceGrid, sidebar, windowFrame, windowSurface, windowChrome and the
 * buttons that the later handlers read. Toggling the sidebar animates the workspace's first column
 * between 64 and 182 pixels, and a shared transition counter lets only the newest toggle finish.
 * Win32 calls read the window and monitor work-area rectangles in device pixels, and these are
 * divided by the DPI matrix to pad a maximized frame and to pull the first shown window onto its
 * monitor. Small lookups at the end turn project and meeting ids into display titles and choice
 * lists.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        // ---------- 无边框窗口栏 ----------

        void SetupWindowBar(Grid workspace, Border sidebarBorder, bool demo)
        {
            // Kept in fields because SetSidebarState and the Closed handler later reach the first
            // column of this grid.
            workspaceGrid = workspace;
            sidebar = sidebarBorder;
            Window.Background = UiTheme.Chrome;
            // CaptionHeight equals the 42-pixel title row, so that strip drags the window, and a
            // zero glass frame leaves all painting to windowSurface.
            windowChrome = new WindowChrome {
                CaptionHeight = 42,
                ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(8),
                UseAeroCaptionButtons = false
            };
            WindowChrome.SetWindowChrome(Window, windowChrome);

            var frame = new Grid();
            windowFrame = frame;
            frame.RowDefinitions.Add(new RowDefinition { Height = new GridLength(42) });
            frame.RowDefinitions.Add(new RowDefinition());
            // The surface's 8-pixel corners and 1-pixel border are removed by UpdateWindowState
            // while the window is maximized.
            windowSurface = new Border {
                Background = UiTheme.Chrome,
                BorderBrush = UiTheme.Brush("#E4E8EE"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Child = frame
            };
            Window.Content = windowSurface;
            Grid.SetRow(workspace, 1);
            frame.Children.Add(workspace);
            // The clip depends on the frame's actual size, so it is rebuilt on every resize to
            // keep the rounded corners in place.
            frame.SizeChanged += (s,e)=>UpdateWindowClip();

            // The title bar gets no row setting, so it sits in row 0 above the workspace and
            // reuses the sidebar's background.
            var titleBar = new Grid { Background = sidebar.Background };
            titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleBar.ColumnDefinitions.Add(new ColumnDefinition());
            titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            frame.Children.Add(titleBar);

            var left = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 4, 0, 4) };
            titleBar.Children.Add(left);
            sidebarButton = BarButton(UiText.T("收起侧栏"), "sidebar", ToggleSidebar);
            left.Children.Add(sidebarButton);
            backButton = BarButton(UiText.T("返回"), "back", GoBack);
            backButton.ToolTip = UiText.T("返回（Alt+←）");
            left.Children.Add(backButton);
            refreshButton = BarButton(UiText.T("刷新"), "refresh", ManualRefresh);
            refreshButton.ToolTip = UiText.T("刷新（F5）");
            left.Children.Add(refreshButton);
            left.Children.Add(new Border { Width = 1, Height = 16,
                Margin = new Thickness(8, 0, 8, 0),
                Background = UiTheme.Brush("#DCE3EE"), IsHitTestVisible = false });
            searchButton = BarButton(UiText.T("全局搜索"), "search", OpenGlobalSearch);
            searchButton.ToolTip = UiText.T("全局搜索（Ctrl+K）");
            left.Children.Add(searchButton);

            windowCaption = new TextBlock {
                Text = demo ? UiText.T("FlowySpace · 示例体验") : "",
                FontSize = 12,
                Foreground = Muted,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 14, 0),
                IsHitTestVisible = false
            };
            Grid.SetColumn(windowCaption, 1);
            titleBar.Children.Add(windowCaption);

            // Top alignment keeps the 42-pixel caption buttons flush with the top edge inside the
            // 42-pixel row.
            var controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
            Grid.SetColumn(controls, 2);
            titleBar.Children.Add(controls);
            controls.Children.Add(CaptionButton(UiText.T("最小化"), "minimize", () => SystemCommands.MinimizeWindow(Window)));
            maximizeButton = CaptionButton(UiText.T("最大化"), "maximize",
                () => { if (Window.WindowState == WindowState.Maximized)
                            SystemCommands.RestoreWindow(Window);
                        else SystemCommands.MaximizeWindow(Window); });
            controls.Children.Add(maximizeButton);
            // When a DesktopHideRequest handler is set, close runs that handler and does not call
            // CloseWindow.
            var close = CaptionButton("关闭", "close", () => {
                if (DesktopHideRequest != null) DesktopHideRequest();
                else SystemCommands.CloseWindow(Window); });
            close.Tag = "close";
            controls.Children.Add(close);

            // UpdateFrameBounds is queued on the dispatcher rather than run here, so it runs only
            // after this handler returns.
            Window.StateChanged += (s, e) => {
                UpdateWindowState();
                Window.Dispatcher.BeginInvoke((Action)UpdateFrameBounds);
            };
            // Size changes while maximized, such as a move to another monitor, change the
            // overhang, so the margin is recomputed.
            Window.SizeChanged += (s, e) => { if (Window.WindowState == WindowState.Maximized) UpdateFrameBounds(); };
            // By ContentRendered the window has a handle, so ReadFrameBounds can succeed.
            Window.ContentRendered += (s, e) => { KeepInitialWindowOnScreen(); UpdateFrameBounds(); };
            // Bumping the counter makes any pending finish callback return early, and clearing
            // both animations stops them on the closed window.
            Window.Closed += (s, e) => {
                sidebarTransition++;
                workspaceGrid.ColumnDefinitions[0].BeginAnimation(ColumnDefinition.MinWidthProperty, null);
                workspaceGrid.ColumnDefinitions[0].BeginAnimation(ColumnDefinition.MaxWidthProperty, null);
            };
            Window.PreviewKeyDown += (s, e) => {
                // F5 is left alone while a dialog or picker is open.
                if (e.Key == Key.F5 && !dialogOpen && !HasOpenPicker(Window)) {
                    Safe(ManualRefresh);
                    e.Handled = true;
                }
            };
            UpdateWindowState();
        }

        /// <summary>
        /// The name serves as tooltip and automation name, and the click goes through Safe.
        /// </summary>
        Button BarButton(string name, string icon, Action action)
        {
            Button button = new Button {
                Width = 36,
                Height = 32,
                MinHeight = 0,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 2, 0),
                UseLayoutRounding = false,
                Style = (Style)Window.Resources["WindowTool"],
                ToolTip = name
            };
            button.Content = WindowIcon(icon, button);
            AutomationProperties.SetName(button, name);
            // Without this flag, clicks inside the caption height would start a window drag and
            // would not reach the button.
            WindowChrome.SetIsHitTestVisibleInChrome(button, true);
            button.Click += (s, e) => Safe(action);
            return button;
        }

        /// <summary>
        /// Reuses BarButton and then resizes the button to 46 by 42 so it fills the full bar
        /// height.
        /// </summary>
        Button CaptionButton(string name, string icon, Action action)
        {
            Button button = BarButton(name, icon, action);
            button.Width = 46;
            button.Height = 42;
            button.Margin = new Thickness(0);
            button.Style = (Style)Window.Resources["WindowCaptionButton"];
            return button;
        }

        /// <summary>
        /// Navigation happens only when search is not the current page or an account page is
        /// showing, but focus is always set.
        /// </summary>
        void OpenGlobalSearch()
        {
            if (view.Page != "search" || HasAccountPage) Navigate("search");
            FocusSearch();
        }

        void ToggleSidebar()
        {
            // Animation runs only when the window is visible and the system client-area animation
            // setting is on.
            SetSidebarState(!sidebarCollapsed,
                Window.IsVisible && SystemParameters.ClientAreaAnimation);
        }

        /// <summary>
        /// The target width is fixed through Width, MinWidth and MaxWidth. Animations on MinWidth
        /// and MaxWidth then run from the current width and override those values until finish
        /// releases them. For example, collapsing moves both limits from 182 to 64 over 180 ms.
        /// </summary>
        void SetSidebarState(bool collapsed, bool animate)
        {
            DismissReminderPopover(false);
            var column = workspaceGrid.ColumnDefinitions[0];
            double from = column.ActualWidth;
            // Before layout, ActualWidth is 0, so the width of the previous state is used as the
            // starting point.
            if (from <= 0) from = sidebarCollapsed ? 64 : 182;
            sidebarCollapsed = collapsed;
            // Each call takes a new token, and finish compares it against the counter so that an
            // outdated animation does nothing.
            int transition = ++sidebarTransition;
            double to = collapsed ? 64 : 182;

            // Animations left over from an earlier toggle are cleared first so that the local
            // values set below take effect.
            column.BeginAnimation(ColumnDefinition.MinWidthProperty, null);
            column.BeginAnimation(ColumnDefinition.MaxWidthProperty, null);
            column.Width = new GridLength(to);
            column.MinWidth = to;
            column.MaxWidth = to;

            // Read before the layout changes, so it tells whether the labels were hidden before
            // this call.
            bool wasCollapsed = sidebarBrandName.Visibility == Visibility.Collapsed;
            // During an animated collapse the labels stay visible while they fade, and finish
            // hides them. On expand they are shown at once.
            if (!animate || !collapsed) ApplySidebarContentLayout();
            UpdateReminderIndicator();
            // Expanding from collapsed sets the label opacity to 0 instantly, so the fade below
            // starts from invisible.
            if (animate && !collapsed && wasCollapsed) FadeSidebarLabels(0, 0);

            string buttonName = collapsed ? UiText.T("展开侧栏") : UiText.T("收起侧栏");
            sidebarButton.ToolTip = buttonName;
            AutomationProperties.SetName(sidebarButton, buttonName);
            sidebarButton.Tag = collapsed ? "active" : null;

            // Lifting the limits to 0 and infinity leaves the Width set above in control once the
            // animation ends.
            Action finish = () => {
                if (transition != sidebarTransition) return;
                column.BeginAnimation(ColumnDefinition.MinWidthProperty, null);
                column.BeginAnimation(ColumnDefinition.MaxWidthProperty, null);
                column.MinWidth = 0;
                column.MaxWidth = double.PositiveInfinity;
                ApplySidebarContentLayout();
                FadeSidebarLabels(1, 0);
                Layout();
            };

            // Differences under half a pixel skip the animation and finish at once.
            if (!animate || Math.Abs(from - to) < .5) { finish(); return; }
            int duration = collapsed ? 180 : 220;
            var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(duration)) {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // Only the clone carries Completed, so finish runs once, when the MaxWidth animation
            // ends.
            var endpointAnimation = animation.Clone();
            endpointAnimation.Completed += (s, e) => finish();
            column.BeginAnimation(ColumnDefinition.MinWidthProperty, animation);
            column.BeginAnimation(ColumnDefinition.MaxWidthProperty, endpointAnimation);
            // Collapsing fades to 0 in 100 ms, before the 180 ms width change ends. Expanding
            // fades to 1 in 180 ms of the 220 ms.
            FadeSidebarLabels(collapsed ? 0 : 1, collapsed ? 100 : 180);
        }

        void FadeSidebarLabels(double target, int duration)
        {
            foreach (var label in navLabels.Values)
                FadeSidebarLabel(label, target, duration);
            FadeSidebarLabel(sidebarBrandName, target, duration);
            FadeAccountLabel(target, duration);
        }

        /// <summary>
        /// The base Opacity is set to the target first. With a duration, an animation then runs
        /// from the old opacity, and FillBehavior.Stop lets the base value show when it ends. A
        /// duration of 0 is an instant change.
        /// </summary>
        static void FadeSidebarLabel(FrameworkElement label, double target, int duration)
        {
            var from = label.Opacity;
            label.BeginAnimation(UIElement.OpacityProperty, null);
            label.Opacity = target;
            if (duration > 0) {
                var fade = new DoubleAnimation(from, target, TimeSpan.FromMilliseconds(duration)) {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                    FillBehavior = FillBehavior.Stop
                };
                label.BeginAnimation(UIElement.OpacityProperty, fade);
            }
        }

        void ApplySidebarContentLayout()
        {
            sidebarBrandName.Visibility = sidebarCollapsed ? Visibility.Collapsed : Visibility.Visible;
            foreach (var label in navLabels.Values)
                label.Visibility = sidebarCollapsed ? Visibility.Collapsed : Visibility.Visible;
            ApplyAccountLayout();
            UpdateReminderIndicator();
        }

        void UpdateWindowState()
        {
            bool maximized = Window.WindowState == WindowState.Maximized;
            maximizeButton.Content = WindowIcon(maximized ? "restore" : "maximize", maximizeButton);
            string state = maximized ? UiText.T("向下还原") : UiText.T("最大化");
            maximizeButton.ToolTip = state;
            AutomationProperties.SetName(maximizeButton, state);
            // When maximized the frame meets the screen edges, so the rounding and border are
            // removed.
            windowSurface.CornerRadius = new CornerRadius(maximized ? 0 : 8);
            windowSurface.BorderThickness = new Thickness(maximized ? 0 : 1);
            windowChrome.CornerRadius = new CornerRadius(maximized ? 0 : 8);
            UpdateWindowClip();
        }

        void UpdateWindowClip()
        {
            // Before the first layout the size is 0, so no clip is set.
            if (windowFrame.ActualWidth > 0 && windowFrame.ActualHeight > 0) {
                // A radius of 7 sits just inside the surface's 8-pixel corner and its 1-pixel
                // border.
                double radius = Window.WindowState == WindowState.Maximized ? 0 : 7;
                windowFrame.Clip = new RectangleGeometry(
                    new Rect(0, 0, windowFrame.ActualWidth, windowFrame.ActualHeight), radius, radius);
            }
        }

        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr window, out FrameRect rect);
        [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);
        [DllImport("user32.dll")] static extern bool GetMonitorInfo(IntPtr monitor, ref FrameMonitor info);

        /// <summary>
        /// Returns false if the window has no handle yet or a Win32 call fails. Flag 2 is
        /// MONITOR_DEFAULTTONEAREST. The rectangles are in device pixels, and scale stays Identity
        /// when no presentation source exists.
        /// </summary>
        bool ReadFrameBounds(out FrameRect bounds, out FrameRect work, out Matrix scale)
        {
            bounds = new FrameRect(); work = new FrameRect(); scale = Matrix.Identity;
            IntPtr handle = new WindowInteropHelper(Window).Handle;
            if (handle == IntPtr.Zero) return false;
            var monitorInfo = new FrameMonitor { Size = Marshal.SizeOf(typeof(FrameMonitor)) };
            if (!GetWindowRect(handle, out bounds)
                || !GetMonitorInfo(MonitorFromWindow(handle, 2), ref monitorInfo)) return false;
            work = monitorInfo.Work;
            var source = PresentationSource.FromVisual(Window);
            if (source != null && source.CompositionTarget != null)
                scale = source.CompositionTarget.TransformToDevice;
            return true;
        }

        void UpdateFrameBounds()
        {
            if (Window.WindowState != WindowState.Maximized) { 
                windowSurface.Margin = new Thickness(0); 
                return;
            } 
            FrameRect bounds, work;
            Matrix scale;
            if (!ReadFrameBounds(out bounds, out work, out scale)) return;
            // The margin equals how far the window rect overhangs the work area on each side,
            // converted to device-independent units. For example, bounds.Left of -8 against
            // work.Left of 0 at a 1.5 scale gives a left margin of 8 / 1.5, about 5.33.
            windowSurface.Margin = new Thickness(
                Math.Max(0, work.Left - bounds.Left) / scale.M11,
                Math.Max(0, work.Top - bounds.Top) / scale.M22,
                Math.Max(0, bounds.Right - work.Right) / scale.M11,
                Math.Max(0, bounds.Bottom - work.Bottom) / scale.M22);
        }

        void KeepInitialWindowOnScreen()
        {
            // The check runs only once, on the first render, and only for a normal-state window.
            if (initialBoundsChecked) return;
            initialBoundsChecked = true;
            if (Window.WindowState != WindowState.Normal) return;
            FrameRect bounds, work;
            Matrix scale;
            if (!ReadFrameBounds(out bounds, out work, out scale)) return;
            // Clamps left into the range from work.Left to work.Right minus the width. With a work
            // area of 0–1920 and an 800-pixel window at 1500, Min gives 1120 and the window moves
            // 380 device pixels left. A window wider than the work area aligns to work.Left.
            int left = Math.Max(work.Left,
                Math.Min(bounds.Left, work.Right - (bounds.Right - bounds.Left)));
            int top = Math.Max(work.Top,
                Math.Min(bounds.Top, work.Bottom - (bounds.Bottom - bounds.Top)));
            // Window.Left is in device-independent units, so the pixel shift is divided by the
            // scale.
            if (left != bounds.Left) Window.Left += (left - bounds.Left) / scale.M11;
            if (top != bounds.Top) Window.Top += (top - bounds.Top) / scale.M22;
        }

        internal static FrameworkElement WindowIcon(string key, Button owner)
        {
            // Search reuses the navigation icon, an unknown key throws, and the other keys are
            // path strings drawn in a 20 by 20 canvas.
            if (key == "search") return NavIcon(key, owner, null);
            string data;
            switch (key) {
                case "sidebar":
                    data = "M4 3.5 H16 Q17.5 3.5 17.5 5 V15 Q17.5 16.5 16 16.5 H4 Q2.5 16.5 2.5 15 V5 Q2.5 3.5 4 3.5 Z M7.5 3.5 V16.5";
                    break;
                case "back": data = "M11 4.5 L5.5 10 L11 15.5 M5.5 10 H16"; break;
                case "chevron-down": data = "M4.5 7.5 L10 12.5 L15.5 7.5"; break;
                case "refresh": data = "M16.5 8 A6.5 6.5 0 1 0 16 13 M16.5 3.5 V8 H12"; break;
                case "minimize": data = "M5 10 H15"; break;
                case "maximize": data = "M5 5 H15 V15 H5 Z"; break;
                case "restore": data = "M7.5 5 V3.5 H16.5 V12.5 H15 M3.5 7.5 H12.5 V16.5 H3.5 Z"; break;
                case "close": data = "M5.5 5.5 L14.5 14.5 M14.5 5.5 L5.5 14.5"; break;
                default: throw new ArgumentException("Unknown window icon", "key");
            }
            var geometry = Geometry.Parse(data);
            // The geometry is frozen because it is never changed after it is parsed.
            geometry.Freeze();
            var icon = new Path {
                Data = geometry,
                StrokeThickness = key == "minimize" || key == "maximize" || key == "restore" || key == "close" ? 1.2 : 1.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                IsHitTestVisible = false,
                Focusable = false
            };
            // Binding the stroke to the owner button's Foreground makes the icon follow the
            // style's hover and state colors.
            icon.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { Source = owner });
            var matrix = new Canvas { Width = 20, Height = 20, IsHitTestVisible = false, Focusable = false };
            matrix.Children.Add(icon);
            return matrix;
        }

        string ProjectName(string id)
        { var p = projects.Find(x => x.Id == id); return p == null ? UiText.T("无所属项目") : p.Title; }
        string MeetingName(string id)
        { var m = meetings.Find(x => x.Id == id); return m == null ? UiText.T("会议已不存在") : m.Title; }
        string EffectiveProjectId(Todo t)
        {
            if (t.MatterId != null) return matters.Where(m => m.Id == t.MatterId).Select(m => m.ProjectId).FirstOrDefault();
            return t.DirectProjectId;
        }
        /// <summary>
        /// Refreshes the lists that ProjectName, MeetingName and ProjectChoices search.
        /// </summary>
        void LoadProjectsMeetings() { projects = store.Projects(); meetings = store.Meetings(); }
        IEnumerable<KeyValuePair<string,string>> ProjectChoices(string empty)
        {
            // The first entry has an empty id and the given label, and completed projects get a
            // suffix on their title.
            return new[]{K("", empty)}.Concat(
                projects.Select(p=>K(p.Id, p.Title + (p.Status=="completed"?UiText.T("（已完成）"):""))));
        }
    }
}
