using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace OtcLauncher
{
    /// <summary>
    /// Base of the launcher's own scrolling views: the content may be taller than the control,
    /// and the mouse wheel moves it through ScrollBy.
    /// </summary>
    internal abstract class ScrollView : Control
    {
        /// <summary>How far the content is scrolled, in pixels from its top.</summary>
        protected int Offset;

        protected ScrollView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque
                | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected abstract int ContentHeight { get; }

        /// <summary>Pixels one wheel notch moves.</summary>
        protected virtual int Step { get { return Font.Height * 3; } }

        /// <summary>
        /// Positive notches move toward the start, negative ones toward the end; the view never
        /// scrolls past either.
        /// </summary>
        public void ScrollBy(int notches)
        {
            int max = Math.Max(0, ContentHeight - ClientSize.Height);
            Offset = Math.Max(0, Math.Min(max, Offset - notches * Step));
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            ScrollBy(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (SolidBrush back = new SolidBrush(BackColor))
                e.Graphics.FillRectangle(back, ClientRectangle);
            base.OnPaint(e);
        }
    }

    /// <summary>
    /// Owner-drawn list: rows RowHeight high, each painted by DrawRow. Items may hold any
    /// object; a click selects the row under the mouse.
    /// </summary>
    internal class NewsList : ScrollView
    {
        public delegate void RowPainter(Graphics g, Rectangle bounds, object item, bool selected, bool hover);

        public readonly List<object> Items = new List<object>();
        public int RowHeight = 40;
        public RowPainter DrawRow;
        public event EventHandler SelectedIndexChanged;

        private int _selected = -1, _hover = -1;

        public int SelectedIndex
        {
            get { return _selected; }
            set
            {
                int index = value >= 0 && value < Items.Count ? value : -1;
                if (index == _selected) return;
                _selected = index;
                Invalidate();
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }

        public object SelectedItem
        {
            get { return _selected >= 0 && _selected < Items.Count ? Items[_selected] : null; }
        }

        /// <summary>Call after changing Items: clears the selection and the scroll.</summary>
        public void Reset()
        {
            _selected = -1;
            _hover = -1;
            Offset = 0;
            Invalidate();
        }

        protected override int ContentHeight { get { return Items.Count * RowHeight; } }
        protected override int Step { get { return RowHeight; } }

        private int RowAt(int y)
        {
            int row = (y + Offset) / Math.Max(1, RowHeight);
            return y >= 0 && row < Items.Count ? row : -1;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            int row = RowAt(e.Y);
            if (row >= 0) SelectedIndex = row;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int row = RowAt(e.Y);
            if (row != _hover) { _hover = row; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = -1;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (DrawRow == null || RowHeight < 1) return;
            for (int i = Offset / RowHeight; i < Items.Count && i * RowHeight - Offset < Height; i++)
                DrawRow(e.Graphics, new Rectangle(0, i * RowHeight - Offset, ClientSize.Width, RowHeight), Items[i], i == _selected, i == _hover);
        }
    }

    /// <summary>Read-only text, word-wrapped in the control's Font and colours.</summary>
    internal class TextView : ScrollView
    {
        private const TextFormatFlags Flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl;

        protected override int ContentHeight
        {
            get
            {
                if (string.IsNullOrEmpty(Text)) return 0;
                return TextRenderer.MeasureText(Text, Font, new Size(Math.Max(1, ClientSize.Width), short.MaxValue), Flags).Height;
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            Offset = 0;
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font,
                new Rectangle(0, -Offset, ClientSize.Width, Offset + ClientSize.Height), ForeColor, Flags);
        }
    }

    /// <summary>
    /// Dark drop-down list that paints its own items, then raises DrawItem so a handler can
    /// paint over them.
    /// </summary>
    internal class FlashComboBox : ComboBox
    {
        public FlashComboBox()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
            DrawMode = DrawMode.OwnerDrawFixed;
            FlatStyle = FlatStyle.Flat;
            BackColor = FlashTheme.PanelColor;
            ForeColor = FlashTheme.TextColor;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush back = new SolidBrush(selected ? FlashTheme.CardHiColor : FlashTheme.PanelColor))
                e.Graphics.FillRectangle(back, e.Bounds);
            if (e.Index >= 0 && e.Index < Items.Count)
                FlashTheme.Left(e.Graphics, Items[e.Index].ToString(), Font,
                    new Rectangle(e.Bounds.X + 6, e.Bounds.Y, Math.Max(1, e.Bounds.Width - 8), e.Bounds.Height),
                    selected ? FlashTheme.GoldColor : FlashTheme.TextColor);
            base.OnDrawItem(e);
        }
    }
}
