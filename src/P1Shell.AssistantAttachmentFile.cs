using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;
using Microsoft.Win32;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Threading;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using Clipboard = System.Windows.Clipboard;
using ColorConverter = System.Windows.Media.ColorConverter;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DataGrid = System.Windows.Controls.DataGrid;
using Grid = System.Windows.Controls.Grid;
using IDataObject = System.Windows.IDataObject;
using Label = System.Windows.Controls.Label;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using RichTextBox = System.Windows.Controls.RichTextBox;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using Misavex.Cloud;

namespace Misavex {
    public sealed partial class P1Shell {
        /// <summary>
        /// Resolves a usable local path for a project file attached to an assistant thread.
        /// Failures the user should see come out as ProjectAttachmentFailure. A change of account
        /// or attachment while this runs comes out as OperationCanceledException.
        /// </summary>
        async Task<string> EnsureAssistantAttachmentFile(string thread, List<LocalAttachment> files, LocalAttachment file, bool retry, CancellationToken cancel) {
            // Captured before any await, so later checks compare against the account that started
            // the request.
            string account = assistantAccount;
            if (!SameProjectFollowAccount(account) || assistantProjectAccessRejected || file.projectUnavailable) throw new ProjectAttachmentFailure("资料已移除或无法访问。");
            CloudClient client = cloudHost.Client;
            AssistantProjectFile row = file.projectFile;
            bool online = cloudHost.Online;
            // A cloud refresh happens only on a retry while online. Otherwise the row's existing
            // state is used as it stands.
            if (retry && online) {
                Snapshot state = await client.ReadSnapshot(cancel);
                cancel.ThrowIfCancellationRequested();
                // After the await, the account or the thread's attachment list may have changed.
                // That is treated as cancellation, not as a failure of this file.
                if (!SameProjectFollowAccount(account) || !IsCurrentAssistantAttachment(thread, files, file)) throw new OperationCanceledException();
                // Reconciling can mark the file unavailable or set projectStatus, so both are
                // checked straight after.
                ReconcileAssistantProjectFiles(state);
                if (file.projectUnavailable) throw new ProjectAttachmentFailure("资料已移除或无法访问。");
                if (file.projectStatus != null) throw new ProjectAttachmentFailure(file.projectStatus);
            }
            string status;
            // A non-null status means no usable path, and it becomes the failure message.
            string path = row.AvailablePath(client.DeviceId, online, store.AssetPath, out status, out long bytes);
            if (status != null) throw new ProjectAttachmentFailure(status);
            // Only managed assets go through the client fetch. The resolved path is passed in, and
            // the returned one replaces it.
            if (row.Asset.Source == "managed") {
                path = await client.EnsureAsset(row.Asset, path, online, cancel);
            }
            cancel.ThrowIfCancellationRequested();
            // The same currency checks are repeated after the fetch await, for the same reason as
            // above.
            if (!SameProjectFollowAccount(account) || !IsCurrentAssistantAttachment(thread, files, file)) throw new OperationCanceledException();
            if (assistantProjectAccessRejected || file.projectUnavailable) throw new ProjectAttachmentFailure("资料已移除或无法访问。");
            // The path is stored only after every check passes, so a stale request never writes
            // into a replaced attachment.
            file.path = path;
            if (file.fetching) {
                file.fetching = false;
                // Re-render only when this thread is still the one on screen.
                if (thread == assistantThreadId) RenderAssistantAttachments();
            }
            return path;
        }
        /// <summary>
        /// Fields keep declaration order because structs default to sequential layout. Reordering
        /// them changes that layout.
        /// </summary>
        private struct FrameRect {
            public Int32 Left;
            public Int32 Top;
            public Int32 Right;
            public Int32 Bottom;
        }

        private struct FrameMonitor {
            public Int32 Size;
            public FrameRect Monitor;
            public FrameRect Work;
            public UInt32 Flags;
        }

