/*
 * Lays a zone's items out in a grid of equal cells: as many columns as fit the width (at least
 * one), centred with offX, and as many rows as the count needs. Cell gives an item's rectangle
 * for drawing, IndexAt the item under a point, and InsertAt the slot a drop lands in. Points are
 * in content coordinates, where 0,0 is the content area's top-left corner.
 */
using System;
using System.Drawing;

namespace DeskZone
{
    public class GridLayout
    {
        public int cols, offX;
        private int count, cellW, cellH;

        public static GridLayout Compute(int width, int count, int cellW, int cellH)
        {
            var g = new GridLayout { count = count, cellW = Math.Max(1, cellW), cellH = Math.Max(1, cellH) };
            g.cols = Math.Max(1, width / g.cellW);
            g.offX = Math.Max(0, (width - g.cols * g.cellW) / 2);
            return g;
        }

        public int Rows { get { return (count + cols - 1) / cols; } }
        public int ContentH { get { return Rows * cellH; } }

        public Rectangle Cell(int i, int originX, int originY)
        {
            return new Rectangle(originX + offX + (i % cols) * cellW, originY + (i / cols) * cellH, cellW, cellH);
        }

        // 點到的項目；落在邊界、空白格或最後一項之後回 -1
        public int IndexAt(int x, int y)
        {
            x -= offX;
            if (x < 0 || y < 0 || x / cellW >= cols) return -1;
            int i = (y / cellH) * cols + x / cellW;
            return i < count ? i : -1;
        }

        // 放在哪一格之前（0..count）：點在格子右半邊就算下一格
        public int InsertAt(int x, int y)
        {
            int col = Math.Max(0, Math.Min(cols, (x - offX + cellW / 2) / cellW));
            int row = Math.Max(0, y / cellH);
            return (int)Math.Max(0, Math.Min(count, (long)row * cols + col));
        }
    }
}
