using System;
using System.Drawing;

#if WINDOWS
namespace ExcelWorksForRhino
{
    /// <summary>
    /// APPEARANCE READER VIA EXCEL COM.
    /// Reads cell formatting through Excel automation.
    /// </summary>
    public sealed partial class ExcelComReader
    {
        /// <summary>
        /// Convert a cell's COM formatting to CellStyle.
        /// When conditional formats exist, the displayed format is used.
        /// </summary>
        private static CellStyle ReadStyle(dynamic cell)
        {
            dynamic displayCell = cell.FormatConditions.Count > 0 ? cell.DisplayFormat : cell;

            dynamic font = displayCell.Font;
            dynamic interior = displayCell.Interior;

            Color fontColor = OleColor(font.Color, Color.Black);
            Color fillColor = Convert.ToInt32(interior.Pattern) != -4142 ? OleColor(interior.Color, Color.Transparent) : Color.Transparent;

            int horizontal = Convert.ToInt32(displayCell.HorizontalAlignment);
            int vertical = Convert.ToInt32(displayCell.VerticalAlignment);

            var style = new CellStyle(
                Convert.ToString(font.Name) ?? "Arial",
                Convert.ToDouble(font.Size),
                Convert.ToBoolean(font.Bold),
                Convert.ToBoolean(font.Italic),
                Convert.ToInt32(font.Underline) != -4142,
                fontColor,
                fillColor,
                HAlign(horizontal), VAlign(vertical),
                Convert.ToBoolean(displayCell.WrapText),
                Convert.ToBoolean(displayCell.ShrinkToFit),
                BorderWeight(displayCell.Borders[7]),  // left edge
                BorderWeight(displayCell.Borders[8]),  // top edge
                BorderWeight(displayCell.Borders[10]), // right edge
                BorderWeight(displayCell.Borders[9])); // bottom edge

            return style;
        }
    }
}
#endif
