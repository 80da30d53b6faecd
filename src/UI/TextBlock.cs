/*
 * Shows word-wrapped text and sets its own height to fit it. Fit measures with Gfx.ParagraphHeight
 * using the same inner width, LineFactor and MaxLines that Draw passes to Gfx.Paragraph, and it
 * runs whenever Text or the control's size changes.
 */
using System;
using System.Drawing;
using System.Drawing.Text;

namespace TordaNia.UI
{
    /// <summary>
    /// Multi-line, word-wrapping, self-sizing text.
    /// </summary>
    internal sealed class TextBlock : Surface
    {
        private string _text = "";

        /// <summary>Line height multiplier.</summary>
        public float LineFactor { get; set; } = 1.22f;
        public StringAlignment Align { get; set; }
        public int MaxLines { get; set; }

        public TextBlock(string text, Font font, Color color, float lineFactor = 1.22f)
        {
            Font = font;
            ForeColor = color;
            LineFactor = lineFactor;
            _text = text ?? "";
            Height = 20;
        }

        public override string Text
        {
            get { return _text; }
            set
            {
                _text = value ?? "";
                Fit();
                Invalidate();
            }
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Fit(); }
        protected override void OnForeColorChanged(EventArgs e) { base.OnForeColorChanged(e); Invalidate(); }

        private void Fit()
        {
            // Until the control has a width there is nothing to wrap against, so the height is
            // left alone.
            if (Width <= 0) return;
            int w = Math.Max(10, Width - Padding.Horizontal);
            int h = string.IsNullOrEmpty(_text)
                ? 0
                : (int)Math.Ceiling(Gfx.ParagraphHeight(_text, Font, w, LineFactor, MaxLines));
            // Empty text collapses the block to zero height, padding included.
            if (h > 0) h += Padding.Vertical;
            // Setting Height re-enters Fit through OnResize, which then finds the same height and
            // stops.
            if (h != Height) Height = h;
        }

        protected override void Draw(Graphics g)
        {
            // The floor of 1 keeps the rectangle non-empty when the block has collapsed to zero
            // height.
            var r = new RectangleF(Padding.Left, Padding.Top,
                Math.Max(1, Width - Padding.Horizontal), Math.Max(1, Height - Padding.Vertical));
            Gfx.Paragraph(g, _text, Font, ForeColor, r, Align, LineFactor, MaxLines);
        }
    }
}
