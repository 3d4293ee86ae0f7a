/*
 * Checks the pure parsing rules without a window or server. The JSON reader is tested on escapes,
 * nesting, number types and malformed input. Config and ClientEntry are tested on an ini with
 * comments, odd spacing and a messy client list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace OtcLauncher.Tests
{
    public class RulesTests
    {
        [Fact]
        public void JsonReadsEscapesNestingAndNumbersAndRejectsAnythingElse()
        {
            // Whole numbers come back as long and all others as double, hence 1L and
            // 1700000000123L but 300.0 for 3e2.
            var d = (Dictionary<string, object>)Json.Parse(
                " {\"s\": \"a\\\"b\\\\c\\/d\\n\\u00e9\\u20AC\", \"list\": [1, -2.5, 3e2, true, null, {\"x\": []}], \"big\": 1700000000123} ");
            Assert.Equal("a\"b\\c/d\né€", Json.Str(d, "s", null));
            var list = (List<object>)d["list"];
            Assert.Equal(1L, list[0]);
            Assert.Equal(-2.5, list[1]);
            Assert.Equal(300.0, list[2]);
            Assert.Equal(true, list[3]);
            Assert.Null(list[4]);
            Assert.Empty((List<object>)((Dictionary<string, object>)list[5])["x"]);
            Assert.Equal(1700000000123L, Json.Num(d, "big", 0));
            // A key holding a string gives Num's default, here 7.
            Assert.Equal(7, Json.Num(d, "s", 7));
            Assert.False(Json.Bool(d, "missing", false));

            // Each input breaks a different rule: HTML, an unclosed object, trailing text, a
            // trailing comma, an unknown escape, empty text, single quotes and a lone minus.
            foreach (string bad in new[] { "<html><body>Not found</body></html>", "{\"a\": 1", "{\"a\": 1} x", "[1,]", "\"\\q\"", "", "{'a': 1}", "-" })
                Assert.Throws<FormatException>(() => Json.Parse(bad));
        }

        [Fact]
        public void ConfigReadsDefaultsCommentsAndTheClientList()
        {
            string ini = Path.GetTempFileName();
            try
            {
                // Lines starting with ; or # are skipped, key case and surrounding spaces are
                // ignored, and parallel=99 is held to 8.
                File.WriteAllText(ini, "; comment=1\n# title=No\n\nTITLE = Game \nparallel=99\nautostart=1\nclients=Main|main.exe;;old.exe;Broken|\n");
                var c = Config.Load(ini);
                Assert.Equal("Game", c.Title);
                Assert.Equal(8, c.Parallel);
                Assert.True(c.AutoStart);
                Assert.False(c.AutoClose);
                Assert.Equal("", c.Exe);

                var clients = ClientEntry.Parse(c.Clients);
                // Empty entries and a name without an exe are dropped, and a bare exe serves as
                // its own name.
                Assert.Equal(new[] { "Main", "old.exe" }, clients.ConvertAll(e => e.ToString()));
                Assert.Equal(new[] { "main.exe", "old.exe" }, clients.ConvertAll(e => e.Exe));

                File.Delete(ini);
                // A missing ini gives defaults instead of failing.
                c = Config.Load(ini);
                Assert.Equal("", c.ManifestUrl);
                Assert.InRange(c.Parallel, 1, 8);
            }
            finally { File.Delete(ini); }
        }
    }
}
