/*
 * Hosts the whole sign-in flow inside the owner window as a Grid that holds one
 * AuthenticationPanel at a time, and rebuilds that panel on every Navigate call. Each page builder
 * fills the page and sets three delegates: capture copies typed values into backing fields so they
 * survive the rebuild, clear wipes password and code inputs, and updateSend refreshes the
 * send-code button. Submit reads the current Page and runs the matching cloud call, getting a
 * captcha proof first where needed. The Working flag blocks re-entry and navigation, and
 * NetworkPending blocks cancelling or closing once a request has gone out. Per-email send
 * cooldowns live in mailWaits, and a one-second timer redraws them.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Misavex.Cloud;

namespace Misavex {
    /// <summary>
    /// A Grid that owns its single AuthenticationPanel child and must be disposed to unhook the
    /// owner's key handler and cancel any pending Google or captcha step.
    /// </summary>
    internal sealed class AuthenticationSurface : Grid, IDisposable {
        private readonly Window owner;
        private readonly CloudClient client;
        private readonly Action completed;
        private readonly Action close;
        private readonly Action<bool> workChanged;
        /// <summary>
        /// Gets a captcha proof for a panel, an action name and an email; Submit awaits it before
        /// every call that needs a proof.
        /// </summary>
        private readonly Func<AuthenticationPanel, string, string, System.Threading.Tasks.Task<CaptchaProof>>
            verify;
        private AuthenticationPanel panel;
        /// <summary>
        /// Set by the current page builder and reset to null by Navigate, so each one acts only on
        /// the controls of the page that is showing.
        /// </summary>
        private Action capture, clear, updateSend;
        /// <summary>
        /// Non-null only while VerifyInline is awaiting a challenge; Cancel and Escape cancel it
        /// when no Google sign-in is running.
        /// </summary>
        private CaptchaPanel activeVerification;
        /// <summary>
        /// Non-null only while SignInGoogle runs; when set, Cancel and Escape act on it before
        /// anything else.
        /// </summary>
        private CancellationTokenSource googleCancellation;
        /// <summary>
        /// Navigate resets the fields of this group except GoogleButton, so after a rebuild only
        /// the current page's controls are non-null; Submit relies on the page having created the
        /// ones it reads.
        /// </summary>
        internal Button GoogleButton;
        internal TextBox EmailField, CodeField, NameField;
        internal AuthPasswordInput PasswordField, ConfirmationPasswordField;
        internal CheckBox RememberField;
        internal Button SendButton;
        /// <summary>
        /// Drives updateSend each second so the resend countdown on the send button ticks down.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer {
            Interval = TimeSpan.FromSeconds(1)
        };
        private readonly Dictionary<string, DateTime> mailWaits =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Entered values kept across page rebuilds; passwords and codes are never copied here.
        /// </summary>
        private string emailValue = "", nameValue = "",
            organization = "", department = "", role = "", phone = "";
        /// <summary>
        /// Once authenticated is true, Submit and SignInGoogle return at once; disposed makes the
        /// later UI updates no-ops.
        /// </summary>
        private bool rememberValue = true, disposed, authenticated;
        internal bool Working { get; private set; }
        /// <summary>
        /// True only from the moment a server request is issued until it settles; CanClose and
        /// Escape refuse to interrupt while it is set.
        /// </summary>
        internal bool NetworkPending { get; private set; }
        internal AuthenticationPage Page { get; private set; }
        /// <summary>
        /// Empty until a panel exists.
        /// </summary>
        internal string Notice {
            get {
                return panel != null ? panel.Notice.Text : "";
            }
        }
        /// <summary>
        /// Starts the countdown timer and hooks PreviewKeyDown on the owner window; Dispose undoes
        /// both.
        /// </summary>
        internal AuthenticationSurface(Window owner, CloudClient client,
            Action completed, Action close, Action<bool> workChanged = null,
            Func<AuthenticationPanel, string, string, System.Threading.Tasks.Task<CaptchaProof>>
                verification = null,
            AuthenticationPage initial = AuthenticationPage.Password) {
            this.owner = owner;
            this.client = client;
            this.completed = completed;
            this.close = close;
            this.workChanged = workChanged;
            // Without an injected verifier the captcha is shown inside the current panel.
            verify = verification != null ? verification : VerifyInline;
            // Sharing the owner's resources lets styles such as "AuthLink" and "DetailAction"
            // resolve on the new controls.
            Resources = owner.Resources;
            timer.Tick += (s, e) => {
                if (updateSend != null) updateSend();
            };
            timer.Start();
            owner.PreviewKeyDown += OnKey;
            Navigate(initial);
        }
        internal void Navigate(AuthenticationPage next) {
            // Ignored while Working, which is why Submit clears Working before every Navigate it
            // makes itself.
            if (disposed || Working) return;
            // The reset page needs recovery state held by the client; if that state is missing the
            // user goes back to RecoverPassword, and leaving for any other page discards it, so
            // only the recover, verify, reset path keeps it.
            if (next == AuthenticationPage.ResetPassword &&
                !client.PasswordRecoveryReady) next = AuthenticationPage.RecoverPassword;
            if (next != AuthenticationPage.ResetPassword) client.DiscardPasswordRecovery();
            // The old page's capture runs before its clear, so emails and names are saved and
            // secrets are wiped from the outgoing controls.
            if (capture != null) capture();
            if (clear != null) clear();
            capture = null;
            clear = null;
            updateSend = null;
            EmailField = CodeField = NameField = null;
            PasswordField = ConfirmationPasswordField = null;
            RememberField = null;
            SendButton = null;
            Page = next;
            // VerifyRegistration, and any page not listed, falls through to the last title.
            string title = next == AuthenticationPage.ResetPassword ? UiText.T("重设密码") :
                next == AuthenticationPage.RecoverPassword ? UiText.T("找回密码") :
                next == AuthenticationPage.EmailCode ? UiText.T("邮箱验证码登录") :
                next == AuthenticationPage.Register ? UiText.T("注册 FlowySpace") :
                next == AuthenticationPage.Password ? UiText.T("登录 FlowySpace") :
                    UiText.T("验证邮箱");
            panel = new AuthenticationPanel(owner, title);
            Children.Clear();
            Children.Add(panel);
            // The primary button always submits with sendCode false; only the send-code button
            // passes true.
            panel.Primary.Click += async (s, e) => await Submit();
            // Cancel first stops a Google sign-in, then a captcha, and only closes the surface
            // when nothing is working.
            panel.Cancel.Click += (s, e) => {
                if (googleCancellation != null) googleCancellation.Cancel();
                else if (activeVerification != null) activeVerification.Cancel();
                else if (!Working) close();
            };
            if (next == AuthenticationPage.Password) PasswordPage();
            else if (next == AuthenticationPage.Register) RegistrationPage();
            else if (next == AuthenticationPage.ResetPassword) ResetPage();
            else CodePage(next);
            // Focus is deferred to Input priority so the newly added controls are in the tree; the
            // email box wins, and the reset page falls back to the masked password box.
            owner.Dispatcher.BeginInvoke(new Action(() => {
                if (disposed) return;
                if (EmailField != null) EmailField.Focus();
                else if (PasswordField != null) PasswordField.Masked.Focus();
            }), DispatcherPriority.Input);
        }
        /// <summary>
        /// Binds the checkbox to rememberValue so the choice carries over between pages.
        /// </summary>
        private CheckBox Remember() {
            var remember = new CheckBox {
                Content = UiText.T("在此电脑保持登录"), IsChecked = rememberValue,
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0)
            };
            remember.Checked += (s, e) => { rememberValue = true; };
            remember.Unchecked += (s, e) => { rememberValue = false; };
            RememberField = remember;
            return remember;
        }
        /// <summary>
        /// Builds the password page with links to the other pages, the remember box and a Google
        /// button; capture keeps only the email, and clear empties the password.
        /// </summary>
        private void PasswordPage() {
            AuthenticationPanel page = panel;
            TextBox email = page.Input(UiText.T("邮箱"), emailValue);
            EmailField = email;
            page.FieldLabel(UiText.T("密码"));
            AuthPasswordInput password =
                new AuthPasswordInput(UiText.T("FlowySpace 登录密码"), owner.Resources);
            PasswordField = password;
            page.Fields.Children.Add(password);
            StackPanel links = new StackPanel {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };
            Button codeLink = Link(owner.Resources, UiText.T("邮箱验证码登录"), () => Navigate(
                AuthenticationPage.EmailCode));
            codeLink.Margin = new Thickness(0, 0, 16, 0);
            links.Children.Add(codeLink);
            Button recoveryLink = Link(owner.Resources, UiText.T("找回密码"), () => Navigate(
                AuthenticationPage.RecoverPassword));
            recoveryLink.Margin = new Thickness(0, 0, 16, 0);
            links.Children.Add(recoveryLink);
            links.Children.Add(Link(owner.Resources, UiText.T("继续邮箱验证"), () => Navigate(
                AuthenticationPage.VerifyRegistration)));
            page.Fields.Children.Add(links);
            page.Fields.Children.Add(Remember());
            page.Footer(UiText.T("注册账号"), () => Navigate(
                AuthenticationPage.Register));
            page.Primary.Content = UiText.T("登录");
            capture = () => { emailValue = email.Text.Trim(); };
            clear = () => { password.Clear(); };
            Grid separator = new Grid {
                Margin = new Thickness(0, 18, 0, 12)
            };
            separator.Children.Add(new Border {
                Height = 1, Background = UiTheme.Brush(
                    "#DCE3EE"), VerticalAlignment = VerticalAlignment.Center
});
            separator.Children.Add(new TextBlock {
                Text = UiText.T("或"), FontSize = 12,
                Foreground = UiTheme.Brush("#65748C"),
                Background = UiTheme.Brush("#FFFFFF"),
                Padding = new Thickness(12, 0, 12, 0),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            page.Fields.Children.Add(separator);
            StackPanel googleContent = new StackPanel {
                Orientation = Orientation.Horizontal
            };
            BitmapImage googleIconSource = new BitmapImage();
            // OnLoad caching makes EndInit read the whole stream, so the stream can be disposed
            // when the using block ends; Freeze makes the image immutable.
            using (var googleIconStream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Google.G.png"))
            {
                googleIconSource.BeginInit();
                googleIconSource.CacheOption = BitmapCacheOption.OnLoad;
                googleIconSource.StreamSource = googleIconStream;
                googleIconSource.EndInit();
                googleIconSource.Freeze();
            }
            googleContent.Children.Add(new Image {
                Source = googleIconSource,
                Width = 20, Height = 20, Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new Thickness(0, 0, 10, 0)
            });
            googleContent.Children.Add(new TextBlock {
                Text = UiText.T("使用 Google 继续"), FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center
            });
            GoogleButton = new Button {
                Content = googleContent, Height = 40,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Style = (Style)owner.Resources["DetailAction"],
                Margin = new Thickness(0, 0, 0, 4)
            };
            AutomationProperties.SetName(GoogleButton, UiText.T("使用 Google 继续"));
            GoogleButton.Click += async (s, e) => await SignInGoogle();
            page.Fields.Children.Add(GoogleButton);
        }
        /// <summary>
        /// Runs only from an idle password page; a caller may pass browser to receive the
        /// authorization address instead of opening the default browser, and timeout is handed to
        /// the wait for the code.
        /// </summary>
        internal async System.Threading.Tasks.Task SignInGoogle(Action<Uri> browser = null, TimeSpan? timeout = null) {
            if (disposed || Working || authenticated || Page != AuthenticationPage.Password) return;
            AuthenticationPanel page = panel;
            Working = true;
            page.SetWorking(true);
            // Empties the password box, since this route does not use it.
            if (clear != null) clear();
            if (workChanged != null) workChanged(true);
            googleCancellation = new CancellationTokenSource();
            try {
                using (GoogleOAuth oauth = new GoogleOAuth(client.BaseUrl)) {
                    page.Cancel.Content = UiText.T("取消登录");
                    page.Cancel.IsEnabled = true;
                    page.SetNotice(UiText.T("请在浏览器中完成 Google 登录。"), false);
                    // Without a browser callback the address is opened through the shell, which
                    // launches the system's default browser.
                    if (browser != null) browser(oauth.Authorization);
                    else {
                        ProcessStartInfo started = new ProcessStartInfo(oauth.Authorization.AbsoluteUri) {
                            UseShellExecute = true
                        };
                        Process.Start(started);
                    }
                    // The token lets the Cancel button or Escape abort the wait for the
                    // authorization code.
                    string code = await oauth.Wait(googleCancellation.Token, timeout);
                    // If the surface was disposed meanwhile this throws TaskCanceledException,
                    // which the OperationCanceledException handler below catches.
                    EnsureActive();
                    // From here the code exchange is under way, so Cancel is disabled and Escape
                    // no longer cancels the token.
                    NetworkPending = true;
                    page.Cancel.IsEnabled = false;
                    page.SetNotice(UiText.T("正在登录…"), false);
                    await client.CompleteGoogleLogin(oauth, code, rememberValue, googleCancellation.Token);
                    authenticated = true;
                }
            }
            catch (OperationCanceledException) {
                if (!disposed) page.SetNotice(UiText.T("已取消 Google 登录。"), false);
            }
            catch (CloudFailure failure) {
                if (!disposed) page.SetNotice(failure.Message, true);
            }
            catch (Exception) {
                if (!disposed) page.SetNotice(
                    UiText.T("无法完成 Google 登录，请检查默认浏览器和网络后重试。"),
                    true);
            }
            finally {
                googleCancellation.Dispose();
                googleCancellation = null;
                NetworkPending = false;
                Working = false;
                if (workChanged != null) workChanged(false);
                if (!disposed) {
                    page.Cancel.Content = UiText.T("取消");
                    page.SetWorking(false);
                }
            }
            // Runs after the finally block, so Working is already false when the completed
            // callback fires.
            if (authenticated && !disposed) completed();
        }
        /// <summary>
        /// Builds the sign-up form: required name, email and password, plus optional profile fields
        /// inside an Expander; capture saves all but the password.
        /// </summary>
        private void RegistrationPage() {
            AuthenticationPanel page = panel;
            page.Info(UiText.T("验证邮箱后即可使用，每个账号拥有独立的数据空间。"));
            TextBox name = page.Input(UiText.T("姓名 *"), nameValue);
            name.MaxLength = 80;
            NameField = name;
            TextBox email = page.Input(UiText.T("邮箱 *"), emailValue);
            EmailField = email;
            page.Info(UiText.T("密码 *（至少 8 位，建议使用字母、数字和符号）"));
            AuthPasswordInput password =
                new AuthPasswordInput(UiText.T("注册密码"), owner.Resources);
            PasswordField = password;
            page.Fields.Children.Add(password);
            StackPanel extra = new StackPanel();
            page.Fields.Children.Add(new Expander {
                Header = UiText.T("其他资料（选填）"), Content = extra,
                Margin = new Thickness(0, 18, 0, 10)
            });
            TextBox org = AuthenticationPanel.Input(extra, UiText.T("公司 / 组织"), organization);
            TextBox dept = AuthenticationPanel.Input(extra, UiText.T("部门"), department);
            TextBox job = AuthenticationPanel.Input(extra, UiText.T("职务"), role);
            TextBox tel = AuthenticationPanel.Input(extra, UiText.T("电话"), phone);
            capture = () => {
                emailValue = email.Text.Trim();
                nameValue = name.Text;
                organization = org.Text;
                department = dept.Text;
                role = job.Text;
                phone = tel.Text;
            };
            clear = () => { password.Clear(); };
            page.Footer(UiText.T("返回登录"), () => Navigate(AuthenticationPage.Password));
            page.Primary.Content = UiText.T("注册并发送验证码");
        }
        /// <summary>
        /// Shared builder for code login, password recovery and registration verification; the
        /// local sent flag decides between send and resend wording, and registration verification
        /// always says resend.
        /// </summary>
        private void CodePage(AuthenticationPage mode) {
            bool login = mode == AuthenticationPage.EmailCode;
            bool recovery = mode == AuthenticationPage.RecoverPassword;
            AuthenticationPanel page = panel;
            TextBox email = page.Input(login || recovery ? UiText.T(
                "邮箱") : UiText.T("注册邮箱"), emailValue);
            EmailField = email;
            page.Info(recovery ? UiText.T("填写注册邮箱，验证邮件中的验证码后设置新密码。若未收到，请检查垃圾邮件。") :
                login ? UiText.T("使用已注册的邮箱接收登录验证码。尚未注册，请返回登录页创建账号。") :
                        UiText.T("请输入注册邮件中的验证码。未收到时请检查垃圾邮件，也可重新发送。"));
            TextBox code = page.Input(UiText.T("邮箱验证码"), "");
            // Limits the code box to 10 characters.
            code.MaxLength = 10;
            CodeField = code;
            // Recovery does not sign in, so it has no remember box.
            if (!recovery) page.Fields.Children.Add(Remember());
            bool sent = false;
            SendButton = new Button {
                Content = login || recovery ? UiText.T("发送验证码") : UiText.T("重新发送验证码"),
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0)
            };
            page.Fields.Children.Add(SendButton);
            // sent turns true only if a countdown exists afterwards, meaning SetWait ran, either
            // on success or from a server retry hint.
            SendButton.Click += async (s, e) => {
                await Submit(true);
                if (Wait(email.Text) > 0) sent = true;
            };
            // Example: with 42 seconds left the button is disabled and shows 42 in its countdown
            // label; at 0 it is enabled unless a submit is running.
            updateSend = () => {
                int wait = Wait(email.Text);
                SendButton.IsEnabled = wait == 0 && !Working;
                SendButton.Content = wait > 0 ? UiText.T("重新发送（") + wait + UiText.T(" 秒）") :
                    (login || recovery) && !sent ? UiText.T("发送验证码") : UiText.T("重新发送验证码");
            };
            // A new address invalidates any code typed for the old one, and the countdown is
            // recomputed for the new key.
            email.TextChanged += (s, e) => {
                code.Clear();
                sent = false;
                updateSend();
            };
            updateSend();
            capture = () => { emailValue = email.Text.Trim(); };
            clear = () => { code.Clear(); };
            page.Footer(login ? UiText.T("密码登录") : UiText.T("返回登录"), () => Navigate(
                AuthenticationPage.Password));
            page.Primary.Content = recovery ? UiText.T("验证并继续") :
                                      login ? UiText.T("登录") : UiText.T("验证并登录");
        }
        /// <summary>
        /// Has no capture, so emailValue keeps the address verified on the recovery page and Submit
        /// sends it.
        /// </summary>
        private void ResetPage() {
            AuthenticationPanel page = panel;
            page.Info(UiText.T("邮箱已验证：") + emailValue);
            page.Info(UiText.T("设置新的 FlowySpace 密码，至少 8 位。重设成功后请使用新密码登录。"));
            page.Info(UiText.T("新密码"));
            AuthPasswordInput password =
                new AuthPasswordInput(UiText.T("新密码"), owner.Resources);
            PasswordField = password;
            page.Fields.Children.Add(password);
            page.Info(UiText.T("再次输入新密码"));
            AuthPasswordInput confirmation =
                new AuthPasswordInput(UiText.T("再次输入新密码"), owner.Resources);
            ConfirmationPasswordField = confirmation;
            page.Fields.Children.Add(confirmation);
            clear = () => {
                password.Clear();
                confirmation.Clear();
            };
            page.Footer(UiText.T("返回登录"), () => Navigate(AuthenticationPage.Password));
            page.Primary.Content = UiText.T("重设密码");
        }
        /// <summary>
        /// Dispatches on Page and sendCode; every branch either marks authenticated, navigates with
        /// Working already cleared, or leaves a notice on the same panel, and all errors turn into
        /// notices rather than escaping.
        /// </summary>
        internal async System.Threading.Tasks.Task Submit(bool sendCode = false) {
            if (disposed || Working || authenticated) return;
            // Keeps the panel that started the work, because a successful branch may replace panel
            // before the handlers below run.
            AuthenticationPanel active = panel;
            bool focus = false;
            Working = true;
            active.SetWorking(true);
            if (workChanged != null) workChanged(true);
            active.SetNotice(null, false);
            try {
                if (capture != null) capture();
                // The reset page has no email box, so it uses the address saved earlier.
                string address = Page == AuthenticationPage.ResetPassword ? emailValue : EmailField.Text;
                string updatedEmail = CloudClient.RegistrationEmail(address);
                if (Page == AuthenticationPage.Password) {
                    // An empty password is rejected before any captcha appears; the
                    // ArgumentException handler shows the message as an error.
                    if (string.IsNullOrEmpty(PasswordField.Password))
                        throw new ArgumentException(UiText.T("请输入密码。"));
                    // The proof is disposed when the sign-in call ends; EnsureActive catches
                    // disposal that happened while the captcha was open.
                    using (CaptchaProof proof = await verify(active, "signin", updatedEmail)) {
                        EnsureActive();
                        NetworkPending = true;
                        active.SetNotice(UiText.T("正在登录…"), false);
                        await client.SignIn(updatedEmail, PasswordField.Password, rememberValue, proof);
                    }
                    authenticated = true;
                }
                else if (Page == AuthenticationPage.Register) {
                    CloudClient.ValidateRegistration(updatedEmail, PasswordField.Password, NameField.Text);
                    // Checking the cooldown before the captcha avoids asking for a captcha that
                    // cannot be used.
                    RequireMailWait(updatedEmail);
                    CaptchaProof proof = await verify(active, "signup", updatedEmail);
                    try {
                        EnsureActive();
                        NetworkPending = true;
                        active.SetNotice(UiText.T("正在注册并发送验证码…"), false);
                        await client.RegisterAsync(updatedEmail, PasswordField.Password, nameValue,
                            new Dictionary<string, string> {
                                { "organization", organization },
                                { "department", department }, { "role", role }, { "phone", phone }
                            }, proof);
                    }
                    finally {
                        // Disposed even when the request fails or the surface was closed.
                        proof.Dispose();
                    }
                    // Starts a 60-second resend cooldown; Working is cleared so Navigate is not
                    // ignored, and the notice goes on the new panel.
                    SetWait(updatedEmail, 60);
                    Working = false;
                    Navigate(AuthenticationPage.VerifyRegistration);
                    panel.SetNotice(UiText.T("注册请求已提交，请查看最新邮件并输入验证码。"), false);
                }
                else if (Page == AuthenticationPage.ResetPassword) {
                    // No captcha is needed here; the password rules and the match with the
                    // confirmation are checked before any request.
                    CloudClient.ValidatePassword(PasswordField.Password);
                    if (PasswordField.Password != ConfirmationPasswordField.Password)
                        throw new ArgumentException(UiText.T("两次输入的新密码不一致，请重新检查。"));
                    NetworkPending = true;
                    active.SetNotice(UiText.T("正在重设密码…"), false);
                    await client.ResetPasswordWithCode(PasswordField.Password,
                        ConfirmationPasswordField.Password);
                    Working = false;
                    Navigate(AuthenticationPage.Password);
                    panel.SetNotice(UiText.T("密码已重设，请使用新密码登录。"), false);
                }
                else if (sendCode) {
                    RequireMailWait(updatedEmail);
                    using (CaptchaProof proof = await verify(active,
                        Page == AuthenticationPage.EmailCode ? "signin" :
                        Page == AuthenticationPage.RecoverPassword ? "recovery" : "resend",
                        updatedEmail)) {
                        EnsureActive();
                        NetworkPending = true;
                        active.SetNotice(UiText.T("正在发送验证码…"), false);
                        if (Page == AuthenticationPage.EmailCode)
                            await client.SendEmailCodeAsync(updatedEmail, proof);
                        else if (Page == AuthenticationPage.RecoverPassword)
                            await client.RequestPasswordRecovery(updatedEmail, proof);
                        else await client.ResendRegistrationAsync(updatedEmail, proof);
                    }
                    SetWait(updatedEmail, 60);
                    active.SetNotice(UiText.T("发送请求已提交，请查看邮箱中的最新验证码。"), false);
                    // Moves focus to the code box in the finally block, once the panel is enabled
                    // again.
                    focus = true;
                }
                else if (Page == AuthenticationPage.RecoverPassword) {
                    NetworkPending = true;
                    active.SetNotice(UiText.T("正在验证邮箱…"), false);
                    // On success, Navigate goes to the reset page only if the client now holds
                    // recovery state; otherwise it shows the recovery page again.
                    await client.VerifyPasswordRecovery(updatedEmail, CodeField.Text);
                    Working = false;
                    Navigate(AuthenticationPage.ResetPassword);
                }
                else {
                    NetworkPending = true;
                    active.SetNotice(UiText.T("正在验证并登录…"), false);
                    if (Page == AuthenticationPage.EmailCode)
                        await client.VerifyEmailCodeAsync(updatedEmail, CodeField.Text,
                            rememberValue);
                    else await client.FinishRegistrationSignInAsync(updatedEmail, CodeField.Text,
                        rememberValue);
                    authenticated = true;
                }
            }
            catch (TaskCanceledException) {
                if (!disposed) active.SetNotice(UiText.T("已返回，输入已保留。"), false);
            }
            catch (CloudFailure failure) {
                if (!disposed) {
                    // A server retry hint starts a countdown for the saved email; for example
                    // RetrySeconds 30 disables sending to that address for 30 seconds.
                    if (failure.RetrySeconds > 0) SetWait(emailValue, failure.RetrySeconds);
                    // Once the client has lost its recovery state the reset page cannot continue:
                    // transient failures go back to the sign-in page and others back to recovery,
                    // with the message shown there.
                    if (Page == AuthenticationPage.ResetPassword && !client.PasswordRecoveryReady) {
                        Working = false;
                        Navigate(failure.Transient ? AuthenticationPage.Password :
                            AuthenticationPage.RecoverPassword);
                        panel.SetNotice(failure.Message, true);
                    }
                    else active.SetNotice(failure.Message, true);
                }
            }
            catch (ArgumentException failure) {
                if (!disposed) active.SetNotice(failure.Message, true);
            }
            catch (Exception) {
                if (!disposed) active.SetNotice(UiText.T("操作暂未完成，请稍后重试；输入已保留。"), true);
            }
            finally {
                NetworkPending = false;
                Working = false;
                if (workChanged != null) workChanged(false);
                if (!disposed) {
                    panel.SetWorking(false);
                    if (updateSend != null) updateSend();
                    if (focus && CodeField != null) CodeField.Focus();
                }
            }
            // Clears secrets from the inputs before handing control to the caller.
            if (authenticated && !disposed) {
                if (clear != null) clear();
                completed();
            }
        }
        /// <summary>
        /// Shows the challenge inside the page and relabels Cancel as a back button so the user can
        /// leave it; the finally block hides it and disables Cancel again, because the caller is
        /// still working.
        /// </summary>
        private async System.Threading.Tasks.Task<CaptchaProof> VerifyInline(
            AuthenticationPanel page, string action, string email) {
            CaptchaPanel challenge = new CaptchaPanel(owner, action, email, client.VerificationPage);
            using (challenge) {
                activeVerification = challenge;
                page.ShowVerification(challenge);
                page.Cancel.Content = UiText.T("返回");
                page.Cancel.IsEnabled = true;
                try {
                    return await challenge.Result;
                }
                finally {
                    activeVerification = null;
                    if (!disposed) {
                        page.HideVerification();
                        page.Cancel.Content = UiText.T("取消");
                        page.Cancel.IsEnabled = false;
                    }
                }
            }
        }
        /// <summary>
        /// Turns a disposal during an await into a TaskCanceledException, so Submit and
        /// SignInGoogle stop before issuing a request.
        /// </summary>
        private void EnsureActive() {
            if (disposed) throw new System.Threading.Tasks.TaskCanceledException();
        }
        /// <summary>
        /// Whole seconds left, rounded up: 2.3 seconds remaining gives 3; an expired entry gives 0
        /// through Math.Max, and an unknown or null email gives 0.
        /// </summary>
        private int Wait(string email) {
            DateTime until;
            return !mailWaits.TryGetValue((email ?? "").Trim(), out until) ? 0 : Math.Max(
                0, (int)Math.Ceiling((until - DateTime.UtcNow).TotalSeconds));
        }
        /// <summary>
        /// Clamps the cooldown to between 1 and 86400 seconds, so 0 becomes 1 and 100000 becomes
        /// 86400.
        /// </summary>
        private void SetWait(string email, int seconds) {
            mailWaits[(email ?? "").Trim()] = DateTime.UtcNow.AddSeconds(Math.Max(
                1, Math.Min(86400, seconds)));
        }
        /// <summary>
        /// Raises the wait message as an ArgumentException so Submit shows it as an ordinary input
        /// error.
        /// </summary>
        private void RequireMailWait(string email) {
            if (Wait(email) > 0) throw new ArgumentException(UiText.T("请等待倒计时结束后再发送。"));
        }
        /// <summary>
        /// Escape follows the same priority as Cancel but also steps back to the password page
        /// before closing; it does not cancel a Google sign-in once the code exchange has started.
        /// </summary>
        private void OnKey(object sender, KeyEventArgs e) {
            if (e.Key == Key.Escape) {
                e.Handled = true;
                if (googleCancellation != null) {
                    if (!NetworkPending) googleCancellation.Cancel();
                }
                else if (activeVerification != null) activeVerification.Cancel();
                else if (!Working) {
                    if (Page != AuthenticationPage.Password) Navigate(AuthenticationPage.Password);
                    else close();
                }
            }
            else if (e.Key == Key.Return && Keyboard.Modifiers ==
                ModifierKeys.None && !Working) {
                var source = Keyboard.FocusedElement as Button;
                if (source != null) return;
                e.Handled = true;
                Submit();
            }
        }
        /// <summary>
        /// Lets the host refuse to close while a server call is pending and tells the user why.
        /// </summary>
        internal bool CanClose() {
            if (NetworkPending) {
                panel.SetNotice(UiText.T("正在等待云端确认，请稍候。"), false);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Creates a link-styled button whose accessible name matches its label.
        /// </summary>
        internal static Button Link(ResourceDictionary resources, string label,
            Action action) {
            Button button = new Button {
                Content = label, Style = (Style)resources["AuthLink"]
            };
            AutomationProperties.SetName(button, label);
            button.Click += (s, e) => action();
            return button;
        }
        /// <summary>
        /// Safe to call twice; it stops the timer, detaches the key handler, cancels any Google
        /// wait, closes any captcha, clears secrets and drops password recovery state.
        /// </summary>
        public void Dispose() {
            if (disposed) return;
            disposed = true;
            timer.Stop();
            owner.PreviewKeyDown -= OnKey;
            if (googleCancellation != null) googleCancellation.Cancel();
            if (activeVerification != null) activeVerification.Dispose();
            if (clear != null) clear();
            client.DiscardPasswordRecovery();
        }
    }
}
