/*
 * Custom-painted WinForms controls for the launcher: a progress bar, a percent readout, a step
 * strip, card panels and a borderless base form. Most controls fill their own background through
 * FlashTheme.ControlBackground and then lay out in pixels converted by FlashTheme.Px from the
 * factor FlashTheme.Scale returns. PercentView reads its number from a Bar at paint time. Bar and
 * StepStrip repaint themselves when their setters run.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Windows.Forms;
using Glyph = OtcLauncher.FlashTheme.Glyph;

namespace OtcLauncher
{
    /// <summary>
    /// Gradient progress bar with an optional centred caption.
    /// Uses ControlStyles.UserPaint and paints the whole client on WM_PAINT.
    /// </summary>
    internal class Bar : Control
    {
        /// <summary>
        /// Kept within 0..1 by the Value setter; OnPaint hands it to FlashTheme.Progress as the
        /// filled fraction.
        /// </summary>
        private double _value = 0;
        private string _caption = "";
        /// <summary>
        /// Gradient end colours passed to FlashTheme.Progress. Changing them does not trigger a
        /// repaint.
        /// </summary>
        public Color From = Color.FromArgb(214, 150, 44);
        public Color To = FlashTheme.GoldColor;

        public Bar()
        {
            // With Opaque the background is not erased for the control, which is why OnPaint
            // starts with ControlBackground; ResizeRedraw repaints the whole control when it is
            // resized.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque
                | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 12;
        }

        public double Value
        {
            get { return _value; }
            set
            {
                // Out-of-range input is clamped, e.g. 1.3 becomes 1 and -0.2 becomes 0, and each
                // assignment requests a repaint.
                _value = Math.Max(0, Math.Min(1, value));
                Invalidate();
            }
        }

        public string Caption
        {
            get { return _caption; }
            // Null is stored as "", so OnPaint can test Length without a null check.
            set { _caption = value == null ? "" : value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            FlashTheme.ControlBackground(g, this);
            float s = FlashTheme.Scale(g);
            FlashTheme.Progress(g, ClientRectangle, _value, s, From, To);
            // The caption is drawn only when the bar is at least Px(16, s) tall, so a thin bar
            // shows just the fill.
            if (_caption.Length > 0 && Height >= FlashTheme.Px(16, s))
                FlashTheme.Center(g, _caption, Font, ClientRectangle, FlashTheme.TextColor);
        }
    }

    /// <summary>Percent board: number and "%" right aligned, caption under.</summary>
    internal class PercentView : Control
    {
        /// <summary>
        /// The percent shown is read from this bar at paint time. Bar.Value invalidates only the
        /// bar, so this view needs its own Invalidate to show a new value; null shows 0.
        /// </summary>
        public Bar Source;
        /// <summary>
        /// Any font left null falls back to the control's Font at paint time.
        /// </summary>
        public Font BigFont, SignFont, CapsFont;
        public string Caption = "COMPLETED";

        public PercentView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque
                | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            FlashTheme.ControlBackground(g, this);
            float s = FlashTheme.Scale(g);
            double v = Source == null ? 0 : Source.Value;
            // The small epsilon absorbs floating-point error: 0.29 * 100 is 28.999999999999996,
            // which floors to 28 without it and to 29 with it. Values below 1, such as 0.999,
            // still floor to 99.
            string num = ((int)Math.Floor(v * 100 + 0.0001)).ToString(CultureInfo.InvariantCulture);
            Font big = BigFont != null ? BigFont : Font;
            Font sign = SignFont != null ? SignFont : Font;
            Font cap = CapsFont != null ? CapsFont : Font;
            TextFormatFlags fl = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
            // Measured with an unbounded size, so the text never wraps and the width is the full
            // single-line width.
            Size ns = TextRenderer.MeasureText(g, num, big, new Size(int.MaxValue, int.MaxValue), fl);
            Size ss = TextRenderer.MeasureText(g, "%", sign, new Size(int.MaxValue, int.MaxValue), fl);
            int spacing = FlashTheme.Px(1.4f, s);
            int capsW = FlashTheme.SpacedWidth(g, Caption, cap, spacing);
            int capsH = TextRenderer.MeasureText(g, Caption, cap, new Size(int.MaxValue, int.MaxValue), fl).Height;
            // Number, "%" and a Px(2) gap together; x = Width - totalW right-aligns the group.
            int totalW = ns.Width + ss.Width + FlashTheme.Px(2f, s);
            int gap = FlashTheme.Px(1f, s);
            // The number and caption block is centred vertically; a negative result is clamped so
            // the text starts at the top.
            int top = Math.Max(0, (Height - ns.Height - capsH - gap) / 2);
            int x = Width - totalW;
            TextRenderer.DrawText(g, num, big, new Point(x, top), FlashTheme.GoldColor, fl);
            // Bottom-aligns the smaller "%" with the number, raised by Px(3).
            TextRenderer.DrawText(g, "%", sign, new Point(x + ns.Width + FlashTheme.Px(2f, s),
                top + ns.Height - ss.Height - FlashTheme.Px(3f, s)), FlashTheme.GoldDeepColor, fl);
            // The caption is right-aligned under the number and moved to x = 0 when it is wider
            // than the control.
            FlashTheme.Spaced(g, Caption, cap, Math.Max(0, Width - capsW), new Rectangle(0, top + ns.Height + gap, Width, capsH),
                Color.FromArgb(150, 168, 166), spacing);
        }
    }

    /// <summary>
    /// Three-step strip (Verify / Download / Ready) with connectors and step icons.
    /// Done steps show a gold check, the current step uses gold (red when
    /// failed), later steps stay muted.
    /// </summary>
    internal class StepStrip : Control
    {
        /// <summary>
        /// Steps and Icons are indexed together, so Icons needs at least as many entries as Steps.
        /// </summary>
        public string[] Steps = new string[] { "Verify", "Download", "Ready" };
        public Glyph[] Icons = new Glyph[] { Glyph.Refresh, Glyph.Download, Glyph.Play };
        /// <summary>
        /// Steps before Current count as done and Steps[Current] is active; Current equal to
        /// Steps.Length shows every step done. Assigning these fields directly does not repaint,
        /// while SetCurrent does.
        /// </summary>
        public int Current;
        public bool Failed;

        public StepStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque
                | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public void SetCurrent(int index, bool failed)
        {
            Current = index;
            Failed = failed;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            FlashTheme.ControlBackground(g, this);
            float scale = FlashTheme.Scale(g);
            int n = Steps.Length;
            // Fewer than two steps would divide by zero in the spacing below, so nothing is drawn.
            if (n < 2) return;
            int box = FlashTheme.Px(26f, scale);
            int labelH = FlashTheme.Px(16f, scale);
            // Insets the first and last circle centres by half a circle plus Px(4) so the circles
            // stay inside the control.
            int edge = box / 2 + FlashTheme.Px(4f, scale);
            int span = Math.Max(1, Width - edge * 2);
            int top = 0;
            for (int i = 0; i < n - 1; i++)
            {
                // Centres are spaced evenly: with box 26 and edge 17, a width of 300 gives span
                // 266 and centres at 17, 150 and 283.
                int xl = edge + span * i / (n - 1);
                int xr = edge + span * (i + 1) / (n - 1);
                // A connector turns deep gold once the step on its left is done.
                Color ln = (i < Current) ? FlashTheme.GoldDeepColor : Color.FromArgb(44, 60, 64);
                using (SolidBrush b = new SolidBrush(ln))
                {
                    // Each connector starts Px(6) past the left circle and ends Px(6) before the
                    // right one; width and height are clamped to at least 1.
                    g.FillRectangle(b, xl + box / 2 + FlashTheme.Px(6f, scale), top + box / 2,
                        Math.Max(1, xr - xl - box - FlashTheme.Px(12f, scale)), Math.Max(1, FlashTheme.Px(2f, scale)));
                }
            }
            for (int i = 0; i < n; i++)
            {
                int cx = edge + span * i / (n - 1);
                Rectangle circle = new Rectangle(cx - box / 2, top, box, box);
                bool done = i < Current;
                bool cur = (i == Current);
                // Red applies only to the current step, and only while Failed is set.
                Color accent = (Failed && cur) ? FlashTheme.RedColor : FlashTheme.GoldColor;
                if (done)
                {
                    FlashTheme.Fill(g, circle, box, Color.FromArgb(46, 38, 18));
                    FlashTheme.Outline(g, circle, box, FlashTheme.GoldDeepColor, 1f);
                    Rectangle mark = circle;
                    mark.Inflate(-FlashTheme.Px(7f, scale), -FlashTheme.Px(7f, scale));
                    FlashTheme.Icon(g, Glyph.Check, mark, FlashTheme.GoldColor, scale);
                }
                else if (cur)
                {
                    FlashTheme.Fill(g, circle, box, accent);
                    Rectangle mark = circle;
                    mark.Inflate(-FlashTheme.Px(6f, scale), -FlashTheme.Px(6f, scale));
                    // On failure the current step shows a warning glyph instead of its own icon.
                    FlashTheme.Icon(g, Failed ? Glyph.Warning : Icons[i], mark, Color.FromArgb(24, 20, 8), scale);
                }
                else
                {
                    FlashTheme.Fill(g, circle, box, Color.FromArgb(18, 26, 29));
                    FlashTheme.Outline(g, circle, box, FlashTheme.BorderColor, 1f);
                    Rectangle mark = circle;
                    mark.Inflate(-FlashTheme.Px(7f, scale), -FlashTheme.Px(7f, scale));
                    FlashTheme.Icon(g, Icons[i], mark, FlashTheme.FaintColor, scale);
                }
                Color label = cur ? (Failed ? FlashTheme.RedColor : FlashTheme.TextColor)
                                  : (done ? FlashTheme.MutedColor : FlashTheme.FaintColor);
                // Each label gets one step's spacing in width, centred on its circle and clamped
                // so the first and last labels stay inside the control.
                int slot = Math.Max(1, Math.Min(Width, span / (n - 1)));
                int lx = Math.Max(0, Math.Min(Width - slot, cx - slot / 2));
                Rectangle rect = new Rectangle(lx, circle.Bottom + FlashTheme.Px(4f, scale), slot, labelH);
                FlashTheme.Center(g, Steps[i], Font, rect, label);
            }
        }
    }

    /// <summary>Card-styled panel, content inset.</summary>
    internal class FlashPanel : Panel
    {
        public Color Fill = FlashTheme.CardColor;
        public Color Border = FlashTheme.BorderColor;
        public int Radius = 6;

        public FlashPanel()
            : base()
        {
            // Not Opaque, so OnPaintBackground runs and paints the surrounding background before
            // OnPaint draws the card.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = FlashTheme.CardColor;
            ForeColor = FlashTheme.TextColor;
            // Padding insets docked child controls from the card edge.
            Padding = new Padding(4);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            FlashTheme.ControlBackground(e.Graphics, this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            FlashTheme.Card(e.Graphics, ClientRectangle, FlashTheme.Scale(e.Graphics), Fill, Border);
            // Called after the card is drawn, so Paint handlers draw on top of it.
            base.OnPaint(e);
        }
    }

    /// <summary>
    /// Statistics tile with icon box and small upper-case caption ("DOWNLOAD SIZE",
    /// "DOWNLOAD SPEED", "ELAPSED TIME").
    /// </summary>
    internal class StatCard : FlashPanel
    {
        public Glyph Kind = Glyph.Dot;
        public string Caption = "";
        public Color Accent = FlashTheme.GoldColor;

        protected override void OnPaint(PaintEventArgs e)
        {
            // Draws the card first; the icon and caption are layered over it.
            base.OnPaint(e);
            Graphics g = e.Graphics;
            float s = FlashTheme.Scale(g);
            int lead = FlashTheme.Px(14f, s);
            int box = FlashTheme.Px(30f, s);
            // Icon box sits Px(14) from the left and is centred vertically.
            Rectangle icon = new Rectangle(lead, (Height - box) / 2, box, box);
            // Alpha 36 gives a faint tint of the accent colour behind the icon.
            FlashTheme.Fill(g, icon, FlashTheme.Px(6f, s), Color.FromArgb(36, Accent));
            Rectangle inner = icon;
            inner.Inflate(-FlashTheme.Px(7f, s), -FlashTheme.Px(7f, s));
            FlashTheme.Icon(g, Kind, inner, Accent, s);
            Rectangle cap = new Rectangle(icon.Right + FlashTheme.Px(11f, s), FlashTheme.Px(12f, s),
                Math.Max(1, Width - icon.Right - FlashTheme.Px(20f, s)), FlashTheme.Px(14f, s));
            // Caption is upper-cased with the invariant culture and drawn letter-spaced in a strip
            // near the top, right of the icon.
            FlashTheme.Spaced(g, Caption.ToUpperInvariant(), Font, cap.X, cap, FlashTheme.FaintColor, FlashTheme.Px(1.2f, s));
        }
    }

    /// <summary>
    /// Page heading: icon box, title and grey subtitle, with an optional
    /// right-aligned pill.
    /// </summary>
    internal class PageHead : Control
    {
        public Glyph Kind = Glyph.Download;
        public string Title = "";
        public string Subtitle = "";
        // Optional right-aligned pill. Leave Pill empty to hide it.
        public string Pill = "";
        public Color PillColor = FlashTheme.GoldColor;
        public Font TitleFont, SubtitleFont, PillFont;

        public PageHead()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque
                | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            FlashTheme.ControlBackground(g, this);
            float s = FlashTheme.Scale(g);
            int box = FlashTheme.Px(40f, s);
            Rectangle iconBox = new Rectangle(0, (Height - box) / 2, box, box);
            FlashTheme.Fill(g, iconBox, FlashTheme.Px(8f, s), Color.FromArgb(40, FlashTheme.GoldColor));
            FlashTheme.Outline(g, iconBox, FlashTheme.Px(8f, s), Color.FromArgb(70, FlashTheme.GoldColor), 1f);
            Rectangle mark = iconBox;
            mark.Inflate(-FlashTheme.Px(10f, s), -FlashTheme.Px(10f, s));
            FlashTheme.Icon(g, Kind, mark, FlashTheme.GoldColor, s);

            // Title and subtitle may extend to the right edge unless a pill takes space.
            int textRight = Width;
            if (!String.IsNullOrEmpty(Pill))
            {
                Font pf = PillFont != null ? PillFont : Font;
                int space = FlashTheme.Px(1.4f, s);
                int tw = FlashTheme.SpacedWidth(g, Pill, pf, space);
                int ph = FlashTheme.Px(22f, s);
                // The pill spans text width plus Px(20), giving Px(10) padding on each side, and
                // its right edge ends Px(2) from the control edge.
                Rectangle pill = new Rectangle(Width - tw - FlashTheme.Px(22f, s), (Height - ph) / 2, tw + FlashTheme.Px(20f, s), ph);
                // A radius of half the height rounds the ends into a capsule.
                FlashTheme.Fill(g, pill, ph / 2, Color.FromArgb(38, PillColor));
                FlashTheme.Outline(g, pill, ph / 2, Color.FromArgb(120, PillColor), 1f);
                FlashTheme.Spaced(g, Pill, pf, pill.X + FlashTheme.Px(10f, s), pill, PillColor, space);
                // Title and subtitle stop Px(12) short of the pill so they do not run under it.
                textRight = pill.Left - FlashTheme.Px(12f, s);
            }

            int textLeft = iconBox.Right + FlashTheme.Px(13f, s);
            int textW = Math.Max(1, textRight - textLeft);
            Font title = TitleFont != null ? TitleFont : Font;
            Font sub = SubtitleFont != null ? SubtitleFont : Font;
            int titleH = FlashTheme.Px(22f, s);
            int subH = FlashTheme.Px(16f, s);
            // Title and subtitle rows are centred together as one block.
            int titleTop = (Height - titleH - subH) / 2;
            FlashTheme.Left(g, Title, title, new Rectangle(textLeft, titleTop, textW, titleH), FlashTheme.TextColor);
            FlashTheme.Left(g, Subtitle, sub, new Rectangle(textLeft, titleTop + titleH, textW, subH), FlashTheme.MutedColor);
        }
    }

    /// <summary>
    /// Borderless base form with the dark shell background, a thin outer
    /// frame line and double buffering.
    /// </summary>
    internal class FlashForm : Form
    {
        public FlashForm()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = FlashTheme.ShellColor;
            ForeColor = FlashTheme.TextColor;
            // The form receives key events before the focused child control does.
            KeyPreview = true;
        }

        // CS_DROPSHADOW: gives the borderless window a drop shadow.
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                try { cp.ClassStyle |= 0x00020000; } catch { }
                return cp;
            }
        }

        /// <summary>
        /// Only the invalidated ClipRectangle is painted; ClientRectangle is passed along with it
        /// as the full area.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Shell background under every page.
            FlashTheme.Shell(e.Graphics, e.ClipRectangle, ClientRectangle);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Rectangle r = ClientRectangle;
            // Width - 1 and Height - 1 keep the one-pixel frame inside the client area, since
            // DrawRectangle covers one pixel beyond the given size.
            using (Pen line = new Pen(Color.FromArgb(54, 74, 78)))
                e.Graphics.DrawRectangle(line, 0, 0, r.Width - 1, r.Height - 1);
        }
    }
}
