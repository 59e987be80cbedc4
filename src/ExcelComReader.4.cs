/*
 * Gives each merged range's anchor cell the heaviest border weight found along each edge of that
 * range, rewriting the row-major cell list in place.
 */
using System;
using System.Collections.Generic;

namespace ExcelWorksForRhino
{
    public sealed partial class ExcelComReader
    {
        private static void ApplyMergedPerimeterBorders(List<ExcelCell> cells, int rows, int columns)
        {
            for (var index = 0; index < cells.Count; index++)
            {
                var cell = cells[index];
                // Non-anchor cells and 1x1 merges have no wider perimeter to collect.
                if (!cell.IsMergeAnchor || cell.MergeRows == 1 && cell.MergeColumns == 1)
                {
                    continue;
                }

                // Clamps the range to the grid, e.g. anchor row 3 with MergeRows 4 in a 5-row grid
                // gives min(5, 7) - 1 = 4.
                var bottomRow = Math.Min(rows, cell.Row + cell.MergeRows) - 1;
                var rightColumn = Math.Min(columns, cell.Column + cell.MergeColumns) - 1;
                // Skips ranges whose clamped edge ends before the anchor.
                if (bottomRow < cell.Row || rightColumn < cell.Column)
                {
                    continue;
                }

                var left = 0.0;
                var top = 0.0;
                var right = 0.0;
                var bottom = 0.0;
                for (var row = cell.Row; row <= bottomRow; row++)
                {
                    // Indexing as row * columns + column assumes the list holds exactly rows *
                    // columns cells.
                    left = Math.Max(left, cells[row * columns + cell.Column].Style.LeftWeight);
                    right = Math.Max(right, cells[row * columns + rightColumn].Style.RightWeight);
                }
                for (var column = cell.Column; column <= rightColumn; column++)
                {
                    top = Math.Max(top, cells[cell.Row * columns + column].Style.TopWeight);
                    bottom = Math.Max(bottom, cells[bottomRow * columns + column].Style.BottomWeight);
                }

                // The `with` expressions build new cell and style values, so the copy must be
                // stored back into the list.
                cells[index] = cell with { Style = cell.Style with { LeftWeight = left, TopWeight = top, RightWeight = right, BottomWeight = bottom } };
            }
        }
    }
}
