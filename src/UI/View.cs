using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using TordaNia.Core;

namespace TordaNia.UI
{
    /// <summary>
    /// A screen of the main window. The window calls OnAppearing when the view is placed,
    /// OnResumed when it is on top again after a page above it closed, and OnClosed when it
    /// goes; after that Host and S are null and the view is disposed.
    /// </summary>
    internal class View : Surface
    {
        public View()
        {
            // A view is built by the screen that opens it, often before it is placed; the one
            // window is its host from the start, so the constructor can already read S, and the
            // view has the window's size, so content added there is laid out at the real width.
            Host = MainWindow.Current;
            if (Host != null) Size = Host.ClientSize;
        }

        public MainWindow Host { get; internal set; }

        public AppServices S => Host?.Services;

        public void Toast(string text)
        {
            Host?.Toast(text);
        }

        /// <summary>Background of the whole view; children paint it behind themselves.</summary>
        public override void PaintSurface(Graphics g)
        {
            using (var sky = new SolidBrush(BrandColors.Sky)) g.FillRectangle(sky, ClientRectangle);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Gfx.Prepare(e.Graphics);
            PaintSurface(e.Graphics);
            Draw(e.Graphics);
        }

        public virtual void OnAppearing() { }

        public virtual void OnResumed() { }

        public virtual void OnClosed() { }

        /// <summary>True when the view dealt with Back itself and must stay.</summary>
        public virtual bool HandleBack() => false;

        /// <summary>Quits the app for good (the tray's Exit, an applied update): the tunnel goes down first.</summary>
        protected async void ExitApp()
        {
            Host.Exiting = true;
            try { await S.Cm.DisconnectAsync().ConfigureAwait(true); } catch { }
            InstallCleanup.OnAppExit();
            Application.Exit();
        }

        /// <summary>Vertical gradient top → middle → bottom.</summary>
        public static void Paint3Stops(Graphics g, Rectangle rect, Color top, Color middle, Color bottom)
        {
            if (rect.Width <= 0 || rect.Height <= 0) return;
            // One pixel of slack at each end keeps GDI+ from wrapping the far colour into the
            // first row.
            var area = new Rectangle(rect.X, rect.Y - 1, rect.Width, rect.Height + 2);
            using (var brush = new LinearGradientBrush(area, top, bottom, LinearGradientMode.Vertical))
            {
                brush.InterpolationColors = new ColorBlend
                {
                    Colors = new[] { top, middle, bottom },
                    Positions = new[] { 0f, 0.5f, 1f }
                };
                g.FillRectangle(brush, rect);
            }
        }
    }

    /// <summary>
    /// Pushed page: a header with the back button, the title and optional actions on the right,
    /// a scrolling Body and an optional fixed footer.
    /// </summary>
    internal class PageView : View
    {
        private const int HeaderHeight = 64;

        private readonly string _title;
        private readonly RoundIconButton _back;
        private readonly List<Control> _actions = new List<Control>();
        private FooterBar _footer;
        private int _titleRight;

        public ScrollView Body { get; }

        public PageView(string title)
        {
            _title = title;
            _back = new RoundIconButton(Glyph.ArrowBack, 44);
            _back.Tap += delegate { Host?.Back(); };
            Body = new ScrollView();
            Controls.Add(_back);
            Controls.Add(Body);
        }

        /// <summary>Adds a control to the right end of the header, after the earlier ones.</summary>
        public void AddAction(Control action)
        {
            _actions.Add(action);
            Controls.Add(action);
            action.VisibleChanged += delegate { PerformLayout(); Invalidate(); };
            action.SizeChanged += delegate { PerformLayout(); Invalidate(); };
            PerformLayout();
        }

        /// <summary>Pins control to the bottom on a white bar of the given height, inset by padding.</summary>
        public void SetFooter(Control control, int height, Padding padding)
        {
            if (_footer != null) { Controls.Remove(_footer); _footer.Dispose(); }
            _footer = new FooterBar(control, padding) { Height = height };
            Controls.Add(_footer);
            PerformLayout();
        }

        /// <summary>Closes this page and returns to the one below.</summary>
        public void Close()
        {
            Host?.Pop(this);
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            if (Body == null) return;
            _back.Location = new Point(16, (HeaderHeight - _back.Height) / 2);
            int right = Width - 16;
            for (int i = _actions.Count - 1; i >= 0; i--)
            {
                Control a = _actions[i];
                if (!a.Visible) continue;
                right -= a.Width;
                a.Location = new Point(right, (HeaderHeight - a.Height) / 2);
                right -= 8;
            }
            _titleRight = right;
            int bottom = Height;
            if (_footer != null)
            {
                bottom -= _footer.Height;
                _footer.SetBounds(0, bottom, Width, _footer.Height);
            }
            Body.SetBounds(0, HeaderHeight, Width, Math.Max(0, bottom - HeaderHeight));
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible) PerformLayout();
        }

