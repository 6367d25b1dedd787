using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Misavex.Cloud;
using Misavex.StandIn;
using Xunit;
namespace Misavex.Tests {
    // The update check of the cloud program (DesktopUpdate) against the update feed of the stand-in
    // server, at the address of the shipped settings (FlowySpace.UpdateSettings.json). Running the
    // installer (Launch) is Windows' part and is not run here.
    public class DesktopUpdateTests : IDisposable {
        const string Feed = "http://127.0.0.1:54321/windows/x64/latest.json";
        // Verify checks the signature with RSACng, whose constructor throws NotImplementedException
        // under Mono; ReadLatest and ReadCached therefore finish only on Windows.
        static readonly bool Mono = Type.GetType("Mono.Runtime") != null;
        readonly string dir = Path.Combine(Path.GetTempPath(), "misavex-update-" + Guid.NewGuid().ToString("N"));
        readonly string updates, setup;
        readonly CloudServer server = new CloudServer();
        public DesktopUpdateTests() {
            updates = Path.Combine(dir, "updates"); setup = Path.Combine(dir, "setup.exe");
            Directory.CreateDirectory(dir); server.Start(54321);
        }
        public void Dispose() { server.Dispose(); try { Directory.Delete(dir, true); } catch (IOException) { } }

        /// <summary>The version the program reads from its own executable (DesktopInstallation.ReadExecutableVersion).</summary>
        static Version Installed { get { return Version.Parse(FileVersionInfo.GetVersionInfo(typeof(DesktopUpdate).Assembly.Location).FileVersion); } }
        static Version Next(Version v) { return new Version(v.Major, v.Minor, v.Build, v.Revision + 1); }
        byte[] Publish(Version version, int size = 300000) {
            var bytes = new byte[size]; new Random(size).NextBytes(bytes);
            File.WriteAllBytes(setup, bytes); server.PublishRelease(version.ToString(), setup);
            return bytes;
        }
        static byte[] Fetch() { using (var http = new HttpClient()) return http.GetByteArrayAsync(Feed).Result; }

        /// <summary>
        /// The release of the feed, through ReadLatest. Under Mono, where its RSACng check can't run,
        /// the envelope is fetched from the same address, its signature is checked the same way
        /// (RSA, SHA-256, PKCS#1 v1.5) against the shipped key, and the Release is made from the
        /// payload by its own constructor, as Verify ends.
        /// </summary>
        async Task<DesktopUpdate.Release> Latest(DesktopUpdate update) {
            if (!Mono) return await update.ReadLatest(CancellationToken.None);
            await Assert.ThrowsAsync<NotImplementedException>(() => update.ReadLatest(CancellationToken.None));
            var bytes = Fetch(); var envelope = Json.Read<DesktopUpdate.Envelope>(Encoding.UTF8.GetString(bytes));
            Assert.True(SignatureHolds(envelope));
            var manifest = Json.Read<DesktopUpdate.Manifest>(Encoding.UTF8.GetString(Convert.FromBase64String(envelope.payload)));
            return new DesktopUpdate.Release(Version.Parse(manifest.version), manifest, bytes);
        }
        static bool SignatureHolds(DesktopUpdate.Envelope envelope) {
            DesktopUpdate.Settings settings;
            using (var reader = new StreamReader(typeof(DesktopUpdate).Assembly.GetManifestResourceStream("FlowySpace.UpdateSettings.json")))
                settings = Json.Read<DesktopUpdate.Settings>(reader.ReadToEnd());
            using (var rsa = new RSACryptoServiceProvider()) {
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(settings.modulus), Exponent = Convert.FromBase64String(settings.exponent) });
                return rsa.VerifyData(Convert.FromBase64String(envelope.payload), Convert.FromBase64String(envelope.signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
        sealed class Reports : IProgress<long> { internal long Last; public void Report(long value) { Last = value; } }

        [Fact] public async Task NewerVersionIsFoundDownloadedAndVerified() {
            var newer = Next(Installed); var bytes = Publish(newer);
            using (var update = DesktopUpdate.Open(updates)) {
                var latest = await Latest(update);
                Assert.Equal(newer, latest.Version);
                Assert.True(latest.Version > Installed);
                // As the host picks it: no delta is offered, so the full installer.
                var selected = update.DeltaInstallFailed(latest) ? latest.FullPackage() : latest.SelectFor(typeof(DesktopUpdate).Assembly.Location);
                Assert.False(selected.IsDelta);
                Assert.Equal("FlowySpace-Setup-" + newer + "-x64.exe", selected.FileName);
                Assert.Equal(bytes.Length, selected.Size);
                Assert.False(update.HasVerifiedPackage(selected));
                var progress = new Reports();
                await update.Download(selected, progress, CancellationToken.None);
                Assert.Equal(bytes.Length, progress.Last);
                Assert.True(update.HasVerifiedPackage(selected));
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(updates, "FlowySpace-Update.exe")));
                Assert.Equal(Fetch(), File.ReadAllBytes(Path.Combine(updates, "latest.json")));
                Assert.Empty(Directory.GetFiles(updates, "*.part"));
                if (!Mono) Assert.Equal(newer, update.ReadCached().Version);
            }
        }

