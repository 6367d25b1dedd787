using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Web.Script.Serialization;
using Misavex.Cloud;

namespace Misavex {
    public sealed partial class P1Shell {
        /// <summary>
        /// Rebuilds the whole panel from current state on every call. Only the general account
        /// section has this panel. The toggle and the clear button are disabled while offline or
        /// while any memory operation is saving.
        /// </summary>
        private void AttachAssistantMemorySettings(StackPanel content) {
            // The panel lives until ClearAppearanceChoices drops it with the general page.
            assistantMemoryPanel = new StackPanel { Margin = new Thickness(0, 22, 0, 0) };
            content.Children.Add(assistantMemoryPanel);
            RenderAssistantMemorySettings();
        }
        private void RenderAssistantMemorySettings() {
            if (assistantMemoryPanel == null || accountSection != "general") return;
            assistantMemoryPanel.Children.Clear();
            assistantMemoryPanel.Children.Add(Txt(UiText.T("记忆"), 18, true));

            var block = new StackPanel();

            var preference = new Grid {
                MinHeight = 64,
                Margin = new Thickness(18, 10, 18, 10)
            };
            preference.ColumnDefinitions.Add(new ColumnDefinition());
            preference.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var preferenceCopy = new StackPanel {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0)
            };
            preferenceCopy.Children.Add(Txt(UiText.T("启用记忆"), 14, true));
            var preferenceDesc = Txt(UiText.T("显示消息下方的加入记忆按钮，并在回答时参考已保存的记忆。"), 12, false);
            preferenceDesc.Foreground = Muted;
            preferenceDesc.Margin = new Thickness(0);
            preferenceCopy.Children.Add(preferenceDesc);
            preference.Children.Add(preferenceCopy);
            var preferenceToggle = new CheckBox {
                Style = (Style)Window.Resources["AssistantMemorySwitch"],
                IsChecked = assistantState.memory_enabled,
                VerticalAlignment = VerticalAlignment.Center,
                IsEnabled = cloudHost.Online && !assistantPreferenceSaving
            };
            AutomationProperties.SetName(preferenceToggle, UiText.T("启用记忆"));
            Grid.SetColumn(preferenceToggle, 1);
            preference.Children.Add(preferenceToggle);
            // The CheckBox has already flipped itself before this runs. If the save fails,
            // assistantState.memory_enabled is unchanged and the redraw in the finally block shows
            // the old value again.
            preferenceToggle.Click += async delegate {
                await UpdateAssistantMemoryPreferenceAsync(preferenceToggle.IsChecked == true);
            };
            block.Children.Add(preference);
            block.Children.Add(new Border {
                Height = 1,
                Margin = new Thickness(18, 0, 18, 0),
                Background = UiTheme.Brush("#DCE3EE")
            });

            var state = new Grid {
                MinHeight = 66,
                Margin = new Thickness(18, 12, 18, 12)
            };
            state.ColumnDefinitions.Add(new ColumnDefinition());
            state.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var stateText = new StackPanel {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0)
            };
            stateText.Children.Add(Txt(UiText.T("记忆摘要"), 14, true));
            // A null list counts as empty and picks the first-use description.
            var memories = assistantState.memories ?? new AssistantMemory[0];
            var stateDesc = Txt(memories.Length == 0
                ? UiText.T("包含当前用户和助手称呼；加入记忆后按主题整理。")
                : UiText.T("按主题了解已保存的信息、偏好和安排。"), 12, false);
            stateDesc.Foreground = Muted;
            stateDesc.Margin = new Thickness(0);
            stateText.Children.Add(stateDesc);
            state.Children.Add(stateText);

            var manage = Btn(UiText.T("管理"), () => OpenAssistantMemoryOverview(), false);
            manage.Margin = new Thickness(0);
            AutomationProperties.SetName(manage, UiText.T("打开记忆摘要"));
            Grid.SetColumn(manage, 1);
            state.Children.Add(manage);
            block.Children.Add(state);
            block.Children.Add(new Border {
                Height = 1,
                Margin = new Thickness(18, 0, 18, 0),
                Background = UiTheme.Brush("#DCE3EE")
            });

