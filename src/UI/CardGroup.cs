using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TordaNia.UI
{
    /// <summary>
    /// A white card that stacks its children vertically and paints hairline dividers between
    /// them.
    /// </summary>
    internal sealed class CardGroup : Panel, IPaintsSurface
    {
        /// <summary>
        /// The extra spacing requested for each child in Add.
        /// </summary>
        private readonly Dictionary<Control, int> _gaps = new Dictionary<Control, int>();
        public int Radius { get; set; } = 20;
        public Padding Inner { get; set; } = Padding.Empty;
        public int DividerIndent { get; set; }
        public int DividerEndIndent { get; set; }
        public bool Dividers { get; set; } = true;

        public CardGroup()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = BrandColors.Sky;
        }

        /// <summary>
        /// gapBefore applies only when the child is not the first visible one. The size and
        /// visibility hooks keep the stack laid out as children change.
        /// </summary>
        public T Add<T>(T c, int gapBefore = 0) where T : Control
        {
            _gaps[c] = gapBefore;
            Controls.Add(c);
            c.SizeChanged += (s, e) => Relayout();
            c.VisibleChanged += (s, e) => Relayout();
            Relayout();
            return c;
        }

        protected override void OnResize(EventArgs eventargs) { base.OnResize(eventargs); Relayout(); }

        private bool _inLayout;

        public void Relayout()
        {
            // Setting our own Height and the children's bounds re-enters this method through
            // the SizeChanged/VisibleChanged hooks; the guard stops the nested calls.
            if (_inLayout) return;
            _inLayout = true;
            try
            {
                int y = Inner.Top;
                bool first = true;
                foreach (Control c in Controls)
                {
                    if (!c.Visible) continue;
                    // The gap comes first, then a 1 px slot that the divider is painted into.
                    if (!first && _gaps.TryGetValue(c, out int gap)) y += gap;
                    if (!first && Dividers) y += 1; // divider line between rows
                    int w = Math.Max(10, Width - Inner.Left - Inner.Right);
                    // Non-filled buttons keep their own width.
                    bool link = c is BrandButton bb && bb.Kind != ButtonKind.Filled;
                    // Each child keeps its own height. Only Filled buttons and non-button controls
                    // are stretched to the inner width.
                    c.SetBounds(Inner.Left, y, link ? c.Width : w, c.Height);
                    y += c.Height;
                    first = false;
                }
                int total = y + Inner.Bottom;
                // The group sizes itself to its content. This re-enters through OnResize, and the
                // guard absorbs that call.
                if (Height != total) Height = total;
                Invalidate();
            }
            finally
            {
                _inLayout = false;
            }
        }

        /// <summary>Paints this group's base, border and dividers over the parent's surface.</summary>
        public void PaintSurface(Graphics g)
        {
            // Composite the parent's actual surface behind the group instead of assuming the
            // sky colour, so the group's anti-aliased silhouette blends against whatever is
            // truly behind it.
            var parent = Parent;
            if (parent is IPaintsSurface ps)
            {
                var state = g.Save();
                // Shifts by this group's position so the parent paints in its own coordinates,
                // aligned behind the group. Nested groups recurse the same way.
                g.TranslateTransform(-Left, -Top);
                ps.PaintSurface(g);
                g.Restore(state);
            }
            else
            {
                // Falls back to the sky colour when there is no parent or the parent's colour is
                // fully transparent.
                using (var back = new SolidBrush(parent != null && parent.BackColor.A > 0
                    ? parent.BackColor : BrandColors.Sky))
                    g.FillRectangle(back, ClientRectangle);
            }
            Gfx.Prepare(g);
            using (var outer = Gfx.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), Radius))
            {
                using (var brush = new SolidBrush(Color.White)) g.FillPath(brush, outer);
                using (var pen = new Pen(BrandColors.Line)) g.DrawPath(pen, outer);
            }
            if (!Dividers) return;
            bool afterFirst = false;
            using (var pen = new Pen(BrandColors.Line))
            {
                foreach (Control c in Controls)
                {
                    if (!c.Visible) continue;
                    // The hairline sits at c.Top - 0.5, inside the 1 px slot Relayout reserved. It
                    // is drawn above every visible child except the first.
                    if (afterFirst) g.DrawLine(pen, DividerIndent, c.Top - 0.5f, Width - DividerEndIndent, c.Top - 0.5f);
                    afterFirst = true;
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e) { PaintSurface(e.Graphics); }

        /// <summary>
        /// PaintSurface fills the whole client area, so skipping the background avoids a second
        /// fill and flicker.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { /* surface is opaque */ }
    }
}
