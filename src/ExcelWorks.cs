/*
 * Horizontal and vertical text alignment values that each cell style carries.
 */
namespace ExcelWorksForRhino;

public enum CellHorizontal
{
    General,
    Left,
    Center,
    Right
}

public enum CellVertical
{
    Bottom,
    Center,
    Top
}
