// Test-only type shell of WPF's PresentationCore, for running the program's non-UI code under Mono,
// which has no WPF. It holds only the types that loading UiText and UiText.Select need, and those
// that UiTheme's fields name (UiTheme.IsDark, read by CaptchaRequest), with no behaviour: nothing
// is rendered, and the program never ships with it.
using System.Reflection;
[assembly: AssemblyVersion("4.0.0.0")]
namespace System.Windows {
    public sealed class RoutedEvent { }
    public class RoutedEventArgs : EventArgs { }
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
    public static class EventManager {
        public static void RegisterClassHandler(Type classType, RoutedEvent routedEvent, Delegate handler, bool handledEventsToo) { }
    }
    public class Visual : DependencyObject { }
    public class UIElement : Visual { }
}
namespace System.Windows.Markup {
    public sealed class XmlLanguage { public static XmlLanguage GetLanguage(string ietfLanguageTag) { return null; } }
}
namespace System.Windows.Media {
    public struct Color { }
    public sealed class SolidColorBrush { }
}
