// Stand-in for the part of Rhino's RhinoCommon that only a running Rhino provides: the application,
// the document, commands and loading a plug-in. Geometry and 3dm files come from Rhino3dm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino
{
    public static class RhinoApp
    {
        public static void WriteLine(string message) => Console.WriteLine(message);

        public static void WriteLine(string format, object arg0) => Console.WriteLine(format, arg0);

        /// <summary>
        /// Does nothing in this stub, unlike Rhino, where it lets pending window messages be
        /// processed.
        /// </summary>
        public static void Wait()
        {
        }

        // Runs one command line on the active document; false, running nothing, for an unknown
        // command or a running command without Style.ScriptRunner.
        public static bool RunScript(string script, bool echo)
        {
            var style = Command.Running?.GetType().GetCustomAttribute<CommandStyleAttribute>()?.Styles;
            if (Command.Running != null && style != Style.ScriptRunner)
                return false;

            var objects = RhinoDoc.ActiveDoc.Objects;
            var words = script.Trim().Split(' ', 2);
            var argument = words.Length > 1 ? words[1] : "";
            var command = Command.Loaded.FirstOrDefault(c => c.EnglishName == words[0] || c.LocalName == words[0]);
            // The echo argument is ignored here, unlike Rhino, where it controls echoing to the
            // command line. Only _-Export, _-Import, _Move and loaded plug-in commands are
            // recognised, not Rhino's other built-in commands.
            if (words[0] == "_-Export")
                Command.LastCommandResult = objects.Export(argument.Split('"')[1]);
            else if (words[0] == "_-Import")
                Command.LastCommandResult = objects.Import(argument.Split('"')[1]);
            else if (words[0] == "_Move")
                Command.LastCommandResult = objects.Move(argument.TrimStart('w'));
            else if (command != null)
                Command.LastCommandResult = command.Run(RhinoDoc.ActiveDoc);
            else
                return false;
            return true;
        }
    }

    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; set; } = new RhinoDoc();

        public ObjectTable Objects { get; } = new ObjectTable();

        public ViewTable Views { get; } = new ViewTable();
    }

    public static class ApplicationSettings
    {
        public static class ModelAidSettings
        {
            public static bool Ortho { get; set; }
        }
    }
}

namespace Rhino.DocObjects
{
    public class RhinoObject
    {
        public Guid Id { get; } = Guid.NewGuid();

        public GeometryBase Geometry { get; internal set; }
    }

    public class ViewTable
    {
        /// <summary>
        /// Does nothing in this stub, unlike Rhino, which redraws the views.
        /// </summary>
        public void Redraw()
        {
        }
    }

    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly List<RhinoObject> objects = new List<RhinoObject>();
        readonly HashSet<Guid> selected = new HashSet<Guid>();

        IEnumerable<RhinoObject> Selected => objects.Where(o => selected.Contains(o.Id));

        public Guid Add(GeometryBase geometry)
        {
            var obj = new RhinoObject { Geometry = geometry };
            objects.Add(obj);
            return obj.Id;
        }

        public void UnselectAll() => selected.Clear();

        public void Select(IEnumerable<Guid> ids) => selected.UnionWith(ids);

        /// <summary>
        /// The quiet flag is ignored in this stub; in Rhino it controls whether a message appears
        /// when an object cannot be deleted.
        /// </summary>
        public bool Delete(Guid id, bool quiet) => objects.RemoveAll(o => o.Id == id) > 0;

        public IEnumerator<RhinoObject> GetEnumerator() => objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal Result Export(string path)
        {
            if (!Selected.Any())
                return Result.Nothing;
            var file = new File3dm();
            foreach (var obj in Selected)
                file.Objects.Add(obj.Geometry, null);
            return file.Write(path, 0) ? Result.Success : Result.Failure;
        }

        internal Result Import(string path)
        {
            var file = File.Exists(path) ? File3dm.Read(path) : null;
            if (file == null)
                return Result.Failure;
            foreach (var item in file.Objects)
                selected.Add(Add(item.Geometry.Duplicate()));
            return Result.Success;
        }

        // Moves the selection from the base point to the typed point; an empty line cancels.
        // Ortho keeps only the larger of the X and Y components.
        internal Result Move(string basePoint)
        {
            Console.Write("移动到的点：");
            var line = Console.ReadLine();
            if (string.IsNullOrWhiteSpace(line))
                return Result.Cancel;
            var from = ParsePoint(basePoint);
            var to = ParsePoint(line);
            if (from == null || to == null)
                return Result.Failure;

            var move = to.Value - from.Value;
            if (ApplicationSettings.ModelAidSettings.Ortho)
                move = Math.Abs(move.X) >= Math.Abs(move.Y) ? new Vector3d(move.X, 0, 0) : new Vector3d(0, move.Y, 0);
            foreach (var obj in Selected)
                obj.Geometry.Translate(move);
            return Result.Success;
        }

        static Point3d? ParsePoint(string text)
        {
            var values = text.Split(',')
                .Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN)
                .ToArray();
            if (values.Length != 3 || values.Any(double.IsNaN))
                return null;
            return new Point3d(values[0], values[1], values[2]);
        }
    }
}

namespace Rhino.Commands
{
    public enum Result
    {
        Success,
        Cancel,
        Nothing,
        Failure
    }

    public enum RunMode
    {
        /// <summary>
        /// Only Interactive exists here, and every command gets it; Rhino also has Scripted.
        /// </summary>
        Interactive
    }

    public enum Style
    {
        ScriptRunner
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandStyleAttribute : Attribute
    {
        public CommandStyleAttribute(Style styles)
        {
            Styles = styles;
        }

        public Style Styles { get; }
    }

    public abstract class Command
    {
        internal static readonly List<Command> Loaded = new List<Command>();

        internal static Command Running { get; private set; }

        public static Result LastCommandResult { get; internal set; }

        public abstract string EnglishName { get; }

        public virtual string LocalName => EnglishName;

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc)
        {
            var caller = Running;
            Running = this;
            try
            {
                return RunCommand(doc, RunMode.Interactive);
            }
            finally
            {
                Running = caller;
            }
        }
    }
}

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime
    {
        WhenNeeded,
        AtStartup
    }

    public enum LoadReturnCode
    {
        Success,
        ErrorNoDialog
    }

    public abstract class PlugIn
    {
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        // Loads a .rhp as Rhino does: creates its plug-in and its commands, then calls OnLoad.
        public static LoadReturnCode Load(string path)
        {
            var types = Assembly.LoadFrom(path).GetTypes().Where(t => !t.IsAbstract).ToList();
            var plugIn = (PlugIn)Activator.CreateInstance(types.First(t => t.IsSubclassOf(typeof(PlugIn))));
            foreach (var type in types.Where(t => t.IsSubclassOf(typeof(Command))))
                Command.Loaded.Add((Command)Activator.CreateInstance(type));
            var errorMessage = "";
            return plugIn.OnLoad(ref errorMessage);
        }
    }
}
