/*
 * Draws a round power button whose look is chosen by Visual, and raises Tap on a left-button
 * release near its centre. Setting Visual to Connecting or Connected subscribes OnTick to
 * Anim.Tick; any other state, or Dispose, removes it. OnTick advances the shared _phase, which
 * Draw reads to place the ripples while connected and the orbiting arc while connecting. The other
 * states draw a still face with a state-coloured ring and glyph.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TordaNia.UI
{
    /// <summary>Circular power control with a state ring, a halo and ripples while connected.</summary>
    internal sealed class PowerButton : Surface
    {
        public event EventHandler Tap;

        private PowerVisual _visual;
        private DateTime _last = DateTime.UtcNow;
        private bool _hover;
        private bool _animating;
        private float _phase;

        public float Inner { get; set; } = 172;

        public PowerVisual Visual
        {
            get { return _visual; }
            set
            {
                // Reassigning the current state does nothing, so the tick handler is never
                // subscribed twice.
                if (_visual == value) return;
                _visual = value;
                // Only Connecting and Connected animate. _animating records whether OnTick is
                // subscribed, so each state change adds or removes the handler at most once.
                bool animated = value == PowerVisual.Connecting || value == PowerVisual.Connected;
                if (animated && !_animating)
                {
                    // Resetting the clock keeps the first tick from adding the idle time to
                    // _phase.
                    _last = DateTime.UtcNow;
                    Anim.Tick += OnTick;
                    _animating = true;
                }
                else if (!animated && _animating)
                {
                    Anim.Tick -= OnTick;
                    _animating = false;
                }
                Cursor = Cursors.Hand;
                Invalidate();
            }
        }

        public PowerButton()
        {
            Size = new Size(250, 250);
            Cursor = Cursors.Hand;
        }

        private void OnTick()
        {
            var now = DateTime.UtcNow;
            // _phase is in [0, 1) with a 2000 ms period and is driven by elapsed time, not
            // tick count. For example, a 50 ms tick adds 0.025.
            _phase = (_phase + (float)(now - _last).TotalMilliseconds / 2000f) % 1f;
            _last = now;
            // _phase still advances while the button is hidden; only the repaint is skipped.
            if (!IsDisposed && Visible) Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            // Unsubscribing here keeps the tick event from holding on to, and calling into, a
            // disposed control.
            if (_animating)
            {
                Anim.Tick -= OnTick;
                _animating = false;
            }
            base.Dispose(disposing);
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != System.Windows.Forms.MouseButtons.Left || !Enabled) return;
            float cx = Width / 2f, cy = Height / 2f;
            float dx = e.X - cx, dy = e.Y - cy;
            // The hit circle is wider than the face. With the default Inner of 172, releases
            // within 108 px of the centre raise Tap, which is the same radius as the halo; the
            // corners of the 250 px square are ignored.
            if (Math.Sqrt(dx * dx + dy * dy) <= Inner / 2f + 22) Tap?.Invoke(this, EventArgs.Empty);
        }

        protected override void Draw(Graphics g)
        {
            float cx = Width / 2f, cy = Height / 2f;
            RectangleF Circle(float dia, float dy) =>
                new RectangleF(cx - dia / 2f, cy - dia / 2f + dy, dia, dia);

            float dia = Inner;
            bool on = _visual == PowerVisual.Connected;
            bool busy = _visual == PowerVisual.Connecting;
            bool error = _visual == PowerVisual.Error;

            // Sonar ripples spread outward while the tunnel is up.
            if (on)
            {
                // The two rings are half a period apart. Each grows from the face diameter by up
                // to 78 px as it fades, so at phase 0.5 a ring is 211 px at alpha 28. Near phase 1
                // it reaches the 250 px control edge with almost no alpha.
                float[] phases = { _phase, (_phase + 0.5f) % 1f };
                foreach (float p in phases)
                {
                    using (var pen = new Pen(Gfx.Alpha(BrandColors.Orange, (int)(56.1f * (1 - p))), 2f))
                        g.DrawEllipse(pen, Circle(dia + 78 * p, 0));
                }
            }

            // Tonal halo.
            using (var halo = new SolidBrush(on ? Gfx.Alpha(BrandColors.Orange, 31) : Gfx.Alpha(BrandColors.Blue, 15)))
                g.FillEllipse(halo, Circle(dia + 44, 0));

            // Connecting-state comet orbit.
            if (busy)
            {
                // The track diameter is the face plus 26 px. The orange arc covers 28% of the
                // circle, about 101 degrees, starts at the top and turns once per 2000 ms phase
                // cycle.
                var track = Circle(dia + 30 - 4, 0);
                using (var pen = new Pen(Gfx.Alpha(BrandColors.Blue, 26), 4f)) g.DrawEllipse(pen, track);
                using (var pen = new Pen(BrandColors.Orange, 4f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                    g.DrawArc(pen, track, -90 + _phase * 360, 360 * 0.28f);
            }

            var face = Circle(dia, 0);
            Gfx.Shadow(g, face, dia / 2f,
                on ? Gfx.Alpha(BrandColors.Orange, 89) : Gfx.Alpha(BrandColors.Blue, 38), 32, 8);

            if (on)
            {
                using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(face, BrandColors.OrangeSoft, BrandColors.OrangeDark, 45))
                {
                    brush.InterpolationColors = new System.Drawing.Drawing2D.ColorBlend
                    {
                        Colors = new[] { BrandColors.OrangeSoft, BrandColors.Orange, BrandColors.OrangeDark },
                        Positions = new float[] { 0, 0.5f, 1 }
                    };
                    g.FillEllipse(brush, face);
                }
            }
            else
            {
                using (var brush = new SolidBrush(Color.White)) g.FillEllipse(brush, face);
                // The 1.5 px ring is inset by half its width so the stroke lies inside the face.
                var inset = new RectangleF(face.X + .75f, face.Y + .75f, face.Width - 1.5f, face.Height - 1.5f);
                using (var pen = new Pen(error ? Gfx.Alpha(BrandColors.Red, 77) : BrandColors.Line, 1.5f))
                    g.DrawEllipse(pen, inset);
            }
            // No hover tint is drawn while connecting.
            if (_hover && !busy)
                using (var hover = new SolidBrush(Gfx.Alpha(on ? Color.White : BrandColors.Blue, 15)))
                    g.FillEllipse(hover, face);

            Color glyphColor = on ? Color.White : error ? BrandColors.Red : BrandColors.Blue;
            // The power glyph box is 44% of the face diameter, about 75.7 px at the default size,
            // and is centred on the control.
            float size = dia * 0.44f;
            Glyphs.Draw(g, Glyph.Power, new RectangleF(cx - size / 2f, cy - size / 2f, size, size), glyphColor, size * 0.095f);
        }
    }
}
