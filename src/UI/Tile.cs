/*
 * Draws a single row with an optional lead on the left, a trailing indicator chosen by Trail on
 * the right, and a title with an optional subtitle in the width left between them, optionally as a
 * bordered card. Trail drives most behaviour: MeasureHeight reserves height for it, ActionRect
 * gives the Action trail its drawn and clickable box, and Spinner subscribes OnTick to Anim.Tick
 * until the trail changes or the tile is disposed. A left-button release goes either to ActionTap,
 * or to Toggled and Tap, depending on where it lands and which trail is set.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TordaNia.UI
{
    /// <summary>
    /// A clickable row with an optional lead, title, optional subtitle and a trailing
    /// indicator. Selected cards get an orange keyline.
    /// </summary>
    internal sealed class Tile : Surface
    {
        public event EventHandler Tap;
        public event EventHandler ActionTap;
        public event EventHandler Toggled;

        private bool _hover;
        private bool _hoverAction;
        private float _spin;
        private bool _spinning;

        public bool Card { get; set; }
        public bool Selected { get; set; }
        public Color? BorderColor { get; set; }
        public Lead Lead { get; set; } = Lead.None;
        public string Flag { get; set; }
        public Glyph Icon { get; set; } = Glyph.None;
        public bool Highlight { get; set; }
        public Image Image { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public int Radius { get; set; } = 18;
        public Padding Pad { get; set; } = new Padding(12);
        public int LeadSize { get; set; } = 44;
        public int LeadGap { get; set; } = 12;
        public Color IconColor { get; set; } = BrandColors.Blue;
        public Font TitleFont { get; set; } = F.B(15);
        public Color TitleColor { get; set; } = BrandColors.Text;
        public Font SubFont { get; set; } = F.M(12.5f);
        public Color? SubColor { get; set; }
        public int SubGap { get; set; } = 2;
        public bool On { get; set; }
        public string TrailText { get; set; }
        public Font TrailFont { get; set; } = F.S(14);
        public Color TrailColor { get; set; } = BrandColors.Muted;
        public Glyph TrailGlyph { get; set; } = Glyph.Block;
        public Color TrailGlyphColor { get; set; } = BrandColors.Muted;
        public Color ChevronColor { get; set; } = Gfx.Alpha(BrandColors.Muted, 128);

        private Trail _trail;
        public Trail Trail { get { return _trail; } set
            {
                _trail = value;
                // Switching into Spinner subscribes OnTick and leaving it unsubscribes; _spinning
                // keeps either from happening twice.
                bool want = value == Trail.Spinner;
                if (want && !_spinning) { Anim.Tick += OnTick; _spinning = true; }
                else if (!want && _spinning) { Anim.Tick -= OnTick; _spinning = false; }
                Invalidate();
            }
        }
        public bool Interactive { get; set; } = true;

        public Tile()
        {
            Cursor = Cursors.Hand;
            Height = 68;
        }

        public int MeasureHeight()
        {
            float titleH = Gfx.LineHeight(TitleFont);
            float subH = string.IsNullOrEmpty(Subtitle) ? 0 : SubGap + Gfx.LineHeight(SubFont);
            int leadH = Lead == Lead.None ? 0 : LeadSize;
            int trailH = _trail == Trail.Switch ? 32 : _trail == Trail.Action || _trail == Trail.Checkbox ? 40 : 24;
            // Content height is the tallest of the text stack, the lead and the trailing control
            // (Switch 32, Action and Checkbox 40, anything else 24). For example, with Pad 12, a
            // 44 px lead and title and subtitle lines of 20 and 17, the stack is 39, so the height
            // is 12 + 44 + 12 = 68.
            return Pad.Top + (int)Math.Ceiling(Math.Max(Math.Max(titleH + subH, leadH), trailH)) + Pad.Bottom;
        }

        public Tile Fit()
        {
            Height = MeasureHeight();
            // Returns the tile itself so sizing can be chained onto creation.
            return this;
        }

        private void OnTick()
        {
            // The spin angle advances by a fixed step per tick, not by elapsed time.
            _spin += 0.14f;
            if (!IsDisposed && Visible) Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            // Dropping the tick subscription keeps Anim.Tick from calling into a disposed tile.
            if (_spinning)
            {
                Anim.Tick -= OnTick;
                _spinning = false;
            }
            base.Dispose(disposing);
        }

        private RectangleF ActionRect
        {
            get
            {
                // The 40 px action box is right-aligned inside Pad.Right and centred on the padded
                // area. Draw, OnMouseMove and OnMouseUp all use it, so the drawn button and its
                // hit area stay together.
                float cy = Pad.Top + (Height - Pad.Top - Pad.Bottom) / 2f;
                return new RectangleF(Width - Pad.Right - 40, cy - 20, 40, 40);
            }
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Action hover is cleared as well, because no further mouse moves arrive once the pointer
        /// leaves.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _hoverAction = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_trail != Trail.Action) return;
            bool over = ActionRect.Contains(e.Location);
            // Repaints only when the pointer crosses the edge of the action box.
            if (over != _hoverAction) { _hoverAction = over; Invalidate(); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // A release outside the tile, after dragging off it, does nothing.
            if (e.Button != MouseButtons.Left || !Enabled || !ClientRectangle.Contains(e.Location)) return;
            // The action button raises ActionTap alone. It is checked before Interactive, so it
            // works even on non-interactive tiles.
            if (_trail == Trail.Action && ActionRect.Contains(e.Location)) { ActionTap?.Invoke(this, EventArgs.Empty); return; }
            if (!Interactive) return;
            // Toggle trails flip On and raise Toggled before Tap, so Tap handlers already see the
            // new value.
            if (_trail == Trail.Switch || _trail == Trail.Checkbox)
            {
                On = !On;
                Invalidate();
                Toggled?.Invoke(this, EventArgs.Empty);
            }
            Tap?.Invoke(this, EventArgs.Empty);
        }

        protected override void Draw(Graphics g)
        {
            var surface = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            if (Card)
            {
                using (var path = Gfx.Round(surface, Radius))
                {
                    using (var brush = new SolidBrush(Color.White)) g.FillPath(brush, path);
                    if (_hover && Enabled && Interactive)
                        using (var hover = new SolidBrush(Gfx.Alpha(BrandColors.Text, 8))) g.FillPath(hover, path);
                    // A selected card gets a 1.5 px orange outline instead of 1 px. The path is
                    // inset by half the pen width so the thicker stroke stays inside the bounds.
                    float inset = Selected ? 1.5f : 1f;
                    using (var outer = Gfx.Round(new RectangleF(inset / 2, inset / 2, Width - inset, Height - inset), Radius))
                    using (var pen = new Pen(Selected ? BrandColors.Orange : (BorderColor ?? BrandColors.Line), inset))
                        g.DrawPath(pen, outer);
                }
            }
            else if (_hover && Enabled && Interactive && (Tap != null || Toggled != null))
            {
                // Plain rows show a hover tint only when a Tap or Toggled handler is attached, so
                // rows that do nothing don't look clickable.
                using (var path = Gfx.Round(surface, Radius))
                using (var hover = new SolidBrush(Gfx.Alpha(BrandColors.Text, 8)))
                    g.FillPath(hover, path);
            }

            // cy is the centre of the padded area; the lead, the trailing indicator and the text
            // are all centred on it.
            float cy = Pad.Top + (Height - Pad.Top - Pad.Bottom) / 2f;
            float x = Pad.Left;
            if (Lead != Lead.None)
            {
                float s = LeadSize;
                var r = new RectangleF(x, cy - s / 2, s, s);
                switch (Lead)
                {
                    case Lead.Flag:
                        Gfx.FlagBadge(g, r, Flag, Icon, Highlight); break;
                    case Lead.Square:
                        using (var path = Gfx.Round(r, 10))
                        using (var brush = new SolidBrush(Gfx.Alpha(IconColor, 26))) g.FillPath(brush, path);
                        // The 20 px glyph is centred in the tinted square, at an offset of 12 in a
                        // 44 px lead.
                        Glyphs.Draw(g, Icon, new RectangleF(r.X + (s - 20) / 2f, r.Y + (s - 20) / 2f, 20, 20), IconColor);
                        break;
                    case Lead.Image:
                        if (Image != null)
                        {
                            using (var path = Gfx.Round(r, 10))
                            {
                                // Save and Restore put back the clip after the image is drawn
                                // through the rounded path, so later drawing isn't clipped to the
                                // lead.
                                var state = g.Save();
                                g.SetClip(path);
                                g.DrawImage(Image, r);
                                g.Restore(state);
                            }
                        }
                        else
                        {
                            // Without an image, a muted Apps glyph fills the lead, inset 7 px on
                            // each side.
                            Glyphs.Draw(g, Glyph.Apps, new RectangleF(r.X + 7, r.Y + 7, s - 14, s - 14), BrandColors.Muted);
                        }
                        break;
                }
                x += s + LeadGap;
            }

            // right starts at the inner right edge. Each trail case reserves its own width plus a
            // gap by moving right leftwards; a switch, for example, takes 52 + 12 = 64 px. The
            // text gets whatever lies between x and right.
            float right = Width - Pad.Right;
            switch (_trail)
            {
                case Trail.Chevron:
                    Glyphs.Draw(g, Glyph.ChevronRight, new RectangleF(right - 24, cy - 12, 24, 24), ChevronColor);
                    right -= 32; break;
                case Trail.ChevronCircle:
                    using (var brush = new SolidBrush(BrandColors.BlueSoft)) g.FillEllipse(brush, right - 32, cy - 16, 32, 32);
                    Glyphs.Draw(g, Glyph.ChevronRight, new RectangleF(right - 28, cy - 12, 24, 24), BrandColors.Blue);
                    right -= 44; break;
                case Trail.Radio:
                    var mark = new RectangleF(right - 24, cy - 12, 24, 24);
                    if (Selected || On) Glyphs.Draw(g, Glyph.CheckCircle, mark, BrandColors.Orange);
                    else Glyphs.Draw(g, Glyph.Circle, mark, Gfx.Alpha(BrandColors.Muted, 64));
                    right -= 36; break;
                case Trail.Switch:
                    Gfx.Switch(g, new RectangleF(right - 52, cy - 16, 52, 32), On, Enabled);
                    right -= 64; break;
                case Trail.Checkbox:
                    Gfx.Checkbox(g, new RectangleF(right - 40, cy - 20, 40, 40), On);
                    right -= 48; break;
                case Trail.Spinner:
                    Gfx.Spinner(g, new RectangleF(right - 20, cy - 10, 20, 20), BrandColors.Orange, _spin);
                    right -= 32; break;
                case Trail.Text:
                    if (!string.IsNullOrEmpty(TrailText))
                    {
                        // Trailing text is measured with 2 px of slack and reserves no space when
                        // empty.
                        float w = Gfx.Measure(TrailText, TrailFont).Width + 2;
                        Gfx.Text(g, TrailText, TrailFont, TrailColor, new RectangleF(right - w, 0, w, Height), StringAlignment.Far, StringAlignment.Center);
                        right -= w + 10;
                    }
                    break;
                case Trail.Action:
                    var ar = ActionRect;
                    if (_hoverAction)
                        using (var brush = new SolidBrush(Gfx.Alpha(TrailGlyphColor, 20))) g.FillEllipse(brush, ar);
                    Glyphs.Draw(g, TrailGlyph, new RectangleF(ar.X + 8, ar.Y + 8, 24, 24), TrailGlyphColor);
                    // The text stops 4 px left of the action box.
                    right = ar.X - 4; break;
                case Trail.Icon:
                    Glyphs.Draw(g, TrailGlyph, new RectangleF(right - 30, cy - 11, 22, 22), TrailGlyphColor);
                    right -= 34; break;
            }

            // The 10 px floor keeps a crowded row from giving the text a zero or negative width.
            float maxWidth = Math.Max(10, right - x);
            float titleH = Gfx.LineHeight(TitleFont);
            // Disabled tiles draw the title at reduced alpha.
            var titleColor = Enabled ? TitleColor : Gfx.Alpha(TitleColor, 97);
            if (string.IsNullOrEmpty(Subtitle))
            {
                Gfx.Text(g, Title, TitleFont, titleColor, new RectangleF(x, cy - titleH / 2, maxWidth, titleH));
            }
            else
            {
                float subH = Gfx.LineHeight(SubFont);
                // The title, gap and subtitle are centred on cy as one block.
                float top = cy - (titleH + SubGap + subH) / 2;
                Gfx.Text(g, Title, TitleFont, titleColor, new RectangleF(x, top, maxWidth, titleH));
                Gfx.Text(g, Subtitle, SubFont, SubColor ?? BrandColors.Muted, new RectangleF(x, top + titleH + SubGap, maxWidth, subH));
            }
        }
    }
}
