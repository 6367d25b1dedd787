/*
 * Builds and maintains the About page: a brand block with a copyable version string, an update
 * card that mirrors the desktop update state, resource links, and legal links. The builder methods
 * store the controls they create in shared fields. Later calls such as CopyAboutVersion,
 * RenderAboutUpdate and ShowAboutLinkFeedback change those stored controls in place. Clipboard
 * writes and external opens go through the aboutWriteClipboard and aboutOpenExternal delegates,
 * and their expected failures become visible feedback text. ClearAboutPage stops the copy timer
 * and progress motion and then nulls the stored controls, so guarded methods such as
 * RenderAboutUpdate and ResetAboutCopy do nothing until the page is built again.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
namespace Misavex
{
    public sealed partial class P1Shell
    {
        /// <summary>
        /// Lays out a two-column grid: an 80-pixel column holds the 56×56 mark, and the rest holds
        /// the wordmark, tagline, version row and copy-failure line. A null version shows the
        /// unavailable text and disables the copy button.
        /// </summary>
        FrameworkElement BuildAboutBrand(Version version)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var mark = ProductBrand.Image("mark", 56, 56);
            mark.HorizontalAlignment = HorizontalAlignment.Left; mark.VerticalAlignment = VerticalAlignment.Top;
            grid.Children.Add(mark);
            var stack = new StackPanel();
            var word = ProductBrand.Image("word", 194, 32);
            word.HorizontalAlignment = HorizontalAlignment.Left; System.Windows.Automation.AutomationProperties.SetName(word, "FlowySpace"); stack.Children.Add(word);
            var tagline = AboutText(UiText.T("把待办、事项与资料连接起来。"), 14, true); tagline.Margin = new Thickness(0, 5, 0, 6); stack.Children.Add(tagline);
            var versionRow = new WrapPanel();
            // The version is a read-only TextBox, so the user can select and copy it by hand,
            // which the copy-failure message asks them to do.
            var versionText = AboutSelectableText(version == null ? UiText.T("版本不可用") : UiText.F("版本 {0}", version));
            versionText.Margin = new Thickness(0, 0, 8, 0);
            System.Windows.Automation.AutomationProperties.SetAutomationId(versionText, "AboutVersion");
            versionRow.Children.Add(versionText);
            var copyTip = UiText.T("复制版本信息");
            // The button is kept in a field so CopyAboutVersion and ResetAboutCopy can swap its
            // icon; the click lambda captures this version value.
            aboutCopyVersion = Btn(copyTip, () => CopyAboutVersion(version), false);
            aboutCopyVersion.Style = (Style)Window.Resources["WindowTool"];
            aboutCopyVersion.Content = WindowIcon("restore", aboutCopyVersion);
            aboutCopyVersion.Width = aboutCopyVersion.Height = 28; aboutCopyVersion.MinWidth = aboutCopyVersion.MinHeight = 0;
            aboutCopyVersion.Margin = new Thickness(0, 0, 8, 0); aboutCopyVersion.Padding = new Thickness(0);
            aboutCopyVersion.IsEnabled = version != null; aboutCopyVersion.ToolTip = copyTip;
            System.Windows.Automation.AutomationProperties.SetAutomationId(aboutCopyVersion, "AboutCopyVersion");
            versionRow.Children.Add(aboutCopyVersion);
            var platform = AboutText("Windows", 13, true); platform.VerticalAlignment = VerticalAlignment.Center; versionRow.Children.Add(platform);
            // The confirmation starts Hidden rather than Collapsed, so its space in the row is
            // already reserved and showing it does not change the row's layout.
            aboutCopyConfirmation = AboutText(UiText.T("已复制"), 12, true); aboutCopyConfirmation.Margin = new Thickness(10, 0, 0, 0); aboutCopyConfirmation.VerticalAlignment = VerticalAlignment.Center; aboutCopyConfirmation.Visibility = Visibility.Hidden; versionRow.Children.Add(aboutCopyConfirmation); stack.Children.Add(versionRow);
            aboutCopyFeedback = AboutText(UiText.T("无法复制，请选择版本文字后手动复制。"), 12, true); aboutCopyFeedback.Visibility = Visibility.Collapsed; stack.Children.Add(aboutCopyFeedback);
            Grid.SetColumn(stack, 1); grid.Children.Add(stack); return grid;
        }
        /// <summary>
        /// A null version returns at once. Otherwise ResetAboutCopy runs first, so a repeated click
        /// stops the earlier timer and clears old feedback. Success shows the confirmation, swaps
        /// in the glyph and starts a 1500 ms timer that resets everything. Failure only shows the
        /// failure line and starts no timer.
        /// </summary>
        void CopyAboutVersion(Version version)
        {
            if (version == null) return;
            ResetAboutCopy();
            // The copied text is the product name, the version and "(Windows)"; a version of 1.2.3
            // becomes "... 1.2.3 (Windows)".
            if (!TryAboutCopy("FlowySpace " + version + " (Windows)"))
            {
                aboutCopyFeedback.Visibility = Visibility.Visible;
                return;
            }
            aboutCopyConfirmation.Visibility = Visibility.Visible;
            aboutCopyVersion.Content = AboutGlyph("M4 10 L8 14 L16 6", UiTheme.AccentInk, 16);
            // A new timer is created on every successful copy. The previous timer was already
            // stopped and dropped by ResetAboutCopy above, so only this timer's tick resets the
            // state.
            aboutCopyTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            aboutCopyTimer.Tick += (s, e) => ResetAboutCopy();
            aboutCopyTimer.Start();
        }
        /// <summary>
        /// Can be called any number of times and tolerates null fields. The timer tick,
        /// CopyAboutVersion and ClearAboutPage all call it.
        /// </summary>
        void ResetAboutCopy()
        {
            if (aboutCopyTimer != null) aboutCopyTimer.Stop();
            aboutCopyTimer = null;
            if (aboutCopyConfirmation != null) aboutCopyConfirmation.Visibility = Visibility.Hidden;
            if (aboutCopyFeedback != null) aboutCopyFeedback.Visibility = Visibility.Collapsed;
            if (aboutCopyVersion != null) aboutCopyVersion.Content = WindowIcon("restore", aboutCopyVersion);
        }
        /// <summary>
        /// Only ExternalException and its derived types become false. Any other exception from the
        /// delegate propagates to the caller.
        /// </summary>
        bool TryAboutCopy(string value)
        {
            try { aboutWriteClipboard(value); return true; }
            catch (System.Runtime.InteropServices.ExternalException) { return false; }
        }
        /// <summary>
        /// Creates empty controls that RenderAboutUpdate fills in later. The row has three columns:
        /// 36 pixels for the icon, the remaining width for the text, and Auto for the button. The
        /// progress bar and restart notice use a 36-pixel left margin so they line up with the text
        /// column.
        /// </summary>
        FrameworkElement BuildAboutUpdate()
        {
            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            aboutUpdateIcon = new Border { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(aboutUpdateIcon);
            var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            aboutUpdateTitle = AboutText("", 15);
            aboutUpdateTitle.FontWeight = FontWeights.SemiBold;
            System.Windows.Automation.AutomationProperties.SetAutomationId(aboutUpdateTitle, "AboutUpdateTitle");
            content.Children.Add(aboutUpdateTitle);
            aboutUpdateDetail = AboutText("", 13, true);
            aboutUpdateDetail.Margin = new Thickness(0, 3, 0, 0);
            System.Windows.Automation.AutomationProperties.SetAutomationId(aboutUpdateDetail, "AboutUpdateDetail");
            content.Children.Add(aboutUpdateDetail);
            Grid.SetColumn(content, 1); row.Children.Add(content);
            // The click reads desktopUpdateAction when it happens, and the null-conditional call
            // makes a click with no action do nothing. RenderAboutUpdate casts this button's
            // Content to TextBlock, so that content must stay a TextBlock.
            aboutUpdateAction = Btn("", () => desktopUpdateAction?.Invoke(), true);
            aboutUpdateAction.MinHeight = 36; aboutUpdateAction.MaxWidth = 184;
            aboutUpdateAction.Padding = new Thickness(14, 6, 14, 6); aboutUpdateAction.Margin = new Thickness(16, 0, 0, 0);
            System.Windows.Automation.AutomationProperties.SetAutomationId(aboutUpdateAction, "AboutUpdateAction");
            Grid.SetColumn(aboutUpdateAction, 2); row.Children.Add(aboutUpdateAction);
            panel.Children.Add(row);
            // Maximum is 1, so Value holds the fraction directly; a fraction of 0.42 fills 42% of
            // the bar.
            aboutProgress = new ProgressBar { Maximum = 1, Height = 4, Margin = new Thickness(36, 8, 0, 0), Style = (Style)Window.Resources["AboutUpdateProgress"], Visibility = Visibility.Collapsed };
            System.Windows.Automation.AutomationProperties.SetName(aboutProgress, UiText.T("下载进度"));
            System.Windows.Automation.AutomationProperties.SetAutomationId(aboutProgress, "AboutUpdateProgress");
            // When the bar becomes hidden, any running animation is stopped and the icon is
            // repainted without motion. The sender check ignores events from a bar that is no
            // longer the stored one.
            aboutProgress.IsVisibleChanged += (s, e) => { if (object.ReferenceEquals(s, aboutProgress) && !(bool)e.NewValue) StopAboutProgressMotion(); };
            panel.Children.Add(aboutProgress);
            // The notice starts Collapsed, and nothing in this file shows it.
            aboutRestartNotice = AboutText(UiText.T(UpdateRestartBlockedText), 12, true);
            aboutRestartNotice.Margin = new Thickness(36, 8, 0, 0);
            aboutRestartNotice.Visibility = Visibility.Collapsed;
            panel.Children.Add(aboutRestartNotice);
            var card = AboutCard(panel); card.MinHeight = 72; card.Padding = new Thickness(16, 10, 16, 10);
            card.Margin = new Thickness(0, 18, 0, 12); return card;
        }
        /// <summary>
        /// Maps desktopUpdatePhase to a title, a detail line and an action label. Titles and action
        /// labels are translated after the switch, while the body is translated inside it. The icon
        /// is rebuilt only when the phase differs from aboutRenderedPhase. The progress value is
        /// updated on every call.
        /// </summary>
        void RenderAboutUpdate()
        {
            if (aboutUpdateTitle == null) return;
            string title, body, action; bool warning = false;
            // A null updateFraction is treated as 0.
            double fraction = updateFraction ?? 0;
            switch (desktopUpdatePhase)
            {
                case DesktopUpdatePhase.Idle: title = "软件更新"; body = UiText.T("检查是否有可用的新版本"); action = "检查更新"; break;
                case DesktopUpdatePhase.Checking: title = "正在检查更新"; body = UiText.T("正在获取版本信息…"); action = "检查中…"; break;
                case DesktopUpdatePhase.Latest: title = "当前已是最新版本"; body = UiText.T("已完成本次版本检查"); action = "重新检查"; break;
                // When a hint is present, the body shows the hint and the action switches to the
                // full-installer label. When it is absent, the body names the target version.
                case DesktopUpdatePhase.Available: title = "发现新版本"; body = desktopUpdateHint == null ? UiText.F("可更新至 {0}", desktopUpdateTarget) : UiText.T(desktopUpdateHint); action = desktopUpdateHint == null ? "下载更新" : "使用完整安装包"; break;
                // With a percentage of 42, the body reads "42% · ..."; without a percentage, only
                // the keep-using sentence is shown.
                case DesktopUpdatePhase.Downloading: title = "正在下载更新"; body = updatePercentage.HasValue ? UiText.F("{0}% · 你可以继续使用 FlowySpace", updatePercentage.Value) : UiText.T("你可以继续使用 FlowySpace。"); action = "下载中…"; break;
                case DesktopUpdatePhase.Preparing: title = "正在准备更新"; body = UiText.T("正在校验下载的更新…"); action = "准备中…"; break;
                case DesktopUpdatePhase.Ready: title = "更新已准备好"; body = UiText.F("重启后使用 {0} 版本。", desktopUpdateTarget); action = "查看更新说明"; break;
                // Both failure phases share this branch and use the warning color. A null hint
                // falls back to the retry-later text.
                case DesktopUpdatePhase.CheckFailed: case DesktopUpdatePhase.DownloadFailed: title = desktopUpdatePhase == DesktopUpdatePhase.CheckFailed ? "暂时无法检查更新" : "更新下载未完成"; body = UiText.T(desktopUpdateHint ?? "请稍后重试。"); action = "重试"; warning = true; break;
                default: title = "软件更新"; body = UiText.T("此客户端暂时无法使用在线更新。"); action = "检查更新"; break;
            }
            aboutUpdateTitle.Text = UiText.T(title); aboutUpdateDetail.Text = body; aboutUpdateDetail.Foreground = UiTheme.Brush(warning ? "#B22222" : "#53627A");
            var actionText = (TextBlock)aboutUpdateAction.Content; var localizedAction = UiText.T(action);
            // The label and automation name are written only when the localized text changes, so
            // repeated renders in the same phase leave the button untouched.
            if (actionText.Text != localizedAction) { actionText.Text = localizedAction; System.Windows.Automation.AutomationProperties.SetName(aboutUpdateAction, localizedAction); }
            // Enabled depends only on whether an action delegate exists, not on the phase. A
            // "checking…" label is still clickable if an action is set.
            aboutUpdateAction.IsEnabled = desktopUpdateAction != null;
            // Running motion is stopped before the icon is replaced. aboutIconProgress is cleared
            // and then set only through BuildUpdateBadge's out parameter.
            if (aboutRenderedPhase != desktopUpdatePhase)
            {
                StopAboutProgressMotion();
                aboutRenderedPhase = desktopUpdatePhase; aboutIconProgress = null;
                // With no badge state, a throwaway Button that carries the muted foreground is
                // passed to WindowIcon to get the plain refresh icon.
                aboutUpdateIcon.Child = updateBadgeState == UpdateBadgeState.None
                    ? WindowIcon("refresh", new Button { Foreground = UiTheme.Brush("#53627A") })
                    : BuildUpdateBadge(updateBadgeState, out aboutIconProgress);
            }
            // Preparing also shows the bar, which keeps the last fraction.
            bool downloading = desktopUpdatePhase == DesktopUpdatePhase.Downloading || desktopUpdatePhase == DesktopUpdatePhase.Preparing;
            aboutProgress.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
            var previous = aboutProgress.Value;
            // The bar animates only when the fraction moves forward, the window is active, and
            // UpdateBadgeMotionAllowed agrees given the bar's visibility, the window state and the
            // system ClientAreaAnimation setting. A drop such as 0.6 to 0.1 jumps straight to the
            // new value.
            var animate = downloading && fraction > previous && Window.IsActive &&
                          UpdateBadgeMotionAllowed(aboutProgress.IsVisible, Window.WindowState,
                              SystemParameters.ClientAreaAnimation);
            // An active animation would override the local Value, so it is removed before Value is
            // set. If motion is allowed, a new animation then runs from the previous value to the
            // new one, with 120 passed to BadgeAnimation.
            aboutProgress.BeginAnimation(RangeBase.ValueProperty, null);
            aboutProgress.Value = fraction;
            if (animate) aboutProgress.BeginAnimation(RangeBase.ValueProperty, BadgeAnimation(previous, fraction, 120));
            if (aboutIconProgress != null) PaintUpdateProgress(aboutIconProgress, fraction, animate);
        }
        /// <summary>
        /// Removes the bar's animation and repaints the icon progress at the current fraction
        /// without motion. Both steps are skipped when their field is null.
        /// </summary>
        void StopAboutProgressMotion()
        {
            if (aboutProgress != null) aboutProgress.BeginAnimation(RangeBase.ValueProperty, null);
            if (aboutIconProgress != null) PaintUpdateProgress(aboutIconProgress, updateFraction ?? 0, false);
        }
        /// <summary>
        /// Puts two link rows, separated by a 1-pixel divider, inside one card. A shared feedback
        /// line sits under the card and stays Collapsed until an open fails.
        /// </summary>
        FrameworkElement BuildAboutResources()
        {
            var stack = new StackPanel();
            stack.Children.Add(AboutResourceRow("官方网站", "app.example",
                "M17.5 10 A7.5 7.5 0 1 1 2.5 10 A7.5 7.5 0 1 1 17.5 10 M2.5 10 H17.5 M10 2.5 C5.5 5 5.5 15 10 17.5 C14.5 15 14.5 5 10 2.5",
                "AboutWebsite", "在浏览器中打开", () => OpenAboutWebsite("https://app.example/")));
            stack.Children.Add(new Border { Height = 1, Background = UiTheme.Brush("#DCE3EE") });
            stack.Children.Add(AboutResourceRow("联系支持", "反馈问题，或分享使用建议",
                "M3 4.5 H17 V15.5 H3 Z M3 5 L10 10.5 L17 5", "AboutSupport", "在邮件程序中打开", ContactAboutSupport));
            var groupStack = new StackPanel();
            groupStack.Children.Add(AboutCard(stack));
            // The feedback is a selectable TextBox, so the user can copy the support address out
            // of a failure message.
            aboutLinkFeedback = AboutSelectableText(""); aboutLinkFeedback.FontSize = 12;
            aboutLinkFeedback.Foreground = UiTheme.Brush("#53627A");
            aboutLinkFeedback.TextWrapping = TextWrapping.Wrap; aboutLinkFeedback.Margin = new Thickness(0, 6, 0, 0); aboutLinkFeedback.Visibility = Visibility.Collapsed;
            groupStack.Children.Add(aboutLinkFeedback);
            return groupStack;
        }
        /// <summary>
        /// The whole row is one button. Btn gets the title as the initial label, and then Content
        /// is replaced by a three-column grid: the icon, the title and detail text, and the
        /// trailing glyph.
        /// </summary>
        Button AboutResourceRow(string title, string detail, string icon, string id, string tip, Action open)
        {
            var button = Btn(UiText.T(title), open, false);
            button.Style = (Style)Window.Resources["AboutResourceLink"];
            button.ToolTip = UiText.T(tip); button.Margin = new Thickness(0);
            System.Windows.Automation.AutomationProperties.SetAutomationId(button, id);
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) }); row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            var brush = UiTheme.Brush("#53627A");
            var leadIcon = AboutGlyph(icon, brush, 20); leadIcon.HorizontalAlignment = HorizontalAlignment.Left; row.Children.Add(leadIcon);
            var content = new StackPanel(); content.Children.Add(AboutText(UiText.T(title), 14, false)); content.Children.Add(AboutText(UiText.T(detail), 13, true));
            Grid.SetColumn(content, 1); row.Children.Add(content);
            var arrow = AboutGlyph("M11 4 H16 V9 M16 4 L9 11 M7 6 H4 V16 H14 V13", brush, 16); arrow.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(arrow, 2); row.Children.Add(arrow);
            button.Content = row; return button;
        }
        FrameworkElement BuildAboutLegal()
        {
            var stack = new StackPanel();
            stack.Margin = new Thickness(0, 12, 0, 0);
            var policies = new WrapPanel();
            policies.Children.Add(AboutPolicyLink("隐私政策", "/privacy", "AboutPrivacy"));
            policies.Children.Add(AboutPolicyLink("服务条款", "/terms", "AboutTerms"));
            stack.Children.Add(policies);
            var copyright = AboutText("© 2026 FlowySpace", 12, true); copyright.Margin = new Thickness(0, 6, 0, 0);
            stack.Children.Add(copyright); return stack;
        }
        /// <summary>
        /// The URL is ProductWebsite, plus "/en" when the UI is English, plus the path. In English,
        /// "/privacy" becomes ProductWebsite + "/en/privacy".
        /// </summary>
        Button AboutPolicyLink(string label, string path, string id)
        {
            var button = Btn(UiText.T(label), () => OpenAboutWebsite(ProductWebsite + (UiText.IsEnglish ? "/en" : "") + path), false);
            button.Foreground = UiTheme.AccentInk; button.MinHeight = 28; button.Padding = new Thickness(0, 3, 4, 3); button.Margin = new Thickness(0, 0, 18, 0);
            button.ToolTip = UiText.T("在浏览器中打开"); System.Windows.Automation.AutomationProperties.SetAutomationId(button, id);
            return button;
        }
        /// <summary>
        /// Shell execute lets the operating system choose the default handler for the target, such
        /// as the browser for a web address or the mail program for a mailto target.
        /// </summary>
        static void OpenAboutExternal(string target) => System.Diagnostics.Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        /// <summary>
        /// Win32Exception and InvalidOperationException become false; any other exception
        /// propagates.
        /// </summary>
        bool TryOpenAboutExternal(string target)
        {
            try { aboutOpenExternal(target); return true; }
            catch (System.ComponentModel.Win32Exception) { return false; }
            catch (InvalidOperationException) { return false; }
        }
        /// <summary>
        /// Success passes null, which hides any earlier failure message; failure shows the
        /// default-browser message.
        /// </summary>
        void OpenAboutWebsite(string url) => ShowAboutLinkFeedback(TryOpenAboutExternal(url) ? null : UiText.T("链接未能打开，请检查系统默认浏览器。"));
        /// <summary>
        /// If the mailto open fails, the address is copied to the clipboard. The message then says
        /// either that it was copied or simply states the address, so the user always sees it.
        /// </summary>
        void ContactAboutSupport()
        {
            if (TryOpenAboutExternal("mailto:" + ProductSupportEmail)) ShowAboutLinkFeedback(null);
            else
            {
                var message = TryAboutCopy(ProductSupportEmail) ? "无法打开邮件程序，已复制支持邮箱 {0}。" : "无法打开邮件程序。支持邮箱 {0}。";
                ShowAboutLinkFeedback(UiText.F(message, ProductSupportEmail));
            }
        }
        /// <summary>
        /// Null hides the line and clears its text. Unlike the update methods, this does not check
        /// whether aboutLinkFeedback is null, so it needs BuildAboutResources to have run.
        /// </summary>
        void ShowAboutLinkFeedback(string text) { aboutLinkFeedback.Text = text ?? ""; aboutLinkFeedback.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible; }
        /// <summary>
        /// Text wraps, and muted text uses the gray brush.
        /// </summary>
        static TextBlock AboutText(string text, int size, bool muted = false)
        {
            var tb = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };
            if (muted) tb.Foreground = UiTheme.Brush("#53627A"); return tb;
        }
        // 只读 TextBox 可选择复制。
        static TextBox AboutSelectableText(string value)
        {
            // A borderless, transparent, zero-padding read-only TextBox looks like a label.
            // IsTabStop false keeps it out of keyboard tab order.
            var text = new TextBox { Text = value, IsReadOnly = true, IsTabStop = false, Padding = new Thickness(0),
                MinHeight = 0, BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Center };
            return text;
        }
        static Border AboutCard(UIElement child)
        {
            var border = new Border { Background = UiTheme.Brush("#FFFFFF"), BorderBrush = UiTheme.Brush("#DCE3EE"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = child };
            return border;
        }
        static Viewbox AboutGlyph(string geometry, Brush brush, double size)
        {
            // The path is drawn on a 20×20 canvas and the Viewbox scales it to the requested size;
            // size 16 scales it by 0.8. Hit testing is off so clicks reach the enclosing button.
            var canvas = new Canvas { Width = 20, Height = 20 }; var path = StatusPath(geometry, brush);
            path.StrokeThickness = 1.6; canvas.Children.Add(path);
            var box = new Viewbox { Width = size, Height = size, Child = canvas, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center };
            return box;
        }
        /// <summary>
        /// The copy state is reset and motion is stopped while the fields still point at the
        /// controls, and only then are the fields nulled. A null aboutRenderedPhase makes the next
        /// render rebuild the icon.
        /// </summary>
        void ClearAboutPage()
        {
            ResetAboutCopy(); StopAboutProgressMotion(); aboutCopyVersion = aboutUpdateAction = null;
            aboutCopyConfirmation = aboutCopyFeedback = aboutUpdateTitle = aboutUpdateDetail = aboutRestartNotice = null;
            aboutLinkFeedback = null; aboutUpdateIcon = null; aboutProgress = null; aboutIconProgress = null; aboutRenderedPhase = null;
        }
        /// <summary>
        /// A 32×32 mark aligned left, with 20 pixels of space below it.
        /// </summary>
        static Image AssistantBrandLead()
        {
            var mark = ProductBrand.Image("mark", 32, 32);
            mark.HorizontalAlignment = HorizontalAlignment.Left;
            mark.Margin = new Thickness(0, 0, 0, 20);
            return mark;
        }
        /// <summary>
        /// A 20×20 mark centered vertically, with 8 pixels of space after it for inline use.
        /// </summary>
        static Image AssistantBrandStamp()
        {
            var mark = ProductBrand.Image("mark", 20, 20);
            mark.VerticalAlignment = VerticalAlignment.Center;
            mark.Margin = new Thickness(0, 0, 8, 0);
            return mark;
        }
        /// <summary>
        /// Line height is the size plus 6, so the default size 14 gives 20, and each block has 6
        /// pixels of space below it.
        /// </summary>
        static TextBlock AssistantText(string text, int size = 14, bool bold = false)
        {
            var tb = Txt(text, size, bold); tb.LineHeight = size + 6;
            tb.Margin = new Thickness(0, 0, 0, 6);
            return tb;
        }
    }
}
