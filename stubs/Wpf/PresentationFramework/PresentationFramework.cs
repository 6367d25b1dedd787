// Test-only type shell of WPF's PresentationFramework, for running the program's non-UI code under
// Mono, which has no WPF. It holds only the types that loading UiText needs, with no behaviour:
// nothing is rendered, and the program never ships with it.
using System.Reflection;
[assembly: AssemblyVersion("4.0.0.0")]
namespace System.Windows {
    public class FrameworkElement : UIElement { public static readonly RoutedEvent LoadedEvent = new RoutedEvent(); }
}
namespace System.Windows.Controls {
    public class Calendar : FrameworkElement { }
}
