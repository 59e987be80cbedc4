/*
 * Snapshots one worksheet's cell formatting by saving a copy of the workbook to a temporary .xlsx
 * or .xlsm file and parsing its XML parts with ZipArchive and LINQ to XML. TryCreate resolves the
 * sheet's part through workbook.xml and its relationships, maps each cell address to its cellXfs
 * index, collects the conditional-formatting ranges, and builds one CellStyle per cellXfs entry
 * from fonts, fills, borders, alignment and theme colors. TryGet then answers per-cell lookups
 * from that in-memory data and refuses cells covered by conditional formatting. The temporary copy
 * stays on disk until Dispose deletes it, so callers should dispose the reader when done.
 */
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace ExcelWorksForRhino;

/// <summary>
/// Reads the presentation styles saved in an Excel workbook from a copy of the
/// workbook saved to a temporary file.  The live Excel session is left untouched.
/// Returns null when the styles cannot be read.
/// </summary>
internal sealed class OpenXmlStyleReader : IDisposable
{
  /// <summary>
  /// Element names in the workbook, sheet and styles parts are in Main, the sheet's r:id attribute
  /// is in Rel, and the entries in the .rels part are in PackageRel; LINQ to XML matches names with
  /// their namespace, so a lookup in the wrong one finds nothing.
  /// </summary>
  private static readonly XNamespace Main =
    "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
  private static readonly XNamespace Rel =
    "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
  private static readonly XNamespace PackageRel =
    "http://schemas.openxmlformats.org/package/2006/relationships";

  private readonly string _temporaryPath;
  /// <summary>
  /// Keys are 1-based (row, column) pairs as produced by TryAddress; values are the cell's s
  /// attribute, a position in _styles. Only cells written in the sheet XML appear.
  /// </summary>
  private readonly Dictionary<(int Row, int Column), int> _styleIds;
  private readonly IReadOnlyList<CellStyle> _styles;
  /// <summary>
  /// Ranges taken from the sheet's conditionalFormatting sqref lists; cells inside them are not
  /// answered from the static styles.
  /// </summary>
  private readonly IReadOnlyList<CellRange> _conditionalRanges;

  private OpenXmlStyleReader(string temporaryPath, Dictionary<(int, int), int> styleIds,
    IReadOnlyList<CellStyle> styles, IReadOnlyList<CellRange> conditionalRanges)
  {
    _temporaryPath = temporaryPath;
    _styleIds = styleIds;
    _styles = styles;
    _conditionalRanges = conditionalRanges;
  }

  /// <summary>
  /// Other extensions, including an unsaved workbook whose FullName has no extension, return null
  /// before anything is written to disk.
  /// </summary>
  public static OpenXmlStyleReader? TryCreate(dynamic workbook, dynamic worksheet)
  {
    string fullName = System.IO.Path.GetExtension(Convert.ToString(workbook.FullName) ?? "");
    if (!fullName.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) &&
        !fullName.Equals(".xlsm", StringComparison.OrdinalIgnoreCase))
      return null;

