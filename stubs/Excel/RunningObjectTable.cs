// Stand-in for Windows' running-object table, where a running Excel registers itself. CoreCLR on
// Linux cannot marshal what ole32/oleaut32 would return, so ExcelComReader's RunningComObject.Get
// is redirected (with a Harmony prefix) to the object registered here, and throws COMException
// MK_E_UNAVAILABLE, as GetActiveObject does, for a ProgID with nothing registered.
using System.Runtime.InteropServices;
using HarmonyLib;

namespace Excel;

public static class RunningObjectTable
{
    private const int MkEUnavailable = unchecked((int)0x800401E3);
    private static readonly Dictionary<string, object> Registered = new(StringComparer.OrdinalIgnoreCase);
    private static Harmony? _harmony;

    public static void Register(string progId, object server)
    {
        lock (Registered)
        {
            Registered[progId] = server;
            Redirect();
        }
    }

    public static void Revoke(string progId)
    {
        lock (Registered)
        {
            Registered.Remove(progId);
            Redirect();
        }
    }

    private static void Redirect()
    {
        if (_harmony is not null)
            return;
        var get = AccessTools.Method(AccessTools.TypeByName("ExcelWorksForRhino.RunningComObject"), "Get")
            ?? throw new InvalidOperationException("ExcelWorksForRhino.RunningComObject.Get is not loaded.");
        _harmony = new Harmony("ExcelWorksForRhino.Stubs.Excel");
        _harmony.Patch(get, prefix: new HarmonyMethod(typeof(RunningObjectTable), nameof(GetActiveObject)));
    }

    private static bool GetActiveObject(string progId, ref object __result)
    {
        lock (Registered)
            __result = Registered.TryGetValue(progId, out var server)
                ? server
                : throw new COMException($"No running object is registered for {progId}.", MkEUnavailable);
        return false;
    }
}
