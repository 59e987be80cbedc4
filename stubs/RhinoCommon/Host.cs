// Stand-in for the Rhino host (a CAD system that is not available here): the plug-in and command
// base classes, loading a plug-in, running a command, panels, the main window, the command line's
// point prompt (read from the console) and RhinoCore, which starts all of it in-process.
using System.Reflection;
using Eto.Forms;
using Command = Rhino.Commands.Command;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.PlugIns;

namespace Rhino
{
    public static class RhinoApp
    {
        internal static readonly List<PlugIn> LoadedPlugIns = [];
        internal static readonly List<Command> LoadedCommands = [];

        /// <summary>Runs a loaded command by its English name (a leading '_' or '-' is ignored).</summary>
        public static bool RunScript(string script, bool echo)
        {
            var name = script.Trim().TrimStart('_', '-', '!', ' ');
            var command = LoadedCommands.FirstOrDefault(item => string.Equals(item.EnglishName, name, StringComparison.OrdinalIgnoreCase));
            if (command is null)
            {
                Console.WriteLine($"Unknown command: {name}");
                return false;
            }
            if (echo)
                Console.WriteLine($"Command: {command.EnglishName}");
            return command.Run(RhinoDoc.ActiveDoc, RunMode.Interactive) == Result.Success;
        }
    }
}

namespace Rhino.Commands
{
    public enum Result { Success }

    public enum RunMode { Interactive }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success }

    public enum LoadPlugInResult { Success, SuccessAlreadyLoaded, ErrorUnknown }

    public abstract class PlugIn
    {
        /// <summary>
        /// Loads the assembly at <paramref name="path"/>, creates its plug-in class, runs OnLoad and
        /// creates the assembly's commands.
        /// </summary>
        public static LoadPlugInResult LoadPlugIn(string path, out Guid plugInId)
        {
            var assembly = Assembly.LoadFrom(path);
            var type = assembly.GetTypes().Single(item => typeof(PlugIn).IsAssignableFrom(item) && !item.IsAbstract);
            plugInId = type.GUID;
            if (RhinoApp.LoadedPlugIns.Any(item => item.GetType() == type))
                return LoadPlugInResult.SuccessAlreadyLoaded;
            var plugIn = (PlugIn)Activator.CreateInstance(type)!;
            var message = "";
            if (plugIn.OnLoad(ref message) != LoadReturnCode.Success)
            {
                Console.WriteLine($"Unable to load {path}: {message}");
                return LoadPlugInResult.ErrorUnknown;
            }
            RhinoApp.LoadedPlugIns.Add(plugIn);
            RhinoApp.LoadedCommands.AddRange(assembly.GetTypes()
                .Where(item => typeof(Command).IsAssignableFrom(item) && !item.IsAbstract)
                .Select(item => (Command)Activator.CreateInstance(item)!));
            return LoadPlugInResult.Success;
        }

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown() { }

        internal void Shutdown() => OnShutdown();
    }
}

namespace Rhino.UI
{
    public static class RhinoEtoApp
    {
        public static Window MainWindow { get; internal set; } = null!;
    }

    public static class Panels
    {
        private static readonly Dictionary<Guid, (Type Type, string Caption)> Registered = [];
        private static readonly Dictionary<Guid, object> Open = [];

        public static void RegisterPanel(PlugIns.PlugIn plugin, Type panelType, string caption, System.Drawing.Icon? icon)
            => Registered[panelType.GUID] = (panelType, caption);

        /// <summary>Creates the registered panel the first time it is opened, then shows it.</summary>
        public static void OpenPanel(Guid panelId)
        {
            if (!Registered.TryGetValue(panelId, out var panel))
                throw new InvalidOperationException($"No panel is registered as {panelId}.");
            if (!Open.ContainsKey(panelId))
                Open[panelId] = Activator.CreateInstance(panel.Type)!;
            Console.WriteLine($"Panel: {panel.Caption}");
        }

        /// <summary>The open panel, or null when it has not been opened.</summary>
        public static object? GetPanel(Guid panelId) => Open.GetValueOrDefault(panelId);

        internal static void Reset()
        {
            Registered.Clear();
            Open.Clear();
        }
    }
}

namespace Rhino.Input
{
    public enum GetResult { Cancel, Point }
}

namespace Rhino.Input.Custom
{
    /// <summary>Rhino's point prompt: reads a typed point "x,y,z" (or "x,y") from the console.</summary>
    public class GetPoint : IDisposable
    {
        private string _prompt = "Select point";
        private Point3d _point;

        public void SetCommandPrompt(string prompt) => _prompt = prompt;

        /// <summary>An empty line or the end of input cancels; a line that is no point asks again.</summary>
        public GetResult Get()
        {
            while (true)
            {
                Console.WriteLine(_prompt + ":");
                var line = Console.ReadLine();
                if (string.IsNullOrWhiteSpace(line))
                    return GetResult.Cancel;
                var parts = line.Split(',');
                var values = parts.Select(part => double.TryParse(part, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : double.NaN).ToArray();
                if (values.Length is 2 or 3 && !values.Any(double.IsNaN))
                {
                    _point = new Point3d(values[0], values[1], values.Length == 3 ? values[2] : 0);
                    return GetResult.Point;
                }
                Console.WriteLine("Unknown command: " + line);
            }
        }

        public Point3d Point() => _point;

        public void Dispose() { }
    }
}

namespace Rhino.Runtime.InProcess
{
    /// <summary>
    /// Starts the host in this process, as Rhino.Inside does: the headless Eto platform and its
    /// Application, the main window and a new active document. Dispose shuts the loaded plug-ins down.
    /// </summary>
    public sealed class RhinoCore : IDisposable
    {
        public RhinoCore()
        {
            if (Eto.Platform.Instance is not UI.HeadlessPlatform)
            {
                var platform = new UI.HeadlessPlatform();
                Eto.Platform.Initialize(platform);
                _ = new Application(platform);
            }
            UI.RhinoEtoApp.MainWindow = new Form { Title = "Rhino" };
            RhinoDoc.Create(null);
        }

        public void Dispose()
        {
            foreach (var plugIn in RhinoApp.LoadedPlugIns)
                plugIn.Shutdown();
            RhinoApp.LoadedPlugIns.Clear();
            RhinoApp.LoadedCommands.Clear();
            UI.Panels.Reset();
            RhinoDoc.ActiveDoc?.Dispose();
        }
    }
}
