using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Misavex.Cloud;

namespace Misavex {
    /// <summary>
    /// Where this copy of the cloud program stands on the desktop: its identity (which names the
    /// single-instance mutex, the pipe, the URL scheme doto-&lt;identity&gt; and the notification
    /// AppUserModelID Doto.Desktop.&lt;identity&gt;), its version, and the per-user registration that
    /// NotificationRegistration writes and Unregister removes.
    /// </summary>
    internal static class DesktopInstallation {
        /// <summary>
        /// The release file beside the executable (a DesktopReleaseIdentity) names the identity
        /// that every installed copy of one release shares.
        /// </summary>
        internal const string ReleaseFile = "FlowySpace.release.json";
        static string identity;
        internal static string Identity { get { return identity ?? (identity = ReadIdentity(AppDomain.CurrentDomain.BaseDirectory)); } }
        internal static string ExecutablePath {
            get { Assembly entry = Assembly.GetEntryAssembly(); return entry != null ? entry.Location : Process.GetCurrentProcess().MainModule.FileName; }
        }
        /// <summary>
        /// Letters and digits only, at most 32, because the identity goes into kernel object
        /// names and a URL scheme.
        /// </summary>
        internal static bool ValidIdentity(string value) { return !string.IsNullOrEmpty(value) && value.Length <= 32 && value.All(c => c < 128 && char.IsLetterOrDigit(c)); }
        internal static string ReadIdentity(string directory) {
            string path = Path.Combine(directory, ReleaseFile);
            try {
                if (File.Exists(path)) {
                    var release = Json.Read<DesktopReleaseIdentity>(File.ReadAllText(path, Encoding.UTF8));
                    if (release != null && release.schema == 1 && release.product == "FlowySpace" && ValidIdentity(release.identity)) return release.identity;
                }
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException) { }
            // A copy without a valid release file gets an identity from its own folder, so copies
            // in different folders never share an instance or a registration.
            using (var sha = SHA256.Create()) {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(directory).TrimEnd('\\', '/').ToLowerInvariant()));
                return "L" + BitConverter.ToString(hash, 0, 8).Replace("-", "");
            }
        }
        /// <summary>
        /// The file version of the running executable; the assembly version when the file has
        /// none.
        /// </summary>
        internal static Version ReadExecutableVersion() {
            Version version;
            try {
                var info = FileVersionInfo.GetVersionInfo(ExecutablePath);
                if (Version.TryParse(info.FileVersion, out version)) return version;
            } catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is NotSupportedException) { }
            return typeof(DesktopInstallation).Assembly.GetName().Version;
        }
        internal static string SchemeKey { get { return @"Software\Classes\doto-" + Identity.ToLowerInvariant(); } }
        internal static string NotificationKey { get { return @"Software\Classes\AppUserModelId\Doto.Desktop." + Identity; } }
        /// <summary>
        /// The uninstaller runs the program with --unregister-desktop: the URL scheme and the
        /// notification identity of this installation are removed for the current user. Returns
        /// 0, or 1 when a key could not be removed.
        /// </summary>
        internal static int Unregister() {
            int code = 0;
            foreach (string key in new[] { SchemeKey, NotificationKey }) {
                try { Registry.CurrentUser.DeleteSubKeyTree(key, false); }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is IOException) { code = 1; }
            }
            return code;
        }
        /// <summary>
        /// The executable that the URL scheme of this identity opens, or null when none is
        /// registered.
        /// </summary>
        internal static string RegisteredExecutable() {
            using (RegistryKey command = Registry.CurrentUser.OpenSubKey(SchemeKey + @"\shell\open\command")) {
                string value = command == null ? null : command.GetValue(null) as string;
                if (string.IsNullOrEmpty(value) || value[0] != '"') return null;
                int end = value.IndexOf('"', 1);
                return end > 1 ? value.Substring(1, end - 1) : null;
            }
        }
        /// <summary>
        /// A copy started outside the installed folder hands its arguments to the installed copy,
        /// provided that copy exists and is not older than this one. Returns true when the
        /// installed copy was started.
        /// </summary>
        internal static bool ForwardToInstalled(string[] args) {
            string installed = RegisteredExecutable(), current = Path.GetFullPath(ExecutablePath);
            if (installed == null || !File.Exists(installed)) return false;
            installed = Path.GetFullPath(installed);
            if (string.Equals(Path.GetDirectoryName(installed), Path.GetDirectoryName(current), StringComparison.OrdinalIgnoreCase)) return false;
            Version installedVersion;
            if (!Version.TryParse(FileVersionInfo.GetVersionInfo(installed).FileVersion, out installedVersion) || installedVersion < ReadExecutableVersion()) return false;
            string arguments = string.Join(" ", args.Select(Quote));
            using (var started = Process.Start(new ProcessStartInfo(installed, arguments) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(installed) }))
                return started != null;
        }
        /// <summary>
        /// Quotes one argument by the Windows command-line rules: backslashes before a quote are
        /// doubled and the quote is escaped.
        /// </summary>
        internal static string Quote(string argument) {
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return argument;
            var text = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in argument) {
                if (c == '\\') { slashes++; continue; }
                text.Append('\\', c == '"' ? slashes * 2 + 1 : slashes); slashes = 0; text.Append(c);
            }
            text.Append('\\', slashes * 2).Append('"');
            return text.ToString();
        }
    }
    /// <summary>
    /// Registers this installation for the current user: the AppUserModelID that toasts are shown
    /// under, and the URL scheme that toast and protocol activations start the program with.
    /// </summary>
    internal static class NotificationRegistration {
        internal static void Ensure(string appUserModelId, string identity) {
            string executable = DesktopInstallation.ExecutablePath;
            using (RegistryKey id = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + appUserModelId)) {
                id.SetValue("DisplayName", "FlowySpace");
                id.SetValue("IconUri", executable);
            }
            using (RegistryKey scheme = Registry.CurrentUser.CreateSubKey(@"Software\Classes\doto-" + identity.ToLowerInvariant())) {
                scheme.SetValue(null, "URL:FlowySpace");
                scheme.SetValue("URL Protocol", "");
                using (RegistryKey command = scheme.CreateSubKey(@"shell\open\command")) command.SetValue(null, "\"" + executable + "\" \"%1\"");
            }
        }
    }
}
