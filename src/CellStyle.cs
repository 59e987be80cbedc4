#nullable enable
using System.Drawing;

namespace ExcelWorksForRhino;

/// <summary>Font, fill, alignment and border weights of one cell.</summary>
public sealed record CellStyle(
    string FontName,
    double FontPoints,
    bool Bold,
    bool Italic,
    bool Underline,
    Color FontColor,
    Color FillColor,
    CellHorizontal Horizontal,
    CellVertical Vertical,
    bool WrapText,
    bool ShrinkToFit,
    double LeftWeight,
    double TopWeight,
    double RightWeight,
    double BottomWeight);
