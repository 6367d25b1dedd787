using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows;
using Microsoft.Toolkit.Uwp.Notifications;
using Misavex.Cloud;
// Kept out: UiText is the text catalogue class itself (UiText.cs); no LanguageExtensions exists.
#if FIRST_COMMIT_COPY
using UiText = Misavex.LanguageExtensions;
#endif

namespace Misavex {
    internal sealed class DesktopUpdate : IDisposable {
        private const string FeedPath = "/windows/x64/latest.json", ConfigName = "FlowySpace.UpdateSettings.json";
        private const int FeedLimit = 16 * 1024, DeltaWindow = 10;
        private const long PackageLimit = 25L << 20;
        /// <summary>
        /// throwOnInvalidBytes is set, so malformed UTF-8 in a feed throws instead of being
        /// silently replaced.
        /// </summary>
        private static readonly System.Text.Encoding Utf8 = new System.Text.UTF8Encoding(false, true);
        private static readonly DeltaPackage[] NoDeltas = new DeltaPackage[0];
        internal sealed class Settings {
            public string manifest_url;
            public string modulus;
            public string exponent;
        }
        internal sealed class Envelope {
            public string payload;
            public string signature;
        }
        internal sealed class Manifest {
            public int schema;
            public string product;
            public string channel;
            public string architecture;
            public string version;
            public string sha256;
            public string notes_zh;
            public string notes_en;
            public long size;
            public DeltaPackage delta;
            public DeltaPackage[] deltas;
        }
        internal sealed class DeltaPackage {
            public string from_version;
            public string from_sha256;
            public string sha256;
            public long size;
        }
        internal sealed class Release {
            internal readonly Version Version;
            private readonly Manifest manifest;
            private readonly DeltaPackage delta;
            private readonly DeltaPackage[] availableDeltas;
            internal readonly long Size;
            internal readonly string Sha256;
            internal readonly byte[] EnvelopeBytes;
            internal bool IsDelta { get { return delta != null; } }
            internal Release(Version version, Manifest manifest, byte[] envelope, DeltaPackage delta = null) {
                Version = version; this.manifest = manifest; this.delta = delta;
                availableDeltas = AvailableDeltas(manifest);
                Size = IsDelta ? delta.size : manifest.size;
                Sha256 = IsDelta ? delta.sha256 : manifest.sha256; EnvelopeBytes = envelope;
            }
            internal string NotesFor(bool english) {
                var exact = english ? manifest.notes_en : manifest.notes_zh;
                // Notes fall back to the other language. Null is returned when both are blank.
                var notes = String.IsNullOrWhiteSpace(exact) ? (english ? manifest.notes_zh : manifest.notes_en) : exact;
                return String.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
            }
            internal bool HasDelta { get { return availableDeltas.Length > 0; } }
            internal Release FullPackage() { return IsDelta ? new Release(Version, manifest, EnvelopeBytes) : this; }
            internal Release SelectFor(string executable) {
                var match = FindDeltaBase(executable);
                return match != null ? new Release(Version, manifest, EnvelopeBytes, match) : FullPackage();
            }
            internal bool MatchesDeltaBase(string executable) { return FindDeltaBase(executable) != null; }
            private DeltaPackage FindDeltaBase(string executable) {
                if (!HasDelta) return null;
                try {
                    var info = FileVersionInfo.GetVersionInfo(executable);
                    if (info.ProductName != "FlowySpace") return null;
                    // A Release that is already a delta only considers its own entry. Its
                    // from_version is still checked against the installed file below.
                    var match = delta ?? Array.Find(availableDeltas, entry => entry.from_version == info.FileVersion);
                    if (match == null || match.from_version != info.FileVersion) return null;
                    using (var input = File.OpenRead(executable))
                        return HashMatches(input, match.from_sha256) ? match : null;
                } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
            }
            internal string FileName { get { return IsDelta ? "FlowySpace-Delta-" + delta.from_version + "-to-" + Version + "-x64.exe" : "FlowySpace-Setup-" + Version + "-x64.exe"; } }
        }
        /// <summary>
        /// The deltas list takes precedence over the single delta field.
        /// </summary>
        private static DeltaPackage[] AvailableDeltas(Manifest manifest) {
            if (manifest.deltas != null) return manifest.deltas;
            return manifest.delta != null ? new[] { manifest.delta } : NoDeltas;
        }
        private readonly Uri endpoint; private readonly RSAParameters publicKey; private readonly string directory, package, cachedFeed; private readonly HttpClient http;
        private DesktopUpdate(Settings settings, string directory, bool allowLoopback) {
            // Redirects are not followed, so a 3xx response fails EnsureSuccessStatusCode and all
            // requests stay on the configured host. The client timeout is disabled because each
            // call sets its own limit through a linked token.
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false }) { Timeout = Timeout.InfiniteTimeSpan };
            endpoint = new Uri(settings.manifest_url, UriKind.Absolute);
            bool https = endpoint.Scheme == Uri.UriSchemeHttps,
                 loopback = allowLoopback && endpoint.Scheme == Uri.UriSchemeHttp && endpoint.Host == "127.0.0.1";
            // Package URLs are resolved relative to this path, so "/windows/x64/latest.json"
            // yields "/windows/x64/FlowySpace-Setup-<version>-x64.exe".
            if ((!https && !loopback) || endpoint.AbsolutePath != FeedPath || endpoint.UserInfo.Length != 0 ||
                endpoint.Query.Length != 0 || endpoint.Fragment.Length != 0) throw new InvalidDataException("Invalid update endpoint");
            publicKey = new RSAParameters { Modulus = Convert.FromBase64String(settings.modulus), Exponent = Convert.FromBase64String(settings.exponent) };
            // 256 bytes is a 2048-bit modulus, the smallest key accepted.
            if (publicKey.Modulus.Length < 256) throw new InvalidDataException("Invalid update signing key");
            this.directory = directory; package = Path.Combine(directory, "FlowySpace-Update.exe");
            cachedFeed = Path.Combine(directory, "latest.json");
        }
        internal static DesktopUpdate Open(string directory) {
            // The shipped settings name the update stand-in on this machine (stubs/CloudServer), so
            // plain http is allowed for 127.0.0.1, as cloud-config.json allows it for loopback.
            using (var reader = new System.IO.StreamReader(typeof(DesktopUpdate).Assembly.GetManifestResourceStream(ConfigName), Utf8))
                return new DesktopUpdate(Json.Read<Settings>(reader.ReadToEnd()), directory, true);
        }
        internal async Task<Release> ReadLatest(CancellationToken stopping) {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(stopping)) {
                linked.CancelAfter(TimeSpan.FromSeconds(15));
                using (var request = new HttpRequestMessage(HttpMethod.Get, endpoint)) {
                    request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                    using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false)) {
                        response.EnsureSuccessStatusCode();
                        var declared = response.Content.Headers.ContentLength;
                        // A missing Content-Length compares as false here, and the read loop still
                        // enforces the limit.
                        if (declared > FeedLimit) throw new InvalidDataException("Update manifest too large");
                        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var bytes = new MemoryStream()) {
                            var buffer = new byte[4096]; int count;
                            while ((count = await input.ReadAsync(buffer, 0, buffer.Length, linked.Token).ConfigureAwait(false)) != 0) {
                                // The check runs before the write, so at most FeedLimit bytes are
                                // ever buffered, even when Content-Length is absent or wrong.
                                if (bytes.Length + count > FeedLimit) throw new InvalidDataException("Update manifest too large");
                                bytes.Write(buffer, 0, count);
                            }
                            return Verify(bytes.ToArray());
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The cached feed goes through the same signature check. A file over the limit is ignored
        /// and null is returned.
        /// </summary>
        internal Release ReadCached() { return File.Exists(cachedFeed) && new FileInfo(cachedFeed).Length <= FeedLimit ? Verify(File.ReadAllBytes(cachedFeed)) : null; }
        private Release Verify(byte[] bytes) {
            var envelope = Json.Read<Envelope>(Utf8.GetString(bytes));
            if (envelope == null) throw new InvalidDataException("Missing update manifest");
            var payload = Convert.FromBase64String(envelope.payload ?? ""); var signature = Convert.FromBase64String(envelope.signature ?? "");
            using (var rsa = RSA.Create()) {
                rsa.ImportParameters(publicKey);
                if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidDataException("Update manifest signature failed");
            }
            var m = Json.Read<Manifest>(Utf8.GetString(payload)); Version version;
            if (m == null || m.schema != 1 || m.product != "FlowySpace" || m.channel != "stable" || m.architecture != "x64" ||
                !Version.TryParse(m.version, out version) || version.Revision < 0 || version.ToString() != m.version ||
                m.size < 1 || m.size > PackageLimit || !ValidHash(m.sha256))
                throw new InvalidDataException("Invalid signed update manifest");
            var deltas = AvailableDeltas(m);
            // When the list is present, the single delta field must equal its first entry, so a
            // reader of either field gets the same package.
            if (m.deltas != null && (deltas.Length == 0 || deltas.Length > DeltaWindow || !SameDelta(m.delta, deltas[0])))
                throw new InvalidDataException("Invalid delta list or legacy entry");
            var current = version;
            foreach (var item in deltas) {
                Version baseVersion;
                if (item == null || !Version.TryParse(item.from_version, out baseVersion) || baseVersion.Revision < 0 || baseVersion.ToString() != item.from_version ||
                    baseVersion >= current || baseVersion.Major != version.Major || baseVersion.Minor != version.Minor || baseVersion.Build != version.Build ||
                    version.Revision - baseVersion.Revision > DeltaWindow || item.size < 1 || item.size >= m.size || !ValidHash(item.sha256) || !ValidHash(item.from_sha256))
                    throw new InvalidDataException("Invalid signed delta package");
                current = baseVersion;
            }
            return new Release(version, m, bytes);
        }
        private static bool SameDelta(DeltaPackage legacy, DeltaPackage first) {
            return legacy != null && first != null && legacy.from_version == first.from_version && legacy.size == first.size &&
                   String.Equals(legacy.sha256, first.sha256, StringComparison.OrdinalIgnoreCase) &&
                   String.Equals(legacy.from_sha256, first.from_sha256, StringComparison.OrdinalIgnoreCase);
        }
        private static bool ValidHash(string value) {
            if (value == null || value.Length != 64) return false;
            foreach (var character in value) if (!Uri.IsHexDigit(character)) return false;
            return true;
        }
        internal bool DeltaInstallFailed(Release release) {
            var marker = new FileInfo(Path.Combine(directory, "delta-install-failed.txt"));
            // The marker holds the version whose delta install failed. Files of 64 bytes or more
            // are ignored.
            return marker.Exists && marker.Length < 64 && File.ReadAllText(marker.FullName).Trim() == release.Version.ToString();
        }
        internal async Task Download(Release release, IProgress<long> progress, CancellationToken stopping) {
            Directory.CreateDirectory(directory); var partial = package + ".part";
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(stopping)) {
                linked.CancelAfter(TimeSpan.FromMinutes(5));
                try {
                    using (var response = await http.GetAsync(new Uri(endpoint, release.FileName), HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false)) {
                        response.EnsureSuccessStatusCode(); var declared = response.Content.Headers.ContentLength;
                        if (declared.HasValue && declared.Value != release.Size) throw new InvalidDataException("Update package length changed");
                        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true)) {
                            var buffer = new byte[65536]; long total = 0; int count, pct = -1;
                            while ((count = await input.ReadAsync(buffer, 0, buffer.Length, linked.Token).ConfigureAwait(false)) != 0) {
                                // The signed size caps the download even when the server sends no
                                // Content-Length.
                                total += count; if (total > release.Size) throw new InvalidDataException("Update package exceeded signed size");
                                await output.WriteAsync(buffer, 0, count, linked.Token).ConfigureAwait(false);
                                // Size is at least 1 after Verify, so the division is safe.
                                // Reports happen only when the whole percentage rises, at most 101
                                // times.
                                int next = (int)(total * 100 / release.Size); if (next > pct) { pct = next; progress.Report(total); }
                            }
                        }
                    }
                    // The partial file is hashed and size-checked before it takes the package
                    // name, so the package path only ever holds a file that matched the signed
                    // manifest. The stream is closed at once so Replace can move the file.
                    using (OpenVerified(partial, release)) { }
                    // Only the caller's token is checked here. The five-minute download limit does
                    // not abort a package that has already finished and been verified.
                    stopping.ThrowIfCancellationRequested();
                    Replace(partial, package);
                    // The envelope is cached only after the package is in place, so the cached
                    // feed describes the downloaded package.
                    try { File.WriteAllBytes(cachedFeed + ".part", release.EnvelopeBytes); Replace(cachedFeed + ".part", cachedFeed); }
                    finally { DeletePartial(cachedFeed + ".part"); }
                } finally { DeletePartial(partial); }
            }
        }
        internal bool HasVerifiedPackage(Release release) {
            // A missing, locked or mismatching package counts as not verified.
            try { using (OpenVerified(package, release)) return true; } catch (InvalidDataException) { return false; } catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        private static FileStream OpenVerified(string path, Release release) {
            var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try {
                if (input.Length == release.Size && HashMatches(input, release.Sha256)) return input;
                throw new InvalidDataException("Update package hash failed");
            } catch { input.Dispose(); throw; }
        }
        private static bool HashMatches(Stream stream, string expected) {
            using (var sha = SHA256.Create()) return String.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), expected, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// File.Replace requires an existing destination, so the first install moves the file
        /// instead.
        /// </summary>
        private static void Replace(string source, string destination) { if (File.Exists(destination)) File.Replace(source, destination, null); else File.Move(source, destination); }
        private static void DeletePartial(string path) { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        internal void Launch(Release release) {
            // The verified stream stays open with FileShare.Read until the installer has started,
            // so no other writer can change the file between the hash check and Process.Start.
            using (var current = Process.GetCurrentProcess()) using (var verified = OpenVerified(package, release)) {
                var arguments = release.IsDelta
                    ? "--wait-pid " + current.Id + (UiText.IsEnglish ? " en" : " zh")
                    : "/SILENT /NORESTART /NOCLOSEAPPLICATIONS /NORESTARTAPPLICATIONS /FLOWYSPACEWAITPID=" + current.Id + " /LOG=\"" + Path.Combine(directory, "install.log") + "\"";
                using (var started = Process.Start(new ProcessStartInfo(package, arguments) { UseShellExecute = false, WorkingDirectory = directory }))
                    if (started == null) throw new InvalidOperationException("Setup did not start");
            }
        }
        public void Dispose() { http.Dispose(); }
    }
}
