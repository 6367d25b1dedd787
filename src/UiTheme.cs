/*
 * Holds the app-wide light or dark mode, which is persisted as a single word in a text file.
 * Shared brushes are handed out per colour key, and each brush's Color is one-way bound to a Paint
 * that returns its Light or Dark colour depending on IsDark. Apply flips IsDark, refreshes every
 * Paint so all bound brushes recolour, then raises Changed. Windows registered through TrackWindow
 * subscribe to Changed to restyle their native frames. Initialize runs lazily from Select and
 * Install, so the preference is loaded before the first mode change or resource install.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.IO;

namespace Misavex {
    internal static class UiTheme {
        /// <summary>
        /// paints and brushes share keys: each key maps to one Paint and the brush bound to it.
        /// </summary>
        private static readonly Dictionary<string, Paint> paints = new Dictionary<string, Paint>();
        private static readonly Dictionary<string, SolidColorBrush> brushes = new Dictionary<string, SolidColorBrush>();
        /// <summary>
        /// Prevents a window from being subscribed twice.
        /// </summary>
        private static readonly HashSet<Window> framedWindows = new HashSet<Window>();
        private static bool initialized;
        private static string preferencePath;
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
        internal static bool IsDark { get; private set; }
        internal static event Action Changed;
        /// <summary>
        /// The frame is updated at once, again on SourceInitialized for windows that had no handle
        /// yet, and on every mode change. Closing the window detaches it from the static Changed
        /// event so it can be collected.
        /// </summary>
        internal static void TrackWindow(Window window) {
            if (!framedWindows.Add(window)) return;
            UiText.Track(window);
            Action update = delegate { UpdateFrame(window); };
            EventHandler ready = delegate { update(); };
            window.SourceInitialized += ready;
            Changed += update;
            window.Closed += delegate {
                Changed -= update;
                window.SourceInitialized -= ready;
                framedWindows.Remove(window);
            };
            update();
        }
        private static void UpdateFrame(Window window) {
            IntPtr handle = new WindowInteropHelper(window).Handle;
            // Borderless windows and windows without a native handle yet are skipped.
            if (handle == IntPtr.Zero || window.WindowStyle == WindowStyle.None) return;
            try {
                int useDark = IsDark ? 1 : 0;
                DwmSetWindowAttribute(handle, 20, ref useDark, sizeof(int));
                int caption = IsDark ? 0x2E2622 : -1;
                int text = IsDark ? 0xF4EBE6 : -1;
                DwmSetWindowAttribute(handle, 35, ref caption, sizeof(int));
                DwmSetWindowAttribute(handle, 36, ref text, sizeof(int));
            } catch (DllNotFoundException) {}
            catch (EntryPointNotFoundException) {}
        }

        /// <summary>
        /// A repeat call only reloads when a path is given, which lets a caller point the
        /// preference at another file.
        /// </summary>
        internal static void Initialize(string path = null) {
            if (initialized && path == null) return;
            preferencePath = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Doto", "appearance-mode.txt");
            bool dark = false;
            // Only the trimmed text "dark" selects dark mode. A missing file, other content or a
            // read error all mean light.
            try { dark = File.Exists(preferencePath) && File.ReadAllText(preferencePath).Trim() == "dark"; }
            catch (IOException) {}
            catch (UnauthorizedAccessException) {}
            initialized = true;
            Apply(dark);
        }

        /// <summary>
        /// Returns true without writing when the mode is already the one asked for. The file is
        /// written before Apply, so a failed save leaves IsDark unchanged and reports the error
        /// instead.
        /// </summary>
        internal static bool Select(bool dark, out string error) {
            Initialize();
            error = null;
            if (dark == IsDark) return true;
            string temp = null;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(preferencePath));
                // The mode is written to a uniquely named temp file and then swapped in with
                // Replace or Move, so the preference file never holds a partial write.
                temp = preferencePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temp, dark ? "dark" : "light");
                if (File.Exists(preferencePath)) File.Replace(temp, preferencePath, null);
                else File.Move(temp, preferencePath);
                // Clearing temp after the swap stops the finally block from deleting the file that
                // was just moved.
                temp = null;
                Apply(dark);
                return true;
            } catch (IOException) {
                error = UiText.T("显示模式未能保存，请检查本机目录权限后重试。");
                return false;
            } catch (UnauthorizedAccessException) {
                error = UiText.T("显示模式未能保存，请检查本机目录权限后重试。");
                return false;
            } finally {
                if (temp != null) {
                    try { File.Delete(temp); } catch (IOException) {} catch (UnauthorizedAccessException) {}
                }
            }
        }

        private static void Apply(bool dark) {
            // IsDark must be set before Refresh, because each Paint reads it when its bindings
            // re-query Value.
            IsDark = dark;
            foreach (Paint paint in paints.Values) paint.Refresh();
            if (Changed != null) Changed();
        }

        internal static Brush Brush(string value) {
            Color light = (Color)ColorConverter.ConvertFromString(value);
            // Color.ToString gives #AARRGGBB, and an opaque FF alpha is dropped. For example,
            // "#3467e8" and "#FF3467E8" both become "#3467E8" and share one brush.
            string key = light.ToString().ToUpperInvariant();
            if (key.StartsWith("#FF")) key = "#" + key.Substring(3);
            return PaintBrush(key, light, DarkColor(key, light));
        }
        private static SolidColorBrush PaintBrush(string key, Color light, Color dark) {
            SolidColorBrush brush;
            // The first request for a key fixes its colours; a later call with the same key
            // returns the cached brush and ignores the new colours.
            if (brushes.TryGetValue(key, out brush)) return brush;
            Paint paint = new Paint { Light = light, Dark = dark };
            brush = new SolidColorBrush();
            BindingOperations.SetBinding(brush, SolidColorBrush.ColorProperty, new Binding("Value") { Source = paint, Mode = BindingMode.OneWay });
            paints.Add(key, paint);
            brushes.Add(key, brush);
            return brush;
        }
        /// <summary>
        /// Role brushes are keyed by a name, not a hex value, so they stay apart from brushes made
        /// by Brush for the same light colour.
        /// </summary>
        private static Brush Role(string key, string light, string dark) { return PaintBrush(key, (Color)ColorConverter.ConvertFromString(light), (Color)ColorConverter.ConvertFromString(dark)); }
        internal static Brush Chrome { get { return Role("chrome", "#FFFFFF", "#191B20"); } }
        internal static Brush Navigation { get { return Role("navigation", "#FFFFFF", "#1D2026"); } }
        internal static Brush DetailSurface { get { return Role("detail-surface", "#FFFFFF", "#17191E"); } }
        internal static Brush DetailGroupSurface { get { return Role("detail-group-surface", "#F5F7FB", "#22262E"); } }
        internal static Brush AccentInk { get { return Role("accent-ink", "#3467E8", "#8FB1FF"); } }
        internal static Brush CalendarMeetingInk { get { return Role("calendar-meeting-ink", "#7050AD", "#C7AFE9"); } }
        internal static Brush CalendarMeetingSurface { get { return Role("calendar-meeting-surface", "#F0EBFA", "#342C47"); } }

        /// <summary>
        /// The same brush is returned in both modes.
        /// </summary>
        internal static Brush OnAccent { get { return Brushes.White; } }

        /// <summary>
        /// Registers a themed brush as "Doto" plus the hex value for each listed colour, along with
        /// the named role brushes, so the resources follow mode changes.
        /// </summary>
        internal static void Install(ResourceDictionary resources) {
            Initialize();
            const string KnownColors = "000000 173B91 233047 2457CC 253650 27815A 3467E8 35435A 5276BB 53627A 566781 596B86 60718E 65748C 6C7A91 708090 728097 738197 7392E6 7A879A 7B879A 7B879B 7D5721 7D899B 7D8A9E 7F8C9E 8199BF 8490A3 8590A3 8691A3 8793A6 8893A4 8A96A8 8B96A7 8B97AA 91ACF2 94A0B1 97A1AF 9BB3E9 A56712 A5AFBD A72317 ADBFE2 ADC6FF AEBBD0 B22222 B3BFD1 B77822 BB3746 C0444F C13C3C C42B1C C5CCD7 C88328 D4DDEA DCE3EE DCE4F1 DDE4F0 DDE7FB DEE4EE E1E7F0 E2E7F0 E2E8F1 E2E8F2 E4E8EE E5EAF2 E6EBF2 E7EDF7 E7EEFF E8EDF6 E8EFFF E9EFFC E9EFFF EDF2FF EDF3FF EEF2F8 EEF2F9 EEF2FF EEF3FF EFF3FB F0F3F8 F1F5FF F3F7FF F4F6FA F5F7FB F7F9FD FAFBFE FFF0F0 FFF4DF FFF7E7 FFFFFF";
            foreach (string hex in KnownColors.Split(' ')) resources["Doto" + hex] = Brush("#" + hex);
            resources["DotoOnAccent"] = OnAccent;
            resources["DotoChrome"] = Chrome;
            resources["DotoNavigation"] = Navigation;
            resources["DotoAccentInk"] = AccentInk;
        }

        private static Color DarkColor(string key, Color original) {
            // Strips the alpha from a non-opaque key so it matches the same table as an opaque
            // one.
            string hex = key.Length == 9 ? "#" + key.Substring(3) : key;
            string replacement = null;
            switch (hex) {
                case "#FFFFFF": replacement = "#22262E"; break;
                case "#F4F6FA": replacement = "#17191E"; break;
                case "#000000": case "#233047": case "#253650": case "#35435A": replacement = "#E6EBF4"; break;
                case "#173B91": case "#2457CC": case "#5276BB": case "#7392E6": replacement = "#8FB1FF"; break;
                case "#27815A": replacement = "#76CEA7"; break;
                case "#7050AD": replacement = "#C7AFE9"; break;
                case "#7D5721": case "#A56712": case "#B77822": case "#C88328": replacement = "#F0BD6B"; break;
                case "#B22222": case "#BB3746": case "#C0444F": case "#C13C3C": replacement = "#FF929A"; break;
                case "#FFF0F0": replacement = "#3A242A"; break;
                case "#FFF4DF": case "#FFF7E7": replacement = "#3A3021"; break;
                case "#91ACF2": case "#9BB3E9": case "#ADC6FF": case "#ADBFE2": case "#8199BF": replacement = "#5B76A4"; break;
                case "#AEBBD0": case "#B3BFD1": case "#D4DDEA": case "#DCE3EE": case "#DCE4F1": case "#DDE4F0": case "#DEE4EE": case "#E1E7F0": case "#E2E7F0": case "#E2E8F1": case "#E2E8F2": case "#E4E8EE": case "#E5EAF2": case "#E6EBF2": replacement = "#3A414E"; break;
                case "#DDE7FB": case "#E7EEFF": case "#E8EFFF": case "#E9EFFC": case "#E9EFFF": case "#EDF2FF": case "#EDF3FF": case "#EEF2FF": case "#F1F5FF": replacement = "#263A59"; break;
                case "#EEF3FF": replacement = "#243044"; break;
                case "#E7EDF7": case "#E8EDF6": case "#EEF2F8": case "#EEF2F9": case "#EFF3FB": case "#F0F3F8": case "#F3F7FF": case "#F5F7FB": case "#F7F9FD": case "#FAFBFE": replacement = "#252A34"; break;
                default:
                    // Colours not in the table whose channels all fall in the given mid ranges map
                    // to one shared replacement, with #3467E8 left out. For example, #708090 has R
                    // 112, G 128 and B 144, so it is replaced.
                    if (original.R >= 80 && original.R <= 200 && original.G >= 90 && original.G <= 210 && original.B >= 110 && original.B <= 225 && hex != "#3467E8") replacement = "#A3ADBF";
                    break;
            }
            if (replacement == null) return original;
            Color r = (Color)ColorConverter.ConvertFromString(replacement);
            // The original alpha is kept, so a translucent light colour stays translucent in dark
            // mode.
            return Color.FromArgb(original.A, r.R, r.G, r.B);
        }

        /// <summary>
        /// Acts as the binding source for one brush. Value switches between the two colours on
        /// IsDark, and Refresh makes the bindings read it again.
        /// </summary>
        private sealed class Paint : INotifyPropertyChanged {
            internal Color Light;
            internal Color Dark;
            public Color Value { get { return IsDark ? Dark : Light; } }
            public event PropertyChangedEventHandler PropertyChanged;
            internal void Refresh() { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Value")); }
        }
    }
}
