using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TordaNia.UI
{
    /// <summary>
    /// Text button in four kinds: Filled (orange), Tonal (soft blue), Text (no plate) and
    /// OutlinedRect (white with a hairline). Busy swaps the content for a spinner and swallows
    /// clicks; SpinIcon puts a spinner where the icon goes.
    /// </summary>
    internal sealed class BrandButton : Surface
    {
        private Color _fill;
        private Color _fore;
        private Glyph _icon;
        private bool _busy;
        private bool _spinIcon;
        private bool _hover;
        private bool _down;
        private bool _ticking;
        private float _phase;

        public ButtonKind Kind { get; }
        public int Radius { get; set; } = 16;

        public Color Fill { get { return _fill; } set { _fill = value; Invalidate(); } }
        public Color Fore { get { return _fore; } set { _fore = value; Invalidate(); } }
        public Glyph Icon { get { return _icon; } set { _icon = value; Invalidate(); } }

        public bool Busy
        {
            get { return _busy; }
            set { _busy = value; Sync(); Invalidate(); }
        }

        public bool SpinIcon
        {
            get { return _spinIcon; }
            set { _spinIcon = value; Sync(); Invalidate(); }
        }

        /// <summary>height 0 takes the kind's usual height.</summary>
        public BrandButton(string text, ButtonKind kind, int height = 0)
        {
            Kind = kind;
            Text = text;
            Font = F.S(16);
            Cursor = Cursors.Hand;
            Height = height > 0 ? height : kind == ButtonKind.Text ? 44 : 52;
            switch (kind)
            {
                case ButtonKind.Filled: _fill = BrandColors.Orange; _fore = Color.White; break;
                case ButtonKind.Tonal: _fill = BrandColors.BlueSoft; _fore = BrandColors.Blue; break;
                case ButtonKind.Text: _fill = Color.Transparent; _fore = BrandColors.Blue; break;
                default: _fill = Color.White; _fore = BrandColors.Text; break;
            }
            Hug();
        }

        /// <summary>Sizes the width to the content plus pad on each side; returns the button.</summary>
        public BrandButton Hug(int pad = 16)
        {
            float content = Gfx.Measure(Text, Font).Width + (_icon != Glyph.None || _spinIcon ? 28 : 0);
            Width = (int)Math.Ceiling(content) + pad * 2;
            return this;
        }

        private void Sync()
        {
            bool want = (_busy || _spinIcon) && !IsDisposed;
            if (want && !_ticking) { Anim.Tick += OnTick; _ticking = true; }
            else if (!want && _ticking) { Anim.Tick -= OnTick; _ticking = false; }
        }

        private void OnTick()
        {
            _phase += 0.14f;
            if (!IsDisposed && Visible) Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (_ticking) { Anim.Tick -= OnTick; _ticking = false; }
            base.Dispose(disposing);
        }

        protected override void OnClick(EventArgs e)
        {
            // A busy button already runs its action.
            if (_busy) return;
            base.OnClick(e);
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }

        protected override void Draw(Graphics g)
        {
            bool on = Enabled;
            var r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            using (GraphicsPath path = Gfx.Round(r, Radius))
            {
                if (_fill.A > 0)
                    using (var fill = new SolidBrush(on ? _fill : Gfx.Alpha(_fill, _fill.A * 115 / 255)))
                        g.FillPath(fill, path);
                if (Kind == ButtonKind.OutlinedRect)
                    using (var pen = new Pen(BrandColors.Line, 1f)) g.DrawPath(pen, path);
                if (on && !_busy && (_hover || _down))
                {
                    Color tint = Kind == ButtonKind.Filled ? Color.White : BrandColors.Text;
                    using (var hover = new SolidBrush(Gfx.Alpha(tint, _down ? 28 : 14))) g.FillPath(hover, path);
                }
            }

            Color fore = on ? _fore : Gfx.Alpha(_fore, 120);
            float cy = Height / 2f;
            if (_busy)
            {
                Gfx.Spinner(g, new RectangleF(Width / 2f - 11, cy - 11, 22, 22), fore, _phase, 2.5f);
                return;
            }

            bool lead = _icon != Glyph.None || _spinIcon;
            float textW = Gfx.Measure(Text, Font).Width + 2;
            float total = Math.Min(Width - 24, textW + (lead ? 28 : 0));
            float x = (Width - total) / 2f;
            if (lead)
            {
                var ir = new RectangleF(x, cy - 10, 20, 20);
                if (_spinIcon) Gfx.Spinner(g, new RectangleF(ir.X + 1, ir.Y + 1, 18, 18), fore, _phase, 2.5f);
                else Glyphs.Draw(g, _icon, ir, fore);
                x += 28;
            }
            Gfx.Text(g, Text, Font, fore, new RectangleF(x, 0, Math.Max(10, total - (lead ? 28 : 0)), Height));
        }
    }

    /// <summary>
    /// Round glyph button on a white plate with a hairline (tonal: a soft blue disc), with an
    /// optional unread badge and a spinning glyph while busy.
    /// </summary>
    internal sealed class RoundIconButton : Surface
    {
        private readonly Glyph _glyph;
        private readonly bool _tonal;
        private Color _glyphColor = BrandColors.Text;
        private int _badge;
        private bool _spinning;
        private bool _hover;
        private float _angle;

        public event EventHandler Tap;

        public RoundIconButton(Glyph glyph, int size, bool tonal = false)
        {
            _glyph = glyph;
            _tonal = tonal;
            Size = new Size(size, size);
            Cursor = Cursors.Hand;
        }

        public Color GlyphColor { get { return _glyphColor; } set { _glyphColor = value; Invalidate(); } }

        /// <summary>Unread count; zero hides the badge.</summary>
        public int Badge { get { return _badge; } set { if (_badge == value) return; _badge = value; Invalidate(); } }

        public bool Spinning
        {
            get { return _spinning; }
            set
            {
                if (_spinning == value) return;
                _spinning = value;
                if (value) Anim.Tick += OnTick;
                else { Anim.Tick -= OnTick; _angle = 0; }
                Invalidate();
            }
        }

        private void OnTick()
        {
            _angle = (_angle + 8f) % 360f;
            if (!IsDisposed && Visible) Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (_spinning) { Anim.Tick -= OnTick; _spinning = false; }
            base.Dispose(disposing);
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left || !Enabled || !ClientRectangle.Contains(e.Location)) return;
            Tap?.Invoke(this, EventArgs.Empty);
        }

        protected override void Draw(Graphics g)
        {
            float s = Math.Min(Width, Height);
            var disc = new RectangleF(0.5f, 0.5f, s - 1f, s - 1f);
            using (var fill = new SolidBrush(_tonal ? BrandColors.BlueSoft : Color.White)) g.FillEllipse(fill, disc);
            if (!_tonal)
                using (var pen = new Pen(BrandColors.Line, 1f)) g.DrawEllipse(pen, disc);
            if (_hover && Enabled)
                using (var hover = new SolidBrush(Gfx.Alpha(BrandColors.Text, 10))) g.FillEllipse(hover, disc);

            float gs = (float)Math.Round(s * 0.5f);
            var gr = new RectangleF((s - gs) / 2f, (s - gs) / 2f, gs, gs);
            GraphicsState state = g.Save();
            if (_spinning)
            {
                g.TranslateTransform(s / 2f, s / 2f);
                g.RotateTransform(_angle);
                g.TranslateTransform(-s / 2f, -s / 2f);
            }
            Glyphs.Draw(g, _glyph, gr, Enabled ? _glyphColor : Gfx.Alpha(_glyphColor, 110));
            g.Restore(state);

            if (_badge <= 0) return;
            string label = _badge > 99 ? "99+" : _badge.ToString();
            Font f = F.B(10.5f);
            float bw = Math.Max(18, Gfx.Measure(label, f).Width + 10);
            var badge = new RectangleF(Width - bw, 0, bw, 18);
            using (GraphicsPath p = Gfx.Round(badge, 9))
            {
                using (var fill = new SolidBrush(BrandColors.Red)) g.FillPath(fill, p);
                using (var ring = new Pen(Color.White, 1.5f)) g.DrawPath(ring, p);
            }
            Gfx.Text(g, label, f, Color.White, badge, StringAlignment.Center);
        }
    }
}
