/*
 * Builds block names by joining file, sheet and address, with each character other than a letter,
 * digit, hyphen or underscore turned into an underscore.
 */
namespace ExcelWorksForRhino;

internal static class LinkNaming
{
    public static string MakeBlockName(string file, string sheet, string address)
        => $"EW_{San(file)}_{San(sheet)}_{San(address.Replace("$", ""))}";

    internal static string San(string s)
        => string.Concat(s.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_'));
}