        protected override void Draw(Graphics g)
        {
            float x = _back.Right + 12;
            Gfx.Text(g, _title, F.B(19), BrandColors.Text, new RectangleF(x, 0, Math.Max(10, _titleRight - x), HeaderHeight));
        }

        /// <summary>White bar with a hairline on top that holds the footer control.</summary>
        private sealed class FooterBar : Surface
        {
            private readonly Control _control;
            private readonly Padding _pad;

            public FooterBar(Control control, Padding pad)
            {
                _control = control;
                _pad = pad;
                Controls.Add(control);
            }

            protected override void OnLayout(LayoutEventArgs levent)
            {
                base.OnLayout(levent);
                _control.SetBounds(_pad.Left, _pad.Top, Math.Max(0, Width - _pad.Horizontal), Math.Max(0, Height - _pad.Vertical));
            }

            protected override void Draw(Graphics g)
            {
                using (var white = new SolidBrush(Color.White)) g.FillRectangle(white, ClientRectangle);
                using (var line = new Pen(BrandColors.Line, 1f)) g.DrawLine(line, 0, 0.5f, Width, 0.5f);
            }
        }
    }

    /// <summary>
    /// Bottom sheet over a dimmed window: optional title and header action, a scrolling Body,
    /// rounded top corners. Close(result) hands result to whoever awaits ShowSheet; dismissing
    /// the sheet hands null.
    /// </summary>
    internal class SheetView : View
    {
        private readonly string _title;
        private readonly int _radius;

        /// <summary>Completed by the window once the sheet is gone.</summary>
        internal readonly TaskCompletionSource<string> Done =
            new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        public ScrollView Body { get; }

        protected Control HeaderAction { get; }

        public SheetView(string title, Control headerAction, int radius)
        {
            _title = title;
            _radius = radius;
            HeaderAction = headerAction;
            Body = new ScrollView { Fill = Color.White };
            Controls.Add(Body);
            if (headerAction != null) Controls.Add(headerAction);
        }

        /// <summary>The grab handle alone, or a row for the title and action below it.</summary>
        private int HeaderHeight => _title != null || HeaderAction != null ? 76 : 28;

        public void Close(string result)
        {
            Host?.CloseSheet(this, result);
        }

        /// <summary>Called once the sheet is on screen.</summary>
        protected virtual void OnOpened() { }

        internal void Opened()
        {
            OnOpened();
        }

        /// <summary>
        /// Sizes the sheet to its content, up to the window height less a strip of the dimmed
        /// screen, and puts it at the bottom.
        /// </summary>
        public void FitHeight()
        {
            Control area = Parent;
            if (area == null || area.Width <= 0) return;
            if (Body.Width != area.Width) Body.Width = area.Width;
            Body.Relayout();
            int h = Math.Min(HeaderHeight + Body.NaturalHeight, Math.Max(HeaderHeight, area.Height - 48));
            SetBounds(0, area.Height - h, area.Width, h);
        }

        public override void PaintSurface(Graphics g)
        {
            Gfx.ParentBackground(this, g);
            Gfx.Prepare(g);
            // The shape runs a radius below the bottom edge, so only the top corners are round.
            using (GraphicsPath shape = Gfx.Round(new RectangleF(0, 0, Width, Height + _radius), _radius))
            using (var white = new SolidBrush(Color.White))
                g.FillPath(white, shape);
        }

        protected override void Draw(Graphics g)
        {
            using (GraphicsPath grip = Gfx.Round(new RectangleF((Width - 36) / 2f, 8, 36, 4), 2))
            using (var fill = new SolidBrush(BrandColors.Line))
                g.FillPath(fill, grip);
            if (_title == null) return;
            float right = HeaderAction != null ? HeaderAction.Left - 8 : Width - 24;
            Gfx.Text(g, _title, F.B(20), BrandColors.Text, new RectangleF(24, 20, Math.Max(10, right - 24), 52));
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            if (Body == null) return;
            if (HeaderAction != null)
                HeaderAction.Location = new Point(Width - 16 - HeaderAction.Width, 20 + (52 - HeaderAction.Height) / 2);
            Body.SetBounds(0, HeaderHeight, Width, Math.Max(0, Height - HeaderHeight));
        }
    }
}
