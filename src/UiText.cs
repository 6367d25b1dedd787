/*
 * Translates the WPF interface between source-language texts, used as keys, and English texts read
 * from an embedded JSON catalogue. T returns a fresh string copy and remembers its key, so a
 * control property that holds that exact instance, or an interned literal that is a catalogue key,
 * can be traced back to the key. A class-level Loaded handler and window scans attach Watch
 * objects to titles, texts, contents, tooltips and automation names. Select then switches the
 * culture, refills resource dictionaries, rewrites each live Watch and raises Changed. Most entry
 * points call Initialize themselves.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
// ASP.NET JavaScriptSerializer is only a trusted local JSON reader for the embedded catalogue.
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Calendar = System.Windows.Controls.Calendar;

namespace Misavex {
    internal static class UiText {
        private static readonly Dictionary<string,string> English = ReadCatalogue();
        /// <summary>
        /// The weak table compares string references rather than values, so equal strings are
        /// tracked separately and an entry vanishes once its string is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<string,Source> Sources = new ConditionalWeakTable<string,Source>();
        private static readonly ConditionalWeakTable<DependencyObject,List<Watch>> Observed = new ConditionalWeakTable<DependencyObject,List<Watch>>();
        private static readonly ConditionalWeakTable<Calendar,Source> CalendarCultures = new ConditionalWeakTable<Calendar,Source>();
        /// <summary>
        /// Held weakly so this refresh list keeps no watch alive; Select prunes dead entries as it
        /// walks the list.
        /// </summary>
        private static readonly List<WeakReference> Watches = new List<WeakReference>();
        private static readonly List<WeakReference> Windows = new List<WeakReference>();
        private static bool initialized;

        /// <summary>
        /// When true, the Loaded handler skips the element itself, so none of its properties are
        /// watched; Scan still visits its children.
        /// </summary>
        internal static readonly DependencyProperty PreserveProperty = DependencyProperty.RegisterAttached(
            "Preserve", typeof(bool), typeof(UiText), new PropertyMetadata(false));

        [DllImport("kernel32.dll")]
        private static extern ushort GetUserDefaultUILanguage();

        internal static string Preference { get; private set; }
        internal static CultureInfo Culture { get; private set; }
        internal static bool IsEnglish => Culture != null && Culture.Name == "en-US";
        internal static event Action Changed;

        private sealed class Source { internal string Key; }

        /// <summary>
        /// An explicit zh-CN or en-US wins; any other value, such as "system", follows the system
        /// language, so "zh-TW" gives zh-CN while "fr-FR" or null gives en-US.
        /// </summary>
        internal static string Resolve(string preference, string systemLanguage) =>
            preference == "zh-CN" || preference == "en-US" ? preference :
            (systemLanguage ?? "").StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh-CN" : "en-US";

        internal static string SystemLanguage {
            get {
                // If the Windows language id has no matching culture, GetCultureInfo throws and
                // the installed UI culture is used instead.
                try { return CultureInfo.GetCultureInfo(GetUserDefaultUILanguage()).Name; }
                catch { return CultureInfo.InstalledUICulture.Name; }
            }
        }

        internal static void Initialize() {
            if (initialized) return;
            initialized = true;
            Preference = "system";
            Culture = CultureInfo.GetCultureInfo(Resolve(Preference, SystemLanguage));
            CultureInfo.DefaultThreadCurrentUICulture = Culture;
            Thread.CurrentThread.CurrentUICulture = Culture;
            // handledEventsToo is true, so elements whose Loaded event was marked handled are
            // still processed.
            EventManager.RegisterClassHandler(
                typeof(FrameworkElement), FrameworkElement.LoadedEvent, new RoutedEventHandler(Loaded), true);
        }

        internal static void Select(string preference) {
            Initialize();
            if (preference != "system" && preference != "zh-CN" && preference != "en-US")
                throw new ArgumentException("Invalid UI language");
            var nextName = Resolve(preference, SystemLanguage);
            Preference = preference;
            // The preference is stored even when nothing changes visually, such as moving from
            // "system" on a Chinese system to "zh-CN".
            if (Culture.Name == nextName) return;

            var activeWindows = LanguageWindows();
            // Scanning while the old culture is still active attaches watches to elements not seen
            // yet, so the refresh loop below reaches them too.
            foreach (var window in activeWindows) Scan(window);
            Culture = CultureInfo.GetCultureInfo(nextName);
            CultureInfo.DefaultThreadCurrentUICulture = Culture;
            Thread.CurrentThread.CurrentUICulture = Culture;
            // Records dictionaries already filled so one shared dictionary is not installed twice.
            var installed = new HashSet<ResourceDictionary>();
            if (Application.Current != null) { Install(Application.Current.Resources); installed.Add(Application.Current.Resources); }
            foreach (var window in activeWindows) {
                window.Language = XmlLanguage.GetLanguage(nextName);
                if (installed.Add(window.Resources)) Install(window.Resources);
            }
            // Iterates over a copy because dead references are removed from the list inside the
            // loop.
            foreach (var reference in Watches.ToArray()) {
                if (reference.Target is Watch watch) watch.Update(); else Watches.Remove(reference);
            }
            var handler = Changed;
            if (handler != null) handler();
            foreach (var window in LanguageWindows()) Scan(window); // Apply values produced by observers once, outside event fan-out.
        }

        private static Window[] LanguageWindows() {
            // Combines tracked windows with the application's windows; Distinct drops windows that
            // appear in both.
            var result = Windows.Select(w => w.Target as Window).Where(w => w != null).ToList();
            if (Application.Current != null) result.AddRange(Application.Current.Windows.Cast<Window>());
            return result.Distinct().ToArray();
        }

        internal static void Track(Window window) {
            var weak = new WeakReference(window);
            Windows.Add(weak);
            window.Closed += (_, __) => Windows.Remove(weak);
            window.Loaded += (_, __) => Scan(window);
            window.ContentRendered += (_, __) => Scan(window);
            // The rescan is queued at Loaded priority so it runs after the input is handled and
            // any new visuals have been laid out.
            window.PreviewMouseDown += (_, __) => window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() => Scan(window)));
            window.PreviewKeyDown += (_, __) => {
                if (__.Key == System.Windows.Input.Key.Tab || __.Key == System.Windows.Input.Key.Return || __.Key == System.Windows.Input.Key.Down || __.Key == System.Windows.Input.Key.Up)
                    window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() => Scan(window)));
            };
        }

        // Visual changes such as page transitions have no generic dependency-property notification.
        internal static void Scan(DependencyObject root) {
            // The visual and logical trees overlap, so the visited set stops any element from
            // being processed or descended twice.
            var visited = new HashSet<DependencyObject>();
            Action<DependencyObject> walk = null;
            walk = item => {
                if (item == null || !visited.Add(item)) return;
                if (item is FrameworkElement) Loaded(item, null);
                if (item is Visual) for (var i = 0; i < VisualTreeHelper.GetChildrenCount(item); i++) walk(VisualTreeHelper.GetChild(item, i));
                foreach (var child in LogicalTreeHelper.GetChildren(item)) if (child is DependencyObject d) walk(d);
            };
            walk(root);
        }

        internal static void Install(ResourceDictionary resources) {
            Initialize();
            resources["UiTextCulture"] = XmlLanguage.GetLanguage(Culture.Name);
            foreach (var pair in English) resources[ResourceKey(pair.Key)] = T(pair.Key); // Dynamic resources make detached controls translate when attached.
        }

        /// <summary>
        /// The UTF-8 key is Base64-encoded with '+' changed to '_', '/' changed to '-' and padding
        /// dropped; for key "ab", bytes 61 62 encode as "YWI=", giving "UiText_YWI".
        /// </summary>
        internal static string ResourceKey(string key) =>
            "UiText_" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(key)).Replace('+', '_').Replace('/', '-').TrimEnd('=');

        internal static string T(string key) {
            if (key == null) return null;
            Initialize();
            if (!English.TryGetValue(key, out var value)) return key;
            // The copy gives each result its own identity, so its Sources entry cannot attach to
            // another string of equal value; a key missing from the catalogue comes back as the
            // same instance and is not tracked.
            var result = new string((IsEnglish ? value : key).ToCharArray());
            Sources.Add(result, new Source { Key = key });
            return result;
        }
        /// <summary>
        /// Formats with the current culture after translating, so numbers and dates in the
        /// placeholders follow the UI language.
        /// </summary>
        internal static string F(string key, params object[] values) => string.Format(Culture, T(key), values);

        internal static string DatePattern(string pattern) {
            Initialize();
            // Non-English cultures keep the pattern as written; in English only the listed
            // patterns are swapped and any other passes through unchanged.
            if (!IsEnglish) return pattern;
            switch (pattern) {
                case "yyyy年M月": return "MMMM yyyy";
                case "yyyy年M月d日": return "MMM d, yyyy";
                case "M月d日": return "MMM d";
                case "M月d日 dddd": return "MMM d, dddd";
                case "M月d日 ddd": return "MMM d, ddd";
                case "M月d日 HH:mm": return "MMM d HH:mm";
                case "yyyy年M月d日 dddd": return "dddd, MMMM d, yyyy";
                default: return pattern;
            }
        }

        internal static string Error(string value) {
            var translated = T(value);
            return IsEnglish && ReferenceEquals(translated, value) ? value : translated;
        }
        internal static TControl Preserve<TControl>(TControl element) where TControl : DependencyObject {
            element.SetValue(PreserveProperty, true); return element;
        }

        private static string Key(string value) {
            if (value == null) return null;
            Source source;
            if (Sources.TryGetValue(value, out source)) return source.Key;
            // A string that T did not produce counts as a key only if it is the interned instance
            // and is in the catalogue; this covers literals compiled into code but not equal text
            // built at runtime.
            return ReferenceEquals(string.IsInterned(value), value) && English.ContainsKey(value) ? value : null;
        }

        // The class handler catches controls before they are displayed.
        private static void Loaded(object sender, RoutedEventArgs e) {
            var element = sender as FrameworkElement;
            if (element == null || element.GetValue(PreserveProperty).Equals(true)) return;
            if (element is Window window) { window.Language = XmlLanguage.GetLanguage(Culture.Name); WatchProperty(window, Window.TitleProperty); }
            if (element is Calendar calendar) RefreshCalendarLanguage(calendar);
            if (element is TextBlock text) WatchProperty(text, TextBlock.TextProperty);
            if (element is AccessText accessText) WatchProperty(accessText, AccessText.TextProperty);
            // Item containers and windows are left out; a window's title is watched instead of its
            // content.
            if (element is ContentControl content && !(content is ComboBoxItem) && !(content is ListBoxItem) && !(content is Window))
                WatchProperty(content, ContentControl.ContentProperty);
            WatchProperty(element, FrameworkElement.ToolTipProperty);
            WatchProperty(element, AutomationProperties.NameProperty);
        }

        private static void RefreshCalendarLanguage(Calendar calendar) {
            var source = CalendarCultures.GetOrCreateValue(calendar);
            var language = calendar.Language.IetfLanguageTag;
            // The first sighting only records the language, and the template is rebuilt only on a
            // later change.
            if (source.Key == language) return;
            var changed = source.Key != null;
            source.Key = language;
            if (changed && calendar.Template != null) {
                var template = calendar.Template;
                // Clearing the template and restoring it forces the calendar to rebuild its visual
                // tree under the current language.
                calendar.SetCurrentValue(Control.TemplateProperty, null);
                calendar.SetCurrentValue(Control.TemplateProperty, template);
                calendar.ApplyTemplate();
            }
        }

        private sealed class Watch {
            internal DependencyObject Target; internal DependencyProperty Property; internal string Key; internal bool Changing;
            internal DependencyPropertyDescriptor Descriptor; internal EventHandler Handler;
            internal void Update() {
                // A null key means the value was not recognised as catalogue text, so the property
                // is left alone.
                if (Key == null) return;
                // Changing mutes this watch's own change handler while SetCurrentValue writes, so
                // Update does not re-key from its own output.
                Changing = true;
                try { Target.SetCurrentValue(Property, T(Key)); } finally { Changing = false; }
            }
        }

        // WPF change events do not report the previous value, so the new source value is the only direct identity.
        private static void WatchProperty(DependencyObject target, DependencyProperty property) {
            var watches = Observed.GetOrCreateValue(target);
            // Only one watch exists per element and property, so repeated Loaded events and scans
            // do nothing more.
            if (watches.Any(existing => existing.Property == property)) return;
            var watch = new Watch { Target = target, Property = property, Key = Key(target.GetValue(property) as string) };
            watch.Descriptor = DependencyPropertyDescriptor.FromProperty(property, target.GetType());
            if (watch.Descriptor == null) return;
            watch.Handler = (_, __) => {
                if (watch.Changing) return;
                // An outside assignment re-derives the key from the new value; a T result or
                // catalogue literal is retranslated at once, while any other text makes the key
                // null and stays as set.
                watch.Key = Key(target.GetValue(property) as string);
                watch.Update();
            };
            watch.Descriptor.AddValueChanged(target, watch.Handler);
            watches.Add(watch);
            Watches.Add(new WeakReference(watch));
            // Translates at once, so a key captured while another culture was active shows in the
            // current one.
            watch.Update();
            // Unloading detaches the handler and drops the watch, so a later Loaded builds a fresh
            // watch from the value current then; the null key turns any pending Update into a
            // no-op.
            if (target is FrameworkElement element) element.Unloaded += (_, __) => {
                watch.Descriptor.RemoveValueChanged(target, watch.Handler);
                watches.Remove(watch);
                watch.Key = null;
            };
        }

        private static Dictionary<string,string> ReadCatalogue() {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("UiText.en.json")) {
                // Without the embedded resource the catalogue is empty, so T hands back every key
                // unchanged.
                if (stream == null) return new Dictionary<string,string>();
                using (var reader = new StreamReader(stream))
                    return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }.Deserialize<Dictionary<string,string>>(reader.ReadToEnd());
            }
        }
    }
}