            var clear = new Grid {
                MinHeight = 66,
                Margin = new Thickness(18, 12, 18, 12)
            };
            clear.ColumnDefinitions.Add(new ColumnDefinition());
            clear.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var copy = new StackPanel {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0)
            };
            copy.Children.Add(Txt(UiText.T("清除记忆"), 14, true));
            var clearDesc = Txt(UiText.T("清除主动保存的记忆和摘要，保留称呼设置、对话及待办。"), 12, false);
            clearDesc.Foreground = Muted;
            clearDesc.Margin = new Thickness(0);
            copy.Children.Add(clearDesc);
            clear.Children.Add(copy);
            var clearButton = Btn(UiText.T("清除"), new Func<Task>(OpenAssistantMemoryClearAsync), false);
            clearButton.Foreground = UiTheme.Brush("#B22222");
            clearButton.IsEnabled = cloudHost.Online && !assistantPreferenceSaving;
            clearButton.Margin = new Thickness(0);
            AutomationProperties.SetName(clearButton, UiText.T("清除记忆"));
            Grid.SetColumn(clearButton, 1);
            clear.Children.Add(clearButton);
            block.Children.Add(clear);

            assistantMemoryPanel.Children.Add(new Border {
                Background = UiTheme.Brush("#FFFFFF"),
                BorderBrush = UiTheme.Brush("#DCE3EE"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Child = block
            });
            // The last error stays under the card until the next operation resets it.
            if (!String.IsNullOrEmpty(assistantPreferenceError)) {
                var error = Txt(assistantPreferenceError, 12, false);
                error.Foreground = UiTheme.Brush("#B22222");
                assistantMemoryPanel.Children.Add(error);
            }
        }

        // Built copy: UpdateAssistantMemoryPreferenceAsync in P1Shell.AssistantMemoryActions.cs.
#if FIRST_COMMIT_COPY
        /// <summary>
        /// Skips the call while another save, removal or clear is in flight, and when the requested
        /// value already matches the state. In both cases the finally-block redraw never runs, so
        /// the settings panel is not rebuilt here.
        /// </summary>
        private async Task SetAssistantMemoryEnabled(bool enabled) {
            if (assistantPreferenceSaving || enabled == assistantState.memory_enabled) return;
            assistantPreferenceSaving = true;
            assistantPreferenceError = "";
            RenderAssistantMemorySettings();
            try {
                // Runs the blocking client call off the UI thread. The other fields are sent
                // unchanged, with null names sent as empty strings.
                var state = await Task.Run(() => cloudHost.Client.UpdateAssistantState(
                    assistantState.user_name ?? "", assistantState.assistant_name ?? "",
                    enabled, assistantState.weekday_reminder,
                    assistantState.time_reminder, assistantState.day_end));
                // Keeps the value the server returned, not the one requested.
                assistantState.memory_enabled = state.memory_enabled;
                dirty = true;
                // The overview is redrawn only while the overlay is open.
                if (assistantMemoryOverlay != null) RenderAssistantMemoryOverview(assistantState.overview ?? new AssistantMemoryOverview());
            } catch (Exception ex) {
                assistantPreferenceError = AssistantErrorText(ex);
            } finally {
                assistantPreferenceSaving = false;
                RenderAssistantMemorySettings();
                // Messages are redrawn because, per the setting's description, the add-memory
                // button under each message depends on this flag.
                RenderAssistantMessages();
            }
        }
#endif

        // Built copy: DeleteAssistantMemoryAsync in P1Shell.AssistantMemoryActions.cs.
#if FIRST_COMMIT_COPY
        /// <summary>
        /// Optimistic removal. The overview is first drawn as if the item were gone. The finally
        /// block redraws from assistantState.overview, so the projected view never outlasts the
        /// call, whether it succeeds or fails.
        /// </summary>
        private async Task RemoveAssistantMemory(AssistantMemory item) {
            if (assistantPreferenceSaving) return;
            assistantPreferenceSaving = true;
            assistantPreferenceError = "";
            // RenderAssistantMemoryOverview does nothing while the overlay is closed, so this is
            // harmless when removal starts elsewhere.
            RenderAssistantMemoryOverview(ProjectedAssistantMemoryOverview(item.id));
            RenderAssistantMemorySettings();
            RenderAssistantMessages();
            try {
                await Task.Run(() => cloudHost.Client.RemoveAssistantMemory(item.id));
                await RefreshScopedCloudRecords();
            } catch (Exception ex) {
                assistantPreferenceError = AssistantErrorText(ex);
            } finally {
                assistantPreferenceSaving = false;
                RenderAssistantMemoryOverview(assistantState.overview ?? new AssistantMemoryOverview());
                RenderAssistantMemorySettings();
                RenderAssistantMessages();
            }
        }
