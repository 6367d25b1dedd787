/*
 * Shows a borderless, themed modal message dialog in place of the standard message box and returns
 * a MessageBoxResult. The static helper picks the owner, builds the prompt, runs it modally, and
 * afterwards gives keyboard focus back to the element that had it. The prompt builds its whole
 * visual tree in code and tags each choice button with its result. It sets Answer to a dismiss
 * value before showing, so closing by Esc or the close button yields that value. SaveBeforeLeaving
 * turns the three-way result into integer codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Resources;
using System.Windows.Shell;

namespace Misavex
{
    // Dono ativo visível, caso contrário janela centralizada no Windows; Esc, teclado,
    // foco inicial e restauração ficam sob controle do próprio diálogo.
    internal static class DotoDialog
    {
        /// <summary>
        /// Passes a null owner, so ActiveOwner returns null and the prompt centres on screen and
        /// shows in the taskbar.
        /// </summary>
        internal static MessageBoxResult Show(string message, string title,
            MessageBoxButton buttons = MessageBoxButton.OK,
            MessageBoxImage image = MessageBoxImage.Information)
        {
            return Show(null, message, title, buttons, image);
        }

        internal static MessageBoxResult Show(Window owner, string message, string title,
            MessageBoxButton buttons = MessageBoxButton.OK,
            MessageBoxImage image = MessageBoxImage.Information, string acceptLabel = null, string cancelLabel = null)
        {
            // ActiveOwner can swap in an active window owned, directly or further down the chain,
            // by this owner, so the prompt opens over the window the user is working in.
            owner = ActiveOwner(owner);
            // Captured before ShowDialog, because showing the prompt moves keyboard focus into it.
            var previousFocus = Keyboard.FocusedElement as UIElement;
            var prompt = new DotoPrompt(owner, message, title, buttons, image, acceptLabel, cancelLabel);
            try { prompt.ShowDialog(); return prompt.Answer; }
            finally
            {
                // Focus is restored only if the owner is still visible and the old element can
                // still take focus; with no owner, nothing is restored.
                if (owner != null && owner.IsVisible && previousFocus != null
                    && previousFocus.IsVisible && previousFocus.IsEnabled)
                    previousFocus.Focus();
            }
        }

        /// <summary>
        /// Returns 1 for the accept button (Yes) and 2 for the discard button (No). It returns 0
        /// for Cancel and for any dismissal, because the dismiss value for YesNoCancel is Cancel.
        /// </summary>
        internal static int SaveBeforeLeaving(Window owner)
        {
            var result = Show(owner,
                UiText.T("可以先保存再离开，或继续编辑。放弃会丢弃本次尚未保存的修改。"),
                UiText.T("会议尚未保存"), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning,
                UiText.T("保存并离开"), UiText.T("继续编辑"));
            switch (result)
            {
                case MessageBoxResult.No: return 2;
                case MessageBoxResult.Yes: return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// A null or hidden owner gives null. Otherwise the first active, visible window whose
        /// Owner chain reaches owner wins. Example: A owns B and B is active, so B is returned. If
        /// no such window exists, for instance because the app is inactive, owner itself is
        /// returned.
        /// </summary>
        static Window ActiveOwner(Window owner)
        {
            if (owner == null || !owner.IsVisible) return null;
            if (Application.Current != null)
                foreach (Window candidate in Application.Current.Windows)
                    if (candidate.IsActive && candidate.IsVisible)
                        for (var current = candidate; current != null; current = current.Owner)
                            if (current == owner) return candidate;
            return owner;
        }
    }

    internal sealed class DotoPrompt : Window
    {
        internal MessageBoxResult Answer { get; private set; }
        /// <summary>
        /// Kept in insertion order, and each Tag holds the button's MessageBoxResult. The focus
        /// setup after rendering and the Return handler both look buttons up here.
        /// </summary>
        internal readonly List<Button> Choices = new List<Button>();
        internal readonly ScrollViewer MessageScroll;
        /// <summary>
        /// The result returned when the dialog closes without a choice button being clicked.
        /// </summary>
        readonly MessageBoxResult dismiss;

        internal DotoPrompt(Window owner, string message, string title,
            MessageBoxButton buttons, MessageBoxImage image, string acceptLabel = null, string cancelLabel = null)
        {
            Title = title + " · FlowySpace";
            Owner = owner; ShowInTaskbar = owner == null;
            // Clamped between 280 and 480. A work area 1920 wide gives 480; one 300 wide gives
            // 268, which is raised to 280.
            Width = Math.Min(480, Math.Max(280, SystemParameters.WorkArea.Width - 32));
            // SizeToContent.Height lets the window grow with its content up to this cap, which is
            // never below 240.
            MaxHeight = Math.Max(240, SystemParameters.WorkArea.Height - 32);
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize; WindowStyle = WindowStyle.None;
            Background = UiTheme.Brush("#FFFFFF"); Foreground = Brush("#233047");
            FontFamily = new FontFamily("Microsoft YaHei UI"); FontSize = 14;
            UseLayoutRounding = true; SnapsToDevicePixels = true;
            // With no owner, styles and the icon come from embedded resources, and a missing
            // stream leaves the defaults in place. The icon uses the decoded frame with the
            // largest pixel width.
            if (owner != null) { Resources = owner.Resources; Icon = owner.Icon; }
            else
            {
                using (var xaml = Assembly.GetExecutingAssembly().GetManifestResourceStream("P1Controls.xaml"))
                    if (xaml != null) Resources = (ResourceDictionary)XamlReader.Load(xaml);
                using (var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
                    if (icon != null) Icon = new IconBitmapDecoder(icon, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
                        .Frames.OrderByDescending(frame => frame.PixelWidth).First();
            }
            UiTheme.Install(Resources); UiTheme.TrackWindow(this);
            // A caption height of zero removes the system title bar, so dragging is handled by the
            // heading's mouse handler instead.
            WindowChrome.SetWindowChrome(this, new WindowChrome { CaptionHeight = 0, ResizeBorderThickness = new Thickness(0), GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(8), UseAeroCaptionButtons = false });
            // YesNo dismisses as No and OK as OK; OKCancel and YesNoCancel dismiss as Cancel.
            dismiss = buttons == MessageBoxButton.YesNo ? MessageBoxResult.No
                : buttons == MessageBoxButton.OK ? MessageBoxResult.OK : MessageBoxResult.Cancel;
            Answer = dismiss;
            // Cycle mode keeps Tab moving among the dialog's own controls instead of leaving the
            // window.
            KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);

            var surface = new Border { Background = UiTheme.Brush("#FFFFFF"), BorderBrush = Brush("#E4E8EE"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) };
            // The clip is rebuilt on every size change so the content's corners follow the
            // border's 8-pixel rounding.
            Content = surface; surface.SizeChanged += (s, e) => { surface.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, surface.ActualWidth, surface.ActualHeight), 8, 8); };
            var root = new Grid { Margin = new Thickness(24) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            surface.Child = root;

            var heading = new Grid();
            heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            heading.ColumnDefinitions.Add(new ColumnDefinition());
            heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.Children.Add(heading);
            var warning = image == MessageBoxImage.Warning;
            var error = image == MessageBoxImage.Error;
            // Warning and Error each get their own accent, and Error shares Warning's "!" symbol.
            // Every other image, including None, falls back to the default accent; Question shows
            // "?" and the rest show "i".
            var accent = warning ? "#A56712" : error ? "#C13C3C" : "#3467E8";
            var symbol = warning || error ? "!" : image == MessageBoxImage.Question ? "?" : "i";
            heading.Children.Add(new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
                Background = Brush(warning ? "#FFF4DF" : error ? "#FFF0F0" : "#EDF2FF"),
                Child = new TextBlock { Text = symbol, Foreground = Brush(accent), FontSize = 18, FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
            var heading1 = new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
            Grid.SetColumn(heading1, 1); heading.Children.Add(heading1);
            var close = new Button { Width = 32, Height = 32, MinHeight = 0, Padding = new Thickness(0), ToolTip = UiText.T("关闭"), Style = TryFindResource("WindowTool") as Style };
            close.Content = new Path { Data = Geometry.Parse("M 1,1 L 11,11 M 11,1 L 1,11"), Stroke = Brush("#53627A"),
                StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Width = 12, Height = 12 };
            AutomationProperties.SetName(close, UiText.T("关闭"));
            close.Click += (s, e) => Close();
            Grid.SetColumn(close, 2); heading.Children.Add(close);
            // Dragging is skipped while the pointer is over the close button, so that its click
            // still arrives.
            heading.MouseLeftButtonDown += (s, e) => { if (!close.IsMouseOver && e.LeftButton == MouseButtonState.Pressed) { DragMove(); e.Handled = true; } };
            var text = new TextBlock { Text = message ?? "", FontSize = 14, TextWrapping = TextWrapping.Wrap, LineHeight = 24 };
            // Leaves 180 pixels of the window cap for the heading and buttons, with a floor of 80.
            // Example: a window cap of 700 gives a message cap of 520.
            MessageScroll = new ScrollViewer { Content = text, MaxHeight = Math.Max(80, MaxHeight - 180),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Margin = new Thickness(0, 16, 0, 24),
                Focusable = false }; // sem estouro, o clique não rouba o foco
            AutomationProperties.SetName(MessageScroll, UiText.T("提示内容"));
            Grid.SetRow(MessageScroll, 1); root.Children.Add(MessageScroll);
            var buttonRow = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetRow(buttonRow, 2); root.Children.Add(buttonRow);
            // The buttons are added in the order cancel, discard, accept, which puts the primary
            // accept button rightmost. The discard label is fixed and cannot be overridden.
            if (buttons == MessageBoxButton.YesNoCancel)
            {
                Add(buttonRow, cancelLabel ?? UiText.T("取消"), MessageBoxResult.Cancel, false);
                Add(buttonRow, UiText.T("放弃修改"), MessageBoxResult.No, false);
                Add(buttonRow, acceptLabel ?? UiText.T("确认"), MessageBoxResult.Yes, true);
            }
            else
            {
                // For OKCancel and YesNo, the cancel button carries the dismiss value, Cancel or
                // No. The accept button carries Yes for YesNo and OK for everything else, so OK
                // alone produces a single button.
                if (buttons != MessageBoxButton.OK) Add(buttonRow, cancelLabel ?? UiText.T("取消"), dismiss, false);
                Add(buttonRow, acceptLabel ?? (buttons == MessageBoxButton.OK ? UiText.T("知道了") : UiText.T("确认")),
                    buttons == MessageBoxButton.YesNo ? MessageBoxResult.Yes : MessageBoxResult.OK, true);
            }
            // After the first render, the scroller becomes focusable only if the message
            // overflows, so keyboard users can scroll it. Focus then starts on the button tagged
            // with the dismiss value, which every button layout adds, so First always finds one.
            ContentRendered += (s, e) => { MessageScroll.Focusable = MessageScroll.ScrollableHeight > 0; Choices.First(b => (MessageBoxResult)b.Tag == dismiss).Focus(); };
            PreviewKeyDown += (s, e) => {
                // Closing here leaves Answer at its preset dismiss value.
                if (e.Key == Key.Escape) { e.Handled = true; Close(); }
                else if (e.Key == Key.Return) {
                    // Return is handled in the preview phase, so it acts only on the focused
                    // choice or the close button and does nothing elsewhere, such as on the
                    // focusable scroller.
                    e.Handled = true;
                    var button = Keyboard.FocusedElement as Button;
                    if (button != null && Choices.Contains(button))
                        button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    else if (button == close)
                        Close();
                }
            };
        }

        /// <summary>
        /// Only the first button added has no left margin; later ones get an 8-pixel gap. A click
        /// stores the button's result before closing, so ShowDialog's caller reads it from Answer.
        /// </summary>
        void Add(Panel row, string label, MessageBoxResult result, bool primary)
        {
            var button = new Button { Content = label, Tag = result, MinWidth = 88, MinHeight = 40, Margin = new Thickness(Choices.Count == 0 ? 0 : 8, 0, 0, 0) };
            if (primary) button.Style = TryFindResource("Primary") as Style;
            AutomationProperties.SetName(button, label);
            button.Click += (s, e) => { Answer = result; Close(); };
            Choices.Add(button);
            row.Children.Add(button);
        }
        /// <summary>
        /// Short form of UiTheme.Brush, used for most of the prompt's colours.
        /// </summary>
        static Brush Brush(string value) => UiTheme.Brush(value);
    }
}
