/*
 * Builds a password field with a press-and-hold reveal button, where a PasswordBox takes input and
 * a read-only TextBox laid over it in the same grid cell shows the plain text only while the
 * button is held by mouse, Space or Return. SetRevealed swaps what is shown. Releasing the button,
 * leaving it, losing capture or focus, Escape, disabling and window deactivation all end the
 * reveal through EndReveal. Unloading detaches the window handler and clears the password.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Misavex
{
    internal sealed class AuthPasswordInput : Grid
    {
        internal readonly PasswordBox Masked;
        internal readonly TextBox Revealed;
        internal readonly Button Toggle;
        private Window owner;
        /// <summary>
        /// Records which of Space or Return started a keyboard reveal, so only the key-up of that
        /// same key ends it; null when no keyboard reveal is active.
        /// </summary>
        private Key? heldKey;
        internal string Password { get { return Masked.Password; } }
        internal bool IsRevealed { get { return Revealed.Visibility == Visibility.Visible; } }
        internal AuthPasswordInput(string label, ResourceDictionary resources = null)
        {
            if (resources != null)
            {
                // Assigned before the FindResource call below so a caller-supplied dictionary can
                // provide the PasswordReveal style; FindResource throws if the key is found
                // nowhere.
                Resources = resources;
            }
            Height = 40;
            // Right padding of 46 keeps text clear of the toggle, which takes 32 width plus 5
            // margin, 37 pixels at the right edge.
            Masked = new PasswordBox { MaxLength = 72, Height = 40, Padding = new Thickness(12, 8, 46, 8) };
            // Revealed takes no focus or hits, so typing and clicks keep going to Masked
            // underneath it.
            Revealed = new TextBox { Height = 40, Visibility = Visibility.Hidden, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(12, 8, 46, 8), IsReadOnly = true, IsHitTestVisible = false, Focusable = false, IsTabStop = false };
            Toggle = new Button { Width = 32, Height = 32, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0), ToolTip = UiText.T("按住显示密码，松开隐藏") };
            Toggle.Style = (Style)FindResource("PasswordReveal");
            AutomationProperties.SetName(Masked, label);
            AutomationProperties.SetName(Revealed, label + UiText.T("（按住查看）"));
            AutomationProperties.SetName(Toggle, UiText.T("按住显示密码"));
            AutomationProperties.SetHelpText(Toggle, UiText.T("按住鼠标左键、空格键或回车键查看，松开即隐藏。"));
            Toggle.Content = EyeIcon(Toggle);
            Children.Add(Masked); Children.Add(Revealed); Children.Add(Toggle);
            // Keeps the shown text in step when the user types during a reveal.
            Masked.PasswordChanged += delegate { if (IsRevealed) Revealed.Text = Masked.Password; };
            // Reveal starts only if capture succeeds, so the matching button-up or
            // LostMouseCapture will end it; marking the event handled keeps the button from
            // treating the press as a click.
            Toggle.PreviewMouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { if (IsEnabled && Toggle.CaptureMouse()) SetRevealed(true); e.Handled = true; };
            Toggle.PreviewMouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) { EndReveal(); e.Handled = true; };
            Toggle.MouseLeave += delegate { EndReveal(); };
            Toggle.LostMouseCapture += delegate { EndReveal(); };
            Toggle.PreviewKeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.Key == Key.Space || e.Key == Key.Return)
                {
                    // Auto-repeat key-downs are skipped so a held key does not re-run the reveal.
                    if (!e.IsRepeat && IsEnabled) { heldKey = e.Key; SetRevealed(true); }
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Escape)
                {
                    EndReveal();
                    e.Handled = true;
                }
            };
            Toggle.PreviewKeyUp += delegate(object s, KeyEventArgs e)
            {
                if (heldKey == e.Key) { EndReveal(); e.Handled = true; }
            };
            Toggle.LostKeyboardFocus += delegate { EndReveal(); };
            IsEnabledChanged += delegate { if (!IsEnabled) EndReveal(); };
            IsKeyboardFocusWithinChanged += delegate { Revealed.BorderBrush = IsKeyboardFocusWithin ? UiTheme.Brush("#3467E8") : UiTheme.Brush("#DCE3EE"); };
            Loaded += delegate { owner = Window.GetWindow(this); if (owner != null) owner.Deactivated += OnDeactivated; };
            Unloaded += delegate { if (owner != null) owner.Deactivated -= OnDeactivated; owner = null; Clear(); };
        }
        private static FrameworkElement EyeIcon(Button button)
        {
            var geometry = Geometry.Parse("M2 10 C4 6.5 6.5 4.5 10 4.5 C13.5 4.5 16 6.5 18 10 C16 13.5 13.5 15.5 10 15.5 C6.5 15.5 4 13.5 2 10 Z M12.5 10 A2.5 2.5 0 1 1 7.5 10 A2.5 2.5 0 1 1 12.5 10");
            geometry.Freeze();
            var eye = new Path { Data = geometry, StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, IsHitTestVisible = false };
            // Binding the stroke to the button's Foreground lets the icon follow whatever colors
            // the button style sets.
            eye.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { Source = button });
            var canvas = new Canvas { Width = 20, Height = 20, IsHitTestVisible = false };
            canvas.Children.Add(eye);
            return canvas;
        }
        private void OnDeactivated(object sender, EventArgs args)
        {
            EndReveal();
        }
        private void SetRevealed(bool show)
        {
            // Emptying the text on hide means the TextBox holds the password only while revealed.
            Revealed.Text = show ? Masked.Password : "";
            Revealed.Visibility = show ? Visibility.Visible : Visibility.Hidden;
            // Masked is made transparent instead of hidden so it stays in layout and keeps
            // keyboard focus and input.
            Masked.Opacity = show ? 0 : 1;
            Toggle.Tag = show ? "active" : null;
        }
        private void EndReveal()
        {
            heldKey = null;
            SetRevealed(false);
            // Releasing capture raises LostMouseCapture, which calls EndReveal again; that second
            // pass only resets the same state.
            if (Toggle.IsMouseCaptured) Toggle.ReleaseMouseCapture();
        }
        internal void Clear()
        {
            EndReveal();
            // EndReveal runs first so the revealed copy is emptied along with the password itself.
            Masked.Clear();
        }
    }
}
