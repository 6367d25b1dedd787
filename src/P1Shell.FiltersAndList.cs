/*
 * Builds the shell's filter bar and list pane for whichever page `view` names, and sizes the three
 * body columns around list and detail. BuildFilters sets the chrome, heading and new-button text.
 * It moves the shared query box into a fresh search row and adds page-specific pickers; their
 * handlers write into `view` and call RenderList. RenderList clears `list` and refills it from
 * tasks, people, matters or stored reminders through AddRow, TaskRow, Group and EmptyRow, keeping
 * only rows whose text passes Match. RenderList sets the `refreshing` flag while it rebuilds, and
 * the date pickers' handlers ignore changes raised while that flag is set.
 */
using System;
using System.Linq;
namespace Misavex {
    public sealed partial class P1Shell {
        private void BuildFilters() {
            CalendarViewHeading();
            // The margin is reset before any early return, so every renderer that takes over
            // starts from a zero-margin query box.
            query.Margin = new System.Windows.Thickness(0, 0, 0, 0);
            // The assistant, following and account renderers are tried in turn; when one returns
            // true it owns the chrome, and nothing below changes the visibility of filters, body
            // or the new button.
            if (RenderAssistantChrome()) {
                return;
            }

            if (RenderFollowingChrome()) {
                return;
            }

            // RenderAccountPage may be null; the null-conditional then yields null, which is not
            // equal to true, so building continues.
            if (RenderAccountPage?.Invoke() == true) {
                return;
            }

            filters.Visibility = System.Windows.Visibility.Visible;
            body.Visibility = System.Windows.Visibility.Visible;
            newButton.Visibility = System.Windows.Visibility.Visible;
            quickBar.Visibility = view.Page == "today" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            subtitle.Visibility = view.Page == "today" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // The filter bar is rebuilt from scratch on every call, so old pickers and handlers
            // are dropped rather than duplicated.
            filters.Children.Clear();
            // One query control serves both uses; the search page widens it to 300 and relabels it
            // for accessibility and tooltip as a global search.
            query.Width = view.Page == "search" ? 300 : 208;
            System.Windows.Automation.AutomationProperties.SetName(query, view.Page == "search" ? UiText.T("全局搜索关键词") : UiText.T("搜索当前列表"));
            query.ToolTip = view.Page == "search" ? UiText.T("搜索所有已保存记录，Ctrl+K") : UiText.T("搜索当前列表");
            heading.Text = view.Page == "today"
                ? view.Day == WorkTime.Now.Date ? TodayGreeting() : UiText.T("查看日期")
                : view.Page == "person" ? UiText.T("人员")
                : view.Page == "matter" ? UiText.T("事项")
                : view.Page == "reminder" ? UiText.T("提醒中心")
                : view.Page == "unplanned" ? UiText.T("未安排")
                : view.Page == "completed" ? "已完成"
                : view.Page == "cancelled" ? "已取消" : UiText.T("全部待办");
            subtitle.Text = view.Page == "today" ? view.Day.ToString(UiText.DatePattern("yyyy年M月d日 dddd"), UiText.Culture) : "";
            newButton.Content = view.Page == "person" ? UiText.T("新建人员") : view.Page == "matter" ? UiText.T("新建事项") : UiText.T("新建待办");
            // Calendar pages keep the visibility set above but return before the wrap panel is
            // built, leaving the filter area to BuildCalendarHeader.
            if (IsCalendarPage) {
                newButton.Content = UiText.T("新建");
                BuildCalendarHeader();
                return;
            }

            var line = new System.Windows.Controls.WrapPanel {
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            filters.Children.Add(line);
            // The query box still sits inside the previous build's search panel after filters were
            // cleared. A WPF element can have only one logical parent, so it must be detached
            // before it is added to the new panel.
            ParentExtensions.RemoveChild(query.Parent, query);
            var search = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 0, 12, 8) };
            search.Children.Add(new System.Windows.Controls.TextBlock { Text = UiText.T("搜索"), Foreground = Muted, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 8, 0) });
            search.Children.Add(query);
            line.Children.Add(search);
            // The search, project/meeting and asset/finance pages build their own controls and
            // return, so they never get the shared clear-filters button.
            if (view.Page == "search") { SearchFilters(line); return; }
            if (view.Page == "project" || view.Page == "meeting") {
                ProjectMeetingFilters(line);
                return;
            }

