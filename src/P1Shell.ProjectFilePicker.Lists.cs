/*
 * Builds and refreshes the picker's lists: a project list that sets the scope, a file list for
 * that scope or for the current selection, and the footer counts. Scope and view changes save the
 * current filter, switch state, restore a filter, lay out again, and re-render files at a stored
 * scroll offset. File rows cache availability per asset id. UpdateRows recomputes each row's
 * check, text and enabled state from Selected and from the attachments already in the input box.
 * Selection is capped at three files, counting those attachments. Static helpers build the search
 * boxes, the list boxes, their code-built row template and size text.
 */
namespace Misavex
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net.Http;
    using System.Security.Cryptography;
    using System.Web.Script.Serialization;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Media.TextFormatting;
    using System.Windows.Threading;

    public sealed partial class P1Shell
    {
        private sealed partial class ProjectFilePicker
        {
            /// <summary>
            /// Saved per-filter state. Offset is the scroll offset that ChooseScope and
            /// ToggleSelected pass to RenderFiles through CurrentFilter. Query starts empty rather
            /// than null.
            /// </summary>
            private sealed class Filter
            {
                internal double Offset;
                internal string Query = "";
            }

            /// <summary>
            /// Ties one file to its list item and controls, so UpdateRows can restyle rows in place
            /// without rebuilding the list. Reason is the text that AvailablePath reported for the
            /// file, and ToggleFile refuses any row whose Reason is non-null. Metadata is the
            /// fallback info line shown when no status message applies.
            /// </summary>
            private sealed class FileRow
            {
                internal readonly AssistantProjectFile File;
                internal readonly string Reason;
                internal readonly string Metadata;
                internal readonly ListBoxItem Item;
                internal readonly CheckBox Check;
                internal readonly TextBlock Info;
                internal FileRow(AssistantProjectFile file, string reason, string metadata, ListBoxItem item, CheckBox check, TextBlock info)
                {
                    File = file; Reason = reason; Metadata = metadata; Item = item; Check = check; Info = info;
                }
            }

            /// <summary>
            /// In compact mode the rail column gets width 0, and rail and content both span two
            /// columns, so they overlap and scopeOpen decides which one shows. In wide mode the
            /// rail column is 168 when the surface is narrower than 760, otherwise 190; a 700-wide
            /// surface gets 168. The scope button exists only in compact mode.
            /// </summary>
            private void LayoutScope()
            {
                body.ColumnDefinitions[0].Width = new GridLength(compact ? 0 : surface.ActualWidth < 760 ? 168 : 190);
                Grid.SetColumnSpan(rail, compact ? 2 : 1);
                Grid.SetColumnSpan(content, compact ? 2 : 1);
                Grid.SetColumn(content, compact ? 0 : 1);
                scopeButton.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
                // Wide mode shows both panes no matter what scopeOpen holds. Compact mode shows
                // the rail only while it is open and hides content at that time.
                rail.Visibility = !compact || scopeOpen ? Visibility.Visible : Visibility.Collapsed;
                content.Visibility = compact && scopeOpen ? Visibility.Collapsed : Visibility.Visible;
                scopeLabel.Text = ScopeTitle;
                scopeLabel.ToolTip = ScopeTitle;
                AutomationProperties.SetName(scopeButton, UiText.T("选择项目") + " · " + ScopeTitle);
            }

            /// <summary>
            /// Focus follows whichever pane the toggle has just revealed.
            /// </summary>
            private void ToggleScope()
            {
                scopeOpen = !scopeOpen;
                LayoutScope();
                if (scopeOpen) projectSearch.Focus(); else fileSearch.Focus();
            }

            /// <summary>
            /// SaveFilter runs while Scope still holds the old value, and RestoreFilter runs after
            /// it holds the new one. Reordering these calls changes which scope each of them sees.
            /// </summary>
            private void ChooseScope(string scope)
            {
                SaveFilter();
                Scope = scope;
                scopeOpen = false;
                selectedView = false;
                // ToggleSelected disables search in selected view, so choosing a scope, which
                // leaves that view, has to enable it again.
                fileSearch.IsEnabled = true;
                Report(null);
                RestoreFilter();
                LayoutScope();
                RenderFiles(CurrentFilter.Offset);
                UpdateFooter();
                // In compact mode the rail was covering the content, so focus returns to the file
                // search once the rail closes.
                if (compact) fileSearch.Focus();
            }

            private void ToggleSelected()
            {
                // The filter is saved before the view flips, so returning from selected view can
                // restore the earlier search and offset.
                SaveFilter();
                selectedView = !selectedView;
                scopeOpen = false;
                fileSearch.IsEnabled = !selectedView;
                if (selectedView)
                {
                    // updating stays true while the search text is cleared, the same flag
                    // RenderProjects raises while it rebuilds its list.
                    updating = true;
                    fileSearch.Text = "";
                    updating = false;
                }
                else RestoreFilter();
                LayoutScope();
                // Selected view always opens at the top. Leaving it goes back to the saved offset.
                RenderFiles(selectedView ? 0 : CurrentFilter.Offset);
                UpdateFooter();
            }

            private void RenderProjects()
            {
                updating = true;
                projectList.Items.Clear();
                // An entry with key "" is put before the catalog projects. Scope "" is the
                // all-projects scope that AddRow checks when it decides to show the source label.
                var projects = new[] { new KeyValuePair<string, string>("", UiText.T("全部项目")) }.Concat(Catalog.Projects);
                string query = projectSearch.Text.Trim();
                // The filter matches display names, not keys. If a query hides every entry, the
                // all-projects one included, the list is empty and noProjects becomes visible.
                foreach (var project in projects.Where(p => AssistantProjectFile.Contains(p.Value, query)))
                {
                    var label = owner.AttachmentLabel(project.Value, 14, false);
                    label.TextTrimming = TextTrimming.CharacterEllipsis;
                    label.TextWrapping = TextWrapping.NoWrap;
                    label.VerticalAlignment = VerticalAlignment.Center;
                    label.Margin = new Thickness(10, 0, 6, 0);
                    var item = new ListBoxItem { Content = label, Tag = project.Key, MinHeight = 40, ToolTip = project.Value };
                    // The label foreground is bound to the item foreground, so the project
                    // template's selected trigger, which sets the accent foreground, reaches the
                    // text.
                    label.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { Source = item });
                    AutomationProperties.SetName(item, project.Value);
                    projectList.Items.Add(item);
                    // The entry whose key equals the current Scope is selected, which highlights
                    // it through the IsSelected trigger in RowStyle.
                    if (project.Key == Scope) projectList.SelectedItem = item;
                }

                noProjects.Visibility = projectList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                updating = false;
            }

            private void RenderFiles(double offset)
            {
                // Rows are rebuilt from scratch on every render, so rows and fileList.Items always
                // match one for one, in the same order.
                rows.Clear();
                fileList.Items.Clear();
                AssistantProjectFile[] files = selectedView
                    ? Selected.Select(s => s.File).ToArray()
                    : Catalog.Files.Where(f => f.InProject(Scope) && f.Matches(fileSearch.Text.Trim())).ToArray();
                resultCount.Text = selectedView ? UiText.F("已选 {0} 项", Selected.Count) : UiText.F("{0} · {1} 项资料", ScopeTitle, files.Length);
                updatedLabel.Visibility = files.Length > 0 && !loadError ? Visibility.Visible : Visibility.Collapsed;
                // A load error hides the list even when files exist.
                bool hasRows = files.Length > 0 && !loadError;
                empty.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;
                fileList.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
                if (!hasRows)
                {
                    bool filtered = !selectedView && !string.IsNullOrWhiteSpace(fileSearch.Text);
                    // The empty-state title is picked in priority order: load error, then reading
                    // with no snapshot yet, then an empty selection, then a search with no match,
                    // and only then an empty project.
                    emptyTitle.Text = UiText.T(loadError ? "暂时无法加载项目资料" : Busy && Snapshot == null ? "正在读取项目资料…" : selectedView ? "还没有选择资料" : filtered ? "没有找到匹配的资料" : "这个项目还没有资料");
                    emptyHint.Text = !loadError && !filtered && !selectedView && !Busy ? UiText.T("可切换项目，或返回加号菜单上传本机文件。") : "";
                    // The action button appears only when it can do something: retry after a load
                    // error, or clear an active search. EmptyAction picks between these in the
                    // same way.
                    emptyAction.Visibility = loadError || filtered ? Visibility.Visible : Visibility.Collapsed;
                    SetButtonText(emptyAction, UiText.T(loadError ? "重试" : "清除搜索"));
                    return;
                }

                foreach (AssistantProjectFile file in files) AddRow(file);
                UpdateRows();
                // The scroll restore is deferred to Loaded priority so the new items are laid out
                // first. It is dropped if the owner has since replaced this picker.
                overlay.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() =>
                {
                    if (owner.assistantProjectPicker != this) return;
                    var scroll = FindScroll(fileList);
                    if (scroll != null) scroll.ScrollToVerticalOffset(offset);
                }));
            }

            private void AddRow(AssistantProjectFile file)
            {
                Tuple<string, long> availability;
                // Availability is computed once per asset id and then read from this.availability.
                // The local variable of the same name only holds the cached reason and size for
                // this row.
                if (!this.availability.TryGetValue(file.Asset.Id, out availability))
                {
                    string reason; long size;
                    file.AvailablePath(Device, online, owner.store.AssetPath, out reason, out size);
                    this.availability.Add(file.Asset.Id, availability = Tuple.Create(reason, size));
                }

                var grid = TwoColumns(GridLength.Auto);
                grid.MinHeight = 64;
                grid.Margin = new Thickness(14, 0, 10, 0);
                var left = new Grid();
                left.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
                left.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
                left.ColumnDefinitions.Add(new ColumnDefinition());
                // The checkbox ignores hits and focus, so clicks and keys act on the list item,
                // and the state it shows is set only by UpdateRows.
                var check = new CheckBox { IsHitTestVisible = false, Focusable = false, VerticalAlignment = VerticalAlignment.Center };
                left.Children.Add(check);
                var icon = AssistantAttachmentFileIcon(file.Name, 21);
                icon.HorizontalAlignment = HorizontalAlignment.Left;
                AddTo(left, icon, 0, 1);
                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var name = owner.AttachmentLabel(file.Name, 14, false);
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                name.TextWrapping = TextWrapping.NoWrap;
                text.Children.Add(name);
                var info = owner.AttachmentLabel("", 12, false);
                info.Foreground = Muted;
                info.TextTrimming = TextTrimming.CharacterEllipsis;
                info.TextWrapping = TextWrapping.NoWrap;
                text.Children.Add(info);
                AddTo(left, text, 0, 2);
                grid.Children.Add(left);

                string date = "";
                // A default Updated value leaves the date column blank. Otherwise the date reads
                // today, yesterday, or MM/dd in the UI culture; a file updated the day before
                // WorkTime.Now shows the yesterday label.
                if (file.Updated != default(DateTimeOffset))
                {
                    var local = WorkTime.Local(file.Updated.ToString("o")).Date;
                    date = local == WorkTime.Now.Date ? UiText.T("今天") : local == WorkTime.Now.Date.AddDays(-1) ? UiText.T("昨天") : local.ToString("MM/dd", UiText.Culture);
                }
                var time = owner.AttachmentLabel(date, 12, false);
                time.Foreground = Muted;
                time.VerticalAlignment = VerticalAlignment.Center;
                time.Margin = new Thickness(12, 0, 0, 0);
                AddTo(grid, time, 0, 1);

                var outer = new Border { Child = grid, BorderBrush = UiTheme.Brush("#DCE3EE"), BorderThickness = new Thickness(0, 0, 0, 1) };
                var item = new ListBoxItem { DataContext = file, Content = outer };
                // The type tag is the text after the last dot, upper-cased, when it is 1 to 8
                // letters or digits. "report.pdf" gives PDF and "a.tar.gz" gives GZ. "README",
                // "name." and "x.b c" fall back to the generic file label.
                int dot = file.Name.LastIndexOf('.');
                string extension = dot >= 0 ? file.Name.Substring(dot + 1) : null;
                string type = extension != null && extension.Length > 0 && extension.Length <= 8 && !extension.Any(c => !char.IsLetterOrDigit(c)) ? extension.ToUpperInvariant() : UiText.T("文件");
                string meta = type;
                if (availability.Item2 > 0) meta += " · " + FormatSize(availability.Item2);
                // The source label is added only where files from several projects can be mixed:
                // the all-projects scope and selected view. A full tag might read "PDF · 2 MB · "
                // followed by the source.
                if (Scope == "" || selectedView) meta += " · " + file.SourceLabel("");
                rows.Add(new FileRow(file, availability.Item1, meta, item, check, info));
                fileList.Items.Add(item);
            }

            private void UpdateRows()
            {
                var current = owner.CurrentAssistantAttachments();
                foreach (FileRow row in rows)
                {
                    // Selection identity is the asset id. sameSelection flags unselected rows
                    // whose content matches a file that is already selected.
                    bool selected = Selected.Any(s => s.File.Asset.Id == row.File.Asset.Id);
                    bool inInput = P1Shell.ProjectFileAlreadyAttached(row.File, current);
                    bool sameSelection = !selected && Selected.Any(s => P1Shell.SameProjectContent(row.File, s.File));
                    // Status text is picked by priority: already in the input box, then same
                    // content already selected, then the availability reason.
                    string message = inInput ? UiText.T("已添加到输入框") : sameSelection ? UiText.T("已选相同内容的资料") : UiText.T(row.Reason);
                    row.Check.IsChecked = selected;
                    // A selected row stays enabled even when it has a message, so the user can
                    // always unselect it.
                    row.Check.IsEnabled = message == null || selected;
                    // The "checked" Tag drives the file-list selection trigger in RowStyle,
                    // because file rows do not use ListBox selection.
                    row.Item.Tag = selected ? "checked" : null;
                    row.Info.Text = message ?? row.Metadata;
                    row.Item.ToolTip = row.File.Name + "\n" + row.Info.Text;
                    AutomationProperties.SetName(row.Item, row.File.Name + " · " + row.Info.Text + (selected ? UiText.T(" · 已选") : ""));
                }
            }

            private void ToggleFile(AssistantProjectFile file)
            {
                // While a load is running or has failed, no toggles are accepted, including
                // removals.
                if (Busy || loadError) return;
                int index = Selected.FindIndex(s => s.File.Asset.Id == file.Asset.Id);
                if (index >= 0)
                {
                    Selected.RemoveAt(index);
                    Report(null);
                    ChangedSelection();
                    if (selectedView) selectedButton.Focus();
                    return;
                }

                var current = owner.CurrentAssistantAttachments();
                FileRow row = rows.FirstOrDefault(r => r.File.Asset.Id == file.Asset.Id);
                // Adding requires a row in the current render with no unavailability reason. The
                // file must also not be in the input already, and no selected file may have the
                // same content.
                if (row == null || row.Reason != null || P1Shell.ProjectFileAlreadyAttached(file, current) || Selected.Any(s => P1Shell.SameProjectContent(file, s.File))) return;
                // The cap counts attachments already in the input. With 2 attached and 1 selected,
                // 2 + 1 = 3 meets the cap and the add is refused with a message.
                if (current.Count + Selected.Count >= 3) { Report(UiText.F("最多添加 {0} 个文件，请先取消一项。", 3)); return; }
                // The selection records the Scope that was active when the file was picked.
                Selected.Add(new ProjectFileSelection(file, Scope));
                Report(null);
                ChangedSelection();
            }

            private void EmptyAction()
            {
                if (loadError) owner.RefreshAssistantProjectFiles(this, false);
                else { fileSearch.Clear(); fileSearch.Focus(); }
            }
            private void UpdateFooter()
            {
                int count = Selected.Count;
                SetButtonText(selectedButton, selectedView ? UiText.T("返回资料") : UiText.F("查看已选（{0}）", count));
                // The selected-view button stays enabled while that view is open, so the user can
                // leave it even after unselecting everything.
                selectedButton.IsEnabled = count > 0 || selectedView;
                SetButtonText(addButton, UiText.F("添加（{0}）", count));
                addButton.IsEnabled = count > 0 && !Busy && !loadError;
                summary.Text = UiText.F("输入框已有 {0} 项，每条消息最多 {1} 个文件", owner.CurrentAssistantAttachments().Count, 3);
            }

            private FrameworkElement Search(string label, int tab, out TextBox field)
            {
                // The left padding of 32 leaves room for the search icon placed at margin 12.
                // MaxLength limits queries to 150 characters.
                var box = new TextBox { MinHeight = 36, Padding = new Thickness(32, 4, 8, 4), TabIndex = tab, VerticalContentAlignment = VerticalAlignment.Center, MaxLength = 150, Background = UiTheme.Brush("#F4F6FA") };
                AutomationProperties.SetName(box, label);
                var root = new Grid();
                root.Children.Add(box);
                var icon = AttachmentIcon("M9 3a6 6 0 1 0 0 12a6 6 0 0 0 0-12M13.5 13.5l4 4", 16, null, Muted);
                icon.HorizontalAlignment = HorizontalAlignment.Left;
                icon.Margin = new Thickness(12, 0, 0, 0);
                root.Children.Add(icon);
                // The hint is a placeholder laid over the box. It is not hit-testable, so clicks
                // reach the box, and it shows only while the text is empty.
                var hint = owner.AttachmentLabel(label, 12, false);
                hint.Foreground = Muted;
                hint.VerticalAlignment = VerticalAlignment.Center;
                hint.Margin = new Thickness(33, 0, 6, 0);
                hint.TextTrimming = TextTrimming.CharacterEllipsis;
                hint.TextWrapping = TextWrapping.NoWrap;
                hint.IsHitTestVisible = false;
                root.Children.Add(hint);
                box.TextChanged += delegate { hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; };
                field = box;
                return root;
            }

            private static ListBox PickerList(string label, int tab, bool projects)
            {
                var list = new ListBox { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), TabIndex = tab, Foreground = UiTheme.Brush("#233047"), ItemContainerStyle = RowStyle(projects) };
                ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
                ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Auto);
                // With content scrolling off, the ScrollViewer scrolls by pixels, so the offsets
                // that RenderFiles restores are pixel offsets rather than item indexes.
                ScrollViewer.SetCanContentScroll(list, false);
                // Tab enters the list once, and arrow keys move between the rows inside it.
                KeyboardNavigation.SetTabNavigation(list, KeyboardNavigationMode.Once);
                AutomationProperties.SetName(list, label);
                return list;
            }

            /// <summary>
            /// Project lists mark selection through IsSelected, with rounded corners and an accent
            /// foreground. File lists mark it through Tag "checked", which UpdateRows sets. The
            /// focus visual is removed, and a focus border trigger takes its place.
            /// </summary>
            private static Style RowStyle(bool projects)
            {
                var result = new Style(typeof(ListBoxItem));
                result.Setters.Add(new Setter(Control.ForegroundProperty, UiTheme.Brush("#35435A")));
                var border = new FrameworkElementFactory(typeof(Border), "rowBorder");
                border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                border.SetValue(Border.BorderBrushProperty, Brushes.Transparent);
                border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
                if (projects) border.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
                var content = new FrameworkElementFactory(typeof(ContentPresenter));
                content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
                content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
                border.AppendChild(content);
                var template = new ControlTemplate(typeof(ListBoxItem)) { VisualTree = border };
                var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                hover.Setters.Add(new Setter(Border.BackgroundProperty, UiTheme.Brush("#F4F6FA"), "rowBorder"));
                template.Triggers.Add(hover);
                // This trigger is added after the hover trigger, and later template triggers win
                // on the same property, so the selected background overrides the hover background.
                var selected = new Trigger { Property = projects ? ListBoxItem.IsSelectedProperty : FrameworkElement.TagProperty, Value = projects ? (object)true : "checked" };
                selected.Setters.Add(new Setter(Border.BackgroundProperty, UiTheme.Brush("#E8EFFF"), "rowBorder"));
                if (projects) selected.Setters.Add(new Setter(Control.ForegroundProperty, UiTheme.AccentInk));
                template.Triggers.Add(selected);
                var focused = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
                focused.Setters.Add(new Setter(Border.BorderBrushProperty, UiTheme.Brush("#3467E8"), "rowBorder"));
                template.Triggers.Add(focused);
                result.Setters.Add(new Setter(Control.TemplateProperty, template));
                result.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
                return result;
            }

            private static void SetButtonText(Button button, string label)
            {
                // When the content is already a TextBlock, only its text is replaced, so that
                // block's own settings stay. The automation name is updated on every call.
                if (button.Content is TextBlock text) text.Text = label; else button.Content = label;
                AutomationProperties.SetName(button, label);
            }

            private static Grid TwoColumns(GridLength right, GridLength? left = null)
            {
                var result = new Grid();
                // The left column fills the remaining space unless a width is given.
                result.ColumnDefinitions.Add(new ColumnDefinition { Width = left ?? new GridLength(1, GridUnitType.Star) });
                result.ColumnDefinitions.Add(new ColumnDefinition { Width = right });
                return result;
            }

            private static void AddTo(Grid grid, UIElement element, int row, int column)
            {
                Grid.SetRow(element, row);
                Grid.SetColumn(element, column);
                grid.Children.Add(element);
            }

            private static string FormatSize(long size)
            {
                // Values below 1024 are shown in bytes, so 512 gives "512 B". Kilobytes are
                // rounded to whole numbers, so 2048 gives "2 KB". Megabytes keep one optional
                // decimal, so 1572864 gives "1.5 MB".
                if (size < 1024) return size.ToString("N0", UiText.Culture) + " B";
                if (size < 1024 * 1024) return (size / 1024.0).ToString("0", UiText.Culture) + " KB";
                return (size / 1048576.0).ToString("0.#", UiText.Culture) + " MB";
            }
        }
    }
}
