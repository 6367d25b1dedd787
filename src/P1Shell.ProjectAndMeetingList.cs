using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Misavex {
public sealed partial class P1Shell {
    private void ProjectMeetingFilters(System.Windows.Controls.WrapPanel row) {
        if (view.Page == "project") {
            heading.Text = UiText.T("项目"); newButton.Content = UiText.T("新建项目");
            row.Children.Add(Choice(UiText.T("项目状态"), new[] { "当前", "已完成", "全部历史" }.Select(x => K(x, x)), view.State, s => { view.State = s; RenderList(); }, false));
            row.Children.Add(Choice(UiText.T("项目负责人"), new[] { K("", UiText.T("全部负责人")) }.Concat(people.Select(p => K(p.Id, p.Display))), view.Owner ?? "", s => { view.Owner = Null(s); RenderList(); }, true));
        } else {
            heading.Text = "会议"; newButton.Content = UiText.T("新建会议");
            row.Children.Add(Choice(UiText.T("会议时间范围"), new[] { "全部会议", "即将召开", "过去会议" }.Select(x => K(x, x)), view.Range, s => { view.Range = s; RenderList(); }, false));
            // The key "当前" stands for all statuses here, because the row filter skips the status
            // check when view.State is "当前". The project page shares view.State and uses "当前" as
            // its default, so one reset value serves both pages.
            row.Children.Add(Choice(UiText.T("会议状态"), new[] { K("当前", "全部状态"), K("planned", "计划中"), K("recorded", "已记录"), K("cancelled", "已取消") }, view.State, s => { view.State = s; RenderList(); }, false));
            row.Children.Add(Choice(UiText.T("参会人员筛选"), new[] { K("", UiText.T("全部参会人员")) }.Concat(people.Select(p => K(p.Id, p.Display))), view.Owner ?? "", s => { view.Owner = Null(s); RenderList(); }, true));
            row.Children.Add(Choice(UiText.T("会议事项筛选"), new[] { K("", UiText.T("全部相关事项")) }.Concat(matters.Select(m => K(m.Id, m.Title))), view.Matter ?? "", s => { view.Matter = Null(s); RenderList(); }, false));
            row.Children.Add(Choice(UiText.T("会议项目筛选"), ProjectChoices(UiText.T("全部相关项目")), view.Project ?? "", s => { view.Project = Null(s); RenderList(); }, false));
            // view.Plan holds the date text written by WorkTime.Date and is parsed back with
            // DateTime.Parse to set the picker.
            var date = DateControl.Create(UiText.T("会议日期筛选"), view.Plan == null ? (DateTime?)null : DateTime.Parse(view.Plan));
            // Changes that arrive while refreshing is set are ignored, so rebuilding the control
            // does not overwrite view.Plan or start a second render.
            date.Margin = new Thickness(0, 0, 8, 8); date.ToolTip = UiText.T("按会议开始日期筛选"); date.SelectedDateChanged += delegate { if (!refreshing) { view.Plan = date.SelectedDate.HasValue ? WorkTime.Date(date.SelectedDate.Value) : null; RenderList(); } }; row.Children.Add(date);
        }
        // Setting State to "当前" returns the project page to active projects and turns off the
        // meeting status filter.
        row.Children.Add(Btn(UiText.T("清空筛选"), delegate { view.State = "当前"; view.Range = "全部会议"; view.Owner = view.Matter = view.Project = view.Plan = null; view.Query = ""; Refresh(); }, false));
    }

    private void ProjectRow(Project p) {
        var related = matters.Where(m => m.ProjectId == p.Id).ToList();
        // For example, 3 related matters with 2 still active show "未完 2 / 全部 3 件事项".
        AddRow(new Row { Kind = "project", Id = p.Id, Title = p.Title + (p.Followed ? UiText.T(" · 已关注") : ""), Meta = UiText.T(p.Status == "active" ? "进行中" : "已完成") + " · " + P(p.Owner) + " · " + (related.Count == 0 ? UiText.T("尚未关联事项") : UiText.T("未完 ") + related.Count(m => m.Status == "active") + UiText.T(" / 全部 ") + related.Count + UiText.T(" 件事项")), Note = p.Description + UiText.T("\n更新 ") + WorkTime.Show(p.Updated) });
    }

    private void ProjectMeetingRows() {
        if (view.Page == "project") {
            // "全部历史" skips the status check. "已完成" matches "completed" and every other value
            // matches "active".
            foreach (Project p in projects.Where(p => Match(p.Title + " " + p.Description) && (view.Owner == null || p.Owner == view.Owner) && (view.State == "全部历史" || p.Status == (view.State == "已完成" ? "completed" : "active")))) ProjectRow(p);
        } else {
            // Each set is built once per render rather than once per meeting. A null set means
            // that filter is off.
            var relatedMatter = view.Matter == null ? null : new HashSet<string>(store.MatterMeetings(view.Matter).Select(m => m.Id));
            var relatedProject = view.Project == null ? null : new HashSet<string>(store.ProjectMeetings(view.Project).Select(m => m.Id));
            // A meeting with no Start is dropped whenever the date filter or a range other than
            // "全部会议" is active. "即将召开" also requires status "planned" and a start at or after now.
            // Past meetings match on any status.
            foreach (Meeting m in meetings.Where(m => Match(m.Title + " " + m.Agenda + " " + m.Minutes) && (view.State == "当前" || m.Status == view.State) && (view.Owner == null || m.Attendees.Contains(view.Owner)) && (relatedMatter == null || relatedMatter.Contains(m.Id)) && (relatedProject == null || relatedProject.Contains(m.Id)) && (view.Plan == null || m.Start != null && WorkTime.Date(WorkTime.Local(m.Start)) == view.Plan) && (view.Range == "全部会议" || m.Start != null && (view.Range == "即将召开" ? m.Status == "planned" && WorkTime.Local(m.Start) >= WorkTime.Now : WorkTime.Local(m.Start) < WorkTime.Now))))
                AddRow(new Row { Kind = "meeting", Id = m.Id, Title = m.Title, Meta = UiText.T(m.StatusLabel) + " · " + (m.Start == null ? UiText.T("时间待定") : WorkTime.Show(m.Start)), Note = UiText.T("参会：") + (m.Attendees.Any() ? string.Join("、", m.Attendees.Select(P)) : UiText.T("待补充")) + UiText.T("\n关联：") + MeetingAssociations(m) });
        }
    }
    private string MeetingAssociations(Meeting m) { var parts = m.MatterIds.Select(id => UiText.T("事项 / ") + M(id)).ToList(); if (m.DirectProjectId != null) parts.Add(UiText.T("直接项目 / ") + ProjectName(m.DirectProjectId)); if (m.TaskIds.Any()) parts.Add(m.TaskIds.Count + UiText.T(" 条待办")); return parts.Any() ? string.Join("；", parts) : UiText.T("暂无"); }

    private void FocusRows() {
        Group(UiText.T("我关注的进展"));
        var tools = new System.Windows.Controls.WrapPanel();
        tools.Children.Add(Choice(UiText.T("关注视角"), new[] { K("matter", UiText.T("关注事项")), K("project", UiText.T("关注项目")) }, focusKind, s => { focusKind = s; RenderList(); }, false));
        list.Items.Add(new ListBoxItem { Content = tools, Focusable = false, Background = Brushes.Transparent });
        // The count decides whether the empty-state row and its navigation button are shown.
        int count = 0;
        if (focusKind == "project") {
            // Only active followed records appear here, and the search matches on the title alone.
            foreach (Project p in projects.Where(p => p.Followed && p.Status == "active" && Match(p.Title))) {
                ProjectRow(p);
                count++;
            }
        } else {
            foreach (Matter m in matters.Where(m => m.Followed && m.Status == "active" && Match(m.Title))) {
                var related = tasks.Where(t => t.MatterId == m.Id).ToList();
                // Cancelled tasks leave the denominator. With 5 tasks, 1 cancelled and 2
                // completed, the row shows "已完成 2 / 有效待办 4". The latest contact is still drawn
                // from all related tasks, cancelled ones included.
                var valid = related.Where(t => t.Status != "cancelled").ToList();
                var latestFollowUp = related.SelectMany(t => store.FollowUps(t.Id)).OrderByDescending(h => h.Occurred).FirstOrDefault();
                AddRow(new Row { Kind = "matter", Id = m.Id, Title = m.Title, Meta = m.Phase + " · " + (valid.Count == 0 ? UiText.T("未拆分有效待办") : UiText.T("已完成 ") + valid.Count(t => t.Status == "completed") + UiText.T(" / 有效待办 ") + valid.Count), Note = latestFollowUp == null ? UiText.T("尚无实际联系记录") : UiText.T("最近联系 ") + WorkTime.Show(latestFollowUp.Occurred) + " · " + latestFollowUp.Content });
                count++;
            }
        }
        if (count == 0) {
            EmptyRow(UiText.T("暂无关注的") + (focusKind == "matter" ? UiText.T("事项") : UiText.T("项目")), UiText.T("在详情中点击关注，未结束的记录会显示在这里。"));
            list.Items.Add(new ListBoxItem { Content = Btn(UiText.T("查看全部") + (focusKind == "matter" ? UiText.T("事项") : UiText.T("项目")), () => Navigate(focusKind), false), Focusable = false, Background = Brushes.Transparent });
        }
    }

    private System.Windows.Controls.CheckBox CheckField(Form f, string text, bool value) {
        var cb = new System.Windows.Controls.CheckBox { Content = text, IsChecked = value, Margin = new Thickness(0, 14, 0, 8), MinHeight = 40 };
        // A null IsChecked is tracked as an empty string.
        System.Windows.Automation.AutomationProperties.SetName(cb, text); f.Add(cb); f.Track(() => cb.IsChecked.ToString()); return cb;
    }
    private Dictionary<string, System.Windows.Controls.CheckBox> MultiChoice(Form f, string label, IEnumerable<KeyValuePair<string, string>> options, HashSet<string> selected) {
        var rows = new Dictionary<string, System.Windows.Controls.CheckBox>();
        var g = f.Group(label + UiText.T("（可多选）"), selected.Count > 0);
        var search = new System.Windows.Controls.TextBox { Height = 40, ToolTip = UiText.T("筛选") + label };
        System.Windows.Automation.AutomationProperties.SetName(search, UiText.T("搜索") + label);
        var searchRow = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 10) };
        searchRow.Children.Add(search);
        // The hint sits over the text box as a placeholder. It ignores hit tests so that clicks
        // reach the box.
        var hint = new TextBlock { Text = UiText.T("搜索") + label, Foreground = Muted, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center, IsHitTestVisible = false };
        searchRow.Children.Add(hint);
        search.TextChanged += (s, e) => hint.Visibility = search.Text.Length == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        g.Children.Add(searchRow);
        var panel = new StackPanel();
        g.Children.Add(new ScrollViewer { Content = panel, MaxHeight = 220, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        foreach (var o in options) {
            var c = new System.Windows.Controls.CheckBox { Content = new TextBlock { Text = o.Value, TextWrapping = System.Windows.TextWrapping.Wrap }, IsChecked = selected.Contains(o.Key), MinHeight = 40, Margin = new Thickness(0, 0, 0, 6) };
            System.Windows.Automation.AutomationProperties.SetName(c, label + "：" + o.Value);
            panel.Children.Add(c);
            // If two options share a key, the later one replaces the earlier in the dictionary.
            // Both checkboxes stay visible, but Selected reads only the last one.
            rows[o.Key] = c;
            f.Track(() => c.IsChecked.ToString());
        }
        search.TextChanged += delegate {
            // Matching uses the displayed text and ignores case. An empty search matches every
            // row, because IndexOf of "" is 0.
            foreach (var item in rows.Values) item.Visibility = ((TextBlock)item.Content).Text.IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        };
        if (rows.Count == 0) g.Children.Add(Txt(UiText.T("暂无可选记录，请先从侧栏新建。"), 12, false));
        return rows;
    }
    /// <summary>
    /// Only boxes checked as true count. Null and false are both left out.
    /// </summary>
    private static HashSet<string> Selected(Dictionary<string, System.Windows.Controls.CheckBox> choices) { return new HashSet<string>(choices.Where(c => c.Value.IsChecked == true).Select(c => c.Key)); }

    private void EditProject(Project original) {
        // A new project gets a 32-digit hex id with no hyphens.
        var p = original ?? new Project { Id = Guid.NewGuid().ToString("N") };
        var f = new Form(Window, original == null ? UiText.T("新建项目") : UiText.T("编辑项目"), false);
        var title = f.Input(UiText.T("项目名称 *"), p.Title, false); var desc = f.Input(UiText.T("项目说明"), p.Description, true);
        var owner = PersonChoice(f, UiText.T("项目负责人"), p.Owner); var target = f.Date(UiText.T("目标日期（可选）"), p.Target);
        var followed = CheckField(f, UiText.T("关注此项目"), p.Followed);
        f.Info(UiText.T("项目负责人和目标日期只用于本项目，不会覆盖事项或待办的安排。"));
        RunForm(f, async delegate {
            // Built copy: SaveProject (P1Shell.ReminderAndProjectActions.cs), the first commit's save for these fields.
            await SaveProject(p, f, title, desc, owner, target, followed);
#if FIRST_COMMIT_COPY
            // When editing, p is the original object, so these assignments change it in place.
            Naming.Required(title.Text, "项目"); p.Title = title.Text.Trim(); p.Description = desc.Text.Trim(); p.Owner = IdOf(owner.SelectedItem); p.Target = Naming.Plan(target.SelectedDate, "目标日期"); p.Followed = followed.IsChecked == true;
            if (original == null) await store.AddProject(p); else await store.UpdateProject(p);
            // The page and state are set before the data is refreshed, so the rebuilt list is the
            // project list that SelectRow searches.
            view.Page = "project"; view.State = "当前"; await RefreshData(p.Id); SelectRow("project", p.Id);
#endif
        });
    }
}
}
