using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Misavex.Cloud;

namespace Misavex {
    /// <summary>
    /// Joins the cloud client to the window of the cloud program. It shows the account surface
    /// until a session exists, projects each snapshot into the window's TaskStore, commits work,
    /// ledger and reminder commands through the client, runs the background saves, tracks the
    /// online, pending, conflict and closed state for the status popover, polls reminders, and
    /// hands the desktop notifications and the online update their window.
    /// </summary>
    internal sealed class P5Host {
        /// <summary>
        /// What a failure means to the window: code is CONFLICT, AUTH, OFFLINE or FAILED.
        /// </summary>
        internal sealed class CloudError {
            internal readonly string code;
            internal readonly CloudFailure Failure;
            internal CloudError(CloudFailure failure) {
                Failure = failure;
                code = failure.Conflict ? "CONFLICT" : failure.AuthInvalid ? "AUTH" : failure.Transient ? "OFFLINE" : "FAILED";
            }
        }
        internal readonly CloudClient Client;
        internal readonly P1Shell Shell;
        internal readonly Window Window;
        readonly TaskStore store;
        /// <summary>
        /// The lease owner for reminder claims: one per window.
        /// </summary>
        readonly string instance = Guid.NewGuid().ToString();
        readonly DispatcherTimer updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        readonly CancellationTokenSource stopping = new CancellationTokenSource();
        /// <summary>
        /// Versions that open forms' commits left on their records, by kind|id.
        /// </summary>
        readonly Dictionary<string, long> formVersions = new Dictionary<string, long>();
        readonly HashSet<string> toasted = new HashSet<string>();
        AuthenticationSurface authentication;
        FrameworkElement authenticationLayer;
        CancellationTokenSource readCancel;
        Task reading;
        DateTime lastRead = DateTime.MinValue, lastPoll = DateTime.MinValue;
        TimeSpan serverOffset;
        string[] shownClaims = new string[0];
        int busy;
        bool polling, commandsPaused;
        DesktopUpdate update;
        DesktopUpdate.Release release;
        Window backgroundWindow;

        internal Snapshot Snapshot { get; private set; }
        internal BackgroundSaves Background { get; private set; }
        internal DesktopNotifications Desktop { get; private set; }
        /// <summary>
        /// Set when a downloaded update is to be installed after the window closes.
        /// </summary>
        internal Action InstallAfterExit { get; private set; }
        internal bool DesktopReleaseInProgress { get; private set; }
        internal bool Closed { get; private set; }
        internal bool Reading { get { return readCancel != null; } }
        internal bool Busy { get { return busy > 0 || authentication != null && authentication.Working; } }
        /// <summary>
        /// Set when a commit met a newer version of the record; the window clears it when its last
        /// form closes.
        /// </summary>
        internal bool StatusConflict;
        internal bool HasPending { get { return Client.Pending != null; } }
        internal bool Online { get { return !Closed && Client.Current != null && Client.Connected && Snapshot != null; } }
        internal bool Writable { get { return Online && !HasPending; } }
        internal bool HasBackground { get { return Background != null && (Background.Items.Length > 0 || Background.Preparing > 0); } }
        /// <summary>
        /// The current time in Beijing time, corrected by the server clock seen in the last
        /// reminder poll.
        /// </summary>
        internal DateTime ReminderNow { get { return WorkTime.Now + serverOffset; } }
        internal string StatusText { get { var view = StatusView(); return view.Title + " · " + view.Detail; } }
        /// <summary>
        /// The status popover's view. When the connection is otherwise fine, background jobs that
        /// stopped or are still running are offered through the background action.
        /// </summary>
        internal CloudStatusView StatusView() {
            var view = CloudStatusView.Select(Client.Current != null, Online, Snapshot != null, HasPending, Busy, Reading, StatusConflict, Client.Activity.Items, Client.Activity.LastError, Client.CacheWarning);
            if (view.Action == null && HasBackground && Client.Current != null) {
                BackgroundSave[] jobs = Background.Items;
                int stopped = jobs.Count(j => j.state != "queued" && j.state != "running" && j.state != "upload");
                if (stopped > 0) { view.Kind = "attention"; view.Title = UiText.T("后台任务需要处理"); view.Detail = UiText.F("{0} 项后台保存未完成。", stopped); }
                else if (!view.Active) view.Detail = UiText.F("{0} 项后台保存进行中。", jobs.Length + Background.Preparing);
                view.Action = "background";
            }
            return view;
        }
        /// <summary>
        /// The popover's button: login, resolve, background, or reconnect for any other action.
        /// </summary>
        internal async void StatusAction(string action) {
            if (action == "login") { ShowAuthentication(null); return; }
            if (action == "background") { OpenBackground(); return; }
            try {
                if (action == "resolve") await Resolve();
                else await ReloadAsync(true);
            } catch (Exception ex) {
                var problem = Cloud(ex);
                if (IsReauthenticationError(problem)) Reauthenticate(problem.Failure.Message);
                else if (!(ex is OperationCanceledException)) Notice("failed", UiText.T("核对失败"), ex.Message);
            }
        }

