/*
 * Tests the localization layer from two sides. One test drives Loc through a language switch and
 * its fallbacks, then restores English and the table cell it edits. The other scans every .cs file
 * under src for literal keys passed to the lookup helpers. It then requires each key found to have
 * English text, and every other language to have non-blank text with the same placeholders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FenvaRia.ApexWatch.Core;
using Xunit;

namespace ApexWatch.Tests
{
    /// <summary>Loc keeps the active language in static state, so its tests never run in parallel.</summary>
    [CollectionDefinition("Loc", DisableParallelization = true)]
    public class LocCollection { }

    [Collection("Loc")]
    public class LocTests
    {
        // A literal key passed to S/F/U.S/U.F/Loc.T/Loc.F, or both literals of a ternary inside the call.
        private static readonly Regex KeyCall = new Regex(
            @"(?<![\w.])(?:S|F|U\.S|U\.F|Loc\.T|Loc\.F)\(\s*(?:""([a-z0-9_]+)""\s*[,)]|[^""();]*?\?\s*""([a-z0-9_]+)""\s*:\s*""([a-z0-9_]+)""\s*\))");

        [Fact]
        public void Apply_SwitchesLanguage_AndTextsFallBack()
        {
            // Starting from English makes the switch to Italian a real change, so it raises the
            // event.
            Loc.Apply("en");
            int raised = 0;
            Action onChanged = delegate { raised++; };
            Loc.LanguageChanged += onChanged;
            try
            {
                Assert.True(Loc.Apply("it"));
                Assert.Equal("it", Loc.Current);
                Assert.Equal(1, raised);
                // Applying the current language again returns false and raises nothing, so raised
                // stays 1.
                Assert.False(Loc.Apply("it"));
                Assert.Equal(1, raised);

                // An empty Italian cell gives the English text.
                var row = LocStrings.Table["m_saved"];
                // Column 1 of a row is Italian, as in Languages. The row array is edited in place,
                // so the finally puts the text back before the next check reads it.
                string italian = row[1];
                row[1] = "";
                try { Assert.Equal(row[0], Loc.T("m_saved")); }
                finally { row[1] = italian; }
                Assert.Equal(italian, Loc.T("m_saved"));

                // Too few arguments: the unformatted text instead of an exception.
                Assert.Equal(Loc.T("game_time_hm_fmt"), Loc.F("game_time_hm_fmt", 3));
                Assert.Equal("no_such_key", Loc.T("no_such_key"));
            }
            finally
            {
                Loc.LanguageChanged -= onChanged;
                // Leaves English active for later tests, even when an assertion above fails.
                Loc.Apply("en");
            }
        }

        [Fact]
        public void EveryKeyUsedInSrc_HasEnglish()
        {
            Assert.Equal(new[] { "en", "it", "fr", "es", "de", "pt", "ru", "zh", "ja", "ko", "hi" }, LocStrings.Languages);
            // Each row holds one text per language in the order of Languages, so index i of a row
            // is Languages[i].
            var badRows = LocStrings.Table.Where(kv => kv.Value.Length != LocStrings.Languages.Length).Select(kv => kv.Key);
            Assert.Empty(badRows);

            // zone1_name to zone5_name are added by hand, because the scan only picks up keys
            // written as literals.
            var keys = new SortedSet<string>(Enumerable.Range(1, 5).Select(i => "zone" + i + "_name"));
            foreach (var file in Directory.GetFiles(Path.Combine(RepoRoot(), "src"), "*.cs", SearchOption.AllDirectories))
                foreach (Match m in KeyCall.Matches(File.ReadAllText(file)))
                    for (int g = 1; g <= 3; g++)
                        if (m.Groups[g].Success) keys.Add(m.Groups[g].Value);
            // Guards against a scan that silently finds nothing.
            Assert.True(keys.Count > 100, "Only " + keys.Count + " keys found in src/");

            string[] row;
            var missing = keys.Where(k => !LocStrings.Table.TryGetValue(k, out row) || string.IsNullOrEmpty(row[0])).ToList();
            Assert.True(missing.Count == 0, "No English for: " + string.Join(", ", missing));

            // Every language has every used key, with the placeholders of the English text.
            var bad = new List<string>();
            foreach (var key in keys)
            {
                row = LocStrings.Table[key];
                string expected = Placeholders(row[0]);
                for (int i = 1; i < row.Length; i++)
                    if (string.IsNullOrWhiteSpace(row[i]) || Placeholders(row[i]) != expected)
                        bad.Add(LocStrings.Languages[i] + ":" + key);
            }
            Assert.True(bad.Count == 0, "Missing or unlike translations: " + string.Join(", ", bad));
        }

        /// <summary>
        /// Reduces a text to its placeholders, format specs included, plus its backslash-n
        /// sequences, sorted so that word order may differ between languages. For example, "{1} by
        /// {0}" gives "{0} {1}".
        /// </summary>
        private static string Placeholders(string text) =>
            string.Join(" ", Regex.Matches(text, @"\{\d+[^}]*\}|\\n").Select(m => m.Value).OrderBy(v => v, StringComparer.Ordinal));

        /// <summary>
        /// Walks up from the test binary's folder to the first folder holding src/ApexWatch.csproj.
        /// </summary>
        private static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "ApexWatch.csproj")))
                dir = dir.Parent;
            Assert.NotNull(dir);
            return dir.FullName;
        }
    }
}
