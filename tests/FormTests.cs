/*
 * Drives the real launcher window end to end. Each test builds a Site, writes or edits its
 * launcher.ini and opens MainForm. It then finds controls by type and visible text through
 * Site.Find, and waits with Site.Until while the window loads news and runs its update check
 * against the local server. Status, Button and Clients pick out the status label, a button by its
 * caption and the client chooser. The last tests send real pointer input through xdotool and read
 * /proc, so they need an X display, xdotool and a Linux process table.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace OtcLauncher.Tests
{
    public class FormTests
    {
        static string Status(MainForm form)
        {
            // The status line is recognised as the ellipsis-trimmed label sitting directly on a
            // FlashBand; Find returns the first such label in depth-first order.
            return Site.Find<Label>(form, l => l.Parent is FlashBand && l.AutoEllipsis).Text;
        }

        static FlashButton Button(MainForm form, string text)
        {
            // Gives null when no button has that caption, which the cancel test uses to wait for a
            // button to appear.
            return Site.Find<FlashButton>(form, b => b.Text == text);
        }

        static FlashComboBox Clients(MainForm form)
        {
            // The client chooser is told apart from other combo boxes by its first item being a
            // ClientEntry.
            return Site.Find<FlashComboBox>(form, b => b.Items.Count > 0 && b.Items[0] is ClientEntry);
        }

        [Fact]
        public void TheWindowOpensWithTheInisTitleClientsAndLinks()
        {
            using (var site = new Site())
            {
                // Register and Discord get no key here, so their buttons are expected to be
                // hidden, while website makes Website visible. exe=modern.exe selects the second
                // client by its exe, not by its name.
                File.WriteAllText(site.Ini, "title=Test Realm\nwebsite=https://realm.example/\nclients=Classic|classic.exe;Modern|modern.exe\nexe=modern.exe\n");
                MainForm form = site.Open();
                Assert.Equal("Test Realm Launcher", form.Text);
                Assert.Equal(new[] { "Classic", "Modern" }, Clients(form).Items.Cast<object>().Select(i => i.ToString()));
                Assert.Equal("Modern", Clients(form).Text);
                Assert.True(Button(form, "Website").Visible);
                Assert.False(Button(form, "Register").Visible);
                Assert.False(Button(form, "Discord").Visible);
            }
        }

        [Fact]
        public void SettingsAreSavedToTheIniAndReadBack()
        {
            using (var site = new Site())
            {
                // The leading comment line must survive the saves below, and parallel=2 must show
                // as "2 connections".
                File.WriteAllText(site.Ini, "; keep me\ntitle=Realm\nparallel=2\n");
                MainForm form = site.Open();
                Site.Find<CheckBox>(form, c => c.Text == "Start the game automatically").Checked = true;
                Site.Find<CheckBox>(form, c => c.Text == "Close the launcher after the game starts").Checked = true;
                var connections = Site.Find<FlashComboBox>(form, b => b.Items.Contains("3 connections"));
                Assert.Equal("2 connections", connections.Text);
                // Changing the selection alone must save: the ini is read back below while the
                // form is still open, and index 2 is expected to give Parallel 3.
                connections.SelectedIndex = 2;

                Config c = Config.Load(site.Ini);
                Assert.True(c.AutoStart);
                Assert.True(c.AutoClose);
                Assert.Equal(3, c.Parallel);
                Assert.Equal("Realm", c.Title);
                Assert.Equal("; keep me", File.ReadAllLines(site.Ini)[0]);
            }
        }

        [Fact]
        public void TheChosenClientIsSavedAsExe()
        {
            using (var site = new Site())
            {
                File.WriteAllText(site.Ini, "clients=Classic|classic.exe;Modern|modern.exe\n");
                MainForm form = site.Open();
                // With no exe key in the ini, the first client is selected.
                Assert.Equal(0, Clients(form).SelectedIndex);
                Clients(form).SelectedIndex = 1;
                Assert.Equal("modern.exe", Config.Load(site.Ini).Exe);
            }
        }

        [Fact]
        public void TheNewsPageListsTheFeedAndShowsTheSelectedPost()
        {
            using (var site = new Site())
            {
                // Since the ini title is Old Title, the window title asserted below must come from
                // a source other than launcher.ini.
                site.SetIni("title", "Old Title");
                MainForm form = site.Open();
                var list = Site.Find<NewsList>(form);
                // News arrives while the form pumps messages; requiring a NewsItem keeps the wait
                // from ending on a plain string entry, such as the failure notice tested at the
                // end.
                Site.Until(() => list.Items.Count == 2 && list.Items[0] is NewsItem);
                Assert.Equal(new[] { "Server restart", "Welcome" }, list.Items.Cast<NewsItem>().Select(n => n.Title));
                list.SelectedIndex = 1;
                Assert.Equal("Welcome to the sample game.", Site.Find<TextView>(form).Text);
                Assert.Equal("Sample Game Launcher", form.Text);
                Assert.True(Button(form, "Website").Visible);
                // The tag still names port 8080, which Site rewrites in launcher.ini, so the
                // register address was not taken from the ini.
                Assert.Equal("http://127.0.0.1:8080/register", Button(form, "Register").Tag);

                // The server answers this path with 404, so a freshly opened window must show one
                // string item instead of posts.
                site.SetIni("newsurl", "http://127.0.0.1:" + site.Port + "/missing.php");
                list = Site.Find<NewsList>(site.Open());
                Site.Until(() => list.Items.Count == 1 && (string)list.Items[0] == "News could not be loaded.");
            }
        }

        [Fact]
        public void CheckAgainCancelsARunningCheck()
        {
            using (var site = new Site())
            {
                // The server is stopped before the window opens, and the test relies on the check
                // still running with a Cancel button to press.
                site.Stop();
                MainForm form = site.Open();
                Site.Until(() => Button(form, "Cancel") != null);
                Button(form, "Cancel").PerformClick();
                Site.Until(() => Status(form) == "Update stopped.");
                // A cancelled check leaves a Check again button to start another.
                Assert.NotNull(Button(form, "Check again"));
            }
        }

        [Fact]
        public void PlayStartsTheDownloadedClientAfterTheCheck()
        {
            using (var site = new Site())
            {
                site.SetIni("clients", "Old|old.exe");
                MainForm form = site.Open();
                Site.Until(() => Status(form) == "Updated 5 files.");
                // The ini's Old entry is gone after the check, so the client list the window shows
                // is the one the check brought down.
                Assert.Equal(new[] { "Game client" }, Clients(form).Items.Cast<object>().Select(i => i.ToString()));
                form.Close();

                // The downloaded client is marked executable so it can be started on Linux, and
                // chmod finishes before the window opens again.
                Process.Start("chmod", "+x " + site.Local("client.exe")).WaitForExit();
                site.SetIni("autostart", "1");
                form = site.Open();
                string log = site.Local("launcher-start.log");
                string proc = null;
                // Waits for both the start log and a live process whose command line names the
                // game folder's client.exe; proc then holds that process's /proc folder.
                Site.Until(() => File.Exists(log) && (proc = Client(site.Game)) != null);
                form.Close();
                try
                {
                    Assert.Contains("Start: " + site.Local("client.exe") + " | folder: " + site.Game, File.ReadAllText(log));
                    Assert.EndsWith("client.exe\0--host\0127.0.0.1\0", File.ReadAllText(proc + "/cmdline"));
                    // cwd is a link to the process's working folder, so finding launcher.ini
                    // through it shows that the client runs in the game folder.
                    Assert.True(File.Exists(proc + "/cwd/launcher.ini"));
                }
                finally { Process.GetProcessById(int.Parse(Path.GetFileName(proc))).Kill(); }
            }
        }

        [Fact]
        public void TheWindowDragsClosesAndScrollsWithTheWheel()
        {
            using (var site = new Site())
            {
                // Twenty posts of 200 copies of a 26-character sentence, about 5,200 characters
                // each, overflow both the list and the post text, so both have something to
                // scroll.
                var posts = Enumerable.Range(1, 20).Select(i => "{\"id\": " + i + ", \"title\": \"Post " + i + "\", \"text\": \""
                    + string.Concat(Enumerable.Repeat("A long line of news text. ", 200)) + "\"}");
                site.Put("news.json", "{\"news\": [" + string.Join(",", posts) + "]}");
                MainForm form = site.Open();
                var list = Site.Find<NewsList>(form);
                // Both news and the update must be done first, so neither is still changing the
                // window while its pictures are compared.
                Site.Until(() => list.Items.Count == 20 && Status(form) == "Updated 5 files.");

                var start = form.Location;
                // Two relative moves of 20,15 while button 1 is held should move the window by
                // 40,30 in total.
                Mouse(Site.Find<TitleBar>(form), "mousedown 1 sleep 0.2 mousemove_relative 20 15 sleep 0.2 mousemove_relative 20 15 sleep 0.2 mouseup 1");
                Site.Until(() => form.Location == new System.Drawing.Point(start.X + 40, start.Y + 30));

                // The activity panel is the FlashPanel holding a ListBox; in xdotool, button 4 is
                // the wheel turned up and button 5 the wheel turned down.
                var activity = Site.Find<FlashPanel>(form, p => p.Controls.OfType<ListBox>().Any());
                Assert.True(Scrolls(activity, "click 4"));
                Mouse(Site.Find<NavItem>(form, n => n.Text == "News"), "click 1");
                Assert.True(Scrolls(list, "click 5 sleep 0.2 click 5"));
                // From the middle, the cursor moves up by half the height less 5, landing 5 pixels
                // below the list's top edge; after two wheel steps down, the item there is
                // expected at index 2. The -- stops xdotool from reading the negative offset as an
                // option.
                Mouse(list, "mousemove_relative --sync -- 0 -" + (list.Height / 2 - 5) + " sleep 0.2 click 1");
                Site.Until(() => list.SelectedIndex == 2);
                Assert.True(Scrolls(Site.Find<TextView>(form), "click 5"));

                // The window's own close glyph, not form.Close, must close or hide it.
                Mouse(Site.Find<WindowButton>(form, b => b.Kind == FlashTheme.Glyph.Close), "click 1");
                Site.Until(() => form.IsDisposed || !form.Visible);
            }
        }

        /// <summary>Real mouse input at the middle of a control, through xdotool.</summary>
        static void Mouse(Control c, string actions)
        {
            // xdotool works in screen pixels, so the control's centre is converted from client
            // coordinates.
            var p = c.PointToScreen(new System.Drawing.Point(c.Width / 2, c.Height / 2));
            // The window reads the cursor as it handles each event, so it pumps while xdotool runs.
            var xdotool = Process.Start("xdotool", "mousemove --sync " + p.X + " " + p.Y + " sleep 0.2 " + actions + " sleep 0.3");
            Site.Until(() => xdotool.HasExited);
        }

        /// <summary>Whether the wheel over the control changes what it shows.</summary>
        static bool Scrolls(Control c, string wheel)
        {
            // Renders the control off screen and encodes the BMP bytes, so two pictures compare as
            // plain strings.
            Func<string> picture = () =>
            {
                using (var b = new System.Drawing.Bitmap(c.Width, c.Height))
                {
                    c.DrawToBitmap(b, new System.Drawing.Rectangle(0, 0, c.Width, c.Height));
                    var m = new MemoryStream();
                    b.Save(m, System.Drawing.Imaging.ImageFormat.Bmp);
                    return Convert.ToBase64String(m.ToArray());
                }
            };
            string before = picture();
            Mouse(c, wheel);
            // Any changed pixel counts as a scroll.
            return picture() != before;
        }

        /// <summary>The /proc folder of the client started from the game folder, or null.</summary>
        static string Client(string game)
        {
            // Each numeric folder in /proc is a running process; reading one can fail when it ends
            // or cannot be read, and such a folder is skipped.
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
                try { if (File.ReadAllText(dir + "/cmdline").Contains(game + "/client.exe")) return dir; }
                catch (Exception) { }
            }
            return null;
        }
    }
}
