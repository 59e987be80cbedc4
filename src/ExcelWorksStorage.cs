/*
 * Builds an "ExcelWorks" folder path inside the user's application data folder.
 */
namespace ExcelWorksForRhino;

internal static class ExcelWorksStorage
{
    public static string RootFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ExcelWorks");
}
