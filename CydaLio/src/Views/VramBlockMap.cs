/*
 * Draws a grid of rounded cells, one per VramBlockState, each coloured by its state, with the cell
 * at the active index outlined. UpdateBlocks swaps in a new state array and index and requests a
 * redraw; null becomes an empty array. An empty array renders a fixed 16x2 grid of blank cells.
 * Otherwise the column count is chosen from the block count and the rows follow from it.
 */
using System;
using System.Windows;
using System.Windows.Media;
using CydaLio.Services;

namespace CydaLio.Views
{
    public sealed class VramBlockMap : FrameworkElement
    {
        private VramBlockState[] _states = Array.Empty<VramBlockState>();
        /// <summary>
        /// -1, like any index outside the array, outlines no cell.
        /// </summary>
        private int _activeIndex = -1;

        private static readonly Brush BrushUnallocated = Freeze(Color.FromArgb(46, 100, 116, 139));
        private static readonly Brush BrushAllocated = Freeze(Color.FromRgb(30, 58, 95));
        private static readonly Brush BrushWriting = Freeze(Color.FromRgb(2, 132, 199));
        private static readonly Brush BrushVerifying = Freeze(Color.FromRgb(217, 119, 6));
        private static readonly Brush BrushPassed = Freeze(Color.FromRgb(22, 163, 74));
        private static readonly Brush BrushFault = Freeze(Color.FromRgb(220, 38, 38));
        private static readonly Pen ActiveBorderPen = FreezePen(new Pen(Freeze(Color.FromRgb(2, 132, 199)), 1.5));

        public void UpdateBlocks(VramBlockState[] states, int activeIndex)
        {
            // The caller's array is kept as given, so later edits to it appear only on the next
            // redraw.
            _states = states ?? Array.Empty<VramBlockState>();
            _activeIndex = activeIndex;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth;
            double h = ActualHeight;
            if (w <= 4 || h <= 4) return;

            int count = _states.Length;
            if (count == 0)
            {
                // Draw placeholder grid of 16x2 empty blocks
                count = 32;
                int cols = 16;
                int rows = 2;
                // The width minus 15 gaps of 3, shared by 16 columns.
                double cellW = (w - (cols - 1) * 3) / cols;
                double cellH = (h - (rows - 1) * 3) / rows;
                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        var rect = new Rect(c * (cellW + 3), r * (cellH + 3), Math.Max(2, cellW), Math.Max(2, cellH));
                        dc.DrawRoundedRectangle(BrushUnallocated, null, rect, 2, 2);
                    }
                }
                return;
            }

            // Examples: 5 blocks give 8 columns in one partly filled row; 40 give 16 columns and 3
            // rows; 100 give 24 and 5; 200 give 32 and 7.
            int cols_ = count <= 16 ? Math.Max(8, count) : (count <= 64 ? 16 : (count <= 128 ? 24 : 32));
            // Ceiling division, so a partial last row still gets a row.
            int rows_ = (count + cols_ - 1) / cols_;

            double gap = 3;
            // The 4 and 6 minimums can push cells past the control's bounds when it is small and
            // the rows are many.
            double cellW_ = Math.Max(4, (w - (cols_ - 1) * gap) / cols_);
            double cellH_ = Math.Max(6, (h - (rows_ - 1) * gap) / Math.Max(1, rows_));

            for (int i = 0; i < count; i++)
            {
                int row = i / cols_;
                int col = i % cols_;

                var rect = new Rect(col * (cellW_ + gap), row * (cellH_ + gap), cellW_, cellH_);
                
                // Unallocated and any unlisted value fall through to the unallocated brush.
                Brush b = _states[i] switch
                {
                    VramBlockState.Allocated => BrushAllocated,
                    VramBlockState.Writing => BrushWriting,
                    VramBlockState.Verifying => BrushVerifying,
                    VramBlockState.Passed => BrushPassed,
                    VramBlockState.Fault => BrushFault,
                    _ => BrushUnallocated
                };

                dc.DrawRoundedRectangle(b, i == _activeIndex ? ActiveBorderPen : null, rect, 2.5, 2.5);
            }
        }

        private static SolidColorBrush Freeze(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
        private static Pen FreezePen(Pen p) { if (p.CanFreeze) p.Freeze(); return p; }
    }
}
