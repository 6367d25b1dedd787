using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Misavex {
    public sealed partial class P1Shell {
        private sealed partial class ViewState {
			public string Owner, Waiting, Matter, Plan, Kind, Id, Project;
			public bool AgendaOpen, CalendarFilters, CalendarUnscheduled;
			public double Scroll;
			public bool SearchCompleted, SearchCancelled;
            /// <summary>
            /// MemberwiseClone is shallow, so SearchLimits is copied to keep the two states from
            /// sharing one dictionary.
            /// </summary>
            public ViewState Copy() {
                ViewState copy = (ViewState)MemberwiseClone();
                copy.SearchLimits = new Dictionary<string, int>(SearchLimits);
                return copy;
            }
        }
        private static readonly Brush Blue = UiTheme.Brush("#3467E8");
        private static readonly Brush Muted = UiTheme.Brush("#738197");
        private static readonly string[] FollowingStates = { "active", "paused", "ended" };
        /// <summary>
        /// The whole message must be an approval phrase, optionally followed by punctuation or
        /// whitespace. Longer messages that merely contain one do not match.
        /// </summary>
        private static readonly Regex FollowingApproval = new Regex(
            @"^(?:按这个做|就按这个做|按这个方案做|确认开始|开始关注|就这样|可以|开始吧|go ahead|apply this|start (?:this|the) follow)[。！.!\s]*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Anchored at the start, with optional polite or "for me" prefixes. "关注" is excluded when
        /// followed by 列表, 功能 or 设置.
        /// </summary>
        private static readonly Regex FollowingInstruction = new Regex(
            @"^(?:(?:请|麻烦)\s*)?(?:(?:帮我|替我)\s*)?(?:持续关注|主动关注|长期关注|一直关注|关注(?!列表|功能|设置)|盯着|盯到|盯一下|看着|跟踪|重新关注|调整.{0,30}关注|keep (?:an eye on|watching)|monitor|(?:watch|track|follow)\b)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex FollowingAdjustment = new Regex(
            @"^(?:(?:请|麻烦|帮我)\s*)?(?:把.{0,40}(?:改到|延到|改为|改成)|调整|改到|延长|延至|延到|只关注|改成|改为|重新关注|继续关注|(?:extend|change|update|restart)\b)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Unanchored, so a negation or hypothetical anywhere in the message matches.
        /// </summary>
        private static readonly Regex FollowingDiscussion = new Regex(
            @"(?:不要|无需|无须|不必|不用|暂不|暂时别|先别|只想|仅读|仅想|只给|先出|先给|方案再|如何|怎么|如果|假设|是否|能不能|what if|how (?:to|can|do|would)|don't|do not|only explain|proposal first|before starting)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex FollowingDeadline = new Regex(
            @"(?:截至|截止|为止|到期|(?:关注|盯|跟踪)到|(?:到|至)\s*(?:周|星期|本|下|今|明|后|\d)|之前|以前|月底|本周末|\d{1,2}(?:月|日|号)|\d{4}-\d{2}-\d{2}|周[一二三四五六日天末]前|明晚|明天|后天|until|through|end of|by (?:tomorrow|next|\w+day))",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex FollowingClarification = new Regex(
            @"(?:哪个项目|哪一个|哪一项|什么时候|哪天|截止|结束时间|which (?:project|one)|deadline|until when)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly LocalAttachment[] NoAssistantAttachments = new LocalAttachment[0];
        /// <summary>
        /// Matches markers such as "[F12.3]", capturing "12.3"; each part has 1 to 3 digits.
        /// </summary>
        private static readonly Regex AssistantFileMarker = new Regex(@"\[F(\d{1,3}\.\d{1,3})\]", RegexOptions.CultureInvariant);
        /// <summary>
        /// \G chains each match to the end of the previous one, so cells are read back to back and
        /// parsing stops at the first gap. Doubled quotes escape a quote inside the value, and rows
        /// run 1 to 9999999 with no leading zero. For example, A1="x" B2="a""b" yields two cells.
        /// </summary>
        private static readonly Regex WorkbookCitationCell = new Regex(
            @"\G\s*(?<column>[A-Z]{1,3})(?<row>[1-9][0-9]{0,6})=""(?<value>(?:[^""]|"""")*)""(?=\s|\z)",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Any selection already attached is dropped first, and the picker stays open so the user
        /// can confirm what is left. Nothing is attached in that same pass.
        /// </summary>
        private void AddAssistantProjectAttachments(ProjectFilePicker picker, long revision) {
            List<LocalAttachment> files;
            if (!assistantAttachments.TryGetValue(picker.Thread, out files)) files = new List<LocalAttachment>();
            // RemoveAll returns how many entries it dropped. A nonzero count means the remaining
            // selection changed underneath the user.
            if (picker.Selected.RemoveAll(s => ProjectFileAlreadyAttached(s.File, files)) != 0) {
                picker.ChangedSelection();
                picker.Report(UiText.T("已跳过输入框中已有的资料，请确认剩余选择。"));
                return;
            }
            if (picker.Selected.Count == 0) return;
            // The cap of 3 counts files already in the thread plus the new selection. For example,
            // 2 attached plus 2 selected gives 4, which is rejected.
            if (files.Count + picker.Selected.Count > 3) {
                picker.Report(UiText.F("最多添加 {0} 个文件，请先取消一项。", 3));
                return;
            }
            // Managed assets start in the fetching state. Each attachment gets its own token
            // source so its read can be cancelled on its own.
            LocalAttachment[] created = picker.Selected.Select(s => new LocalAttachment {
                name = s.File.Name, projectFile = s.File, projectScope = s.Scope,
                projectRevision = revision,
                fetching = s.File.Asset.Source == "managed",
                reading = new CancellationTokenSource()
            }).ToArray();
            CloseAssistantProjectFiles(false, true);
            QueueAssistantAttachments(picker.Thread, files, created);
        }
        /// <summary>
        /// Files count as the same content on a matching asset id or a matching non-empty hash. Two
        /// local files also match when their locations are equal, ignoring case.
        /// </summary>
        private static bool SameProjectContent(AssistantProjectFile a, AssistantProjectFile b) {
            return a.Asset.Id == b.Asset.Id
                || SameFileHash(a.Asset.Hash, b.Asset.Hash)
                || a.Asset.Source == "local"
                   && b.Asset.Source == "local"
                   && string.Equals(a.Asset.Location, b.Asset.Location, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// A null or empty hash never matches, so two files that both lack a hash are not treated
        /// as duplicates.
        /// </summary>
        private static bool SameFileHash(string a, string b) {
            return !string.IsNullOrEmpty(a)
                && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// A file is a duplicate if it matches an attachment's project file, the hash of data
        /// already read, or a local path.
        /// </summary>
        private static bool ProjectFileAlreadyAttached(AssistantProjectFile file,
                IEnumerable<LocalAttachment> attachments) {
            return attachments.Any(a => (a.projectFile != null && SameProjectContent(file, a.projectFile))
                || (a.data != null && SameFileHash(file.Asset.Hash, a.data.sha256))
                || file.Asset.Source == "local"
                   && string.Equals(a.path, file.Asset.Location, StringComparison.OrdinalIgnoreCase));
        }
        private void RemoveDuplicateAssistantProjectAttachments(string thread, List<LocalAttachment> files) {
            // Walks backwards so RemoveAt never shifts entries not yet visited. Stopping at index
            // 1 keeps the earliest copy, since the first item has nothing before it.
            for (int i = files.Count - 1; i > 0; i--) {
                LocalAttachment file = files[i];
                // Only successfully read files are compared, and at least one of the pair must be
                // a project file. Failed reads are never removed here.
                if (file.data != null && file.data.error == null && files.Take(i).Any(prior =>
                        ((prior.projectFile != null || file.projectFile != null)
                            && prior.data != null && prior.data.error == null
                            && SameFileHash(prior.data.sha256, file.data.sha256)))) {
                    files.RemoveAt(i);
                    // The notice is shown only when the thread being cleaned is the one on screen.
                    if (assistantThreadId == thread)
                        assistantNotice.Text = UiText.F("已跳过重复文件「{0}」。", file.name);
                }
            }
        }
        private void RetryAssistantProjectAttachment(LocalAttachment file) {
            string thread = assistantThreadId;
            List<LocalAttachment> files;
            // A non-null reading token means a read is already running. The file must also still
            // belong to the current thread's list.
            if (!CanAttachAssistantFiles || file.projectFile == null || file.projectUnavailable || file.reading != null
                    || !assistantAttachments.TryGetValue(thread, out files) || !files.Contains(file))
                return;
            // Earlier read results are cleared so the retry starts from an empty state instead of
            // showing stale content.
            file.data = null;
            file.sheets = null;
            file.includeTextPages = false;
            file.fetching = true;
            file.reading = new CancellationTokenSource();
            assistantAttachmentRetries.Remove(thread);
            RenderAssistantAttachments();
            UpdateAssistantInput();
            ReadAssistantAttachment(thread, files, file, true);
        }
        /// <summary>
        /// Cloud auth failures become a removed-or-inaccessible message. Any other unexpected
        /// exception gets a generic ask to reselect the file.
        /// </summary>
        private static string ProjectAttachmentError(Exception ex) {
            if (ex is ProjectAttachmentFailure) return ex.Message;
            Misavex.Cloud.CloudFailure cloud = ex as Misavex.Cloud.CloudFailure;
            if (cloud != null) return cloud.AuthInvalid
                ? "资料已移除或无法访问。" : cloud.Message;
            return "读取失败，请重新选择文件。";
        }
        internal void ReconcileAssistantProjectFiles(Misavex.Cloud.Snapshot snapshot) {
            // A snapshot from another account is ignored and leaves the attachments untouched.
            if (!SameProjectFollowAccount(snapshot.account_id)) return;
            // Only attachments last checked against an older revision are processed. Each one then
            // takes the snapshot's revision, so the same snapshot is never applied twice.
            LocalAttachment[] files = assistantAttachments.Values
                .SelectMany(f => f).Where(f => f.projectFile != null
                    && f.projectRevision < snapshot.revision).ToArray();
            if (files.Length == 0) return;
            AssistantProjectFileCatalog catalog = new AssistantProjectFileCatalog(
                snapshot, snapshot.account_id);
            bool changed = false;
            foreach (LocalAttachment file in files) {
                AssistantProjectFile current = catalog.Find(
                    file.projectFile.Asset.Id, file.projectScope);
                // A file missing from the catalog is marked unavailable. A file still present but
                // at a different version gets an "updated, can re-add" status instead.
                string would = current != null && !file.projectFile.SameVersion(current)
                    ? "原资料已更新，可重新添加。" : null;
                bool unavailable = current == null;
                changed |= unavailable != file.projectUnavailable || would != file.projectStatus;
                file.projectUnavailable = unavailable;
                file.projectStatus = would;
                file.projectRevision = snapshot.revision;
            }
            // Redraws happen only when some flag or status actually changed.
            if (changed) {
                RenderAssistantAttachments();
                UpdateAssistantInput();
            }
        }
        internal void OpenNotificationTask(string id) { Open("task", id); }
        private void OpenNotificationSettings() {
            // The settings version is captured when the dialog opens and is sent with the
            // reminder-settings save.
            long version = commands.ReminderSettingsVersion;
            Misavex.Cloud.Snapshot state = cloudHost.Snapshot;
            Form f = new Form(Window, UiText.T("通知"), true);
            accountPageCard.Background = Brushes.Transparent;
            accountPageCard.BorderThickness = new Thickness(0);
            accountPageCard.Padding = new Thickness(0);
            TextBlock heading = Txt(UiText.T("通知方式"), 18, true);
            heading.Margin = new Thickness(0, 4, 0, 12);
            f.Add(heading);
            StackPanel group = new StackPanel();
            f.Add(new Border {
                Background = UiTheme.Brush("#FFFFFF"), BorderBrush = UiTheme.Brush("#E1E7F0"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                SnapsToDevicePixels = true, Child = group
            });
            CheckBox app = NotificationToggle(f, group, UiText.T("应用内通知"),
                UiText.T("在 FlowySpace 中显示到期提醒"), store.ReminderPopupsEnabled, false);
            CheckBox native = NotificationToggle(f, group, UiText.T("系统通知"),
                UiText.T("FlowySpace 在后台或托盘运行时提醒"),
                cloudHost.Client.SystemNotificationsEnabled, false);
            string email = cloudHost.Client.Current == null ? UiText.T("未登录") : cloudHost.Client.Current.email;
            CheckBox mail = NotificationToggle(f, group, UiText.T("邮件通知"),
                UiText.T("到时逐条发送至 ") + email,
                state != null && state.reminder_email, true);
            // E-mail stays disabled when there is no snapshot or notification_schema is 0.
            mail.IsEnabled = state != null && state.notification_schema > 0;
            ProjectFollowSettingsControls follow = new ProjectFollowSettingsControls();
            // Saved values are captured at open, so only toggles that differ from them are written
            // back.
            bool savedApp = store.ReminderPopupsEnabled;
            bool savedMail = state != null && state.reminder_email;
            MountAccountForm(f, async delegate {
                bool appChanged = app.IsChecked != savedApp;
                bool mailChanged = mail.IsChecked != savedMail;
                // Built: e-mail goes with the settings_v2 command of the first commit's other
                // notification dialog (user_Click, P1Shell.AssistantAttachmentFile.cs), which carries both flags, so a
                // popup change made at the same time rides along instead of racing it on one version.
                Task settings = mailChanged
                    ? cloudHost.CommitReminder(new Misavex.Cloud.ReminderCommand { action = "settings_v2",
                        enabled = app.IsChecked == true, email_enabled = mail.IsChecked == true, settings_version = version })
                    : Task.CompletedTask;
#if FIRST_COMMIT_COPY
                Task settings = mailChanged
                    ? commands.SaveReminderSettingsAsync(new ReminderSettings(
                        mail.IsChecked == true, version))
                    : Task.CompletedTask;
#endif
                // The prompt appears only when switching system notifications on from off. If it
                // is declined, the box is unchecked and the setting is stored as off.
                if (native.IsChecked == true && !cloudHost.Client.SystemNotificationsEnabled && !await PromptAnyKeyAsync())
                    native.IsChecked = false;
                cloudHost.Client.SetSystemNotifications(native.IsChecked == true);
                // Built: the popup setting alone goes through SetReminderPopups on the same version.
                Task popups = appChanged && !mailChanged
                    ? commands.SetReminderPopups(app.IsChecked == true, version)
                    : Task.CompletedTask;
#if FIRST_COMMIT_COPY
                Task popups = appChanged
                    ? commands.SetReminderPopupsAsync(app.IsChecked == true)
                    : Task.CompletedTask;
#endif
                // The reminder and popup saves run concurrently. Follow settings are saved only
                // after both finish.
                await Task.WhenAll(settings, popups);
                await SaveProjectFollowSettings(follow);
                f.Accept();
                Note(UiText.T("通知设置已保存。"));
            });
            AddProjectFollowSettings(f, follow);
        }
        /// <summary>
        /// Switching system notifications on sends a test notification and asks whether it
        /// arrived. It stays off when Windows refused it or the user did not see it.
        /// </summary>
        private async Task<bool> PromptAnyKeyAsync() {
            if (cloudHost.Desktop == null || cloudHost.Client.Current == null) return false;
            bool before = cloudHost.Client.SystemNotificationsEnabled;
            cloudHost.Client.SetSystemNotifications(true);
            bool sent = cloudHost.Desktop.Send(cloudHost.Client.Current.account, null, UiText.T("FlowySpace 系统通知已开启"), UiText.T("FlowySpace 在后台或托盘运行时会这样提醒你。"), "notice-check");
            cloudHost.Client.SetSystemNotifications(before);
            if (!sent) {
                DotoDialog.Show(Window, cloudHost.Desktop.Error ?? UiText.T("系统通知暂时不可用，请检查 Windows 通知设置"), UiText.T("系统通知"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // The question waits until Windows has had a moment to show the notification.
            await Task.Delay(1500);
            return DotoDialog.Show(Window, UiText.T("已发送一条测试通知。你看到了吗？"), UiText.T("系统通知"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }
        private CheckBox NotificationToggle(Form f, StackPanel group, string name, string description, bool value, bool last) {
            Grid row = new Grid { Height = 76, Margin = new Thickness(18, 0, 18, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 24, 0) };
            TextBlock title = Txt(name, 14, true);
            title.Margin = new Thickness(0, 0, 0, 4);
            text.Children.Add(title);
            TextBlock subtitle = Txt(description, 12, false);
            subtitle.Foreground = Muted;
            subtitle.Margin = new Thickness(0);
            subtitle.TextWrapping = TextWrapping.Wrap;
            // The row has a fixed 76 height, so long descriptions wrap and then trim. The tooltip
            // keeps the full text.
            subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
            subtitle.ToolTip = description;
            text.Children.Add(subtitle);
            row.Children.Add(text);
            CheckBox toggle = new CheckBox {
                IsChecked = value, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0),
                Style = (Style)Window.Resources["AssistantMemorySwitch"]
            };
            Grid.SetColumn(toggle, 1);
            AutomationProperties.SetName(toggle, name);
            AutomationProperties.SetHelpText(toggle, description);
            row.Children.Add(toggle);
            group.Children.Add(row);
            // The last row passes last = true so no divider is drawn under it.
            if (!last) group.Children.Add(new Border {
                Height = 1, Background = UiTheme.Brush("#E5EAF2"), Margin = new Thickness(18, 0, 18, 0),
                SnapsToDevicePixels = true
            });
            f.Track(() => toggle.IsChecked.ToString());
            return toggle;
        }
        private static KeyValuePair<string, string> K(string k) { return K(k, TaskStore.SearchKindName(k)); }
        private void SetSearchKind(string s) { view.SearchKind = s; ResetSearch(); }
        private void ClearSearchKinds() {
            // Resets the kind, completion flags, per-kind limits, query and selection together.
            view.SearchKind = "";
            view.SearchCompleted = view.SearchCancelled = false;
            view.SearchLimits.Clear();
            view.Query = "";
            view.Id = null;
            Refresh();
            FocusSearch();
        }
        /// <summary>
        /// Only pending reminders due at or before ReminderNow count.
        /// </summary>
        private bool Due(Reminder r) { return r.State == "pending" && WorkTime.Local(r.Due) <= ReminderNow; }
        private static string ReminderKey(Reminder r) { return r.Id; }
        private static int Width(BitmapFrame frame) { return frame.PixelWidth; }
        private void QuickAddClick(object s, RoutedEventArgs e) { NewCurrent(); }
        private void QuickAddKey(object s, KeyEventArgs e) { if (e.Key == Key.Return) { QuickAdd(); e.Handled = true; } }
        private void QuickTextChanged(object s, TextChangedEventArgs e) { quickId = null; }
        private void UndoClick(object s, RoutedEventArgs e) { UndoComplete(); }
        private void QueryTextChanged(object s, TextChangedEventArgs e) { QueryChanged(); }
        private void ListChanged(object s, SelectionChangedEventArgs e) {
            // Selection changes raised while refreshing are ignored so a rebuild does not count as
            // a user pick.
            if (refreshing) return;
            ListBoxItem item = list.SelectedItem as ListBoxItem;
            if (item == null) return;
            Row row = item.Tag as Row;
            if (row == null) return;
            // The current view is remembered before the selection replaces Kind and Id.
            Remember();
            view.Kind = row.Kind; view.Id = row.Id;
            if (view.Page == "search") Refresh(); else RenderDetail();
        }
        private void WindowSizeChanged(object s, SizeChangedEventArgs e) { Layout(); }
        /// <summary>
        /// Skipped while a dialog or picker is open.
        /// </summary>
        private void ActivatedEvent(object s, EventArgs e) { if (!dialogOpen && !HasOpenPicker(Window)) Safe(UserRefresh); }
        private void KeyDown(object s, KeyEventArgs e) {
            if (dialogOpen || (Keyboard.Modifiers & ModifierKeys.Control) == 0
                    || e.Key != Key.N) return;
            // On the following page Ctrl+N is marked handled even when offline, so it never falls
            // through to NewCurrent.
            if (IsFollowingPage) {
                if (cloudHost.Online) StartFollowingComposer();
                e.Handled = true;
                return;
            }
            NewCurrent();
            e.Handled = true;
        }
        private void ClockTick(object s, EventArgs e) {
            Safe(delegate {
                // On a day change, the shown day follows today only when FollowToday is set.
                if (lastDay != WorkTime.Now.Date) { lastDay = WorkTime.Now.Date; if (view.FollowToday) view.Day = lastDay; if (!dialogOpen) Refresh(); }
                if (!HasAccountPage && view.Page == "today" && view.Day == WorkTime.Now.Date) heading.Text = TodayGreeting();
                Poll();
                // The undo button hides once undoUntil has passed.
                if (undoBefore != null && DateTime.UtcNow > undoUntil) { undoBefore = null; undoButton.Visibility = Visibility.Collapsed; }
            });
        }
        private void ClockStopped(object s, EventArgs e) { timer.Stop(); }
        private void DueClick(object s, RoutedEventArgs e) { Poll(); }
        private bool SearchTodo(Todo t) { return Match(t.Title + " " + t.Notes + " " + P(t.WaitingPerson)); }
        private bool SearchPerson(Person p) { return Match(p.Name + " " + p.Organization + " " + p.Description); }
        private bool SearchMatter(Matter m) {
            return Match(m.Title + " " + m.Description)
                && (view.Project == null || m.ProjectId == view.Project)
                && (view.Owner == null || m.Owner == view.Owner)
                && (view.State == "全部历史" || m.Status == (view.State == "已完成" ? "completed" : "active"));
        }
        private static bool Waiting(Todo t) { return t.Status == "waiting"; }
        private static string Date(Todo t) { return t.FollowAt; }
        private bool ReminderDue(Reminder r) {
            return WorkTime.Local(r.Due) <= ReminderNow && ReminderStateMatches(r);
        }
        private bool Search(Todo t) {
            // The unplanned page keeps only active tasks with no planned, due or follow-up date.
            return StateMatch(t) && (view.Page != "unplanned" || t.Active && t.Planned == null && t.Due == null && t.FollowAt == null)
                && (view.Owner == null || t.Owner == view.Owner) && (view.Waiting == null || t.WaitingPerson == view.Waiting)
                && (view.Matter == null || t.MatterId == view.Matter)
                && (view.Project == null || EffectiveProjectId(t) == view.Project)
                && (view.Plan == null || t.Planned == view.Plan)
                && Match(t.Title + " " + t.Notes);
        }
        private static bool Overdue(Todo t) { return t.IsOverdue(WorkTime.Now); }
        /// <summary>
        /// Tasks with neither date sort under "9999", after strings that begin with a smaller year.
        /// </summary>
        private static string Sort(Todo t) { return t.FollowAt ?? t.Planned ?? "9999"; }
        private bool NotMarkingReminder(string id) { return !markingReminders.Contains(id); }
        private bool IsCurrentAssistantThread(Misavex.Cloud.AssistantThread t) { return t.id == assistantThreadId; }
        private static bool HasSelection(AssistantMessageText v) { return !v.Selection.IsEmpty; }
        private static bool HasKeyboardFocus(AssistantMessageText v) { return v.IsKeyboardFocusWithin; }
        private static bool HasDraft(Misavex.Cloud.AssistantTurn t) { return t.result != null && t.result.draft != null; }
        private static IEnumerable<string> TurnMessageKeys(Misavex.Cloud.AssistantTurn t) {
            return new[] { "user|" + t.id, "assistant|" + t.id };
        }
        private void RefreshAssistantMemory() { LoadAssistantMemoryOverview(); }
        private static bool NotDeleted(Misavex.Cloud.WorkRecord r) { return !r.deleted; }
        private static Pair<string, LedgerRecord> LedgerPair(Misavex.Cloud.LedgerEntry e) {
            return new Pair<string, LedgerRecord>(e.kind, e.Record());
        }
        private static bool IsTaskRecord(Misavex.Cloud.WorkRecord r) { return r.kind == "task"; }
        private static bool IsTaskSource(Misavex.Cloud.AssistantSource t) { return t.kind == "task"; }
        private static string SourceId(Misavex.Cloud.AssistantSource t) { return t.id; }
        private static bool IsMeetingRecord(Misavex.Cloud.WorkRecord r) { return r.kind == "meeting"; }
        private static string SourceTitle(Misavex.Cloud.AssistantSource t) { return t.title; }
        private void ShowAssistantProblem(string problem) { assistantNotice.Text = problem; }
        private bool IsLinkedFinding(Misavex.Cloud.ProjectFinding f) { return f.id == followingLinkedFinding.id; }
        private void ShowFollowingDetailProblem(string problem) {
            if (followingDetailFeedback != null) followingDetailFeedback.Text = problem;
        }
        private static string TurnId(Misavex.Cloud.AssistantTurn t) { return t.id; }
        private static string CitationColumn(Match c) { return c.Groups["column"].Value; }
        private static int ColumnLength(string c) { return c.Length; }
        private static string SameColumn(string c) { return c; }
        private static string CitationRow(Match c) { return c.Groups["row"].Value; }
    }
}
