using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Misavex.Cloud;
using Misavex.StandIn;
using Xunit;
namespace Misavex.Tests {
    // The shipped settings name a fixed port of 127.0.0.1, which a server on a free port could
    // take: these tests run alone.
    [CollectionDefinition("Update feed port", DisableParallelization = true)]
    public class UpdateFeedPort { }

    // The update check of the cloud program (DesktopUpdate, as P5Host.CheckForUpdate and
    // DownloadUpdate call it) against the update feed of the stand-in server, at the address of the
    // shipped settings (FlowySpace.UpdateSettings.json). Running the installer (Launch) is Windows'
    // part and is not run here.
    [Collection("Update feed port")]
    public class DesktopUpdateTests : IDisposable {
        const string Feed = "http://127.0.0.1:54321/windows/x64/latest.json";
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
        byte[] Publish(string version, int size = 300000) {
            var bytes = new byte[size]; new Random(size).NextBytes(bytes);
            File.WriteAllBytes(setup, bytes); server.PublishRelease(version, setup);
            return bytes;
        }
        static byte[] Fetch() { using (var http = new HttpClient()) return http.GetByteArrayAsync(Feed).Result; }
        sealed class Reports : IProgress<long> { internal long Last; public void Report(long value) { Last = value; } }

        [Fact] public async Task NewerVersionIsFoundDownloadedAndVerified() {
            var newer = Next(Installed); var bytes = Publish(newer.ToString());
            using (var update = DesktopUpdate.Open(updates)) {
                Assert.Null(update.ReadCached());
                var latest = await update.ReadLatest(CancellationToken.None);
                Assert.Equal(newer, latest.Version);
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
                Assert.Empty(Directory.GetFiles(updates, "*.part"));
                // The next start finds the release in the cache, its package verified.
                var cached = update.ReadCached();
                Assert.Equal(newer, cached.Version);
                Assert.True(update.HasVerifiedPackage(cached.SelectFor(typeof(DesktopUpdate).Assembly.Location)));
            }
        }

        [Fact] public async Task TamperedManifestIsRefused() {
            Publish(Next(Installed).ToString());
            var envelope = Json.Read<DesktopUpdate.Envelope>(Encoding.UTF8.GetString(Fetch()));
            // The payload names another version; the signature is the stand-in's, over the original.
            var payload = Encoding.UTF8.GetString(Convert.FromBase64String(envelope.payload)).Replace("\"" + Next(Installed) + "\"", "\"" + Next(Next(Installed)) + "\"");
            var tampered = new DesktopUpdate.Envelope { payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)), signature = envelope.signature };
            Assert.NotEqual(envelope.payload, tampered.payload);
            Directory.CreateDirectory(updates);
            File.WriteAllText(Path.Combine(updates, "latest.json"), Json.Write(tampered));
            using (var update = DesktopUpdate.Open(updates)) {
                Assert.Equal("Update manifest signature failed", Assert.Throws<InvalidDataException>(() => update.ReadCached()).Message);
                // A signed manifest whose version is not of four parts is refused by the manifest checks.
                Publish(Installed.ToString(3));
                Assert.Equal("Invalid signed update manifest", (await Assert.ThrowsAsync<InvalidDataException>(() => update.ReadLatest(CancellationToken.None))).Message);
            }
        }

        [Fact] public async Task TamperedPackageIsRefused() {
            var bytes = Publish(Next(Installed).ToString());
            using (var update = DesktopUpdate.Open(updates)) {
                var selected = (await update.ReadLatest(CancellationToken.None)).FullPackage();
                // The file on the server changes after the manifest was signed: same length, one byte.
                bytes[bytes.Length / 2] ^= 0x5A; File.WriteAllBytes(setup, bytes);
                Assert.Equal("Update package hash failed", (await Assert.ThrowsAsync<InvalidDataException>(() => update.Download(selected, new Reports(), CancellationToken.None))).Message);
                Assert.False(update.HasVerifiedPackage(selected));
                Assert.False(File.Exists(Path.Combine(updates, "FlowySpace-Update.exe")));
                Assert.Null(update.ReadCached());
                Assert.Empty(Directory.GetFiles(updates, "*.part"));
                // Another length is refused as its header arrives.
                File.WriteAllBytes(setup, bytes.Concat(new byte[] { 1 }).ToArray());
                Assert.Equal("Update package length changed", (await Assert.ThrowsAsync<InvalidDataException>(() => update.Download(selected, new Reports(), CancellationToken.None))).Message);
                Assert.False(update.HasVerifiedPackage(selected));
            }
        }
    }
}
