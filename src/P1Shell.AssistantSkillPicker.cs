using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using SystemMediaAnimation = System.Windows.Media.Animation;
using Misavex.Cloud;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        /// <summary>
        /// Row container for the picker list. The template's Border reads the item's own
        /// Background, so the hover and selected triggers below are what paint each row.
        /// </summary>
        Style AssistantSkillRowStyle()
        {
            var style = new Style(typeof(ListBoxItem));
            style.Setters.Add(new Setter(FrameworkElement.HeightProperty, 34.0));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0)));
            style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            // Rows never take keyboard focus, so typing and arrow keys stay in the input box.
            style.Setters.Add(new Setter(UIElement.FocusableProperty, false));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(Control.ForegroundProperty, UiTheme.Brush("#35435A")));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            border.SetBinding(Border.BackgroundProperty,
                new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(ListBoxItem)) { VisualTree = border }));
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Control.BackgroundProperty, UiTheme.Brush("#F4F6FA")));
            style.Triggers.Add(hover);
            // Added after the hover trigger, so a selected row under the pointer keeps the
            // selected tint and ink.
            var selected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            selected.Setters.Add(new Setter(Control.BackgroundProperty, UiTheme.Brush("#E8EFFF")));
            selected.Setters.Add(new Setter(Control.ForegroundProperty, UiTheme.AccentInk));
            style.Triggers.Add(selected);
            return style;
        }

        /// <summary>
        /// Folds bursts of TextChanged and SelectionChanged into one dispatcher pass at Input
        /// priority. Nothing is queued while assistantSkillUpdating is set or while a pass is
        /// already pending.
        /// </summary>
        void QueueAssistantSkillMention()
        {
            if (assistantSkillUpdating || assistantSkillMentionUpdate != null) return;
            assistantSkillMentionUpdate = Window.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input, (Action)(() => {
                    // Cleared first, so a change made inside this pass can queue the next one.
                    assistantSkillMentionUpdate = null;
                    if (!IsAssistantPage) return;
                    // A freshly typed at-sign replaces any earlier mention and clears the
                    // dismissed state and query, so the picker reopens even after Esc.
                    if (assistantSkillPendingMention != null)
                    {
                        assistantSkillMention = assistantSkillPendingMention;
                        assistantSkillPendingMention = null;
                        assistantSkillDismissed = false;
                        assistantSkillQuery = null;
                    }
                    string query;
                    if (assistantSkillMention == null || !assistantSkillMention.Read(
                        assistantInput.Text, assistantInput.CaretIndex,
                        assistantInput.SelectionLength, out query))
                    {
                        // During IME composition the mention text can be briefly unreadable, so it
                        // is kept instead of closing the picker.
                        if (!assistantSkillComposing)
                        {
                            assistantSkillMention = null;
                            DismissAssistantSkillPicker();
                        }
                        return;
                    }
                    // The composition is not final yet, so nothing is rendered until it commits.
                    if (assistantSkillComposing) return;
                    // The query is reset to null for a new mention, so the first read always
                    // counts as a change, even when it is an empty string.
                    bool queryChanged = assistantSkillQuery != query;
                    if (queryChanged)
                    {
                        assistantSkillQuery = query;
                        assistantSkillDismissed = false;
                    }
                    // Esc stays in effect only until the query changes; the next keystroke reopens
                    // the picker.
                    if (assistantSkillDismissed) return;
                    if (!AssistantSkillPickerOpen)
                    {
                        CloseAssistantAttachmentMenu(false);
                        assistantSkillOpen = true;
                        assistantSkillAnimation++;
                        assistantSkillPopup.Visibility = Visibility.Visible;
                        assistantSkillPopup.IsHitTestVisible = true;
                        // Drops any running opacity animation first. With FillBehavior.Stop, the
                        // 100 ms fade hands back to the base opacity when it ends.
                        assistantSkillPopup.BeginAnimation(UIElement.OpacityProperty, null);
                        if (SystemParameters.ClientAreaAnimation)
                            assistantSkillPopup.BeginAnimation(UIElement.OpacityProperty,
                                new SystemMediaAnimation.DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(100))
                                { FillBehavior = SystemMediaAnimation.FillBehavior.Stop });
                        RenderAssistantSkillPicker();
                    }
                    else if (queryChanged)
                    {
                        RenderAssistantSkillPicker();
                    }
                    // Loads lazily, once. After a recorded failure this path does not retry; only
                    // the retry button does.
                    if (assistantSkills == null && !assistantSkillLoading && !assistantSkillLoadFailed)
                        _ = LoadAssistantSkills();
                    UpdateAssistantInput();
                }));
        }

        /// <summary>
        /// Fetches the skill list off the UI thread; the await resumes on the dispatcher. The
        /// loading flag rejects overlapping calls, and the first render shows the loading text.
        /// </summary>
        // Built copy: LoadAssistantSkills in P1Shell.GeneratedArtifacts.cs.
