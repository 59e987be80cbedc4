// Stand-in for the Eto platform that Rhino supplies (no Eto platform package is available here):
// every Eto handler is a property bag, so controls keep what is set on them and run headless.
// Message boxes write to the console and read a Yes/No answer from it; a modal dialog raises
// ModalShown, where a test plays the user's hand.
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using Eto;
using Eto.Forms;

namespace Rhino.UI;

public sealed class HeadlessPlatform : Platform
{
    public HeadlessPlatform()
    {
        foreach (var type in typeof(Application).Assembly.GetTypes())
        {
            var handler = type.GetCustomAttribute<HandlerAttribute>(false)?.Type;
            if (handler is { IsInterface: true, ContainsGenericParameters: false })
                Add(handler, () => HeadlessHandler.Create(handler));
        }
    }

    public override string ID => "Headless";

    /// <summary>Raised when a dialog is shown modally; with no handler it closes with its default result.</summary>
    public static event Action<Dialog>? ModalShown;

    internal static void RaiseModalShown(Dialog dialog) => ModalShown?.Invoke(dialog);
}

public class HeadlessHandler : DispatchProxy
{
    private readonly ConcurrentDictionary<string, object?> _values = new();
    private readonly List<int> _selection = [];
    private Type _type = null!;

    internal static object Create(Type type)
    {
        var proxy = DispatchProxy.Create(type, typeof(HeadlessHandler));
        ((HeadlessHandler)proxy)._type = type;
        return proxy;
    }

    private Widget? Widget => _values.GetValueOrDefault(nameof(Widget)) as Widget;
    private bool IsWindow => typeof(Window.IHandler).IsAssignableFrom(_type);

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        args ??= [];
        var name = method!.Name;
        switch (name)
        {
            // Both run the action at once on the calling thread and return after it; Eto's
            // AsyncInvoke queues the action to the UI thread and returns without waiting.
            case "Invoke" or "AsyncInvoke" when args is [Action action]:
                action();
                return null;
            case "Show":
                _values["Visible"] = true;
                return null;
            case "Close":
                _values["Visible"] = false;
                Raise("OnClosed");
                return null;
            case "ShowModal":
                _values["Visible"] = true;
                HeadlessPlatform.RaiseModalShown((Dialog)Widget!);
                if (Equals(_values["Visible"], true))
                    ((Dialog)Widget!).Close();
                return null;
            case "ShowDialog" when typeof(MessageBox.IHandler).IsAssignableFrom(_type):
                return ShowMessage();
            case "SelectRow":
                lock (_selection)
                    if (!_selection.Contains((int)args[0]!))
                        _selection.Add((int)args[0]!);
                Raise("OnSelectionChanged");
                return null;
            case "get_SelectedRows":
                lock (_selection)
                    return _selection.ToArray();
            case "get_SelectedItems":
                var items = (_values.GetValueOrDefault("DataStore") as IEnumerable)?.Cast<object>().ToArray() ?? [];
                lock (_selection)
                    return _selection.Where(row => row < items.Length).Select(row => items[row]).ToArray();
            case "set_DataStore":
                lock (_selection)
                    _selection.Clear();
                break;
        }

        if (name.StartsWith("set_") && args.Length == 1)
        {
            _values[name[4..]] = args[0];
            return null;
        }
        if (name.StartsWith("get_") && args.Length == 0 && _values.TryGetValue(name[4..], out var value))
            return value;
        if (name is "get_Enabled" or "get_Visible")
            return name == "get_Enabled" || !IsWindow;
        // A getter that was never set gives the type's default: null, zero, false or an empty
        // sequence. It does not give the starting values that a real Eto platform control reports.
        return DefaultOf(method.ReturnType);
    }

    private DialogResult ShowMessage()
    {
        var buttons = (MessageBoxButtons)(_values.GetValueOrDefault("Buttons") ?? MessageBoxButtons.OK);
        Console.WriteLine($"[{_values.GetValueOrDefault("Caption")}] {_values.GetValueOrDefault("Text")}");
        if (buttons == MessageBoxButtons.OK)
            return DialogResult.Ok;
        Console.WriteLine("(y/n)");
        var answer = Console.ReadLine()?.Trim().ToLowerInvariant();
        // Every button set other than OK gets Yes or No, so an OK/Cancel box returns Yes or No
        // here, where Eto would return Ok or Cancel.
        return answer is "y" or "yes" ? DialogResult.Yes : DialogResult.No;
    }

    private void Raise(string protectedMethod)
        => Widget?.GetType().GetMethod(protectedMethod, BindingFlags.Instance | BindingFlags.NonPublic, [typeof(EventArgs)])
            ?.Invoke(Widget, [EventArgs.Empty]);

    private static object? DefaultOf(Type type)
    {
        if (type == typeof(void))
            return null;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            return Array.CreateInstance(type.GetGenericArguments()[0], 0);
        return type.IsValueType ? Activator.CreateInstance(type) : null;
    }
}
