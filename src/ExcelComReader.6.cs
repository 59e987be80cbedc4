/*
 * Turns raw values read from Excel through dynamic COM objects into colors, border widths and
 * alignment enums, using a default whenever a value can't be converted.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace ExcelWorksForRhino;

public sealed partial class ExcelComReader
{
    private static Color OleColor(dynamic value, Color fallback)
    {
        // If the value can't be converted, for example because it isn't numeric, the caller's
        // fallback is returned instead of an exception.
        try
        {
            int ole = Convert.ToInt32(value);
            return ColorTranslator.FromOle(ole);
        }
        catch
        {
            return fallback;
        }
    }
    private static double BorderWeight(dynamic border)
    {
        try
        {
            // A line style of -4142 gives width 0, and any failure reading the border also gives
            // 0.
            if (Convert.ToInt32(border.LineStyle) == -4142) return 0;
            // A weight not listed here gets 0.35, the same width as weight 2.
            return Convert.ToInt32(border.Weight) switch
            {
                1 => 0.18,
                2 => 0.35,
                4 => 1.05,
                -4138 => 0.7,
                _ => 0.35
            };
        }
        catch
        {
            return 0;
        }
    }
    /// <summary>
    /// Codes not listed here become General, while VAlign defaults to Bottom, and -4108 means
    /// Center in both.
    /// </summary>
    private static CellHorizontal HAlign(int value)
        => value switch { -4152 => CellHorizontal.Right, -4131 => CellHorizontal.Left, -4108 => CellHorizontal.Center, _ => CellHorizontal.General };
    private static CellVertical VAlign(int value) => value switch { -4160 => CellVertical.Top, -4108 => CellVertical.Center, _ => CellVertical.Bottom };
}
