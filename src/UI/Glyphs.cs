/*
 * Renders a Glyph into a rectangle by first asking BrandFonts.DrawIcon to paint the code that Code
 * maps it to. Only when that code is zero or the call reports failure does Draw build the shape
 * itself with GDI+ lines, arcs, paths and fills. The fallback shares one round-capped pen and one
 * solid brush across the strokes of a glyph, and it switches to anti-aliasing and later restores
 * the caller's smoothing mode. ArrowHead adds the two-stroke head to the refresh arc.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TordaNia.UI
{
    //Line icons: drawn from the icon font when available, otherwise from
    //vector paths so they are crisp at any DPI.  Strokes use round caps
    //and round joins.  Coordinates are unit space 0..1 inside `r`,
    //mapped to a centred square so every glyph is optically centred.
    internal static class Glyphs
    {
        /// <summary>
        /// Maps each kind to the integer passed to BrandFonts.DrawIcon; unlisted kinds, Glyph.None
        /// among them, get 0, which Draw treats as no font glyph.
        /// </summary>
        private static int Code(Glyph kind)
        {
            switch (kind)
            {
                case Glyph.Power: return 0xF00B8;
                case Glyph.Bell: return 0xF0027;
                case Glyph.Tune: return 0xF0258;
                case Glyph.Bolt: return 0xF5CA;
                case Glyph.Play: return 0xF00A0;
                case Glyph.PlayCircle: return 0xF00A2;
                case Glyph.Refresh: return 0xF00E9;
                case Glyph.ChevronRight: return 0xF63B;
                case Glyph.ChevronLeft: return 0xF63A;
                case Glyph.ArrowBack: return 0xF572;
                case Glyph.ArrowUp: return 0xF57E;
                case Glyph.ArrowDown: return 0xF575;
                case Glyph.Check: return 0xF636;
                case Glyph.CheckCircle: return 0xF635;
                case Glyph.Circle: return 0xEF53;
                case Glyph.Person: return 0xF006C;
                case Glyph.Shield: return 0xF016B;
                case Glyph.Apps: return 0xF56D;
                case Glyph.Logout: return 0xF88B;
                case Glyph.Wifi: return 0xF02BF;
                case Glyph.WifiOff: return 0xF02BD;
                case Glyph.Lan: return 0xF034B;
                case Glyph.Signal: return 0xF017C;
                case Glyph.Globe: return 0xF00C6;
                case Glyph.Card: return 0xF67C;
                case Glyph.Laptop: return 0xF842;
                case Glyph.Phone: return 0xF0078;
                case Glyph.PhoneIphone: return 0xF007A;
                case Glyph.Smartphone: return 0xF018E;
                case Glyph.QrCode: return 0xF00B1;
                case Glyph.Block: return 0xF5BE;
                case Glyph.Unlock: return 0xF887;
                case Glyph.Lock: return 0xF889;
                case Glyph.Close: return 0xF647;
                case Glyph.Clock: return 0xF012B;
                case Glyph.Search: return 0xF013D;
                case Glyph.Gift: return 0xF61A;
                case Glyph.Info: return 0xF816;
                case Glyph.Rocket: return 0xF0372;
                case Glyph.Send: return 0xF0147;
                case Glyph.Mail: return 0xF89C;
                case Glyph.MailOpen: return 0xF6E1;
                case Glyph.Eye: return 0xF0293;
                case Glyph.EyeOff: return 0xF0292;
                case Glyph.Key: return 0xF0343;
                case Glyph.Copy: return 0xF66C;
                case Glyph.Devices: return 0xF6A8;
                default: return 0;
            }
        }

        /// <summary>
        /// A positive weight overrides the computed stroke width; zero or negative keeps the
        /// size-based default.
        /// </summary>
        public static void Draw(Graphics g, Glyph kind, RectangleF r,
            Color c, float weight = 0f)
        {
            // Nothing is drawn for Glyph.None or for a rectangle with no positive width or height.
            if (kind == Glyph.None || r.Width <= 0 || r.Height <= 0) return;
            //Prefer the icon font; the vector path set below only runs if
            //the font could not draw the glyph.
            {
                int fontCode = Code(kind);
                // A false result from DrawIcon falls through to the vector shapes, so a kind
                // listed in Code also needs a case in the switch below to draw anything when the
                // font path fails.
                if (fontCode != 0
                    && BrandFonts.DrawIcon(g, fontCode, r, c)) return;
            }
            // The glyph lives in the largest square that fits r, centred on the longer side: for r
            // = (10, 20, 40, 24), s = 24, ox = 18, oy = 20, so P(0.5, 0.5) lands at (30, 32).
            var s = Math.Min(r.Width, r.Height);
            var ox = r.X + (r.Width - s) / 2f;
            var oy = r.Y + (r.Height - s) / 2f;
            Func<float, float, PointF> P = (u, v) =>
                new PointF(ox + u * s, oy + v * s);
            Func<float, float, float, float, RectangleF> R = (x, y, w, h) =>
                new RectangleF(ox + x * s, oy + y * s, w * s, h * s);

            // The default stroke scales with the square but never drops below 1.5 px: s = 24 gives
            // 2.04, while s = 16 gives 1.36 and is raised to 1.5.
            float penWidth = weight > 0 ? weight : Math.Max(1.5f, s * 0.085f);
            var old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One pen and one brush in colour c serve every case; cases needing another width or
            // colour create and dispose their own pens.
            using (var p = new Pen(c, penWidth)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            })
            using (var fill = new SolidBrush(c))
            {
                switch (kind)
                {
                    case Glyph.Power:
                        // GDI+ measures arc angles clockwise from the positive x axis with y
                        // pointing down, so starting at 300° and sweeping 300° ends at 240°. That
                        // leaves a 60° gap centred on 270°, the top, where the stem crosses.
                        g.DrawArc(p, R(0.18f, 0.20f, 0.64f, 0.64f), 300f, 300f);
                        g.DrawLine(p, P(0.5f, 0.10f), P(0.5f, 0.46f));
                        break;

                    case Glyph.Bell:
                        // The outline runs from the left flare up the side, over the dome Bezier
                        // and down to the right flare; CloseFigure adds the straight rim from
                        // (0.80, 0.72) back to (0.20, 0.72).
                        using (var bell = new GraphicsPath())
                        {
                            bell.AddLine(P(0.20f, 0.72f), P(0.28f, 0.62f));
                            bell.AddLine(P(0.28f, 0.62f), P(0.28f, 0.45f));
                            bell.AddBezier(P(0.28f, 0.45f), P(0.28f, 0.20f),
                                P(0.72f, 0.20f), P(0.72f, 0.45f));
                            bell.AddLine(P(0.72f, 0.45f), P(0.72f, 0.62f));
                            bell.AddLine(P(0.72f, 0.62f), P(0.80f, 0.72f));
                            bell.CloseFigure();
                            g.DrawPath(p, bell);
                        }
                        // Sweeping 0° to 180° clockwise passes through 90°, the bottom, so the
                        // clapper hangs as a half ellipse below the rim.
                        g.DrawArc(p, R(0.42f, 0.74f, 0.16f, 0.12f), 0f, 180f);
                        g.DrawLine(p, P(0.5f, 0.14f), P(0.5f, 0.20f));
                        break;

                    case Glyph.Tune:   //three slider knobs
                        // Each row leaves a gap in its track where a vertical knob tick sits,
                        // reaching 0.10 above and below the row: row one gaps 0.52 to 0.72 around
                        // x 0.62, row two 0.30 to 0.50 around x 0.40.
                        g.DrawLine(p, P(0.14f, 0.27f), P(0.52f, 0.27f));
                        g.DrawLine(p, P(0.72f, 0.27f), P(0.86f, 0.27f));
                        g.DrawLine(p, P(0.62f, 0.17f), P(0.62f, 0.37f));
                        g.DrawLine(p, P(0.14f, 0.50f), P(0.30f, 0.50f));
                        g.DrawLine(p, P(0.50f, 0.50f), P(0.86f, 0.50f));
                        g.DrawLine(p, P(0.40f, 0.40f), P(0.40f, 0.60f));
                        g.DrawLine(p, P(0.14f, 0.73f), P(0.52f, 0.73f));
                        g.DrawLine(p, P(0.72f, 0.73f), P(0.86f, 0.73f));
                        g.DrawLine(p, P(0.62f, 0.63f), P(0.62f, 0.83f));
                        break;

                    case Glyph.Bolt:
                        {
                            var bolt = new[] { P(0.56f, 0.08f), P(0.22f, 0.56f),
                            P(0.47f, 0.56f), P(0.42f, 0.92f),
                            P(0.78f, 0.42f), P(0.53f, 0.42f) };
                            // The solid fill is followed by a half-width rim with round joins,
                            // which softens the sharp vertices and grows the bolt slightly past
                            // the fill edge.
                            g.FillPolygon(fill, bolt);
                            using (var rim = new Pen(c, penWidth * 0.5f)
                            { LineJoin = LineJoin.Round })
                                g.DrawPolygon(rim, bolt);
                        }
                        break;

                    case Glyph.Play:
                        {
                            var tri = new[] { P(0.34f, 0.22f), P(0.34f, 0.78f), P(0.80f, 0.50f) };
                            g.FillPolygon(fill, tri);
                            // Stroking the filled triangle with the full round-joined pen rounds
                            // its corners and enlarges it by half a pen width on every side.
                            g.DrawPolygon(p, tri);
                        }
                        break;

                    case Glyph.PlayCircle:
                        {
                            g.DrawEllipse(p, R(0.10f, 0.10f, 0.80f, 0.80f));
                            // The triangle's tip at x 0.67 stays well inside the ring's right edge
                            // at 0.90, and its rim is thinner than the full pen Play uses.
                            var tri = new[] { P(0.42f, 0.34f), P(0.42f, 0.66f), P(0.67f, 0.50f) };
                            g.FillPolygon(fill, tri);
                            using (var rim = new Pen(c, penWidth * 0.6f) { LineJoin = LineJoin.Round })
                                g.DrawPolygon(rim, tri);
                        }
                        break;

                    case Glyph.Refresh:
                        {
                            var arc = R(0.20f, 0.20f, 0.60f, 0.60f);
                            // The arc runs clockwise from 40° through 285° to end at 325°, up and
                            // right of centre, and the arrow head is placed at that end.
                            g.DrawArc(p, arc, 40f, 285f);
                            // The tip is recomputed from the same centre, radius and end angle as
                            // the arc, so it sits exactly on the arc's last point.
                            var ang = 325d * Math.PI / 180d;
                            var cx = arc.X + arc.Width / 2f;
                            var cy = arc.Y + arc.Height / 2f;
                            var rr = arc.Width / 2f;
                            var tip = new PointF(
                                (float)(cx + rr * Math.Cos(ang)),
                                (float)(cy + rr * Math.Sin(ang)));
                            // (-sin, cos) is the derivative of (cos, sin) with respect to angle,
                            // the direction the arc travels at its end; at 325° that is about
                            // (0.57, 0.82), down and right.
                            ArrowHead(g, p, tip,
                                -Math.Sin(ang), Math.Cos(ang), s * 0.20f);
                        }
                        break;

                    // Chevrons are open polylines, so round caps finish both ends and the round
                    // join rounds the apex at x 0.63 or 0.37.
                    case Glyph.ChevronRight:
                        g.DrawLines(p, new[] { P(0.41f, 0.28f), P(0.63f, 0.50f), P(0.41f, 0.72f) });
                        break;
                    case Glyph.ChevronLeft:
                        g.DrawLines(p, new[] { P(0.59f, 0.28f), P(0.37f, 0.50f), P(0.59f, 0.72f) });
                        break;
                    case Glyph.ArrowBack:
                        g.DrawLine(p, P(0.20f, 0.50f), P(0.80f, 0.50f));
                        g.DrawLines(p, new[] { P(0.46f, 0.24f), P(0.20f, 0.50f), P(0.46f, 0.76f) });
                        break;
                    case Glyph.ArrowUp:
                        g.DrawLine(p, P(0.50f, 0.82f), P(0.50f, 0.20f));
                        g.DrawLines(p, new[] { P(0.24f, 0.46f), P(0.50f, 0.20f), P(0.76f, 0.46f) });
                        break;
                    case Glyph.ArrowDown:
                        g.DrawLine(p, P(0.50f, 0.18f), P(0.50f, 0.80f));
                        g.DrawLines(p, new[] { P(0.24f, 0.54f), P(0.50f, 0.80f), P(0.76f, 0.54f) });
                        break;

                    case Glyph.Check:
                        g.DrawLines(p, new[] { P(0.22f, 0.52f), P(0.41f, 0.70f), P(0.78f, 0.32f) });
                        break;

                    case Glyph.CheckCircle:
                        g.FillEllipse(fill, R(0.08f, 0.08f, 0.84f, 0.84f));
                        // The tick is always white regardless of c, drawn slightly heavier than
                        // the pen so it stands out against the filled disc.
                        using (var tick = new Pen(Color.White, penWidth * 1.05f)
                        {
                            StartCap = LineCap.Round,
                            EndCap = LineCap.Round,
                            LineJoin = LineJoin.Round
                        })
                            g.DrawLines(tick, new[] { P(0.30f, 0.52f), P(0.44f, 0.66f), P(0.71f, 0.38f) });
                        break;

                    case Glyph.Circle:
                        // The empty circle uses its own plain pen with a 1.6 px floor and takes no
                        // account of weight.
                        using (var empty = new Pen(c, Math.Max(1.6f, s * 0.085f)))
                            g.DrawEllipse(empty, R(0.12f, 0.12f, 0.76f, 0.76f));
                        break;

                    case Glyph.Person:
                        g.DrawEllipse(p, R(0.34f, 0.14f, 0.32f, 0.32f));
                        // Two Beziers meet at the neck point (0.50, 0.56) to form the shoulders,
                        // and CloseFigure draws the flat base along y 0.84.
                        using (var body = new GraphicsPath())
                        {
                            body.AddBezier(P(0.18f, 0.84f), P(0.18f, 0.62f), P(0.36f, 0.56f), P(0.50f, 0.56f));
                            body.AddBezier(P(0.50f, 0.56f), P(0.64f, 0.56f), P(0.82f, 0.62f), P(0.82f, 0.84f));
                            body.CloseFigure();
                            g.DrawPath(p, body);
                        }
                        break;

                    case Glyph.Shield:
                        using (var sh = new GraphicsPath())
                        {
                            sh.AddLine(P(0.5f, 0.10f), P(0.82f, 0.22f));
                            sh.AddBezier(P(0.82f, 0.22f), P(0.84f, 0.62f), P(0.66f, 0.80f), P(0.5f, 0.90f));
                            sh.AddBezier(P(0.5f, 0.90f), P(0.34f, 0.80f), P(0.16f, 0.62f), P(0.18f, 0.22f));
                            sh.CloseFigure();
                            // Filling before stroking makes the shield solid, while the
                            // round-joined outline softens its top point and shoulders.
                            g.FillPath(fill, sh);
                            g.DrawPath(p, sh);
                        }
                        break;

                    case Glyph.Apps:   //3x3 rounded squares
                        // Each square is 0.16 wide and starts 0.02 left of and above its grid
                        // value. The left edges fall at 0.18, 0.42 and 0.66, which leaves 0.08
                        // gaps and a right edge at 0.82.
                        foreach (var ax in new[] { 0.20f, 0.44f, 0.68f })
                            foreach (var ay in new[] { 0.20f, 0.44f, 0.68f })
                                using (var sq = Gfx.Round(R(ax - 0.02f, ay - 0.02f, 0.16f, 0.16f), s * 0.04f))
                                    g.FillPath(fill, sq);
                        break;

                    case Glyph.Logout:
                        g.DrawLines(p, new[] {
                        P(0.46f, 0.18f), P(0.22f, 0.18f), P(0.22f, 0.82f),
                        P(0.46f, 0.82f) });
                        g.DrawLine(p, P(0.42f, 0.50f), P(0.84f, 0.50f));
                        g.DrawLines(p, new[] { P(0.68f, 0.34f), P(0.84f, 0.50f), P(0.68f, 0.66f) });
                        break;

                    case Glyph.Wifi:
                    case Glyph.WifiOff:
                        // Both arcs share the centre (0.50, 0.78). Sweeping 225° to 315° draws the
                        // upper quarter of each circle, radii 0.40 and 0.27, above the dot centred
                        // at (0.50, 0.75).
                        foreach (var rad in new[] { 0.40f, 0.27f })
                            g.DrawArc(p, R(0.50f - rad, 0.78f - rad, rad * 2f, rad * 2f), 225f, 90f);
                        g.FillEllipse(fill, R(0.43f, 0.68f, 0.14f, 0.14f));
                        if (kind == Glyph.WifiOff)
                            g.DrawLine(p, P(0.16f, 0.16f), P(0.84f, 0.84f));
                        break;

                    case Glyph.Signal:
                        for (var b = 0; b < 3; b++)
                        {
                            // Bar b is 0.22 + 0.20·b tall and all bars end at y 0.82, giving
                            // heights 0.22, 0.42 and 0.62 at x 0.20, 0.43 and 0.66.
                            var h = 0.22f + b * 0.20f;
                            using (var bar = Gfx.Round(R(0.20f + b * 0.23f, 0.82f - h, 0.14f, h), s * 0.03f))
                                g.FillPath(fill, bar);
                        }
                        break;

                    case Glyph.Lan:
                        // A node box sits at the top, with a stem down to a horizontal bus at y
                        // 0.52. Drops from the bus's ends lead into two boxes whose tops sit at
                        // 0.66.
                        using (var r1 = Gfx.Round(R(0.36f, 0.12f, 0.28f, 0.22f), s * 0.04f))
                            g.DrawPath(p, r1);
                        g.DrawLine(p, P(0.5f, 0.34f), P(0.5f, 0.52f));
                        g.DrawLines(p, new[] {
                        P(0.22f, 0.66f), P(0.22f, 0.52f), P(0.78f, 0.52f), P(0.78f, 0.66f) });
                        using (var r2 = Gfx.Round(R(0.1f, 0.66f, 0.24f, 0.20f), s * 0.04f))
                            g.DrawPath(p, r2);
                        using (var r3 = Gfx.Round(R(0.66f, 0.66f, 0.24f, 0.20f), s * 0.04f))
                            g.DrawPath(p, r3);
                        break;

                    case Glyph.Globe:
                        g.DrawEllipse(p, R(0.12f, 0.12f, 0.76f, 0.76f));
                        g.DrawEllipse(p, R(0.34f, 0.12f, 0.32f, 0.76f));   //meridian
                        g.DrawLine(p, P(0.14f, 0.50f), P(0.86f, 0.50f));   //equator
                        break;

                    case Glyph.Card:
                        using (var card = Gfx.Round(R(0.10f, 0.22f, 0.80f, 0.56f), s * 0.08f))
                            g.DrawPath(p, card);
                        g.DrawLine(p, P(0.12f, 0.40f), P(0.88f, 0.40f));
                        g.DrawLine(p, P(0.22f, 0.62f), P(0.40f, 0.62f));
                        break;

                    case Glyph.Laptop:
                        using (var scr = Gfx.Round(R(0.20f, 0.22f, 0.60f, 0.42f), s * 0.05f))
                            g.DrawPath(p, scr);
                        g.DrawLine(p, P(0.08f, 0.78f), P(0.92f, 0.78f));
                        break;

                    case Glyph.Devices:
                        using (var lap = Gfx.Round(R(0.10f, 0.22f, 0.50f, 0.38f), s * 0.05f))
                            g.DrawPath(p, lap);
                        g.DrawLine(p, P(0.06f, 0.74f), P(0.60f, 0.74f));
                        using (var ph = Gfx.Round(R(0.66f, 0.36f, 0.24f, 0.44f), s * 0.05f))
                            g.DrawPath(p, ph);
                        break;

                    case Glyph.Phone:
                        using (var body = Gfx.Round(R(0.30f, 0.10f, 0.40f, 0.80f), s * 0.08f))
                            g.DrawPath(p, body);
                        g.DrawLine(p, P(0.45f, 0.76f), P(0.55f, 0.76f));
                        break;

                    case Glyph.PhoneIphone:
                        using (var body = Gfx.Round(R(0.32f, 0.08f, 0.36f, 0.84f), s * 0.10f))
                            g.DrawPath(p, body);
                        g.DrawLine(p, P(0.42f, 0.16f), P(0.58f, 0.16f));
                        g.DrawLine(p, P(0.45f, 0.80f), P(0.55f, 0.80f));
                        break;

                    case Glyph.Smartphone:
                        using (var body = Gfx.Round(R(0.30f, 0.10f, 0.40f, 0.80f), s * 0.08f))
                            g.DrawPath(p, body);
                        g.DrawLine(p, P(0.45f, 0.76f), P(0.55f, 0.76f));
                        break;

                    case Glyph.QrCode:
                        // Three finder squares in the corners and two modules in the fourth.
                        foreach (var q in new[] { R(0.14f, 0.14f, 0.28f, 0.28f), R(0.58f, 0.14f, 0.28f, 0.28f), R(0.14f, 0.58f, 0.28f, 0.28f) })
                            g.DrawRectangle(p, q.X, q.Y, q.Width, q.Height);
                        g.FillRectangle(fill, R(0.58f, 0.58f, 0.12f, 0.12f));
                        g.FillRectangle(fill, R(0.74f, 0.74f, 0.12f, 0.12f));
                        break;

                    case Glyph.Block:
                        g.DrawEllipse(p, R(0.14f, 0.14f, 0.72f, 0.72f));
                        g.DrawLine(p, P(0.25f, 0.75f), P(0.75f, 0.25f));
                        break;

                    case Glyph.Unlock:
                        using (var body = Gfx.Round(R(0.22f, 0.46f, 0.56f, 0.40f), s * 0.07f))
                            g.DrawPath(p, body);
                        // Starting at 180° and sweeping 160° runs from the left over the top and
                        // stops 20° short of the right side. Only the left leg drops to the body,
                        // which leaves the shackle open.
                        g.DrawArc(p, R(0.34f, 0.14f, 0.32f, 0.36f), 180f, 160f);
                        g.DrawLine(p, P(0.34f, 0.32f), P(0.34f, 0.46f));
                        break;

                    case Glyph.Lock:
                        using (var body = Gfx.Round(R(0.22f, 0.44f, 0.56f, 0.42f), s * 0.07f))
                            g.DrawPath(p, body);
                        // A full 180° sweep from the left over the top, with both legs reaching
                        // the body's top at y 0.44, closes the shackle; the filled dot is the
                        // keyhole.
                        g.DrawArc(p, R(0.33f, 0.14f, 0.34f, 0.36f), 180f, 180f);
                        g.DrawLine(p, P(0.33f, 0.32f), P(0.33f, 0.44f));
                        g.DrawLine(p, P(0.67f, 0.32f), P(0.67f, 0.44f));
                        g.FillEllipse(fill, R(0.45f, 0.58f, 0.10f, 0.10f));
                        break;

                    case Glyph.Close:
                        g.DrawLine(p, P(0.28f, 0.28f), P(0.72f, 0.72f));
                        g.DrawLine(p, P(0.72f, 0.28f), P(0.28f, 0.72f));
                        break;

                    case Glyph.Clock:
                        g.DrawEllipse(p, R(0.12f, 0.12f, 0.76f, 0.76f));
                        g.DrawLines(p, new[] { P(0.5f, 0.28f), P(0.5f, 0.5f), P(0.66f, 0.6f) });
                        break;

                    case Glyph.Search:
                        // The lens is centred at 0.39 with radius 0.23, so its rim on the diagonal
                        // is near 0.55 and the handle starting at 0.56 meets it.
                        g.DrawEllipse(p, R(0.16f, 0.16f, 0.46f, 0.46f));
                        g.DrawLine(p, P(0.56f, 0.56f), P(0.82f, 0.82f));
                        break;

                    case Glyph.Gift:
                        using (var bodyR = Gfx.Round(R(0.18f, 0.44f, 0.64f, 0.42f), s * 0.05f))
                            g.DrawPath(p, bodyR);
                        using (var lid = Gfx.Round(R(0.12f, 0.30f, 0.76f, 0.14f), s * 0.04f))
                            g.DrawPath(p, lid);
                        g.DrawLine(p, P(0.5f, 0.30f), P(0.5f, 0.86f));   //ribbon
                        // Each bow loop sweeps 270° and leaves out the quarter facing the ribbon:
                        // the left loop omits its lower-right quarter and the right loop its
                        // lower-left. Both loops touch at x 0.50.
                        g.DrawArc(p, R(0.30f, 0.14f, 0.20f, 0.18f), 90f, 270f);    //bow
                        g.DrawArc(p, R(0.50f, 0.14f, 0.20f, 0.18f), 180f, 270f);
                        break;

                    case Glyph.Info:
                        g.DrawEllipse(p, R(0.12f, 0.12f, 0.76f, 0.76f));
                        g.DrawLine(p, P(0.5f, 0.46f), P(0.5f, 0.68f));
                        g.FillEllipse(fill, R(0.45f, 0.30f, 0.10f, 0.10f));
                        break;

                    case Glyph.Rocket:
                        using (var body = new GraphicsPath())
                        {
                            // Two Beziers from the nose at (0.50, 0.08) down each side meet a flat
                            // base at y 0.66; the porthole, fins and exhaust line are separate
                            // strokes.
                            body.AddBezier(P(0.5f, 0.08f), P(0.72f, 0.24f), P(0.68f, 0.50f), P(0.62f, 0.66f));
                            body.AddLine(P(0.62f, 0.66f), P(0.38f, 0.66f));
                            body.AddBezier(P(0.38f, 0.66f), P(0.32f, 0.50f), P(0.28f, 0.24f), P(0.5f, 0.08f));
                            body.CloseFigure();
                            g.DrawPath(p, body);
                        }
                        g.DrawEllipse(p, R(0.44f, 0.30f, 0.12f, 0.12f));
                        g.DrawLines(p, new[] { P(0.36f, 0.52f), P(0.22f, 0.66f), P(0.36f, 0.70f) });
                        g.DrawLines(p, new[] { P(0.64f, 0.52f), P(0.78f, 0.66f), P(0.64f, 0.70f) });
                        g.DrawLine(p, P(0.5f, 0.76f), P(0.5f, 0.9f));
                        break;

                    case Glyph.Send:
                        {
                            // Six points make a concave dart: the tip at (0.90, 0.50), two tail
                            // corners and an inward notch reaching to x 0.56 on the centre line.
                            // It is filled and rimmed at half pen width like Bolt.
                            var tri = new[] { P(0.12f, 0.16f), P(0.90f, 0.50f),
                            P(0.12f, 0.84f), P(0.20f, 0.56f),
                            P(0.56f, 0.50f), P(0.20f, 0.44f) };
                            g.FillPolygon(fill, tri);
                            using (var rim = new Pen(c, penWidth * 0.5f)
                            { LineJoin = LineJoin.Round })
                                g.DrawPolygon(rim, tri);
                        }
                        break;

                    case Glyph.Mail:
                    case Glyph.MailOpen:
                        using (var env = Gfx.Round(R(0.12f, 0.22f, 0.76f, 0.56f), s * 0.07f))
                            g.DrawPath(p, env);
                        g.DrawLines(p, new[] { P(0.16f, 0.30f), P(0.50f, 0.54f), P(0.84f, 0.30f) });
                        break;

                    case Glyph.Eye:
                    case Glyph.EyeOff:
                        using (var eye = new GraphicsPath())
                        {
                            // Two mirrored Beziers between x 0.08 and 0.92 form the almond
                            // outline, the pupil is centred at 0.50 with radius 0.12, and EyeOff
                            // adds the same slash as WifiOff.
                            eye.AddBezier(P(0.08f, 0.50f), P(0.26f, 0.20f), P(0.74f, 0.20f), P(0.92f, 0.50f));
                            eye.AddBezier(P(0.92f, 0.50f), P(0.74f, 0.80f), P(0.26f, 0.80f), P(0.08f, 0.50f));
                            eye.CloseFigure();
                            g.DrawPath(p, eye);
                        }
                        g.DrawEllipse(p, R(0.38f, 0.38f, 0.24f, 0.24f));
                        if (kind == Glyph.EyeOff)
                            g.DrawLine(p, P(0.16f, 0.16f), P(0.84f, 0.84f));
                        break;

                    case Glyph.Key:
                        // The bow is a circle centred at (0.26, 0.50), the shaft starts at its
                        // right edge at x 0.42, and the two teeth hang down to different depths.
                        g.DrawEllipse(p, R(0.10f, 0.34f, 0.32f, 0.32f));
                        g.DrawLine(p, P(0.42f, 0.50f), P(0.90f, 0.50f));
                        g.DrawLine(p, P(0.76f, 0.50f), P(0.76f, 0.66f));
                        g.DrawLine(p, P(0.88f, 0.50f), P(0.88f, 0.62f));
                        break;

                    case Glyph.Copy:
                        // The rounded rectangle is the front sheet; the L-shaped polyline draws
                        // only the back sheet's left and top edges, which show above and left of
                        // it.
                        using (var back = Gfx.Round(R(0.30f, 0.30f, 0.50f, 0.56f), s * 0.07f))
                            g.DrawPath(p, back);
                        g.DrawLines(p, new[] {
                        P(0.20f, 0.70f), P(0.20f, 0.20f), P(0.60f, 0.20f) });
                        break;
                }
            }
            // Puts back the caller's smoothing mode; the font path above returns before the mode
            // was ever changed.
            g.SmoothingMode = old;
        }

        /// <summary>
        /// Draws two barbs of length len from tip, each turned 0.65 rad either side of the reversed
        /// direction (dx, dy), so the head points along that direction.
        /// </summary>
        private static void ArrowHead(Graphics g, Pen pen, PointF tip,
            double dx, double dy, float len)
        {
            // Adding π turns the travel direction around so the barbs trail back from the tip.
            var a = Math.Atan2(dy, dx) + Math.PI;
            foreach (var s in new[] { 0.65d, -0.65d })
            {
                var ang = a + s;
                g.DrawLine(pen, tip, new PointF(
                    (float)(tip.X + len * Math.Cos(ang)),
                    (float)(tip.Y + len * Math.Sin(ang))));
            }
        }
    }
}
