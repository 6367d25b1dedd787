/*
 * Plays an animated 32-DIP character from PNG frames stored in an embedded zip. MiloFrames reads
 * and checks the manifest once, decodes frozen bitmaps, keeps still frames for good and keeps full
 * sequences in a three-entry least-recently-used cache keyed by state and theme. On each state or
 * theme change, MiloCharacter shows the still frame at once, sometimes with a cross-fade, and
 * loads the full sequence on a worker thread; a generation counter drops results that arrive after
 * a newer load. Playback picks frames from a stopwatch on each timer tick, and it stops while the
 * control or its window is hidden or minimized, or while animation is turned off. One-shot states
 * raise Finished once per change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Misavex
{
    /// <summary>
    /// Filled from manifest.json; ReadManifest rejects any manifest whose frame size is not 128,
    /// whose display size is not 32, whose fps is not 20, or which does not hold exactly nine
    /// states.
    /// </summary>
    sealed class MiloManifest
    {
        public int version;
        public int displayDip;
        public int frameSize;
        public int fps;
        public string[] themes;
        public Dictionary<string, MiloFrameSpec> states;
    }
    static class MiloFrames
    {
        /// <summary>
        /// One lock guards cache, lru and stills together.
        /// </summary>
        static readonly object gate = new object();
        static readonly Dictionary<string, BitmapSource[]> cache = new Dictionary<string, BitmapSource[]>();
        /// <summary>
        /// Keys run oldest first; the last node is the most recently used sequence.
        /// </summary>
        static readonly LinkedList<string> lru = new LinkedList<string>();
        static readonly Dictionary<string, BitmapSource> stills = new Dictionary<string, BitmapSource>();
        /// <summary>
        /// Read once, when the type is first used; if ReadManifest throws, every later use of
        /// MiloFrames fails with a TypeInitializationException.
        /// </summary>
        internal static readonly MiloManifest Manifest = ReadManifest();
        static Stream Open()
        {
            // Each call returns a new stream, and the caller disposes it along with its archive.
            Stream s = typeof(MiloFrames).Assembly.GetManifestResourceStream("Milo.frames.zip");
            if (s == null) throw new InvalidDataException("Missing Milo frames");
            return s;
        }
        static MiloManifest ReadManifest()
        {
            using (Stream s = Open())
            using (ZipArchive z = new ZipArchive(s, ZipArchiveMode.Read))
            using (StreamReader reader = new StreamReader(z.GetEntry("manifest.json").Open()))
            {
                MiloManifest m = new JavaScriptSerializer().Deserialize<MiloManifest>(reader.ReadToEnd());
                if (m == null || m.frameSize != 128 || m.displayDip != 32 || m.fps != 20 || m.states == null || m.states.Count != 9)
                    throw new InvalidDataException("Invalid Milo manifest");
                return m;
            }
        }
        internal static MiloFrameSpec Spec(string state)
        {
            MiloFrameSpec s;
            if (!Manifest.states.TryGetValue(state, out s)) throw new ArgumentException("Unknown Milo state");
            return s;
        }
        /// <summary>
        /// For example, Entry("idle", true, 7) gives "frames/dark/idle/007.png".
        /// </summary>
        static string Entry(string state, bool dark, int frame)
        {
            return "frames/" + (dark ? "dark" : "light") + "/" + state + "/" + frame.ToString("000") + ".png";
        }
        static BitmapSource Decode(ZipArchive zip, string name)
        {
            ZipArchiveEntry entry = zip.GetEntry(name);
            if (entry == null) throw new InvalidDataException("Missing Milo frame");
            using (Stream input = entry.Open())
            using (MemoryStream memory = new MemoryStream())
            {
                // The entry is copied into memory and decoded with OnLoad, then frozen, so the
                // bitmap does not depend on the zip stream and can be handed from a worker thread
                // to the UI thread.
                input.CopyTo(memory);
                memory.Position = 0;
                BitmapFrame f = new PngBitmapDecoder(memory, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                f.Freeze();
                return f;
            }
        }
        /// <summary>
        /// The key is the full entry path, and decoding happens inside the lock, so callers racing
        /// for the same still decode it only once.
        /// </summary>
        internal static BitmapSource Still(string state, bool dark)
        {
            string key = Entry(state, dark, Spec(state).staticFrame);
            lock (gate)
            {
                BitmapSource cached;
                if (stills.TryGetValue(key, out cached)) return cached;
                using (Stream s = Open()) using (ZipArchive z = new ZipArchive(s, ZipArchiveMode.Read)) cached = Decode(z, key);
                stills[key] = cached;
                return cached;
            }
        }
        /// <summary>
        /// The lock is held only around cache lookups and updates, and decoding happens outside it,
        /// so two threads that miss on the same key can both decode; the later write wins.
        /// </summary>
        internal static BitmapSource[] Load(string state, bool dark)
        {
            string key = state + (dark ? "/dark" : "/light");
            lock (gate)
            {
                BitmapSource[] hit;
                if (cache.TryGetValue(key, out hit)) { lru.Remove(key); lru.AddLast(key); return hit; }
            }
            MiloFrameSpec spec = Spec(state);
            BitmapSource[] frames = new BitmapSource[spec.count];
            using (Stream s = Open()) using (ZipArchive z = new ZipArchive(s, ZipArchiveMode.Read))
                for (int i = 0; i < frames.Length; i++) frames[i] = Decode(z, Entry(state, dark, i));
            lock (gate)
            {
                cache[key] = frames; lru.Remove(key); lru.AddLast(key);
                // Keeps at most three sequences; with a, b and c cached and d loaded, the first
                // node (a) is evicted.
                while (lru.Count > 3) { cache.Remove(lru.First.Value); lru.RemoveFirst(); }
            }
            return frames;
        }
        /// <summary>
        /// Counts full sequences only; stills are not included.
        /// </summary>
        internal static int CachedSequences { get { lock (gate) return cache.Count; } }
    }
    sealed class MiloCharacter : Grid
    {
        readonly Image front = new Image { Stretch = Stretch.Uniform };
        readonly Image back = new Image { Stretch = Stretch.Uniform, Opacity = 0 };
        /// <summary>
        /// A 50 ms interval is 20 ticks a second, which matches the fps that the manifest must
        /// declare.
        /// </summary>
        readonly DispatcherTimer timer;
        readonly Stopwatch elapsed = new Stopwatch();
        /// <summary>
        /// frames is null while a sequence is loading or after a load has failed; owner is set on
        /// Loaded and cleared on Unloaded.
        /// </summary>
        BitmapSource[] frames; Window owner;
        internal string StateName { get; private set; }
        internal int FrameIndex { get; private set; }
        internal int Starts { get; private set; } internal string LoadError { get; private set; }
        internal int Loads { get; private set; } internal int Unloads { get; private set; }
        internal int PlaybackStarts { get; private set; } internal int PlaybackTicks { get; private set; }
        internal long ElapsedMilliseconds { get { return elapsed.ElapsedMilliseconds; } }
        /// <summary>
        /// generation goes up on every LoadState; terminalNotified allows only one Finished per
        /// state change.
        /// </summary>
        int generation; bool terminalNotified; internal bool IsPlaying { get { return timer.IsEnabled; } }
        internal bool IsTransitioning { get { return front.HasAnimatedProperties || back.HasAnimatedProperties; } }
        internal bool SequenceReady { get { return frames != null; } }
        internal BitmapSource DisplayedFrame { get { return front.Source as BitmapSource; } }
        bool themeDark; internal event Action<string,string> Finished; internal event Action<string,string> StateChanged; // state, identity
        /// <summary>
        /// Runs on a worker thread; it defaults to MiloFrames.Load.
        /// </summary>
        readonly Func<string, bool, BitmapSource[]> sequenceLoader;
        string identity = ""; string displayName = "Milo";
        bool presentation = true; bool? motionOverride;
        internal bool? MotionOverride { get { return motionOverride; } set { motionOverride = value; RefreshPlayback(false); } }
        internal bool PresentationEnabled { get { return presentation; } set { if (presentation == value) return; presentation = value; RefreshPlayback(false); } }
        /// <summary>
        /// When the override is null, the system's ClientAreaAnimation setting decides.
        /// </summary>
        bool Motion { get { return motionOverride ?? SystemParameters.ClientAreaAnimation; } }
        bool VisibleNow { get { return presentation && IsLoaded && IsVisible && owner != null && owner.IsVisible && owner.WindowState != WindowState.Minimized; } }
        internal MiloCharacter(Func<string, bool, BitmapSource[]> loader = null)
        {
            sequenceLoader = loader ?? MiloFrames.Load;
            Width = 32; Height = 32; HorizontalAlignment = HorizontalAlignment.Left; VerticalAlignment = VerticalAlignment.Top; Focusable = false; ClipToBounds = true;
            Children.Add(back); Children.Add(front);
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
            timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(50) };
            timer.Tick += (s, e) => Advance();
            Loaded += delegate
            {
                Loads++;
                owner = Window.GetWindow(this);
                // Window and static event handlers are added on Loaded and removed on Unloaded, so
                // repeated load and unload keep them paired, and the static events do not keep an
                // unloaded control alive.
                if (owner != null) { owner.StateChanged += OwnerChanged; owner.IsVisibleChanged += OwnerVisible; }
                UiTheme.Changed += ThemeChanged; UiText.Changed += UpdateLabel; SystemParameters.StaticPropertyChanged += SystemChanged; RefreshPlayback(false);
            };
            Unloaded += delegate { Unloads++; Stop(); if (owner != null) { owner.StateChanged -= OwnerChanged; owner.IsVisibleChanged -= OwnerVisible; } owner = null; UiTheme.Changed -= ThemeChanged; UiText.Changed -= UpdateLabel; SystemParameters.StaticPropertyChanged -= SystemChanged; };
            IsVisibleChanged += delegate { RefreshPlayback(false); };
            // Before Loaded, VisibleNow is false, so this first load never fades.
            StateName = "idle"; themeDark = UiTheme.IsDark; LoadState(false);
        }
        internal void Caption(string name) { displayName = name; UpdateLabel(); }
        void UpdateLabel()
        {
            // Spec throws for an unknown state.
            string l = UiText.T(MiloFrames.Spec(StateName).label);
            ToolTip = displayName + " · " + l;
            System.Windows.Automation.AutomationProperties.SetName(this, displayName + " · " + l);
            System.Windows.Automation.AutomationProperties.SetItemStatus(this, l);
        }
        void OwnerChanged(object sender, EventArgs e) { RefreshPlayback(false); }
        void OwnerVisible(object sender, DependencyPropertyChangedEventArgs e) { RefreshPlayback(false); }
        /// <summary>
        /// The refresh is queued to the control's dispatcher rather than run inside the handler.
        /// </summary>
        void SystemChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) { if (e.PropertyName == "ClientAreaAnimation") Dispatcher.BeginInvoke(new Action(delegate { RefreshPlayback(false); })); }
        /// <summary>
        /// Reloads the current state without a fade; FrameIndex and terminalNotified are kept.
        /// </summary>
        void ThemeChanged() { themeDark = UiTheme.IsDark; LoadState(false); }
        internal void SetState(string state, string key)
        {
            // Throws ArgumentException for an unknown state before any field changes.
            MiloFrames.Spec(state);
            // The same state and key cause no reload; passing true leaves a running timer and its
            // stopwatch as they are.
            if (state == StateName && key == identity) { RefreshPlayback(true); return; }
            StateName = state; identity = key; FrameIndex = 0; terminalNotified = false; Starts++; LoadState(true);
            Action<string, string> changed = StateChanged; if (changed != null) changed(state, key);
        }
        async void LoadState(bool fade)
        {
            // Captured so that a completion from an older call can tell that a newer load has
            // started.
            int expected = ++generation;
            // Clearing frames and stopping at once keeps timer ticks from showing the previous
            // state's sequence.
            frames = null; Stop(); LoadError = null;
            // State and theme are copied so that the worker loads what was current when this call
            // began.
            string state = StateName; bool dark = themeDark;
            BitmapSource[] loaded = null;
            // Show the state's still frame at once and decode the full sequence off the UI thread.
            try
            {
                BitmapSource still = MiloFrames.Still(state, dark);
                Show(still, fade && VisibleNow && Motion);
                UpdateLabel();
                // With ConfigureAwait(false), the code that follows may run off the UI thread, so
                // the results are passed back through BeginInvoke.
                loaded = await Task.Run(() => sequenceLoader(state, dark)).ConfigureAwait(false);
            }
            catch { }
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
            Dispatcher.BeginInvoke(new Action(delegate
            {
                if (expected != generation) return;
                if (loaded == null)
                {
                    LoadError = "Milo animation is unavailable";
                    // The brand mark is a fallback only when no frame has been shown yet.
                    if (front.Source == null) front.Source = ProductBrand.Source("mark", UiTheme.IsDark);
                    UpdateLabel();
                    return;
                }
                frames = loaded;
                RefreshPlayback(false);
            }));
        }
        void Show(BitmapSource image, bool fade)
        {
            ImageSource prior = front.Source;
            // Removing animations first lets the direct Opacity values take effect; otherwise a
            // held animation value would override them.
            front.BeginAnimation(Image.OpacityProperty, null); back.BeginAnimation(Image.OpacityProperty, null);
            front.Opacity = 1; back.Opacity = 0;
            // A cross-fade happens only when a different image was already showing: the old image
            // fades out on back while the new one fades in on front, over 160 ms.
            if (fade && prior != null && !ReferenceEquals(prior, image))
            {
                back.Source = prior; back.Opacity = 1; front.Opacity = 0; front.Source = image;
                TimeSpan duration = TimeSpan.FromMilliseconds(160);
                CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                front.BeginAnimation(Image.OpacityProperty, new DoubleAnimation(0, 1, duration) { EasingFunction = ease });
                back.BeginAnimation(Image.OpacityProperty, new DoubleAnimation(1, 0, duration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }
            else { front.Source = image; back.Source = null; }
        }
        void Stop()
        {
            timer.Stop(); elapsed.Reset();
            // Also cancels any cross-fade and drops the old image from back.
            front.BeginAnimation(Image.OpacityProperty, null); back.BeginAnimation(Image.OpacityProperty, null);
            front.Opacity = 1; back.Opacity = 0; back.Source = null;
        }
        // When hidden or with motion off, playback stops on a fixed pose: the state's
        // static frame, or the last frame of a one-shot state while motion is on.
        // The frame index is derived from elapsed time, so missed ticks are skipped.
        void RefreshPlayback(bool keepRunning)
        {
            if (!VisibleNow || !Motion)
            {
                Stop();
                MiloFrameSpec s = MiloFrames.Spec(StateName);
                // With motion off, the static frame is used; when hidden with motion on, a
                // one-shot state with 12 frames rests on index 11.
                FrameIndex = !Motion || s.loop ? s.staticFrame : Math.Max(0, s.count - 1);
                // Math.Min keeps a static frame past the end of the sequence inside the array.
                if (frames != null) front.Source = frames[Math.Min(FrameIndex, frames.Length - 1)];
                // One-shot states other than "offline" still raise Finished when they are not
                // animated.
                if (!s.loop && StateName != "offline") NotifyFinished();
                return;
            }
            if (keepRunning && timer.IsEnabled) return;
            MiloFrameSpec spec = MiloFrames.Spec(StateName);
            // Sequences with one frame or none never start the timer, and the still frame stays
            // shown.
            if (frames == null || frames.Length <= 1) return;
            // A one-shot state that has already finished stays on its last frame instead of
            // playing again.
            if (terminalNotified && !spec.loop) { front.Source = frames[frames.Length - 1]; FrameIndex = frames.Length - 1; return; }
            if (timer.IsEnabled) return;
            elapsed.Restart(); PlaybackStarts++; timer.Start();
        }
        void Advance()
        {
            if (!VisibleNow || !Motion) { RefreshPlayback(false); return; }
            if (frames == null) return; MiloFrameSpec spec = MiloFrames.Spec(StateName);
            // Example: frameDurationMs 50 and 730 ms elapsed gives 14; a looping 12-frame state
            // shows index 2, and a one-shot shows min(14, 11) = 11.
            int index = (int)(elapsed.ElapsedMilliseconds / spec.frameDurationMs);
            if (spec.loop) index %= frames.Length; else index = Math.Min(index, frames.Length - 1);
            FrameIndex = index; PlaybackTicks++; front.Source = frames[index];
            // A one-shot ends once elapsed time reaches frames × duration, for example 12 × 50 =
            // 600 ms.
            if (!spec.loop && elapsed.ElapsedMilliseconds >= frames.Length * spec.frameDurationMs) { timer.Stop(); elapsed.Reset(); NotifyFinished(); }
        }
        void NotifyFinished()
        {
            if (terminalNotified) return; terminalNotified = true;
            string state = StateName, id = identity;
            // Raised asynchronously, and only if state and identity are still the same when the
            // queued call runs.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                if (StateName == state && identity == id) { Action<string,string> handler = Finished; if (handler != null) handler(state, id); }
            }));
        }
    }
}
