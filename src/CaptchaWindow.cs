/*
 * Shows a modal window around a CaptchaPanel and turns its outcome into a CaptchaProof. Verify
 * blocks in ShowDialog while the Loaded handler awaits the panel's Result. If the window is still
 * open, the handler stores the proof and sets DialogResult, which ends the dialog. Any other
 * ending leaves proof null, so Verify throws a CloudFailure. Closing always disposes the panel.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Misavex.Cloud;

namespace Misavex
{
    internal sealed class CaptchaWindow : Window
    {
        private readonly CaptchaPanel panel;
        private CaptchaProof proof;
        private bool closed;

        private CaptchaWindow(Window owner, string action, string email, Uri page)
        {
            Title = UiText.T("安全验证 · FlowySpace");
            Owner = owner;
            Icon = owner.Icon;
            Resources = owner.Resources;
            Background = UiTheme.Brush("#FFFFFF");
            Foreground = owner.Foreground;
            FontFamily = owner.FontFamily;
            FontSize = 14;
            ShowInTaskbar = false;
            UiTheme.TrackWindow(this);
            // Leaves a 16-pixel gap on each side when the work area is small: a 400-pixel-wide
            // work area gives a width of 368 instead of 480.
            Width = Math.Min(480, SystemParameters.WorkArea.Width - 32);
            Height = Math.Min(570, SystemParameters.WorkArea.Height - 32);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            panel = new CaptchaPanel(owner, action, email, page);

            var root = new DockPanel { Margin = new Thickness(12) };
            var cancel = new Button
            {
                Content = UiText.T("取消"),
                MinWidth = 88,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            cancel.Click += delegate { Close(); };
            DockPanel.SetDock(cancel, Dock.Bottom);
            root.Children.Add(cancel);
            root.Children.Add(panel);
            Content = root;
            Loaded += async delegate
            {
                try
                {
                    var result = await panel.Result;
                    // closed is set by the Closed handler, so a result that completes after the
                    // user cancelled is disposed here and not handed back.
                    if (!closed)
                    {
                        proof = result;
                        DialogResult = true;
                    }
                    else result.Dispose();
                }
                catch (TaskCanceledException) { if (!closed) Close(); }
            };
            Closed += delegate
            {
                closed = true;
                panel.Dispose();
            };
        }

        internal static CaptchaProof Verify(Window owner, string action, string email, Uri page)
        {
            var window = new CaptchaWindow(owner, action, email, page);
            window.ShowDialog();
            // Null means the window closed without a result, whether through the cancel button,
            // the title bar or a cancelled panel task.
            if (window.proof == null)
                throw new CloudFailure(UiText.T("已取消安全验证，输入已保留。"), false, false, false, 0);
            return window.proof;
        }
    }
}
