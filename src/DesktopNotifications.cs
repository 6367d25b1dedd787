/*
 * Decides which project files can be offered as assistant attachments, keeps the desktop app to a
 * single instance per user session, and runs the tray icon and Windows toast notifications. A
 * second launch hands its request over a named pipe to the primary instance, which raises
 * Activated. DesktopNotifications.Activate parses that request, stores the account, task and
 * finding as pending values on the UI thread and calls Show. Show then calls TryNavigation, which
 * uses up the pending values once the matching account and snapshot are loaded. A toast click is
 * rebuilt into the same scheme URI, so it follows the same path as a protocol launch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Web;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Misavex;
using Misavex.Cloud;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Misavex {
    /// <summary>
    /// Pairs an Asset with the live projects linked to it; the string constants are user-facing
    /// reasons that AvailablePath returns through its out parameter.
    /// </summary>
    sealed class AssistantProjectFile {
        internal const string Removed = "资料已移除或无法访问。";
        internal const string Changed = "原资料已更新，可重新添加。";
        internal const string Missing = "找不到原文件。";
        internal const string AnotherDevice = "此文件位于另一台设备";
        internal const string Offline = "这份资料尚未缓存，联网后可获取。";
        internal const string TooLarge = "单个文件超过 20 MB，请使用较小的文件。";
        internal const string Invalid = "资料文件位置不可用。";
        internal readonly Asset Asset;
        internal readonly KeyValuePair<string, string>[] Projects;
        internal readonly string Name;
        internal readonly DateTimeOffset Updated;
        internal AssistantProjectFile(Asset asset, IEnumerable<KeyValuePair<string, string>> projects) {
            Asset = asset;
            // Sorting by title and then by id gives a fixed order, so SourceLabel's Projects[0] is
            // the same on every run.
            Projects = projects.OrderBy(p => p.Value, StringComparer.CurrentCultureIgnoreCase).ThenBy(p => p.Key, StringComparer.Ordinal).ToArray();
            // A local asset with a blank OriginalName falls back to its Location, and only the
            // segment after the last / or \ is kept: "C:\docs\plan.pdf" gives "plan.pdf". A name
            // ending in a separator leaves an empty segment, so Title is used instead.
            string name = string.IsNullOrWhiteSpace(asset.OriginalName) && asset.Source == "local" ? asset.Location : asset.OriginalName;
            if (!string.IsNullOrWhiteSpace(name)) {
                string[] parts = name.Split('/', '\\');
                Name = parts[parts.Length - 1];
            }
            if (string.IsNullOrWhiteSpace(Name)) Name = asset.Title ?? UiText.T("文件");
            // If parsing fails, Updated stays default(DateTimeOffset), so the catalog's
            // newest-first order puts that file last.
            DateTimeOffset.TryParse(asset.Updated, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out Updated);
        }
        /// <summary>
        /// A null or empty scope means no project filter, so every file is in scope.
        /// </summary>
        internal bool InProject(string scope) { return string.IsNullOrEmpty(scope) || Projects.Any(p => p.Key == scope); }
        internal string SourceLabel(string scope) {
            // First throws InvalidOperationException when the scope is not among Projects, so
            // InProject must hold first, as it does in the catalog's Find.
            if (!string.IsNullOrEmpty(scope)) return Projects.First(p => p.Key == scope).Value;
            // With two projects the first (alphabetical) title is shown along with the count 2.
            return Projects.Length == 1 ? Projects[0].Value : UiText.F("{0} 等 {1} 个项目", Projects[0].Value, Projects.Length);
        }
        /// <summary>
        /// An empty query matches every file because IndexOf returns 0 for an empty string; a null
        /// query makes IndexOf throw ArgumentNullException.
        /// </summary>
        internal bool Matches(string query) { return Contains(Name, query) || Contains(Asset.Title, query); }
        internal static bool Contains(string value, string query) { return (value ?? "").IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0; }
        /// <summary>
        /// True only when all six fields match; Hash is compared ignoring case, and the other
        /// strings ordinally.
        /// </summary>
        internal bool SameVersion(AssistantProjectFile current) {
            return Asset.Version == current.Asset.Version && Asset.Source == current.Asset.Source && Asset.Location == current.Asset.Location && Asset.SourceDevice == current.Asset.SourceDevice && Asset.Size == current.Asset.Size && string.Equals(Asset.Hash, current.Asset.Hash, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returns a readable path, or null with a reason set. The checks run in order and the
        /// first failure wins. size starts at the recorded Asset.Size and is replaced by the real
        /// length only for an existing local file.
        /// </summary>
        internal string AvailablePath(string device, bool online, Func<Asset, string> resolve, out string reason, out long size) {
            size = Asset.Size; reason = null;
            if (Asset.Source == "url") reason = "网页链接不能作为附件读取。";
            else if (Asset.Source != "managed" && Asset.Source != "local") reason = Invalid;
            else if (Asset.Source == "local" && Asset.SourceDevice != device) reason = AnotherDevice;
            // Leaving here means resolve is called only for managed assets and for local assets
            // from this device.
            if (reason != null) return null;
            try {
                string path = resolve(Asset);
                string root = Path.GetPathRoot(path);
                // The root must be a drive letter such as "C:\" (length 3, colon at index 1), so
                // UNC roots like "\\server\share" fail. Local assets on a network-type drive are
                // refused too; managed paths skip that drive check.
                if (string.IsNullOrEmpty(root) || root.Length != 3 || root[1] != ':' || Asset.Source == "local" && new DriveInfo(root).DriveType == DriveType.Network) { reason = Invalid; return null; }
                FileInfo info = new FileInfo(path);
                if (Asset.Source == "local") {
                    if (Directory.Exists(path)) reason = "文件夹不能作为附件读取。";
                    else if (!info.Exists) reason = Missing;
                    else size = info.Length;
                } else if (Directory.Exists(info.DirectoryName) && (File.GetAttributes(info.DirectoryName) & FileAttributes.ReparsePoint) != 0) reason = Invalid;
                // The file itself being a reparse point is rejected for both sources.
                if (reason == null && info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0) reason = Invalid;
                if (reason == null && !AssistantAttachmentReader.Supports(path)) reason = "暂不支持此格式";
                // MaximumBytes is 20 × 1024 × 1024, matching the 20 MB limit in TooLarge.
                if (reason == null && size > AssistantAttachmentReader.MaximumBytes) reason = TooLarge;
                // Offline, a managed file counts only if a cached copy exists with exactly the
                // recorded size. For example, Asset.Size 1000 with 800 bytes on disk gives
                // Offline. Online, the file may be absent locally.
                if (reason == null && Asset.Source == "managed" && !online) {
                    bool exact = info.Exists && info.Length == Asset.Size;
                    if (!exact) reason = Offline;
                }
                return reason == null ? path : null;
            } catch (Exception ex) {
                // Only these I/O, path and security exceptions become Invalid; any other exception
                // type, including one thrown by resolve, propagates.
                if (!(ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException || ex is System.Security.SecurityException)) throw;
                reason = Invalid; return null;
            }
        }
    }
    /// <summary>
    /// Lists the non-deleted projects and the assets linked to them, taken from one account's
    /// snapshot, with lookup by asset id.
    /// </summary>
    sealed class AssistantProjectFileCatalog {
        internal readonly KeyValuePair<string, string>[] Projects;
        internal readonly AssistantProjectFile[] Files;
        readonly Dictionary<string, AssistantProjectFile> byId;
        internal AssistantProjectFileCatalog(Snapshot snapshot, string account) {
            // A missing snapshot, an empty account or a snapshot for another account gives empty
            // arrays, so byId is empty and Find always returns null.
            if (snapshot == null || string.IsNullOrEmpty(account) || snapshot.account_id != account) { Projects = new KeyValuePair<string, string>[0]; Files = new AssistantProjectFile[0]; }
            else {
                // ToDictionary throws ArgumentException if two non-deleted project records share
                // an id.
                Dictionary<string, string> projects = snapshot.records.Where(r => r.kind == "project" && !r.deleted).ToDictionary(r => r.id, r => r.title);
                Projects = projects.OrderBy(p => p.Value, StringComparer.CurrentCultureIgnoreCase).ThenBy(p => p.Key, StringComparer.Ordinal).ToArray();
                // Maps each asset id to the ids of live projects linking it; links to deleted or
                // unknown projects are dropped here.
                var links = snapshot.asset_links.Where(l => l.Kind == "project" && projects.ContainsKey(l.RecordId)).ToLookup(l => l.AssetId, l => l.RecordId);
                // Keeps only "assets" ledger entries with at least one link, so every file has a
                // non-empty Projects. Duplicate links collapse through Distinct. Order is newest
                // Updated first, then name, then asset id.
                Files = snapshot.ledger.Where(e => e.kind == "assets").Select(e => (Asset)e.Record()).Where(a => links.Contains(a.Id)).Select(a => new AssistantProjectFile(a, links[a.Id].Distinct().Select(id => new KeyValuePair<string, string>(id, projects[id])))).OrderByDescending(f => f.Updated).ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(f => f.Asset.Id, StringComparer.Ordinal).ToArray();
            }
            // ToDictionary throws if the same asset id appears twice in Files.
            byId = Files.ToDictionary(f => f.Asset.Id);
        }
        internal AssistantProjectFile Find(string id, string scope) {
            AssistantProjectFile file;
            // Null when the id is unknown or the file is outside the scope; a null id makes
            // TryGetValue throw.
            return byId.TryGetValue(id, out file) && file.InProject(scope) ? file : null;
        }
    }
    /// <summary>
    /// Enforces one primary process per identity with a named mutex. Secondary processes forward
    /// their launch request over a pipe and do nothing else.
    /// </summary>
    sealed class DesktopInstance : IDisposable {
        readonly System.Threading.Mutex mutex;
        System.IO.Pipes.NamedPipeServerStream server;
        bool stopped;
        internal readonly string Id;
        internal readonly string Scheme;
        internal readonly string InitialRequest;
        internal readonly bool Primary;
        internal event Action<string> Activated;
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SetCurrentProcessExplicitAppUserModelID(string id);
        internal static void Trace(string text) { }
        internal DesktopInstance(string[] args) {
            Id = DesktopInstallation.Identity;
            // An Identity of "ABC" gives the scheme "doto-abc".
            Scheme = "doto-" + Id.ToLowerInvariant();
            // Primary is true only when this call created the mutex, and with initiallyOwned it
            // then holds it; "Local\" scopes the name to the current session.
            mutex = new System.Threading.Mutex(true, "Local\\Doto-" + Id, out Primary);
            // Picks the first argument starting with "<scheme>:" in any case; otherwise "show",
            // which Activate treats as not being a URI and just shows the window.
            string request = args.FirstOrDefault(a => a.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase)) ?? "show";
            InitialRequest = request;
            Trace("startup primary=" + Primary + " args=" + args.Length + " protocol=" + (request != "show"));
            // A secondary waits up to 2000 ms to connect, writes one line and returns without
            // setting an identity or starting a server; failures are swallowed.
            if (!Primary) {
                try {
                    using (var client = new System.IO.Pipes.NamedPipeClientStream(".", "Doto-" + Id, System.IO.Pipes.PipeDirection.Out)) {
                        client.Connect(2000);
                        using (var writer = new StreamWriter(client)) writer.WriteLine(request);
                    }
                    Trace("ipc sent");
                } catch (Exception ex) { Trace("ipc failed " + ex.GetType().Name); }
                return;
            }
            // The AppUserModelID is set before the notification registration, which is given the
            // same "Doto.Desktop." + Id string. The HRESULT is only traced.
            int result = SetCurrentProcessExplicitAppUserModelID("Doto.Desktop." + Id);
            Trace("explicit identity=" + result);
            try { NotificationRegistration.Ensure("Doto.Desktop." + Id, Id); Trace("notification shortcut registered"); }
            catch (Exception ex) { Trace("notification shortcut failed " + ex.GetType().Name); }
            // Background loop: one pipe instance at a time (maxNumberOfServerInstances 1), each
            // accepting one client and reading one line, then recreated for the next client.
            Task.Run(() => {
                while (!stopped) {
                    try {
                        var security = new System.IO.Pipes.PipeSecurity();
                        // Protecting the ACL without inheriting rules, then adding only the
                        // current user, keeps other accounts from connecting.
                        security.SetAccessRuleProtection(true, false);
                        security.AddAccessRule(new System.IO.Pipes.PipeAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User, System.IO.Pipes.PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                        using (server = new System.IO.Pipes.NamedPipeServerStream("Doto-" + Id, System.IO.Pipes.PipeDirection.In, 1, System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.None, 4096, 4096, security))
                        {
                            server.WaitForConnection();
                            using (var reader = new StreamReader(server)) {
                                string line = reader.ReadLine();
                                Trace("ipc received");
                                // Empty reads (null) and lines over 4096 characters are dropped.
                                // Activated runs on this pool thread, so handlers must marshal to
                                // the UI themselves.
                                if (line != null && line.Length <= 4096 && Activated != null) Activated(line);
                            }
                        }
                        server = null;
                    } catch (Exception ex) { Trace("pipe " + ex.GetType().Name); if (!stopped) Thread.Sleep(100); }
                }
            });
        }
        /// <summary>
        /// Disposing the live server breaks the blocking WaitForConnection; the exception is caught
        /// and the loop ends because stopped is set. Only the primary owns the mutex, so only it
        /// releases it.
        /// </summary>
        public void Dispose() { stopped = true; if (server != null) server.Dispose(); if (Primary) mutex.ReleaseMutex(); mutex.Dispose(); }
    }
    /// <summary>
    /// Owns the tray icon and menu, sends toasts, and turns activations into window display plus a
    /// deferred navigation.
    /// </summary>
    sealed class DesktopNotifications : IDisposable {
        readonly P5Host host;
        readonly DesktopInstance instance;
        readonly NotifyIcon tray;
        readonly System.Drawing.Icon icon;
        readonly ContextMenuStrip menu;
        System.Windows.WindowState prior;
        /// <summary>
        /// Written only inside dispatcher callbacks and read by TryNavigation; a null
        /// pendingAccount means nothing is pending.
        /// </summary>
        string pendingAccount, pendingTask, pendingFinding;
        /// <summary>
        /// Set by the tray Exit so a close can be told apart from an ordinary window close.
        /// </summary>
        internal bool Exiting;
        internal string Error;
        internal bool Enabled { get { return host.Client.SystemNotificationsEnabled; } }
        internal DesktopNotifications(P5Host host, DesktopInstance instance) {
            this.host = host; this.instance = instance;
            instance.Activated += Activate;
            ToastNotificationManagerCompat.OnActivated += OnToastActivated;
            // The icon comes from the embedded "app.ico" in P1Shell's assembly; a missing resource
            // gives a null stream and the Icon constructor throws.
            using (var stream = typeof(P1Shell).Assembly.GetManifestResourceStream("app.ico")) icon = new System.Drawing.Icon(stream);
            menu = new ContextMenuStrip();
            // RefreshLanguage updates items 0 and 2 by index, so the item order here must stay as
            // it is.
            menu.Items.Add(UiText.T("打开 FlowySpace"), null, (s, e) => Show());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(UiText.T("退出 FlowySpace"), null, (s, e) => Exit());
            UiText.Changed += RefreshLanguage;
            tray = new NotifyIcon { Icon = icon, Text = "FlowySpace", Visible = true, ContextMenuStrip = menu };
            tray.DoubleClick += (s, e) => Show();
            host.Window.Closed += (s, e) => Dispose();
            // If a close is cancelled while no desktop release is running, Exiting is cleared so a
            // later close is not treated as an exit.
            host.Window.Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) { if (e.Cancel && Exiting && !host.DesktopReleaseInProgress) Exiting = false; };
        }
        /// <summary>
        /// Remembers the state unless it is Minimized, so Show can restore Normal or Maximized.
        /// </summary>
        internal void Hide() { if (host.Window.WindowState != System.Windows.WindowState.Minimized) prior = host.Window.WindowState; host.Window.Hide(); }
        internal void Show() { host.Window.Dispatcher.BeginInvoke(new Action(delegate {
            // A Minimized prior state is restored as Normal. Toggling Topmost on and off brings
            // the window to the front.
            host.Window.Show(); host.Window.WindowState = prior == System.Windows.WindowState.Minimized ? System.Windows.WindowState.Normal : prior; host.Window.Activate(); host.Window.Topmost = true; host.Window.Topmost = false;
            // Every Show retries pending navigation and forces a refresh.
            TryNavigation(); host.Refresh(true);
        })); }
        internal void Exit() { Exiting = true; host.Window.Close(); }
        void RefreshLanguage() { menu.Items[0].Text = UiText.T("打开 FlowySpace"); menu.Items[2].Text = UiText.T("退出 FlowySpace"); }
        void OnToastActivated(ToastNotificationActivatedEventArgsCompat args) {
            DesktopInstance.Trace("Windows notification activation");
            var value = ToastArguments.Parse(args.Argument);
            // Missing toast arguments become empty strings.
            string account = value.Contains("account") ? value["account"] : "";
            string task = value.Contains("task") ? value["task"] : "";
            string finding = value.Contains("finding") ? value["finding"] : "";
            // Account "a1" and task "t 2" become
            // "<scheme>://reminder?account=a1&task=t%202&finding=".
            Activate(instance.Scheme + "://reminder?account=" + Uri.EscapeDataString(account) + "&task=" + Uri.EscapeDataString(task) + "&finding=" + Uri.EscapeDataString(finding));
        }
        internal void Activate(string value) {
            DesktopInstance.Trace("activation received");
            Uri uri;
            // Input such as "show", or a URI with another scheme, only shows the window.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != instance.Scheme) { Show(); return; }
            System.Collections.Specialized.NameValueCollection q = HttpUtility.ParseQueryString(uri.Query);
            string account = q["account"], task = q["task"], finding = q["finding"];
            host.Window.Dispatcher.BeginInvoke(new Action(delegate {
                pendingAccount = account; pendingTask = task; pendingFinding = finding;
                Show();
            }));
        }
        internal void TryNavigation() {
            // Pending values stay in place until there is a signed-in account and a snapshot; a
            // later Show tries again.
            if (pendingAccount == null || host.Client.Current == null || host.Snapshot == null) return;
            // An activation for a different account is discarded, not kept for later.
            if (pendingAccount != host.Client.Current.account) { pendingAccount = pendingTask = pendingFinding = null; return; }
            // A finding needs the host online, so it stays pending while offline.
            if (!string.IsNullOrEmpty(pendingFinding) && !host.Online) return;
            string target = pendingTask, track = pendingFinding;
            pendingAccount = pendingTask = pendingFinding = null;
            // A finding takes priority; an empty task opens recent reminders; an unknown task id
            // is dropped silently.
            if (!string.IsNullOrEmpty(track)) host.Shell.OpenProjectFinding(track);
            else if (string.IsNullOrEmpty(target)) host.Shell.ShowRecentReminders();
            else if (WorkData.Find(host.Snapshot, "task", target) != null) host.Shell.OpenNotificationTask(target);
        }
        /// <summary>
        /// Returns true once the toast is handed to Windows and clears Error; it returns false with
        /// Error set when disabled or failing. The Failed handler can set Error later, after true
        /// was returned.
        /// </summary>
        internal bool Send(string account, string task, string title, string summary, string tag, string finding = null) {
            try {
                if (!Enabled) { DesktopInstance.Trace("notification disabled locally"); return false; }
                ToastNotifierCompat notifier = ToastNotificationManagerCompat.CreateToastNotifier();
                DesktopInstance.Trace("notification setting=" + notifier.Setting);
                if (notifier.Setting != Windows.UI.Notifications.NotificationSetting.Enabled) { Error = UiText.T("Windows 已关闭 FlowySpace 的系统通知"); return false; }
                var builder = new ToastContentBuilder().AddArgument("account", account ?? "").AddArgument("task", task ?? "");
                // An empty, non-null finding still adds the argument and puts the toast in the
                // "milo-follows" group.
                if (finding != null) builder.AddArgument("finding", finding);
                var content = builder.AddText(title).AddText(summary).GetToastContent();
                var toast = new Windows.UI.Notifications.ToastNotification(content.GetXml());
                // Tags are cut to 16 characters. A null tag throws NullReferenceException, which
                // the catch turns into false.
                toast.Tag = tag.Length > 16 ? tag.Substring(0, 16) : tag;
                toast.Group = finding == null ? "reminders" : "milo-follows";
                // Windows removes the toast 12 hours after it is sent.
                toast.ExpirationTime = DateTimeOffset.Now.AddHours(12);
                Windows.Foundation.TypedEventHandler<Windows.UI.Notifications.ToastNotification, Windows.UI.Notifications.ToastFailedEventArgs> failed = delegate(Windows.UI.Notifications.ToastNotification s, Windows.UI.Notifications.ToastFailedEventArgs e) { DesktopInstance.Trace("notification failed=" + e.ErrorCode.HResult.ToString("X8")); Error = UiText.T("Windows 未能显示通知，请检查系统通知设置。"); };
                toast.Failed += failed;
                notifier.Show(toast);
                DesktopInstance.Trace("notification submitted");
                Error = null;
                return true;
            } catch (Exception ex) { DesktopInstance.Trace("notification exception=" + ex.GetType().Name + " code=" + ex.HResult.ToString("X8")); Error = UiText.T("系统通知暂时不可用，请检查 Windows 通知设置"); return false; }
        }
        /// <summary>
        /// The static toast and language events are unsubscribed so they stop holding this
        /// instance.
        /// </summary>
        public void Dispose() { UiText.Changed -= RefreshLanguage; ToastNotificationManagerCompat.OnActivated -= OnToastActivated; instance.Activated -= Activate; tray.Visible = false; tray.Dispose(); menu.Dispose(); icon.Dispose(); }
    }
    /// <summary>
    /// Plain data holder with public fields and no behavior.
    /// </summary>
    sealed class DesktopReleaseIdentity {
        public int schema; public string product; public string identity;
    }
}
