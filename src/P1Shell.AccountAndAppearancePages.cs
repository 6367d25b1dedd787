/*
 * Builds, switches and tears down the pages of the account workspace: the connection status page,
 * the appearance page with its light and dark choices, and the about page with the desktop update
 * state. OpenAccountPage routes a section key to the page that handles it. Each page first goes
 * through BeginAccountPage, which can refuse, and then fills accountPageCard.Child.
 * CloseAccountWorkspace undoes the layout changes by moving contentSurface back into workspaceGrid
 * and restoring the corners and margins saved in fields. The appearance radios and the update
 * status share state in fields, and the updatingAppearance flag stops theme changes while the
 * radios are being synced.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Timers;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Text;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using DrawColor = System.Drawing.Color;
using DrawFont = System.Drawing.Font;
using DrawFontFamily = System.Drawing.FontFamily;
using DrawFontStyle = System.Drawing.FontStyle;
using DrawPoint = System.Drawing.Point;
using DrawRectangle = System.Drawing.Rectangle;
using DrawRectangleF = System.Drawing.RectangleF;
using DrawSize = System.Drawing.Size;
using System.Windows.Forms;
using Windows.UI.Notifications;
using Microsoft.Toolkit.Uwp.Notifications;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using ListBox = System.Windows.Controls.ListBox;
using ColorDialog = System.Windows.Forms.ColorDialog;
using MenuItem = System.Windows.Controls.MenuItem;
using ContextMenu = System.Windows.Controls.ContextMenu;
using ComboBox = System.Windows.Controls.ComboBox;
using RadioButton = System.Windows.Controls.RadioButton;
using Style = System.Windows.Style;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using TextChangedEventArgs = System.Windows.Controls.TextChangedEventArgs;
using DrawImage = System.Drawing.Image;
using Path = System.Windows.Shapes.Path;

namespace Misavex {
    public sealed partial class P1Shell {
        /// <summary>
        /// Tears the workspace down in the reverse order of how it was built; keepSidebar leaves
        /// the sidebar as it is and skips the final Refresh.
        /// </summary>
        void CloseAccountWorkspace(bool keepSidebar) {
            // A null frame means no page is open, so a second call does nothing.
            if (accountPageFrame == null) return;
            var page = accountPageFrame;
            // The field is cleared before teardown, so any call back into this method during
            // ReleaseAccountEditor stops at the null check above.
            accountPageFrame = null;
            ReleaseAccountEditor();
            accountPageTabs = null; accountPageCard = null; accountSection = null;
            ((Grid)contentSurface.Child).Children.Remove(page);
            if (accountWorkspaceBorder != null) {
                ((Grid)accountWorkspaceBorder.Child).Children.Remove(contentSurface);
                workspaceGrid.Children.Remove(accountWorkspaceBorder);
                accountWorkspaceBorder = null; accountNavigationPane = null;
                // Restores the corner radius and margin that were saved in these fields, and puts
                // the surface back in column 1.
                contentSurface.CornerRadius = accountContentCorners;
                contentSurface.Margin = accountContentMargin;
                Grid.SetColumn(contentSurface, 1); workspaceGrid.Children.Add(contentSurface);
                // Returns the sidebar to its collapsed or expanded state from before the account
                // page opened, animating only when the window is visible and system client-area
                // animation is on.
                if (!keepSidebar) SetSidebarState(accountSidebarWasCollapsed, Window.IsVisible && SystemParameters.ClientAreaAnimation);
            }
            banner.Visibility = Visibility.Visible;
            if (banner.Parent is FrameworkElement statusSpace) statusSpace.Margin = accountStatusMargin;
            // Clears the Tag on the account control when the workspace closes.
            if (cloudAccount != null) cloudAccount.Tag = null;
            // Refreshes only when the sidebar is being restored and the cloud host still exists
            // and is not closed.
            if (!keepSidebar && cloudHost != null && !cloudHost.Closed) Refresh();
        }
        /// <summary>
        /// Archive, profile, general and about each go to their own opener; only connection and
        /// reminders are built through this path, and any other key is ignored.
        /// </summary>
        internal void OpenAccountPage(string section) {
            if (section == "archive") { OpenAssistantArchiveSettings(); return; }
            if (section == "profile") { EditMyProfile(null); return; }
            if (section == "general") { OpenAppearancePage(); return; }
            if (section == "about") { OpenAboutPage(); return; }
            if (section != "connection" && section != "reminders") return;
            // The callback reopens the same section; when BeginAccountPage returns false, nothing
            // is built.
            if (!BeginAccountPage(section, () => OpenAccountPage(section), false)) return;
            if (section == "connection") {
                var page = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
                page.Children.Add(Txt(UiText.T("登录邮箱"), 12, false));
                connectionEmail = Txt("", 14, false); page.Children.Add(connectionEmail);
                page.Children.Add(Txt(UiText.T("连接状态"), 12, false));
                connectionState = Txt("", 14, false); page.Children.Add(connectionState);
                connectionUpdated = Txt("", 12, false); page.Children.Add(connectionUpdated);
                // Reconnect handler: probes the connection, reloads with true only if the probe
                // reports Online, and then redraws the page.
                connectionRefresh = Btn(UiText.T("重新连接"), async () => {
                    // cloudHost is checked again after the await because it can become null while
                    // the probe runs.
                    if (cloudHost == null) return;
                    // Called before probing so the labels and button state show the current host
                    // state.
                    UpdateConnectionPage();
                    var state = await cloudHost.ProbeConnectionAsync();
                    if (cloudHost == null) return;
                    if (state == ConnectionState.Online) await cloudHost.ReloadAsync(true);
                    // Redraws only if the user is still on the connection section; another page
                    // may have opened during the awaits.
                    if (accountSection == "connection") UpdateConnectionPage();
                }, false);
                connectionRefresh.HorizontalAlignment = HorizontalAlignment.Left;
                connectionRefresh.Margin = new Thickness(0, 16, 0, 0);
                page.Children.Add(connectionRefresh);
                // The fields are assigned before UpdateConnectionPage runs, which returns early
                // while connectionEmail is null.
                accountPageCard.Child = page; UpdateConnectionPage(); return;
            }
            OpenNotificationSettings();
        }
        /// <summary>
        /// Fills the connection labels from cloudHost; it does nothing until the page has been
        /// built or while there is no cloud host.
        /// </summary>
        void UpdateConnectionPage() {
            if (connectionEmail == null || cloudHost == null) return;
            // A null Client.Current means the sign-in is no longer valid, and that message takes
            // the place of the email.
            connectionEmail.Text = cloudHost.Client.Current == null ? UiText.T("登录已失效") : cloudHost.Client.Current.email;
            // The state label shows either "connected to cloud" or "cache read-only", based on
            // Online.
            connectionState.Text = cloudHost.Online ? UiText.T("已连接云端") : UiText.T("缓存只读");
            // With no snapshot the label stays empty; otherwise it shows the snapshot's server
            // time.
            connectionUpdated.Text = cloudHost.Snapshot == null ? "" : (UiText.T("最近更新：") + WorkTime.Show(cloudHost.Snapshot.server_time));
            // Reconnect is enabled only when the host is neither Busy nor Reading and a user is
            // signed in.
            connectionRefresh.IsEnabled = !cloudHost.Busy && !cloudHost.Reading && cloudHost.Client.Current != null;
        }
        /// <summary>
        /// Swaps the inline form for an avatar crop editor, and does so only if form is still the
        /// open inline form.
        /// </summary>
        void ShowAccountCrop(Form form, BitmapSource image, Action<string> apply) {
            if (accountInlineForm != form) return;
            // Puts the form surface and tabs back and clears accountCropBack; the identity check
            // keeps it from overwriting a page that replaced the form meanwhile.
            Action restore = () => {
                if (accountInlineForm != form) return;
                accountCropBack = null;
                accountPageTabs.Visibility = Visibility.Visible;
                accountPageCard.Child = form.Surface;
                RenderAccountChrome();
            };
            accountCropBack = restore;
            // Confirming passes the crop result to apply and then restores the form; cancelling
            // only restores it.
            accountPageCard.Child = ProfileAvatar.CropEditor(image, value => { apply(value); restore(); }, restore);
            RenderAccountChrome();
        }
        /// <summary>
        /// Closes the memory panels and nulls every appearance-page field, so
        /// UpdateAppearanceChoices and other checks see that the page is gone.
        /// </summary>
        void ClearAppearanceChoices() {
            CloseAssistantMemoryClear();
            CloseAssistantMemoryOverview();
            lightModeChoice = darkModeChoice = null;
            lightModeMark = darkModeMark = null; appearanceError = null;
            assistantMemoryPanel = null;
            assistantNameInput = null; assistantNameSave = null; assistantNameError = null;
        }
        /// <summary>
        /// rebuild is passed to BeginAccountPage; the card loses its background, border and padding
        /// so the page's own setting cards show inside a scroll viewer.
        /// </summary>
        void OpenAppearancePage(bool rebuild = false) {
            if (!BeginAccountPage("general", () => OpenAccountPage("general"), rebuild)) return;
            accountPageCard.Background = Brushes.Transparent;
            accountPageCard.BorderThickness = new Thickness(0);
            accountPageCard.Padding = new Thickness(0);
            var page = new StackPanel();
            var title = Txt(UiText.T("外观"), 18, true);
            title.Margin = new Thickness(0, 0, 0, 12);
            page.Children.Add(title);
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
            copy.Children.Add(new TextBlock { Text = UiText.T("显示模式"), FontSize = 14, FontWeight = FontWeights.SemiBold });
            copy.Children.Add(new TextBlock { Text = UiText.T("选择适合你的界面外观"), FontSize = 12, Foreground = Muted, Margin = new Thickness(0, 4, 0, 0) });
            row.Children.Add(copy);
            var choices = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(choices, 1);
            row.Children.Add(choices);
            // Each choice returns its check-mark border through out, and UpdateAppearanceChoices
            // later toggles that border.
            lightModeChoice = AppearanceChoice(false, out lightModeMark);
            darkModeChoice = AppearanceChoice(true, out darkModeMark);
            darkModeChoice.Margin = new Thickness(10, 0, 0, 0);
            choices.Children.Add(lightModeChoice);
            choices.Children.Add(darkModeChoice);
            var setting = new Border {
                Height = 88, Background = UiTheme.Brush("#FFFFFF"), BorderBrush = UiTheme.Brush("#DCE3EE"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(18, 10, 18, 10),
                Child = row
            };
            AutomationProperties.SetName(setting, UiText.T("显示模式"));
            page.Children.Add(setting);
            appearanceError = new TextBlock {
                FontSize = 12, Foreground = UiTheme.Brush("#B22222"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed
            };
            page.Children.Add(appearanceError);
            // The language, assistant identity and memory sections are appended below the
            // display-mode setting, in that order.
            AttachLanguageSettings(page);
            AttachAssistantIdentitySettings(page);
            AttachAssistantMemorySettings(page);
            accountPageCard.VerticalAlignment = VerticalAlignment.Stretch;
            accountPageCard.Child = new ScrollViewer {
                Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            // Sets the initial checked state while updatingAppearance is true; without that flag,
            // setting IsChecked would raise Checked and call UiTheme.Select during page setup.
            UpdateAppearanceChoices();
        }
        /// <summary>
        /// Builds one theme radio; the shared GroupName makes the light and dark radios mutually
        /// exclusive.
        /// </summary>
        RadioButton AppearanceChoice(bool dark, out Border mark) {
            var choice = new RadioButton {
                Width = 96, Height = 60, GroupName = "DotoAppearanceMode",
                Style = (Style)Window.Resources["ThemeChoice"]
            };
            AutomationProperties.SetName(choice, dark ? UiText.T("深色模式") : UiText.T("浅色模式"));
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var preview = new Grid { Width = 64, Height = 28 };
            preview.Children.Add(AppearancePreview(dark));
            // Blue check badge in the bottom-right corner of the preview; IsHitTestVisible is
            // false so clicks go through to the radio.
            mark = new Border {
                Width = 12, Height = 12, CornerRadius = new CornerRadius(6), Background = Blue,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                IsHitTestVisible = false,
                Child = new Path { Data = Geometry.Parse("M2.5 6 L5 8.5 L9 3.5"), Stroke = UiTheme.OnAccent, StrokeThickness = 1.4, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round }
            };
            preview.Children.Add(mark);
            stack.Children.Add(preview);
            stack.Children.Add(new TextBlock {
                Text = dark ? UiText.T("深色") : UiText.T("浅色"), FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0)
            });
            choice.Content = stack;
            choice.Checked += (s, e) => {
                // Ignores Checked events raised while UpdateAppearanceChoices is syncing the
                // radios.
                if (updatingAppearance) return;
                string failure;
                // If the theme cannot be applied, the radios are set back to the current
                // UiTheme.IsDark and the failure text is shown under the setting.
                if (!UiTheme.Select(dark, out failure)) {
                    UpdateAppearanceChoices();
                    appearanceError.Text = failure; appearanceError.Visibility = Visibility.Visible;
                    return;
                }
                // On success, any earlier error message is cleared and hidden.
                if (appearanceError != null) { appearanceError.Text = ""; appearanceError.Visibility = Visibility.Collapsed; }
            };
            return choice;
        }
        /// <summary>
        /// Makes the radios and check marks match UiTheme.IsDark; it does nothing until both radios
        /// exist.
        /// </summary>
        void UpdateAppearanceChoices() {
            if (lightModeChoice == null || darkModeChoice == null) return;
            updatingAppearance = true;
            try {
                lightModeChoice.IsChecked = !UiTheme.IsDark; darkModeChoice.IsChecked = UiTheme.IsDark;
                lightModeMark.Visibility = UiTheme.IsDark ? Visibility.Collapsed : Visibility.Visible;
                darkModeMark.Visibility = UiTheme.IsDark ? Visibility.Visible : Visibility.Collapsed;
            } finally { updatingAppearance = false; }
        }
        /// <summary>
        /// Draws a 64 by 28 miniature window in the chosen theme: a left rail about 10 units wide,
        /// a content area from x=10 to x=62, a header line, an accent pill and three card rows.
        /// </summary>
        FrameworkElement AppearancePreview(bool dark) {
            // Parses "#RRGGBB" strings into new solid brushes each time it is called.
            Func<string, Brush> paint = value => new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
            string desktop = dark ? "#191B20" : "#FFFFFF", canvas = dark ? "#17191E" : "#F4F6FA", card = dark ? "#22262E" : "#FFFFFF";
            string border = dark ? "#3A414E" : "#DCE3EE", text = dark ? "#E6EBF4" : "#233047", subtle = dark ? "#A3ADBF" : "#738197";
            var root = new Canvas { Width = 64, Height = 28, Background = paint(desktop), IsHitTestVisible = false, Clip = new RectangleGeometry(new Rect(0, 0, 64, 28), 4, 4) };
            // Helper that places a rounded Border at (x, y) on the canvas and returns it so
            // callers can add a border brush.
            Func<double, double, double, double, string, double, Border> rect = (x, y, w, h, color, radius) => {
                var r = new Border { Width = w, Height = h, Background = paint(color), CornerRadius = new CornerRadius(radius) };
                Canvas.SetLeft(r, x); Canvas.SetTop(r, y); root.Children.Add(r); return r;
            };
            Action<string, string, double> icon = (data, color, stroke) => root.Children.Add(new Path {
                Data = Geometry.Parse(data), Stroke = paint(color), StrokeThickness = stroke,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
            });
            // Thin stroked paths at y 1.2 to 2.6 form the title-bar glyphs along the top edge.
            icon("M2 1.2 L4 1.2 L4 2.6 L2 2.6 Z M2.7 1.2 L2.7 2.6 M7 1.9 L9 1.9 M7 1.9 L7.7 1.2 M7 1.9 L7.7 2.6 M12 1.2 L13.5 2.6 M13.5 1.2 L12 2.6 M55 1.9 L57 1.9 M60 1.2 L61.4 2.6 M61.4 1.2 L60 2.6", subtle, 0.45);
            rect(10, 4, 52, 22, canvas, 1.6);
            var appMark = ProductBrand.Image("mark", 5, 5);
            Canvas.SetLeft(appMark, 2); Canvas.SetTop(appMark, 5); root.Children.Add(appMark);
            // Highlighted rail item at y 11 to 15, with its icon drawn on top of it in the next
            // call.
            rect(1, 11, 8, 4, dark ? "#263A59" : "#E8EFFF", 1.1);
            icon("M3 12.2 L6 12.2 L6 14 L3 14 Z M3 12.8 L6 12.8 M3.7 11.8 L3.7 12.5 M5.3 11.8 L5.3 12.5", dark ? "#8FB1FF" : "#3467E8", 0.45);
            icon("M5.8 18 A1.3 1.3 0 1 1 3.2 18 A1.3 1.3 0 1 1 5.8 18 M5.5 19 L6.3 19.8 M3 23 L3.6 23.6 L4.4 22.6 M5.2 23.2 L6.5 23.2", subtle, 0.45);
            rect(14, 6.5, 14, 1.2, text, 0.4);
            rect(53, 6, 6, 2.8, "#3467E8", 0.8);
            var first = rect(14, 10.2, 45, 3.6, card, 0.9); first.BorderBrush = paint(border); first.BorderThickness = new Thickness(0.35);
            rect(16, 11.7, 17, .55, subtle, .2); rect(14, 15, 8, .65, subtle, .2);
            // Two placeholder cards at y=17 and y=22, each 4.1 high; the second ends at 26.1,
            // inside the content area that ends at y=26.
            foreach (var y in new[] { 17d, 22d }) {
                var placeholder = rect(14, y, 45, 4.1, card, 1);
                placeholder.BorderBrush = paint(border); placeholder.BorderThickness = new Thickness(0.35);
                rect(16, y + 1.1, 25, .7, text, .25);
                rect(16, y + 2.6, 17, .5, subtle, .2);
            }
            // The outer border and its clip use the same 4-unit radius, so the canvas corners do
            // not show past the rounded frame.
            var frame = new Border { Width = 64, Height = 28, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(.5), BorderBrush = paint(border), Child = root };
            frame.Clip = new RectangleGeometry(new Rect(0, 0, 64, 28), 4, 4);
            return frame;
        }
        /// <summary>
        /// Stores the update phase, target, action and hint, then maps the phase onto the sidebar
        /// badge and redraws the about page's update section.
        /// </summary>
        internal void SetDesktopUpdateStatus(DesktopUpdatePhase phase, Action activate = null,
            Version target = null, long receivedBytes = 0, long? totalBytes = null, string hint = null) {
            // The restart-blocked notice is hidden only when the phase actually changes, so
            // repeated progress calls for the same phase leave it alone.
            if (desktopUpdatePhase != phase && aboutRestartNotice != null) aboutRestartNotice.Visibility = Visibility.Collapsed;
            desktopUpdatePhase = phase; desktopUpdateTarget = target; desktopUpdateAction = activate; desktopUpdateHint = hint;
            // Phases the switch does not name keep the badge Hidden with no note.
            var badge = UpdateBadgeState.Hidden; string note = null;
            switch (phase) {
            case DesktopUpdatePhase.Available: badge = UpdateBadgeState.Available; break;
            case DesktopUpdatePhase.Downloading: badge = UpdateBadgeState.Downloading; break;
            // Preparing reuses the downloading badge and adds a note saying the update is being
            // prepared.
            case DesktopUpdatePhase.Preparing: badge = UpdateBadgeState.Downloading; note = "正在准备更新"; break;
            case DesktopUpdatePhase.Ready: badge = UpdateBadgeState.Ready; break;
            // A failed download falls back to the Available badge with a retry note, and activate
            // is passed along as the click action.
            case DesktopUpdatePhase.DownloadFailed: badge = UpdateBadgeState.Available; note = "更新下载未完成，点击重试"; break;
            }
            SetUpdateBadge(badge, receivedBytes, totalBytes, activate, note);
            RenderAboutUpdate();
        }
        /// <summary>
        /// Shows or hides the notice on the about page if it exists; a cloud notice is raised only
        /// when restart is blocked.
        /// </summary>
        internal void ShowUpdateRestartBlocked(bool blocked) {
            if (aboutRestartNotice != null) aboutRestartNotice.Visibility = blocked ? Visibility.Visible : Visibility.Collapsed;
            if (blocked) CloudNotice(UiText.T(UpdateRestartBlockedText));
        }
        /// <summary>
        /// The reopen callback captures the same rebuild value; the brand, update, resources and
        /// legal sections are stacked in that order.
        /// </summary>
        void OpenAboutPage(bool rebuild = false) {
            if (!BeginAccountPage("about", () => OpenAboutPage(rebuild), rebuild)) return;
            var page = new StackPanel();
            page.Children.Add(BuildAboutBrand(DesktopInstallation.ReadExecutableVersion()));
            page.Children.Add(BuildAboutUpdate());
            page.Children.Add(BuildAboutResources());
            page.Children.Add(BuildAboutLegal());
            var scroller = new ScrollViewer {
                Content = page,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // The automation id lets UI automation find the about page's scroller.
            AutomationProperties.SetAutomationId(scroller, "AboutPage");
            accountPageCard.Background = Brushes.Transparent;
            accountPageCard.BorderThickness = new Thickness(0);
            accountPageCard.Padding = new Thickness(0);
            accountPageCard.VerticalAlignment = VerticalAlignment.Stretch;
            accountPageCard.Child = scroller;
            // Called after the page is attached so the update section shows the phase already
            // stored by SetDesktopUpdateStatus.
            RenderAboutUpdate();
        }
    }
}
