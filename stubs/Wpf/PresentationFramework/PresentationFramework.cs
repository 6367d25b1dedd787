// Test-only type shell of WPF's PresentationFramework, for running the program's non-UI code under
// Mono, which has no WPF. It holds only the types that loading UiText, UiText.Select,
// TaskMeetingFields and the cloud program's start (P5Program.Main, for its attachment worker) need,
// with no behaviour: nothing is rendered, and the program never ships with it.
using System.Reflection;
[assembly: AssemblyVersion("4.0.0.0")]
namespace System.Windows {
    public class FrameworkElement : UIElement {
        public static readonly RoutedEvent LoadedEvent = new RoutedEvent();
        // Named by UiText.Select for open windows; there are none under Mono.
        public System.Windows.Markup.XmlLanguage Language { get; set; }
        public ResourceDictionary Resources { get; set; }
    }
    // UiText.Select names these, P5Program.Main also ContentRendered, ShutdownMode and Run;
    // Application.Current is null because no WPF application runs here.
    public class Window : FrameworkElement { public event EventHandler ContentRendered { add { } remove { } } }
    public class Application {
        public static Application Current { get { return null; } }
        public ShutdownMode ShutdownMode { get; set; }
        public int Run(Window window) { return 0; }
        public ResourceDictionary Resources { get; set; }
        public WindowCollection Windows { get { return null; } }
    }
    public sealed class WindowCollection : Collections.IEnumerable {
        public Collections.IEnumerator GetEnumerator() { return new object[0].GetEnumerator(); }
    }
    public class ResourceDictionary { }
    // The rest of this namespace is named by P5Program.Main, which the attachment worker enters
    // and leaves before any of it runs.
    public enum ShutdownMode { OnLastWindowClose, OnMainWindowClose, OnExplicitShutdown }
    public enum MessageBoxButton { OK }
    public enum MessageBoxImage { None }
    public enum MessageBoxResult { None }
    public static class MessageBox {
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon) { return MessageBoxResult.None; }
    }
}
namespace System.Windows.Controls {
    public class Calendar : FrameworkElement { }
    // The base classes and the field type of TaskMeetingFields, whose Automatic the meeting tests call.
    public abstract class Panel : FrameworkElement { }
    public class StackPanel : Panel { }
    public class CheckBox : FrameworkElement { }
    // The base class of AuthenticationSurface, a field of P5Host, which P5Program.Main creates.
    public class Grid : Panel { }
}
