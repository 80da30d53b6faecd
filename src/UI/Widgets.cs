/*
 * Small WinForms widgets for the app UI: headers, labels, a segmented toggle, a spinner, an icon,
 * a progress bar, a wrapping button row, a scrolling viewport, a logotype and an avatar. Most
 * derive from Surface and draw in an overridden Draw(Graphics), using Gfx helpers and BrandColors.
 * SpinnerView and ScrollView animate by subscribing to the shared Anim.Tick event, and they must
 * unsubscribe when hidden or disposed. ScrollView stacks its children inside an inner panel that
 * it moves vertically. Wheel input reaches it through an application-wide message filter, and its
 * ThinBar grip drags the view through the owner's ScrollTo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TordaNia.UI
{
    /// <summary>Section title with optional trailing metadata ("Choose server    Auto").</summary>
    internal sealed class SectionHeader : Surface
    {
        /// <summary>
        /// Drawn right-aligned on the same row as the title; null or empty skips it.
        /// </summary>
        public string Trailing { get; set; }
        public Color TrailingColor { get; set; } = BrandColors.Muted;

        public SectionHeader(string title, string trailing = null)
        {
            Text = title;
            Trailing = trailing;
            Height = 24;
        }

        protected override void Draw(Graphics g)
        {
            // Title and trailing text are both laid out in the full control rectangle, the title
            // aligned left and the trailing text aligned right, each centered vertically.
            Gfx.Text(g, Text, F.B(17), BrandColors.Text, new RectangleF(0, 0, Width, Height),
                     StringAlignment.Near, StringAlignment.Center, false);
            if (!string.IsNullOrEmpty(Trailing))
                Gfx.Text(g, Trailing, F.S(14), TrailingColor, new RectangleF(0, 0, Width, Height),
                         StringAlignment.Far, StringAlignment.Center, false);
        }
    }

    /// <summary>Spaced uppercase "eyebrow" label.</summary>
    internal sealed class CapsLabel : Surface
    {
        public CapsLabel(string text)
        {
            Text = text;
            Height = 15;
        }

        protected override void Draw(Graphics g)
        {
            Gfx.Spaced(g, Text, F.B(12), BrandColors.Muted, new PointF(4, 0), 1.0f);
        }
    }

    /// <summary>Two- or three-segment toggle with a selection pill.</summary>
    internal sealed class Segmented : Surface
    {
        /// <summary>
        /// Segment labels; their array order is the index that SelectedIndex uses.
        /// </summary>
        private readonly string[] _items;
        /// <summary>
        /// Starts at 0, so the first segment is selected at creation without SelectedChanged being
        /// raised.
        /// </summary>
        private int _selected;
        public event EventHandler SelectedChanged;

        /// <summary>
        /// There is no range check: a value with no matching segment is stored, and then no pill is
        /// drawn. Setting the current value does nothing; otherwise the control repaints and then
        /// raises SelectedChanged.
        /// </summary>
        public int SelectedIndex
        {
            get { return _selected; }
            set
            {
                if (_selected == value) return;
                _selected = value;
                Invalidate();
                if (SelectedChanged != null) SelectedChanged(this, EventArgs.Empty);
            }
        }

        public Segmented(params string[] items)
        {
            _items = items;
            Height = 52;
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// -1 means no segment is under the pointer.
        /// </summary>
        private int _hover = -1;

        /// <summary>
        /// The segments share the width left after a 4 px inset on each side. With no items every
        /// point gives -1.
        /// </summary>
        private int IndexAt(Point p)
        {
            if (_items.Length == 0) return -1;
            float w = (Width - 8f) / _items.Length;
            // The int cast truncates toward zero, so a press in the 4 px left inset still maps
            // to index 0. The right inset maps past the end and gives -1. With width 208 and two
            // items, each segment is 100 px wide.
            int i = (int)((p.X - 4f) / w);
            return i >= 0 && i < _items.Length ? i : -1;
        }

        /// <summary>
        /// Repaints only when the hovered segment changes, not on every pointer move.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            int i = IndexAt(e.Location);
            if (i != _hover) { _hover = i; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = -1;
            Invalidate();
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// Selection follows the release point, so pressing on one segment and releasing on another
        /// selects the second. Releases outside every segment are ignored.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            int i = IndexAt(e.Location);
            if (i >= 0) SelectedIndex = i;
        }

        protected override void Draw(Graphics g)
        {
            // Track.
            using (GraphicsPath track = Gfx.Round(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), 16))
            {
                using (SolidBrush content = new SolidBrush(Color.White))
                    g.FillPath(content, track);
                using (Pen hairline = new Pen(BrandColors.Line, 1.0f))
                    g.DrawPath(hairline, track);
            }

            // Math.Max guards the division when there are no items; the loop then draws nothing.
            // With width 208 and two items, w is 100, so the pills start at x 4 and 104 and are 44
            // px tall.
            float w = (Width - 8f) / Math.Max(1, _items.Length);
            var f = F.B(14);
            for (int i = 0; i < _items.Length; i++)
            {
                var r = new RectangleF(4f + i * w, 4f, w, Height - 8f);
                // The selected pill wins over hover, so hovering the selected segment shows no
                // extra tint.
                if (i == _selected)
                {
                    using (GraphicsPath pill = Gfx.Round(r, 12))
                    using (SolidBrush b = new SolidBrush(BrandColors.Orange))
                        g.FillPath(b, pill);
                }
                else if (i == _hover)
                {
                    using (GraphicsPath pill = Gfx.Round(r, 12))
                    using (SolidBrush b = new SolidBrush(Gfx.Alpha(BrandColors.Text, 10)))
                        g.FillPath(b, pill);
                }
                Gfx.Text(g, _items[i], f, i == _selected ? Color.White : BrandColors.Muted,
                         r, StringAlignment.Center, StringAlignment.Center, false);
            }
        }
    }

    /// <summary>Rotating arc spinner — drawn in the control region itself, no overlay.</summary>
    internal sealed class SpinnerView : Surface
    {
        /// <summary>
        /// The arc is drawn in a box 4 px smaller than this, centered in the control.
        /// </summary>
        public int Diameter { get; set; } = 36;
        public Color Color { get; set; } = BrandColors.Orange;
        /// <summary>
        /// Advanced by 0.14 on each animation tick and passed to Gfx.Spinner.
        /// </summary>
        private float _phase;
        /// <summary>
        /// Records whether OnTick is attached to Anim.Tick, so Sync never attaches it twice.
        /// </summary>
        private bool _ticking;

        public SpinnerView(int height = 48)
        {
            Height = height;
        }

        /// <summary>
        /// Visibility changes and handle creation both re-check whether the spinner should animate.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            Sync();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Sync();
        }

        private void Sync()
        {
            // The spinner stays subscribed only while it is visible and not disposed; when hidden
            // it stops receiving ticks and stops repainting.
            bool want = Visible && !IsDisposed;
            if (want && !_ticking)
            {
                Anim.Tick += OnTick;
                _ticking = true;
            }
            else if (!want && _ticking)
            {
                Anim.Tick -= OnTick;
                _ticking = false;
            }
        }

        private void OnTick()
        {
            _phase += 0.14f;
            Invalidate();
        }

        /// <summary>
        /// Detaching before base disposal keeps the shared Anim.Tick from calling Invalidate on a
        /// disposed control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_ticking) { Anim.Tick -= OnTick; _ticking = false; }
            base.Dispose(disposing);
        }

        protected override void Draw(Graphics g)
        {
            // With width 100, height 48 and diameter 36, the arc box is at (34, 8) and is 32 px
            // square, drawn with a 4 px stroke.
            float d = Diameter;
            Gfx.Spinner(g, new RectangleF((Width - d) / 2f + 2, (Height - d) / 2f + 2, d - 4, d - 4),
                        Color, _phase, 4.0f);
        }
    }

    /// <summary>Centered glyph tile.</summary>
    internal sealed class IconView : Surface
    {
        private readonly Glyph _glyph;
        private readonly int _size;
        private readonly Color _color;

        public IconView(Glyph glyph, int size, Color color)
        {
            _glyph = glyph;
            _size = size;
            _color = color;
            // Height follows the glyph size; the width is left to the parent, and the glyph is
            // centered in it.
            Height = size;
        }

        protected override void Draw(Graphics g)
        {
            Glyphs.Draw(g, _glyph, new RectangleF((Width - _size) / 2f, (Height - _size) / 2f, _size, _size),
                        _color, 0f);
        }
    }

    /// <summary>Smooth determinate progress bar.</summary>
    internal sealed class ProgressLine : Surface
    {
        private int _value;

        public int Value
        {
            get { return _value; }
            // Clamped to 0..100, so 150 becomes 100 and -5 becomes 0. Every set repaints, even
            // when the value is unchanged.
            set { _value = Math.Max(0, Math.Min(100, value)); Invalidate(); }
        }

        public ProgressLine()
        {
            Height = 4;
        }

        protected override void Draw(Graphics g)
        {
            using (SolidBrush track = new SolidBrush(BrandColors.BlueSoft))
                g.FillRectangle(track, 0, 0, Width, Height);
            // At zero only the track is drawn. Otherwise the fill is proportional: width 300 at
            // value 25 gives a 75 px bar.
            if (_value <= 0) return;
            using (SolidBrush fill = new SolidBrush(BrandColors.Orange))
                g.FillRectangle(fill, 0, 0, (float)Width * _value / 100f, Height);
        }
    }

    /// <summary>
    /// Flow container for action buttons. Children are laid out left to right at their
    /// natural width and wrap only when the row is full, so a single primary button
    /// stretched to the panel width stays full width instead of inheriting the slot that
    /// was divided between the primary and secondary action.
    /// </summary>
    internal sealed class ButtonRow : Panel
    {
        /// <summary>
        /// Used both as the horizontal gap between buttons and as the vertical gap between wrapped
        /// rows.
        /// </summary>
        public int Spacing { get; set; } = 8;

        public ButtonRow()
        {
            SetStyle(
                ControlStyles.SupportsTransparentBackColor |
                ControlStyles.OptimizedDoubleBuffer,
                true);
            BackColor = Color.Transparent;
        }

        /// <summary>
        /// The parent's background is drawn behind the buttons so the transparent row blends in.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Gfx.ParentBackground(this, e.Graphics);
        }

        /// <summary>
        /// Relayout sets Height, which raises OnResize and calls Relayout again; this flag ends
        /// that recursion.
        /// </summary>
        private bool _inLayout;

        /// <summary>
        /// Layout runs on add, remove and resize only. A child that changes size or visibility
        /// later is not re-flowed until one of these fires.
        /// </summary>
        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            Relayout();
        }

        protected override void OnControlRemoved(ControlEventArgs e)
        {
            base.OnControlRemoved(e);
            Relayout();
        }

        protected override void OnResize(EventArgs eventargs)
        {
            base.OnResize(eventargs);
            Relayout();
        }

        private void Relayout()
        {
            // Positions are computed against the current width, so nothing happens before the row
            // has one.
            if (_inLayout || Width <= 0) return;
            _inLayout = true;
            try
            {
                int x = 0, y = 0, rowH = 0;
                foreach (Control child in Controls)
                {
                    if (!child.Visible) continue;
                    // A row wraps only when it already holds something, so a child wider than the
                    // row keeps its own row instead of looping. Example: width 300, spacing 8,
                    // buttons 120 wide go at x 0 and 128; the third would end at 376, so it wraps
                    // to x 0, y = row height + 8.
                    if (x > 0 && x + child.Width > Width)
                    {
                        x = 0;
                        y += rowH + Spacing;
                        rowH = 0;
                    }
                    child.Location = new Point(x, y);
                    x += child.Width + Spacing;
                    rowH = Math.Max(rowH, child.Height);
                }
                // y + rowH is never below rowH, so the height becomes the bottom of the last row;
                // with no visible children it becomes 0.
                int natural = Math.Max(rowH, y + rowH);
                if (Height != natural) Height = natural;
            }
            finally { _inLayout = false; }
        }
    }

    /// <summary>
    /// Vertical scroller. Child controls are stacked with a gap before each one;
    /// an inner content panel is moved up and down inside this viewport.
    ///
    /// Children are laid out by manual arithmetic rather than FlowLayoutPanel or
    /// AutoScroll, and the content panel only ever moves on its vertical axis.
    /// </summary>
    internal sealed class ScrollView : Control, IMessageFilter
    {
        /// <summary>
        /// Holds every stacked child; its Top is the negated, rounded scroll offset.
        /// </summary>
        private readonly Panel _content;
        private readonly ThinBar _bar;
        private float _offset;          // animated, what is on screen
        private float _target;          // where the wheel wants us
        /// <summary>
        /// True while Step is attached to Anim.Tick.
        /// </summary>
        private bool _animating;
        /// <summary>
        /// True while this control is registered as an application message filter.
        /// </summary>
        private bool _filterOn;
        /// <summary>
        /// Nesting depth of BeginUpdate calls; Relayout is skipped while above zero.
        /// </summary>
        private int _batch;
        private bool _inLayout;
        /// <summary>
        /// Stacking order for layout. Only controls listed here are positioned, not everything in
        /// _content.Controls.
        /// </summary>
        private readonly List<Control> _items = new List<Control>();
        /// <summary>
        /// Gap to leave above each child, fixed when it is added.
        /// </summary>
        private readonly Dictionary<Control, int> _gaps = new Dictionary<Control, int>();

        public int Gap { get; set; } = 10;
        /// <summary>
        /// Space between the viewport edges and the stacked children; Left and Right also set the
        /// column width.
        /// </summary>
        public Padding Inner { get; set; } = new Padding(20, 8, 20, 24);

        public ScrollView()
        {
            // UserPaint: nothing of this control is ever drawn outside our OnPaint.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = BrandColors.Sky;
            _content = new SurfacePanel { BackColor = BrandColors.Sky, Location = Point.Empty };
            _bar = new ThinBar(this) { Width = 6 };
            Controls.Add(_content);
            Controls.Add(_bar);
            // The grip is added after the content panel and raised, so it stays on top of the
            // moving content.
            _bar.BringToFront();
        }

        public Color Fill
        {
            get { return BackColor; }
            // Viewport, content panel and grip share one color, so no seam shows between them.
            set { BackColor = value; _content.BackColor = value; _bar.BackColor = value; }
        }

        /// <summary>
        /// Controls added straight to this panel bypass Add and are never positioned by Relayout.
        /// </summary>
        public Panel Content { get { return _content; } }

        /// <summary>
        /// Disposes every child added through Add, empties all lookups and resets the scroll to the
        /// top before laying out again.
        /// </summary>
        public void Clear()
        {
            _content.SuspendLayout();
            foreach (Control c in _items) c.Dispose();
            _items.Clear();
            _gaps.Clear();
            _centered.Clear();
            _content.Controls.Clear();
            _content.ResumeLayout();
            _offset = _target = 0;
            Relayout();
        }

        /// <summary>
        /// A negative gapBefore means the default Gap. The size and visibility handlers restack the
        /// column whenever a child grows, shrinks, hides or shows.
        /// </summary>
        public T Add<T>(T c, int gapBefore = -1) where T : Control
        {
            _gaps[c] = gapBefore < 0 ? Gap : gapBefore;
            _items.Add(c);
            _content.Controls.Add(c);
            c.SizeChanged += delegate { Relayout(); };
            c.VisibleChanged += delegate { Relayout(); };
            Relayout();
            return c;
        }

        /// <summary>Add a child rendered at its natural width, centered in the viewport.
        /// Use this for toasts, inline alerts and other self-sized notices.</summary>
        public T AddCentered<T>(T c, int gapBefore = -1) where T : Control
        {
            // The natural width is kept: layout narrows the child, and its own resizes set it anew.
            _centered[c] = c.Width;
            c.SizeChanged += delegate { if (!_inLayout && _centered.ContainsKey(c)) _centered[c] = c.Width; };
            return Add(c, gapBefore);
        }

        /// <summary>
        /// Presence marks a child as centered; the value is its natural width.
        /// </summary>
        private readonly Dictionary<Control, int> _centered = new Dictionary<Control, int>();

        public void Remove(Control c)
        {
            // Controls not added through Add are ignored. Tracked ones are removed from every
            // lookup and disposed.
            if (!_items.Remove(c)) return;
            _centered.Remove(c);
            _gaps.Remove(c);
            _content.Controls.Remove(c);
            c.Dispose();
            Relayout();
        }

        /// <summary>
        /// Calls may nest: layout is deferred until the outermost EndUpdate. An unmatched EndUpdate
        /// keeps the depth at 0 and lays out at once. ResumeLayout(false) is used because positions
        /// come from Relayout, not WinForms layout.
        /// </summary>
        public void BeginUpdate() { _batch++; _content.SuspendLayout(); }
        public void EndUpdate()
        {
            if (_batch > 0) _batch--;
            _content.ResumeLayout(false);
            if (_batch == 0) Relayout();
        }

        public void Relayout()
        {
            if (_inLayout || _batch > 0) return;
            _inLayout = true;
            try
            {
                // Column width is never below 50. Example: viewport 400 with padding 20/8/20/24
                // gives 360.
                int width = Math.Max(50, Width - Inner.Left - Inner.Right);
                int y = Inner.Top;
                bool first = true;
                foreach (Control c in _items)
                {
                    if (!c.Visible) continue;
                    int gap;
                    if (!_gaps.TryGetValue(c, out gap)) gap = Gap;
                    // The first visible child drops the default gap but keeps any other explicit
                    // gap. A gapBefore equal to Gap is treated the same as the default. Example:
                    // heights 40 and 30 with Gap 10 land at y 8 and 58, and NaturalHeight is 88 +
                    // 24 = 112.
                    if (first && gap == Gap) gap = 0;
                    y += gap;
                    int natural;
                    bool centered = _centered.TryGetValue(c, out natural);
                    int w = centered ? Math.Min(natural, width) : width;
                    // A centered child keeps its natural width if it fits. Example: natural 200 in
                    // a 360 column gives x = 20 + 80 = 100.
                    int x = centered ? Inner.Left + (width - w) / 2 : Inner.Left;
                    // Bounds are set only when they differ, which avoids needless moves and
                    // repaints. The child's own height is kept.
                    if (c.Width != w || c.Left != x || c.Top != y)
                        c.SetBounds(x, y, w, c.Height);
                    y += c.Height;
                    first = false;
                }
                y += Inner.Bottom;
                NaturalHeight = y;
                // The surface always covers the viewport, so scrolling can never
                // expose a seam between the content and the card it sits on.
                int surfaceH = Math.Max(Height, y);
                if (_content.Width != Width || _content.Height != surfaceH)
                    _content.Size = new Size(Width, surfaceH);
                // Content may have shrunk, so both the target and the on-screen offset are pulled
                // back inside the new range.
                _target = Clamp(_target);
                _offset = Clamp(_offset);
                _content.Top = -(int)Math.Round(_offset);
                UpdateBar();
            }
            finally { _inLayout = false; }
        }

        /// <summary>
        /// Zero when the content fits. Example: content 1000 px in a 600 px viewport gives 400.
        /// </summary>
        private float MaxOffset { get { return Math.Max(0, _content.Height - Height); } }
        private float Clamp(float v) { return Math.Max(0f, Math.Min(MaxOffset, v)); }

        /// <summary>Scroll to an absolute offset, animated unless asked otherwise.</summary>
        public void ScrollTo(float y, bool animate = true)
        {
            _target = Clamp(y);
            // A jump sets the offset directly and skips the animation.
            if (!animate) { _offset = _target; _content.Top = -(int)_offset; UpdateBar(); return; }
            // Step is attached once and stays attached until the offset reaches the target.
            if (!_animating) { _animating = true; Anim.Tick += Step; }
        }

        /// <summary>
        /// Adds to the target rather than the offset, so wheel notches during an animation add up.
        /// </summary>
        internal void ScrollBy(float dy) { ScrollTo(_target + dy, true); }

        private void Step()
        {
            float d = _target - _offset;
            // Each tick moves a quarter of the remaining distance and snaps when under 0.6 px.
            // Example: 0 toward 100 goes 25, 43.75, 57.8 and so on.
            if (Math.Abs(d) < 0.6f) { _offset = _target; Anim.Tick -= Step; _animating = false; }
            else _offset += d * 0.25f;
            // The unsubscribe above still runs for a disposed view, but the dead controls are not
            // touched.
            if (IsDisposed) return;
            _content.Top = -(int)Math.Round(_offset);
            UpdateBar();
        }

        private void UpdateBar()
        {
            float max = MaxOffset;
            // The grip is hidden when there is at most 1 px to scroll.
            _bar.Visible = max > 1f;
            if (!_bar.Visible) return;
            _bar.SetBounds(Width - 8, 0, 6, Height);
            // Example: viewport 600, content 1000 gives Ratio 0.6. Offset 200 of a 400 maximum
            // gives Position 0.5.
            _bar.Ratio = (float)Height / _content.Height;
            _bar.Position = _offset / max;  // offset 0 == top
            _bar.Invalidate();
        }

        internal int NaturalHeight { get; private set; }
        internal float Offset { get { return _offset; } }
        internal float MaxScroll { get { return MaxOffset; } }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Relayout();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The flag keeps a recreated handle from registering the filter twice; Dispose removes
            // it.
            if (!_filterOn)
            {
                Application.AddMessageFilter(this);
                _filterOn = true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (_filterOn) { Application.RemoveMessageFilter(this); _filterOn = false; }
            if (_animating) { Anim.Tick -= Step; _animating = false; }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Win32 call that returns the window under a screen point.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(Point p);

        /// <summary>
        /// Application-level wheel filter. A global filter is needed because
        /// WM_MOUSEWHEEL is delivered to the focused control, not the one under the cursor.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            const int wheel = 0x020A;
            // 0x020A is WM_MOUSEWHEEL. A hidden view, or one with nothing to scroll, lets the
            // message through so its usual receiver gets it.
            if (m.Msg != wheel || !Visible || !IsHandleCreated || MaxOffset <= 0) return false;
            // Ask the OS which window is under the cursor and walk up: handled only
            // when it is this exact viewport or a child of it.
            Control hit;
            // Any failure while finding the control under the cursor counts as a miss.
            try { hit = Control.FromChildHandle(WindowFromPoint(Cursor.Position)); }
            catch { return false; }
            while (hit != null && !ReferenceEquals(hit, this)) hit = hit.Parent;
            if (!ReferenceEquals(hit, this)) return false;
            // The signed wheel delta is the high word of WParam. Each 120-unit notch scrolls 80
            // px, and forward rotation scrolls up: 120 gives -80, -240 gives +160.
            short delta = unchecked((short)((m.WParam.ToInt64() >> 16) & 0xFFFF));
            ScrollBy(-delta / 120f * 80f);
            // Returning true consumes the message so the focused control does not also scroll.
            return true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // With UserPaint and AllPaintingInWmPaint, the background is painted only here.
            using (SolidBrush clear = new SolidBrush(BackColor))
                e.Graphics.FillRectangle(clear, ClientRectangle);
        }

        /// <summary>Double-buffered content panel.</summary>
        private sealed class SurfacePanel : Panel
        {
            public SurfacePanel()
            {
                SetStyle(ControlStyles.AllPaintingInWmPaint |
                         ControlStyles.OptimizedDoubleBuffer, true);
            }
        }

        /// <summary>Thin scroll grip (WinForms has no native thin scrollbar).</summary>
        private sealed class ThinBar : Control
        {
            /// <summary>
            /// Reads the owner's Offset and MaxScroll and moves the view only through ScrollTo.
            /// </summary>
            private readonly ScrollView _owner;
            private bool _hover, _drag;
            private int _dragY;
            private float _dragStart;
            /// <summary>
            /// Position runs 0..1 from top to bottom, and Ratio is viewport height over content
            /// height; both are set by the owner's UpdateBar.
            /// </summary>
            public float Position;
            public float Ratio = 1f;

            public ThinBar(ScrollView owner)
            {
                _owner = owner;
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                         ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = BrandColors.Sky;
            }

            private RectangleF Thumb
            {
                get
                {
                    // The thumb is never shorter than 36 px. Example: height 600, Ratio 0.6 gives
                    // h 360; at Position 0.5 y is 120, so the rectangle is at y 122 and is 356
                    // tall.
                    float h = Math.Max(36, Height * Math.Min(1f, Ratio));
                    // Real range: top to MaxScroll, never overshooting the bottom.
                    float y = (Height - h) * Position;
                    return new RectangleF(1.5f, y + 2f, Width - 3f, h - 4f);
                }
            }

            protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

            /// <summary>
            /// A press anywhere on the grip starts a drag from the current offset without jumping.
            /// Capture keeps moves outside the bar coming here.
            /// </summary>
            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                _drag = true;
                _dragY = e.Y;
                _dragStart = _owner.Offset;
                Capture = true;
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                if (!_drag) return;
                // Thumb.Height is h - 4, so the travel is Height - h, the same range the thumb
                // moves in. Example: 600 tall, h 360 gives 240; a 60 px drag over MaxScroll 400
                // scrolls 100 px.
                float travel = Height - Thumb.Height - 4f;
                if (travel <= 0) return;
                float delta = (e.Y - _dragY) / travel * _owner.MaxScroll;
                // No animation, so the content follows the pointer directly.
                _owner.ScrollTo(_dragStart + delta, animate: false);
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                _drag = false;
                Capture = false;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                using (var b = new SolidBrush(BackColor))
                    g.FillRectangle(b, ClientRectangle);
                Gfx.Prepare(g);
                using (var p = Gfx.Round(Thumb, 1.5f))
                using (var b = new SolidBrush(Gfx.Alpha(BrandColors.Muted, (_hover || _drag) ? 128 : 64)))
                    g.FillPath(b, p);
            }
        }
    }

    /// <summary>
    /// Brand mark - drawn orange "VPN" + " Ducks" logotype at an arbitrary point size.
    /// </summary>
    internal sealed class Wordmark : Surface
    {
        private readonly float _px;
        /// <summary>
        /// Negative tracking tightens the letters; it is used both to measure and to draw, so the
        /// measured size matches.
        /// </summary>
        private const float Tracking = -0.3f;

        public Wordmark(float px = 20f)
        {
            _px = px;
            Font f = F.B(px);
            float w = Gfx.MeasureSpaced("VPN Ducks", f, Tracking);
            // The size is fixed here from the full text, with 4 px spare width and 2 px spare
            // height, so later changes are not re-measured.
            Size = new Size((int)Math.Ceiling(w) + 4, (int)Math.Ceiling(Gfx.LineHeight(f, 1.22f)) + 2);
        }

        protected override void Draw(Graphics g)
        {
            Font f = F.B(_px);
            float y = (Height - Gfx.LineHeight(f, 1.22f)) / 2f;
            // The second part starts where the first one's measured width ends, so the two colors
            // join without a gap.
            float xVpn = Gfx.MeasureSpaced("VPN", f, Tracking);
            Gfx.Spaced(g, "VPN", f, BrandColors.Orange, new PointF(0, y), Tracking);
            Gfx.Spaced(g, " Ducks", f, BrandColors.Text, new PointF(xVpn, y), Tracking);
        }
    }

    /// <summary>
    /// Circular duck avatar on a white plate with a soft blue-tinted lift. Shows the
    /// app's duck image when it can load it, falling back to an orange disc.
    /// </summary>
    internal sealed class DuckAvatar : Surface
    {
        private readonly Image _img;
        private readonly int _diameter;
        private int _pad;
        public int ShadowPad { get { return _pad; } }

        public DuckAvatar(int size = 40)
        {
            _diameter = size;
            // The padding leaves room for the shadow around the plate: size 40 gives a 60 by 60
            // control.
            _pad = size > 60 ? 12 : 10;
            Size = new Size(size + _pad * 2, size + _pad * 2);
            // If the image cannot be loaded, _img stays null and Draw falls back to the orange
            // disc.
            try { _img = BrandIcons.DuckImage; }
            catch { _img = null; }
        }

        protected override void Draw(Graphics g)
        {
            // Image inset.
            float inset = _diameter > 60 ? 4f : 2f;
            var r = new RectangleF(_pad + 0.5f, _pad + 0.5f, _diameter - 1f, _diameter - 1f);
            // Tight, elevated depth: a visible lift right at the rim and nothing
            // spreading sideways.
            Gfx.Shadow(g, r, _diameter / 2f, Gfx.Alpha(BrandColors.Blue, 18), 20f, 4f, centerClear: true);
            using (SolidBrush fill = new SolidBrush(Color.White))
                g.FillEllipse(fill, r);

            var d = new RectangleF(r.X + inset, r.Y + inset, r.Width - inset * 2, r.Height - inset * 2);
            if (_img != null)
            {
                using (var path = new GraphicsPath()) { path.AddEllipse(d);
                    using (var tb = new TextureBrush(_img, System.Drawing.Drawing2D.WrapMode.Clamp))
                    {
                        // Scaling by the larger ratio makes the image cover the circle, cropping
                        // the overflow evenly. Example: a 200 by 100 image in a 36 px circle gives
                        // s 0.36, so it becomes 72 by 36 and shifts 18 px left.
                        float s = Math.Max(d.Width / _img.Width, d.Height / _img.Height);
                        tb.ScaleTransform(s, s);
                        // Append applies the shift after the scale, so the offset is in drawing
                        // units, not image pixels.
                        tb.TranslateTransform(d.X - (_img.Width * s - d.Width) / 2f,
                                              d.Y - (_img.Height * s - d.Height) / 2f,
                                              System.Drawing.Drawing2D.MatrixOrder.Append);
                        g.FillPath(tb, path);
                    }
                }
                return;
            }
            using (SolidBrush ink = new SolidBrush(BrandColors.Orange)) g.FillEllipse(ink, d);
        }

        /// <summary>
        /// The loaded image is disposed together with the avatar.
        /// </summary>
        protected override void Dispose(bool disposing)
        { if (disposing && _img != null) _img.Dispose(); base.Dispose(disposing); }
    }
}