            if (view.Page == "asset" || view.Page == "finance") {
                AssetFinanceFilters(line);
                return;
            }

            if (view.Page == "today") {
                var date = new System.Windows.Controls.DatePicker { SelectedDate = view.Day, Width = 164, Margin = new System.Windows.Thickness(0, 0, 8, 8) };
                System.Windows.Automation.AutomationProperties.SetName(date, UiText.T("查看日期"));
                // The button only moves the picker's date; the resulting SelectedDateChanged event
                // does the real update. It is disabled while the viewed day is already today.
                var today = Btn(UiText.T("回到今天"), () => { date.SelectedDate = WorkTime.Now.Date; }, false);
                today.Height = 40;
                today.Margin = new System.Windows.Thickness(0, 0, 0, 8);
                today.IsEnabled = view.Day != WorkTime.Now.Date;
                date.SelectedDateChanged += (sender, args) => {
                    // Changes raised during a list rebuild are ignored, and clearing the picker
                    // leaves the viewed day unchanged.
                    if (refreshing || !date.SelectedDate.HasValue) return;
                    view.Day = date.SelectedDate.Value;
                    // FollowToday is true only when the picked day equals today's date.
                    view.FollowToday = view.Day == WorkTime.Now.Date;
                    // The bar itself is not rebuilt here, so heading, subtitle and the today
                    // button are recomputed with the same rules used when it was built, and then
                    // the list and detail are redrawn.
                    Safe(() => {
                        heading.Text = view.FollowToday ? TodayGreeting() : UiText.T("查看日期");
                        subtitle.Text = view.Day.ToString(UiText.DatePattern("yyyy年M月d日 dddd"), UiText.Culture);
                        today.IsEnabled = !view.FollowToday;
                        RenderList();
                        RenderDetail();
                    });
                };
                line.Children.Add(date);
                line.Children.Add(today);
            }
            else if (view.Page == "reminder") { ReminderFilters(line); }
            else if (view.Page == "person") { }
            else {
                if (view.Page == "matter" || view.Page == "task") {
                    var states = view.Page == "matter"
                    ? new[] { "当前", "已完成", "全部历史" }
                    : new[] { "当前", "我的", "待处理", "进行中", "等待中", "已完成", "已取消", "全部历史" };
                    line.Children.Add(Choice(UiText.T("状态筛选"), states.Select(s => K(s, UiText.T(s))), view.State, s => { view.State = s; RenderList(); }, false));
                }
                // The leading empty key stands for all owners, and the handler maps it back to
                // null so the owner filter is switched off.
                line.Children.Add(Choice(UiText.T("负责人筛选"), new[] { K("", UiText.T("全部负责人")) }.Concat(people.Select(p => K(p.Id, p.Display))), view.Owner ?? "", s => { view.Owner = s == "" ? null : s; RenderList(); }, true));
                line.Children.Add(Choice(UiText.T("项目筛选"), ProjectChoices(UiText.T("全部项目")), view.Project ?? "", s => { view.Project = Null(s); RenderList(); }, false));
                // Waiting-person, matter and plan-date filters appear on every remaining page
                // except matter.
                if (view.Page != "matter") {
                    line.Children.Add(Choice(UiText.T("等待对象筛选"), new[] { K("", UiText.T("全部等待对象")) }.Concat(people.Select(p => K(p.Id, p.Display))), view.Waiting ?? "", s => { view.Waiting = s == "" ? null : s; RenderList(); }, true));
                    line.Children.Add(Choice(UiText.T("事项筛选"), new[] { K("", UiText.T("全部事项")) }.Concat(matters.Select(m => K(m.Id, m.Title))), view.Matter ?? "", s => { view.Matter = s == "" ? null : s; RenderList(); }, false));
                    var date = new System.Windows.Controls.DatePicker { Width = 164, Margin = new System.Windows.Thickness(0, 0, 8, 8), ToolTip = UiText.T("筛选计划日期") };
                    System.Windows.Automation.AutomationProperties.SetName(date, UiText.T("计划日期筛选"));
                    // view.Plan is stored as the string that WorkTime.Date produces in the handler
                    // below, and it is parsed back here to preselect the picker.
                    if (view.Plan != null) date.SelectedDate = DateTime.Parse(view.Plan);
                    // Clearing the picker sets Plan to null, which removes the plan-date condition
                    // from the task query.
                    date.SelectedDateChanged += (sender, args) => { if (refreshing) return; view.Plan = date.SelectedDate.HasValue ? WorkTime.Date(date.SelectedDate.Value) : null; RenderList(); };
                    line.Children.Add(date);
                }
                // The state is reset to the page's own default, as Navigate sets it: "已完成" on
                // completed, "已取消" on cancelled, "全部历史" on task, otherwise "当前". A full
                // Refresh follows rather than only RenderList.
                line.Children.Add(Btn(UiText.T("清空筛选"), () => { view.State = view.Page == "completed" ? "已完成" : view.Page == "cancelled" ? "已取消" : view.Page == "task" ? "全部历史" : "当前"; view.Owner = view.Waiting = view.Matter = view.Project = view.Plan = null; view.Query = ""; Refresh(); }, false));
            }
        }
        /// <summary>
        /// A blank query matches everything. Otherwise the trimmed query must occur as a
        /// case-insensitive ordinal substring; for example, " budget " matches "Q3 Budget review".
        /// Null text counts as empty, so it matches only a blank query.
        /// </summary>
        private bool Match(string text) { return string.IsNullOrWhiteSpace(view.Query) || (text ?? "").IndexOf(view.Query.Trim(), StringComparison.OrdinalIgnoreCase) >= 0; }
        /// <summary>
        /// The Row is kept in the item's Tag for code that reads the selection. The note is shown
        /// only when present, and its height is capped at 50.
        /// </summary>
        private void AddRow(Row r) {
            var panel = new System.Windows.Controls.StackPanel();
            panel.Children.Add(Txt(r.Title, 14, true));
            var meta = Txt(r.Meta, 12, false);
            meta.Foreground = Muted;
            panel.Children.Add(meta);
            if (!string.IsNullOrEmpty(r.Note)) {
                var note = Txt(r.Note, 12, false);
                note.MaxHeight = 50;
                panel.Children.Add(note);
            }

            var item = new System.Windows.Controls.ListBoxItem { Tag = r, Content = panel, FontFamily = Window.FontFamily, Foreground = Window.Foreground };
            System.Windows.Automation.AutomationProperties.SetName(item, r.Title);
            list.Items.Add(item);
            // The highlight is restored after a rebuild only when both Id and Kind match, so a
            // person and a task that share an id do not both light up.
            if (view.Id == r.Id && view.Kind == r.Kind) list.SelectedItem = item;
        }
        /// <summary>
        /// Waiting tasks show their follow-up label as the note. Other tasks show the plan or the
        /// unplanned text, then any due date and time, then an overdue marker when IsOverdue holds
        /// at WorkTime.Now.
        /// </summary>
        private void TaskRow(Todo t) { AddRow(new Row { Kind = "task", Id = t.Id, Title = t.Title, Meta = UiText.T(t.StatusLabel) + " · " + P(t.Owner) + " · " + M(t.MatterId), Note = t.Status == "waiting" ? FollowLabel(t) : (t.Planned == null ? UiText.T("未设计划") : UiText.T("计划 ") + t.Planned + " " + t.PlannedRange) + (t.Due == null ? "" : UiText.T(" · 截止 ") + t.Due + " " + t.DueTime) + (t.IsOverdue(WorkTime.Now) ? UiText.T(" · 已逾期") : "") }); }
        /// <summary>
        /// A header row is disabled and unfocusable, and its template is a bare ContentPresenter,
        /// so it shows no selection chrome and cannot be picked.
        /// </summary>
        private void Group(string title) {
            var item = new System.Windows.Controls.ListBoxItem { Content = Txt(title, 14, true), IsEnabled = false, Focusable = false, Margin = new System.Windows.Thickness(0, 8, 0, 8), Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new System.Windows.Thickness(0), Padding = new System.Windows.Thickness(0), Template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.ListBoxItem)) { VisualTree = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter)) } };
            ((System.Windows.Controls.TextBlock)item.Content).FontFamily = Window.FontFamily;
            ((System.Windows.Controls.TextBlock)item.Content).Foreground = UiTheme.Brush("#53627A");
            list.Items.Add(item);
        }
        /// <summary>
        /// An empty-state card is built the same way as a header: a disabled item with a bare
        /// template wrapping a bordered panel of title and hint.
        /// </summary>
        private void EmptyRow(string title, string hint) {
            var copy = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20, 18, 20, 18) };
            var titleText = Txt(title, 14, true);
            titleText.FontFamily = Window.FontFamily;
            titleText.Foreground = UiTheme.Brush("#53627A");
            copy.Children.Add(titleText);
            var hintText = Txt(hint, 14, false);
            hintText.FontFamily = Window.FontFamily;
            hintText.Foreground = Muted;
            hintText.Margin = new System.Windows.Thickness(0);
            copy.Children.Add(hintText);
            var panel = new System.Windows.Controls.Border {
                Background = UiTheme.Brush("#FFFFFF"),
                CornerRadius = new System.Windows.CornerRadius(10),
                BorderBrush = UiTheme.Brush("#E1E7F0"),
                BorderThickness = new System.Windows.Thickness(1),
                Child = copy
            };
            var item = new System.Windows.Controls.ListBoxItem {
                Content = panel,
                IsEnabled = false,
                Focusable = false,
                Margin = new System.Windows.Thickness(0, 0, 0, 16),
                Template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.ListBoxItem)) {
                    VisualTree = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter))
                }
            };
            list.Items.Add(item);
        }
        /// <summary>
        /// "全部历史" accepts every task, "已完成" and "已取消" test the status code, "当前" requires Active,
        /// and "我的" requires Active with owner "self". Any other state is compared with the task's
        /// StatusLabel, so "等待中" keeps tasks whose label is "等待中".
        /// </summary>
        private bool StateMatch(Todo t) { return view.State == "全部历史" || (view.State == "已完成" && t.Status == "completed") || (view.State == "已取消" && t.Status == "cancelled") || (view.State == "当前" && t.Active) || (view.State == "我的" && t.Active && t.Owner == "self") || view.State == t.StatusLabel; }
        private void RenderList() {
            if (IsAssistantPage || IsFollowingPage) {
                return;
            }

            if (IsCalendarPage) {
                RenderCalendar();
                return;
            }

            if (view.Page == "search") {
                RenderSearch();
                return;
            }
            // The previous flag value is saved and restored in finally, so a nested call does not
            // clear an outer caller's flag and an exception does not leave it set.
            bool old = refreshing;
            refreshing = true;
            try {
                list.Items.Clear();
                if (view.Page == "today") {
                    // The first pass lists the user's own tasks and the second the follow-ups.
                    // Each pass gets a header with its count and then either rows or an empty
                    // card, whose text depends on whether a query is active. The searched text
                    // includes the waiting person.
                    foreach (var followUp in new[] { false, true }) {
                        var rows = TaskStore.TodayTasks(tasks, view.Day, followUp, WorkTime.Now).Where(t => Match(t.Title + " " + t.Notes + " " + P(t.WaitingPerson))).ToList();
                        Group((followUp ? UiText.T("今天要跟进") : UiText.T("我今天要做")) + " · " + rows.Count);
                        foreach (var t in rows) TaskRow(t);
                        if (!rows.Any()) EmptyRow(string.IsNullOrWhiteSpace(view.Query) ? followUp ? UiText.T("这一天没有待跟进的事项") : UiText.T("这一天还没有安排待办") : UiText.T("没有匹配的待办"), string.IsNullOrWhiteSpace(view.Query) ? followUp ? UiText.T("等待别人回复时，填写等待对象和下次跟进时间。") : UiText.T("新建待办并设置计划日期，也可以从未安排中选择下一步。") : UiText.T("试试其他关键词，或清空搜索。"));
                    }
                    FocusRows();
                }

                else if (view.Page == "project" || view.Page == "meeting") {
                    ProjectMeetingRows();
                }

                else if (view.Page == "asset" || view.Page == "finance") {
                    AssetFinanceRows();
                }

                else if (view.Page == "person") foreach (var p in people.Where(p => Match(p.Name + " " + p.Organization + " " + p.Description))) AddRow(new Row { Kind = "person", Id = p.Id, Title = p.Display, Meta = p.Department + " · " + p.Role, Note = p.Description });
                else if (view.Page == "matter") foreach (var m in matters.Where(m => Match(m.Title + " " + m.Description) && (view.Project == null || m.ProjectId == view.Project) && (view.Owner == null || m.Owner == view.Owner) && (view.State == "全部历史" || m.Status == (view.State == "已完成" ? "completed" : "active")))) {
                        // Matters pass on query, project and owner. For state, "全部历史" keeps all,
                        // "已完成" keeps completed, and any other state keeps active ones. Only the
                        // matter's active tasks feed its note.
                        var rows = tasks.Where(t => t.MatterId == m.Id && t.Active).ToList();
                        var waits = rows.Where(t => t.Status == "waiting").OrderBy(t => t.FollowAt).ToList();
                        // The note prefers the earliest waiting task by FollowAt. With three waits
                        // it shows that label plus " · 另有 2 条等待". Without waits it names the first
                        // active task as the next step, or states that none remain, and it appends
                        // the matter's due date when one is set.
                        AddRow(new Row {
                            Kind = "matter",
                            Id = m.Id,
                            Title = m.Title,
                            Meta = UiText.T(m.Status == "active" ? "进行中" : "已完成") + " · " + P(m.Owner) + " · " + m.Phase,
                            Note = (waits.Any() ? FollowLabel(waits[0]) + (waits.Count > 1 ? UiText.T(" · 另有 ") + (waits.Count - 1) + UiText.T(" 条等待") : "") : rows.Any() ? UiText.T("下一步：") + rows[0].Title : UiText.T("暂无未完待办")) + (m.Due == null ? "" : UiText.T("\n事项截止 ") + m.Due + " " + m.DueTime)
                        });
                    }
                else if (view.Page == "reminder") foreach (var r in store.Reminders().Where(r => WorkTime.Local(r.Due) <= ReminderNow && ReminderStateMatches(r))) { var t = tasks.Find(x => x.Id == r.TaskId); if (Match(t == null ? UiText.T("已删除的待办") : t.Title)) AddRow(new Row { Kind = "reminder", Id = r.Id, Title = t == null ? UiText.T("已删除的待办") : t.Title, Meta = ReminderLabel(r) + UiText.T(" · 原定 ") + WorkTime.Show(r.Due), Note = r.Snoozed == null ? null : UiText.T("稍后提醒 ") + WorkTime.Show(r.Snoozed) }); }
                else foreach (var t in tasks.Where(t => StateMatch(t) && (view.Page != "unplanned" || (t.Active && t.Planned == null && t.Due == null && t.FollowAt == null)) && (view.Owner == null || t.Owner == view.Owner) && (view.Waiting == null || t.WaitingPerson == view.Waiting) && (view.Matter == null || t.MatterId == view.Matter) && (view.Project == null || EffectiveProjectId(t) == view.Project) && (view.Plan == null || t.Planned == view.Plan) && Match(t.Title + " " + t.Notes)).OrderByDescending(t => t.IsOverdue(WorkTime.Now)).ThenBy(t => t.FollowAt ?? t.Planned ?? "9999")) TaskRow(t);
                // The today page always adds two group headers, so this fallback never appears
                // there; it covers the other branches when they add no rows.
                if (list.Items.Count == 0) EmptyRow(UiText.T("这里还没有记录"), UiText.T("可以新建一条记录，或调整搜索和筛选条件。"));
            } finally { refreshing = old; }
        }
        /// <summary>
        /// The checks run in order of precedence: invalid first, then seen, then unsnoozed as
        /// unseen, and otherwise snoozed.
        /// </summary>
        private static string ReminderLabel(Reminder r) { return r.State == "invalid" ? UiText.T("已失效") : r.State == "seen" ? UiText.T("已查看") : r.Snoozed == null ? UiText.T("未查看") : UiText.T("稍后提醒"); }
        /// <summary>
        /// Layout uses the window's current ActualWidth; LayoutAt takes the width explicitly.
        /// </summary>
        private void Layout() { LayoutAt(Window.ActualWidth); }
        private void LayoutAt(double width) {
            // A collapsed sidebar frees 118 units, so a width of 1050 becomes 1168 and stays above
            // the compact threshold of 1120.
            var contentWidth = width + (sidebarCollapsed ? 118 : 0);
            var compact = contentWidth < 1120;
            var selected = view.Id != null;
            calendarSurface.Visibility = IsCalendarPage && !selected
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
            // Calendar pages never show the list. Column 0 holds the calendar surface until
            // something is selected, and then column 2 holds the detail at full width.
            if (IsCalendarPage) {
                list.Visibility = System.Windows.Visibility.Collapsed;
                detailCard.Visibility = selected ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                body.ColumnDefinitions[0].Width = new System.Windows.GridLength(selected ? 0 : 1, System.Windows.GridUnitType.Star);
                body.ColumnDefinitions[1].Width = new System.Windows.GridLength(0);
                body.ColumnDefinitions[2].Width = new System.Windows.GridLength(selected ? 1 : 0, System.Windows.GridUnitType.Star);
            } else {
                list.Visibility = compact && selected ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                detailCard.Visibility = selected ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                // In compact mode a selection hides the list and gives the detail all the space.
                // In wide mode the list keeps its star column beside a 22-unit gap, and the detail
                // gets the smaller of 455 and 36% of contentWidth; at 1200 that is 432.
                body.ColumnDefinitions[0].Width = new System.Windows.GridLength(compact && selected ? 0 : 1, System.Windows.GridUnitType.Star);
                body.ColumnDefinitions[1].Width = new System.Windows.GridLength(compact || !selected ? 0 : 22);
                body.ColumnDefinitions[2].Width = !selected
                ? new System.Windows.GridLength(0)
                : compact ? new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
                    : new System.Windows.GridLength(Math.Min(455, contentWidth * 0.36));
            }
        }
        /// <summary>
        /// Section headings are appended to `detail` in call order, so each appears wherever the
        /// caller adds it among the other detail content.
        /// </summary>
        private void Section(string title) {
            var text = Txt(title, 14, true);
            text.Tag = "detail-section-heading";
            text.Foreground = UiTheme.Brush("#35435A");
            text.Margin = new System.Windows.Thickness(0, 18, 0, 8);
            detail.Children.Add(text);
        }
    }
}
