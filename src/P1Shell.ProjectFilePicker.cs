/*
 * Builds and runs a modal overlay, placed in the owner's window frame, that lets the user choose
 * project files for the assistant draft. The layout has a header with a close button, a body with
 * a project rail (search plus list) and a file area (search, count line, list, empty state), and a
 * footer with a selected-files toggle, summary, error line, cancel and add buttons. Each scope key
 * has its own Filter in a dictionary, which keeps that scope's search text and scroll offset
 * across catalog swaps and scope changes. The owner drives the life cycle: Open adds the overlay,
 * SetCatalog replaces the data from a snapshot, BeginRead, EndRead and LoadFailed track a load,
 * and Close cancels the lifetime token and removes the overlay.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using Misavex.Cloud;

namespace Misavex {
    public sealed partial class P1Shell {
        sealed partial class ProjectFilePicker {
            /// <summary>
            /// Files the user has picked, exposed to the enclosing shell.
            /// </summary>
            internal readonly List<ProjectFileSelection> Selected = new List<ProjectFileSelection>();
            /// <summary>
            /// Cancelled and then disposed in Close, so Close must run only once and the token
            /// cannot be used after it.
            /// </summary>
            readonly CancellationTokenSource lifetime = new CancellationTokenSource();
            /// <summary>
            /// One Filter per scope key, created lazily by CurrentFilter, so each project keeps its
            /// own query and scroll position.
            /// </summary>
            readonly Dictionary<string, Filter> filters = new Dictionary<string, Filter>();
            /// <summary>
            /// Emptied whenever SetCatalog installs a new catalog, so its entries never outlive the
            /// snapshot they came from.
            /// </summary>
            readonly Dictionary<string, Tuple<string, long>> availability = new Dictionary<string, Tuple<string, long>>();
            readonly List<FileRow> rows = new List<FileRow>();
            /// <summary>
            /// Builds the whole visual tree up front. The catalog starts with a null snapshot until
            /// SetCatalog supplies one.
            /// </summary>
            internal ProjectFilePicker(P1Shell owner, string account, string thread, string scope, string device) {
                this.owner = owner;
                Account = account; Thread = thread; Scope = scope; Device = device;
                // Records the draft's caret position and selection length as they are when the
                // picker is created.
                DraftSelectionStart = owner.assistantInput.SelectionStart;
                DraftSelectionLength = owner.assistantInput.SelectionLength;
                Catalog = new AssistantProjectFileCatalog(null, account);
                // Backdrop alpha 0x41 is 65 of 255, about 25% black over the window.
                overlay = new Grid { Background = new SolidColorBrush(Color.FromArgb(0x41, 0, 0, 0)) };
                // Tab and Ctrl+Tab both cycle inside the overlay, so keyboard focus stays within
                // the picker.
                KeyboardNavigation.SetTabNavigation(overlay, KeyboardNavigationMode.Cycle);
                KeyboardNavigation.SetControlTabNavigation(overlay, KeyboardNavigationMode.Cycle);
                AutomationProperties.SetName(overlay, UiText.T("选择项目资料"));
                var card = new Grid { ClipToBounds = true };
                // Card rows: the header sizes to content, the body fills the rest, and the footer
                // sizes to content.
                card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                card.RowDefinitions.Add(new RowDefinition());
                card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var header = TwoColumns(GridLength.Auto);
                header.MinHeight = 66; header.Margin = new Thickness(24, 0, 18, 0);
                var title = owner.AttachmentLabel(UiText.T("选择项目资料"), 18, true);
                title.VerticalAlignment = VerticalAlignment.Center; header.Children.Add(title);
                Button close = owner.AttachmentIconButton(UiText.T("关闭"), "M6 6l8 8M14 6l-8 8", 32, false);
                // TabIndex 90 puts the close button after every other control in the picker's tab
                // order, which uses indexes 0 to 7.
                close.TabIndex = 90; close.VerticalAlignment = VerticalAlignment.Center;
                close.Click += delegate { owner.CloseAssistantProjectFiles(true); };
                AddTo(header, close, 0, 1);
                Border head = new Border { BorderBrush = UiTheme.Brush("#DCE3EE"), BorderThickness = new Thickness(0, 0, 0, 1), Child = header };
                card.Children.Add(head); body = TwoColumns(new GridLength(1, GridUnitType.Star), new GridLength(190));
                // Body row 0 holds the full-width scope button and row 1 holds the rail and the
                // file area.
                body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                body.RowDefinitions.Add(new RowDefinition());
                AddTo(card, body, 1, 0);
                var projectPanel = new Grid { Margin = new Thickness(12, 16, 12, 12) };
                projectPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                projectPanel.RowDefinitions.Add(new RowDefinition());
                projectPanel.Children.Add(Search(UiText.T("搜索项目"), 1, out projectSearch));
                projectList = PickerList(UiText.T("项目列表"), 2, true);
                projectList.Margin = new Thickness(0, 10, 0, 0); AddTo(projectPanel, projectList, 1, 0);
                noProjects = owner.AttachmentLabel(UiText.T("没有找到匹配的项目"), 12, false);
                noProjects.Foreground = Muted;
                noProjects.Margin = new Thickness(6, 16, 0, 0);
                // Shares the list's grid cell, so it must not take hit tests; otherwise clicks
                // meant for the list underneath would be caught.
                noProjects.IsHitTestVisible = false;
                AddTo(projectPanel, noProjects, 1, 0);
                Border railInner = new Border { Child = projectPanel, Background = UiTheme.Brush("#F4F6FA"), BorderBrush = UiTheme.Brush("#DCE3EE"), BorderThickness = new Thickness(0, 0, 1, 0) };
                rail = railInner;
                AddTo(body, rail, 1, 0);
                // Spans both body columns in row 0 and toggles the rail through ToggleScope;
                // LayoutScope decides how it and the rail are shown in each layout.
                scopeButton = owner.AssistantButton("", delegate { ToggleScope(); }, false);
                scopeButton.Style = (Style)owner.Window.Resources["DetailAction"];
                scopeButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                scopeButton.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
                scopeButton.Margin = new Thickness(14, 10, 14, 0);
                scopeButton.MinHeight = 36;
                scopeButton.TabIndex = 0;
                scopeLabel = owner.AttachmentLabel("", 14, false);
                scopeLabel.TextWrapping = TextWrapping.NoWrap;
                scopeLabel.TextTrimming = TextTrimming.CharacterEllipsis;
                scopeLabel.VerticalAlignment = VerticalAlignment.Center;
                var scopeContent = TwoColumns(GridLength.Auto);
                scopeContent.Children.Add(scopeLabel);
                AddTo(scopeContent, AttachmentIcon("M5 8l5 5 5-5", 16, scopeButton, null), 0, 1);
                // Stretch replaces the earlier Left so the label column and the trailing icon
                // column spread across the full button width.
                scopeButton.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
                scopeButton.Content = scopeContent;
                Grid.SetColumnSpan(scopeButton, 2); body.Children.Add(scopeButton);
                var main = new Grid { Margin = new Thickness(18, 16, 18, 8), ClipToBounds = true };
                content = main;
                // File area rows: search box, count and update line, then the list, which takes
                // the remaining height.
                content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                content.RowDefinitions.Add(new RowDefinition());
                content.Children.Add(Search(UiText.T("搜索当前项目资料"), 3, out fileSearch));
                var meta = TwoColumns(GridLength.Auto);
                meta.Margin = new Thickness(0, 10, 10, 10);
                resultCount = owner.AttachmentLabel("", 12, false); resultCount.Foreground = Muted;
                resultCount.TextTrimming = TextTrimming.CharacterEllipsis; resultCount.TextWrapping = TextWrapping.NoWrap;
                meta.Children.Add(resultCount);
                updatedLabel = owner.AttachmentLabel(UiText.T("更新时间"), 12, false);
                updatedLabel.Foreground = Muted; updatedLabel.Margin = new Thickness(12, 0, 0, 0);
                AddTo(meta, updatedLabel, 0, 1); AddTo(content, meta, 1, 0);
                fileList = PickerList(UiText.T("资料列表"), 4, false); AddTo(content, fileList, 2, 0);
                empty = new StackPanel { Margin = new Thickness(12), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                emptyTitle = owner.AttachmentLabel("", 14, true);
                emptyTitle.TextAlignment = TextAlignment.Center; empty.Children.Add(emptyTitle);
                emptyHint = owner.AttachmentLabel("", 12, false); emptyHint.Foreground = Muted;
                emptyHint.TextAlignment = TextAlignment.Center;
                emptyHint.Margin = new Thickness(0, 5, 0, 6); empty.Children.Add(emptyHint);
                emptyAction = owner.AssistantButton("", delegate { EmptyAction(); }, false);
                emptyAction.TabIndex = 4; emptyAction.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                // The empty-state panel sits in the same cell as the file list and covers it when
                // shown.
                empty.Children.Add(emptyAction); AddTo(content, empty, 2, 0);
                AddTo(body, content, 1, 1);
                var footer = TwoColumns(GridLength.Auto);
                footer.MinHeight = 70; footer.Margin = new Thickness(24, 5, 20, 5);
                var footLeft = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
                selectedButton = owner.AssistantButton("", delegate { ToggleSelected(); }, false);
                selectedButton.Style = (Style)owner.Window.Resources["WindowTool"];
                selectedButton.Foreground = UiTheme.AccentInk;
                selectedButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                selectedButton.Padding = new Thickness(0); selectedButton.MinHeight = 24;
                selectedButton.TabIndex = 5; footLeft.Children.Add(selectedButton);
                summary = owner.AttachmentLabel("", 12, false); summary.Foreground = Muted; footLeft.Children.Add(summary);
                issue = owner.AttachmentLabel("", 12, false); issue.Foreground = UiTheme.Brush("#B22222");
                // Hidden until Report passes a non-empty message.
                issue.Visibility = Visibility.Collapsed; footLeft.Children.Add(issue); footer.Children.Add(footLeft);
                var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                Button cancel = owner.AssistantButton(UiText.T("取消"), delegate { owner.CloseAssistantProjectFiles(true); }, false);
                cancel.Style = (Style)owner.Window.Resources["DetailAction"]; cancel.TabIndex = 6; cancel.MinHeight = 36;
                actions.Children.Add(cancel);
                // Confirming does not close directly; it hands this picker back to the owner's
                // refresh with the flag set to true.
                addButton = owner.AssistantButton("", delegate { return owner.RefreshAssistantProjectFiles(this, true); }, true);
                addButton.TabIndex = 7; addButton.MinHeight = 36; actions.Children.Add(addButton);
                AddTo(footer, actions, 0, 1); AddTo(card, new Border { BorderBrush = UiTheme.Brush("#DCE3EE"), BorderThickness = new Thickness(0, 1, 0, 0), Child = footer }, 2, 0);
                // Caps the card at 820 by 560 with a 24 px margin; the overlay's SizeChanged
                // handler lowers these caps on small windows.
                surface = new Border { MaxWidth = 820, MaxHeight = 560, Margin = new Thickness(24), CornerRadius = new CornerRadius(12), Background = UiTheme.Brush("#FFFFFF"), BorderBrush = UiTheme.Brush("#DCE3EE"), BorderThickness = new Thickness(1), SnapsToDevicePixels = true, Child = card };
                overlay.Children.Add(surface);
                // Example: an overlay 900 wide and 600 high gets caps of 720 and 500; at 1000 by
                // 700 the caps return to 820 and 560.
                overlay.SizeChanged += delegate(object s, SizeChangedEventArgs e) { surface.MaxWidth = e.NewSize.Width < 960 ? 720 : 820; surface.MaxHeight = e.NewSize.Height < 610 ? 500 : 560; };
                // Below 680 px of card width the layout is compact. Leaving compact mode forces
                // scopeOpen false, so the rail is not left marked open in the wide layout.
                surface.SizeChanged += delegate(object s, SizeChangedEventArgs e) { compact = e.NewSize.Width < 680; if (!compact) { scopeOpen = false; } LayoutScope(); };
                overlay.PreviewKeyDown += delegate(object s, KeyEventArgs e) {
                    if (e.Key == Key.Escape) { e.Handled = true; owner.CloseAssistantProjectFiles(true); return; }
                    // Enter typed in either search box is swallowed so it does nothing instead of
                    // reaching other handlers.
                    if (e.Key == Key.Return && (projectSearch.IsKeyboardFocusWithin || fileSearch.IsKeyboardFocusWithin)) { e.Handled = true; }
                };
                // The updating flag skips rendering while RestoreFilter sets search text from
                // code.
                projectSearch.TextChanged += delegate(object s, TextChangedEventArgs e) { if (!updating) { RenderProjects(); } };
                // In the selected view the query is not stored, so searching there leaves the
                // scope's saved query intact; every edit re-renders from offset 0.
                fileSearch.TextChanged += delegate(object s, TextChangedEventArgs e) { if (updating) { return; } if (!selectedView) { CurrentFilter.Query = fileSearch.Text; } RenderFiles(0); };
                projectList.SelectionChanged += delegate(object s, SelectionChangedEventArgs e) {
                    // In the wide layout a selection change picks the scope at once. In compact
                    // mode it is ignored, and scope is picked by mouse-up or by Enter or Space
                    // instead.
                    if (updating || compact || projectList.SelectedItem == null) { return; }
                    ChooseScope((string)((ListBoxItem)projectList.SelectedItem).Tag); };
                // Click follows the item's full-width rectangle -- empty space after a row's label is not a dead gap.
                projectList.PreviewMouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) {
                    // Only the compact layout picks on mouse-up; the wide layout already reacted
                    // to SelectionChanged.
                    if (!compact) { return; }
                    ListBoxItem item = ItemsControl.ContainerFromElement(projectList, e.OriginalSource as System.Windows.DependencyObject) as ListBoxItem;
                    if (item == null) { return; }
                    e.Handled = true; ChooseScope((string)item.Tag); };
                projectList.PreviewKeyDown += delegate(object s, KeyEventArgs e) { ListBoxItem item = projectList.SelectedItem as ListBoxItem;
                    // Enter or Space on the focused project picks its scope in both layouts.
                    if (item != null && (e.Key == Key.Return || e.Key == Key.Space)) { e.Handled = true; ChooseScope((string)item.Tag); } };
                fileList.PreviewMouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) {
                    ListBoxItem item = ItemsControl.ContainerFromElement(fileList, e.OriginalSource as System.Windows.DependencyObject) as ListBoxItem;
                    if (item == null) { return; }
                    // Press handling is done by hand. Selection and focus move to the row, but
                    // only the first press toggles it. On a double click the second press has
                    // ClickCount 2, so the file is not toggled back.
                    e.Handled = true; fileList.SelectedItem = item; item.Focus();
                    if (e.ClickCount == 1) { ToggleFile((AssistantProjectFile)item.DataContext); }
                };
                fileList.PreviewKeyDown += delegate(object s, KeyEventArgs e) { ListBoxItem item = fileList.SelectedItem as ListBoxItem;
                    // Space toggles the file. Return is swallowed without toggling.
                    if (item != null && (e.Key == Key.Space || e.Key == Key.Return)) { e.Handled = true; if (e.Key == Key.Space) { ToggleFile((AssistantProjectFile)item.DataContext); } } };
            }
            internal void Open() {
                // Row 1 and z-index 1100 place the overlay in the frame's second row above the
                // window's other content.
                Grid.SetRow(overlay, 1); Panel.SetZIndex(overlay, 1100); owner.windowFrame.Children.Add(overlay);
                LayoutScope(); RenderProjects(); RenderFiles(0); UpdateFooter();
                if (SystemParameters.ClientAreaAnimation) {
                    // FillBehavior.Stop drops the animated value when the 140 ms fade ends, so
                    // opacity falls back to the element's own value.
                    surface.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop });
                }
                // Focus is deferred to Input priority so it runs after the overlay is in the tree
                // and has been laid out. The identity check skips it if this picker was closed or
                // replaced before the callback ran.
                overlay.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(delegate {
                    if (owner.assistantProjectPicker == this) { if (compact) { scopeButton.Focus(); } else { projectSearch.Focus(); } }
                }));
            }
            internal void Close() {
                lifetime.Cancel(); lifetime.Dispose();
                owner.windowFrame.Children.Remove(overlay);
            }
            /// <summary>
            /// Saves the old list's scroll offset before the swap. If the current project is
            /// missing from the new catalog, Scope falls back to the empty key. Then that scope's
            /// query is restored and files render at its saved offset.
            /// </summary>
            internal void SetCatalog(Misavex.Cloud.Snapshot snapshot, bool online) {
                SaveFilter();
                Snapshot = snapshot; this.online = online;
                Catalog = new AssistantProjectFileCatalog(snapshot, Account);
                availability.Clear();
                if (Scope != "" && !Catalog.Projects.Any(delegate(KeyValuePair<string, string> p) { return p.Key == Scope; })) { Scope = ""; }
                RestoreFilter(); RenderProjects(); LayoutScope(); RenderFiles(CurrentFilter.Offset);
            }
            /// <summary>
            /// Files re-render only when there is no snapshot yet or the empty state is showing, so
            /// a visible list is not rebuilt while a read is in flight. A non-adding read clears
            /// any earlier message.
            /// </summary>
            internal void BeginRead(bool adding) {
                Busy = true; loadError = false;
                Report(adding ? UiText.T("正在核对所选资料…") : null);
                if (Snapshot == null || empty.Visibility == Visibility.Visible) { RenderFiles(CurrentFilter.Offset); }
                UpdateFooter();
            }
            internal void EndRead() {
                Busy = false; UpdateFooter();
                // Re-renders only when the read left no snapshot and did not fail; LoadFailed does
                // its own render.
                if (Snapshot == null && !loadError) { RenderFiles(CurrentFilter.Offset); }
            }
            internal void LoadFailed() {
                // Clears the busy message, keeps the current scroll offset, and re-renders so the
                // file area can reflect the error.
                loadError = true; Report(null); SaveFilter();
                RenderFiles(CurrentFilter.Offset);
            }
            internal void DraftChanged() { UpdateRows(); UpdateFooter(); }
            internal void ChangedSelection() {
                // In the selected view the list is built from the selection, so it re-renders from
                // the top; otherwise only the existing rows' state needs refreshing.
                if (selectedView) { RenderFiles(0); } else { UpdateRows(); } UpdateFooter();
            }
            internal void Report(string message) {
                // A null or empty message hides the error line; any other text shows it.
                issue.Text = message ?? ""; issue.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
            }
            Filter CurrentFilter {
                // Looking up a scope for the first time adds a fresh Filter, so this getter never
                // returns null.
                get { Filter filter; if (!filters.TryGetValue(Scope, out filter)) { filters.Add(Scope, filter = new Filter()); } return filter; }
            }
            string ScopeTitle {
                // FirstOrDefault on a KeyValuePair returns a default pair with a null Value when
                // nothing matches, which selects the fallback label. This covers the empty scope
                // key.
                get { KeyValuePair<string, string> project = Catalog.Projects.FirstOrDefault(delegate(KeyValuePair<string, string> p) { return p.Key == Scope; }); return project.Value ?? UiText.T("全部项目"); }
            }
            void SaveFilter() {
                // The selected view's list does not belong to the scope, so its scroll position
                // must not overwrite the scope's saved offset.
                if (selectedView) { return; }
                ScrollViewer viewer = FindScroll(fileList);
                if (viewer != null) { CurrentFilter.Offset = viewer.VerticalOffset; }
            }
            void RestoreFilter() {
                // Setting updating around the assignment stops the TextChanged handler from
                // writing the text back or rendering; callers render afterwards.
                updating = true; fileSearch.Text = CurrentFilter.Query; updating = false;
            }
        }
    }
}
