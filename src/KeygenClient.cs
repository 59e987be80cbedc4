using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace ExcelWorksForRhino
{
    /// <summary>
    /// LicenseId is nullable; callers must handle null, likely on failure.
    /// </summary>
    internal sealed record KeygenValidationResult(bool Success, string Message, string? LicenseId);

    /// <summary>
    /// MachineId is nullable; callers must check before using it.
    /// </summary>
    internal sealed record KeygenActivationResult(bool Success, string Message, string? MachineId);
}
