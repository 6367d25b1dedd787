/*
 * Builds the assistant composer's skill controls: a removable tag for the chosen skill, placed
 * above the attachment region, and a picker popup hosted on a canvas laid over the assistant page.
 * The popup stacks a heading, a row shared by the skill list and a status-with-retry panel, and a
 * footer of key hints. Text, selection and composition events on the input box queue a single
 * mention pass. An at-sign typed through text input records a pending mention for that pass.
 * Pointer, focus, window and resize events close or reposition the picker, and a UI text change
 * re-renders the tag and any open picker.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Misavex.Cloud;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        void BuildAssistantSkillControls(Grid composer, Border surface)
        {
            // A WPF element can have only one parent, so the attachment region is detached first
            // and then re-added under the skill tag in a vertical stack, which puts the tag above
            // the attachments.
            composer.Children.Remove(assistantAttachmentRegion);
            var stack = new StackPanel();
            assistantSkillTagName = new TextBlock { FontSize = 13, Margin = new Thickness(5, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center };
            assistantSkillRemove = AttachmentIconButton("", "M6 6l8 8M14 6l-8 8", 20, false);
            assistantSkillRemove.Margin = new Thickness(6, 0, 0, 0);
            // Passing null clears the chosen skill.
            assistantSkillRemove.Click += (s, e) => SetAssistantSkill(null);
            var tagBody = new StackPanel { Orientation = Orientation.Horizontal };
            tagBody.Children.Add(AttachmentIcon(
                "M8 3l1.7 4.3L14 9l-4.3 1.7L8 15l-1.7-4.3L2 9l4.3-1.7ZM16 3v6M13 6h6",
                16, null, UiTheme.AccentInk));
            tagBody.Children.Add(assistantSkillTagName);
            tagBody.Children.Add(assistantSkillRemove);
            assistantSkillTag = new Border { Height = 28, Padding = new Thickness(8, 0, 4, 0),
                Margin = new Thickness(12, 12, 12, 0), Background = UiTheme.Brush("#E8EFFF"),
                CornerRadius = new CornerRadius(6), HorizontalAlignment = HorizontalAlignment.Left,
                Visibility = Visibility.Collapsed, Child = tagBody };
            assistantSkillTagName.Foreground = UiTheme.AccentInk;
            stack.Children.Add(assistantSkillTag);
            stack.Children.Add(assistantAttachmentRegion);
            composer.Children.Add(stack);
            var content = new Grid();
            // The three rows are 22 for the heading, auto for the list or status, and 28 for the
            // key-hint footer.
            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(22) });
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
            assistantSkillHeading = new TextBlock { Text = UiText.T("技能"), FontSize = 13,
                Foreground = Muted, Margin = new Thickness(9, 0, 9, 0) };
            content.Children.Add(assistantSkillHeading);
            assistantSkillList = new ListBox {
                BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                Padding = new Thickness(0), Margin = new Thickness(0), Focusable = false,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                ItemContainerStyle = AssistantSkillRowStyle(),
                SelectionMode = SelectionMode.Single };
            ScrollViewer.SetVerticalScrollBarVisibility(assistantSkillList, ScrollBarVisibility.Auto);
            ScrollViewer.SetHorizontalScrollBarVisibility(assistantSkillList, ScrollBarVisibility.Disabled);
            ScrollViewer.SetCanContentScroll(assistantSkillList, false);
            AutomationProperties.SetName(assistantSkillList, UiText.T("可用技能"));
            Grid.SetRow(assistantSkillList, 1);
            content.Children.Add(assistantSkillList);
            assistantSkillStatus = new TextBlock { FontSize = 12, Foreground = Muted,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(9, 10, 9, 10) };
            // Retry is the only way to reload after a failed fetch, because the mention pass skips
            // loading once a failure is recorded.
            assistantSkillRetry = AssistantButton(UiText.T("重试"), () => LoadAssistantSkills(), false);
            assistantSkillRetry.HorizontalAlignment = HorizontalAlignment.Left;
            assistantSkillRetry.Margin = new Thickness(9, 0, 9, 6);
            var status = new StackPanel();
            status.Children.Add(assistantSkillStatus);
            status.Children.Add(assistantSkillRetry);
            // The status panel shares row 1 with the list; rendering shows the list when at least
            // one skill matches and the status text when none do.
            Grid.SetRow(status, 1);
            content.Children.Add(status);
            assistantSkillFooter = new StackPanel { Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0),
                ClipToBounds = true };
            var footer = new Border { BorderBrush = UiTheme.Brush("#DCE3EE"),
                BorderThickness = new Thickness(0, 1, 0, 0), Child = assistantSkillFooter };
            Grid.SetRow(footer, 2);
            content.Children.Add(footer);
            // The popup starts collapsed and becomes visible only when a mention pass opens it.
            assistantSkillPopup = new Border { Width = 440, Padding = new Thickness(5, 6, 5, 4),
                CornerRadius = new CornerRadius(8), Background = UiTheme.Brush("#FFFFFF"),
                BorderBrush = UiTheme.Brush("#DCE3EE"), BorderThickness = new Thickness(1),
                Visibility = Visibility.Collapsed, Child = content };
            assistantSkillOverlay = new Canvas();
            // The z-index of 100 and the span over four rows keep the popup drawn above the rest
            // of the assistant page, while the canvas lets its position be set directly.
            System.Windows.Controls.Panel.SetZIndex(assistantSkillOverlay, 100);
            Grid.SetRowSpan(assistantSkillOverlay, 4);
            assistantSkillOverlay.Children.Add(assistantSkillPopup);
            assistantMain.Children.Add(assistantSkillOverlay);
            assistantInput.TextChanged += (s, e) => QueueAssistantSkillMention();
            assistantInput.SelectionChanged += (s, e) => QueueAssistantSkillMention();
            // Composition start and update raise the flag, so a mention pass keeps the mention but
            // renders nothing until the IME commits.
            TextCompositionManager.AddPreviewTextInputStartHandler(assistantInput,
                (s, e) => assistantSkillComposing = true);
            TextCompositionManager.AddPreviewTextInputUpdateHandler(assistantInput,
                (s, e) => assistantSkillComposing = true);
            TextCompositionManager.AddPreviewTextInputHandler(assistantInput, (_, e) => {
                assistantSkillComposing = false;
                // Both the ASCII and the full-width at-sign count. This is a preview handler, so
                // the mention is recorded against the text, caret and selection as they stand
                // before the character is inserted.
                if (e.Text == "@" || e.Text == "＠")
                    assistantSkillPendingMention = AssistantSkillMention.At(
                        assistantInput.Text, assistantInput.SelectionStart,
                        assistantInput.SelectionLength);
                QueueAssistantSkillMention();
            });
            // Pasted text drops any tracked mention instead of opening the picker.
            DataObject.AddPastingHandler(assistantInput, (s, e) => {
                ResetAssistantSkillMention();
                UpdateAssistantInput();
            });
            assistantInput.LostKeyboardFocus += (s, e) => { assistantSkillComposing = false;
                // The picker stays open when the pointer is over the popup, so a click on a row
                // can still finish after focus leaves the input.
                if (!assistantSkillPopup.IsMouseOver) DismissAssistantSkillPicker();
                UpdateAssistantInput(); };
            assistantSkillList.SelectionChanged += (s, e) => {
                if (assistantSkillList.SelectedItem is ListBoxItem selected)
                    assistantSkillList.ScrollIntoView(selected);
            };
            // Hovering moves the selection, so the keyboard and the pointer share one highlighted
            // row.
            assistantSkillList.PreviewMouseMove += (_, e) => {
                if (ItemsControl.ContainerFromElement(assistantSkillList,
                        e.OriginalSource as System.Windows.DependencyObject) is ListBoxItem row)
                    assistantSkillList.SelectedItem = row;
            };
            // Swallowing mouse-down stops the list from taking selection or focus on press; the
            // pick happens on release, using the skill stored in the row's Tag.
            assistantSkillList.PreviewMouseLeftButtonDown += (_, e) => e.Handled = true;
            assistantSkillList.PreviewMouseLeftButtonUp += (_, e) => {
                if (ItemsControl.ContainerFromElement(assistantSkillList,
                        e.OriginalSource as System.Windows.DependencyObject) is ListBoxItem row)
                {
                    e.Handled = true;
                    SetAssistantSkill(row.Tag as AssistantSkill);
                }
            };
            // A press anywhere outside the open popup closes it.
            Window.PreviewMouseDown += (_, e) => {
                if (AssistantSkillPickerOpen && !assistantSkillPopup.IsMouseOver)
                    DismissAssistantSkillPicker();
            };
            Window.Deactivated += (s, e) => DismissAssistantSkillPicker();
            assistantMain.SizeChanged += (s, e) => PositionAssistantSkillPicker();
            surface.SizeChanged += (s, e) => PositionAssistantSkillPicker();
            // The handler is kept in a local so that the same delegate can be unsubscribed when
            // the window closes.
            System.Action changed = () => { RenderAssistantSkillTag();
                if (AssistantSkillPickerOpen) RenderAssistantSkillPicker(); };
            UiText.Changed += changed;
            Window.Closed += (s, e) => { UiText.Changed -= changed; ResetAssistantSkillMention(); };
        }
    }
}
