/*
 * Keeps the English catalogue in step with the source. One fact scans the .cs files under src for
 * UiText.T and UiText.F calls whose first argument is a plain literal. Each literal must be a key
 * in the embedded English catalogue, with the same {n} placeholders on both sides. Another fact
 * selects English and checks one lookup and one formatted string. Selecting a language changes
 * UiText state that the sign-in tests also change, so both classes run in one collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using Xunit;
namespace Misavex.Tests {
    /// <summary>
    /// Facts in collections named this way do not run in parallel with other collections, so
    /// language switches cannot overlap.
    /// </summary>
    [CollectionDefinition("UiText language", DisableParallelization = true)]
    public class UiTextLanguage { }

    // The English catalogue UiText.en.json, embedded in the program under that name.
    [Collection("UiText language")]
    public class UiTextCatalogueTests {
        // Read as shipped. DataContractJsonSerializer, because Mono's JavaScriptSerializer (which
        // UiText uses) trims the whitespace around keys such as " 小时".
        static Dictionary<string, string> English() {
            using (var json = typeof(UiText).Assembly.GetManifestResourceStream("UiText.en.json"))
                return (Dictionary<string, string>)new DataContractJsonSerializer(typeof(Dictionary<string, string>),
                    new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).ReadObject(json);
        }

        /// <summary>
        /// Walks up from the test assembly's folder until it finds a folder that holds
        /// src/UiText.cs, and returns that src folder.
        /// </summary>
        static string SourceRoot() {
            // CodeBase, not Location: the runner may run a shadow copy of the test assembly.
            var dir = new DirectoryInfo(Path.GetDirectoryName(new Uri(typeof(UiTextCatalogueTests).Assembly.CodeBase).LocalPath));
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "UiText.cs"))) dir = dir.Parent;
            // Fails here if no ancestor folder has it, so the scan below never runs over the wrong
            // tree.
            Assert.NotNull(dir);
            return Path.Combine(dir.FullName, "src");
        }

        /// <summary>
        /// Sorted so that a translation may reorder its placeholders. For example, "{1}/{0}"
        /// matches "{0}-{1}". Duplicates are kept, so the counts must also match.
        /// </summary>
        static IEnumerable<string> Placeholders(string text) => Regex.Matches(text, @"\{\d+\}").Cast<Match>().Select(m => m.Value).OrderBy(p => p);

        [Fact] public void EveryLiteralHandedToUiTextHasAnEnglishEntry() {
            var english = English();
            // A call whose whole first argument is one regular or verbatim string literal.
            var call = new Regex(@"UiText\.[TF]\(\s*(?:@""((?:[^""]|"""")*)""|""((?:[^""\\\n]|\\.)*)"")\s*[,)]");
            var missing = new List<string>(); var seen = 0;
            foreach (var file in Directory.GetFiles(SourceRoot(), "*.cs", SearchOption.AllDirectories))
                foreach (Match m in call.Matches(File.ReadAllText(file))) {
                    seen++;
                    // Turns the literal back into the runtime key: doubled quotes in verbatim
                    // strings become one, and escapes such as \" or \n in regular strings become
                    // characters.
                    var key = m.Groups[1].Success ? m.Groups[1].Value.Replace("\"\"", "\"") : Regex.Unescape(m.Groups[2].Value);
                    if (!english.ContainsKey(key)) missing.Add(Path.GetFileName(file) + ": " + key);
                }
            // Guards against a scan that found no source and so would pass with nothing missing.
            Assert.True(seen > 1000, seen + " calls found");
            Assert.Empty(missing);
            // No entry may have a blank translation, and each key's placeholders must equal its
            // value's.
            Assert.DoesNotContain(english, p => string.IsNullOrWhiteSpace(p.Value) || !Placeholders(p.Key).SequenceEqual(Placeholders(p.Value)));
        }

        [Fact] public void ChoosingEnglishReturnsTheEnglishText() {
            UiText.Initialize();
            var previous = UiText.Preference;
            try {
                UiText.Select("en-US");
                Assert.True(UiText.IsEnglish);
                Assert.Equal("Settings", UiText.T("设置"));
                // F translates the format string first, then fills {0}, so "1.2" lands in the
                // English text.
                Assert.Equal("Version 1.2", UiText.F("版本 {0}", "1.2"));
            } finally { UiText.Select(previous); }
        }
    }
}
