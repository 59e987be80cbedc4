#nullable enable
using System;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace ExcelWorksForRhino;

/// <summary>
/// Reads Excel workbooks through the running Excel app.
/// </summary>
public sealed partial class ExcelComReader {
}

/// <summary>
/// Late-bound wrappers around <c>oleaut32!GetActiveObject</c> and
/// <c>ole32!CLSIDFromProgID</c> so we can find an already-running Excel
/// instance and drive its COM automation surface without the Office interop
/// assembly.
/// </summary>
internal static class RunningComObject {
    /// <summary>
    /// PreserveSig is false, so a failing HRESULT, such as an unregistered ProgID, surfaces as a
    /// thrown exception instead of a return code.
    /// </summary>
    [DllImport("ole32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void CLSIDFromProgID(string progId, out Guid clsid);

    /// <summary>
    /// The returned object is marshalled as IUnknown, so callers reach Excel's members only through
    /// late binding.
    /// </summary>
    [DllImport("oleaut32.dll", PreserveSig = false)]
    private static extern void GetActiveObject(ref Guid clsid, nint reserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object activeObject);

    /// <summary>
    /// Returns the running COM server for <paramref name="progId"/>, or
    /// throws the underlying <see cref="COMException"/> if no instance is
    /// running.
    /// </summary>
    public static object Get(string progId) {
        // Filled by CLSIDFromProgID; if that throws, GetActiveObject is never reached.
        Guid clsid;

        // https://learn.microsoft.com/en-us/windows/win32/api/combaseapi/nf-combaseapi-clsidfromprogid
        CLSIDFromProgID(progId, out clsid);

        // Set only when an instance is registered as running; otherwise GetActiveObject throws and
        // no object is returned.
        object activeObject;

        // https://learn.microsoft.com/en-us/windows/win32/api/oleauto/nf-oleauto-getactiveobject
        GetActiveObject(ref clsid, nint.Zero, out activeObject);

        return activeObject;
    }
}

/// <summary>
/// One cell in a sheet's grid: its position, display text, style and
/// merge span.
/// </summary>
public sealed record ExcelCell(
    int Row,
    int Column,
    string DisplayText,
    CellStyle Style,
    int MergeRows = 1,
    int MergeColumns = 1,
    bool IsMergeAnchor = true);
