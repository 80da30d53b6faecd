/*
 * Lays out and paints pill-shaped status chips that wrap onto rows within the control's width,
 * with each row centred. SetChips swaps in a new list. Rows packs chip indices greedily into rows,
 * and both MeasureHeight and Draw call it with the same font, so a height measured for a width
 * matches the rows drawn at that width. ChipWidth is the single sizing rule shared by packing,
 * centring and drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace TordaNia.UI
{
    /// <summary>A single status chip.</summary>
    internal sealed class Chip
    {
        public string Text;
        public Color? Dot;
        public Glyph Glyph = Glyph.None;
        public Color GlyphColor = BrandColors.Blue;
        public int GlyphSize = 14;
    }

    /// <summary>
    /// A wrapping row of compact status chips, centered per row.
    /// </summary>
    internal sealed class ChipRow : Surface
    {
        private const int ChipH = 32;
        private List<Chip> _chips = new List<Chip>();

        /// <summary>Replaces all chips and repaints.</summary>
        public void SetChips(List<Chip> chips)
        {
            // A null list is treated as no chips, so the loops below never see null.
            _chips = chips ?? new List<Chip>();
            Invalidate();
        }

        private List<List<int>> Rows(int width)
        {
            var rows = new List<List<int>>();
            var font = F.S(13);
            float x = 0;
            List<int> row = null;
            for (int i = 0; i < _chips.Count; i++)
            {
                float w = ChipWidth(_chips[i], font);
                // A chip starts a new row when it would overrun the width, but never leaves a row
                // empty, so a chip wider than the control sits alone. With width 200 and chips of
                // 90, 90 and 30, x runs 0, 98, 196, and 196 + 30 > 200 puts the third chip on a
                // second row.
                if (row == null || (x + w > width && row.Count > 0))
                {
                    row = new List<int>();
                    rows.Add(row);
                    x = 0;
                }
                row.Add(i);
                x += w + 8;
            }
            return rows;
        }

        public int MeasureHeight(int width)
        {
            var rows = Rows(width);
            // With no chips, one row's height is still reserved; otherwise rows are 32 px with 8
            // px gaps, so two rows give 72.
            return rows.Count == 0 ? ChipH : rows.Count * ChipH + (rows.Count - 1) * 8;
        }

        private static float ChipWidth(Chip c, Font f)
        {
            // A dot takes precedence over a glyph, as in Draw. The 12 px paddings and the 6 px
            // icon gap bracket the text width rounded up, so a dot and 40.3 px of text give 12 + 8
            // + 6 + 41 + 12 = 79.
            int icon = c.Dot.HasValue ? 8 : c.Glyph != Glyph.None ? c.GlyphSize : 0;
            return 12 + icon + (icon > 0 ? 6 : 0) + (float)Math.Ceiling(Gfx.Measure(c.Text, f).Width) + 12;
        }

        protected override void Draw(Graphics g)
        {
            if (_chips.Count == 0) return;
            var font = F.S(13);
            float y = 0;
            foreach (var row in Rows(Width))
            {
                float total = row.Sum(i => ChipWidth(_chips[i], font)) + (row.Count - 1) * 8;
                float x = (Width - total) / 2;
                foreach (int index in row)
                {
                    var chip = _chips[index];
                    float w = ChipWidth(chip, font);
                    // The half-pixel offset and one-pixel-smaller size put the 1 px outline on
                    // whole pixels; a radius of half the height rounds the ends.
                    var r = new RectangleF(x + .5f, y + .5f, w - 1, ChipH - 1);
                    using (var path = Gfx.Round(r, r.Height / 2))
                    {
                        using (var brush = new SolidBrush(Color.White)) g.FillPath(brush, path);
                        using (var pen = new Pen(BrandColors.Line, 1f)) g.DrawPath(pen, path);
                    }
                    float cx = r.X + 12;
                    if (chip.Dot.HasValue)
                    {
                        using (var brush = new SolidBrush(chip.Dot.Value))
                            g.FillEllipse(brush, cx, r.Y + r.Height / 2 - 4, 8, 8);
                        // 8 px for the dot plus a 6 px gap, the same space ChipWidth reserves.
                        cx += 14;
                    }
                    else if (chip.Glyph != Glyph.None)
                    {
                        Glyphs.Draw(g, chip.Glyph, new RectangleF(cx, r.Y + (r.Height - chip.GlyphSize) / 2, chip.GlyphSize, chip.GlyphSize), chip.GlyphColor);
                        cx += chip.GlyphSize + 6;
                    }
                    Gfx.Text(g, chip.Text, font, BrandColors.Text, new RectangleF(cx, r.Y, r.Right - cx, r.Height), StringAlignment.Near, StringAlignment.Center);
                    x += w + 8;
                }
                y += ChipH + 8;
            }
        }
    }
}
