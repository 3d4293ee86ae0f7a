/*
 * Exercises Updater against the local server without a window, each test through Site.Update. It
 * covers the first full download, the hash cache, resuming a partial file, removing stale files,
 * error messages, cancelling and the launcher's own exe. Results are read from the Result that
 * Update fills from OnLog and OnFinished, and from the files in the game folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace OtcLauncher.Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void FirstRunDownloadsEveryFileAndTheSecondFindsThemUpToDate()
        {
            using (var site = new Site())
            {
                // The sample has five files, one of them map.txt.gz, which must arrive unpacked as
                // data/map.txt with no .gz copy.
                var first = site.Update();
                Assert.True(first.Ok, first.Message);
                Assert.Equal("Updated 5 files.", first.Message);
                Assert.Equal(File.ReadAllText(Path.Combine(site.ServerDir, "files", "readme.txt")), File.ReadAllText(site.Local("readme.txt")));
                Assert.Equal("1 sword\n2 shield\n3 potion\n", File.ReadAllText(site.Local("data/items.txt")));
                Assert.Equal("width=64\nheight=64\ntiles=grass,water,stone\n", File.ReadAllText(site.Local("data/map.txt")));
                Assert.False(File.Exists(site.Local("data/map.txt.gz")));

                // Nothing changed on either side, so no file is fetched again.
                var second = site.Update();
                Assert.Equal("The client is up to date.", second.Message);
                Assert.Equal(0, second.Downloaded);
            }
        }

        [Fact]
        public void TheHashCacheIsTrustedOnlyWhileLengthAndWriteTimeMatch()
        {
            using (var site = new Site())
            {
                site.Update();
                string file = site.Local("data/items.txt");
                // A whole second, which every file system keeps as it is given.
                DateTime written = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
                // A new write time makes the cached entry stale, so the file is hashed again,
                // matches, and the cache keeps the new time.
                File.SetLastWriteTimeUtc(file, written);
                Assert.Equal("The client is up to date.", site.Update().Message);

                // "poison" and "potion" have the same length, and the old time is put back, so the
                // cache still matches and the changed content goes unnoticed.
                File.WriteAllText(file, "1 sword\n2 shield\n3 poison\n");
                File.SetLastWriteTimeUtc(file, written);
                Assert.Equal("The client is up to date.", site.Update().Message);

                // One minute later the cache no longer matches, so the file is hashed, found
                // different and downloaded: one file.
                File.SetLastWriteTimeUtc(file, written.AddMinutes(1));
                var r = site.Update();
                Assert.Equal("Updated 1 files.", r.Message);
                Assert.Equal("1 sword\n2 shield\n3 potion\n", File.ReadAllText(file));
            }
        }

        [Fact]
        public void APartialDownloadIsContinuedFromItsEnd()
        {
            using (var site = new Site())
            {
                string content = new string('a', 5000) + new string('b', 5000);
                site.Put("files/big.txt", content);
                // The part file sits in .launcher-tmp under a name made by Hash.Text from the
                // relative path.
                string part = Path.Combine(site.Game, ".launcher-tmp", Hash.Text("big.txt") + ".part");
                Directory.CreateDirectory(Path.GetDirectoryName(part));

                // The first 5000 bytes are right, so continuing from byte 5000 yields the whole
                // file without a failure logged.
                File.WriteAllText(part, content.Substring(0, 5000));
                var r = site.Update();
                Assert.True(r.Ok, r.Message);
                Assert.DoesNotContain(r.Log, l => l.Contains("big.txt - "));
                Assert.Equal(content, File.ReadAllText(site.Local("big.txt")));

                // Bytes that differ from the server's show the part was continued, not fetched
                // again: the checksum fails once, then the retry starts from nothing.
                File.Delete(site.Local("big.txt"));
                File.WriteAllText(part, new string('x', 5000));
                r = site.Update();
                Assert.True(r.Ok, r.Message);
                Assert.Contains(r.Log, l => l.StartsWith("big.txt - ") && l.Contains("Wrong checksum"));
                Assert.Equal(content, File.ReadAllText(site.Local("big.txt")));
            }
        }

        [Fact]
        public void ExtraFilesAreRemovedOnlyFromManagedDirs()
        {
            using (var site = new Site())
            {
                // The manifest has files in mods but none in notes; only the former is expected to
                // be cleaned.
                foreach (string rel in new[] { "mods/old.lua", "mods/sub/stale.txt", "notes/mine.txt" })
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(site.Local(rel)));
                    File.WriteAllText(site.Local(rel), "x");
                }
                var r = site.Update();
                Assert.True(r.Ok, r.Message);
                Assert.True(File.Exists(site.Local("mods/example.lua")));
                Assert.False(File.Exists(site.Local("mods/old.lua")));
                // Subfolders emptied by the cleaning go too.
                Assert.False(Directory.Exists(site.Local("mods/sub")));
                Assert.True(File.Exists(site.Local("notes/mine.txt")));
            }
        }

        [Fact]
        public void ErrorsEndTheRunWithTheirMessage()
        {
            using (var site = new Site())
            {
                // An error key in the manifest ends the run with its text.
                site.Put("settings.json", "{\"error\": \"Closed for maintenance\"}");
                var r = site.Update();
                Assert.False(r.Ok);
                Assert.Equal("The server reported an error: Closed for maintenance", r.Message);

                site.Put("settings.json", "{}");
                // The file changes on the server after the manifest was read, so its checksum
                // never matches.
                r = site.Update(u => u.OnLog = s =>
                {
                    if (s.StartsWith("Manifest:"))
                        site.Put("files/data/items.txt", "1 sword\n2 shield\n3 poison\n");
                });
                Assert.False(r.Ok);
                Assert.StartsWith("Could not download the file: data/items.txt\nWrong checksum", r.Message);

                // readme.txt is served, but its content is not a manifest.
                site.SetIni("manifesturl", "http://127.0.0.1:" + site.Port + "/files/readme.txt");
                r = site.Update();
                Assert.False(r.Ok);
                Assert.StartsWith("The server replied with something that is not a manifest", r.Message);

                // With the files folder gone, the manifest's file list is empty.
                Directory.Delete(Path.Combine(site.ServerDir, "files"), true);
                site.SetIni("manifesturl", "http://127.0.0.1:" + site.Port + "/manifest.php");
                r = site.Update();
                Assert.False(r.Ok);
                Assert.Equal("The manifest is empty.", r.Message);

                // A stopped server refuses the connection, so even the manifest cannot be fetched.
                site.Stop();
                r = site.Update();
                Assert.False(r.Ok);
                Assert.StartsWith("Could not download the file list from the server.", r.Message);
            }
        }

        [Fact]
        public void CancelStopsARunningDownload()
        {
            using (var site = new Site())
            {
                // Cancelling on the first report with Phase 1 must stop the run before all five
                // files arrive.
                var r = site.Update(u => u.OnStats = s => { if (s.Phase == 1) u.Cancel(); });
                Assert.False(r.Ok);
                Assert.Equal("Stopped by the player.", r.Message);
                Assert.True(r.Downloaded < 5);
            }
        }

        [Fact]
        public void TheLaunchersOwnExeIsSavedBesideItAsNew()
        {
            using (var site = new Site())
            {
                // Application.ExecutablePath here is the test host's exe, so the server offers a
                // file with that name.
                string exe = Application.ExecutablePath;
                site.Put("files/" + Path.GetFileName(exe), "new launcher");
                try
                {
                    var r = site.Update();
                    // The new exe is written beside the running one with .new added, never into
                    // the game folder, and the run ends with SELFUPDATE.
                    Assert.Equal("SELFUPDATE", r.Message);
                    Assert.Equal("new launcher", File.ReadAllText(exe + ".new"));
                    Assert.False(File.Exists(site.Local(Path.GetFileName(exe))));
                }
                finally { File.Delete(exe + ".new"); }
            }
        }
    }
}
