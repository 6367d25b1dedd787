using Microsoft.Win32;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Misavex {
public sealed partial class P1Shell {
    void AddReminderGroup(StackPanel page, string title, List<Reminder> rows, bool seen, int total) {
        page.Children.Add(new TextBlock { Text = title + " · " + total, FontSize = 12, Foreground = Muted, Height = 24, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, page.Children.Count > 0 ? 10 : 0, 0, 0) });
        if (rows.Count == 0) {
            page.Children.Add(new TextBlock { Text = seen ? UiText.T("暂无已读提醒") : UiText.T("暂时没有需要处理的提醒"), FontSize = 14, Foreground = Muted, Height = 32, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 0, 0) });
            return;
        }
        foreach (Reminder r in rows) {
            Todo task = tasks.Find(t => t.Id == r.TaskId);
            string taskTitle = task == null ? UiText.T("原待办已不存在") : task.Title;
            bool marking = markingReminders.Contains(r.Id);
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Button open = new Button();
            open.Style = (Style)Window.Resources["Nav"];
            open.Padding = new Thickness(10, 8, 8, 8);
            open.Margin = new Thickness(0);
            open.MinHeight = 0;
            open.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            var body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            body.ColumnDefinitions.Add(new ColumnDefinition());
            var icon = NavIcon(r.Kind == "follow" ? "reminder" : "task", open);
            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.Margin = new Thickness(0, 1, 0, 0);
            body.Children.Add(icon);
            var col = new StackPanel();
            col.Children.Add(new TextBlock { Text = taskTitle, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = taskTitle });
            DateTime local = WorkTime.Local(r.Snoozed ?? r.Due);
            string when = local.Date == ReminderNow.Date ? UiText.T("今天 ") + local.ToString("HH:mm") : local.ToString(UiText.DatePattern("M月d日 HH:mm"), UiText.Culture);
            col.Children.Add(new TextBlock { Text = marking ? UiText.T("正在保存已读状态…") : (r.Kind == "follow" ? UiText.T("跟进提醒") : UiText.T("待办提醒")) + " · " + when, FontSize = 12, Foreground = Muted, Margin = new Thickness(0, 5, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(col, 1);
            body.Children.Add(col);
            open.Content = body;
            AutomationProperties.SetName(open, UiText.T("打开提醒：") + taskTitle + "，" + when);
            AutomationProperties.SetAutomationId(open, "recent-reminder-" + r.Id);
            // Built copy: the row of the first commit's other bell, ReminderTaskLink.Open
            // (P1Shell.ProfileAndReminderHandlers.cs), opens its to-do and marks an unread reminder read; "follow" and
            // "planned" are no pages of this window.
            var state = new ReminderPopoverState { shell = this, seen = seen };
            open.Click += new ReminderTaskLink { item = new ReminderItem { state = state, r = r }, state = state, task = task }.Open;
#if FIRST_COMMIT_COPY
            open.Click += delegate { view.Id = null; Page(r.Kind == "follow" ? "follow" : (r.Due.Date == ReminderNow.Date ? "today" : "planned")); };
#endif
            row.Children.Add(open);
            if (!seen) {
                Button done = Btn(UiText.T("标为已读"), async delegate { await MarkRecentRemindersRead(new[] { r.Id }); });
                done.Content = NavIcon("completed", done);
                done.Width = 32; done.MinWidth = 0; done.MinHeight = 32; done.Height = 32; done.Padding = new Thickness(6); done.Margin = new Thickness(2, 0, 0, 0); done.VerticalAlignment = VerticalAlignment.Center; done.ToolTip = UiText.T("标为已读"); done.IsEnabled = commands.Writable && !marking;
                AutomationProperties.SetName(done, UiText.T("标为已读：") + taskTitle);
                Grid.SetColumn(done, 1);
                row.Children.Add(done);
            }
            page.Children.Add(new Border { Child = row, Height = 68, Margin = new Thickness(0, 0, 0, 6), CornerRadius = new CornerRadius(8), Background = UiTheme.Brush("#F5F7FB"), BorderBrush = UiTheme.Brush("#DCE3EE"), BorderThickness = new Thickness(1) });
        }
    }

    // Built copy: MarkRecentRemindersRead in P1Shell.ProfileAndReminderHandlers.cs.
#if FIRST_COMMIT_COPY
    async Task MarkRecentRemindersRead(string[] ids) {
        List<string> marked = new List<string>();
        foreach (string id in ids)
            if (!string.IsNullOrWhiteSpace(id) && markingReminders.Add(id)) marked.Add(id);
        if (marked.Count == 0) return;
        // Repainting before the wait shows the saving text and disables the button on these rows.
        Refresh();
        try {
            await Task.Run(delegate {
                ReminderCenter.MarkAllSeen();
                commands.MarkSeen(marked);
            });
        } catch (Exception ex) { LocalLog.Write("read-reminders", ex); }
        finally {
            // This runs on success and on failure, so the rows always leave the saving state and
            // are redrawn. A failure is only logged.
            foreach (string id in marked) markingReminders.Remove(id);
            Visible();
        }
    }
#endif

    void SetupUpdateBadge() {
        updateBadge = BarButton("", "refresh", delegate { if (updateBadgeAction != null) updateBadgeAction(); });
        updateBadge.Content = null;
        updateBadge.Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(updateBadge, "UpdateBadge");
        ((StackPanel)statusButton.Parent).Children.Add(updateBadge);
        updateBadge.IsVisibleChanged += delegate { if (!updateBadge.IsVisible) StopUpdateBadgeMotion(); };
        Window.StateChanged += delegate { if (Window.WindowState == WindowState.Minimized) StopUpdateBadgeMotion(); };
        SystemParameters.StaticPropertyChanged += UpdateBadgeMotionPreferenceChanged;
        UiText.Changed += UpdateBadgeText;
        // Static events keep their handlers alive, so the handlers are detached when the window
        // closes.
        Window.Closed += delegate {
            SystemParameters.StaticPropertyChanged -= UpdateBadgeMotionPreferenceChanged;
            UiText.Changed -= UpdateBadgeText;
            StopUpdateBadgeMotion();
            updateBadgeAction = null;
        };
    }

    internal void SetUpdateBadge(UpdateBadgeState state, long receivedBytes = 0, long? totalBytes = null, Action activate = null, string statusLabel = null) {
        double? old = updateFraction;
        // Only a download with a positive total gets a fraction. It is clamped to 0..1, so a byte
        // count past the total still reads as full. 30 of 120 bytes gives 0.25.
        decimal? fraction = state == UpdateBadgeState.Downloading && totalBytes > 0 && totalBytes.HasValue
            ? Math.Max(0m, Math.Min(1m, (decimal)receivedBytes / totalBytes.Value)) : (decimal?)null;
        updateFraction = fraction == null ? null : (double?)fraction.Value;
        // The cast truncates, so 999 of 1000 bytes shows 99, not 100.
        updatePercentage = fraction == null ? null : (int?)(fraction.Value * 100);
        // The action is cleared for None so a click can never run an action left from an earlier
        // state.
        updateBadgeAction = state == UpdateBadgeState.None ? null : activate;
        updateBadgeLabel = statusLabel;
        bool changed = state != updateBadgeState;
        updateBadgeState = state;
        if (state == UpdateBadgeState.None) {
            // Focus is read before collapsing because a collapsed badge can no longer hold it;
            // focus then moves to the status button instead of being lost.
            bool focusWasInside = updateBadge.IsKeyboardFocusWithin;
            StopUpdateBadgeMotion();
            updateBadge.Visibility = Visibility.Collapsed;
            updateBadge.Content = null;
            updateProgress = null;
            if (focusWasInside) statusButton.Focus();
        } else if (changed) {
            StopUpdateBadgeMotion();
            // A new state rebuilds the icon. updateProgress is null unless the state is
            // Downloading.
            Viewbox badge = BuildUpdateBadge(state, out updateProgress);
            updateBadge.Content = badge;
            updateBadge.Visibility = Visibility.Visible;
            if (CanAnimateUpdateBadge) badge.BeginAnimation(UIElement.OpacityProperty, BadgeAnimation(0, 1, 100));
        }
        if (updateProgress != null && (changed || old != updateFraction)) {
            // The bar animates only when it grows within the same state from a known value. A new
            // state or a shrink jumps straight to the new width.
            UpdateBadgeProgress(!changed && old.HasValue && updateFraction > old && CanAnimateUpdateBadge);
        }
        UpdateBadgeText();
    }

    static Viewbox BuildUpdateBadge(UpdateBadgeState state, out Line progress) {
        bool downloading = state == UpdateBadgeState.Downloading;
        Brush color = UiTheme.AccentInk;
        var canvas = new Canvas { Width = 24, Height = 24 };
        // While downloading, the circle shrinks to 17 and moves right, keeping the bottom row
        // clear for the progress track.
        var circle = new Ellipse { Width = downloading ? 17 : 20, Height = downloading ? 17 : 20, Fill = color };
        Canvas.SetLeft(circle, downloading ? 3.5 : 2); Canvas.SetTop(circle, 2);
        canvas.Children.Add(circle);
        canvas.Children.Add(StatusPath(state == UpdateBadgeState.Available ? "M12 17 V7 M8 11 L12 7 L16 11" : (state == UpdateBadgeState.Downloading ? "M12 5.5 V14 M8.8 10.8 L12 14 L15.2 10.8" : "M7.8 12 L10.7 14.9 L16.3 9.3"), UiTheme.Chrome));
        progress = null;
        if (downloading) {
            Path track = StatusPath("M5 22 H19", color); track.Opacity = .22; canvas.Children.Add(track);
            // The bar starts with zero length at the left end of the track; PaintUpdateProgress
            // sets its width.
            progress = new Line { X1 = 5, X2 = 5, Y1 = 22, Y2 = 22, Stroke = color, StrokeThickness = 1.9, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            canvas.Children.Add(progress);
        }
        // The 24-unit drawing is scaled to 20. Hit testing is off so clicks reach the button.
        return new Viewbox { Width = 20, Height = 20, Child = canvas, IsHitTestVisible = false };
    }

    bool CanAnimateUpdateBadge {
        get {
            return UpdateBadgeMotionAllowed(updateBadge.IsVisible, Window.WindowState, SystemParameters.ClientAreaAnimation);
        }
    }

    internal static bool UpdateBadgeMotionAllowed(bool visible, WindowState state, bool clientAreaAnimation) {
        return visible && state != WindowState.Minimized && clientAreaAnimation;
    }

    static DoubleAnimation BadgeAnimation(double from, double to, int milliseconds) {
        var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(milliseconds));
        animation.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
        // When the animation finishes, the property returns to its base value, so callers must
        // already have set the end value as the base.
        animation.FillBehavior = FillBehavior.Stop;
        return animation;
    }

    void UpdateBadgeProgress(bool animate) {
        PaintUpdateProgress(updateProgress, updateFraction ?? 0, animate);
    }

    /// <summary>
    /// Reading X2 while an animation runs gives the drawn value, so the new animation starts where
    /// the bar is. The base value is set first because FillBehavior.Stop falls back to it when the
    /// animation ends.
    /// </summary>
    static void PaintUpdateProgress(Line progress, double ratio, bool animate) {
        // The bar spans the track from x 5 to 19: a ratio of 0.5 puts X2 at 12, and 1 puts it at
        // 19.
        double oldX2 = progress.X2, x2 = 5 + 14 * ratio;
        progress.BeginAnimation(System.Windows.Shapes.Line.X2Property, null);
        progress.X2 = x2;
        // At a ratio of 0 the bar is hidden, so an empty bar draws nothing.
        progress.Visibility = ratio > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (animate && oldX2 < x2) progress.BeginAnimation(System.Windows.Shapes.Line.X2Property, BadgeAnimation(oldX2, x2, 120));
    }

    void StopUpdateBadgeMotion() {
        var badge = updateBadge.Content as Viewbox;
        if (badge != null) badge.BeginAnimation(UIElement.OpacityProperty, null);
        // Repainting without animation jumps the bar straight to its current width.
        if (updateProgress != null) UpdateBadgeProgress(false);
    }

    void UpdateBadgeMotionPreferenceChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
        if (e.PropertyName != "ClientAreaAnimation") return;
        // Only turning animation off needs action; motion then stops here and in the about view.
        if (!SystemParameters.ClientAreaAnimation) {
            StopUpdateBadgeMotion();
            StopAboutProgressMotion();
        }
    }

    void UpdateBadgeText() {
        string text = null;
        if (updateBadgeState == UpdateBadgeState.Available) text = UiText.T("发现新版本");
        else if (updateBadgeState == UpdateBadgeState.Downloading) text = updatePercentage == null ? UiText.T("正在下载更新") : UiText.F("正在下载更新，{0}%", updatePercentage.Value);
        else if (updateBadgeState == UpdateBadgeState.Ready) text = UiText.T("查看更新说明");
        // A caller's label replaces the default text for any shown state. With no state there is
        // no tooltip.
        if (text != null && updateBadgeLabel != null) text = UiText.T(updateBadgeLabel);
        // The tooltip and automation name are written only when the text actually changes.
        if (!string.Equals(updateBadge.ToolTip as string, text, StringComparison.Ordinal)) {
            updateBadge.ToolTip = text;
            AutomationProperties.SetName(updateBadge, text ?? "");
        }
    }
    /// <summary>
    /// True while any draft text, open form, or assistant save, send or action is pending.
    /// </summary>
    internal bool UpdateHasOpenWork { get { return CloudFormOpen || !string.IsNullOrWhiteSpace(quick.Text) || (assistantInput != null && !string.IsNullOrWhiteSpace(assistantInput.Text)) || assistantNameDraft != null || assistantNameSaving || assistantPreferenceSaving || assistantSending.Count != 0 || assistantSaving.Count != 0 || assistantActionBusy.Count != 0 || assistantOrganizing.Count != 0; } }

    bool IsWeekPage { get { return IsCalendarPage && view.TaskView == "week"; } }

    static DateTime WeekStart(DateTime day) { return WeekCalendar.Start(day); }
}
}
