/*
 * Runs the game launcher's main window. It builds a scaled, owner-drawn layout with a sidebar,
 * three switchable pages and a bottom bar, then starts an update check and a news fetch once the
 * form is shown. The update check runs on a worker thread in Updater, whose callbacks come back to
 * the UI thread through UI() and drive the progress card, the stat cards, the activity log and the
 * client picker. The _busy and _launching flags decide when Play, Check again and the client
 * picker are usable. Play starts the chosen client and polls it with a timer until its window
 * appears. Settings changes are written to the ini file as soon as they happen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Glyph = OtcLauncher.FlashTheme.Glyph;

namespace OtcLauncher
{
    // Dark interface: custom-drawn frameless window, flat
    // panels, status pill, bottom bar with the game picker and actions.
    internal class MainForm : FlashForm, IMessageFilter
    {
        /// <summary>
        /// Sizes in 96-DPI pixels. Every use goes through S, so at 144 DPI TitleH 38 becomes 57.
        /// SideW is the sidebar width, BandH the bottom bar height, and Pad the gap between the
        /// sidebar and the page content.
        /// </summary>
        private const int WinW = 920, WinH = 600;
        private const int TitleH = 38, SideW = 186;
        private const int Pad = 18, BandH = 72;

        /// <summary>
        /// _cfg is shared and changed in place by settings, the client picker and the news feed.
        /// _root is the client folder: the launcher icon, banner, client exe and start log are all
        /// resolved against it. _ini is the path handed to Config.Save.
        /// </summary>
        private readonly Config _cfg;
        private readonly string _root, _ini;

        /// <summary>
        /// Created once in BuildUi and shared by every paint handler below, so the handlers never
        /// build fonts per paint, apart from the badge font in DrawBrand.
        /// </summary>
        private Font _fBody, _fSmall, _fTiny, _fCaps, _fSemi, _fTitle, _fBig, _fSign, _fMono, _fBrand;

        // Frame and pages
        private TitleBar _titleBar;
        /// <summary>
        /// _side is the left navigation column. _band is the bottom bar holding the client picker,
        /// Check again, the status text and Play.
        /// </summary>
        private FlashBand _side, _band;
        private NavItem[] _nav;
        private PageHead _head;
        private ShellPanel _pageUpdate, _pageNews, _pageSettings;

        // Update page
        private FlashPanel _cardProgress, _cardActivity;
        private StatCard _cardSpeed, _cardEta, _cardData;
        private PercentView _percent;
        private StepStrip _steps;
        /// <summary>
        /// _fileInfo and _log are created hidden. Their Text and Items only hold data, which
        /// DrawActivityCard paints itself.
        /// </summary>
        private Label _status, _speed, _eta, _downloaded, _fileInfo, _pathLabel;
        private Bar _fileBar, _totalBar;

        // News page
        private NewsList _newsList;
        private TextView _newsText;

        // Bottom bar
        private ListBox _log;
        private ComboBox _clientBox;
        private ComboBox _parallelBox;
        private CheckBox _autoStart, _autoClose;
        private Button _play;
        private FlashButton _recheck, _openFolder, _linkSite, _linkRegister, _linkDiscord;

        /// <summary>
        /// Stays null when no banner image exists or it fails to load. In that case no hero is
        /// added and _heroH stays 0.
        /// </summary>
        private Hero _hero;
        /// <summary>
        /// Extra height in scaled pixels added both to the window and to every update-page card
        /// through CardTop, so the cards sit below the banner.
        /// </summary>
        private int _heroH;
        /// <summary>
        /// Texts drawn by the paint handlers. Changing one only takes effect after the owning panel
        /// is invalidated, which SetPhase and ApplyStats do.
        /// </summary>
        private string _cardTitle = "", _cardSub = "", _filesLine = "", _pillText = "";
        /// <summary>
        /// Number of messages scrolled back from the newest. 0 means the log follows new messages.
        /// Only the mouse-wheel filter raises it, and StartCheck resets it.
        /// </summary>
        private int _logScroll;
        private Color _pillColor = FlashTheme.GoldColor;
        /// <summary>
        /// Index of the visible page: 0 Update, 1 News, 2 Settings. The wheel filter and UpdateHead
        /// read it.
        /// </summary>
        private int _page;
        /// <summary>
        /// Base address for opening a news item. It starts from the config and is replaced by the
        /// feed's website when the feed supplies one.
        /// </summary>
        private string _siteUrl;

        /// <summary>
        /// _clientsFromManifest makes a manifest client list win over the config list.
        /// _fillingClients mutes ClientChanged while the picker is refilled. _busy is true from
        /// StartCheck until Finished. _cancelled tells Finished that a stop was requested.
        /// _launching covers the time from Play until the launch monitor ends.
        /// </summary>
        private bool _clientsFromManifest, _fillingClients, _busy, _cancelled, _launching;
        /// <summary>
        /// Both are non-null only while a launch is being watched. StopLaunchMonitor disposes them
        /// and clears them.
        /// </summary>
        private Process _launchProcess;
        private System.Windows.Forms.Timer _launchTimer;
        private Updater _updater;
        /// <summary>
        /// The background thread running _updater.Run. StartCheck refuses to start a new check
        /// while this thread is still alive.
        /// </summary>
        private Thread _worker;

        private float _sc = 1f;   // desktop scale factor; recalculated in BuildUi

        /// <summary>
        /// The UI must be built before FillClients, because FillClients needs _clientBox and _play.
        /// </summary>
        public MainForm(Config cfg, string root, string ini)
        {
            _cfg = cfg; _root = root; _ini = ini; _siteUrl = cfg.Website;
            BuildUi();
            // Shows the client list from the config right away. A manifest list delivered later by
            // the updater replaces it.
            FillClients(ClientEntry.Parse(cfg.Clients), false);
            Application.AddMessageFilter(this);   // routes wheel scrolls to the control under the cursor
            // Deferred to Shown so the window handle exists. UI() drops callbacks that arrive
            // before the handle exists, so worker results posted earlier would be lost.
            Shown += delegate { StartCheck(); StartNews(); };
            // Asks a running update to stop and releases any launch timer and process before the
            // window goes away.
            FormClosing += delegate { if (_updater != null) _updater.Cancel(); StopLaunchMonitor(); };
            FormClosed += delegate { Application.RemoveMessageFilter(this); };
        }

        /// <summary>
        /// Scales a 96-DPI pixel value to the desktop DPI and rounds it. At 120 DPI, _sc is 1.25,
        /// so S(46) = 57.5, which rounds to 58.
        /// </summary>
        private int S(int v) { return (int)Math.Round(v * _sc); }

        // ---------------------------------------------------------------- UI

        private void BuildUi()
        {
            // Must run before the first S call, because every bound below depends on _sc.
            using (Graphics g = CreateGraphics()) _sc = g.DpiX / 96f;

            Text = _cfg.Title + " Launcher";
            AutoScaleMode = AutoScaleMode.None;   // manual scaling below
            // Called before ClientSize is set, because the banner height _heroH is added to the
            // window height.
            LoadBanner();
            // At 96 DPI with an 84-pixel banner, this gives a 920 × 684 client area.
            ClientSize = new Size(S(WinW), S(WinH) + _heroH);
            StartPosition = FormStartPosition.CenterScreen;

            _fBody  = new Font("Segoe UI", 9f);
            _fSmall = new Font("Segoe UI", 8.25f);
            _fTiny  = new Font("Segoe UI", 7.5f);
            _fCaps  = new Font("Segoe UI Semibold", 7.5f, FontStyle.Bold);
            _fSemi  = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            _fTitle = new Font("Segoe UI Semibold", 12f, FontStyle.Bold);
            _fBig   = new Font("Segoe UI", 25f, FontStyle.Regular);
            _fSign  = new Font("Segoe UI", 12f, FontStyle.Regular);
            _fMono  = new Font("Consolas", 8.25f);
            _fBrand = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold);
            Font = _fBody;
            // A missing or unreadable icon must not stop startup. Any failure is swallowed and the
            // default form icon stays.
            try
            {
                string ico = Path.Combine(_root, "launcher.ico");
                if (File.Exists(ico)) Icon = new Icon(ico);
                else Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }

            // Order matters. The page builders call PageBounds, which reads the final ClientSize.
            // BuildBand creates _play, _status and _clientBox. SetPhase needs _steps,
            // _cardProgress and _head, which exist only after these calls.
            BuildTitleBar();
            BuildSidebar();
            BuildHead();
            BuildUpdatePage();
            BuildNewsPage();
            BuildSettingsPage();
            BuildBand();

            SetPhase(0, "Checking for updates", "");
            ShowPage(0);
        }

        private void BuildTitleBar()
        {
            _titleBar = new TitleBar();
            _titleBar.Bounds = new Rectangle(0, 0, ClientSize.Width, S(TitleH));
            _titleBar.Caption = _cfg.Title.ToUpperInvariant();
            _titleBar.Subtitle = "LAUNCHER";
            _titleBar.CaptionFont = _fBrand;
            _titleBar.SubtitleFont = _fCaps;
            Controls.Add(_titleBar);

            // The close button fills the rightmost 46 scaled pixels of the title bar, and minimize
            // sits directly to its left.
            int btnW = S(46);
            WindowButton close = new WindowButton();
            close.Bounds = new Rectangle(_titleBar.Width - btnW, 0, btnW, S(TitleH));
            close.Kind = Glyph.Close;
            close.HoverColor = Color.FromArgb(178, 54, 42);
            close.Click += delegate { Close(); };
            _titleBar.Controls.Add(close);

            WindowButton min = new WindowButton();
            min.Bounds = new Rectangle(_titleBar.Width - btnW * 2, 0, btnW, S(TitleH));
            min.Kind = Glyph.Minimize;
            min.Click += delegate { WindowState = FormWindowState.Minimized; };
            _titleBar.Controls.Add(min);
        }

        private void BuildSidebar()
        {
            _side = new FlashBand();
            // Spans from under the title bar to the bottom edge, so the bottom band starts to the
            // right of it.
            _side.Bounds = new Rectangle(0, S(TitleH), S(SideW), ClientSize.Height - S(TitleH));
            _side.Fill = FlashTheme.SidebarColor;
            _side.BackColor = FlashTheme.SidebarColor;
            _side.RightRule = true;
            _side.Paint += DrawBrand;
            Controls.Add(_side);

            string[] names = new string[] { "Update", "News", "Settings" };
            Glyph[] glyphs = new Glyph[] { Glyph.Download, Glyph.News, Glyph.Sliders };
            _nav = new NavItem[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                // The for variable is shared by every delegate made in the loop. The copy gives
                // each click handler its own page number; without it every item would open page 3.
                int index = i;
                _nav[i] = new NavItem();
                _nav[i].Text = names[i];
                _nav[i].Kind = glyphs[i];
                _nav[i].Font = _fBody;
                // Items stack 48 pixels apart starting at 130, which leaves the upper sidebar to
                // the brand drawn by DrawBrand. Update sits at 130, News at 178 and Settings at
                // 226, before scaling.
                _nav[i].Bounds = new Rectangle(0, S(130 + i * 48), S(SideW) - 1, S(42));
                _nav[i].Click += delegate { ShowPage(index); };
                _side.Controls.Add(_nav[i]);
            }

            FlashHeader links = new FlashHeader();
            links.Text = "Links";
            links.Font = _fCaps;
            links.ForeColor = FlashTheme.FaintColor;
            links.BackColor = FlashTheme.SidebarColor;
            links.Bounds = new Rectangle(S(20), S(292), S(146), S(16));
            _side.Controls.Add(links);
            // Each link keeps its URL in Tag. The click reads Tag at click time, so ApplyFeed can
            // replace the address later.
            _linkSite = MakeLink("Website", _cfg.Website, Glyph.Globe, 0);
            _linkRegister = MakeLink("Register", _cfg.Register, Glyph.User, 1);
            _linkDiscord = MakeLink("Discord", _cfg.Discord, Glyph.Chat, 2);
            LayoutLinks();
        }

        private void DrawBrand(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            float scale = FlashTheme.Scale(g);

            int d = S(52);
            Rectangle badge = new Rectangle((_side.Width - d) / 2, S(26), d, d);
            FlashTheme.Fill(g, badge, d, Color.FromArgb(26, 38, 41));
            FlashTheme.Outline(g, badge, d, Color.FromArgb(120, FlashTheme.GoldColor), FlashTheme.Px(1.4f, scale));
            // An empty or null title falls back to the letter U, so Substring never runs on an
            // empty string.
            string letter = string.IsNullOrEmpty(_cfg.Title) ? "U" : _cfg.Title.Substring(0, 1).ToUpperInvariant();
            using (Font serif = new Font("Georgia", 20f, FontStyle.Bold))
                FlashTheme.Center(g, letter, serif, badge, FlashTheme.GoldColor);

            string t = (_cfg.Title ?? "").ToUpperInvariant();
            int spacing = FlashTheme.Px(1.6f, scale);
            int width = FlashTheme.SpacedWidth(g, t, _fBrand, spacing);
            // Centers the spaced title horizontally. When the text is wider than the sidebar, the
            // left edge is held at 8 scaled pixels instead of going negative.
            FlashTheme.Spaced(g, t, _fBrand, Math.Max(S(8), (_side.Width - width) / 2),
                new Rectangle(0, badge.Bottom + S(10), _side.Width, S(18)), FlashTheme.TextColor, spacing);
            int width2 = FlashTheme.SpacedWidth(g, "GAME LAUNCHER", _fTiny, spacing);
            FlashTheme.Spaced(g, "GAME LAUNCHER", _fTiny, Math.Max(S(8), (_side.Width - width2) / 2),
                new Rectangle(0, badge.Bottom + S(28), _side.Width, S(14)), FlashTheme.FaintColor, spacing);

            // This divider at 272 sits just above the Links header at 292 placed by BuildSidebar.
            FlashTheme.Hairline(g, S(20), S(272), _side.Width - S(40), Color.FromArgb(32, 46, 50));
            Rectangle ver = new Rectangle(0, _side.Height - S(46), _side.Width, S(16));
            FlashTheme.Center(g, "Launcher 1.3", _fTiny, ver, FlashTheme.FaintColor);
            // The year is read at every paint from the current clock.
            FlashTheme.Center(g, "© " + DateTime.Now.Year.ToString(System.Globalization.CultureInfo.InvariantCulture) + "  " + _cfg.Title,
                _fTiny, new Rectangle(0, _side.Height - S(28), _side.Width, S(16)), Color.FromArgb(70, 84, 86));
        }

        /// <summary>
        /// Builds a left-aligned ghost button in the sidebar. The index only gives the first
        /// position; LayoutLinks repositions the button afterwards.
        /// </summary>
        private FlashButton MakeLink(string text, string url, Glyph kind, int index)
        {
            FlashButton b = new FlashButton();
            b.Text = text;
            b.Kind = kind;
            b.Look = ButtonLook.Ghost;
            b.AlignLeft = true;
            b.Font = _fBody;
            b.ForeColor = FlashTheme.MutedColor;
            b.BackColor = FlashTheme.SidebarColor;
            b.Bounds = new Rectangle(S(14), S(314 + index * 36), S(158), S(32));
            // A null URL is stored as an empty string, so LayoutLinks hides the button and OpenUrl
            // ignores clicks on it.
            b.Tag = url ?? "";
            b.Click += delegate { OpenUrl(b.Tag as string); };
            _side.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Hides links with no address and packs the rest upward without gaps. With an empty
        /// website, Register moves to 314 and the third link to 350, before scaling.
        /// </summary>
        private void LayoutLinks()
        {
            FlashButton[] links = new FlashButton[] { _linkSite, _linkRegister, _linkDiscord };
            int next = 0;
            foreach (FlashButton b in links)
            {
                string url = b.Tag as string;
                bool has = !string.IsNullOrEmpty(url);
                b.Visible = has;
                if (has) { b.Top = S(314 + next * 36); next++; }
            }
        }

        private void BuildHead()
        {
            _head = new PageHead();
            // Sits right of the sidebar and below the title bar. Its bottom edge (38+16+54 = 108)
            // plus 12 is where PageBounds starts.
            _head.Bounds = new Rectangle(S(SideW + Pad), S(TitleH + 16), S(698), S(54));
            _head.TitleFont = _fTitle;
            _head.SubtitleFont = _fSmall;
            _head.PillFont = _fCaps;
            _head.Font = _fBody;
            Controls.Add(_head);
        }

        /// <summary>
        /// Loads the optional banner image from the client folder. A missing file leaves no hero.
        /// An unreadable one is caught, and _hero and _heroH are reset so the layout acts as if
        /// there were no banner.
        /// </summary>
        private void LoadBanner()
        {
            string path = Path.Combine(_root, "launcher-banner.png");
            if (!File.Exists(path)) return;
            try
            {
                _hero = new Hero();
                _hero.Picture = Image.FromFile(path);
                _heroH = S(84);
            }
            catch { _hero = null; _heroH = 0; }
        }

        /// <summary>
        /// Shared rectangle for all three pages. It starts 120 scaled pixels down, below the
        /// header, and ends 8 pixels above the bottom band. At 96 DPI with no banner the window is
        /// 600 high, so the page is 600 - 120 - 72 - 8 = 400 pixels tall.
        /// </summary>
        private Rectangle PageBounds()
        {
            return new Rectangle(S(SideW + Pad), S(TitleH + 16 + 54 + 12), S(698), ClientSize.Height - S(TitleH + 16 + 54 + 12) - S(BandH) - S(8));
        }

        /// <summary>
        /// _heroH is already scaled, so only y goes through S.
        /// </summary>
        private int CardTop(int y) { return _heroH + S(y); }

        private void BuildUpdatePage()
        {
            Rectangle page = PageBounds();
            _pageUpdate = new ShellPanel();
            _pageUpdate.Bounds = page;
            Controls.Add(_pageUpdate);
            int w = page.Width;

            if (_hero != null)
            {
                // The banner takes the space CardTop reserves, minus a 12-pixel gap above the
                // first card.
                _hero.Bounds = new Rectangle(0, 0, w, _heroH - S(12));
                _pageUpdate.Controls.Add(_hero);
            }

            _cardProgress = new FlashPanel();
            _cardProgress.Bounds = new Rectangle(0, CardTop(0), w, S(164));
            _cardProgress.Paint += DrawProgressCard;
            _pageUpdate.Controls.Add(_cardProgress);

            _totalBar = new Bar();
            _totalBar.Bounds = new Rectangle(S(20), S(80), w - S(40), S(12));
            _cardProgress.Controls.Add(_totalBar);

            _percent = new PercentView();
            // The percent view sits in the card's top-right corner and reads its value from
            // _totalBar. Total progress updates invalidate it.
            _percent.Bounds = new Rectangle(w - S(206), S(8), S(186), S(64));
            _percent.Source = _totalBar;
            _percent.BigFont = _fBig;
            _percent.SignFont = _fSign;
            _percent.CapsFont = _fCaps;
            _percent.Caption = "COMPLETED";
            _cardProgress.Controls.Add(_percent);

            _steps = new StepStrip();
            _steps.Bounds = new Rectangle(S(20), S(104), w - S(40), S(44));
            _steps.Font = _fSmall;
            _cardProgress.Controls.Add(_steps);

            // Splits the width into three cards with two gaps. The last card takes the rounding
            // remainder. At w = 698: statW = (698 - 24) / 3 = 224, and the third card is 698 - 472
            // = 226 wide.
            int gap = S(12);
            int statW = (w - gap * 2) / 3;
            Rectangle r1 = new Rectangle(0, CardTop(176), statW, S(66));
            Rectangle r2 = new Rectangle(statW + gap, CardTop(176), statW, S(66));
            Rectangle r3 = new Rectangle((statW + gap) * 2, CardTop(176), w - (statW + gap) * 2, S(66));
            _cardSpeed = MakeStat("Speed", Glyph.Bolt, r1, FlashTheme.GoldColor);
            _cardEta = MakeStat("Time left", Glyph.Clock, r2, Color.FromArgb(120, 190, 220));
            _cardData = MakeStat("Downloaded", Glyph.Package, r3, FlashTheme.GreenColor);
            _speed = MakeStatValue(_cardSpeed, "-");
            _eta = MakeStatValue(_cardEta, "-");
            _downloaded = MakeStatValue(_cardData, "-");

            _cardActivity = new FlashPanel();
            // The activity card fills whatever page height is left below the stat row. At 96 DPI
            // with no banner that is 400 - 254 = 146 pixels.
            _cardActivity.Bounds = new Rectangle(0, CardTop(254), w, page.Height - CardTop(254));
            _cardActivity.Paint += DrawActivityCard;
            _pageUpdate.Controls.Add(_cardActivity);
            int cw = _cardActivity.Width;

            // Its text is set by the file-progress callback, but the label itself is never shown.
            // DrawActivityCard paints the text, or a waiting line when it is empty.
            _fileInfo = new Label();
            _fileInfo.Text = "";
            _fileInfo.Bounds = new Rectangle(S(16), S(34), cw - S(32), S(16));
            _fileInfo.Visible = false;
            _cardActivity.Controls.Add(_fileInfo);

            _fileBar = new Bar();
            _fileBar.Bounds = new Rectangle(S(16), S(54), cw - S(32), S(6));
            _fileBar.From = Color.FromArgb(72, 108, 112);
            _fileBar.To = Color.FromArgb(126, 176, 168);
            _cardActivity.Controls.Add(_fileBar);

            // The hidden list is only the log store. AddLog adds to it and DrawLogRows paints its
            // rows onto the card.
            _log = new ListBox();
            _log.Bounds = new Rectangle(S(12), S(68), cw - S(24), _cardActivity.Height - S(80));
            _log.Visible = false;
            _log.DrawMode = DrawMode.OwnerDrawFixed;
            _log.ItemHeight = S(17);
            _log.IntegralHeight = false;
            _log.Font = _fSmall;
            _cardActivity.Controls.Add(_log);
        }

        private StatCard MakeStat(string caption, Glyph kind, Rectangle bounds, Color accent)
        {
            StatCard card = new StatCard();
            card.Bounds = bounds;
            card.Caption = caption;
            card.Kind = kind;
            card.Accent = accent;
            card.Font = _fCaps;
            _pageUpdate.Controls.Add(card);
            return card;
        }

        private Label MakeStatValue(StatCard card, string text)
        {
            Label l = new Label();
            l.Text = text;
            // Puts the value right of the card's icon area, 55 pixels in, and leaves a 14-pixel
            // right margin.
            l.Bounds = new Rectangle(S(55), S(30), card.Width - S(69), S(24));
            l.Font = _fSemi;
            l.ForeColor = FlashTheme.TextColor;
            l.BackColor = FlashTheme.CardColor;
            l.AutoEllipsis = true;
            card.Controls.Add(l);
            return l;
        }

        private void DrawProgressCard(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The 230-pixel reserve keeps the title and subtitle clear of the percent view, which
            // occupies the card's right 206 pixels.
            FlashTheme.Left(g, _cardTitle, _fTitle, new Rectangle(S(20), S(14), _cardProgress.Width - S(230), S(24)), FlashTheme.TextColor);
            FlashTheme.Left(g, _cardSub, _fSmall, new Rectangle(S(20), S(40), _cardProgress.Width - S(230), S(18)), FlashTheme.MutedColor);
        }

        private void DrawActivityCard(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            float scale = FlashTheme.Scale(g);
            FlashTheme.Spaced(g, "ACTIVITY", _fCaps, S(16), new Rectangle(0, S(10), _cardActivity.Width, S(16)),
                FlashTheme.FaintColor, FlashTheme.Px(1.4f, scale));
            FlashTheme.Right(g, _filesLine, _fTiny, new Rectangle(S(16), S(10), _cardActivity.Width - S(32), S(16)), FlashTheme.FaintColor);
            FlashTheme.Hairline(g, S(16), S(30), _cardActivity.Width - S(32), Color.FromArgb(34, 48, 52));
            // An empty file line means no file is in progress, so a placeholder is drawn in a
            // fainter color.
            string info = _fileInfo.Text;
            FlashTheme.Left(g, info.Length > 0 ? info : "waiting for the update server...", _fSmall,
                new Rectangle(S(16), S(34), _cardActivity.Width - S(32), S(18)), info.Length > 0 ? FlashTheme.MutedColor : FlashTheme.FaintColor);
            DrawLogRows(g);
        }

        /// <summary>
        /// The rectangle is at least one row tall, so LogRowCount never drops to zero on a very
        /// short card.
        /// </summary>
        private Rectangle LogArea()
        {
            const int top = 68;   // whole 17-px rows, just below the file bar
            return new Rectangle(S(12), S(top), _cardActivity.Width - S(24),
                Math.Max(S(17), _cardActivity.Height - S(top) - S(10)));
        }

        private int LogRowCount()
        {
            // At 96 DPI with a 146-pixel card, the area is 146 - 68 - 10 = 68 pixels tall, which
            // gives 4 rows.
            return Math.Max(1, LogArea().Height / S(17));
        }

        // The log scrolls one message at a time (wheel), newest at the bottom.
        private void DrawLogRows(Graphics g)
        {
            Rectangle area = LogArea();
            int itemH = S(17);
            int count = LogRowCount();
            int total = _log.Items.Count;
            // Picks the window of rows to show. With 50 messages, 4 rows and _logScroll 3, rows 43
            // to 46 are drawn. With fewer messages than rows, drawing starts at 0.
            int first = Math.Max(0, total - count - _logScroll);
            for (int i = 0; i < count && first + i < total; i++)
            {
                string line = _log.Items[first + i].ToString();
                string stamp = "";
                string text = line;
                // AddLog joins the time and the text with two spaces. The first double space
                // splits them into a stamp column and a message column. A line without one is
                // drawn whole in the message column.
                int split = line.IndexOf("  ", StringComparison.Ordinal);
                if (split > 0) { stamp = line.Substring(0, split); text = line.Substring(split + 2); }
                int y = area.Y + i * itemH;
                Rectangle tr = new Rectangle(area.X + S(4), y, S(62), itemH);
                FlashTheme.Left(g, stamp, _fMono, tr, Color.FromArgb(78, 94, 96));
                Rectangle ir = new Rectangle(tr.Right + S(6), y, Math.Max(1, area.Right - tr.Right - S(10)), itemH);
                // Messages starting with ERROR are red, messages starting with "OK: " are muted
                // green, and everything else is muted.
                Color color = text.StartsWith("ERROR", StringComparison.Ordinal) ? FlashTheme.RedColor
                            : text.StartsWith("OK: ", StringComparison.Ordinal) ? Color.FromArgb(118, 150, 132) : FlashTheme.MutedColor;
                FlashTheme.Left(g, text, _fSmall, ir, color);
            }
            // While scrolled back, a hint in the bottom-right corner tells the user how to return
            // to following new messages.
            if (_logScroll > 0)
                FlashTheme.Right(g, "scrolled back - wheel down to follow", _fTiny,
                    new Rectangle(area.X, area.Bottom - S(14), area.Width - S(6), S(14)), Color.FromArgb(96, 112, 112));
        }

        // Wheel goes where the cursor is: over a scroll view it scrolls that
        // view, over the log it steps one message. ComboBox never uses the wheel.
        public bool PreFilterMessage(ref Message m)
        {
            // 0x020A is the Windows mouse-wheel message. It is only handled while this window
            // holds focus. Returning false lets the message go on normally.
            if (m.Msg != 0x020A || !ContainsFocus) return false;
            // The high word of WParam is the signed wheel delta in 120-unit notches. One notch up
            // gives +1 and one down gives -1. A movement smaller than a notch gives 0 and is
            // passed through.
            int delta = ((short)((m.WParam.ToInt64() >> 16) & 0xFFFF)) / 120;
            if (delta == 0) return false;
            Point cursor = Control.MousePosition;
            Rectangle screen = RectangleToScreen(ClientRectangle);
            // Ignores wheel input while the cursor is outside the client area.
            if (!screen.Contains(cursor)) return false;
            Control over = FindTarget(this, cursor);
            ScrollView sv = over as ScrollView;
            // A scroll view under the cursor scrolls by the notch count, and the message is
            // consumed.
            if (sv != null) { sv.ScrollBy(delta); return true; }
            // Over the activity card on the Update page, wheel up moves back through older
            // messages and wheel down returns toward the newest. The offset is clamped to 0..max.
            // With 50 messages and 4 rows, max is 46.
            if (_page == 0 && _cardActivity != null
                && _pageUpdate.RectangleToScreen(_cardActivity.Bounds).Contains(cursor))
            {
                int max = Math.Max(0, _log.Items.Count - LogRowCount());
                _logScroll = Math.Max(0, Math.Min(max, _logScroll + delta));
                _cardActivity.Invalidate();
                return true;
            }
            // Over a closed combo box the message is consumed, so the wheel cannot change the
            // selection. Over an open drop-down it passes through so the list can scroll.
            ComboBox combo = over as ComboBox;
            return combo != null && !combo.DroppedDown;
        }

        /// <summary>
        /// Depth-first search for the deepest visible control whose screen rectangle holds the
        /// point. The first matching child in collection order wins. It returns null when no child
        /// matches, and the caller then treats the point as being over the form.
        /// </summary>
        private static Control FindTarget(Control parent, Point screenPoint)
        {
            foreach (Control c in parent.Controls)
            {
                if (!c.Visible) continue;
                if (c.RectangleToScreen(c.ClientRectangle).Contains(screenPoint))
                {
                    Control inner = FindTarget(c, screenPoint);
                    return inner != null ? inner : c;
                }
            }
            return null;
        }

        private void BuildNewsPage()
        {
            Rectangle page = PageBounds();
            _pageNews = new ShellPanel();
            _pageNews.Bounds = page;
            _pageNews.Visible = false;
            Controls.Add(_pageNews);

            int listW = S(290);
            FlashPanel listHost = new FlashPanel();
            listHost.Bounds = new Rectangle(0, 0, listW, page.Height);
            listHost.Padding = new Padding(S(6));
            _pageNews.Controls.Add(listHost);

            _newsList = new NewsList();
            _newsList.Dock = DockStyle.Fill;
            _newsList.BackColor = FlashTheme.CardColor;
            _newsList.ForeColor = FlashTheme.TextColor;
            _newsList.RowHeight = S(44);
            _newsList.Font = _fBody;
            _newsList.DrawRow = DrawNewsRow;
            _newsList.SelectedIndexChanged += delegate { ShowSelectedNews(); };
            _newsList.DoubleClick += delegate { OpenSelectedNews(); };
            // This placeholder stays when no news address is set, because StartNews returns early.
            // Otherwise ApplyFeed or the error path replaces it.
            _newsList.Items.Add(string.IsNullOrEmpty(_cfg.NewsUrl) ? "News are turned off." : "Loading news...");
            listHost.Controls.Add(_newsList);

            FlashPanel textHost = new FlashPanel();
            textHost.Bounds = new Rectangle(listW + S(12), 0, page.Width - listW - S(12), page.Height);
            textHost.Padding = new Padding(S(12));
            _pageNews.Controls.Add(textHost);

            _newsText = new TextView();
            _newsText.Dock = DockStyle.Fill;
            _newsText.BackColor = FlashTheme.CardColor;
            _newsText.ForeColor = FlashTheme.TextColor;
            _newsText.Font = new Font("Segoe UI", 9.5f);
            textHost.Controls.Add(_newsText);
        }

        private void BuildSettingsPage()
        {
            Rectangle page = PageBounds();
            _pageSettings = new ShellPanel();
            _pageSettings.Bounds = page;
            _pageSettings.Visible = false;
            Controls.Add(_pageSettings);
            int w = page.Width;

            FlashPanel startup = new FlashPanel();
            startup.Bounds = new Rectangle(0, 0, w, S(112));
            startup.Paint += delegate (object s2, PaintEventArgs e2)
            {
                CardCaption(e2.Graphics, startup, "Startup", "What happens after the client files are ready");
            };
            _pageSettings.Controls.Add(startup);

            // MakeCheck sets Checked before the handler is attached, so building the page never
            // triggers a save.
            _autoStart = MakeCheck("Start the game automatically", new Rectangle(S(20), S(50), S(300), S(22)), _cfg.AutoStart);
            _autoStart.CheckedChanged += delegate
            {
                // Each toggle updates the shared config and writes that one key to the ini file
                // immediately.
                _cfg.AutoStart = _autoStart.Checked;
                Config.Save(_ini, "autostart", _cfg.AutoStart ? "1" : "0", _cfg);
            };
            startup.Controls.Add(_autoStart);

            _autoClose = MakeCheck("Close the launcher after the game starts", new Rectangle(S(20), S(78), S(340), S(22)), _cfg.AutoClose);
            _autoClose.CheckedChanged += delegate
            {
                _cfg.AutoClose = _autoClose.Checked;
                Config.Save(_ini, "autoclose", _cfg.AutoClose ? "1" : "0", _cfg);
            };
            startup.Controls.Add(_autoClose);

            FlashPanel install = new FlashPanel();
            install.Bounds = new Rectangle(0, S(124), w, S(112));
            install.Paint += delegate (object s2, PaintEventArgs e2)
            {
                CardCaption(e2.Graphics, install, "Game files", "Folder the launcher keeps up to date");
            };
            _pageSettings.Controls.Add(install);

            _pathLabel = new Label();
            _pathLabel.Text = _root;
            _pathLabel.Bounds = new Rectangle(S(20), S(56), w - S(220), S(20));
            _pathLabel.Font = _fSmall;
            _pathLabel.ForeColor = FlashTheme.MutedColor;
            _pathLabel.BackColor = FlashTheme.CardColor;
            _pathLabel.AutoEllipsis = true;
            install.Controls.Add(_pathLabel);

            _openFolder = new FlashButton();
            _openFolder.Text = "Open folder";
            _openFolder.Kind = Glyph.Folder;
            _openFolder.Look = ButtonLook.Outline;
            _openFolder.Font = _fBody;
            _openFolder.Bounds = new Rectangle(w - S(180), S(54), S(160), S(36));
            _openFolder.Click += delegate { OpenFolder(); };
            install.Controls.Add(_openFolder);

            FlashPanel network = new FlashPanel();
            network.Bounds = new Rectangle(0, S(248), w, S(112));
            network.Paint += delegate (object s2, PaintEventArgs e2)
            {
                CardCaption(e2.Graphics, network, "Download", "More connections help with many small files");
                // Shows the manifest address read from the config, below the caption and right of
                // the connection picker.
                FlashTheme.Left(e2.Graphics, _cfg.ManifestUrl, _fTiny, new Rectangle(S(200), S(62), network.Width - S(220), S(20)), Color.FromArgb(84, 100, 102));
            };
            _pageSettings.Controls.Add(network);

            _parallelBox = new FlashComboBox();
            _parallelBox.Bounds = new Rectangle(S(20), S(56), S(160), S(36));
            _parallelBox.Font = _fBody;
            _parallelBox.ItemHeight = S(22);
            // Offers 1 to 8 connections. Item i-1 stands for i connections.
            for (int i = 1; i <= 8; i++)
                _parallelBox.Items.Add(i.ToString(System.Globalization.CultureInfo.InvariantCulture) + (i == 1 ? " connection" : " connections"));
            // Maps the saved value to an item index and clamps it. Parallel 0 selects 1
            // connection, and Parallel 12 selects 8. The handler is attached afterwards, so this
            // initial choice is not saved.
            _parallelBox.SelectedIndex = Math.Max(0, Math.Min(7, _cfg.Parallel - 1));
            _parallelBox.SelectedIndexChanged += delegate
            {
                // Index 3 stores Parallel 4 and writes it to the ini file at once.
                _cfg.Parallel = _parallelBox.SelectedIndex + 1;
                Config.Save(_ini, "parallel", _cfg.Parallel.ToString(System.Globalization.CultureInfo.InvariantCulture), _cfg);
            };
            network.Controls.Add(_parallelBox);
        }

        /// <summary>
        /// Draws the gold spaced caption and the faint subtitle shared by the settings cards.
        /// </summary>
        private void CardCaption(Graphics g, Control card, string title, string subtitle)
        {
            float scale = FlashTheme.Scale(g);
            FlashTheme.Spaced(g, title.ToUpperInvariant(), _fCaps, S(20),
                new Rectangle(0, S(14), card.Width, S(16)), FlashTheme.GoldColor, FlashTheme.Px(1.4f, scale));
            FlashTheme.Left(g, subtitle, _fTiny, new Rectangle(S(20), S(30), card.Width - S(40), S(16)), FlashTheme.FaintColor);
        }

        private CheckBox MakeCheck(string text, Rectangle bounds, bool value)
        {
            FlashCheckBox c = new FlashCheckBox();
            c.Text = text;
            c.Bounds = bounds;
            c.Checked = value;
            c.Font = _fBody;
            c.ForeColor = FlashTheme.TextColor;
            c.BackColor = FlashTheme.CardColor;
            return c;
        }

        private void BuildBand()
        {
            _band = new FlashBand();
            // Starts at the sidebar's right edge, so the sidebar runs full height beside it.
            _band.Bounds = new Rectangle(S(SideW), ClientSize.Height - S(BandH), ClientSize.Width - S(SideW), S(BandH));
            _band.Fill = Color.FromArgb(12, 18, 20);
            _band.BackColor = Color.FromArgb(12, 18, 20);
            _band.TopRule = true;
            Controls.Add(_band);

            // Vertically centers the 40-pixel controls in the 72-pixel band: (72 - 40) / 2 = 16.
            int y = (S(BandH) - S(40)) / 2;

            _clientBox = new FlashComboBox();
            _clientBox.Bounds = new Rectangle(S(Pad), y, S(150), S(40));
            _clientBox.Font = _fBody;
            _clientBox.ItemHeight = S(22);
            _clientBox.BackColor = Color.FromArgb(12, 18, 20);
            _clientBox.DrawItem += DrawComboItem;
            // Selection changes made by FillClients are muted through _fillingClients. Only user
            // choices reach ClientChanged.
            _clientBox.SelectedIndexChanged += delegate { ClientChanged(); };
            _band.Controls.Add(_clientBox);

            _recheck = new FlashButton();
            _recheck.Text = "Check again";
            _recheck.Kind = Glyph.Refresh;
            _recheck.Look = ButtonLook.Outline;
            _recheck.Font = _fBody;
            _recheck.BackColor = Color.FromArgb(12, 18, 20);
            _recheck.Bounds = new Rectangle(S(180), y, S(152), S(40));
            _recheck.Click += delegate
            {
                // The same button is Cancel while a check runs and Check again otherwise.
                // StartCheck and Finished swap its text and glyph.
                if (_busy) CancelCheck(); else StartCheck();
            };
            _band.Controls.Add(_recheck);

            FlashButton play = new FlashButton();
            play.Text = "PLAY";
            play.Kind = Glyph.Play;
            play.Look = ButtonLook.Primary;
            play.Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold);
            play.BackColor = Color.FromArgb(12, 18, 20);
            play.Bounds = new Rectangle(_band.Width - S(Pad) - S(170), y, S(170), S(40));
            // Stays disabled until FillClients, through UpdatePlayEnabled, or a finished check
            // confirms the client exe exists.
            play.Enabled = false;
            _play = play;
            _play.Click += delegate { Play(); };
            _band.Controls.Add(_play);

            int statusLeft = S(348);
            _status = new Label();
            _status.Text = "Starting...";
            // Fills the gap between Check again and Play. The width never drops below 60 scaled
            // pixels.
            _status.Bounds = new Rectangle(statusLeft, y, Math.Max(S(60), _play.Left - S(14) - statusLeft), S(40));
            _status.Font = _fSmall;
            _status.ForeColor = FlashTheme.MutedColor;
            _status.BackColor = Color.FromArgb(12, 18, 20);
            _status.TextAlign = ContentAlignment.MiddleLeft;
            _status.AutoEllipsis = true;
            _band.Controls.Add(_status);
        }

        /// <summary>
        /// Shows exactly one of the three page panels, marks the matching navigation item, and
        /// refreshes the header.
        /// </summary>
        private void ShowPage(int page)
        {
            _page = page;
            for (int i = 0; i < _nav.Length; i++) _nav[i].Active = (i == page);
            _pageUpdate.Visible = (page == 0);
            _pageNews.Visible = (page == 1);
            _pageSettings.Visible = (page == 2);
            UpdateHead();
        }

        // The page header mirrors the current page.
        private void UpdateHead()
        {
            if (_page == 1)
            {
                _head.Kind = Glyph.News;
                _head.Title = "News";
                _head.Subtitle = "Latest posts from the website";
            }
            else if (_page == 2)
            {
                _head.Kind = Glyph.Sliders;
                _head.Title = "Settings";
                _head.Subtitle = "Launcher options, saved in launcher.ini";
            }
            else
            {
                _head.Kind = Glyph.Download;
                _head.Title = "Update";
                _head.Subtitle = "Client files are verified and downloaded here";
            }
            // The pill copies the state last set by SetPhase, so it stays correct when pages are
            // switched.
            _head.Pill = _pillText;
            _head.PillColor = _pillColor;
            _head.Invalidate();
        }

        // ---------------------------------------------------------- progress

        private void SetPhase(int phase, string title, string sub)
        {
            // Maps a phase number to the header pill. 1 downloading, 2 ready or running, 3 error,
            // 4 starting, 5 stopped, and 0 or any other value means checking.
            switch (phase)
            {
                case 1: _pillText = "DOWNLOADING"; _pillColor = FlashTheme.GoldColor; break;
                case 2: _pillText = "UP TO DATE"; _pillColor = FlashTheme.GreenColor; break;
                case 3: _pillText = "ERROR"; _pillColor = FlashTheme.RedColor; break;
                case 4: _pillText = "STARTING"; _pillColor = FlashTheme.GreenColor; break;
                case 5: _pillText = "STOPPED"; _pillColor = FlashTheme.MutedColor; break;
                default: _pillText = "CHECKING"; _pillColor = Color.FromArgb(120, 190, 220); break;
            }
            // Step strip: phases 0 and 5 highlight the first step, phase 1 the second, and phases
            // 2, 3 and 4 the third. Phase 3 also marks the step as failed.
            _steps.SetCurrent(phase == 0 || phase == 5 ? 0 : (phase == 1 ? 1 : 2), phase == 3);
            _cardTitle = title;
            _cardSub = sub;
            _cardProgress.Invalidate();
            UpdateHead();
        }

        private void ApplyStats(Updater.Stats s)
        {
            // Phase 0 is verification. The subtitle counts checked files only once the server file
            // count is known.
            if (s.Phase == 0)
            {
                SetPhase(0, "Checking client files", s.FilesOnServer > 0
                    ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} of {1} files checked", s.FilesDone, s.FilesOnServer) : "");
                _filesLine = s.FilesOnServer > 0 ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} files on server", s.FilesOnServer) : "";
                _eta.Text = "-";
                _downloaded.Text = "-";
            }
            else if (s.Phase == 1)
            {
                // During download the subtitle shows both file and byte progress, for example "3
                // of 10 files · 1.2 MB of 8 MB", using Fmt for sizes.
                SetPhase(1, "Downloading update", string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0} of {1} files   ·   {2} of {3}", s.FilesDone, s.FilesQueued, Fmt.Size(s.BytesDone), Fmt.Size(s.BytesTotal)));
                _filesLine = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0} files on server   ·   {1} to download", s.FilesOnServer, s.FilesQueued);
                _eta.Text = Fmt.Duration(s.SecondsLeft);
                _downloaded.Text = Fmt.Size(s.BytesDone);
            }
            else
            {
                // Any later phase only refreshes the counters. The card title and pill are left
                // for Finished. A zero byte count keeps the last downloaded size visible.
                _filesLine = s.FilesOnServer > 0 ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} files on server", s.FilesOnServer) : "";
                if (s.BytesDone > 0) _downloaded.Text = Fmt.Size(s.BytesDone);
                _eta.Text = "-";
            }
            _cardActivity.Invalidate();
        }

        // ------------------------------------------------------------ Actions

        private static void OpenUrl(string url)
        {
            // Only http and https addresses are opened through the shell. Any other value, such as
            // a local path or another scheme coming from the config or the news feed, is ignored,
            // and a failing start is swallowed.
            if (string.IsNullOrEmpty(url)) return;
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        private void OpenFolder()
        {
            // Opens the client folder through the shell. A failure is reported in the activity log
            // rather than in a dialog.
            try { Process.Start(new ProcessStartInfo(_root) { UseShellExecute = true }); }
            catch (Exception ex) { AddLog("Cannot open the folder: " + ex.Message); }
        }

        // ----------------------------------------------------------- News feed

        private void StartNews()
        {
            // Fetches the feed on a background thread so the window stays responsive. Both the
            // result and a failure are applied on the UI thread through UI().
            string url = _cfg.NewsUrl;
            if (string.IsNullOrEmpty(url)) return;
            new Thread(delegate ()
            {
                try
                {
                    NewsFeed feed = NewsFeed.Fetch(url);
                    UI(delegate { ApplyFeed(feed); });
                }
                catch (Exception ex)
                {
                    // On failure the list shows one placeholder line and the text pane shows the
                    // exception message.
                    UI(delegate
                    {
                        _newsList.Items.Clear();
                        _newsList.Items.Add("News could not be loaded.");
                        _newsList.Reset();
                        _newsText.Text = ex.Message;
                    });
                }
            }) { IsBackground = true }.Start();
        }

        private void ApplyFeed(NewsFeed f)
        {
            // Values from the feed override the configured links, but only when they are
            // non-empty. LayoutLinks then shows or hides and repositions the buttons.
            if (!string.IsNullOrEmpty(f.Website))
            {
                _siteUrl = f.Website;
                _linkSite.Tag = f.Website;
            }
            if (!string.IsNullOrEmpty(f.Register)) _linkRegister.Tag = f.Register;
            if (!string.IsNullOrEmpty(f.Discord)) _linkDiscord.Tag = f.Discord;
            LayoutLinks();
            if (!string.IsNullOrEmpty(f.Title))
            {
                // The new title is only set in memory here. The sidebar is invalidated because
                // DrawBrand paints the title and its first letter.
                _cfg.Title = f.Title;
                _titleBar.Caption = f.Title.ToUpperInvariant();
                _titleBar.Invalidate();
                _side.Invalidate();
                Text = f.Title + " Launcher";
            }

            // Replaces the whole list. With no items a placeholder is shown. Only real items get
            // an initial selection, which raises SelectedIndexChanged and fills the text pane.
            _newsList.Items.Clear();
            foreach (NewsItem it in f.Items) _newsList.Items.Add(it);
            if (f.Items.Count == 0) _newsList.Items.Add("No news yet.");
            _newsList.Reset();
            if (f.Items.Count > 0) _newsList.SelectedIndex = 0;
        }

        private void DrawNewsRow(Graphics g, Rectangle bounds, object item, bool selected, bool hover)
        {
            // Paints one news row. Non-NewsItem entries such as the placeholders are drawn as
            // plain muted text. Real items get a title, a date and author line, and a divider, and
            // the selected item also gets a gold bar on its left.
            using (SolidBrush back = new SolidBrush(selected ? FlashTheme.CardHiColor : (hover ? Color.FromArgb(28, 39, 43) : FlashTheme.CardColor)))
                g.FillRectangle(back, bounds);
            NewsItem ni = item as NewsItem;
            Rectangle text = new Rectangle(bounds.X + S(12), bounds.Y + S(4), bounds.Width - S(34), bounds.Height - S(8));
            if (ni == null)
            {
                FlashTheme.Left(g, item.ToString(), _fSmall, text, FlashTheme.MutedColor);
                return;
            }
            if (selected)
            {
                int bw = S(3);
                FlashTheme.Fill(g, new Rectangle(bounds.X + S(2), bounds.Y + S(6), bw, Math.Max(1, bounds.Height - S(12))), bw, FlashTheme.GoldColor);
            }
            FlashTheme.Left(g, ni.Title, _fSemi, new Rectangle(text.X, text.Y, text.Width, S(19)), selected ? FlashTheme.GoldColor : FlashTheme.TextColor);
            // The date is always shown as year-month-day. The author part is added only when the
            // author is not empty.
            FlashTheme.Left(g, ni.Date.ToString("yyyy-MM-dd") + (ni.Author.Length > 0 ? "   ·   " + ni.Author : ""), _fTiny,
                new Rectangle(text.X, text.Y + S(19), text.Width, S(15)), FlashTheme.FaintColor);
            FlashTheme.Hairline(g, bounds.X + S(12), bounds.Bottom - 1, bounds.Width - S(24), Color.FromArgb(32, 46, 50));
        }

        private void ShowSelectedNews()
        {
            NewsItem ni = _newsList.SelectedItem as NewsItem;
            // Placeholder strings are not NewsItem, so selecting one leaves the text pane
            // unchanged.
            if (ni == null) return;
            _newsText.Text = ni.Text.Length > 0 ? ni.Text : "(no content)";
        }

        private void OpenSelectedNews()
        {
            NewsItem ni = _newsList.SelectedItem as NewsItem;
            // Builds the item address from the site base with a trailing slash added. Item 42
            // opens the site's "/?view=42" page. Without a site address or a real item, nothing
            // opens.
            if (ni == null || string.IsNullOrEmpty(_siteUrl)) return;
            string baseUrl = _siteUrl;
            if (!baseUrl.EndsWith("/")) baseUrl += "/";
            OpenUrl(baseUrl + "?view=" + ni.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // ------------------------------------------------------------ Clients

        private void FillClients(List<ClientEntry> list, bool fromManifest)
        {
            // A null or empty list keeps the current entries. Once the manifest has supplied a
            // list, later config lists are ignored, so the server's list wins.
            if (list == null || list.Count == 0) return;
            if (_clientsFromManifest && !fromManifest) return;
            _clientsFromManifest = fromManifest;
            // Clearing and refilling raise SelectedIndexChanged. The flag makes ClientChanged skip
            // those events, so refilling never saves a choice. The finally block clears the flag
            // even if filling throws.
            _fillingClients = true;
            try
            {
                _clientBox.Items.Clear();
                int selected = -1;
                for (int i = 0; i < list.Count; i++)
                {
                    _clientBox.Items.Add(list[i]);
                    // Re-selects the configured exe by a case-insensitive name match. With
                    // duplicate names, the last match wins.
                    if (string.Equals(list[i].Exe, _cfg.Exe, StringComparison.OrdinalIgnoreCase)) selected = i;
                }
                // When the configured exe is not in the list, the first entry is chosen. _cfg.Exe
                // is updated in memory only.
                if (selected < 0) { selected = 0; _cfg.Exe = list[0].Exe; }
                _clientBox.SelectedIndex = selected;
            }
            finally { _fillingClients = false; }
            UpdatePlayEnabled();
        }

        private void DrawComboItem(object sender, DrawItemEventArgs e)
        {
            // The background is painted before the index check, so a draw call with no item (index
            // -1) still gets the theme color.
            bool sel = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush br = new SolidBrush(sel ? Color.FromArgb(34, 48, 52) : FlashTheme.PanelColor))
                e.Graphics.FillRectangle(br, e.Bounds);
            if (e.Index < 0 || e.Index >= _clientBox.Items.Count) return;
            Rectangle tr = new Rectangle(e.Bounds.X + S(10), e.Bounds.Y, e.Bounds.Width - S(12), e.Bounds.Height);
            FlashTheme.Left(e.Graphics, _clientBox.Items[e.Index].ToString(), e.Font, tr, sel ? FlashTheme.GoldColor : FlashTheme.TextColor);
        }

        private void ClientChanged()
        {
            if (_fillingClients) return;
            ClientEntry ce = _clientBox.SelectedItem as ClientEntry;
            if (ce == null) return;
            _cfg.Exe = ce.Exe;
            // A user's pick is written to the ini file at once, and Play availability is rechecked
            // for the new exe.
            Config.Save(_ini, "exe", ce.Exe, _cfg);
            UpdatePlayEnabled();
        }

        private void UpdatePlayEnabled()
        {
            // Play needs no running check, no launch in progress, and the selected exe present in
            // the client folder.
            _play.Enabled = !_busy && !_launching && File.Exists(Path.Combine(_root, _cfg.Exe));
        }

        // ------------------------------------------------------------- Check

        private void StartCheck()
        {
            // Does nothing during a launch or while the previous worker thread is still alive, so
            // two updaters never run at once.
            if (_launching) return;
            if (_worker != null && _worker.IsAlive) return;

            // Resets all progress displays and clears the log before the new run, so numbers from
            // the last run never mix in.
            _busy = true;
            _cancelled = false;
            _play.Enabled = false;
            _recheck.Text = "Cancel";
            _recheck.Kind = Glyph.Cancel;
            _recheck.Enabled = true;
            _log.Items.Clear();
            _logScroll = 0;
            _fileBar.Value = 0;
            _fileBar.Caption = "";
            _totalBar.Value = 0;
            _totalBar.Caption = "";
            _fileInfo.Text = "";
            _speed.Text = "-";
            _eta.Text = "-";
            _downloaded.Text = "-";
            _filesLine = "";
            SetPhase(0, "Checking for updates", "Contacting the update server...");
            _percent.Invalidate();

            // Every callback runs on the worker thread and only posts work to the UI thread. All
            // callbacks are assigned before the thread starts, so no early event is missed.
            _updater = new Updater(_cfg, _root);
            _updater.OnStatus = delegate (string s) { UI(delegate { _status.Text = s; }); };
            _updater.OnLog = delegate (string s) { UI(delegate { AddLog(s); }); };
            _updater.OnSpeed = delegate (string s) { UI(delegate { _speed.Text = s.Length > 0 ? s : "-"; }); };
            _updater.OnClients = delegate (List<ClientEntry> list) { UI(delegate { FillClients(list, true); }); };
            _updater.OnStats = delegate (Updater.Stats st) { UI(delegate { ApplyStats(st); }); };
            _updater.OnFileProgress = delegate (double v, string t) { UI(delegate { _fileBar.Value = v; _fileInfo.Text = t; _cardActivity.Invalidate(); }); };
            _updater.OnTotalProgress = delegate (double v, string t) { UI(delegate { _totalBar.Value = v; _percent.Invalidate(); }); };
            _updater.OnFinished = delegate (bool ok, string msg) { UI(delegate { Finished(ok, msg); }); };

            _worker = new Thread(new ThreadStart(_updater.Run));
            _worker.IsBackground = true;
            _worker.Start();
        }

        private void CancelCheck()
        {
            // Sets _cancelled so that Finished reports a stop rather than an error. Check again
            // stays disabled until Finished re-enables it.
            if (_updater == null) return;
            _cancelled = true;
            _recheck.Enabled = false;
            _status.Text = "Stopping...";
            _updater.Cancel();
        }

        private void Finished(bool ok, string msg)
        {
            // Runs on the UI thread when the worker reports its end. It restores the Check again
            // button and clears per-file progress before the outcome is shown.
            _busy = false;
            _recheck.Text = "Check again";
            _recheck.Kind = Glyph.Refresh;
            _recheck.Enabled = true;
            _fileInfo.Text = "";
            _fileBar.Value = 0;
            _speed.Text = "-";
            _eta.Text = "-";

            // A successful run carrying this marker means a new launcher was downloaded. The
            // window restarts instead of showing the outcome, and Play is not re-enabled.
            if (ok && msg == "SELFUPDATE")
            {
                AddLog("New launcher version - restarting.");
                RestartWithNewLauncher();
                return;
            }

            AddLog(msg);
            UpdatePlayEnabled();
            // Success takes precedence over a stop request. A run that was cancelled but still
            // reported success shows Ready and may auto-start.
            if (ok)
            {
                SetPhase(2, "Ready to play", msg);
                _play.Focus();
                if (_cfg.AutoStart) Play();
            }
            else if (_cancelled)
            {
                SetPhase(5, "Update stopped", "Press Check again when you want to continue.");
                _status.Text = "Update stopped.";
            }
            else
            {
                SetPhase(3, "Update failed", msg);
                _status.Text = "Error: " + msg;
            }
            // Cleared so the next run starts without a stale stop request.
            _cancelled = false;
            _percent.Invalidate();
        }

        private void AddLog(string s)
        {
            // Stamps each message with the local time, which DrawLogRows later splits off. Empty
            // messages are dropped.
            if (string.IsNullOrEmpty(s)) return;
            _log.Items.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + s);
            // Keeps at most 400 messages by dropping the oldest. A scrolled-back offset shrinks by
            // one with each dropped message.
            if (_log.Items.Count > 400)
            {
                _log.Items.RemoveAt(0);
                if (_logScroll > 0) _logScroll--;
            }
            if (_cardActivity != null) _cardActivity.Invalidate();
        }

        private void UI(Action a)
        {
            // Posts the action to the UI thread without waiting. Calls made before the handle
            // exists or after disposal are dropped. A post that still fails during closing is
            // swallowed.
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(a); } catch { }
        }

        private void StopLaunchMonitor()
        {
            // Ends launch tracking. The fields are nulled, so a second call does nothing more, and
            // _launching is cleared so UpdatePlayEnabled can enable Play again.
            if (_launchTimer != null)
            {
                _launchTimer.Stop();
                _launchTimer.Dispose();
                _launchTimer = null;
            }
            if (_launchProcess != null)
            {
                _launchProcess.Dispose();
                _launchProcess = null;
            }
            _launching = false;
        }

        private void LogLaunch(string message)
        {
            // Writes each launch step to the activity log and appends it with a full timestamp to
            // a log file in the client folder. File errors are ignored so logging never interrupts
            // the launch.
            AddLog(message);
            try
            {
                File.AppendAllText(Path.Combine(_root, "launcher-start.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine);
            }
            catch { }
        }

        private void LaunchFailed(string message)
        {
            // Monitoring is stopped first so that _launching is false before UpdatePlayEnabled
            // runs. The modal box points the user to the start log file.
            StopLaunchMonitor();
            _recheck.Enabled = true;
            _clientBox.Enabled = true;
            UpdatePlayEnabled();
            _status.Text = "The game client did not start.";
            SetPhase(3, "The game client did not start", message);
            LogLaunch(message);
            MessageBox.Show(this, message + "\n\nDetails: launcher-start.log in the client folder.", "Starting the client", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void Play()
        {
            // Starting is refused during a check or another launch, and a missing exe is reported
            // in a dialog before any state changes.
            if (_busy || _launching) return;
            string exe = Path.Combine(_root, _cfg.Exe);
            if (!File.Exists(exe))
            {
                MessageBox.Show(this, "Client file not found:\n" + exe, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            try
            {
                _launching = true;
                UpdatePlayEnabled();
                _recheck.Enabled = false;
                _clientBox.Enabled = false;
                _status.Text = "Starting the client...";
                SetPhase(4, "Starting the game", "Launching " + _cfg.Exe);
                LogLaunch("Start: " + exe + " | folder: " + _root);

                // The exe is started directly, without the shell, using the configured arguments,
                // with the client folder as its working directory.
                ProcessStartInfo psi = new ProcessStartInfo(exe);
                psi.WorkingDirectory = _root;
                psi.Arguments = _cfg.Args;
                psi.UseShellExecute = false;
                _launchProcess = Process.Start(psi);
                if (_launchProcess == null)
                    throw new Exception("The system did not return a client process.");

                // Polls four times a second on the UI thread, so the tick handler can touch
                // controls directly. The stopwatch limits the wait for the client window to 30
                // seconds.
                Stopwatch elapsed = Stopwatch.StartNew();
                _launchTimer = new System.Windows.Forms.Timer();
                _launchTimer.Interval = 250;
                _launchTimer.Tick += delegate
                {
                    // Each tick ends in one of three ways: the process has exited (failure), a
                    // main window exists (success), or 30 seconds have passed (monitoring stops
                    // and the process is left running). Any exception while checking counts as a
                    // failed start.
                    try
                    {
                        // Process caches its data, so Refresh is needed before HasExited and
                        // MainWindowHandle show current values.
                        _launchProcess.Refresh();
                        if (_launchProcess.HasExited)
                        {
                            int code = _launchProcess.ExitCode;
                            // The exit code is shown in decimal and as eight hex digits. For
                            // example, -1 is shown as 0xFFFFFFFF.
                            LaunchFailed("The client closed before its window appeared. Code: " + code + " (0x" + code.ToString("X8") + ").");
                            return;
                        }
                        if (_launchProcess.MainWindowHandle != IntPtr.Zero)
                        {
                            LogLaunch("Client window is open. PID: " + _launchProcess.Id);
                            StopLaunchMonitor();
                            _recheck.Enabled = true;
                            _clientBox.Enabled = true;
                            UpdatePlayEnabled();
                            _status.Text = "The game is running.";
                            SetPhase(2, "The game is running", "Have fun!");
                            // With auto-close set, the launcher closes once the client window is
                            // confirmed.
                            if (_cfg.AutoClose) Close();
                        }
                        else if (elapsed.ElapsedMilliseconds >= 30000)
                        {
                            // After 30 seconds without a window the launcher stops watching and
                            // unlocks its controls, without calling it a failure and without
                            // changing the phase.
                            LogLaunch("The client process is running, but no window appeared after 30 s. PID: " + _launchProcess.Id);
                            StopLaunchMonitor();
                            _recheck.Enabled = true;
                            _clientBox.Enabled = true;
                            UpdatePlayEnabled();
                            _status.Text = "The client is running, but no window was detected.";
                        }
                    }
                    catch (Exception ex) { LaunchFailed("Cannot check the client start: " + ex.Message); }
                };
                _launchTimer.Start();
            }
            catch (Exception ex)
            {
                // Covers both a start that throws and a null process. LaunchFailed undoes the
                // locked state.
                LaunchFailed("The client could not be started: " + ex.Message);
            }
        }

        /// <summary>
        /// Hands the swap to a batch script in the temp folder, because the running exe cannot
        /// overwrite itself. The launcher then closes so the script can replace the file.
        /// </summary>
        private void RestartWithNewLauncher()
        {
            try
            {
                string me = Application.ExecutablePath;
                // The updater is expected to have left the new launcher next to this exe with a
                // ".new" suffix. The script moves it over the current file.
                string neu = me + ".new";
                string script = Path.Combine(Path.GetTempPath(), "otcv8-launcher-update.cmd");
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("@echo off");
                sb.AppendLine("setlocal");
                // The script waits about a second per round (ping with two echoes) and retries the
                // move until it succeeds, which happens once this process has exited and released
                // its exe. Then it starts the new exe and deletes itself.
                sb.AppendLine(":wait");
                sb.AppendLine("ping -n 2 127.0.0.1 >nul");
                sb.AppendLine("move /y %1 %2 >nul 2>&1");
                sb.AppendLine("if errorlevel 1 goto wait");
                sb.AppendLine("start \"\" %2");
                sb.AppendLine("del \"%~f0\"");
                File.WriteAllText(script, sb.ToString(), Encoding.Default);
                // %1 is the new file and %2 the current exe. Both are quoted so paths with spaces
                // survive. The script is started hidden.
                Process.Start(new ProcessStartInfo(script, "\"" + neu + "\" \"" + me + "\"") { WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true, UseShellExecute = true });
                Close();
            }
            catch (Exception ex)
            {
                // If writing or starting the script fails, the launcher stays open, logs the
                // reason, and re-enables Play for the current client.
                AddLog("The launcher could not replace itself: " + ex.Message);
                UpdatePlayEnabled();
            }
        }
    }
}
