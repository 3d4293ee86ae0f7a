/*
 * Custom-painted WinForms controls for a dark, gold-accented launcher: a draggable title strip,
 * caption buttons, sidebar rows, themed panels, section headers, buttons, check boxes and an image
 * card. Each control turns on user painting with double buffering, keeps its own hover, pressed or
 * focus flags from mouse and keyboard events, and calls Invalidate whenever one changes so OnPaint
 * redraws from those flags. Every OnPaint reads a scale factor from the Graphics with
 * FlashTheme.Scale and passes each design length through FlashTheme.Px, so padding, radii and
 * glyph sizes follow that factor. All drawing goes through the FlashTheme helpers, which keeps
 * colours and shapes shared across the controls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Glyph = OtcLauncher.FlashTheme.Glyph;

namespace OtcLauncher
{
    // Undecorated window header: an icon block, the wordmark and the release on
    // the left, with a drag surface that carries the window while the OS caption
    // is off. It shares the header's dark fill so the two read as one band.
    class TitleBar : Control
    {
        /// <summary>
        /// Cached when the handle is created; it can still be null if the control had no parent
        /// form then, so OnMouseDown looks it up again before using it.
        /// </summary>
        private Form _form;
        /// <summary>
        /// Screen position of the cursor at the last drag step; it is reset on every move, so each
        /// move applies only the distance since the previous one.
        /// </summary>
        private Point _grab;
        /// <summary>
        /// True only during a manual drag, from a left press that WindowDrag declined until the
        /// next mouse up.
        /// </summary>
        private bool _dragging;

        /// <summary>
        /// When either font is left null, painting falls back to the control's own Font.
        /// </summary>
        public Font CaptionFont;
        public Font SubtitleFont;
        /// <summary>
        /// Plain fields: assigning them does not repaint, so set them before the bar is shown or
        /// call Invalidate afterwards.
        /// </summary>
        public string Caption = "";
        public string Subtitle = "";

        public TitleBar()
        {
            // Opaque skips the background pass, so OnPaint must cover every pixel itself, which
            // the first fill of the title colour does.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque
                | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = FlashTheme.TitleColor;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // At handle creation the control may not be parented yet, in which case this stays
            // null and the mouse handler retries.
            _form = FindForm();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button starts a drag; other buttons still reach the base handler
            // above.
            if (e.Button != MouseButtons.Left) return;
            if (_form == null) _form = FindForm();
            if (_form == null) return;
            // Hand the drag to WindowDrag first; only if that declines do we
            // fall back to moving the window by hand.
            if (WindowDrag.Begin(_form)) return;
            // Manual fallback: remember the screen position and capture the mouse so move events
            // keep arriving even when the cursor outruns the bar.
            _dragging = true;
            _grab = Cursor.Position;
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_dragging || _form == null) return;
            // Screen coordinates are used because the bar moves with the form, so client
            // coordinates would shift under the cursor. Example: grab at (500,300), cursor now at
            // (510,295) moves the form by +10,-5, and (510,295) becomes the new grab point.
            Point now = Cursor.Position;
            _form.Location = new Point(
                _form.Left + now.X - _grab.X, _form.Top + now.Y - _grab.Y);
            _grab = now;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Any button release ends the drag and releases capture, whether or not a manual drag
            // was running.
            _dragging = false;
            Capture = false;
            base.OnMouseUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            float sf = FlashTheme.Scale(g);
            Rectangle bounds = ClientRectangle;
            // First fill covers the whole client area, as Opaque requires.
            using (SolidBrush bar = new SolidBrush(FlashTheme.TitleColor))
                g.FillRectangle(bar, bounds);

            // A faint wash over the left edge that fades out to the right.
            using (LinearGradientBrush glow = new LinearGradientBrush(bounds,
                Color.FromArgb(70, 32, 58, 56), Color.FromArgb(0, 0, 0, 0),
                LinearGradientMode.Horizontal))
                g.FillRectangle(glow, bounds);

            // One-pixel rule along the bottom row; WindowButton draws the same colour at its
            // bottom so the strip's edge runs on unbroken.
            FlashTheme.Hairline(g, bounds.X, bounds.Bottom - 1, bounds.Width,
                Color.FromArgb(46, 64, 68));

            // The brand mark, then the caption and, when set, the subtitle.
            int padding = FlashTheme.Px(12f, sf);
            int logoSize = FlashTheme.Px(18f, sf);
            // The logo square is centred vertically: with a 40 px bar and an 18 px logo at scale
            // 1, it sits at y = 11, 12 px from the left.
            Rectangle logo = new Rectangle(padding, (bounds.Height - logoSize) / 2,
                logoSize, logoSize);
            FlashTheme.Fill(g, logo, FlashTheme.Px(4f, sf), FlashTheme.GoldColor);
            // The play glyph is inset 4 px on each side and drawn in the title colour, so it reads
            // as a cut-out in the gold square.
            FlashTheme.Icon(g, Glyph.Play, Rectangle.Inflate(logo,
                -FlashTheme.Px(4f, sf), -FlashTheme.Px(4f, sf)),
                FlashTheme.TitleColor, sf);

            Font caption = CaptionFont ?? Font;
            // The text box spans the full bar; the horizontal start is passed to Spaced separately
            // as x.
            Rectangle text = new Rectangle(0, 0, bounds.Width, bounds.Height);
            int x = logo.Right + FlashTheme.Px(9f, sf);
            // The value Spaced returns replaces x and is used as the end of the caption, so the
            // subtitle begins 8 px after it.
            x = FlashTheme.Spaced(g, Caption, caption, x, text,
                FlashTheme.TextColor, FlashTheme.Px(1f, sf));
            // A null or empty subtitle is skipped entirely.
            if (!string.IsNullOrEmpty(Subtitle))
            {
                Font subtitle = SubtitleFont ?? Font;
                FlashTheme.Spaced(g, Subtitle, subtitle,
                    x + FlashTheme.Px(8f, sf),
                    text, FlashTheme.FaintColor,
                    FlashTheme.Px(2f, sf));
            }
        }
    }

    // Caption button for the header strip: it fills with HoverColor while
    // hovered and with a darker shade of it while pressed.
    class WindowButton : Control
    {
        /// <summary>
        /// Both flags are redrawn on change; the pressed shade takes priority over hover in
        /// OnPaint.
        /// </summary>
        private bool _hover;
        private bool _pressed;

        /// <summary>
        /// Glyph to draw, Close unless set; changing it does not repaint by itself.
        /// </summary>
        public Glyph Kind = Glyph.Close;
        /// <summary>
        /// Hover fill; the pressed fill is this colour darkened by ControlPaint.Dark with 0.2.
        /// </summary>
        public Color HoverColor = Color.FromArgb(40, 56, 60);

        public WindowButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque
                | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = FlashTheme.TitleColor;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            _hover = true;
            base.OnMouseEnter(e);
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = false;
            // Leaving also clears the pressed flag, so a button held and dragged off returns to
            // its plain look.
            _pressed = false;
            base.OnMouseLeave(e);
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Any mouse button sets pressed here, unlike FlashButton, which reacts only to the
            // left one.
            _pressed = true;
            base.OnMouseDown(e);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            _pressed = false;
            base.OnMouseUp(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            float sf = FlashTheme.Scale(g);
            using (SolidBrush back = new SolidBrush(FlashTheme.TitleColor))
            g.FillRectangle(back, ClientRectangle);
            using (LinearGradientBrush wash = new LinearGradientBrush(ClientRectangle,
                Color.FromArgb(0, 0, 0, 0), Color.FromArgb(0, 0, 0, 0),
                LinearGradientMode.Horizontal))
                g.FillRectangle(wash, ClientRectangle);
            // Pressed wins over hover when both are set; with neither, only the title colour
            // shows.
            if (_hover || _pressed)
            {
                using (SolidBrush fill = new SolidBrush(_pressed ? ControlPaint.Dark(HoverColor, 0.2f) : HoverColor))
                    g.FillRectangle(fill, ClientRectangle);
            }
            // Glyph ink depends only on hover: text colour while hovered, muted otherwise, even
            // while pressed.
            Color ink = _hover ? FlashTheme.TextColor : FlashTheme.MutedColor;
            int glyph = FlashTheme.Px(14f, sf);
            // The glyph is a 14 px square centred in the button: a 46 x 32 button at scale 1 puts
            // it at (16,9).
            FlashTheme.Icon(g, Kind,
                new Rectangle((Width - glyph) / 2, (Height - glyph) / 2,
                    glyph, glyph),
                ink, sf);
            FlashTheme.Hairline(g, 0, Height - 1, Width, Color.FromArgb(46, 64, 68));
        }
    }

    // One row of the sidebar rail: a line glyph, a wordmark, and a gold accent
    // bar down the left while the row is the open surface.
    class NavItem : Control
    {
        /// <summary>
        /// The setter repaints on every assignment, even when the value does not change.
        /// </summary>
        public bool Active
        {
            get { return _active; }
            set { _active = value; Invalidate(); }
        }

        private bool _hover;
        private bool _active;

        public Glyph Kind = Glyph.Dot;

        public NavItem()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque
                | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = FlashTheme.SidebarColor;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            _hover = true;
            base.OnMouseEnter(e);
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = false;
            base.OnMouseLeave(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            float sf = FlashTheme.Scale(g);
            using (SolidBrush back = new SolidBrush(FlashTheme.SidebarColor))
                g.FillRectangle(back, ClientRectangle);

            int inset = FlashTheme.Px(10f, sf);
            // Pill inset 10 px left and right and 2 px top and bottom; Math.Max(1, ...) keeps
            // sizes positive on very small rows. A 200 x 40 row at scale 1 gives a pill at (10,2)
            // sized 180 x 36.
            Rectangle pill = new Rectangle(inset, FlashTheme.Px(2f, sf),
                Math.Max(1, Width - inset * 2), Math.Max(1, Height - FlashTheme.Px(4f, sf)));

            // The active row carries a lifted fill; hover uses a quieter one
            // so mouse and keyboard states stay legible.
            if (_active)
                FlashTheme.Fill(g, pill, FlashTheme.Px(5f, sf), Color.FromArgb(26, 38, 42));
            else if (_hover)
                FlashTheme.Fill(g, pill, FlashTheme.Px(5f, sf), Color.FromArgb(19, 27, 30));
            // Gold accent bar 3 px wide against the pill's left edge, 12 px shorter than the pill
            // and centred: a 36 px pill gives a 24 px bar starting at y = 8. Its corner radius
            // equals its width, so the ends are rounded.
            if (_active)
            {
                int indicator = FlashTheme.Px(3f, sf);
                int barHeight = Math.Max(1, pill.Height - FlashTheme.Px(12f, sf));
                FlashTheme.Fill(g, new Rectangle(pill.X,
                    pill.Y + (pill.Height - barHeight) / 2,
                    indicator, barHeight), indicator, FlashTheme.GoldColor);
            }

            // Ink priority is active, then hover, then muted, so an active row keeps its gold
            // under the mouse.
            Color ink = _active ? FlashTheme.GoldColor : _hover ? FlashTheme.TextColor : FlashTheme.MutedColor;
            int glyph = FlashTheme.Px(17f, sf);
            // Icon sits 14 px inside the pill and is centred on the row's full height, not the
            // pill's.
            Rectangle icon = new Rectangle(
                pill.X + FlashTheme.Px(14f, sf), (Height - glyph) / 2,
                glyph, glyph);
            FlashTheme.Icon(g, Kind, icon, ink, sf);
            // Label runs from 11 px after the icon to 14 px before the pill's right edge, clamped
            // to at least 1 px wide.
            Rectangle label = new Rectangle(icon.Right + FlashTheme.Px(11f, sf), 0,
                Math.Max(1, pill.Right - icon.Right - FlashTheme.Px(14f, sf)), Height);
            FlashTheme.Left(g, Text, Font, label, ink);
        }
    }

    // A panel that paints the launcher's page background and repaints when the
    // window resizes.
    class ShellPanel : Panel
    {
        /// <summary>
        /// Without the Opaque style the background pass still runs, and OnPaintBackground hands it
        /// to ControlBackground instead of a plain BackColor fill.
        /// </summary>
        public ShellPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = FlashTheme.ShellColor;
            ForeColor = FlashTheme.TextColor;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            FlashTheme.ControlBackground(e.Graphics, this);
        }
    }

    /// <summary>
    /// Panel painted in its own Fill colour, with optional one-pixel rules on the top edge and the
    /// right edge.
    /// </summary>
    class FlashBand : Panel
    {
        public bool TopRule;
        public bool RightRule;
        /// <summary>
        /// Painting uses this field, not BackColor; it is a plain field, so a change needs an
        /// explicit Invalidate.
        /// </summary>
        public Color Fill = FlashTheme.SidebarColor;

        public FlashBand()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = FlashTheme.SidebarColor;
            ForeColor = FlashTheme.TextColor;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            using (SolidBrush fill = new SolidBrush(Fill))
                e.Graphics.FillRectangle(fill, ClientRectangle);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The base call raises the Paint event first, so the rules are drawn over anything a
            // Paint handler adds.
            base.OnPaint(e);
            Color rule = Color.FromArgb(38, 54, 58);
            if (TopRule) FlashTheme.Hairline(e.Graphics, 0, 0, Width, rule);
            // The right rule is a one-pixel column at x = Width - 1 over the full height.
            if (RightRule)
                using (SolidBrush edge = new SolidBrush(rule))
                    e.Graphics.FillRectangle(edge, Width - 1, 0, 1, Height);
        }
    }

    /// <summary>
    /// Section heading: the text in upper case with extra letter spacing, then an optional hairline
    /// filling the rest of the row.
    /// </summary>
    class FlashHeader : Label
    {
        public bool Rule = true;

        public FlashHeader()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            ForeColor = FlashTheme.FaintColor;
            TextAlign = ContentAlignment.MiddleLeft;
            AutoSize = false;
            // Height is a fixed 20 px and is not scaled like the paint metrics.
            Height = 20;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            FlashTheme.ControlBackground(e.Graphics, this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            float sf = FlashTheme.Scale(g);
            // Null Text paints as empty; upper-casing uses the invariant culture so the result
            // does not change with locale.
            string text = (Text ?? "").ToUpperInvariant();
            int end = FlashTheme.Spaced(g, text, Font, 0, ClientRectangle,
                ForeColor, FlashTheme.Px(1.4f, sf));
            // The rule starts 8 px after the text and is drawn only if more than 8 px remain.
            // Width 300 with text ending at 120 gives a rule from x = 128, 172 px long, at the
            // vertical middle.
            if (Rule && end < Width - FlashTheme.Px(8f, sf))
                FlashTheme.Hairline(g, end + FlashTheme.Px(8f, sf), Height / 2,
                    Width - end - FlashTheme.Px(8f, sf), Color.FromArgb(34, 48, 52));
        }
    }

    /// <summary>
    /// Primary is a gold gradient, Outline a bordered card fill, and Ghost paints a fill only while
    /// hovered or pressed.
    /// </summary>
    enum ButtonLook { Primary, Outline, Ghost }

    class FlashButton : Button
    {
        private bool _hover;
        private bool _pressed;
        /// <summary>
        /// Set by a Space press; it keeps the pressed look showing while the mouse is not over the
        /// button.
        /// </summary>
        private bool _keyboardPressed;
        /// <summary>
        /// Updated through NotifyDefault when the form makes this its default button.
        /// </summary>
        private bool _default;

        public Glyph Kind;
        /// <summary>
        /// Only used when a glyph is shown; a text-only button is always centred.
        /// </summary>
        public bool AlignLeft;

        private ButtonLook _look = ButtonLook.Outline;
        public ButtonLook Look
        {
            get { return _look; }
            set { _look = value; Invalidate(); }
        }

        /// <summary>
        /// Setting false always picks Outline, so a Ghost button switches to Outline on Primary =
        /// false.
        /// </summary>
        public bool Primary
        {
            get { return _look == ButtonLook.Primary; }
            set { Look = value ? ButtonLook.Primary : ButtonLook.Outline; }
        }

        public FlashButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque
                | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            // Flat style with no border keeps the base Button from adding its own frame around the
            // custom paint.
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            ForeColor = FlashTheme.TextColor;
            BackColor = FlashTheme.CardColor;
            Cursor = Cursors.Hand;
        }

        // Remember whether this is the form's default button so the paint can
        // outline it.
        public override void NotifyDefault(bool value)
        {
            _default = value;
            base.NotifyDefault(value);
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e); _hover = true; Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e); _hover = false; Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                _pressed = true;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            _pressed = false; _keyboardPressed = false;
            base.OnMouseUp(e);
            Invalidate();
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            // Losing capture, for example after releasing outside the button, clears the mouse
            // press; the keyboard flag is left to key up and focus loss.
            if (!Capture) _pressed = false;
            base.OnMouseCaptureChanged(e); Invalidate();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Only Space shows the pressed look; other keys go to the base handler without it.
            if (e.KeyCode == Keys.Space) { _pressed = true; _keyboardPressed = true; }
            base.OnKeyDown(e); Invalidate();
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Any key up clears both press flags, not only Space.
            _pressed = false; _keyboardPressed = false;
            base.OnKeyUp(e); Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            // Losing focus mid-press clears both flags so the button does not stay drawn down.
            _pressed = false; _keyboardPressed = false;
            base.OnLostFocus(e); Invalidate();
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e)
        {
            // Disabling mid-press drops the pressed look; OnPaint also gates every state on
            // Enabled.
            _pressed = false;
            base.OnEnabledChanged(e); Invalidate();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The background is painted in OnPaint.
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            FlashTheme.ControlBackground(g, this);
            float sf = FlashTheme.Scale(g);
            // A mouse press shows as pressed only while the cursor is over the button: dragging
            // off while holding shows the normal look until the cursor returns. A Space press
            // needs no hover.
            bool pressed = Enabled && _pressed && (_hover || _keyboardPressed);
            bool hover = Enabled && _hover;
            int radius = FlashTheme.Px(5f, sf);
            Rectangle bounds = ClientRectangle;

            Color ink;
            if (_look == ButtonLook.Primary)
            {
                // Gold gradient top to bottom: normally gold to deep gold; pressed starts deep;
                // hover ends gold, so hover plus press reverses it to deep over gold.
                Color top = Enabled
                    ? (pressed ? FlashTheme.GoldDeepColor : FlashTheme.GoldColor)
                    : Color.FromArgb(78, 88, 86);
                Color bottom = Enabled
                    ? (hover ? FlashTheme.GoldColor : FlashTheme.GoldDeepColor)
                    : Color.FromArgb(62, 72, 71);
                // Anti-aliasing is switched on only for the rounded fill and then restored, so
                // later helpers see the caller's mode.
                SmoothingMode oldMode = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath p = FlashTheme.Round(bounds, radius))
                using (LinearGradientBrush fill = new LinearGradientBrush(
                    new Rectangle(bounds.X, bounds.Y, Math.Max(1, bounds.Width), Math.Max(1, bounds.Height)),
                    top, bottom, LinearGradientMode.Vertical))
                    g.FillPath(fill, p);
                g.SmoothingMode = oldMode;
                if (Enabled && hover)
                    FlashTheme.Outline(g, bounds, radius,
                        Color.FromArgb(150, 255, 226, 160), 1f);
                // Near-black ink on the gold face when enabled; grey when disabled.
                ink = Enabled ? Color.FromArgb(28, 22, 8) : Color.FromArgb(150, 158, 156);
            }
            else if (_look == ButtonLook.Outline)
            {
                // Fill priority is pressed, then hover, then the plain card colour; the border
                // lightens on hover.
                Color fill = pressed ? Color.FromArgb(34, 48, 52)
                    : hover ? Color.FromArgb(29, 41, 45)
                    : FlashTheme.CardColor;
                FlashTheme.Fill(g, bounds, radius, fill);
                FlashTheme.Outline(g, bounds, radius,
                    hover ? Color.FromArgb(86, 110, 112) : FlashTheme.BorderColor, 1f);
                ink = Enabled ? (hover ? FlashTheme.TextColor : ForeColor) : FlashTheme.FaintColor;
            }
            else
            {
                // Ghost paints nothing while idle, so only the ControlBackground fill shows.
                if (pressed) FlashTheme.Fill(g, bounds, radius, Color.FromArgb(30, 42, 46));
                else if (hover) FlashTheme.Fill(g, bounds, radius, Color.FromArgb(24, 34, 38));
                ink = Enabled ? (hover ? FlashTheme.TextColor : FlashTheme.MutedColor) : FlashTheme.FaintColor;
            }

            // A remembered default is quieter than focus and skips the primary
            // button, where the gold fill already says everything there is to say.
            if (_default && Enabled && _look != ButtonLook.Primary)
                FlashTheme.Outline(g, bounds, radius,
                    Color.FromArgb(120, FlashTheme.GoldColor), 1f);

            Rectangle content = bounds;
            int padding = FlashTheme.Px(8f, sf);
            content.Inflate(-padding, 0);
            // Glyph and text are measured as one block and centred together. Width 120, glyph 15,
            // gap 7 and text 50 give a 72 px block, so left = max(8, 24) = 24 and the text starts
            // at 46. A block wider than the button clamps left to the padding.
            if (Kind != Glyph.None)
            {
                int glyph = FlashTheme.Px(15f, sf);
                int gap = FlashTheme.Px(7f, sf);
                // Measured with NoPrefix and NoPadding, so an ampersand counts as a literal
                // character and no extra margin is added to the width.
                Size textSize = TextRenderer.MeasureText(g, Text, Font,
                    new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                int blockWidth = glyph + gap + textSize.Width;
                int left = AlignLeft
                    ? bounds.X + padding
                    : bounds.X + Math.Max(padding, (bounds.Width - blockWidth) / 2);
                // A pressed glyph button shifts its content 1 px right; a text-only button shifts
                // 1 px down instead.
                if (pressed) left += FlashTheme.Px(1f, sf);
                FlashTheme.Icon(g, Kind,
                    new Rectangle(left, (Height - glyph) / 2, glyph, glyph),
                    ink, sf);
                content = new Rectangle(left + glyph + gap, 0,
                    Math.Max(1, bounds.Right - padding - left - glyph - gap), Height);
                FlashTheme.Left(g, Text, Font, content, ink);
            }
            else
            {
                if (pressed) content.Offset(0, FlashTheme.Px(1f, sf));
                FlashTheme.Center(g, Text, Font, content, ink);
            }

            // Focus ring inset 3 px in translucent gold, drawn only when the window is showing
            // keyboard focus cues.
            if (Focused && ShowFocusCues)
                FlashTheme.Outline(g, Rectangle.Inflate(bounds,
                        -FlashTheme.Px(3f, sf), -FlashTheme.Px(3f, sf)),
                    radius, Color.FromArgb(90, FlashTheme.GoldColor), 1f);
        }
    }

    class FlashCheckBox : CheckBox
    {
        private bool _hover;

        public FlashCheckBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque
                | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            UseVisualStyleBackColor = false;
            BackColor = FlashTheme.CardColor;
            ForeColor = FlashTheme.TextColor;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; base.OnMouseEnter(e); Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; base.OnMouseLeave(e); Invalidate(); }
        /// <summary>
        /// Both change events repaint so a switch between Checked and Indeterminate also redraws
        /// the box.
        /// </summary>
        protected override void OnCheckedChanged(EventArgs e) { base.OnCheckedChanged(e); Invalidate(); }
        protected override void OnCheckStateChanged(EventArgs e) { base.OnCheckStateChanged(e); Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Like the buttons, the background is painted in OnPaint.
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            FlashTheme.ControlBackground(g, this);
            float sf = FlashTheme.Scale(g);
            int box = FlashTheme.Px(16f, sf);
            int gap = FlashTheme.Px(9f, sf);
            Rectangle boxRect = new Rectangle(0, (Height - box) / 2, box, box);
            // Text area starts after the box and gap, width clamped at 0 so narrow controls do not
            // get a negative size.
            Rectangle textRect = new Rectangle(box + gap, 0, Math.Max(0, Width - box - gap), Height);
            // Right-to-left moves the box to the right edge and the text to x = 0; the text keeps
            // the same width, so it ends a gap short of the box.
            if (RightToLeft == RightToLeft.Yes)
            {
                boxRect.X = Width - box;
                textRect.X = 0;
            }

            // Indeterminate counts as on and draws a minus instead of a check.
            bool on = CheckState != CheckState.Unchecked;
            int radius = FlashTheme.Px(4f, sf);
            // Only an enabled, on box is filled gold; a disabled on box keeps the dark fill with a
            // faint mark.
            if (on && Enabled)
            {
                FlashTheme.Fill(g, boxRect, radius, FlashTheme.GoldColor);
                FlashTheme.Icon(g, CheckState == CheckState.Indeterminate ? Glyph.Minus : Glyph.Check,
                    Rectangle.Inflate(boxRect, -FlashTheme.Px(3f, sf), -FlashTheme.Px(3f, sf)),
                    Color.FromArgb(28, 22, 8), sf);
            }
            else
            {
                FlashTheme.Fill(g, boxRect, radius, Color.FromArgb(16, 23, 26));
                FlashTheme.Outline(g, boxRect, radius,
                    Enabled && _hover ? Color.FromArgb(120, 142, 140) : FlashTheme.BorderColor, 1f);
                if (on) FlashTheme.Icon(g, CheckState == CheckState.Indeterminate ? Glyph.Minus : Glyph.Check,
                    Rectangle.Inflate(boxRect, -FlashTheme.Px(3f, sf), -FlashTheme.Px(3f, sf)),
                    FlashTheme.FaintColor, sf);
            }

            Color ink = !Enabled ? FlashTheme.FaintColor
                : _hover ? FlashTheme.TextColor : ForeColor;
            FlashTheme.Left(g, Text, Font, textRect, ink);
            // Focus outline surrounds the text area, starting 3 px to its left and inset 2 px top
            // and bottom; its radius reuses the same 3 px value.
            if (Focused && ShowFocusCues && textRect.Width > 0 && textRect.Height > 0)
            {
                int focus = FlashTheme.Px(3f, sf);
                FlashTheme.Outline(g, new Rectangle(textRect.X - focus,
                        FlashTheme.Px(2f, sf), Math.Max(1, textRect.Width),
                        Math.Max(1, Height - FlashTheme.Px(4f, sf))),
                    focus, Color.FromArgb(80, FlashTheme.GoldColor), 1f);
            }
        }
    }

    /// <summary>
    /// Rounded card that shows Picture scaled to cover the frame, darkened toward the bottom, with
    /// a border drawn last.
    /// </summary>
    class Hero : Control
    {
        /// <summary>
        /// A plain field: assigning does not repaint, and this control never disposes the image.
        /// </summary>
        public Image Picture;

        public Hero()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            FlashTheme.ControlBackground(e.Graphics, this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            float sf = FlashTheme.Scale(g);
            int radius = FlashTheme.Px(6f, sf);
            Rectangle bounds = ClientRectangle;
            FlashTheme.Fill(g, bounds, radius, FlashTheme.CardColor);
            if (Picture != null)
            {
                // Save and Restore put the clip, smoothing and interpolation back even if drawing
                // throws, so the final outline is drawn unclipped.
                GraphicsState state = g.Save();
                try
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    using (GraphicsPath p = FlashTheme.Round(bounds, radius))
                    {
                        g.SetClip(p, CombineMode.Intersect);
                        // Cover the whole frame rather than fitting inside it:
                        // this keeps the aspect and crops what does not fit
                        // evenly from the edges.
                        double scale = Math.Max((double)bounds.Width / Picture.Width,
                            (double)bounds.Height / Picture.Height);
                        int width = (int)Math.Round(Picture.Width * scale);
                        int height = (int)Math.Round(Picture.Height * scale);
                        g.DrawImage(Picture, new Rectangle(
                            bounds.X + (bounds.Width - width) / 2,
                            bounds.Y + (bounds.Height - height) / 2, width, height));
                        // Vertical wash from fully transparent at the top to dark at the bottom,
                        // clipped to the rounded frame, so the lower part of the picture is
                        // darkened.
                        using (LinearGradientBrush depth = new LinearGradientBrush(bounds,
                            Color.FromArgb(0, 8, 12, 14), Color.FromArgb(190, 8, 12, 14),
                            LinearGradientMode.Vertical))
                            g.FillRectangle(depth, bounds);
                    }
                }
                finally { g.Restore(state); }
            }
            // Drawn after the restore so the border sits on top of the picture and follows the
            // same rounded path.
            FlashTheme.Outline(g, bounds, radius, FlashTheme.BorderColor, 1f);
        }
    }
}