    // The copy keeps the workbook's own extension and gets a GUID name, so separate snapshots
    // never share a file.
    var copyPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
      $"ExcelWorks-{Guid.NewGuid():N}{fullName}");
    try
    {
      // Every step from here can throw (unknown sheet name, missing part, malformed XML), and each
      // failure ends in the catch below.
      workbook.SaveCopyAs(copyPath);
      using var archive = ZipFile.OpenRead(copyPath);
      string sheetPath = ResolveSheetPath(archive, Convert.ToString(worksheet.Name) ?? "");
      var styleIds = ReadStyleIds(archive, sheetPath, out var conditionalRanges);
      var styles = ReadStyles(archive);
      return new OpenXmlStyleReader(copyPath, styleIds, styles, conditionalRanges);
    }
    catch (Exception exception)
    {
      // No reader exists to delete the copy later, so it is removed here; a failed delete is
      // ignored so the original exception decides the outcome.
      try { System.IO.File.Delete(copyPath); } catch { }
      // Setting EXCELWORKS_STYLE_DIAGNOSTICS to exactly "1" replaces the silent null with a
      // wrapped exception that carries the cause.
      if (string.Equals(Environment.GetEnvironmentVariable(
            "EXCELWORKS_STYLE_DIAGNOSTICS"), "1", StringComparison.Ordinal))
        throw new InvalidOperationException(
          "ExcelWorks bulk style snapshot failed.", exception);
      return null;
    }
  }

  /// <summary>
  /// Cells not written in the sheet XML fall back to index 0, the first cellXfs entry. False with a
  /// null style means the caller needs another source: the cell lies under conditional formatting
  /// or its index is outside the cellXfs list.
  /// </summary>
  public bool TryGet(int row, int column, out CellStyle? style)
  {
    // Every range is scanned on each call, so the cost grows with the number of conditional-format
    // areas.
    if (_conditionalRanges.Any(range => range.Contains(row, column)))
    {
      style = null;
      return false;
    }

    var index = _styleIds.TryGetValue((row, column), out var value) ? value : 0;
    if (index >= 0 && index < _styles.Count)
    {
      style = _styles[index];
      return true;
    }

    style = null;
    return false;
  }

  public void Dispose()
  {
    try { System.IO.File.Delete(_temporaryPath); }
    catch { }
  }

  /// <summary>
  /// Follows the sheet's r:id from workbook.xml to its Relationship entry. A relative target such
  /// as "worksheets/sheet2.xml" becomes "xl/worksheets/sheet2.xml", while
  /// "/xl/worksheets/sheet2.xml" only loses its leading slash. First throws when the sheet or the
  /// relationship is absent, which TryCreate turns into null.
  /// </summary>
  private static string ResolveSheetPath(ZipArchive archive, string sheetName)
  {
    var workbook = Load(archive, "xl/workbook.xml");
    var sheets = workbook.Descendants(Main + "sheet");
    var sheet = sheets.First(x => string.Equals((string?)x.Attribute("name"), sheetName,
      StringComparison.Ordinal));
    var relationshipId = (string)sheet.Attribute(Rel + "id")!;
    var rels = Load(archive, "xl/_rels/workbook.xml.rels");
    var relationship = rels.Descendants(PackageRel + "Relationship")
      .First(x => (string?)x.Attribute("Id") == relationshipId);
    var target = (string)relationship.Attribute("Target")!;
    target = target.Replace('\\', '/').TrimStart('/');
    return target.StartsWith("xl/", StringComparison.OrdinalIgnoreCase) ? target : "xl/" + target;
  }

  private static Dictionary<(int Row, int Column), int> ReadStyleIds(ZipArchive archive,
    string sheetPath, out IReadOnlyList<CellRange> conditionalRanges)
  {
    var ids = new Dictionary<(int, int), int>();
    var sheet = Load(archive, sheetPath);
    // A later c element with the same address overwrites an earlier one, a cell without s gets 0,
    // and a cell whose r does not parse is skipped.
    foreach (var cell in sheet.Descendants(Main + "c"))
    {
      var reference = (string?)cell.Attribute("r");
      if (reference != null && TryAddress(reference, out var row, out var column))
        ids[(row, column)] = ParseInt(cell.Attribute("s"), 0);
    }

    // An sqref holds space-separated references such as "A1:B4 D7"; each is parsed on its own, and
    // those that fail are dropped.
    conditionalRanges = sheet.Descendants(Main + "conditionalFormatting")
      .SelectMany(item => ((string?)item.Attribute("sqref") ?? "").Split(' ',
        StringSplitOptions.RemoveEmptyEntries))
      .Select(ParseRange)
      .Where(range => range != null)
      .Cast<CellRange>()
      .ToArray();
    return ids;
  }

  /// <summary>
  /// The list is built in cellXfs order, so a position here equals the s index stored by
  /// ReadStyleIds. Missing or out-of-range fontId, fillId or borderId values leave that piece null,
  /// and the defaults below apply.
  /// </summary>
  private static IReadOnlyList<CellStyle> ReadStyles(ZipArchive archive)
  {
    var themeColors = ReadThemeColors(archive);
    var workbook = Load(archive, "xl/styles.xml").Root!;
    var fonts = workbook.Element(Main + "fonts")?.Elements(Main + "font").ToArray() ??
      Array.Empty<XElement>();
    var fills = workbook.Element(Main + "fills")?.Elements(Main + "fill").ToArray() ??
      Array.Empty<XElement>();
    var borders = workbook.Element(Main + "borders")?.Elements(Main + "border").ToArray() ??
      Array.Empty<XElement>();
    var namedStyles = workbook.Element(Main + "cellStyleXfs")?.Elements(Main + "xf").ToArray() ??
      Array.Empty<XElement>();
    var cellXfs = workbook.Element(Main + "cellXfs")?.Elements(Main + "xf") ??
      Array.Empty<XElement>();

    var result = new List<CellStyle>();
    foreach (var xf in cellXfs)
    {
      var font = Item(fonts, ParseInt(xf.Attribute("fontId"), 0));
      var fill = Item(fills, ParseInt(xf.Attribute("fillId"), 0));
      var border = Item(borders, ParseInt(xf.Attribute("borderId"), 0));
      // Only alignment falls back to the cell style named by xfId; font, fill and border are taken
      // from the xf alone.
      var alignment = xf.Element(Main + "alignment");
      var namedStyle = Item(namedStyles, ParseInt(xf.Attribute("xfId"), 0));
      var namedAlignment = namedStyle?.Element(Main + "alignment");
      // When neither level sets a value, general and bottom are used, the SpreadsheetML defaults.
      var horizontal = AlignmentValue(alignment, namedAlignment, "horizontal") ?? "general";
      var vertical = AlignmentValue(alignment, namedAlignment, "vertical") ?? "bottom";

      // Bold, italic and underline are on whenever their element is present, because its val
      // attribute is never read; the font name and size default to Arial and 11.
      result.Add(new CellStyle(
        (string?)font?.Element(Main + "name")?.Attribute("val") ?? "Arial",
        ParseDouble(font?.Element(Main + "sz")?.Attribute("val"), 11.0),
        font?.Element(Main + "b") != null,
        font?.Element(Main + "i") != null,
        font?.Element(Main + "u") != null,
        ReadColor(font?.Element(Main + "color"), Color.Black, themeColors),
        ReadFill(fill, themeColors),
        horizontal switch
        {
          "center" => CellHorizontal.Center,
          "right" => CellHorizontal.Right,
          "left" => CellHorizontal.Left,
          _ => CellHorizontal.General
        },
        vertical switch
        {
          "top" => CellVertical.Top,
          "center" => CellVertical.Center,
          _ => CellVertical.Bottom
        },
        ParseBool(AlignmentValue(alignment, namedAlignment, "wrapText")),
        ParseBool(AlignmentValue(alignment, namedAlignment, "shrinkToFit")),
        ReadBorder(border?.Element(Main + "left")),
        ReadBorder(border?.Element(Main + "top")),
        ReadBorder(border?.Element(Main + "right")),
        ReadBorder(border?.Element(Main + "bottom"))));
    }
    return result;
  }

  /// <summary>
  /// The none and gray125 patterns give Transparent; any other pattern uses its fgColor, with
  /// Transparent when that color cannot be resolved.
  /// </summary>
  private static Color ReadFill(XElement? fill, IReadOnlyList<Color> themeColors)
  {
    var pattern = fill?.Element(Main + "patternFill");
    var type = (string?)pattern?.Attribute("patternType") ?? "none";
    return type is "none" or "gray125"
      ? Color.Transparent
      : ReadColor(pattern?.Element(Main + "fgColor"), Color.Transparent, themeColors);
  }

  /// <summary>
  /// The first source that applies wins: rgb, then indexed, then theme with tint. The rgb value is
  /// read as eight hex digits in ARGB order, so "FF0000FF" gives alpha 255 and blue 255. Only
  /// indexed values 0 to 7 map here; others fall through to theme and then to fallback.
  /// </summary>
  private static Color ReadColor(XElement? element, Color fallback,
    IReadOnlyList<Color> themeColors)
  {
    var rgb = (string?)element?.Attribute("rgb");
    if (rgb != null && uint.TryParse(rgb, NumberStyles.HexNumber,
          CultureInfo.InvariantCulture, out var argb))
      return Color.FromArgb((int)argb);

    var indexed = ParseInt(element?.Attribute("indexed"), -1);
    var indexedColors = new[]
    {
      Color.Black, Color.White, Color.Red, Color.Lime, Color.Blue, Color.Yellow,
      Color.Magenta, Color.Cyan
    };
    if (indexed >= 0 && indexed < indexedColors.Length)
      return indexedColors[indexed];

    var theme = ParseInt(element?.Attribute("theme"), -1);
    if (theme < 0 || theme >= themeColors.Count) return fallback;
    var tint = ParseDouble(element?.Attribute("tint"), 0);
    return ApplyTint(themeColors[theme], tint);
  }

  /// <summary>
  /// Returns twelve colors in theme-index order, taken from the first clrScheme in theme1.xml. A
  /// missing part or scheme gives an empty list, so every theme reference in ReadColor falls back.
  /// A sysClr entry uses lastClr and other kinds use val; "FF8000" gives R 255, G 128, B 0 at full
  /// alpha, and unreadable or missing entries become black.
  /// </summary>
  private static IReadOnlyList<Color> ReadThemeColors(ZipArchive archive)
  {
    if (archive.GetEntry("xl/theme/theme1.xml") == null) return Array.Empty<Color>();
    XNamespace drawing = "http://schemas.openxmlformats.org/drawingml/2006/main";
    var scheme = Load(archive, "xl/theme/theme1.xml")
      .Descendants(drawing + "clrScheme").FirstOrDefault();
    if (scheme == null) return Array.Empty<Color>();
    var byName = scheme.Elements().ToDictionary(item => item.Name.LocalName,
      item =>
      {
        var color = item.Elements().FirstOrDefault();
        var text = color?.Name.LocalName == "sysClr"
          ? (string?)color.Attribute("lastClr")
          : (string?)color?.Attribute("val");
        return text != null && int.TryParse(text, NumberStyles.HexNumber,
          CultureInfo.InvariantCulture, out var value)
          ? Color.FromArgb(255, (value >> 16) & 255, (value >> 8) & 255, value & 255)
          : Color.Black;
      });
    // Excel's theme-color index order uses lt1/lt2, not SpreadsheetML's palette order.
    return new[] { "lt1", "dk1", "lt2", "dk2", "accent1", "accent2", "accent3",
        "accent4", "accent5", "accent6", "hlink", "folHlink" }
      .Select(name => byName.TryGetValue(name, out var value) ? value : Color.Black)
      .ToArray();
  }

  /// <summary>
  /// Converts the color to HSL, changes only lightness, and converts back while keeping alpha. A
  /// negative tint scales lightness down, so 0.8 with tint -0.25 becomes 0.6. A positive tint moves
  /// lightness toward 1, so 0.5 with tint 0.4 becomes 0.5 + 0.5 × 0.4 = 0.7.
  /// </summary>
  private static Color ApplyTint(Color color, double tint)
  {
    // Gives one channel from the p and q bounds; z is the hue shifted by a third for that channel
    // and wrapped into 0..1.
    double Hue(double x, double y, double z)
    {
      if (z < 0) z += 1;
      if (z > 1) z -= 1;
      if (z < 1 / 6.0) return x + (y - x) * 6 * z;
      if (z < 0.5) return y;
      if (z < 2 / 3.0) return x + (y - x) * (2 / 3.0 - z) * 6;
      return x;
    }
    var red = color.R / 255.0;
    var green = color.G / 255.0;
    var blue = color.B / 255.0;
    var max = Math.Max(red, Math.Max(green, blue));
    var min = Math.Min(red, Math.Min(green, blue));
    var hue = 0.0;
    var saturation = 0.0;
    var lightness = (max + min) / 2.0;
    // Grays have max equal to min, keep hue and saturation at 0, and take the shortcut at the
    // saturation check below.
    if (max != min)
    {
      var delta = max - min;
      saturation = lightness > 0.5 ? delta / (2 - max - min) : delta / (max + min);
      // Hue is measured in sixths of the circle from the largest channel and then divided by 6 to
      // fall in 0..1; adding 6 keeps red-dominant hues from going negative.
      hue = max == red ? (green - blue) / delta + (green < blue ? 6 : 0) :
        max == green ? (blue - red) / delta + 2 : (red - green) / delta + 4;
      hue /= 6.0;
    }
    lightness = tint < 0 ? lightness * (1 + tint) : lightness + (1 - lightness) * tint;
    if (saturation == 0) red = green = blue = lightness;
    else
    {
      var q = lightness < 0.5 ? lightness * (1 + saturation) :
        lightness + saturation - lightness * saturation;
      var p = 2 * lightness - q;
      red = Hue(p, q, hue + 1 / 3.0);
      green = Hue(p, q, hue);
      blue = Hue(p, q, hue - 1 / 3.0);
    }
    // Rounding can leave a channel slightly outside 0..255, so each one is clamped before
    // Color.FromArgb, which rejects such values.
    return Color.FromArgb(color.A, Math.Clamp((int)Math.Round(red * 255), 0, 255),
      Math.Clamp((int)Math.Round(green * 255), 0, 255),
      Math.Clamp((int)Math.Round(blue * 255), 0, 255));
  }

  /// <summary>
  /// Heavier border styles give larger widths; a missing side or an unrecognized style gives 0, the
  /// same as no border.
  /// </summary>
  private static double ReadBorder(XElement? side)
  {
    var style = (string?)side?.Attribute("style") ?? "";
    return style switch
    {
      "hair" => 0.18,
      "thin" or "dotted" or "dashed" or "dashDot" or "dashDotDot" => 0.35,
      "medium" or "mediumDashed" or "mediumDashDot" or "mediumDashDotDot" or "slantDashDot" => 0.70,
      "double" or "thick" => 1.05,
      _ => 0.0
    };
  }

  /// <summary>
  /// A missing part throws InvalidDataException, which TryCreate's catch turns into null.
  /// XDocument.Load reads the whole part before the stream is disposed.
  /// </summary>
  private static XDocument Load(ZipArchive archive, string path)
  {
    using var stream = archive.GetEntry(path)?.Open() ?? throw new InvalidDataException(
      "Missing " + path);
    return XDocument.Load(stream);
  }

  /// <summary>
  /// Negative or out-of-range ids give null instead of throwing, so bad references fall back to
  /// defaults.
  /// </summary>
  private static XElement? Item(XElement[] values, int index)
    => index >= 0 && index < values.Length ? values[index] : null;

  private static int ParseInt(XAttribute? value, int fallback)
    => int.TryParse((string?)value, out var result) ? result : fallback;

  /// <summary>
  /// The invariant culture makes a value such as sz="10.5" parse the same under any locale.
  /// </summary>
  private static double ParseDouble(XAttribute? value, double fallback)
    => double.TryParse((string?)value, NumberStyles.Float,
      CultureInfo.InvariantCulture, out var result) ? result : fallback;

  private static bool ParseBool(XAttribute? value)
    => (string?)value is "1" or "true";

  private static bool ParseBool(string? value) => value is "1" or "true";

  /// <summary>
  /// The direct value wins for each attribute separately, so the inherited alignment still supplies
  /// attributes the direct one leaves out.
  /// </summary>
  private static string? AlignmentValue(XElement? direct, XElement? inherited, string name)
    => (string?)direct?.Attribute(name) ?? (string?)inherited?.Attribute(name);

  /// <summary>
  /// Letters form a base-26 column where subtracting 64 maps "A" to 1, so "AB12" gives column 1 ×
  /// 26 + 2 = 28 and row 12. Lowercase is uppercased first. With no letters the column stays 0 and
  /// the address fails; checked makes an overly long letter run throw instead of wrapping.
  /// </summary>
  private static bool TryAddress(string address, out int row, out int column)
  {
    column = 0;
    var index = 0;
    while (index < address.Length && char.IsLetter(address[index]))
      column = checked(column * 26 + char.ToUpperInvariant(address[index++]) - 64);
    return int.TryParse(address.AsSpan(index), out row) && column > 0;
  }

  /// <summary>
  /// Dollar signs are stripped and the corners reordered, so "$C$5:A2" becomes rows 2 to 5 and
  /// columns 1 to 3. A single address gives a one-cell range, and a bad half makes the whole
  /// reference null.
  /// </summary>
  private static CellRange? ParseRange(string reference)
  {
    var parts = reference.Replace("$", "").Split(':', 2);
    if (!TryAddress(parts[0], out var firstRow, out var firstColumn)) return null;
    if (parts.Length == 1) return new CellRange(firstRow, firstColumn, firstRow, firstColumn);
    if (!TryAddress(parts[1], out var lastRow, out var lastColumn)) return null;
    return new CellRange(Math.Min(firstRow, lastRow), Math.Min(firstColumn, lastColumn),
      Math.Max(firstRow, lastRow), Math.Max(firstColumn, lastColumn));
  }

  /// <summary>
  /// Bounds are inclusive on both axes, in the same 1-based coordinates as the style map.
  /// </summary>
  private sealed record CellRange(int Top, int Left, int Bottom, int Right)
  {
    public bool Contains(int row, int column)
      => row >= Top && row <= Bottom && column >= Left && column <= Right;
  }
}
