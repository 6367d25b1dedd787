/*
 * Builds the modal overlay for project-follow dialogs and the card that presents a project finding
 * with its changed sources. ShowProjectFollowLayer creates one shared layer on its first call,
 * saving focus and the dialogOpen flag, and rebuilds the header, body and footer on every call.
 * SizeProjectFollowLayer fits the layer to the window width, and CloseProjectFollowLayer tears it
 * down and restores the saved state. ProjectFindingRow wraps ProjectFindingCard, which combines a
 * headline, change summaries, source links, a lazily built comparison, a follow-up draft and a
 * snooze action. Summary and comparison text come from FindingField, which turns raw field values
 * such as minor-unit totals and status codes into display text.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Automation;
using System.Globalization;
using Misavex.Cloud;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        /// <summary>Fades the element in with a decelerating ease, optionally sliding it up; skipped when client-area animation is turned off.</summary>
        private static void AnimateProjectFollow(UIElement element, int milliseconds, double shift = 0)
        {
            // Returns before anything is animated, so the element keeps its current opacity and
            // transform.
            if (!SystemParameters.ClientAreaAnimation) return;
            var duration = TimeSpan.FromMilliseconds(milliseconds);
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, duration) { EasingFunction = ease });
            // A zero shift means fade only; a shift of 6 starts the element 6 pixels lower and
            // slides it up to 0 over the same duration.
            if (shift == 0) return;
            var transform = new TranslateTransform();
            // Replaces whatever RenderTransform the element had with a fresh translate.
            element.RenderTransform = transform;
            transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(shift, 0, duration) { EasingFunction = ease });
        }

        /// <summary>All FollowUp windows share this outer geometry, this title row, and one body/footer layout; only the dialog's contents and maximum size vary.</summary>
        private void ShowProjectFollowLayer(string title, int? total, UIElement body, UIElement footer, Action back = null, double? width = null, double? height = null)
        {
            // Repeated transitions reuse the same layer; only a newly created layer animates in.
            bool createsLayer = projectFollowLayer == null;
            if (createsLayer)
            {
                // Focus and the previous dialogOpen value are captured only when the layer is
                // created, so later transitions inside the same layer cannot overwrite what
                // CloseProjectFollowLayer restores.
                projectFollowReturnFocus = Keyboard.FocusedElement;
                projectFollowPriorDialog = dialogOpen;
                dialogOpen = true;

                projectFollowLayer = new Grid();
                // An alpha of 68 out of 255 gives a translucent dark shade over the window.
                projectFollowShade = new Border { Background = new SolidColorBrush(Color.FromArgb(68, 0, 0, 0)) };
                projectFollowLayer.Children.Add(projectFollowShade);
                // Clicking the shade behaves like Escape: it runs the current back action if one
                // is set, otherwise it closes the layer.
                projectFollowShade.MouseLeftButtonDown += delegate { if (projectFollowBack != null) projectFollowBack(); else CloseProjectFollowLayer(); };
                projectFollowSurface = new Grid();
                // Three rows: an auto-height header, a body that takes the remaining height, and
                // an auto-height footer.
                projectFollowSurface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                projectFollowSurface.RowDefinitions.Add(new RowDefinition());
                projectFollowSurface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                projectFollowFrame = new Border
                {
                    Child = projectFollowSurface,
                    Background = UiTheme.Brush("#FFFFFF"),
                    BorderBrush = UiTheme.Brush("#DCE3EE"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12)
                };
                projectFollowLayer.Children.Add(projectFollowFrame);
                // Cycle keeps Tab focus inside the layer instead of letting it move to the window
                // behind.
                KeyboardNavigation.SetTabNavigation(projectFollowLayer, KeyboardNavigationMode.Cycle);
                Grid.SetRow(projectFollowLayer, 1);
                // Row 1 of windowFrame and z-index 1100 place the layer over the content in that
                // row.
                Panel.SetZIndex(projectFollowLayer, 1100);
                windowFrame.Children.Add(projectFollowLayer);
                // PreviewKeyDown tunnels, so Escape is caught here before any focused child inside
                // the dialog receives it.
                projectFollowLayer.PreviewKeyDown += delegate (object sender, KeyEventArgs e)
                {
                    if (e.Key != Key.Escape) return;
                    e.Handled = true;
                    if (projectFollowBack != null) projectFollowBack(); else CloseProjectFollowLayer();
                };
                var layer = projectFollowLayer;
                // The null check makes a SizeChanged that arrives after closing, for example
                // during the fade-out, do nothing.
                layer.SizeChanged += delegate { if (projectFollowLayer != null) SizeProjectFollowLayer(); };
            }
            // These are replaced on every call, so a caller that passes no back action clears the
            // previous one, and Escape then closes the layer.
            projectFollowBack = back;
            projectFollowDialogWidth = width;
            projectFollowDialogHeight = height;

            // Sizing runs after the new width and height are stored so that they take effect at
            // once.
            SizeProjectFollowLayer();
            projectFollowSurface.Children.Clear();

            var header = new DockPanel { Margin = new Thickness(22, 15, 16, 14), LastChildFill = true };
            // The close button always closes the whole layer and ignores any back action.
            projectFollowClose = AssistantButton(UiText.T("关闭"), delegate { CloseProjectFollowLayer(); });
            projectFollowClose.Content = WindowIcon("close", projectFollowClose);
            projectFollowClose.Style = (Style)Window.Resources["WindowTool"];
            projectFollowClose.Width = 34;
            projectFollowClose.Height = 34;
            projectFollowClose.Margin = new Thickness(0);
            AutomationProperties.SetName(projectFollowClose, UiText.T("关闭关注面板"));
            DockPanel.SetDock(projectFollowClose, Dock.Right);
            header.Children.Add(projectFollowClose);
            var titleStack = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            var titleBlock = ProjectFollowText(title, 22, true);
            titleBlock.Margin = new Thickness(0, 0, 16, 0);
            titleStack.Children.Add(titleBlock);
            // The count label appears only when a total is given; exactly 1 uses its own text, and
            // every other value, including 0, uses the formatted form.
            if (total.HasValue) titleStack.Children.Add(new TextBlock { Text = total.Value == 1 ? UiText.T("1 项关注") : UiText.F("{0} 项关注", total.Value), FontSize = 12, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center });
            header.Children.Add(titleStack);
            projectFollowSurface.Children.Add(new Border { Child = header, BorderBrush = UiTheme.Brush("#DCE3EE"), BorderThickness = new Thickness(0, 0, 0, 1) });
            Grid.SetRow(body, 1);
            projectFollowSurface.Children.Add(body);
            // Without a footer, row 2 stays empty and its auto height collapses to zero.
            if (footer != null)
            {
                var separator = new Border { Child = footer, BorderBrush = UiTheme.Brush("#DCE3EE"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(18, 12, 14, 8) };
                Grid.SetRow(separator, 2);
                projectFollowSurface.Children.Add(separator);
            }
            // Only a newly created layer fades in, so switching content inside an open layer does
            // not flicker.
            if (createsLayer)
            {
                AnimateProjectFollow(projectFollowShade, 120);
                AnimateProjectFollow(projectFollowFrame, 180, 6);
            }
        }

        /// <summary>
        /// An ActualWidth of 0, as before the first layout, counts as not compact; any measured
        /// width below 1010 counts as compact.
        /// </summary>
        private bool ProjectFollowIsCompact() { return windowFrame.ActualWidth > 0 && windowFrame.ActualWidth < 1010; }

        /// <summary>Fits the dialog's margins and maximum size to the current window width.</summary>
        private void SizeProjectFollowLayer()
        {
            var compact = ProjectFollowIsCompact();
            // Compact windows get margins of 18 by 12 instead of 34 by 30.
            projectFollowFrame.Margin = new Thickness(compact ? 18 : 34, compact ? 12 : 30, compact ? 18 : 34, compact ? 12 : 30);
            // The lower of the layout cap and the caller's width wins: a width of 800 gives 720
            // when compact and 800 otherwise, and no width gives 720 or 920.
            projectFollowFrame.MaxWidth = Math.Min(compact ? 720 : 920, projectFollowDialogWidth ?? 920);
            // Height follows the same rule with caps of 540 and 680.
            projectFollowFrame.MaxHeight = Math.Min(compact ? 540 : 680, projectFollowDialogHeight ?? 680);
        }

        private void CloseProjectFollowLayer(bool animate = true)
        {
            // A second close, or a close with no open layer, does nothing.
            if (projectFollowLayer == null) return;
            var layer = projectFollowLayer;
            var restoreFocus = projectFollowReturnFocus;
            // Fields are cleared before the fade, so a ShowProjectFollowLayer call during the fade
            // builds a fresh layer, and the fading one is removed when its animation completes.
            projectFollowLayer = null;
            projectFollowBack = null;
            projectFollowReturnFocus = null;
            // Restores the dialogOpen value saved when the layer was created.
            dialogOpen = projectFollowPriorDialog;
            if (!animate || !SystemParameters.ClientAreaAnimation)
            {
                windowFrame.Children.Remove(layer);
            }
            else
            {
                // Disable input immediately instead of waiting for the visual fade to finish.
                layer.IsHitTestVisible = false;
                var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(120)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                fade.Completed += delegate { windowFrame.Children.Remove(layer); };
                layer.BeginAnimation(UIElement.OpacityProperty, fade);
            }
            // Focus goes back only to a UIElement that is still visible; otherwise it stays where
            // it is.
            if (restoreFocus is UIElement focusTarget && focusTarget.IsVisible) Keyboard.Focus(focusTarget);
        }

        private static string ProjectFindingHeadline(ProjectFinding finding)
        {
            // A finding with several changes is headed by its count, not the first item's description.
            var sources = finding.evidence ?? new ProjectFollowEvidence[0];
            // Zero evidence also takes this branch and reports a count of 0; entries without a
            // Source are counted here too.
            if (sources.Length != 1) return UiText.F("项目中有 {0} 项新变化", sources.Length);
            var only = sources[0];
            if (only.Source == null) return UiText.T("项目有新发现");
            // A single change with no before state reads as added, one with no after state as
            // having left the followed scope, and anything else as updated.
            return UiText.F(only.before == null ? "新增「{0}」" : only.after == null ? "「{0}」已离开关注范围" : "「{0}」有更新", only.Source.title);
        }

        private UIElement ProjectFindingRow(AssistantTurn turn)
        {
            // When BeginAssistantMiloReply returns null, a fallback container with its own brand
            // and name row is built instead.
            var container = BeginAssistantMiloReply(turn);
            if (container == null)
            {
                container = new StackPanel { Margin = new Thickness(0, 0, 12, 14) };
                var identity = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 0, 0, 8) };
                identity.Children.Add(AssistantBrandStamp());
                identity.Children.Add(ProjectFollowText(AssistantDisplayName, 14, true));
                container.Children.Add(identity);
            }
            container.Tag = turn.Finding.id;
            var card = ProjectFindingCard(turn.Finding);
            // projectFollowAnimated works as a one-shot flag: only the card whose finding id
            // matches animates, and the flag is cleared so rebuilding the row does not animate it
            // again.
            if (projectFollowAnimated == turn.Finding.id) { projectFollowAnimated = null; AnimateProjectFollow(card, 160, 4); }
            container.Children.Add(card);
            return container;
        }

        private Border ProjectFindingCard(ProjectFinding finding)
        {
            var inner = new StackPanel();
            var headerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            // The stamp text depends on whether read_at is empty.
            var stamp = ProjectFollowChip(UiText.T(string.IsNullOrEmpty(finding.read_at) ? "新发现" : "项目发现"));
            DockPanel.SetDock(stamp, Dock.Right);
            headerRow.Children.Add(stamp);
            var headerText = ProjectFollowText(ProjectFindingHeadline(finding), 19, true);
            headerText.Margin = new Thickness(0, 0, 10, 0);
            headerRow.Children.Add(headerText);
            inner.Children.Add(headerRow);
            var sub = ProjectFollowText(finding.project_title + " · " + ProjectTimeLabel(finding.found_at), 12, false, Muted);
            sub.Margin = new Thickness(0, 0, 0, 15);
            inner.Children.Add(sub);
            ProjectFollowField(inner, UiText.T("关注目标"), finding.goal);
            // Entries without a Source are dropped here, so every later use of change.Source in
            // this card has a value.
            var evidence = (finding.evidence ?? new ProjectFollowEvidence[0]).Where(x => x.Source != null).ToArray();
            // Only the first two changes get an inline summary, while every change gets a source
            // button below.
            foreach (var change in evidence.Take(2))
            {
                var summaryText = ProjectFollowText(ProjectFindingSummary(change), 14, false);
                summaryText.Margin = new Thickness(0, 0, 0, 9);
                inner.Children.Add(summaryText);
            }
            if (!string.IsNullOrWhiteSpace(finding.suggestion))
            {
                var suggestionText = ProjectFollowText(finding.suggestion, 14, false);
                suggestionText.Margin = new Thickness(0, 4, 0, 13);
                suggestionText.SetValue(UiText.PreserveProperty, true);
                inner.Children.Add(suggestionText);
            }
            var trails = new WrapPanel { Margin = new Thickness(0, 3, 0, 9) };
            // One feedback line is shared by the source buttons, the snooze menu and the existing
            // reminder text.
            var feedback = ProjectFollowText("", 12, false, Muted);
            feedback.Margin = new Thickness(0, 4, 0, 2);
            foreach (var change in evidence)
            {
                var sourceTitle = change.Source.title;
                var open = ProjectFollowAction(sourceTitle, delegate { return OpenProjectFollowSource(finding, change, feedback); });
                open.ToolTip = UiText.F("查看来源 · 版本 {0}", change.Source.version);
                open.MaxWidth = 290;
                open.HorizontalContentAlignment = HorizontalAlignment.Left;
                open.Content = new TextBlock { Text = change.Source.title, TextTrimming = TextTrimming.CharacterEllipsis };
                AutomationProperties.SetName(open, UiText.F("查看来源 · {0}", change.Source.title));
                trails.Children.Add(open);
            }
            if (trails.Children.Count > 0) inner.Children.Add(trails);

            var comparison = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 12) };
            inner.Children.Add(comparison);

            var draft = new TextBox { Visibility = Visibility.Collapsed, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80, Padding = new Thickness(9), Margin = new Thickness(0, 0, 0, 10), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 180 };
            AutomationProperties.SetName(draft, UiText.T("跟进草稿"));
            inner.Children.Add(draft);

            inner.Children.Add(new Border { Height = 1, Background = UiTheme.Brush("#DCE3EE"), Margin = new Thickness(0, 4, 0, 14) });
            var actions = new WrapPanel();
            // The first click fills the draft from all change summaries plus the suggestion; later
            // clicks only refocus it, which keeps the user's edits. Each click marks the finding
            // read.
            actions.Children.Add(ProjectFollowAction(UiText.T("准备跟进内容"), delegate
            {
                if (draft.Visibility != Visibility.Visible)
                {
                    draft.Text = UiText.F("请核对「{0}」的以下变化，并确认需要补充的信息。\n{1}", finding.project_title, string.Join("\n", evidence.Select(ProjectFindingSummary)));
                    if (!string.IsNullOrWhiteSpace(finding.suggestion)) draft.Text += "\n" + finding.suggestion;
                    draft.Visibility = Visibility.Visible;
                }
                draft.Focus();
                MarkProjectFollowFindingRead(finding.id);
            }, true));
            // compare is declared first so that its own click handler can update its label.
            Button compare = null;
            compare = ProjectFollowAction(UiText.T("查看对比"), delegate
            {
                var willOpen = comparison.Visibility != Visibility.Visible;
                // The comparison is built only on its first opening and is reused after that.
                if (willOpen && comparison.Children.Count == 0) AddProjectFindingComparison(comparison, evidence);
                comparison.Visibility = willOpen ? Visibility.Visible : Visibility.Collapsed;
                compare.Content = UiText.T(willOpen ? "收起对比" : "查看对比");
                AutomationProperties.SetName(compare, (string)compare.Content);
                if (willOpen) MarkProjectFollowFindingRead(finding.id);
            });
            actions.Children.Add(compare);
            var later = ProjectFollowAction(UiText.T("稍后提醒"), delegate { });
            // Snoozing is enabled only when the finding allows reminders and the cloud host exists
            // and is online; the menu opens from the Click handler attached next.
            later.IsEnabled = finding.can_remind && cloudHost != null && cloudHost.Online;
            later.Click += delegate (object sender, System.Windows.RoutedEventArgs e) { ShowProjectFindingSnoozeMenu(later, finding, feedback); };
            actions.Children.Add(later);
            inner.Children.Add(actions);
            inner.Children.Add(feedback);
            // An already scheduled reminder is shown as soon as the card is built.
            if (finding.remind_at != null) feedback.Text = UiText.F("将于 {0} 提醒", ProjectTimeLabel(finding.remind_at));
            return ProjectFollowSurface(inner);
        }

        private static string ProjectFindingSummary(ProjectFollowEvidence change)
        {
            var source = change.Source;
            // The after-state check comes first, so a removed item of any kind is reported as
            // leaving the followed scope.
            if (change.after == null) return UiText.F("「{0}」已离开关注范围", source.title);
            if (source.kind == "asset") return UiText.F(change.before == null ? "新增项目资料记录「{0}」" : "项目资料记录「{0}」有更新", source.title);
            if (source.kind == "quote")
            {
                // Totals are compared as formatted strings from FindingField, so a missing or
                // blank total on either side skips the change line.
                var totalNow = FindingField(source, "total_minor");
                var totalBefore = FindingField(change.before, "total_minor");
                // For example, a total_minor that goes from 12000 to 15000 is reported as a change
                // from ¥120.00 to ¥150.00, with digits formatted by UiText.Culture.
                if (totalNow != null && totalBefore != null && totalNow != totalBefore) return UiText.F("「{0}」报价合计由 {1} 变为 {2}", source.title, totalBefore, totalNow);
                // A new quote that has a total reports that total; a new quote without one falls
                // through to the generic added line.
                if (totalNow != null && change.before == null) return UiText.F("新增报价「{0}」，合计 {1}", source.title, totalNow);
            }
            return UiText.F(change.before == null ? "新增「{0}」" : "「{0}」有更新", source.title);
        }

        private static string FindingField(ProjectFollowSource source, string key)
        {
            object raw;
            // A missing source, a missing field map, an absent key or a null value all give null,
            // which the callers treat as not recorded.
            if (source == null || source.fields == null || !source.fields.TryGetValue(key, out raw) || raw == null) return null;
            var value = Convert.ToString(raw, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(value)) return null;
            decimal minor;
            // total_minor is held in minor units, so 12345 is shown as ¥123.45; a value that does
            // not parse as a number falls through and is returned unchanged.
            if (key == "total_minor" && decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out minor)) return "¥" + (minor / 100m).ToString("N2", UiText.Culture);
            // Only the exact text True counts as voided; any other value reads as valid.
            if (key == "invalid") return UiText.T(value == "True" ? "已作废" : "有效");
            // Status codes not listed here fall through and are returned as they are.
            if (key == "status") switch (value) { case "todo": return UiText.T("待处理"); case "doing": return UiText.T("进行中"); case "waiting": return UiText.T("等待中"); case "completed": return UiText.T("已完成"); case "cancelled": return UiText.T("已取消"); }
            return value;
        }

        private void AddProjectFindingComparison(StackPanel target, ProjectFollowEvidence[] evidence)
        {
            // keys and labels are parallel arrays matched by index, so both must keep the same
            // length and order.
            var keys = new[] { "total_minor", "supplier", "basis", "valid_until", "invalid", "status", "due", "due_time", "planned", "planned_time", "phase", "notes", "summary", "date", "follow_at", "occurred", "next", "filename" };
            var labels = new[] { "报价合计", "供应商", "报价口径", "有效期至", "报价状态", "状态", "截止日期", "截止时间", "计划日期", "计划时间", "阶段", "备注", "进展", "日期", "下次跟进", "实际日期", "下次时间", "文件名" };
            foreach (var change in evidence)
            {
                var panel = new StackPanel();
                panel.Children.Add(ProjectFollowText(change.Source.title, 14, true));
                var shown = 0;
                for (var i = 0; i < keys.Length; i++)
                {
                    var before = FindingField(change.before, keys[i]);
                    var after = FindingField(change.after, keys[i]);
                    // Equals handles nulls, so a field that is absent on both sides or unchanged
                    // is skipped.
                    if (Equals(before, after)) continue;
                    shown++;
                    // An added item shows only its new value and a removed item only its old one;
                    // otherwise the row shows old → new, with a placeholder for a missing side.
                    ProjectFollowField(panel, UiText.T(labels[i]), change.before == null ? after : change.after == null ? before : UiText.F("{0} → {1}", before ?? UiText.T("未记录"), after ?? UiText.T("未记录")));
                }
                // When none of the listed fields differ, the card falls back to the one-line
                // summary so the entry is not empty.
                if (shown == 0) panel.Children.Add(ProjectFollowText(ProjectFindingSummary(change), 12, false, Muted));
                target.Children.Add(new Border { Child = panel, Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 7), Background = UiTheme.Brush("#F4F6FA"), CornerRadius = new CornerRadius(8) });
            }
        }
    }
}
