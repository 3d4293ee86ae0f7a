/*
 * Shared painting toolkit for the launcher's dark theme: a fixed palette, a lazily filled cache of
 * embedded PNG images, DPI helpers, and routines that draw tiled backdrops, rounded cards,
 * progress bars, text and vector icons onto a caller's Graphics. Sizes flow from Scale, which
 * turns the surface DPI into a factor of at least 1, through Px into whole pixel counts that the
 * shape routines take. ControlBackground walks up through ShellPanel parents to a FlashForm, so
 * each child repaints the slice of the form-wide Shell backdrop that lies behind it and the
 * texture stays continuous across controls. Helpers that switch on antialiasing put the previous
 * smoothing mode back afterwards, while Icon and Shell save and restore the whole graphics state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace OtcLauncher {
internal static class FlashTheme {
    /// <summary>
    /// Cache keyed by asset name and guarded by locking the dictionary itself. Entries are created
    /// once and never removed or disposed, so every caller shares the returned Image and must not
    /// dispose it.
    /// </summary>
    private static readonly Dictionary<string, Image> Images = new Dictionary<string, Image>();
    /// <summary>
    /// Opaque RGB palette. ShellColor and BackgroundColor hold the same value, and ShellColor also
    /// backs both the Shell fill and the translucent veil over the tiled background.
    /// </summary>
    public static readonly Color ShellColor = Color.FromArgb(15, 22, 25);
    public static readonly Color SidebarColor = Color.FromArgb(11, 17, 19);
    public static readonly Color TitleColor = Color.FromArgb(10, 15, 17);
    public static readonly Color BackgroundColor = Color.FromArgb(15, 22, 25);
    public static readonly Color CardColor = Color.FromArgb(24, 34, 38);
    public static readonly Color CardHiColor = Color.FromArgb(31, 44, 49);
    public static readonly Color PanelColor = Color.FromArgb(20, 29, 32);
    public static readonly Color BorderColor = Color.FromArgb(40, 56, 61);
    public static readonly Color TextColor = Color.FromArgb(227, 232, 226);
    public static readonly Color MutedColor = Color.FromArgb(133, 152, 152);
    public static readonly Color FaintColor = Color.FromArgb(94, 112, 113);
    public static readonly Color GoldColor = Color.FromArgb(235, 178, 69);
    public static readonly Color GoldDeepColor = Color.FromArgb(190, 128, 32);
    public static readonly Color GreenColor = Color.FromArgb(96, 198, 126);
    public static readonly Color RedColor = Color.FromArgb(222, 108, 88);
    /// <summary>
    /// Returns the cached copy of the embedded resource OtcLauncher.Flash.&lt;name&gt;.png, loading
    /// it on first request under the lock so concurrent callers get the same instance. A missing
    /// resource throws InvalidOperationException naming it, and nothing is cached, so the next call
    /// tries again.
    /// </summary>
    public static Image Asset(string name) {
        lock (Images) {
            Image cached;
            if (Images.TryGetValue(name, out cached)) {
                return cached;
            }
            string resource = "OtcLauncher.Flash." + name + ".png";
            using (System.IO.Stream stream = typeof(FlashTheme).Assembly.GetManifestResourceStream(resource)) {
                if (stream == null) {
                    throw new InvalidOperationException("Brak osadzonego zasobu Flash: " + resource + ". Skompiluj launcher przez build-launcher.ps1.");
                }
                // The image is copied into a new Bitmap before the stream and source are disposed,
                // because a GDI+ Image loaded from a stream needs that stream to stay open for its
                // whole lifetime.
                using (Image source = Image.FromStream(stream)) {
                    cached = new Bitmap(source);
                }
            }
            Images.Add(name, cached);
            return cached;
        }
    }
    /// <summary>
    /// DPI factor relative to 96, never below 1: 144 DPI gives 1.5, but 72 DPI gives 1 instead of
    /// 0.75, so nothing is drawn smaller than its 96-DPI size.
    /// </summary>
    public static float Scale(Graphics graphics) {
        return Math.Max(1f, graphics.DpiX / 96f);
    }
    /// <summary>
    /// Scales a design size to whole pixels, rounding and clamping to at least 1: Px(6, 1.5) is 9,
    /// and Px(0.2, 1) is 1 rather than 0.
    /// </summary>
    public static int Px(float value, float scale) {
        return Math.Max(1, (int)Math.Round(value * scale));
    }
    /// <summary>
    /// Fills bounds with the named asset repeated, scaled by the DPI factor and anchored at the
    /// rectangle's top-left corner by the brush transform, so the pattern starts at bounds.X,
    /// bounds.Y. Empty rectangles are skipped before the asset is loaded.
    /// </summary>
    public static void Tile(Graphics graphics, Rectangle bounds, string name) {
        if (bounds.Width < 1 || bounds.Height < 1) {
            return;
        }
        using (TextureBrush brush = new TextureBrush(Asset(name), WrapMode.Tile))
        using (Matrix transform = new Matrix(Scale(graphics), 0, 0, Scale(graphics), bounds.X, bounds.Y)) {
            brush.Transform = transform;
            graphics.FillRectangle(brush, bounds);
        }
    }
    /// <summary>
    /// Paints the part of the form-wide backdrop that falls inside bounds. window is the whole
    /// form's client area in the target's coordinates, so the texture, veil and top wash are laid
    /// out against the form and only clipped to bounds; neighbouring controls that paint their own
    /// slices therefore line up.
    /// </summary>
    public static void Shell(Graphics graphics, Rectangle bounds, Rectangle window) {
        if (bounds.Width < 1 || bounds.Height < 1) {
            return;
        }
        // This solid fill covers bounds even where window does not reach it.
        using (SolidBrush backing = new SolidBrush(ShellColor)) {
            graphics.FillRectangle(backing, bounds);
        }
        GraphicsState state = graphics.Save();
        try {
            // Intersecting keeps any clip the caller already set, and the state saved above is
            // restored in finally so the narrowed clip does not outlast this call.
            graphics.SetClip(bounds, CombineMode.Intersect);
            Tile(graphics, window, "background");
            // Alpha 226 of 255 lets roughly 11% of the texture show through the shell colour.
            using (SolidBrush veil = new SolidBrush(Color.FromArgb(226, ShellColor))) {
                graphics.FillRectangle(veil, window);
            }
            // The teal wash fades from alpha 26 to transparent over the top half of the window;
            // for example, a 601-pixel-tall window gets a 300-pixel crown. The minimum of 1 keeps
            // the gradient brush from receiving an empty rectangle.
            int crown = Math.Max(1, window.Height / 2);
            using (LinearGradientBrush wash = new LinearGradientBrush(
                new Rectangle(window.X, window.Y, Math.Max(1, window.Width), crown),
                Color.FromArgb(26, 90, 150, 140), Color.FromArgb(0, 0, 0, 0), LinearGradientMode.Vertical)) {
                graphics.FillRectangle(wash, window.X, window.Y, window.Width, crown);
            }
        } finally {
            graphics.Restore(state);
        }
    }
    /// <summary>
    /// Paints a control's background as the form backdrop would look behind it. The offsets add the
    /// control's position to the position of every ShellPanel ancestor, giving its place in the
    /// form's client area: a control at (10,5) inside a panel at (200,40) gets (210,45), so window
    /// is placed at (-210,-45) in the control's coordinates.
    /// </summary>
    public static void ControlBackground(Graphics graphics, Control control) {
        int offsetX = control.Left;
        int offsetY = control.Top;
        Control owner = control.Parent;
        while (owner is ShellPanel) {
            offsetX += owner.Left;
            offsetY += owner.Top;
            owner = owner.Parent;
        }
        FlashForm flash = owner as FlashForm;
        if (flash != null) {
            Shell(graphics, control.ClientRectangle, new Rectangle(-offsetX, -offsetY, flash.ClientSize.Width, flash.ClientSize.Height));
            return;
        }
        // Without a FlashForm above the ShellPanel chain, the first other ancestor's BackColor is
        // used. It falls back to ShellColor when there is no such ancestor or the colour is not
        // fully opaque.
        Color colour = owner == null ? ShellColor : owner.BackColor;
        if (colour.A < 255) {
            colour = ShellColor;
        }
        using (SolidBrush brush = new SolidBrush(colour)) {
            graphics.FillRectangle(brush, control.ClientRectangle);
        }
    }
    /// <summary>
    /// Builds a rounded-rectangle path whose corner diameter is twice radius, capped at the shorter
    /// side so opposite arcs meet instead of overlapping; for example, radius 6 on a 40x8 rectangle
    /// gives diameter 8. A diameter of 0 or 1 yields the plain rectangle. The caller owns and
    /// disposes the path.
    /// </summary>
    public static GraphicsPath Round(Rectangle bounds, int radius) {
        GraphicsPath path = new GraphicsPath();
        int size = Math.Max(0, Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)));
        if (size <= 1) {
            path.AddRectangle(bounds);
            return path;
        }
        path.AddArc(bounds.Left, bounds.Top, size, size, 180, 90);
        // Right and Bottom are exclusive, so these arcs start one extra pixel in and end on the
        // last pixel column and row.
        path.AddArc(bounds.Right - size - 1, bounds.Top, size, size, 270, 90);
        path.AddArc(bounds.Right - size - 1, bounds.Bottom - size - 1, size, size, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - size - 1, size, size, 90, 90);
        path.CloseFigure();
        return path;
    }
    /// <summary>
    /// Fills an antialiased rounded rectangle, then puts back the caller's smoothing mode.
    /// Rectangles with no area are skipped.
    /// </summary>
    public static void Fill(Graphics graphics, Rectangle bounds, int radius, Color color) {
        if (bounds.Width < 1 || bounds.Height < 1) {
            return;
        }
        SmoothingMode mode = graphics.SmoothingMode;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = Round(bounds, radius))
        using (SolidBrush brush = new SolidBrush(color)) {
            graphics.FillPath(brush, path);
        }
        graphics.SmoothingMode = mode;
    }
    /// <summary>
    /// Strokes the rounded rectangle shrunk by one pixel in width and height so the stroke's right
    /// and bottom edges stay on bounds' last pixels. Below 2 pixels on either side it draws
    /// nothing.
    /// </summary>
    public static void Outline(Graphics graphics, Rectangle bounds, int radius, Color color, float width) {
        if (bounds.Width < 2 || bounds.Height < 2) {
            return;
        }
        SmoothingMode mode = graphics.SmoothingMode;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = Round(new Rectangle(bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1), radius))
        using (Pen pen = new Pen(color, width)) {
            graphics.DrawPath(pen, path);
        }
        graphics.SmoothingMode = mode;
    }
    /// <summary>
    /// Card look: a corner radius of 6 design pixels scaled by scale. The fill comes first and the
    /// 1-pixel border is drawn over its edge.
    /// </summary>
    public static void Card(Graphics graphics, Rectangle bounds, float scale, Color fill, Color border) {
        int radius = Px(6, scale);
        Fill(graphics, bounds, radius, fill);
        Outline(graphics, bounds, radius, border, 1f);
    }
    /// <summary>
    /// One-pixel-high horizontal rule drawn as a filled rectangle. Widths of zero or less draw
    /// nothing.
    /// </summary>
    public static void Hairline(Graphics graphics, int x, int y, int width, Color color) {
        if (width < 1) {
            return;
        }
        using (SolidBrush brush = new SolidBrush(color)) {
            graphics.FillRectangle(brush, x, y, width, 1);
        }
    }
    /// <summary>
    /// Draws a pill-shaped track whose radius is half its height, then a horizontal gradient bar
    /// from "from" to "to" inset one pixel inside the border. value is clamped to 0..1, with NaN
    /// treated as 0: a 202-pixel track at 0.5 gives a 100-pixel bar. Bars narrower than 2 pixels
    /// are left out, so only the empty track shows.
    /// </summary>
    public static void Progress(Graphics graphics, Rectangle bounds, double value, float scale, Color from, Color to) {
        if (bounds.Width < 2 || bounds.Height < 2) {
            return;
        }
        int radius = bounds.Height / 2;
        Fill(graphics, bounds, radius, Color.FromArgb(10, 16, 18));
        Outline(graphics, bounds, radius, Color.FromArgb(52, 70, 75), 1f);
        value = double.IsNaN(value) ? 0 : Math.Max(0, Math.Min(1, value));
        int width = (int)Math.Round((bounds.Width - 2) * value);
        if (width < 2) {
            return;
        }
        Rectangle bar = new Rectangle(bounds.X + 1, bounds.Y + 1, width, Math.Max(1, bounds.Height - 2));
        SmoothingMode mode = graphics.SmoothingMode;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = Round(bar, Math.Max(1, radius - 1)))
        using (LinearGradientBrush brush = new LinearGradientBrush(new Rectangle(bar.X, bar.Y, Math.Max(1, bar.Width), Math.Max(1, bar.Height)), from, to, LinearGradientMode.Horizontal)) {
            graphics.FillPath(brush, path);
        }
        // A white highlight at alpha 60 covers the top third of the bar, inset one pixel, only
        // when the bar is at least 6 pixels tall; a 12-pixel bar gets a 4-pixel shine.
        if (bar.Height >= 6) {
            using (GraphicsPath shine = Round(new Rectangle(bar.X + 1, bar.Y + 1, Math.Max(1, bar.Width - 2), Math.Max(1, bar.Height / 3)), Math.Max(1, radius - 1)))
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(60, 255, 255, 255))) {
                graphics.FillPath(brush, shine);
            }
        }
        graphics.SmoothingMode = mode;
    }
    /// <summary>
    /// Flags for single-line, vertically centred text with an ellipsis that keeps the caller's
    /// clipping. RightToLeft is added only when the control's setting is exactly Yes, so Inherit is
    /// not resolved against the parent.
    /// </summary>
    public static TextFormatFlags TextFlags(Control control) {
        TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping;
        if (control.RightToLeft == RightToLeft.Yes) {
            flags |= TextFormatFlags.RightToLeft;
        }
        return flags;
    }
    /// <summary>
    /// Common sink for the text helpers. It skips null or empty text and empty bounds, and it
    /// always adds NoPrefix so an ampersand is drawn literally instead of becoming a mnemonic
    /// underline.
    /// </summary>
    public static void Text(Graphics graphics, string text, Font font, Rectangle bounds, Color color, TextFormatFlags flags) {
        if (string.IsNullOrEmpty(text) || bounds.Width < 1 || bounds.Height < 1) {
            return;
        }
        TextRenderer.DrawText(graphics, text, font, bounds, color, flags | TextFormatFlags.NoPrefix);
    }
    /// <summary>
    /// Left, Right and Center differ only in horizontal alignment. Unlike TextFlags, they never add
    /// RightToLeft or PreserveGraphicsClipping.
    /// </summary>
    public static void Left(Graphics graphics, string text, Font font, Rectangle bounds, Color color) {
        Text(graphics, text, font, bounds, color, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }
    public static void Right(Graphics graphics, string text, Font font, Rectangle bounds, Color color) {
        Text(graphics, text, font, bounds, color, TextFormatFlags.EndEllipsis | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }
    public static void Center(Graphics graphics, string text, Font font, Rectangle bounds, Color color) {
        Text(graphics, text, font, bounds, color, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }
    /// <summary>
    /// Draws text one character at a time with extra tracking and returns the x just past the last
    /// character plus its trailing spacing, so calls can be chained along a line. Each character is
    /// measured with NoPadding and drawn in a box 2 pixels wider than measured. Spacing is rounded
    /// for each character, so 1.5 adds 2 after every one.
    /// </summary>
    public static int Spaced(Graphics graphics, string text, Font font, int x, Rectangle line, Color color, float spacing) {
        if (string.IsNullOrEmpty(text)) {
            return x;
        }
        TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
        foreach (char character in text) {
            string value = character.ToString();
            Size size = TextRenderer.MeasureText(graphics, value, font, new Size(int.MaxValue, int.MaxValue), flags);
            TextRenderer.DrawText(graphics, value, font, new Rectangle(x, line.Y, size.Width + 2, line.Height), color, flags);
            x += size.Width + (int)Math.Round(spacing);
        }
        return x;
    }
    /// <summary>
    /// Sums the same per-character width plus rounded spacing that Spaced advances by, trailing
    /// spacing included. This gives the span of tracked text before drawing it; null or empty text
    /// measures 0.
    /// </summary>
    public static int SpacedWidth(Graphics graphics, string text, Font font, float spacing) {
        if (string.IsNullOrEmpty(text)) {
            return 0;
        }
        TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
        int width = 0;
        foreach (char character in text) {
            width += TextRenderer.MeasureText(graphics, character.ToString(), font, new Size(int.MaxValue, int.MaxValue), flags).Width + (int)Math.Round(spacing);
        }
        return width;
    }
    /// <summary>
    /// Vector icons drawn by Icon. None draws nothing, and every other value has its own case in
    /// Draw.
    /// </summary>
    public enum Glyph {
        None,
        Download,
        News,
        Gear,
        Sliders,
        Bolt,
        Clock,
        Package,
        Check,
        Play,
        Close,
        Minimize,
        Chevron,
        Globe,
        User,
        Chat,
        Folder,
        Refresh,
        Dot,
        Warning,
        Cancel,
        Minus
    }
    /// <summary>
    /// Centres the largest square that fits in box and draws the glyph into it with a round-capped
    /// pen and a matching brush; a 30x20 box gives a 20-pixel square shifted 5 pixels right. Stroke
    /// width is one eleventh of the side but not below 1.2, so a 22-pixel square uses 2. Boxes
    /// under 4 pixels are skipped, and the restored state undoes the antialiasing change.
    /// </summary>
    public static void Icon(Graphics graphics, Glyph glyph, Rectangle box, Color color, float scale) {
        if (glyph == Glyph.None || box.Width < 4 || box.Height < 4) {
            return;
        }
        int size = Math.Min(box.Width, box.Height);
        RectangleF r = new RectangleF(box.X + (box.Width - size) / 2f, box.Y + (box.Height - size) / 2f, size, size);
        GraphicsState state = graphics.Save();
        try {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            float stroke = Math.Max(1.2f, size / 11f);
            using (Pen pen = new Pen(color, stroke))
            using (SolidBrush brush = new SolidBrush(color)) {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                Draw(graphics, glyph, r, pen, brush);
            }
        } finally {
            graphics.Restore(state);
        }
    }
    /// <summary>
    /// Every coordinate is a fraction of the square's side s, measured from its top-left corner, so
    /// each glyph scales evenly; with s = 20 at (0,0), 0.5 maps to 10.
    /// </summary>
    private static void Draw(Graphics g, Glyph glyph, RectangleF r, Pen pen, SolidBrush brush) {
        float x = r.X, y = r.Y, s = r.Width;
        switch (glyph) {
            case Glyph.Download:
                g.DrawLine(pen, x + s * 0.5f, y + s * 0.14f, x + s * 0.5f, y + s * 0.62f);
                g.DrawLines(pen, new PointF[] { new PointF(x + s * 0.28f, y + s * 0.44f), new PointF(x + s * 0.5f, y + s * 0.66f), new PointF(x + s * 0.72f, y + s * 0.44f) });
                g.DrawLines(pen, new PointF[] { new PointF(x + s * 0.18f, y + s * 0.74f), new PointF(x + s * 0.18f, y + s * 0.86f), new PointF(x + s * 0.82f, y + s * 0.86f), new PointF(x + s * 0.82f, y + s * 0.74f) });
                break;
            case Glyph.News:
                g.DrawRectangle(pen, x + s * 0.16f, y + s * 0.2f, s * 0.68f, s * 0.6f);
                g.DrawLine(pen, x + s * 0.28f, y + s * 0.38f, x + s * 0.72f, y + s * 0.38f);
                g.DrawLine(pen, x + s * 0.28f, y + s * 0.52f, x + s * 0.72f, y + s * 0.52f);
                g.DrawLine(pen, x + s * 0.28f, y + s * 0.66f, x + s * 0.56f, y + s * 0.66f);
                break;
            case Glyph.Gear:
                g.DrawEllipse(pen, x + s * 0.34f, y + s * 0.34f, s * 0.32f, s * 0.32f);
                // Eight spokes, one every 45 degrees, run outward from 0.26 to 0.42 of the side
                // from the centre, starting just outside the hub circle of radius 0.16.
                for (int i = 0; i < 8; i++) {
                    double a = i * Math.PI / 4.0;
                    float cx = x + s * 0.5f, cy = y + s * 0.5f;
                    g.DrawLine(pen, cx + (float)Math.Cos(a) * s * 0.26f, cy + (float)Math.Sin(a) * s * 0.26f, cx + (float)Math.Cos(a) * s * 0.42f, cy + (float)Math.Sin(a) * s * 0.42f);
                }
                break;
            case Glyph.Sliders:
                g.DrawLine(pen, x + s * 0.16f, y + s * 0.34f, x + s * 0.84f, y + s * 0.34f);
                g.DrawLine(pen, x + s * 0.16f, y + s * 0.66f, x + s * 0.84f, y + s * 0.66f);
                g.FillEllipse(brush, x + s * 0.56f, y + s * 0.24f, s * 0.2f, s * 0.2f);
                g.FillEllipse(brush, x + s * 0.24f, y + s * 0.56f, s * 0.2f, s * 0.2f);
                break;
            case Glyph.Bolt:
                g.FillPolygon(brush, new PointF[] { new PointF(x + s * 0.56f, y + s * 0.1f), new PointF(x + s * 0.26f, y + s * 0.56f), new PointF(x + s * 0.46f, y + s * 0.56f), new PointF(x + s * 0.42f, y + s * 0.9f), new PointF(x + s * 0.74f, y + s * 0.42f), new PointF(x + s * 0.52f, y + s * 0.42f) });
                break;
            case Glyph.Clock:
                g.DrawEllipse(pen, x + s * 0.14f, y + s * 0.14f, s * 0.72f, s * 0.72f);
                g.DrawLine(pen, x + s * 0.5f, y + s * 0.3f, x + s * 0.5f, y + s * 0.52f);
                g.DrawLine(pen, x + s * 0.5f, y + s * 0.52f, x + s * 0.68f, y + s * 0.62f);
                break;
            case Glyph.Package:
                // The first point is repeated at the end to close the hexagon, and the three lines
                // below meet at the centre to form the box's top edges.
                g.DrawLines(pen, new PointF[] { new PointF(x + s * 0.5f, y + s * 0.14f), new PointF(x + s * 0.86f, y + s * 0.32f), new PointF(x + s * 0.86f, y + s * 0.68f), new PointF(x + s * 0.5f, y + s * 0.86f), new PointF(x + s * 0.14f, y + s * 0.68f), new PointF(x + s * 0.14f, y + s * 0.32f), new PointF(x + s * 0.5f, y + s * 0.14f) });
                g.DrawLine(pen, x + s * 0.14f, y + s * 0.32f, x + s * 0.5f, y + s * 0.5f);
                g.DrawLine(pen, x + s * 0.86f, y + s * 0.32f, x + s * 0.5f, y + s * 0.5f);
                g.DrawLine(pen, x + s * 0.5f, y + s * 0.5f, x + s * 0.5f, y + s * 0.86f);
                break;
            case Glyph.Check:
                g.DrawLines(pen, new PointF[] { new PointF(x + s * 0.2f, y + s * 0.52f), new PointF(x + s * 0.42f, y + s * 0.74f), new PointF(x + s * 0.8f, y + s * 0.26f) });
                break;
            case Glyph.Play:
                g.FillPolygon(brush, new PointF[] { new PointF(x + s * 0.26f, y + s * 0.16f), new PointF(x + s * 0.84f, y + s * 0.5f), new PointF(x + s * 0.26f, y + s * 0.84f) });
                break;
            case Glyph.Close:
                g.DrawLine(pen, x + s * 0.26f, y + s * 0.26f, x + s * 0.74f, y + s * 0.74f);
                g.DrawLine(pen, x + s * 0.74f, y + s * 0.26f, x + s * 0.26f, y + s * 0.74f);
                break;
            case Glyph.Minimize:
                g.DrawLine(pen, x + s * 0.24f, y + s * 0.52f, x + s * 0.76f, y + s * 0.52f);
                break;
            case Glyph.Chevron:
                g.DrawLines(pen, new PointF[] { new PointF(x + s * 0.28f, y + s * 0.42f), new PointF(x + s * 0.5f, y + s * 0.62f), new PointF(x + s * 0.72f, y + s * 0.42f) });
                break;
            case Glyph.Globe:
                g.DrawEllipse(pen, x + s * 0.14f, y + s * 0.14f, s * 0.72f, s * 0.72f);
                // A narrower ellipse of the same height as the outer circle forms the meridian.
                g.DrawEllipse(pen, x + s * 0.36f, y + s * 0.14f, s * 0.28f, s * 0.72f);
                g.DrawLine(pen, x + s * 0.16f, y + s * 0.5f, x + s * 0.84f, y + s * 0.5f);
                break;
            case Glyph.User:
                g.DrawEllipse(pen, x + s * 0.34f, y + s * 0.18f, s * 0.32f, s * 0.32f);
                // GDI+ angles run clockwise from the positive x-axis with y pointing down, so
                // sweeping 140 degrees from 200 traces the upper part of this lower ellipse as the
                // shoulders.
                g.DrawArc(pen, x + s * 0.18f, y + s * 0.56f, s * 0.64f, s * 0.58f, 200f, 140f);
                break;
            case Glyph.Chat:
                g.DrawLines(pen, new PointF[] { new PointF(x + s * 0.2f, y + s * 0.7f), new PointF(x + s * 0.16f, y + s * 0.3f), new PointF(x + s * 0.84f, y + s * 0.3f), new PointF(x + s * 0.84f, y + s * 0.7f), new PointF(x + s * 0.42f, y + s * 0.7f), new PointF(x + s * 0.28f, y + s * 0.86f), new PointF(x + s * 0.28f, y + s * 0.7f), new PointF(x + s * 0.2f, y + s * 0.7f) });
                break;
            case Glyph.Folder:
                g.DrawLines(pen, new PointF[] { new PointF(x + s * 0.14f, y + s * 0.78f), new PointF(x + s * 0.14f, y + s * 0.24f), new PointF(x + s * 0.44f, y + s * 0.24f), new PointF(x + s * 0.54f, y + s * 0.38f), new PointF(x + s * 0.86f, y + s * 0.38f), new PointF(x + s * 0.86f, y + s * 0.78f), new PointF(x + s * 0.14f, y + s * 0.78f) });
                break;
            case Glyph.Refresh:
                // The arc sweeps from 40 to 320 degrees and leaves an 80-degree gap on the right.
                // The arrowhead polyline is drawn at the upper-right end of the arc.
                g.DrawArc(pen, x + s * 0.18f, y + s * 0.18f, s * 0.64f, s * 0.64f, 40f, 280f);
                g.DrawLines(pen, new PointF[] { new PointF(x + s * 0.58f, y + s * 0.12f), new PointF(x + s * 0.86f, y + s * 0.26f), new PointF(x + s * 0.62f, y + s * 0.44f) });
                break;
            case Glyph.Dot:
                g.FillEllipse(brush, x + s * 0.34f, y + s * 0.34f, s * 0.32f, s * 0.32f);
                break;
            case Glyph.Warning:
                g.DrawLines(pen, new PointF[] { new PointF(x + s * 0.5f, y + s * 0.14f), new PointF(x + s * 0.9f, y + s * 0.84f), new PointF(x + s * 0.1f, y + s * 0.84f), new PointF(x + s * 0.5f, y + s * 0.14f) });
                g.DrawLine(pen, x + s * 0.5f, y + s * 0.42f, x + s * 0.5f, y + s * 0.62f);
                g.FillEllipse(brush, x + s * 0.44f, y + s * 0.68f, s * 0.12f, s * 0.12f);
                break;
            case Glyph.Cancel:
                g.DrawEllipse(pen, x + s * 0.14f, y + s * 0.14f, s * 0.72f, s * 0.72f);
                g.DrawLine(pen, x + s * 0.34f, y + s * 0.34f, x + s * 0.66f, y + s * 0.66f);
                g.DrawLine(pen, x + s * 0.66f, y + s * 0.34f, x + s * 0.34f, y + s * 0.66f);
                break;
            case Glyph.Minus:
                g.DrawLine(pen, x + s * 0.26f, y + s * 0.5f, x + s * 0.74f, y + s * 0.5f);
                break;
        }
    }
}
}