        internal P5Host(CloudClient client) {
            Client = client;
            store = new TaskStore(":memory:", false);
            store.ProjectCloud(null);
            // A local-path asset opens only on the device that recorded it.
            store.CloudDeviceId = client.DeviceId;
            Shell = new P1Shell(store, false, client.BaseUrl);
            Window = Shell.Window;
            Window.Title = "FlowySpace";
            Shell.AttachCloud(this);
            Shell.AddCloudNav("assistant", UiText.T("助手"), 2);
            Shell.AddCloudNav("following", UiText.T("关注"), 3);
            Window.Closing += (s, e) => {
                // Closing hides to the tray unless the tray asked to exit or an update restarts.
                if (Desktop != null && !Desktop.Exiting && !DesktopReleaseInProgress) { e.Cancel = true; Desktop.Hide(); }
            };
            Window.Closed += (s, e) => Close();
            if (client.Current == null) ShowAuthentication(null);
            else Window.Dispatcher.BeginInvoke(new Action(async () => await LoadWorkspace()));
        }

        #region Account
        /// <summary>
        /// Lays the account surface over the workspace; the title bar stays usable.
        /// </summary>
        void ShowAuthentication(string notice) {
            if (Closed) return;
            if (authentication == null) {
                authentication = new AuthenticationSurface(Window, Client, OnSignedIn, OnAuthenticationClosed, delegate { Shell.CloudState(); });
                var card = new Border {
                    Width = 460, MaxHeight = 640, Margin = new Thickness(24), Background = UiTheme.Brush("#FFFFFF"),
                    BorderBrush = UiTheme.Brush("#DCE3EE"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = authentication
                };
                authenticationLayer = new Border { Background = UiTheme.Brush("#F4F6FA"), Child = card };
                var frame = (Window.Content as Border)?.Child as Grid;
                if (frame != null) {
                    Grid.SetRow(authenticationLayer, frame.RowDefinitions.Count > 1 ? 1 : 0);
                    frame.Children.Add(authenticationLayer);
                } else Window.Content = authenticationLayer;
            }
            if (!string.IsNullOrEmpty(notice)) Shell.CloudNotice(notice);
            Shell.CloudState();
        }
        void HideAuthentication() {
            if (authentication == null) return;
            var layer = authenticationLayer;
            authentication.Dispose(); authentication = null; authenticationLayer = null;
            var frame = (Window.Content as Border)?.Child as Grid;
            if (frame != null) frame.Children.Remove(layer);
        }
        async void OnSignedIn() {
            HideAuthentication();
            await LoadWorkspace();
        }
        /// <summary>
        /// Without a session there is nothing to show, so closing the surface ends the program.
        /// </summary>
        void OnAuthenticationClosed() {
            if (Client.Current != null) { HideAuthentication(); Shell.CloudState(); return; }
            if (Desktop != null) Desktop.Exit(); else Window.Close();
        }
        /// <summary>
        /// Shows the cached snapshot of the signed-in account at once, then reads the latest one.
        /// </summary>
        async Task LoadWorkspace() {
            if (Closed || Client.Current == null) return;
            string account = Client.Current.account;
            if (Snapshot != null && Snapshot.account_id != account) Apply(null);
            if (Background != null && Background.Account != account) { Background.Stop(); Background = null; }
            if (Background == null) {
                try { AttachBackground(new BackgroundSaves(Client)); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.Cryptography.CryptographicException) {
                    Shell.CloudNotice(UiText.T("后台恢复记录暂时无法读取，请检查磁盘空间后重新打开程序。"));
                }
            }
            Snapshot cached = Client.ReadCache();
            if (Snapshot == null && cached != null) Apply(cached);
            await ReloadAsync(true);
            PollCloudReminders(true);
            // A session remembered from an earlier start has read no language from the cloud yet;
            // each sign-in reads it as it completes.
            if (Client.UiPreferences == null) try { await Client.ReadUiLanguage(); } catch (CloudFailure) { } catch (OperationCanceledException) { }
        }
        void AttachBackground(BackgroundSaves saves) {
            Background = saves;
            saves.Changed += delegate { if (!Closed) Window.Dispatcher.BeginInvoke(new Action(delegate { if (!Closed && Background == saves) Shell.CloudBackgroundState(); })); };
            saves.Confirmed = snapshot => { if (Background == saves) Apply(snapshot); };
            saves.Completed = job => { if (Background == saves) Shell.CloudBackgroundCompleted(job); };
            saves.Failed = error => {
                if (Background != saves) return;
                var problem = Cloud(error);
                if (problem != null && problem.code == "AUTH") Reauthenticate(problem.Failure.Message);
                else Notice("failed", UiText.T("后台保存未完成"), error.Message);
            };
        }
        internal void OpenAccount() {
            if (Client.Current == null) { ShowAuthentication(null); return; }
            var menu = new ContextMenu { PlacementTarget = Shell.AccountAnchor, Placement = PlacementMode.Top };
            menu.Items.Add(new MenuItem { Header = Client.Current.email, IsEnabled = false });
            menu.Items.Add(new Separator());
            foreach (var item in new[] { Tuple.Create("general", UiText.T("设置")), Tuple.Create("profile", UiText.T("个人资料")), Tuple.Create("reminders", UiText.T("通知")), Tuple.Create("connection", UiText.T("账号与连接")), Tuple.Create("about", UiText.T("关于")) }) {
                string section = item.Item1;
                var entry = new MenuItem { Header = item.Item2, IsEnabled = Shell.CanOpenAccountPage };
                entry.Click += delegate { Shell.OpenAccountPage(section); };
                menu.Items.Add(entry);
            }
            menu.Items.Add(new Separator());
            var signOut = new MenuItem { Header = UiText.T("退出登录"), IsEnabled = !Busy };
            signOut.Click += async delegate { await SignOut(); };
            menu.Items.Add(signOut);
            menu.IsOpen = true;
        }
        /// <summary>
        /// Unconfirmed saves stay recorded for the account, so they can still be checked after
        /// the next sign-in; the user is told before leaving.
        /// </summary>
        async Task SignOut() {
            if ((HasPending || HasBackground) && DotoDialog.Show(Window, UiText.T("还有保存结果尚未确认或后台任务未完成。退出登录后，下次登录此账号时仍可核对。继续退出吗？"), UiText.T("退出登录"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            busy++; Shell.CloudState();
            try {
                if (readCancel != null) readCancel.Cancel();
                if (Background != null) Background.Stop();
                await Client.SignOutAsync(!Client.Connected);
            } catch (CloudFailure failure) {
                // The server may not be reachable; the local session ends anyway.
                await Client.SignOutAsync(true);
                Shell.CloudNotice(failure.Message);
            } finally { busy--; }
            Background = null; StatusConflict = false; formVersions.Clear(); toasted.Clear(); shownClaims = new string[0];
            Apply(null);
            Shell.CloudClearReminderDisplay();
            ShowAuthentication(UiText.T("已退出登录。"));
        }
        /// <summary>
        /// The session is no longer accepted: it is forgotten and the account surface asks for a
        /// new sign-in. The cached view stays behind it.
        /// </summary>
        void Reauthenticate(string message) {
            if (Closed) return;
            if (Background != null) { Background.Stop(); Background = null; }
            Client.ForgetInvalidSession();
            ShowAuthentication(message ?? UiText.T("登录已失效，请重新登录。"));
        }
        internal static CloudError Cloud(Exception ex) {
            for (Exception current = ex; current != null; current = current.InnerException) {
                var failure = current as CloudFailure;
                if (failure != null) return new CloudError(failure);
                var aggregate = current as AggregateException;
                if (aggregate != null && aggregate.InnerExceptions.Count == 1) return Cloud(aggregate.InnerExceptions[0]);
            }
            return null;
        }
        internal bool IsReauthenticationError(CloudError error) { return error != null && error.code == "AUTH"; }
        /// <summary>
        /// Runs action; a failure that needs a new sign-in opens the account surface instead of
        /// reaching the caller. Any other failure is rethrown.
        /// </summary>
        internal void HandleAuthErrors(Action action) {
            try { action(); }
            catch (Exception ex) {
                var problem = Cloud(ex);
                if (!IsReauthenticationError(problem)) throw;
                Reauthenticate(problem.Failure.Message);
            }
        }
        internal void Notice(string kind, string title, string message) {
            if (Closed) return;
            Shell.CloudNotice(string.IsNullOrEmpty(message) ? title : title + UiText.T("：") + message);
            // A failure while the window is hidden also reaches the tray.
            if (kind == "failed" && Desktop != null && !Window.IsVisible && Client.Current != null) Desktop.Send(Client.Current.account, null, title, message ?? "", "failed");
        }
        #endregion

        #region Reading
        /// <summary>
        /// Projects the snapshot into the store and repaints the window; a null snapshot empties
        /// it. Records that open forms committed against are compared first.
        /// </summary>
        void Apply(Snapshot snapshot) {
            if (Closed) return;
            if (snapshot != null && formVersions.Count > 0) {
                foreach (var pair in formVersions) {
                    string[] key = pair.Key.Split('|');
                    WorkRecord current = WorkData.Find(snapshot, key[0], key[1]);
                    if (current != null && current.version != pair.Value) StatusConflict = true;
                }
            }
            Snapshot = snapshot;
            // Managed files open from the account's file cache, which EnsureAsset fills.
            store.CloudAssetDirectory = Client.Current == null ? null : Client.FilesDirectory;
            store.ProjectCloud(snapshot);
            if (snapshot != null) Shell.ReconcileAssistantProjectFiles(snapshot);
            if (!Shell.CloudFormOpen && !Shell.CloudPickerOpen) Shell.CloudRepaint(); else Shell.CloudState();
            if (Desktop != null) Desktop.TryNavigation();
        }
        /// <summary>
        /// Reads the latest snapshot: all of it when full, otherwise only when the revision moved.
        /// A read already running is awaited instead of starting another.
        /// </summary>
        internal Task ReloadAsync(bool full) {
            if (reading != null) return reading;
            if (Closed || Client.Current == null) return Task.FromResult(0);
            reading = Read(full);
            return reading;
        }
        async Task Read(bool full) {
            var cancel = new CancellationTokenSource(); readCancel = cancel;
            string account = Client.Current.account;
            Shell.CloudState();
            try {
                Snapshot next = full || Snapshot == null ? await Client.ReadSnapshot(cancel.Token) : await Client.RefreshAsync(Snapshot.revision, cancel.Token);
                if (Closed || Client.Current == null || Client.Current.account != account) return;
                lastRead = DateTime.UtcNow;
                if (next != null) Apply(next);
                Shell.CloudNotice(Client.CacheWarning);
                Pump();
            } catch (OperationCanceledException) {
            } catch (CloudFailure failure) {
                if (failure.AuthInvalid) Reauthenticate(failure.Message);
                else if (!Closed) Shell.CloudNotice(failure.Message);
            } catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is UnauthorizedAccessException) {
                if (!Closed) Shell.CloudNotice(UiText.T("暂时无法获取最新数据，请重新连接。"));
            } finally {
                readCancel = null; reading = null; cancel.Dispose();
                if (!Closed) Shell.CloudState();
            }
        }
        /// <summary>
        /// Reads when the revision may have moved. Without force, a read that finished in the last
        /// five seconds is enough, and nothing runs while forms hold cloud commands paused.
        /// </summary>
        internal Task Refresh(bool force) {
            if (Closed || Client.Current == null) return Task.FromResult(0);
            if (!force && (commandsPaused || (DateTime.UtcNow - lastRead).TotalSeconds < 5)) return reading ?? Task.FromResult(0);
            return ReloadAsync(false);
        }
        /// <summary>
        /// F5 and the refresh button: a running read is cancelled, an unconfirmed save is checked,
        /// and otherwise the latest data is read.
        /// </summary>
        internal async void ManualRefresh() {
            if (Closed) return;
            if (Client.Current == null) { ShowAuthentication(null); return; }
            if (readCancel != null) { readCancel.Cancel(); return; }
            try {
                if (HasPending) await Resolve();
                else await ReloadAsync(false);
            } catch (Exception ex) {
                var problem = Cloud(ex);
                if (IsReauthenticationError(problem)) Reauthenticate(problem.Failure.Message);
                else Notice("failed", UiText.T("核对失败"), ex.Message);
            }
        }
        /// <summary>
        /// The connection page's check: a revision read that reports whether the cloud answered.
        /// </summary>
        internal async Task<ConnectionState> ProbeConnectionAsync() {
            if (Client.Current == null) return ConnectionState.Offline;
            try {
                await Client.EnsureSession(false, null);
                await Client.RefreshAsync(Snapshot == null ? 0 : Snapshot.revision, CancellationToken.None);
                return Client.Connected ? ConnectionState.Online : ConnectionState.Offline;
            } catch (CloudFailure failure) {
                if (failure.AuthInvalid) Reauthenticate(failure.Message);
                else Shell.CloudNotice(failure.Message);
                return ConnectionState.Offline;
            } finally { if (!Closed) Shell.CloudState(); }
        }
        #endregion

        #region Commands
        /// <summary>
        /// Runs one client command as the window's busy state. A conflict marks the status; a
        /// session that is no longer accepted asks for a new sign-in after the caller has shown
        /// the failure.
        /// </summary>
        async Task<T> Run<T>(Func<Task<T>> command) {
            busy++; Shell.CloudState();
            try { return await command(); }
            catch (Exception ex) {
                var problem = Cloud(ex);
                if (problem != null && problem.code == "CONFLICT") StatusConflict = true;
                if (IsReauthenticationError(problem)) Window.Dispatcher.BeginInvoke(new Action(() => Reauthenticate(problem.Failure.Message)));
                throw;
            } finally { busy--; if (!Closed) Shell.CloudState(); }
        }
        /// <summary>
        /// The saved change is read back so the window shows it; the save itself is already
        /// confirmed, so a failed read only leaves a notice.
        /// </summary>
        async Task AfterCommit(long revision) {
            try {
                Snapshot next = await Client.ReadSnapshot(CancellationToken.None);
                lastRead = DateTime.UtcNow;
                if (next != null && next.revision >= revision) Apply(next);
                else Shell.CloudNotice(UiText.T("最新保存尚未读回，请稍后核对。"));
            } catch (CloudFailure failure) { Shell.CloudNotice(failure.Message); }
            Pump();
        }
        void RememberFormVersion(string kind, string id, long version) {
            if (Shell.CloudFormOpen && kind != null && id != null) formVersions[kind + "|" + id] = version;
        }
        internal async Task Commit(WorkCommand command) {
            SaveResult result = await Run(() => Client.ApplyWork(command));
            RememberFormVersion(command.kind, result.record.id, result.record.version);
            await AfterCommit(result.revision);
        }
        internal async Task<LedgerRecord> CommitLedger(LedgerCommand command) {
            SaveResult result = await Run(() => Client.ApplyLedger(command));
            await AfterCommit(result.revision);
            return LedgerData.Read(result.kind, result.ledger);
        }
        internal async Task CommitReminder(ReminderCommand command) {
            SaveResult result = await Run(() => Client.EnqueueReminder(command));
            await AfterCommit(result.revision);
        }
        /// <summary>
        /// Checks the unconfirmed save with its original request id. When the cloud refused it,
        /// the input is not lost: the user keeps the draft to edit again, or takes the cloud's
        /// version.
        /// </summary>
        internal async Task Resolve() {
            if (!HasPending) { await Refresh(true); return; }
            PendingSave pending = Client.Pending;
            try {
                SaveResult result = await Run(() => Client.Resolve());
                await AfterCommit(result.revision);
                Shell.CloudPendingResolved();
            } catch (Exception ex) {
                var problem = Cloud(ex);
                if (problem == null || HasPending) throw;
                await ReloadAsync(true);
                RecoverRefused(pending, problem);
            }
        }
        void RecoverRefused(PendingSave pending, CloudError problem) {
            string kind = pending.command != null ? pending.command.kind : pending.ledger != null ? pending.ledger.kind : null;
            if (kind == null) { Shell.CloudNotice(problem.Failure.Message); return; }
            bool keep = DotoDialog.Show(Window, problem.Failure.Message + "\n\n" + UiText.T("是否保留你的修改并重新编辑？选择“否”将采用云端的最新内容。"), UiText.T("核对上次保存"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
            if (pending.command != null) {
                if (keep) Shell.ShowRecoveredConflict(pending.command);
                else Shell.AdoptCloud(WorkData.Find(Snapshot, pending.command.kind, pending.command.record["id"] as string));
            } else {
                if (keep) { Shell.RecoverLedger(pending.ledger); return; }
                string id = pending.ledger.body["Id"] as string;
                LedgerEntry current = Snapshot == null ? null : Snapshot.ledger.FirstOrDefault(e => e.kind == pending.ledger.kind && e.Record().Id == id);
                if (current != null) Shell.AdoptLedger(current.Record());
            }
        }
        internal void PauseCloudCommands() { commandsPaused = true; }
        internal void ResumeCloudCommands() { commandsPaused = false; Pump(); }
        /// <summary>
        /// The last command form has closed: its versions are no longer compared, and paused
        /// commands run again.
        /// </summary>
        internal void ClearFormVersions() { formVersions.Clear(); ResumeCloudCommands(); }
        #endregion

        #region Background saves
        void RequireBackground() {
            if (Background == null) throw new InvalidOperationException(UiText.T("后台恢复记录暂时无法读取，请检查磁盘空间后重新打开程序。"));
        }
        void Pump() {
            if (Background == null || commandsPaused || !Online) return;
            Background.Pump();
        }
        internal Task QueueWork(WorkCommand command, string requestId) {
            RequireBackground();
            string id = command.record["id"] as string, title = command.record.ContainsKey("title") ? command.record["title"] as string : null;
            Background.Add(new BackgroundSave {
                id = requestId, title = UiText.T("保存 ") + (string.IsNullOrEmpty(title) ? UiText.T("记录") : title),
                request = new PendingSave { request_id = requestId, command = command }, keys = new[] { command.kind + "|" + id }
            });
            Pump();
            return Task.FromResult(0);
        }
        internal Task QueueLedger(LedgerCommand command, string requestId) {
            RequireBackground();
            LedgerRecord record = LedgerData.Read(command.kind, command.body);
            Background.Add(new BackgroundSave {
                id = requestId, title = UiText.T("保存 ") + (string.IsNullOrEmpty(record.Title) ? UiText.T("资料或费用") : record.Title),
                request = new PendingSave { request_id = requestId, ledger = command }, keys = new[] { command.kind + "|" + record.Id }
            });
            Pump();
            return Task.FromResult(0);
        }
        /// <summary>
        /// Stages the file and queues its upload. Until the upload is confirmed the returned asset
        /// carries the job id; the window moves to the saved record when the job completes.
        /// </summary>
        internal async Task<Asset> QueueUpload(string path, string title, string notes, string kind, string id, string purpose, bool separate, CancellationToken cancellation) {
            RequireBackground();
            BackgroundSave job = await Background.PrepareUpload(path, title, notes, kind, id, purpose, separate, cancellation);
            Background.Add(job);
            Shell.CloudSubmitted();
            Pump();
            return new Asset { Id = job.id, Title = job.upload.title, Notes = job.upload.notes, Source = "managed", OriginalName = Path.GetFileName(path), Size = new FileInfo(job.upload.path).Length };
        }
        /// <summary>
        /// Waits until no background save holds the record. True when it finished saved, false
        /// when it stopped for a conflict, a failure or a result still to be checked.
        /// </summary>
        internal async Task<bool> WaitBackgroundRecord(string kind, string id) {
            string key = kind + "|" + id;
            while (true) {
                BackgroundSaves saves = Background;
                BackgroundSave job = saves == null ? null : saves.Items.FirstOrDefault(j => j.keys.Contains(key));
                if (job == null) return true;
                if (job.state != "queued" && job.state != "running" && job.state != "upload") return false;
                var changed = new TaskCompletionSource<bool>();
                Action signal = () => changed.TrySetResult(true);
                saves.Changed += signal;
                try { await Task.WhenAny(changed.Task, Task.Delay(1000)); } finally { saves.Changed -= signal; }
                if (Closed) return false;
            }
        }
        /// <summary>
        /// The background jobs window: each job with its state and error, to retry or discard.
        /// </summary>
        internal void OpenBackground() {
            if (backgroundWindow != null) { backgroundWindow.Activate(); return; }
            var list = new StackPanel { Margin = new Thickness(18) };
            var window = new Window {
                Owner = Window, Title = UiText.T("后台任务"), Width = 460, Height = 420, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false, Background = UiTheme.Brush("#FFFFFF"), Content = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            };
            Action render = null;
            render = delegate {
                list.Children.Clear();
                BackgroundSave[] jobs = Background == null ? new BackgroundSave[0] : Background.Items;
                if (Background != null && Background.Fault != null) list.Children.Add(new TextBlock { Text = Background.Fault, Foreground = UiTheme.Brush("#B22222"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
                if (jobs.Length == 0) list.Children.Add(new TextBlock { Text = UiText.T("没有未完成的后台任务。"), FontSize = 14 });
                foreach (BackgroundSave job in jobs) {
                    string id = job.id;
                    var row = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
                    row.Children.Add(new TextBlock { Text = job.title, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                    row.Children.Add(new TextBlock { Text = job.StateText + (string.IsNullOrEmpty(job.error) ? "" : " · " + job.error), FontSize = 12, Foreground = UiTheme.Brush("#53627A"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
                    var tools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                    bool active = Background.Active != null && Background.Active.id == id;
                    if (!active && job.state != "queued") {
                        var retry = new Button { Content = job.state == "unknown" ? UiText.T("核对结果") : UiText.T("重试"), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0), IsEnabled = Online };
                        retry.Click += delegate { Background.Retry(id); Pump(); render(); };
                        tools.Children.Add(retry);
                    }
                    if (!active && job.state != "unknown" && job.receipt == null) {
                        var discard = new Button { Content = UiText.T("放弃"), Padding = new Thickness(10, 4, 10, 4) };
                        discard.Click += delegate {
                            try { Background.Discard(id); } catch (InvalidOperationException ex) { DotoDialog.Show(window, ex.Message, UiText.T("后台任务"), MessageBoxButton.OK, MessageBoxImage.Warning); }
                            render();
                        };
                        tools.Children.Add(discard);
                    }
                    row.Children.Add(tools);
                    list.Children.Add(row);
                }
            };
            BackgroundSaves saves = Background;
            Action changed = delegate { window.Dispatcher.BeginInvoke(render); };
            if (saves != null) saves.Changed += changed;
            window.Closed += delegate { if (saves != null) saves.Changed -= changed; backgroundWindow = null; };
            backgroundWindow = window;
            render();
            window.Show();
        }
        #endregion

        #region Reminders
        /// <summary>
        /// Claims due reminders for this window and hands them to the banner; while the window is
        /// hidden they go to the tray instead. Runs at most every 20 seconds unless recovering.
        /// </summary>
        internal async void PollCloudReminders(bool recovery) {
            if (polling || Closed || Client.Current == null || Snapshot == null || !Client.Connected) return;
            if (!recovery && (DateTime.UtcNow - lastPoll).TotalSeconds < 20) return;
            polling = true; lastPoll = DateTime.UtcNow;
            string account = Client.Current.account;
            try {
                bool claim = Snapshot.reminder_popups || Desktop != null && Desktop.Enabled;
                ReminderPoll poll = await Client.PollReminders(instance, shownClaims, claim, stopping.Token);
                if (Closed || Client.Current == null || Client.Current.account != account) return;
                DateTimeOffset server;
                if (DateTimeOffset.TryParse(poll.server_time, out server)) serverOffset = server.UtcDateTime - DateTime.UtcNow;
                // A newer revision means the snapshot is behind the reminders the poll speaks of.
                if (poll.revision > Snapshot.revision) await ReloadAsync(false);
                ReminderClaim[] claims = Snapshot == null ? new ReminderClaim[0] : ReminderData.ValidClaims(poll, Snapshot);
                shownClaims = claims.Select(c => c.id).ToArray();
                Shell.CloudReminderResult(claims, ReminderNow);
                if (Desktop != null && !Window.IsVisible) Toast(account, claims);
            } catch (OperationCanceledException) {
            } catch (CloudFailure failure) {
                if (failure.AuthInvalid) Reauthenticate(failure.Message);
            } finally { polling = false; }
        }
        void Toast(string account, ReminderClaim[] claims) {
            foreach (ReminderClaim claim in claims) {
                if (!toasted.Add(claim.id + "/" + claim.version)) continue;
                CloudReminder reminder = Snapshot.reminders.FirstOrDefault(r => r.id == claim.id);
                if (reminder == null) continue;
                Todo task = store.Find(reminder.task_id);
                string title = task == null ? UiText.T("提醒") : task.Title;
                string summary = (reminder.kind == "follow" ? UiText.T("跟进时间 ") : UiText.T("提醒时间 ")) + WorkTime.Show(reminder.snoozed ?? reminder.due);
                Desktop.Send(account, reminder.task_id, title, summary, claim.id.Replace("-", ""));
            }
        }
        #endregion

        #region Desktop
        /// <summary>
        /// The tray icon, toasts and activation requests; a request that started this process is
        /// handled once the workspace can show it.
        /// </summary>
        internal void SetupDesktop(DesktopInstance instance) {
            Desktop = new DesktopNotifications(this, instance);
            if (instance.InitialRequest != "show") Desktop.Activate(instance.InitialRequest);
        }
        static string UpdateDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Doto", CloudClient.Project, "updates"); } }
        /// <summary>
        /// Checks the signed update feed shortly after start and every six hours; the phases go to
        /// the window's update badge and about page.
        /// </summary>
        internal void SetupOnlineUpdate() {
            try { update = DesktopUpdate.Open(UpdateDirectory); }
            catch (Exception) { update = null; Shell.SetDesktopUpdateStatus(DesktopUpdatePhase.Idle); return; }
            Window.Closed += delegate { update.Dispose(); };
            try {
                DesktopUpdate.Release cached = update.ReadCached();
                if (cached != null && cached.Version > DesktopInstallation.ReadExecutableVersion() && update.HasVerifiedPackage(cached.SelectFor(DesktopInstallation.ExecutablePath))) {
                    release = cached.SelectFor(DesktopInstallation.ExecutablePath);
                    Shell.SetDesktopUpdateStatus(DesktopUpdatePhase.Ready, RestartToUpdate, release.Version);
                } else Shell.SetDesktopUpdateStatus(DesktopUpdatePhase.Idle, CheckForUpdate);
            } catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is FormatException || ex is InvalidOperationException || ex is ArgumentException) {
                Shell.SetDesktopUpdateStatus(DesktopUpdatePhase.Idle, CheckForUpdate);
            }
            updateTimer.Tick += delegate { CheckForUpdate(); };
            updateTimer.Start();
            Window.ContentRendered += delegate { Window.Dispatcher.BeginInvoke(new Action(CheckForUpdate), DispatcherPriority.ApplicationIdle); };
        }
        async void CheckForUpdate() {
            if (update == null || Closed || release != null && update.HasVerifiedPackage(release)) return;
            Shell.SetDesktopUpdateStatus(DesktopUpdatePhase.Checking);
            try {
                DesktopUpdate.Release latest = await update.ReadLatest(stopping.Token);
                if (Closed) return;
                if (latest.Version <= DesktopInstallation.ReadExecutableVersion()) { Shell.SetDesktopUpdateStatus(DesktopUpdatePhase.Latest, CheckForUpdate, latest.Version); return; }
                // After a failed delta install only the full installer is offered.
                DesktopUpdate.Release selected = update.DeltaInstallFailed(latest) ? latest.FullPackage() : latest.SelectFor(DesktopInstallation.ExecutablePath);
                if (update.HasVerifiedPackage(selected)) { release = selected; Shell.SetDesktopUpdateStatus(DesktopUpdatePhase.Ready, RestartToUpdate, selected.Version); return; }
                string hint = update.DeltaInstallFailed(latest) ? UiText.T("上次增量更新未能完成，将使用完整安装包。") : null;
                Shell.SetDesktopUpdateStatus(DesktopUpdatePhase.Available, () => DownloadUpdate(selected), selected.Version, 0, null, hint);
            } catch (OperationCanceledException) {
            } catch (Exception) {
                if (!Closed) Shell.SetDesktopUpdateStatus(DesktopUpdatePhase.CheckFailed, CheckForUpdate, null, 0, null, UiText.T("请检查网络后重试。"));
            }
        }
        async void DownloadUpdate(DesktopUpdate.Release selected) {
            if (update == null || Closed) return;
            Shell.SetDesktopUpdateStatus(DesktopUpdatePhase.Downloading, null, selected.Version, 0, selected.Size);
            var progress = new Progress<long>(bytes => { if (!Closed) Shell.SetDesktopUpdateStatus(DesktopUpdatePhase.Downloading, null, selected.Version, bytes, selected.Size); });
            try {
                await update.Download(selected, progress, stopping.Token);
                if (Closed) return;
                Shell.SetDesktopUpdateStatus(DesktopUpdatePhase.Preparing, null, selected.Version);
                bool verified = await Task.Run(() => update.HasVerifiedPackage(selected));
                if (!verified) throw new InvalidDataException("Update package hash failed");
                release = selected;
                Shell.SetDesktopUpdateStatus(DesktopUpdatePhase.Ready, RestartToUpdate, selected.Version);
            } catch (OperationCanceledException) {
            } catch (Exception) {
                if (!Closed) Shell.SetDesktopUpdateStatus(DesktopUpdatePhase.DownloadFailed, () => DownloadUpdate(selected), selected.Version, 0, null, UiText.T("请检查网络后重试。"));
            }
        }
        /// <summary>
        /// Shows the notes and restarts into the installer once nothing is left unsaved; the
        /// installer starts after the window has closed (InstallAfterExit).
        /// </summary>
        void RestartToUpdate() {
            if (release == null || update == null || Closed) return;
            string notes = release.NotesFor(UiText.IsEnglish);
            if (DotoDialog.Show(Window, (notes == null ? "" : notes + "\n\n") + UiText.F("重启 FlowySpace 以更新至 {0}？", release.Version), UiText.T("更新已准备好"), MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;
            bool blocked = Shell.UpdateHasOpenWork || HasPending || Busy || HasBackground;
            Shell.ShowUpdateRestartBlocked(blocked);
            if (blocked) return;
            DesktopUpdate installer = update; DesktopUpdate.Release ready = release;
            InstallAfterExit = () => installer.Launch(ready);
            DesktopReleaseInProgress = true;
            if (Desktop != null) Desktop.Exit(); else Window.Close();
            // Another handler may still cancel the close; then nothing is installed.
            if (!Closed) { InstallAfterExit = null; DesktopReleaseInProgress = false; }
        }
        #endregion

        /// <summary>
        /// The window has closed: reads, polls and background saves stop, and the account surface
        /// is released. The update object stays until after the installer is launched.
        /// </summary>
        void Close() {
            if (Closed) return;
            Closed = true;
            stopping.Cancel();
            updateTimer.Stop();
            if (readCancel != null) readCancel.Cancel();
            if (Background != null) Background.Stop();
            if (authentication != null) authentication.Dispose();
            if (backgroundWindow != null) backgroundWindow.Close();
        }
    }
}
