#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        /// <summary>
        /// Rebuilds the detail column. Elements before the first tagged heading stay loose; each
        /// heading and the elements after it become one bordered card.
        /// </summary>
        void GroupDetailSections()
        {
            // Snapshot the children before clearing, since they are re-added to the same panel.
            var fields = detail.Children.Cast<UIElement>().ToList();
            detail.Children.Clear();
            TextBlock currentHeading = null;
            var group = new List<UIElement>();
            Action flush = () =>
            {
                // A heading with no elements after it is dropped entirely, including when two
                // headings are adjacent.
                if (currentHeading == null || group.Count == 0) return;
                var card = new StackPanel();
                for (int i = 0; i < group.Count; i++)
                {
                    var element = group[i];
                    // Row borders supply spacing, so each element's own margin is reset to zero.
                    if (element is FrameworkElement border)
                    {
                        border.Margin = new Thickness(0);
                        border.VerticalAlignment = VerticalAlignment.Center;
                    }
                    if (element is WrapPanel actions)
                        foreach (var button in actions.Children.OfType<FrameworkElement>())
                            button.Margin = new Thickness(0, 0, 7, 0);
                    // Only rows after the first get a top divider.
                    var row = new Border
                    {
                        MinHeight = 52,
                        Padding = new Thickness(0, 5, 0, 5),
                        BorderBrush = UiTheme.Brush("#DCE3EE"),
                        BorderThickness = i == 0 ? new Thickness(0) : new Thickness(0, 1, 0, 0),
                        Child = element
                    };
                    card.Children.Add(row);
                }
                var panel = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Background = UiTheme.DetailGroupSurface,
                    BorderBrush = UiTheme.Brush("#DCE3EE"),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(14, 3, 14, 3),
                    Child = card
                };
                System.Windows.Automation.AutomationProperties.SetName(panel,
                    UiText.T("详情分组：") + currentHeading.Text);
                detail.Children.Add(currentHeading);
                detail.Children.Add(panel);
                group.Clear();
            };
            foreach (var element in fields)
            {
                var heading = element as TextBlock;
                if (heading != null && heading.Tag as string == "detail-section-heading")
                {
                    flush();
                    currentHeading = heading;
                }
                else if (currentHeading == null) detail.Children.Add(element);
                else group.Add(element);
            }
            // The last section has no following heading to flush it.
            flush();
        }


        void Line(string label, string value)
        {
            // The separator follows the UI language. A blank or whitespace value shows a
            // placeholder.
            detail.Children.Add(Txt(UiText.T(label) + (UiText.IsEnglish ? ": " : "：")
                + ((string.IsNullOrWhiteSpace(value) ? UiText.T("未填写") : value)), 14));
        }
        void Links(IEnumerable<Todo> ts, string empty = "暂无关联待办")
        {
            // Materialized once so checking for empty and listing do not enumerate the source
            // twice.
            var list = ts.ToList();
            if (!list.Any()) detail.Children.Add(Txt(empty, 12));
            foreach (var t in list) detail.Children.Add(RecordLink(t.Title + " · " + UiText.T(t.StatusLabel), () => Open("task", t.Id)));
        }
        void RenderDetail()
        {
            if (IsAssistantPage || IsFollowingPage)
                return;
            // Back is enabled for the account page, any history, or an open record.
            backButton.IsEnabled = HasAccountPage || back.Count > 0 || view.Id != null;
            // Record identity changes reset the column; async reloads on the same
            // record keep the operator’s current reading position.
            var detailKey = view.Id == null ? null : view.Kind + ":" + view.Id;
            // The scroll position resets only when the record key changes, e.g. from "task:3" to
            // "person:3".
            if (renderedDetailKey != detailKey)
            {
                ((ScrollViewer)detailCard.Child).ScrollToTop();
                renderedDetailKey = detailKey;
            }
            UpdateCalendarReturnButton();
            detail.Children.Clear();
            Layout();
            if (view.Id == null)
            {
                detail.Children.Add(Txt(UiText.T("选中一条记录"), 18, true));
                detail.Children.Add(Txt(UiText.T("在这里查看详情、更新安排或记录跟进。\n\n等待多人时，每个人各建一条待办，分别跟进。"), 14));
                return;
            }
            var bg = false;
            // When the background detail handles this record, nothing else runs, including
            // grouping.
            RenderBackgroundDetail(ref bg);
            if (bg)
                return;
            if (view.Kind == "task")
            {
                var t = tasks.Find(x => x.Id == view.Id);
                // A missing task returns before the generic fallback and before grouping.
                if (t == null) { detail.Children.Add(Txt(UiText.T("记录已不存在，请返回清单。"), 14)); return; }
                TaskDetail(t);
            }
            else if (view.Kind == "person")
            {
                var p = people.Find(x => x.Id == view.Id);
                if (p != null) PersonDetail(p);
            }
            else if (view.Kind == "matter")
            {
                var m = matters.Find(x => x.Id == view.Id);
                if (m != null) MatterDetail(m);
            }
            else if (view.Kind == "project")
            {
                var p = projects.Find(x => x.Id == view.Id);
                if (p != null) ProjectDetail(p);
            }
            else if (view.Kind == "meeting")
            {
                var m = meetings.Find(x => x.Id == view.Id);
                if (m != null) MeetingDetail(m);
            }
            else if (view.Kind == "asset" || view.Kind == "contract" || view.Kind == "finance")
            {
                AssetFinanceDetail();
            }
            else if (view.Kind == "reminder")
            {
                var x = store.Reminders().Find(r => r.Id == view.Id);
                if (x != null) ReminderDetail(x);
            }
            // An unknown kind or a missing person, matter, project, meeting or reminder leaves the
            // column empty and lands here. The button clears the selection before refreshing.
            if (detail.Children.Count == 0)
            {
                detail.Children.Add(Txt(UiText.T("记录已不存在或已失效，请返回列表刷新。"), 14, true));
                detail.Children.Add(Btn(UiText.T("返回列表"), () => { view.Id = null; view.Kind = null; Refresh(); }));
            }
            // Grouping runs last so sections added by helper methods are wrapped into cards too.
            GroupDetailSections();
        }
        /// <summary>
        /// The panel is added to the column at once, so it sits after the lines already added;
        /// callers fill it afterwards.
        /// </summary>
        WrapPanel Actions()
        {
            var wrap = new WrapPanel { Margin = new Thickness(0, 9, 0, 3) };
            detail.Children.Add(wrap);
            return wrap;
        }
        void TaskDetail(Todo t)
        {
            detail.Children.Add(Txt(t.Title, 18, true));
            Line("状态", UiText.T(t.StatusLabel));
            var actions = Actions();
            actions.Children.Add(Btn(UiText.T("编辑待办"), () => EditTask(t, null, null, null, null, null), true));
            if (t.Active)
            {
                actions.Children.Add(Btn(t.Status == "waiting" ? UiText.T("记录跟进") : UiText.T("完成待办"), async () => await Advance(t)));
                if (t.Status == "waiting")
                {
                    actions.Children.Add(Btn(UiText.T("调整跟进时间"), () => EditFollow(t)));
                    actions.Children.Add(Btn(UiText.T("取消等待"), () => SetSimpleState(t)));
                }
                else
                {
                    actions.Children.Add(Btn(t.Status == "todo" ? UiText.T("开始处理") : UiText.T("恢复待处理"), async () => await TogglePin(t)));
                    actions.Children.Add(Btn(UiText.T("设为等待中"), () => EditFollow(t)));
                }
                actions.Children.Add(Btn(UiText.T("取消待办"), () => CancelTask(t)));
            }
            else actions.Children.Add(Btn(t.Status == "cancelled" ? UiText.T("恢复待办") : UiText.T("重新打开"), () => Restore(t)));

            Section(UiText.T("目标与安排"));
            Line(UiText.T("说明"), t.Notes);
            detail.Children.Add(RecordLink(UiText.T("负责人：") + P(t.Owner), () => Open("person", t.Owner)));
            if (t.MatterId != null) detail.Children.Add(RecordLink(UiText.T("事项：") + M(t.MatterId), () => Open("matter", t.MatterId)));
            else Line(UiText.T("归属"), UiText.T("独立待办"));
            Line(UiText.T("计划"), (t.Planned ?? UiText.T("未安排")) + " " + t.PlannedRange);
            Line("截止", (t.Due ?? UiText.T("未设置")) + " " + t.DueTime + (t.IsOverdue(WorkTime.Now) ? UiText.T(" · 已逾期") : ""));
            if (t.Status == "waiting")
            {
                Section(UiText.T("等待与跟进"));
                detail.Children.Add(RecordLink(UiText.T("等待对象：") + P(t.WaitingPerson),
                    () => Open("person", t.WaitingPerson)));
                Line(UiText.T("跟进人"), P("self"));
                Line(UiText.T("下次跟进"), WorkTime.Show(t.FollowAt));
            }
            else if (t.ReminderAt != null) Line(UiText.T("提醒时间"), WorkTime.Show(t.ReminderAt));
            if (t.Completed != null) { Section(UiText.T("完成信息")); Line(UiText.T("完成时间"), WorkTime.Show(t.Completed)); }
            if (t.Status == "cancelled") { Section(UiText.T("取消信息")); Line(UiText.T("取消时间"), WorkTime.Show(t.Cancelled)); Line(UiText.T("取消原因"), t.CancelReason); }
            if (t.Participants.Count > 0) Section(UiText.T("参与人员 · ") + t.Participants.Count);
            foreach (var p in t.Participants) detail.Children.Add(RecordLink(UiText.T("参与：") + P(p.Key) + " · " + p.Value, () => Open("person", p.Key)));
            var fps = store.FollowUps(t.Id);
            Section(UiText.T("实际联系记录 · ") + fps.Count);
            if (!fps.Any()) detail.Children.Add(Txt(UiText.T("还没有记录实际联系。调整时间不计为联系。"), 12));
            foreach (var f in fps)
            {
                detail.Children.Add(Txt(WorkTime.Show(f.Occurred) + " · " + f.PersonName, 14, true));
                // Any outcome other than "progress" or "received" is shown as still waiting, with
                // the next time.
                Line(UiText.T("结果"), f.Content); Line(UiText.T("处理"), f.Outcome == "progress" ? UiText.T("已记录进展，待办状态保持不变") : f.Outcome == "received" ? UiText.T("完整结果已收到") : UiText.T("继续等待 · 下次 ") + WorkTime.Show(f.Next));
                Line(UiText.T("记录时间"), WorkTime.Show(f.Recorded));
                if (f.Reverted != null) Line(UiText.T("后续状态"), UiText.T("完成已撤销/重新打开 · ") + WorkTime.Show(f.Reverted));
                detail.Children.Add(Btn(UiText.T("更正记录"), () => Correct(f)));
                foreach (var msg in store.Corrections(f.Id))
                    detail.Children.Add(Txt(msg, 12));
            }
            LinkedFiles("task", t.Id);
            TaskProjectMeetings(t);
            Section(UiText.T("状态 / 安排变更（不计联系次数）"));
            foreach (var item in store.Changes(t.Id)) detail.Children.Add(Txt(item, 12));
        }
        void PersonDetail(Person p)
        {
            detail.Children.Add(Txt(p.Display, 18, true));
            detail.Children.Add(Btn(UiText.T("编辑人员资料"), () => EditPerson(p, null), true));
            Section(UiText.T("基本资料"));
            Line(UiText.T("部门"), p.Department);
            Line(UiText.T("职务 / 关系"), p.Role);
            Line(UiText.T("人物说明"), p.Description);
            Line(UiText.T("电话"), p.Phone);
            Line(UiText.T("邮箱"), p.Email);
            Section(UiText.T("关联工作筛选"));
            // Changing the filter re-renders the same record, so the scroll position is kept.
            detail.Children.Add(Choice(UiText.T("人员职责状态"), new[] { "当前", "已完成", "已取消", "全部历史" }.Select(s => K(s, UiText.T(s))), personState, s => { personState = s; RenderDetail(); }));
            // && binds tighter than ||. The completed and cancelled filters compare StatusLabel
            // text directly.
            Func<Todo, bool> taskVisible = t =>
                personState == "全部历史" || personState == "当前" && t.Active || t.StatusLabel == personState;
            // Matters have only active and completed states here, so the cancelled filter shows no
            // matters.
            Func<Matter, bool> matterVisible = m =>
                personState == "全部历史" || personState == "当前" && m.Status == "active"
                || (personState == "已完成" && m.Status == "completed");
            Section(UiText.T("负责事项"));
            foreach (var m in matters.Where(m => m.Owner == p.Id && matterVisible(m)))
                detail.Children.Add(RecordLink(m.Title + " · " + UiText.T(m.Status=="active"?"进行中":"已完成"), () => Open("matter", m.Id)));
            Section(UiText.T("参与事项"));
            // Owners are excluded so a matter is not listed twice.
            foreach (var m in matters.Where(m => m.Owner!=p.Id && m.Participants.ContainsKey(p.Id) && matterVisible(m)))
                detail.Children.Add(RecordLink(m.Title + " · " + m.Participants[p.Id], () => Open("matter", m.Id)));
            Section(UiText.T("负责待办 · ") + UiText.T(personState));
            Links(tasks.Where(t => t.Owner == p.Id && taskVisible(t)), "暂无关联待办");
            Section(UiText.T("参与待办 · ") + UiText.T(personState));
            Links(tasks.Where(t => t.Owner != p.Id && t.Participants.ContainsKey(p.Id) && taskVisible(t)), "暂无关联待办");
            // This list ignores the status filter.
            Section(UiText.T("等此人回复")); Links(tasks.Where(t => t.Status == "waiting" && t.WaitingPerson == p.Id), "暂无关联待办");
            PersonContractsFinance(p);
            PersonProjectsMeetings(p);
            Section(UiText.T("已结束 / 历史联系"));
            // History covers every task and ignores the status filter. It makes one follow-up
            // lookup per task.
            foreach (var t in tasks)
            {
                var visibleHistory = store.FollowUps(t.Id).Where(f => f.PersonId == p.Id).ToList();
                foreach (var f in visibleHistory)
                    detail.Children.Add(RecordLink(WorkTime.Show(f.Occurred) + " · " + t.Title + "\n" + f.Content, () => Open("task", t.Id)));
            }
        }
        void MatterDetail(Matter m)
        {
            detail.Children.Add(Txt(m.Title, 18, true));
            Line(UiText.T("状态"), UiText.T(m.Status == "active" ? "进行中" : "已完成"));
            Line(UiText.T("阶段"), m.Phase);
            var actions = Actions();
            actions.Children.Add(Btn(UiText.T("编辑事项"), () => EditMatter(m, null), true));
            if (m.Status == "active")
            {
                actions.Children.Add(Btn(UiText.T("在此事项新建待办"), () => EditTask(null, m.Id)));
                actions.Children.Add(Btn(UiText.T("完成事项"), () => CompleteMatter(m)));
            }
            else actions.Children.Add(Btn(UiText.T("重新打开事项"), async () => await ReopenMatter(m)));
            Section(UiText.T("目标与安排"));
            Line(UiText.T("目标 / 范围"), m.Description);
            Line(UiText.T("事项截止"), m.Due + " " + m.DueTime);
            detail.Children.Add(RecordLink(UiText.T("事项负责人：") + P(m.Owner), () => Open("person", m.Owner)));
            if (m.Participants.Count > 0) Section(UiText.T("参与人员 · ") + m.Participants.Count);
            foreach (var p in m.Participants) detail.Children.Add(RecordLink(UiText.T("参与：") + P(p.Key) + " · " + p.Value, () => Open("person", p.Key)));
            MatterFinance(m);
            var linked = tasks.Where(t => t.MatterId == m.Id).ToList();
            // Cancelled tasks are not valid. With 5 linked, 1 cancelled and 2 completed, the
            // heading reads completed 2 / valid 4, plus cancelled 1.
            int valid = linked.Count(t => t.Status != "cancelled");
            Section(valid == 0 ? UiText.T("待办进展 · 未拆分有效待办")
                : UiText.T("待办进展 · 完成 ") + linked.Count(t => t.Status == "completed") + UiText.T(" / 有效 ") + valid + UiText.T(" · 另有取消 ") + linked.Count(t => t.Status == "cancelled"));
            // The list still includes cancelled tasks.
            Links(linked, "暂无关联待办");
            MatterProjectMeetings(m);
            Section(UiText.T("等待对象与独立安排"));
            foreach (var t in linked.Where(t => t.Status == "waiting").OrderBy(t => t.FollowAt))
                detail.Children.Add(RecordLink(t.Title + "\n" + FollowLabel(t), () => Open("task", t.Id)));
        }
        void NewCurrent()
        {
            // If either guard returns true, this call ends.
            if (LeaveWeekDraft(NewCurrent)) return;
            if (AccountNavigation?.Invoke(NewCurrent, false) == true) return;
            Safe(() => {
                // The write check comes before any page dispatch, so read-only mode blocks every
                // branch.
                commands.RequireWritable();
                if (commands.IsCloud && view.Page == "reminder")
                {
                    Note(UiText.T("此模块尚未接入云端，请继续在本机正式版使用。"));
                    return;
                }
                // The calendar page is checked before the page-name dispatch.
                if (IsCalendarPage)
                {
                    NewCalendarRecord();
                    return;
                }
                if (view.Page == "asset" || view.Page == "finance") { NewAssetFinance(); return; }
                if (view.Page == "project") { EditProject(null); return; }
                if (view.Page == "meeting") { EditMeeting(null, null, null, null); return; }
                if (view.Page == "person") { EditPerson(null, null); return; }
                // Any other page falls back to a new task.
                if (view.Page == "matter") EditMatter(null); else EditTask(null, null);
            });
        }
        /// <summary>
        /// Async void, so every failure must be caught here; nothing reaches a caller.
        /// </summary>
        async void QuickAdd()
        {
            if (LeaveWeekDraft(QuickAdd)) return;
            if (AccountNavigation?.Invoke(QuickAdd, false) == true) return;
            try
            {
                commands.RequireWritable();
                if (commands.IsCloud && view.Page == "reminder") { Note(UiText.T("此模块尚未接入云端，请继续在本机正式版使用。")); return; }
                var text = quick.Text.Trim();
                if (IsCalendarPage)
                {
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        NewCalendarRecord();
                        return;
                    }
                    // The box is cleared only after the add succeeds, so the text survives a
                    // failure. Built copy: SaveQuickUnscheduled (P1Shell.RecordFormSaves.cs), the quick add
                    // that saves the text, clears the box and refreshes.
                    await SaveQuickUnscheduled();
#if FIRST_COMMIT_COPY
                    await commands.QuickAddAsync(text);
                    ((TextBox)quick.Content).Text = "";
                    Refresh();
#endif
                    return;
                }
                // Empty text defers to NewCurrent, which runs its own guards again.
                if (string.IsNullOrWhiteSpace(text)) { NewCurrent(); return; }
                // Asset and finance pages ignore the typed text, and it is not cleared.
                if (view.Page == "asset" || view.Page == "finance") { NewAssetFinance(); return; }
                await SaveQuickUnscheduled();
#if FIRST_COMMIT_COPY
                await commands.QuickAddAsync(text);
                ((TextBox)quick.Content).Text = ""; Refresh();
#endif
            }
            catch (Exception e) { Note(e is UnauthorizedAccessException ? UiText.T("只读审查副本禁止新建或修改") : e.Message); }
        }
        /// <summary>
        /// In cloud mode only forms whose save button reads the untranslated "关闭" may open; any
        /// form that would save is refused with a note.
        /// </summary>
        void RunForm(Form f, Action save)
        {
            if (commands.IsCloud && f.Save.Content as string != "关闭")
            {
                Note(UiText.T("此操作尚未接入云端，请继续在本机正式版使用。"));
                return;
            }
            // Focus is remembered by automation name, not by element, because Refresh rebuilds the
            // controls and the old element would be gone.
            var focused = System.Windows.Input.Keyboard.FocusedElement as DependencyObject;
            var focusName = focused == null ? null : System.Windows.Automation.AutomationProperties.GetName(focused);
            // The previous flag is restored in finally, so a nested form keeps the outer form's
            // state and an exception from Show still clears it.
            var wasDialogOpen = dialogOpen;
            try
            {
                dialogOpen = true;
                f.Show(save);
            }
            finally { dialogOpen = wasDialogOpen; }
            // Refresh and focus restore run only when Show returns normally.
            Refresh();
            RestoreFocus(focusName);
        }
    }
}
