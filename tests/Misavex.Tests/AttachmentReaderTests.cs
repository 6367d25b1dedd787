using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Misavex.Cloud;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;
namespace Misavex.Tests {
    // The assistant's attachment reader (AssistantAttachmentReader) as the cloud program reads
    // through it (P1Shell.AssistantAttachmentQueue.cs -> ReadAsync -> the worker process). The files are made here.
    public class AttachmentReaderTests : IDisposable {
        readonly string dir = Path.Combine(Path.GetTempPath(), "misavex-attach-" + Guid.NewGuid().ToString("N"));
        public AttachmentReaderTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { try { Directory.Delete(dir, true); } catch (IOException) { } }

        /// <summary>A two-page PDF: text on page 1, nothing on page 2.</summary>
        string Pdf(string name, params string[] lines) {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            var page = builder.AddPage(PageSize.A4);
            double y = 700;
            foreach (string line in lines) { page.AddText(line, 12, new PdfPoint(40, y), font); y -= 20; }
            builder.AddPage(PageSize.A4);
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, builder.Build());
            return path;
        }

        /// <summary>
        /// What ReadAsync does in the cloud program: the cloud executable (P5Program.Main) started
        /// with the worker argument, the path written to it as one JSON line, and its output read
        /// back. The test host is not the cloud program, so ReadAsync itself would read in-process.
        /// </summary>
        static async Task<AssistantFileRead> Read(string path) {
            var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Misavex.Cloud.exe"), AssistantAttachmentReader.WorkerArgument) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            using (var worker = Process.Start(start)) {
                using (var input = new StreamWriter(worker.StandardInput.BaseStream, new UTF8Encoding(false))) await input.WriteLineAsync(Json.Write(path));
                string output = await worker.StandardOutput.ReadToEndAsync();
                worker.WaitForExit();
                Assert.Equal(0, worker.ExitCode);
                return Json.Read<AssistantFileRead>(output);
            }
        }

        [Fact] public async Task ReadsPdfPages() {
            string path = Pdf("report.pdf", "Quarterly report", "Revenue grew");
            Assert.True(AssistantAttachmentReader.Supports(path));
            var read = await Read(path);
            Assert.Null(read.error);
            Assert.Equal("page", read.unit);
            var part = Assert.Single(read.parts);
            Assert.Contains("Quarterly report", part.text); Assert.Contains("Revenue grew", part.text);
            Assert.Equal((1, 1), (part.start, part.end));
            Assert.Equal(new[] { 2 }, read.textless_pages);
            Assert.Equal(new FileInfo(path).Length, read.source_length);
            Assert.Matches("^[0-9a-f]{64}$", read.sha256);
        }

        [Fact] public async Task ReadsTextInPartsAndEncodings() {
            string utf8 = Path.Combine(dir, "notes.txt");
            var lines = Enumerable.Range(1, 500).Select(i => "第 " + i + " 行：会议纪要与后续安排").ToArray();
            File.WriteAllText(utf8, string.Join("\r\n", lines), new UTF8Encoding(true));
            var read = await Read(utf8);
            Assert.Null(read.error); Assert.Equal("line", read.unit);
            Assert.True(read.parts.Length > 1);
            // Parts cover every line once, in order, without the carriage returns.
            Assert.Equal(1, read.parts[0].start); Assert.Equal(500, read.parts.Last().end);
            for (int i = 1; i < read.parts.Length; i++) Assert.Equal(read.parts[i - 1].end + 1, read.parts[i].start);
            Assert.Equal(lines, read.parts.SelectMany(p => p.text.Split('\n')).ToArray());
            Assert.All(read.parts, p => Assert.True(p.text.Length <= 4000));
            // A file saved in GB18030 reads the same.
            string gb = Path.Combine(dir, "legacy.csv");
            File.WriteAllBytes(gb, Encoding.GetEncoding(54936).GetBytes("姓名,部门\n张三,财务"));
            Assert.Equal("姓名,部门\n张三,财务", (await Read(gb)).parts.Single().text);
        }

        [Fact] public async Task RefusesWhatItCannotRead() {
            string text = Path.Combine(dir, "b.md"); File.WriteAllText(text, "# Beta\nbody");
            Assert.Equal("# Beta\nbody", (await Read(text)).parts.Single().text);
            // Unsupported, missing and empty files, a PDF with no text layer and a damaged PDF come
            // back with a message for the user, not an exception.
            string image = Path.Combine(dir, "c.png"); File.WriteAllBytes(image, new byte[] { 1, 2, 3 });
            string empty = Path.Combine(dir, "empty.txt"); File.WriteAllBytes(empty, new byte[0]);
            string broken = Path.Combine(dir, "broken.pdf"); File.WriteAllText(broken, "%PDF-1.7 not really");
            foreach (string path in new[] { image, Path.Combine(dir, "gone.txt"), empty, Pdf("scan.pdf"), broken })
                Assert.NotNull((await Read(path)).error);
        }
    }
}