        [Fact] public async Task SameVersionIsUpToDate() {
            Publish(Installed);
            using (var update = DesktopUpdate.Open(updates)) {
                var latest = await Latest(update);
                // The host's check: nothing newer than the running executable is offered.
                Assert.Equal(Installed, latest.Version);
                Assert.True(latest.Version <= Installed);
            }
        }

        [Fact] public void TamperedManifestIsRefused() {
            Publish(Next(Installed));
            var envelope = Json.Read<DesktopUpdate.Envelope>(Encoding.UTF8.GetString(Fetch()));
            Assert.True(SignatureHolds(envelope));
            // The payload names another version; the signature is the stand-in's, over the original.
            var payload = Encoding.UTF8.GetString(Convert.FromBase64String(envelope.payload)).Replace("\"" + Next(Installed) + "\"", "\"" + Next(Next(Installed)) + "\"");
            var tampered = new DesktopUpdate.Envelope { payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)), signature = envelope.signature };
            Assert.NotEqual(envelope.payload, tampered.payload);
            Assert.False(SignatureHolds(tampered));
            Directory.CreateDirectory(updates);
            File.WriteAllText(Path.Combine(updates, "latest.json"), Json.Write(tampered));
            using (var update = DesktopUpdate.Open(updates)) {
                if (Mono) Assert.Throws<NotImplementedException>(() => update.ReadCached());
                else Assert.Equal("Update manifest signature failed", Assert.Throws<InvalidDataException>(() => update.ReadCached()).Message);
            }
        }

        [Fact] public async Task TamperedPackageIsRefused() {
            var bytes = Publish(Next(Installed));
            using (var update = DesktopUpdate.Open(updates)) {
                var selected = (await Latest(update)).FullPackage();
                // The file on the server changes after the manifest was signed: same length, one byte.
                bytes[bytes.Length / 2] ^= 0x5A; File.WriteAllBytes(setup, bytes);
                Assert.Equal("Update package hash failed", (await Assert.ThrowsAsync<InvalidDataException>(() => update.Download(selected, new Reports(), CancellationToken.None))).Message);
                Assert.False(update.HasVerifiedPackage(selected));
                Assert.False(File.Exists(Path.Combine(updates, "FlowySpace-Update.exe")));
                Assert.False(File.Exists(Path.Combine(updates, "latest.json")));
                Assert.Empty(Directory.GetFiles(updates, "*.part"));
                // Another length is refused as its header arrives.
                File.WriteAllBytes(setup, bytes.Concat(new byte[] { 1 }).ToArray());
                Assert.Equal("Update package length changed", (await Assert.ThrowsAsync<InvalidDataException>(() => update.Download(selected, new Reports(), CancellationToken.None))).Message);
                Assert.False(update.HasVerifiedPackage(selected));
            }
        }
    }
}
