// Test-only type shell of WPF's PresentationFramework, for running the program's non-UI code under
// Mono, which has no WPF. It holds only the types that loading UiText, UiText.Select and
// TaskMeetingFields need, with no behaviour: nothing is rendered, and the program never ships with it.
using System.Reflection;
[assembly: AssemblyVersion("4.0.0.0")]
namespace System.Windows {
    public class FrameworkElement : UIElement {
        public static readonly RoutedEvent LoadedEvent = new RoutedEvent();
        // Named by UiText.Select for open windows; there are none under Mono.
        public System.Windows.Markup.XmlLanguage Language { get; set; }
        public ResourceDictionary Resources { get; set; }
    }
    // UiText.Select names these; Application.Current is null because no WPF application runs here.
    public class Window : FrameworkElement { }
    public class Application {
        public static Application Current { get { return null; } }
        public ResourceDictionary Resources { get; set; }
        public WindowCollection Windows { get { return null; } }
    }
    public sealed class WindowCollection : Collections.IEnumerable {
        public Collections.IEnumerator GetEnumerator() { return new object[0].GetEnumerator(); }
    }
    public class ResourceDictionary { }
}
namespace System.Windows.Controls {
    public class Calendar : FrameworkElement { }
    // The base classes and the field type of TaskMeetingFields, whose Automatic the meeting tests call.
    public abstract class Panel : FrameworkElement { }
    public class StackPanel : Panel { }
    public class CheckBox : FrameworkElement { }
}
