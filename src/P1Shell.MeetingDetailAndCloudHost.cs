using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Web.Script.Serialization;
using Misavex.Cloud;

namespace Misavex {
    public sealed partial class P1Shell {
        void MeetingDetail(Meeting m) {
            detail.Children.Add(Txt(m.Title, 18, true));
            Line(UiText.T("记录状态"), UiText.T(m.StatusLabel));
            detail.Children.Add(Btn(UiText.T("编辑会议与纪要"), delegate { EditMeeting(m, null, null, null, null); }, true));
            Section(UiText.T("时间与地点"));
            Line(UiText.T("开始"), m.Start == null ? UiText.T("时间待定") : WorkTime.Show(m.Start));
            Line(UiText.T("结束"), m.End == null ? UiText.T("未设置") : WorkTime.Show(m.End));
            Line(UiText.T("地点"), m.Location);
            if (m.Status == "cancelled") Line(UiText.T("取消原因"), m.CancelReason);
            Section(m.Status == "recorded" ? UiText.T("实际参会人员") : m.Status == "cancelled" ? UiText.T("取消前的参会名单") : UiText.T("计划参会人员"));
            if (m.Attendees.Count == 0) detail.Children.Add(Txt(UiText.T("参会人员待补充。"), 12));
            foreach (string id in m.Attendees) {
                // Each click handler captures its own copy of the attendee id.
                string person = id;
                detail.Children.Add(RecordLink(P(person), delegate { Open("person", person); }));
            }
            Section(UiText.T("关联内容"));
            foreach (string id in m.MatterIds) {
                string matter = id;
                detail.Children.Add(RecordLink(UiText.T("事项：") + M(matter), delegate { Open("matter", matter); }));
            }
            if (m.DirectProjectId != null)
                detail.Children.Add(RecordLink(UiText.T("直接项目：") + ProjectName(m.DirectProjectId), delegate { Open("project", m.DirectProjectId); }));
            // Derived projects come from two places: the project of each linked matter that has
            // one, and the effective project of each linked task, with nulls dropped. Distinct
            // lists a project once even when it arrives by both routes.
            var derived = matters.Where(delegate (Matter x) { return m.MatterIds.Contains(x.Id) && x.ProjectId != null; }).Select(delegate (Matter x) { return x.ProjectId; })
                .Concat(tasks.Where(delegate (Todo x) { return m.TaskIds.Contains(x.Id); }).Select(EffectiveProjectId).Where(delegate (string id) { return id != null; })).Distinct();
            foreach (string id in derived) {
                string project = id;
                detail.Children.Add(RecordLink(UiText.T("推导项目：") + ProjectName(project), delegate { Open("project", project); }));
            }
            LinkedFiles("meeting", m.Id);
            Section(UiText.T("议题与纪要"));
            Line(UiText.T("会前议题"), m.Agenda);
            Line(UiText.T("讨论记录"), m.Discussion);
            Line(UiText.T("会议纪要"), m.Minutes);
            Line(UiText.T("会议决定文本"), m.Decisions);
            foreach (string id in m.MatterIds) {
                string matter = id;
                detail.Children.Add(Btn(UiText.T("记录正式费用决策：") + M(matter), delegate {
                    // Built copy: the decision editor EditDecision in P1Shell.FinanceForms.cs, as DecisionScope
                    // (P1Shell.MeetingScopes.cs) opens it for a meeting.
                    EditDecision(matter, m.Id, null);
#if FIRST_COMMIT_COPY
                    var f = new Form(Window, UiText.T("记录正式费用决策"), false);
                    f.Info(UiText.T("将费用决策记录：") + M(matter));
                    var amount = f.Input(UiText.T("确认金额 *"), "", false);
                    var currency = f.Select(UiText.T("币种"), F(Pairs(W("currency_big6")), null, true), null, false,
                        delegate (string from, string to) { return from.StartsWith(F(to) + " ", StringComparison.Ordinal); }, delegate (string v) { return F(v); });
                    // The effective date defaults to the date part of Start(m).
                    var when = f.Date(UiText.T("决策生效日 *"), WorkTime.Date(Start(m)).Date, null, null);
                    var text = f.Text(UiText.T("决定摘要"), "", true);
                    f.AddSave(delegate {
                        decimal value;
                        // The save is checked in order: amount parsing, then amount range, then
                        // the decision date. The date check is passed as a delegate so that it can
                        // be deferred. Any problem rejects the save before any cloud call.
                        string problem = Local(Fund.ParseAmount(amount.Text, out value, currency.Value), Combine(Fund.AmountProblem(value), delegate { return Fund.DateProblem("decision_date", WorkTime.Date(when.Date)); }));
                        if (problem != null) return Reject(f, problem, amount);
                        return RunCloud(f, delegate { return store.RecordMeetingFundDecision(m, matter, value, currency.Value, when.Date, text.Text); });
                    });
                    RunForm(f);
#endif
                }, false));
            }
            Section(string.Concat(UiText.T("关联待办 · "), m.TaskIds.Count));
            WrapPanel Actions = this.Actions();
            // New follow-up tasks cannot be created for a cancelled meeting, but existing tasks
#if FIRST_COMMIT_COPY
            // can still be linked. A new task is linked with the meeting owner as the person.
            if (m.Status != "cancelled") Actions.Children.Add(Btn(UiText.T("新建会后待办"), delegate { NewTask(delegate (Todo t) { store.LinkTask(m, t, person: m.Owner); }); }, false));
#endif
            // can still be linked. Built copy: MeetingScope.NewTask (P1Shell.MeetingScopes.cs) opens the task
            // editor with this meeting as the source, and the task is saved as its follow-up (a
            // meeting has no owner).
            if (m.Status != "cancelled") Actions.Children.Add(Btn(UiText.T("新建会后待办"), delegate { new MeetingScope { shell = this, m = m }.NewTask(); }, false));
            Actions.Children.Add(Btn(UiText.T("关联已有待办"), delegate { LinkTask(m); }, false));
            if (m.TaskIds.Count == 0) detail.Children.Add(Txt(UiText.T("暂无关联待办。新增会创建一条记录；关联已有仅添加引用。"), 12));
            foreach (Todo linked in tasks.Where(delegate (Todo x) { return m.TaskIds.Contains(x.Id); })) {
                Todo t = linked;
                detail.Children.Add(RecordLink(t.Title + " · " + UiText.T(t.StatusLabel) + "\n" + P(t.Owner) + " · " + M(t.MatterId), delegate { Open("task", t.Id); }));
                detail.Children.Add(Btn(UiText.T("解除本次会议关联：") + t.Title, delegate { return new MeetingTaskScope { owner = new MeetingScope { shell = this, m = m }, t = t }.Unlink(); }, false));
            }
            Section(UiText.T("记录信息"));
            Line(UiText.T("最后保存"), WorkTime.Show(m.Updated));
        }
        void LinkTask(Meeting m) {
            // Built through LinkTaskScope (P1Shell.MeetingScopes.cs): every task is listed, linked ones are
            // marked and disabled, and the link is saved through LinkMeetingTask.
            var form = new Form(Window, UiText.T("关联已有待办"), false);
            form.Info(UiText.T("只建立会议引用，负责人、归属、日期和完成状态保持原值。"));
            var scope = new LinkTaskScope { f = form, shell = this, m = m, search = form.Input(UiText.T("搜索待办"), "", false), choice = form.Select(UiText.T("选择待办 *"), new KeyValuePair<string, string>[0]) };
            scope.fill = scope.Fill;
            scope.fill();
            scope.search.TextChanged += scope.OnSearchChanged;
            RunForm(form, scope.Link);
#if FIRST_COMMIT_COPY
            var f = new Form(Window, UiText.T("关联已有待办"), false);
            f.Info(UiText.T("只建立会议引用，负责人、归属、日期和完成状态保持原值。"));
            var search = f.Input(UiText.T("搜索待办"), "", false);
            var choice = f.Select(UiText.T("选择待办 *"), new KeyValuePair<string, string>[0]);
            // The list is rebuilt on every search change, and the current choice id is passed back
            // so a selection that still matches stays selected. Only tasks that are not cancelled
            // or completed are listed. Clip is applied to both the haystack and the search text,
            // and matching ignores case under the current culture.
            Action fill = delegate {
                string id = choice.Value;
                choice.SetItems(Pairs(tasks.Where(delegate (Todo x) { return x.Status != "cancelled" && x.Status != "completed"
                        && Clip(x.Title + " " + M(x.MatterId) + " " + P(x.Owner))
                        .IndexOf(Clip(search.Text), StringComparison.CurrentCultureIgnoreCase) >= 0; })
                    .Select(delegate (Todo x) { return new KeyValuePair<string, string>(x.Id,
                        x.Title + " - " + UiText.T(x.StatusLabel) + " - " + P(x.Owner) + " - " + Day(x.Due)); })), id);
            };
            fill();
            search.TextChanged += delegate { fill(); };
            RunForm(f, delegate {
                // Saving without a choice stays in the form and marks the select field.
                if (choice.Value == null) return Reject(f, UiText.T("请选择一条待办。"), choice);
                var t = tasks.Find(delegate (Todo x) { return x.Id == choice.Value; });
                return RunCloud(f, delegate {
                    // The link and its change-log entry are written inside the same cloud run.
                    store.LinkTask(m, t);
                    store.Add(m.Id, "change", UiText.T("关联已有待办：") + t.Title,
                        t.Id, "meetings", null, "meeting_task");
                });
            });
#endif
        }
        #region Cloud writes
        internal bool CloudPickerOpen {
            get {
                // && binds tighter than ||, so each null check guards only its own IsOpen.
                return reminderPopover != null && reminderPopover.IsOpen
                    || HasOpenPicker(Window) || calendarMonthPopup != null && calendarMonthPopup.IsOpen
                    || calendarFilterPopup != null && calendarFilterPopup.IsOpen;
            }
        }
        internal bool CloudFormOpen {
            get {
                // Week-view drafts, drags and pending changes count as an open form, as well as
                // dialogs and command forms.
                return dialogOpen || cloudForms.Count > 0 || weekDraft != null || weekDragDay != null || weekChange != null;
            }
        }
        internal Window CloudFormOwner {
            // cloudForms is a stack, so the topmost command form owns any new prompt. With no form
            // open, the main window owns it.
            get { return cloudForms.Count > 0 ? cloudForms.Peek().Window : Window; }
        }
        /// <summary>
        /// The cloud host adds the pages only the cloud program has.
        /// </summary>
        internal void AddCloudNav(string key, string label, int index) { AddNav(key, label, index); }
        internal void AttachCloud(P5Host host) {
            cloudHost = host;
            commands = new CloudCommands(store, host);
            // The caption's close button hides the window to the tray once the host has one.
            DesktopHideRequest = delegate { if (host.Desktop != null) host.Desktop.Hide(); else SystemCommands.CloseWindow(Window); };
            ReadTaskViewPreference = host.Client.ReadTaskViewPreference;
            WriteTaskViewPreference = delegate (string target) {
                if (!host.Client.SaveTaskViewPreference(target))
                    Note(UiText.T("视图已切换，本机暂未能保存该偏好。"));
            };
            RemoteSearch = RefreshCloudSearch;
            SearchHasSnapshot = delegate { return host.Snapshot != null; };
            RemoteReminderNow = delegate { return host.ReminderNow; };
            RemoteReminderPoll = delegate { host.PollCloudReminders(false); };
            RemoteRefresh = delegate { host.Refresh(true); };
            ManualRemoteRefresh = host.ManualRefresh;
            SetupAccountFooter();
            SetupCloudStatus();
            SetupSettingsPages();
            ((StackPanel)problems.Parent).Children.Insert(0, cloudMessages);
            CloudState();
        }
        internal void CloudRepaint() {
            if (cloudHost == null || cloudHost.Closed) return;
            var scroll = FindScroll(list);
            // Refresh rebuilds the list, so the scroll offset, page and query are captured first.
            // The offset is restored after layout through the dispatcher, and only if the user has
            // not moved to another page or query in the meantime.
            double offset = scroll == null ? 0 : scroll.VerticalOffset;
            string page = view.Page, term = view.Query;
            Refresh();
            Window.Dispatcher.BeginInvoke((Action)(delegate {
                if (view.Page != page || view.Query != term) return;
                var restored = FindScroll(list);
                if (restored != null) restored.ScrollToVerticalOffset(offset);
            }));
        }
        internal void CloudNotice(string message) {
            // The recover button is rebuilt below only while a save is pending or the host is
            // offline.
            cloudRecover = null;
            cloudMessages.Children.Clear();
            // A pending save supplies a default message. Offline with a snapshot appends the cache
            // time, using the offline text when there is no other message.
            if (string.IsNullOrEmpty(message) && cloudHost != null && cloudHost.HasPending)
                message = UiText.T("上次保存结果尚未确认，请先核对，避免重复提交。");
            if (cloudHost != null && !cloudHost.Online && cloudHost.Snapshot != null)
                message = (message ?? UiText.T("离线，只能查看。")) + UiText.T(" 最近缓存：") + WorkTime.Show(cloudHost.Snapshot.server_time);
            if (!string.IsNullOrEmpty(message)) {
                var label = Txt(message, 12);
                label.Foreground = UiTheme.Brush("#7D5721");
                cloudMessages.Children.Add(label);
            }
            if (cloudHost != null && (cloudHost.HasPending || !cloudHost.Online)) {
                var tools = new WrapPanel();
                cloudRecover = Btn(cloudHost.HasPending ? UiText.T("核对上次保存") : UiText.T("重新连接"), delegate { return SyncCloud(); });
                tools.Children.Add(cloudRecover);
                cloudMessages.Children.Add(tools);
            }
        }
        void AfterCloudRender() { CloudState(); }
        internal void CloudState() {
            if (HasAccountPage) {
                foreach (var pair in navButtons) pair.Value.Tag = null;
                searchButton.Tag = null;
            }
            if (cloudHost == null) return;
            UpdateAssistantInput();
            UpdateCloudStatus();
            newButton.IsEnabled = cloudHost.Writable && view.Page != "reminder";
            quick.IsEnabled = cloudHost.Writable;
            quickAddButton.IsEnabled = cloudHost.Writable;
            cloudAccount.IsEnabled = !cloudHost.Busy;
            cloudAccount.Tag = HasAccountPage ? "selected" : null;
            UpdateAccountFooter();
            SynchronizeAssistantIdentity();
            UpdateConnectionPage();
            RefreshReminderSurface();
            refreshButton.ToolTip = cloudHost.Reading ? UiText.T("取消读取（F5）") : UiText.T("刷新（F5）");
            // Recovery needs an idle host, no read in progress and a current client account.
            if (cloudRecover != null) cloudRecover.IsEnabled = !cloudHost.Busy && !cloudHost.Reading && cloudHost.Client.Current != null;
            CloudCommandState(detail);
            CloudCommandState(filters);
            CloudCommandState(banner);
            CloudSearchStatus();
            foreach (var form in cloudForms) {
                // A pending save locks the inputs of every open form. Only ShowRecoveredConflict
                // unlocks them, and only for the top form. The Save state is re-evaluated each
                // time.
                if (cloudHost.HasPending) form.SetCloudInputLocked(true);
                form.Save.IsEnabled = form.CanSave == null || form.CanSave();
                Button[] tools;
                if (cloudFormTools.TryGetValue(form, out tools)) {
                    // tools[0] is reconnect and tools[1] is check-result. The two are never
                    // visible together.
                    tools[0].Visibility = !cloudHost.Online && !cloudHost.HasPending ? Visibility.Visible : Visibility.Collapsed;
                    tools[1].Visibility = cloudHost.HasPending ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }
        /// <summary>
        /// This walks the whole visual tree and touches only buttons tagged "async-command",
        /// including buttons nested inside other buttons.
        /// </summary>
        void CloudCommandState(DependencyObject node) {
            var button = node as Button;
            if (button != null && button.Tag as string == "async-command")
                button.IsEnabled = cloudHost.Writable;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++) CloudCommandState(VisualTreeHelper.GetChild(node, i));
        }
        void ConfigureCommandForm(Form f) {
            if (cloudHost == null) return;
            // allowed is captured once, so a form whose Save started disabled never becomes
            // savable. Saving also needs the host online, and a nested form (more than one open)
            // is blocked while a status conflict stands.
            bool allowed = f.Save.IsEnabled;
            cloudForms.Push(f);
            f.CloseMessage = delegate { return cloudHost.HasPending ? UiText.T("上次保存结果尚未确认。关闭表单后，仍可在主窗口或下次启动时核对；不会重新提交一份新记录。继续关闭吗？") : UiText.T("本次修改尚未保存。放弃修改并关闭吗？"); };
            f.CanSave = delegate { return allowed && cloudHost.Online && (cloudForms.Count <= 1 || !cloudHost.StatusConflict); };
            f.Save.IsEnabled = f.CanSave();
            if (!cloudHost.Writable) {
                f.SetCloudInputLocked(true);
                f.SetError(UiText.T("当前为只读模式，请重新连接后操作。"));
            }
            var recover = f.FooterButton(UiText.T("重新连接"), delegate { return SyncCloud(); }, false);
            var check = f.FooterButton(UiText.T("核对保存结果"), async delegate {
                try {
                    await SyncCloud();
                } catch (Exception ex) {
                    // Reauthentication errors are rethrown inside HandleAuthErrors so the host
                    // handles them. Cancellation is silent. On CONFLICT the view refreshes if the
                    // form is still shown.
                    if (P5Host.Cloud(ex) != null && cloudHost.IsReauthenticationError(P5Host.Cloud(ex))) cloudHost.HandleAuthErrors(delegate { throw ex; });
                    else if (!(ex is OperationCanceledException)) cloudHost.Notice("failed", UiText.T("核对失败"), ex.Message);
                    if (f.Window.IsVisible && P5Host.Cloud(ex) != null && P5Host.Cloud(ex).code == "CONFLICT") Refresh();
                }
                return;
            }, false);
            check.Visibility = cloudHost.HasPending ? Visibility.Visible : Visibility.Collapsed;
            if (!f.IsInline) {
                // Only windowed forms pause cloud commands while they lose focus and resume them
                // on activation. These handlers are never removed.
                EventHandler activated = delegate { cloudHost.ResumeCloudCommands(); };
                EventHandler deactivated = delegate { cloudHost.PauseCloudCommands(); };
                f.Window.Activated += activated;
                f.Window.Deactivated += deactivated;
            }
            cloudFormTools[f] = new[] { recover, check };
            CloudState();
        }
        void FinishCommandForm(Form f) {
            if (cloudHost == null) return;
            // This pops the top form whatever f is, so command forms must finish in reverse order
            // of opening.
            cloudForms.Pop();
            cloudFormTools.Remove(f);
            cloudHost.ClearFormVersions();
            // The status conflict applies to the whole form stack and is cleared only when the
            // last form closes.
            if (cloudForms.Count == 0) cloudHost.StatusConflict = false;
            if (cloudAfterForm != null) {
                // The deferred action is cleared before it is posted, so it runs once and only
                // after this form has closed.
                var after = cloudAfterForm;
                cloudAfterForm = null;
                Window.Dispatcher.BeginInvoke(after);
            }
            CloudState();
        }
        internal void CloudPendingResolved() {
            if (cloudForms.Count > 0) {
                // The form is marked clean first so that accepting it does not prompt about
                // unsaved changes.
                cloudForms.Peek().MarkClean();
                cloudForms.Peek().Accept();
            }
        }
        internal void AdoptCloud(Misavex.Cloud.WorkRecord record) {
            if (cloudForms.Count > 0) {
                cloudForms.Peek().MarkClean();
                cloudForms.Peek().Accept();
            }
            // If a form is still open, the record opens after FinishCommandForm. With a null
            // record the deferred call returns at once.
            cloudAfterForm = delegate { EditCloudRecord(record); };
            if (!CloudFormOpen && record != null) {
                cloudAfterForm = null;
                EditCloudRecord(record);
            }
        }
        internal void ShowRecoveredConflict(Misavex.Cloud.WorkCommand command) {
            // Reschedule drafts have no form to reopen and are only reported as a note.
            if (command.action == "reschedule") {
                Note(UiText.T("周历时间调整") + " · " + UiText.T("拟调整为 ") + WeekSchedule.Label(command.Draft()));
                return;
            }
            // An open form still holds the restored input, so it is unlocked and told to save
            // again rather than opening a new editor.
            if (cloudForms.Count > 0) {
                cloudForms.Peek().SetCloudInputLocked(false);
                cloudForms.Peek().SetError(UiText.T("上次保存未提交，原输入已恢复。请再次保存以比较云端最新内容。"));
                CloudState();
                return;
            }
            if (cloudHost.Snapshot == null) return;
            Refresh();
            Action open = null;
            string id = command.Draft().id;
            // A throwaway in-memory store built from the snapshot plus the draft lets editors open
            // on the drafted values. open runs after the store is disposed, so editors get only
            // the records already read from it.
            using (var snapshot = new TaskStore(":memory:", false)) {
                snapshot.ProjectCloud(WorkData.WithDraft(cloudHost.Snapshot, command));
                switch (command.kind) {
                    case "task": {
                        var t = snapshot.Find(id);
                        Meeting source = null;
                        if (command.action == "meeting_task") {
                            source = snapshot.Meetings().Find(delegate (Meeting x) { return x.Id == command.parent_id; });
                            // The parent version from the command wins so the save compares
                            // against the version the draft was based on. ?? keeps the snapshot
                            // version when the command has none.
                            if (source != null) source.Version = command.parent_version ?? source.Version;
                        }
                        var joined = command.NewMeeting();
                        Meeting recovered = joined == null ? null : snapshot.Meetings().Find(delegate (Meeting x) { return x.Id == joined.id; });
                        open = delegate { EditTask(t, null, null, source, null, recovered); }; break;
                    }
                    case "person": {
                        var p = snapshot.People().Find(delegate (Person x) { return x.Id == id; });
                        var profile = command.Draft();
                        open = id == "self" ? (Action)delegate { EditMyProfile(profile); } : delegate { EditPerson(p, null); }; break;
                    }
                    case "matter": {
                        var m = snapshot.Matters().Find(delegate (Matter x) { return x.Id == id; });
                        open = delegate { EditMatter(m, null); }; break;
                    }
                    case "project": {
                        var p = snapshot.Projects().Find(delegate (Project x) { return x.Id == id; });
                        open = delegate { EditProject(p); }; break;
                    }
                    case "meeting": {
                        var m = snapshot.Meetings().Find(delegate (Meeting x) { return x.Id == id; });
                        open = delegate { EditMeeting(m, null, null, null, null); }; break;
                    }
                    case "followup": {
                        var cloudFollow = WorkData.Find(WorkData.WithDraft(cloudHost.Snapshot, command), "followup", id);
                        var f = snapshot.FollowUps(cloudFollow.task_id).Find(delegate (FollowUp x) { return x.Id == id; });
                        // A follow draft reopens Follow on its parent task with the drafted
                        // waiting person. If the parent task is missing, nothing opens.
                        if (command.action == "follow") {
                            Action parentOpen = null;
                            var t = snapshot.Find(command.parent_id);
                            if (t != null) {
                                t.Version = command.parent_version ?? t.Version;
                                t.WaitingPerson = cloudFollow.person_id;
                                parentOpen = delegate { Follow(t, f); };
                            }
                            open = parentOpen;
                        } else open = delegate { Correct(f, command.reason); };
                        break;
                    }
                }
            }
            if (open != null) open();
        }
        void EditCloudRecord(Misavex.Cloud.WorkRecord r) {
            if (r == null) return;
            // Lists are refreshed before the lookups so the editor gets the latest record.
            Refresh();
            switch (r.kind) {
                case "task": EditTask(tasks.Find(delegate (Todo x) { return x.Id == r.id; }), null); break;
                case "person":
                    if (r.id == "self") EditMyProfile(r);
                    else EditPerson(people.Find(delegate (Person x) { return x.Id == r.id; }), null); break;
                case "matter": EditMatter(matters.Find(delegate (Matter x) { return x.Id == r.id; })); break;
                case "project": EditProject(projects.Find(delegate (Project x) { return x.Id == r.id; })); break;
                case "meeting": EditMeeting(meetings.Find(delegate (Meeting x) { return x.Id == r.id; }), null, null, null); break;
                case "followup":
                    var f = store.FollowUps(r.task_id).Find(delegate (FollowUp x) { return x.Id == r.id; });
                    // Only follow-ups are skipped when not found. The other kinds pass whatever
                    // Find returns.
                    if (f != null) Correct(f, null);
                    break;
            }
        }
        #endregion
    }
}