        // Built copy: the notification settings dialog is OpenNotificationSettings in P1Shell.ProjectAttachmentsAndNotifications.cs.
#if FIRST_COMMIT_COPY
        /// <summary>
        /// Opens the notification settings dialog from a fresh snapshot. Auth failures go to the
        /// product gate; other read errors show the error and the subscription dialog.
        /// </summary>
        async void user_Click(object sender, RoutedEventArgs e) {
            Snapshot snapshot;
            try { snapshot = await cloudHost.Client.ReadSnapshot(); }
            catch (Exception ex) { if (IsOpenAuthFailure(ex)) StartOpenAuthProductGate(); else { Error(ex.Message); ShowOpenSubscriptionDialog(); } return; }
            if (snapshot.security != null && snapshot.security.open_product_required) { StartOpenAuthProductGate(); return; }
            // The settings version at open time is sent with the save. It is 0 when the snapshot
            // has no security section.
            long v = snapshot.security == null ? 0 : snapshot.security.version;
            Form f = new Form(); f.Text = UiText.T("通知设置"); f.Width = 380; f.Height = 320; f.StartPosition = FormStartPosition.CenterParent;
            StackPanel panel = new StackPanel(); panel.Margin = new Thickness(18);
            TextBlock heading = new TextBlock(); heading.Text = UiText.T("通知设置"); heading.FontWeight = FontWeights.Bold; panel.Children.Add(heading);
            TextBlock issuerHint = new TextBlock(); issuerHint.Margin = new Thickness(0, 8, 0, 10); issuerHint.Text = UiText.T("以下设置保护本设备接收到的项目更新提示，也是通过托管 OpenAuth 验证站点时使用的微信账号通知壳设置；开启或关闭后会影响下一次验证。"); issuerHint.TextWrapping = TextWrapping.Wrap; panel.Children.Add(issuerHint);
            CheckBox app = new CheckBox(); app.Content = UiText.T("项目更新提示："); app.IsChecked = snapshot.reminder_popups_enabled; panel.Children.Add(app);
            TextBlock productHint = new TextBlock(); productHint.Margin = new Thickness(0, 5, 0, 8); productHint.Text = UiText.T("当你在产品内修改任务、会议或项目时，仍会保留内部提醒；这里不配置操作系统横幅，也不提供 Windows 回退。"); productHint.Foreground = ((SolidColorBrush)FindResource("BrushMuted")); productHint.TextWrapping = TextWrapping.Wrap; panel.Children.Add(productHint);
            CheckBox native = new CheckBox(); native.Content = UiText.T("本设备接收项目更新系统提示："); native.IsChecked = snapshot.system_notifications_enabled; panel.Children.Add(native);
            SystemNotificationStatus status = SystemNotificationStatus.Current();
            TextBlock state = new TextBlock();
            state.Text = status.Text; state.TextWrapping = TextWrapping.Wrap; state.Foreground = status.Color; panel.Children.Add(state);
            CheckBox mail = new CheckBox(); mail.Content = UiText.T("邮件提醒："); mail.IsChecked = snapshot.security != null && snapshot.security.open_mail_enabled; panel.Children.Add(mail);
            ProjectFollowSettingsControls follow = new ProjectFollowSettingsControls(panel, snapshot, store.PersonId, UiText.T("邮件将发送到已登录 OpenAuth 的邮箱；官方 OpenAuth 不提供 SMTP 配置。"));
            StackPanel buttons = new StackPanel(); buttons.Orientation = Orientation.Horizontal; buttons.Margin = new Thickness(0, 16, 0, 0);
            System.Windows.Forms.Button save = new System.Windows.Forms.Button(); save.Text = UiText.T("保存"); buttons.Children.Add(DialogButton(f, save)); panel.Children.Add(buttons); f.Controls.Add(BridgeHost(panel));
            // Initial states are kept so the reminder command is sent only when popups or mail
            // actually changed.
            bool savedApp = app.IsChecked == true, savedMail = mail.IsChecked == true;
            ConfirmCommand(f, save, async delegate {
                await SaveProjectFollowSettings(follow);
                // Follow settings and the device notification flag are written on every save,
                // whether or not they changed.
                cloudHost.Client.SetSystemNotifications(native.IsChecked == true);
                if (!((app.IsChecked == true) == savedApp && (mail.IsChecked == true) == savedMail)) {
                    // Schema 0 uses the command layer's popup call. Any other schema sends a
                    // settings_v2 command carrying both flags.
                    if (snapshot == null || snapshot.notification_schema == 0) await commands.SetReminderPopups(app.IsChecked == true, v); else {
                        ReminderCommand command = new ReminderCommand(); command.action = "settings_v2"; command.enabled = app.IsChecked == true; command.email_enabled = mail.IsChecked == true; command.settings_version = v;
                        await cloudHost.CommitReminder(command);
                    }
                }
                // Shown reminders and the banner are cleared so they can reappear under the new
                // settings.
                displayed.Clear(); ClearReminderBanner(); recoveryCheck = true; f.Accept(); Note(UiText.T("通知设置已保存。"));
            }); f.ShowDialog();
        }
#endif
    }
}