#endif

        private void OpenAssistantMemoryOverview() {
            // Only one overlay at a time.
            if (assistantMemoryOverlay != null) return;
            // Restores the caller's dialogOpen value on close instead of forcing it to false, so
            // an overlay opened over another dialog leaves that state intact.
            assistantMemoryPriorDialog = dialogOpen;
            dialogOpen = true;

            // Focusable so the overlay can receive the keys handled below.
            assistantMemoryOverlay = new Grid {
                Background = new SolidColorBrush(Color.FromArgb(0x41, 0, 0, 0)),
                Focusable = true
            };
            // Cycle keeps Tab focus inside the overlay instead of letting it reach the window
            // underneath.
            KeyboardNavigation.SetTabNavigation(assistantMemoryOverlay, KeyboardNavigationMode.Cycle);
            assistantMemoryOverlay.SizeChanged += delegate { SizeAssistantMemoryOverview(); };
            // Row 1 of the frame, with a z-index of 1000 so it sits above sibling content.
            Grid.SetRow(assistantMemoryOverlay, 1);
            Panel.SetZIndex(assistantMemoryOverlay, 1000);
            windowFrame.Children.Add(assistantMemoryOverlay);

            var layout = new Grid();
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition());

            var header = new Grid { Margin = new Thickness(22, 12, 12, 12) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var title = Txt(UiText.T("记忆摘要"), 14, true);
            title.Margin = new Thickness(0);
            title.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(title);
            assistantMemoryUpdated = Txt("", 12, false);
            assistantMemoryUpdated.Foreground = Muted;
            assistantMemoryUpdated.Margin = new Thickness(12, 0, 0, 0);
            assistantMemoryUpdated.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(assistantMemoryUpdated, 1);
            header.Children.Add(assistantMemoryUpdated);
            var close = new Button {
                Width = 30,
                Height = 30,
                MinWidth = 0,
                MinHeight = 0,
                Padding = new Thickness(0),
                Style = (Style)Window.Resources["WindowTool"]
            };
            close.Content = WindowIcon("close", close);
            AutomationProperties.SetName(close, UiText.T("关闭记忆摘要"));
            close.Click += delegate { CloseAssistantMemoryOverview(); };
            Grid.SetColumn(close, 2);
            header.Children.Add(close);
            layout.Children.Add(new Border {
                BorderBrush = UiTheme.Brush("#DCE3EE"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = header
            });

            assistantMemoryBody = new StackPanel {
                Margin = new Thickness(18, 14, 18, 18)
            };
            var body = new ScrollViewer {
                Content = assistantMemoryBody,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            AutomationProperties.SetName(body, UiText.T("记忆摘要正文"));
            var textArea = new Border {
                Margin = new Thickness(16),
                CornerRadius = new CornerRadius(8),
                BorderBrush = UiTheme.Brush("#DCE3EE"),
                BorderThickness = new Thickness(1),
                Background = UiTheme.Brush("#F4F6FA"),
                Child = body
            };
            AutomationProperties.SetName(textArea, UiText.T("记忆摘要内容框"));
            Grid.SetRow(textArea, 1);
            layout.Children.Add(textArea);

            assistantMemoryDocument = new Border {
                Background = UiTheme.Brush("#FFFFFF"),
                BorderBrush = UiTheme.Brush("#DCE3EE"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = layout
            };
            assistantMemoryOverlay.Children.Add(assistantMemoryDocument);

            SizeAssistantMemoryOverview();
            // Must be detached in CloseAssistantMemoryOverview; otherwise the window keeps a
            // handler for an overlay that no longer exists.
            Window.SizeChanged += AssistantMemoryWindowSize;
            assistantMemoryOverlay.MouseDown += delegate(object sender, System.Windows.Input.MouseButtonEventArgs mouse) {
                // OriginalSource is the overlay itself only when the dimmed backdrop is clicked.
                // Clicks inside the document come from its children and do not close it.
                if (ReferenceEquals(mouse.OriginalSource, assistantMemoryOverlay))
                    CloseAssistantMemoryOverview();
            };
            assistantMemoryOverlay.PreviewKeyDown += delegate(object sender, System.Windows.Input.KeyEventArgs key) {
                if (key.Key == System.Windows.Input.Key.Escape) {
                    // Marked handled so Escape closes only this overlay and goes no further.
                    key.Handled = true;
                    CloseAssistantMemoryOverview();
                }
            };
            // Shows cached content at once. The network load below is not awaited and redraws when
            // it finishes.
            RenderAssistantMemoryOverview(cloudHost.Client.ReadAssistantCache().overview ?? new AssistantMemoryOverview());
            close.Focus();
            LoadAssistantMemoryOverview();
        }

        private void AssistantMemoryWindowSize(object sender, SizeChangedEventArgs size) {
            SizeAssistantMemoryOverview();
        }

        /// <summary>
        /// Before first layout ActualWidth and ActualHeight are 0, so the window frame's size is
        /// used instead. Example: an 800 wide, 500 high frame gives min(680, 736) = 680 by max(240,
        /// 436) = 436. A 300 wide frame gives 236, raised to the 280 floor.
        /// </summary>
        private void SizeAssistantMemoryOverview() {
            if (assistantMemoryDocument != null) {
                var parent = assistantMemoryOverlay.ActualWidth > 0
                    ? assistantMemoryOverlay.ActualWidth : windowFrame.ActualWidth;
                var height = assistantMemoryOverlay.ActualHeight > 0
                    ? assistantMemoryOverlay.ActualHeight : windowFrame.ActualHeight;
                assistantMemoryDocument.Width = Math.Max(280, Math.Min(680, parent - 64));
                assistantMemoryDocument.Height = Math.Max(240, Math.Min(720, height - 64));
            }
        }

        /// <summary>
        /// Idempotent. Nulling the fields makes later render and load calls return early, which
        /// matters for awaits that finish after close.
        /// </summary>
        private void CloseAssistantMemoryOverview() {
            if (assistantMemoryOverlay == null) return;
            Window.SizeChanged -= AssistantMemoryWindowSize;
            windowFrame.Children.Remove(assistantMemoryOverlay);
            assistantMemoryOverlay = null;
            assistantMemoryDocument = null;
            assistantMemoryBody = null;
            assistantMemoryUpdated = null;
            dialogOpen = assistantMemoryPriorDialog;
        }

        private void RenderAssistantMemoryOverview(AssistantMemoryOverview overview) {
            if (assistantMemoryBody == null) return;
            assistantMemoryBody.Children.Clear();
            DateTime updated;
            // Header text priority: loading, then pending, then a parsed update time. An
            // unparseable or missing updated_at leaves it empty.
            assistantMemoryUpdated.Text = assistantOverviewLoading ? UiText.T("正在整理…")
                : (overview.pending ? UiText.T("正在更新") : DateTime.TryParse(overview.updated_at, out updated) ? updated.ToLocalTime().ToString(UiText.T("MM-dd HH:mm 更新")) : "");
            var text = AssistantOverviewDisplayText(overview.text);
            // Blank lines separate paragraphs and \r is dropped first, so CRLF text splits the
            // same way. Each non-empty line becomes its own TextBlock. Lines starting with #
            // become bold headings with the leading # and spaces removed.
            var paragraphs = text.Replace("\r", "").Split(new[] { "\n\n" },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (var paragraph in paragraphs) foreach (var line in paragraph.Split('\n')) {
                var value = line.Trim();
                if (value.Length == 0) continue;
                var heading = value.StartsWith("#");
                if (heading) value = value.TrimStart('#', ' ');
                var item = Txt(value, 14, heading);
                item.LineHeight = 22;
                item.Margin = new Thickness(0, heading ? 10 : 0, 0, heading ? 6 : 12);
                assistantMemoryBody.Children.Add(item);
            }
        }

        /// <summary>
        /// Cuts an identity block only when it sits at the very start and has exactly this shape: a
        /// heading, a blank line, two lines ending in 。, then a blank line or end of text. The
        /// identity section shown is always the one from AssistantIdentityOverview().
        /// </summary>
        private string AssistantOverviewDisplayText(string text) {
            if (!String.IsNullOrWhiteSpace(text)) {
                var identity = System.Text.RegularExpressions.Regex.Match(text,
                    @"\A## 称呼\r?\n\r?\n用户姓名：[^\r\n]*。\r?\n助手名字：[^\r\n]*。(?:\r?\n\r?\n|\z)");
                if (identity.Success) text = text.Substring(identity.Length);
            }
            // Placeholder when nothing remains after the cut. The wording differs while loading.
            if (String.IsNullOrWhiteSpace(text)) {
                text = assistantOverviewLoading
                    ? UiText.T("正在整理其他记忆…")
                    : UiText.T("尚未保存其他记忆。在对话中点击加入记忆后，这里会按主题整理。");
            }
            return AssistantIdentityOverview() + "\n\n" + text;
        }

        /// <summary>
        /// Returns if a load is already running or the overlay is closed. Every render after the
        /// await checks the overlay again because it may have been closed meanwhile.
        /// </summary>
        private async Task LoadAssistantMemoryOverview() {
            if (assistantOverviewLoading || assistantMemoryOverlay == null) return;
            assistantOverviewLoading = true;
            RenderAssistantMemoryOverview(cloudHost.Client.ReadAssistantCache().overview ?? new AssistantMemoryOverview());
            try {
                var overview = await Task.Run(() => cloudHost.Client.LoadAssistantMemory());
                if (assistantMemoryOverlay != null) RenderAssistantMemoryOverview(overview);
            } catch {
                if (assistantMemoryOverlay != null) RenderAssistantMemoryOverview(cloudHost.Client.ReadAssistantCache().overview ?? new AssistantMemoryOverview());
            } finally {
                // The flag is cleared before the final redraw so the header leaves its loading
                // text.
                assistantOverviewLoading = false;
                if (assistantMemoryOverlay != null) RenderAssistantMemoryOverview(cloudHost.Client.ReadAssistantCache().overview ?? new AssistantMemoryOverview());
            }
        }

        /// <summary>
        /// Path data is drawn in a 16 by 16 canvas. Any unknown kind falls back to three dots. The
        /// stroke is bound to the owner's Foreground so the icon follows its color changes. Hit
        /// testing is off so clicks reach the owner.
        /// </summary>
        private static FrameworkElement AssistantActionIcon(string kind, Control owner) {
            var geometry = kind == "records-open"
                ? "M8.5 2 H3 V14 H13 V8.5 M9 2 H14 V7 M14 2 L7.5 8.5"
                : kind == "sources"
                ? "M14.5 8 A6.5 6.5 0 1 1 1.5 8 A6.5 6.5 0 1 1 14.5 8 M1.8 8 H14.2 M8 1.5 C4.5 5 4.5 11 8 14.5 C11.5 11 11.5 5 8 1.5"
                : kind == "source-chevron"
                ? "M4 6 L8 10 L12 6"
                : kind == "external"
                ? "M5 11 L12 4 M6 4 H12 V10"
                : kind == "artifact-add"
                ? "M1.5 5 V3 H6 L8 5 H14 V8 M1.5 5 H14 L13 13 H2 Z M12 9 V15 M9 12 H15"
                : kind == "stop"
                ? "M4 4 H12 V12 H4 Z"
                : kind == "send"
                ? "M8 13 V3 M3.5 7.5 L8 3 L12.5 7.5"
                : kind == "memory-saved"
                ? "M4 2.5 H12 V14 L8 11.5 L4 14 Z M5.5 6.5 L7.2 8.2 L10.8 4.6"
                : kind == "memory-add"
                ? "M4 2.5 H10 M12 8.5 V14 L8 11.5 L4 14 V2.5 M12 1.5 V6.5 M9.5 4 H14.5"
                : "M3 8 H3.1 M8 8 H8.1 M13 8 H13.1";
            var path = new System.Windows.Shapes.Path {
                Data = Geometry.Parse(geometry),
                StrokeThickness = kind == "send" ? 1.7 : 1.25,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                IsHitTestVisible = false
            };
            path.SetBinding(System.Windows.Shapes.Shape.StrokeProperty,
                new System.Windows.Data.Binding("Foreground") { Source = owner });
            return new Canvas { Width = 16, Height = 16, IsHitTestVisible = false, Children = { path } };
        }

        // Built copy: OpenAssistantMemoryClearAsync and ConfirmAssistantMemoryClearAsync in P1Shell.AssistantMemoryActions.cs.
#if FIRST_COMMIT_COPY
        /// <summary>
        /// Clears all memories on the server as soon as it is invoked. A projected overview is
        /// shown during the call, and the finally block redraws from assistantState.overview as in
        /// RemoveAssistantMemory.
        /// </summary>
        private async Task PrepareAssistantMemoryClear() {
            if (assistantPreferenceSaving) return;
            assistantPreferenceSaving = true;
            assistantPreferenceError = "";
            RenderAssistantMemoryOverview(ProjectedAssistantMemoryOverview());
            RenderAssistantMemorySettings();
            RenderAssistantMessages();
            try {
                await Task.Run(() => cloudHost.Client.ClearAssistantMemories());
                await RefreshScopedCloudRecords();
            } catch (Exception ex) {
                assistantPreferenceError = AssistantErrorText(ex);
            } finally {
                assistantPreferenceSaving = false;
                RenderAssistantMemoryOverview(assistantState.overview ?? new AssistantMemoryOverview());
                RenderAssistantMemorySettings();
                RenderAssistantMessages();
            }
        }
#endif
    }
}
