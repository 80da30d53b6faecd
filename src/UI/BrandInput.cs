/*
 * Wraps a borderless native TextBox that does the editing, and paints the rounded frame, glyphs,
 * floating label and error text itself. Focus and text events on the inner box update flags and
 * repaint. Error resizes the control to make room for its message. The native cue banner shows the
 * label while the field is idle and the Hint while it is focused.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TordaNia.UI
{
    /// <summary>
    /// Outlined text field: white fill, 1px border (1.5px when focused or in error),
    /// 16px corners, floating label over the top border, optional leading glyph,
    /// optional password eye and an error line below.
    /// </summary>
    internal sealed class BrandInput : Panel, IPaintsSurface
    {
        /// <summary>
        /// FieldTop leaves room above the border for the floating label; the border box is drawn from y
        /// 8.75 with height 54.5, inside FieldH.
        /// </summary>
        private const int FieldTop = 8;
        /// <summary>
        /// Height of the field area below FieldTop; without an error the control is FieldTop +
        /// FieldH = 64 px tall.
        /// </summary>
        private const int FieldH = 56;

        private readonly bool _password;
        private readonly Glyph _prefix;
        private bool _focused;
        private bool _revealed;
        private bool _hoverEye;
        private string _error;
        private string _hint;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        public TextBox Box { get; }
        public string Label { get; set; }

        public override string Text
        {
            get { return Box.Text; }
            // Null is stored as an empty string; setting the text also fires TextChanged, which
            // clears any error.
            set { Box.Text = value ?? ""; Invalidate(); }
        }

        public string Error
        {
            get { return _error; }
            set
            {
                _error = string.IsNullOrWhiteSpace(value) ? null : value;
                // Adds 22 px for the error line, which is drawn at y 68 and is 16 px tall, so 64
                // becomes 86.
                Height = FieldTop + FieldH + (_error != null ? 22 : 0);
                Invalidate();
            }
        }

        /// <summary>
        /// Native cue banner shown while the field is focused; the label is the cue otherwise.
        /// </summary>
        public string Hint
        {
            get { return _hint; }
            set { _hint = value; ApplyCue(); }
        }

        public BrandInput(string label, Glyph prefix = Glyph.None, bool password = false)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.SupportsTransparentBackColor
                     | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Label = label;
            _prefix = prefix;
            _password = password;
            Height = FieldTop + FieldH;
            Cursor = Cursors.IBeam;

            Box = new TextBox
            {
                BorderStyle = BorderStyle.None,
                Font = F.M(16),
                BackColor = Color.White,
                ForeColor = BrandColors.Text,
                TabStop = true
            };
            if (password) Box.UseSystemPasswordChar = true;

            Box.GotFocus += (s, e) => { _focused = true; ApplyCue(); Invalidate(); };
            Box.LostFocus += (s, e) => { _focused = false; ApplyCue(); Invalidate(); };
            // Any edit clears the error, which also shrinks the control back to 64 px.
            Box.TextChanged += (s, e) => { if (_error != null) Error = null; Invalidate(); };

            Controls.Add(Box);
            // Unfocused and empty, the label is the cue, with or without a Hint.
            ApplyCue();

            Click += (s, e) => Box.Focus();
            Resize += (s, e) => LayoutBox();
            LayoutBox();
        }

        /// <summary>
        /// 48 px leaves room for the 24 px prefix glyph drawn at x 12 plus a margin; otherwise
        /// there is 16 px of padding.
        /// </summary>
        private int TextLeft { get { return _prefix == Glyph.None ? 16 : 48; } }
        private int TextRight { get { return _password ? 48 : 16; } }

        private Rectangle EyeRect
        {
            // A 48 px square at the right edge, from y 12 to 60, which centres its 24 px glyph on
            // the field's midline at y 36.
            get { return new Rectangle(Width - 48, 12, 48, 48); }
        }

        private void LayoutBox()
        {
            // Centres the box vertically in the field: with a preferred height of 20, it sits at y
            // 8 + (56 - 20) / 2 = 26.
            Box.Location = new Point(TextLeft, FieldTop + (FieldH - Box.PreferredHeight) / 2);
            Box.Width = Math.Max(40, Width - TextLeft - TextRight);
            Invalidate();
        }

        private void ApplyCue()
        {
            // EM_SETCUEBANNER needs a window handle, so until one exists the call is deferred to
            // HandleCreated; the handler is removed first so repeated calls attach it only once.
            if (!Box.IsHandleCreated)
            {
                Box.HandleCreated -= OnBoxHandle;
                Box.HandleCreated += OnBoxHandle;
                return;
            }
            try
            {
                const int EM_SETCUEBANNER = 0x1501;
                IntPtr hwnd = Box.Handle;
                // A wParam of 1 keeps the cue visible while the box has focus, which is when the
                // Hint is shown.
                IntPtr showWhenFocused = new IntPtr(1);
                // Focused shows the Hint, or nothing if it is unset; unfocused shows the label as
                // the cue of an empty box, where the label is not painted.
                string cue = _focused ? (_hint ?? "") : (Label ?? "");
                SendMessage(hwnd, EM_SETCUEBANNER, showWhenFocused, cue);
            }
            catch { }
        }

        private void OnBoxHandle(object sender, EventArgs e)
        {
            ApplyCue();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_password) return;
            bool over = EyeRect.Contains(e.Location);
            if (over != _hoverEye)
            {
                _hoverEye = over;
                Cursor = over ? Cursors.Hand : Cursors.IBeam;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hoverEye) { _hoverEye = false; Invalidate(); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_password && EyeRect.Contains(e.Location))
            {
                _revealed = !_revealed;
                Box.UseSystemPasswordChar = !_revealed;
                Box.Focus();
                Box.SelectionStart = Box.TextLength;
                Invalidate();
            }
            else
            {
                // A click anywhere else on the frame puts focus in the inner box.
                Box.Focus();
            }
        }

        public void PaintSurface(Graphics g)
        {
            Gfx.ParentBackground(this, g);
        }

        protected override void OnPaintBackground(PaintEventArgs e) { }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Gfx.ParentBackground(this, g);
            Gfx.Prepare(g);

            // Inset by half the thicker 1.5 px stroke so the border isn't clipped: x runs from
            // 0.75 to Width - 0.75 and y from 8.75 to 63.25, inside the 64 px height.
            RectangleF rect = new RectangleF(0.75f, 8.75f, Width - 1.5f, 54.5f);
            bool bad = _error != null;

            Color border = bad ? BrandColors.Red : (_focused ? BrandColors.Blue : BrandColors.Line);
            // Focus and error both thicken the border; the error colour wins over the focus
            // colour.
            float sw = _focused | bad ? 1.5f : 1f;

            using (GraphicsPath path = Gfx.Round(rect, 16f))
            {
                using (SolidBrush fb = new SolidBrush(Color.White))
                    g.FillPath(fb, path);
                using (Pen pen = new Pen(border, sw))
                    g.DrawPath(pen, path);
            }

            if (_prefix != Glyph.None)
            {
                // The 24 px glyph spans y 24 to 48, so it is centred on the field midline at y 36.
                Glyphs.Draw(g, _prefix, new RectangleF(12, 24, 24, 24),
                            bad ? BrandColors.Red : BrandColors.Muted, 0);
            }

            if (_password)
            {
                Rectangle ey = EyeRect;
                if (_hoverEye)
                {
                    using (SolidBrush hb = new SolidBrush(Gfx.Alpha(BrandColors.Muted, 20)))
                        g.FillEllipse(hb, ey.X + 4, ey.Y + 4, 40, 40);
                }
                Glyphs.Draw(g, _revealed ? Glyph.EyeOn : Glyph.EyeOff,
                            new RectangleF(ey.X + 12, ey.Y + 12, 24, 24), BrandColors.Muted, 0);
            }

            if (!string.IsNullOrEmpty(Label))
            {
                // The label floats onto the border when the box is focused or has text; otherwise
                // it appears only as the native cue banner.
                bool floated = _focused || Box.TextLength > 0;

                Color labelColor = bad ? BrandColors.Red : (_focused ? BrandColors.Blue : BrandColors.Muted);
                if (floated)
                {
                    Font labelFont = F.M(12);
                    float tw = Gfx.Measure(Label, labelFont, 10000).Width;
                    const float nx = 12f;
                    // Cut the border behind the floating label.
                    using (SolidBrush notch = new SolidBrush(Color.White))
                        g.FillRectangle(notch, nx, 6f, tw + 8f, 5f);
                    Gfx.Text(g, Label, labelFont, labelColor,
                             new RectangleF(nx + 4f, 0f, tw + 4f, 16f),
                             StringAlignment.Near, StringAlignment.Center, false);
                }
            }

            if (bad)
            {
                Gfx.Text(g, _error, F.M(12), BrandColors.Red,
                         new RectangleF(16, 68, Width - 32, 16),
                         StringAlignment.Near, StringAlignment.Near, false);
            }
        }
    }
}