#if FIRST_COMMIT_COPY
        async System.Threading.Tasks.Task LoadAssistantSkills()
        {
            if (assistantSkillLoading) return;
            assistantSkillLoading = true;
            assistantSkillLoadFailed = false;
            if (AssistantSkillPickerOpen) RenderAssistantSkillPicker();
            try
            {
                var all = await System.Threading.Tasks.Task.Run(() =>
                    AssistantSkillService.List(CloudProfile.Current?.Token));
                // The result is dropped if the user has left the assistant page, so the next open
                // loads again.
                if (IsAssistantPage)
                    assistantSkills = AssistantSkillService.VisibleFor(
                        CloudProfile.Current?.Plan, all);
            }
            catch { if (assistantSkillOpen) assistantSkillLoadFailed = true; }
            finally { assistantSkillLoading = false; }
            // Rendered after the flags settle, so the status line shows the outcome rather than
            // "loading".
            if (assistantSkillOpen) RenderAssistantSkillPicker();
        }
#endif

        /// <summary>
        /// Rebuilds every row from scratch on each call. A list that has not loaded yet is treated
        /// as empty.
        /// </summary>
        void RenderAssistantSkillPicker()
        {
            assistantSkillList.Items.Clear();
            var filtered = (assistantSkills ?? new AssistantSkill[0])
                .Where(skill => skill.Matches(assistantSkillQuery ?? "")).ToArray();
            for (int itemIndex = 0; itemIndex < filtered.Length; itemIndex++)
            {
                var skill = filtered[itemIndex];
                // The skill rides in Tag so the click handler can read it back from the row.
                var item = new ListBoxItem { Tag = skill, ToolTip = skill.Name + " — " + skill.Description };
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(106) });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                // Any icon value other than the two known ones gets the document glyph.
                var glyph = skill.icon == "compare" ? "M3 3H8V17H3ZM12 3H17V17H12ZM5 7H6M5 11H6M14 7H15M14 11H15" :
                    skill.icon == "checklist" ? "M5 2H15Q17 2 17 4V18H3V4Q3 2 5 2ZM5 7l1 1 2-2M10 7h4M5 12l1 1 2-2M10 12h4" :
                    "M4 2H12L16 6V18H4ZM12 2V6H16M7 10h6M7 14h6";
                var icon = AttachmentIcon(glyph, 16, item, null);
                icon.HorizontalAlignment = HorizontalAlignment.Center;
                grid.Children.Add(icon);
                var name = new TextBlock { Text = skill.Name, FontSize = 13, FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                // Bound to the row so the selected trigger's accent ink reaches the name. The
                // description stays muted.
                name.SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground") { Source = item });
                Grid.SetColumn(name, 1);
                grid.Children.Add(name);
                var description = new TextBlock { Text = skill.Description, FontSize = 12, Foreground = Muted,
                    VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetColumn(description, 2);
                grid.Children.Add(description);
                // Separator between rows only; the last row has none.
                if (itemIndex < filtered.Length - 1) {
                    var rule = new Border { Height = 1, Background = UiTheme.Brush("#DCE3EE"),
                        Opacity = .65, Margin = new Thickness(9, 0, 9, 0),
                        VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false };
                    Grid.SetColumnSpan(rule, 3);
                    grid.Children.Add(rule);
                }
                item.Content = grid;
                AutomationProperties.SetName(item, skill.Name);
                AutomationProperties.SetHelpText(item, skill.Description);
                assistantSkillList.Items.Add(item);
            }
            assistantSkillList.Visibility = filtered.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Checked in order: loading, failed, not loaded, no skills at all, no match. The text
            // is shown only when no row matches.
            assistantSkillStatus.Text = assistantSkillLoading ? UiText.T("正在加载技能…") :
                assistantSkillLoadFailed ? UiText.T("暂时无法加载技能") :
                assistantSkills == null ? UiText.T("正在加载技能…") :
                assistantSkills.Length == 0 ? UiText.T("暂无可用技能") :
                UiText.T("没有找到匹配的技能，换个关键词试试");
            assistantSkillStatus.Visibility = filtered.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            assistantSkillRetry.Visibility = assistantSkillLoadFailed ? Visibility.Visible : Visibility.Collapsed;
            assistantSkillHeading.Text = UiText.T("技能");
            assistantSkillFooter.Children.Clear();
            AddAssistantSkillKeyHint("↑↓", UiText.T("选择"));
            AddAssistantSkillKeyHint("Enter", UiText.T("使用"));
            AddAssistantSkillKeyHint("Esc", UiText.T("收起"));
            AutomationProperties.SetName(assistantSkillList,
                UiText.F("可用技能，{0} 项", filtered.Length));
            // The top match starts selected, so Enter picks it.
            if (filtered.Length > 0) assistantSkillList.SelectedIndex = 0;
            PositionAssistantSkillPicker();
        }

        void AddAssistantSkillKeyHint(string key, string label)
        {
            var spot = new Border { Height = 18, Padding = new Thickness(4, 0, 4, 0), CornerRadius = new CornerRadius(4),
                BorderBrush = UiTheme.Brush("#DCE3EE"), BorderThickness = new Thickness(1) };
            spot.Child = new TextBlock { Text = key, FontSize = 12, Foreground = Muted,
                VerticalAlignment = VerticalAlignment.Center };
            assistantSkillFooter.Children.Add(spot);
            assistantSkillFooter.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = Muted,
                Margin = new Thickness(4, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center });
        }
    }
}
