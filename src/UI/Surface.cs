using System;
using System.Drawing;
using System.Windows.Forms;

namespace TordaNia.UI
{
    /// <summary>
    /// A control whose look its children paint behind themselves, so their anti-aliased edges
    /// blend with what is really there.
    /// </summary>
    internal interface IPaintsSurface
    {
        void PaintSurface(Graphics g);
    }

    /// <summary>
    /// Base of every drawn control: double-buffered, paints the parent's surface behind itself
    /// and then its own Draw on top.
    /// </summary>
    internal class Surface : Control, IPaintsSurface
    {
        public Surface()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor, true);
            SetStyle(ControlStyles.Selectable, false);
        }

        /// <summary>What children see behind them: the parent's surface and this control's drawing.</summary>
        public virtual void PaintSurface(Graphics g)
        {
            Gfx.ParentBackground(this, g);
            Gfx.Prepare(g);
            Draw(g);
        }

        protected virtual void Draw(Graphics g)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Gfx.Prepare(e.Graphics);
            PaintSurface(e.Graphics);
        }

        /// <summary>PaintSurface covers every pixel, so the system background is skipped.</summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Invalidate();
        }
    }
}
