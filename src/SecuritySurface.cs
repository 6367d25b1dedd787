/*
 * Runs a one-time captcha check in a WebView2 panel and turns the page's success message into a
 * CaptchaProof. CaptchaRequest fixes one exact verification address, with a new request id, the
 * action and the theme in its fragment, and checks posted messages against that address.
 * CaptchaPanel sets up the browser on Loaded and cancels navigations to any other address. It
 * passes each web message to CaptchaRequest.Read. The first accepted proof completes Result, while
 * Escape or Dispose cancels it, and Dispose also releases the browser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Misavex.Cloud;

namespace Misavex
{
    internal sealed class CaptchaRequest
    {
        internal readonly string Id;
        internal readonly string Action;
        internal readonly string Email;
        internal readonly Uri Address;
        /// <summary>
        /// Set only by Read once a message passes every check; after that, Read returns null for
        /// any input, so a request yields at most one proof.
        /// </summary>
        private bool completed;

        /// <summary>
        /// page is the client's configured verification page (CloudClient.VerificationPage).
        /// </summary>
        internal CaptchaRequest(string action, string email, Uri page)
        {
            // The "N" format gives 32 hex digits without hyphens; the page must echo this value
            // back as requestId.
            Id = Guid.NewGuid().ToString("N");
            // Only these four actions pass; any other value, null included, throws before Address
            // is built.
            if (action != "signup" && action != "resend" && action != "signin" && action != "recovery") throw new ArgumentException(UiText.T("安全验证操作无效。"));
            Action = action;
            Email = CloudClient.RegistrationEmail(email);
            // GetLeftPart(Query) keeps scheme, host, port, path and query but drops the page's own
            // fragment. For example, a page ending "/verify?v=2#x" with action signin and a dark
            // theme becomes "/verify?v=2#request=<id>&action=signin&theme=dark".
            Address = new Uri(page.GetLeftPart(UriPartial.Query) + "#request=" + Id + "&action=" + Action + "&theme=" + (UiTheme.IsDark ? "dark" : "light"));
        }

        internal bool Allows(string address)
        {
            Uri uri;
            // Every part must equal Address, fragment included, and no user info is allowed. A
            // relative string fails, and so does one that differs only in request id, action or
            // theme.
            return Uri.TryCreate(address, UriKind.Absolute, out uri) &&
                uri.Scheme == Address.Scheme &&
                uri.Host == Address.Host &&
                uri.Port == Address.Port &&
                uri.UserInfo == "" &&
                uri.AbsolutePath == Address.AbsolutePath &&
                uri.Query == Address.Query &&
                uri.Fragment == Address.Fragment;
        }

        internal CaptchaProof Read(string source, string json)
        {
            // Cheap checks run before parsing: input is ignored after completion, from any other
            // source address, when empty, or when longer than 5000 characters.
            if (completed || !Allows(source) || string.IsNullOrEmpty(json) || json.Length > 5000) return null;
            try
            {
                var message = Json.Read<Dictionary<string, object>>(json);
                object type, version, requestId, requestAction, eventName, token;
                // Each field must be present with exactly the expected value, and version must be
                // a boxed int. A mismatch returns null without setting completed, so a later
                // message can still succeed.
                if (message == null ||
                    !message.TryGetValue("type", out type) || !Equals(type, "doto-turnstile") ||
                    !message.TryGetValue("version", out version) || !(version is int) || !Equals(version, 1) ||
                    !message.TryGetValue("requestId", out requestId) || !Equals(requestId, Id) ||
                    !message.TryGetValue("action", out requestAction) || !Equals(requestAction, Action) ||
                    !message.TryGetValue("event", out eventName) || !Equals(eventName, "success") ||
                    !message.TryGetValue("token", out token) || !(token is string) || string.IsNullOrWhiteSpace((string)token) || ((string)token).Length > 2048) return null;
                // Set before returning, so a repeated success message cannot produce a second
                // proof.
                completed = true;
                // Action and email come from construction, not from the message; only the token
                // and the UTC receive time are new.
                return new CaptchaProof(Action, Email, (string)token, DateTime.UtcNow);
            }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }
    }

    /// <summary>
    /// Row 0 holds the browser and the auto-height row 1 holds the status text and reload button.
    /// Result completes once, either with a proof from OnMessage or as cancelled.
    /// </summary>
    internal sealed class CaptchaPanel : Grid, IDisposable
    {
        private readonly Microsoft.Web.WebView2.Wpf.WebView2 browser = new Microsoft.Web.WebView2.Wpf.WebView2();
        private readonly CaptchaRequest request;
        private readonly TextBlock status;
        /// <summary>
        /// Set by Dispose; the awaits in Initialize and the event handlers check it, so they stop
        /// updating the panel after disposal.
        /// </summary>
        private bool closed;
        /// <summary>
        /// Prevents overlapping Initialize runs started from Loaded and from Refresh.
        /// </summary>
        private bool initializing;
        private readonly TaskCompletionSource<CaptchaProof> result = new TaskCompletionSource<CaptchaProof>();

        internal Task<CaptchaProof> Result { get { return result.Task; } }

        internal CaptchaPanel(Window owner, string action, string email, Uri page)
        {
            request = new CaptchaRequest(action, email, page);
            // Resource lookups in the panel resolve against the owner window's dictionary.
            Resources = owner.Resources;
            Margin = new Thickness(0);
            RowDefinitions.Add(new RowDefinition());
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            browser.DefaultBackgroundColor = System.Drawing.Color.White;
            Children.Add(browser);

            var bottom = new StackPanel { Margin = new Thickness(12, 8, 12, 8) };
            status = new TextBlock
            {
                Text = UiText.T("正在加载安全验证…"),
                TextWrapping = TextWrapping.Wrap,
                Foreground = UiTheme.Brush("#708090"),
                Margin = new Thickness(0, 0, 0, 12)
            };
            bottom.Children.Add(status);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var retry = new Button { Content = UiText.T("重新加载"), MinWidth = 96, Margin = new Thickness(0, 0, 8, 0) };
            retry.Click += async (s, e) => await Refresh();
            actions.Children.Add(retry);
            bottom.Children.Add(actions);
            Grid.SetRow(bottom, 1);
            Children.Add(bottom);

            AutomationProperties.SetName(browser, UiText.T("FlowySpace 安全验证"));
            AutomationProperties.SetName(retry, UiText.T("重新加载安全验证"));
            // Escape only cancels Result; disposing the panel is left to the caller.
            PreviewKeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; Cancel(); } };
            Loaded += async (s, e) => await Initialize();
        }

        internal void Cancel()
        {
            // TrySetCanceled does nothing once a proof has completed Result, so a late cancel
            // cannot replace it.
            result.TrySetCanceled();
        }

        public void Dispose()
        {
            if (closed) return;
            closed = true;
            // Cancelling first releases any caller awaiting Result, even when no proof arrived.
            Cancel();
            browser.Dispose();
        }

        private async Task Initialize()
        {
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Doto", "VerificationWebView");
            CoreWebView2Environment environment;
            if (closed || initializing) return;
            initializing = true;
            try
            {
                environment = await CoreWebView2Environment.CreateAsync(null, userData);
                // Dispose can run during either await; returning here avoids configuring a browser
                // that is already disposed.
                if (closed) return;
                await browser.EnsureCoreWebView2Async(environment);
                if (closed) return;
                var core = browser.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDefaultScriptDialogsEnabled = false;
                core.Settings.IsBuiltInErrorPageEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.IsPasswordAutosaveEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;
                // Handlers are attached before Navigate, so even the first navigation goes through
                // the address check.
                core.NavigationStarting += OnNavigationStarting;
                core.NavigationCompleted += OnNavigationCompleted;
                core.NewWindowRequested += OnNewWindow;
                core.PermissionRequested += OnPermission;
                core.DownloadStarting += OnDownload;
                core.ProcessFailed += OnProcessFailed;
                core.WebMessageReceived += OnMessage;
                // AbsoluteUri includes the fragment, so this navigation matches Allows exactly.
                core.Navigate(request.Address.AbsoluteUri);
            }
            catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
            {
                // A missing runtime gets its own message; any other failure falls through to the
                // generic message below.
                if (!closed) status.Text = UiText.T("此电脑缺少 Microsoft Edge WebView2 运行环境，请安装后重试。");
            }
            catch (Exception)
            {
                if (!closed) status.Text = UiText.T("安全验证未能加载，请检查网络后关闭重试；表单输入仍保留。");
            }
            finally
            {
                // Cleared in finally, so a failed run can be retried through Refresh.
                initializing = false;
            }
        }

        private async Task Refresh()
        {
            if (initializing) return;
            // CoreWebView2 remains null when setup failed, so reloading repeats the whole
            // initialization instead.
            if (browser.CoreWebView2 == null)
            {
                await Initialize();
                return;
            }
            status.Text = UiText.T("正在重新加载…");
            browser.CoreWebView2.Reload();
        }
        /// <summary>
        /// Redirects and link clicks to any address other than the fixed one are cancelled here.
        /// </summary>
        private void OnNavigationStarting(object s, CoreWebView2NavigationStartingEventArgs e) { if (!request.Allows(e.Uri)) { e.Cancel = true; status.Text = UiText.T("验证页地址不匹配，请关闭后重试。"); } }
        /// <summary>
        /// On success the status line is hidden; on failure it reappears with a reload hint.
        /// </summary>
        private void OnNavigationCompleted(object s, CoreWebView2NavigationCompletedEventArgs e) { if (!closed) { status.Visibility = e.IsSuccess ? Visibility.Collapsed : Visibility.Visible; status.Text = e.IsSuccess ? "" : UiText.T("验证页暂时无法加载，请检查网络后重新加载。"); } }
        /// <summary>
        /// Handling the request without supplying a window keeps the page from opening popups.
        /// </summary>
        private static void OnNewWindow(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; }
        private static void OnPermission(object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny; }
        private static void OnDownload(object s, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; }
        private void OnProcessFailed(object s, CoreWebView2ProcessFailedEventArgs e) { if (!closed) status.Text = UiText.T("安全验证暂时中断，请关闭后重试；表单输入仍保留。"); }
        private void OnMessage(object s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (closed) return;
            var proof = request.Read(e.Source, e.WebMessageAsJson);
            if (proof == null) return;
            // TrySetResult fails if Result was already cancelled; the proof then has no receiver
            // and is disposed here.
            if (!result.TrySetResult(proof)) proof.Dispose();
        }
    }
}
