// Stand-in of RhinoCommon (Rhino's API), which no registry serves: the host's document, command
// line, prompts and plug-in loading. Prompts print to standard output and take their answers from
// the script, then from standard input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public class RhinoDoc
    {
        RhinoDoc()
        {
            Layers.Add(new Layer { Name = "Default" });
        }

        public static RhinoDoc ActiveDoc { get; private set; }
        public LayerTable Layers { get; } = new LayerTable();
        public ObjectTable Objects { get; } = new ObjectTable();
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;

        /// <summary>A new document, in millimetres with the current layer "Default"; it becomes ActiveDoc.</summary>
        public static RhinoDoc Create(string modelTemplateFileName)
        {
            // The template file name is ignored, so every document starts with the same single
            // "Default" layer, whereas Rhino builds the new document from the named template.
            return ActiveDoc = new RhinoDoc();
        }
    }

    public static class RhinoApp
    {
        static readonly Queue<string> answers = new Queue<string>();

        /// <summary>
        /// Fixed at 8.0 in this stub, while Rhino reports the version of the running build.
        /// </summary>
        public static Version Version => new Version(8, 0);

        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Runs the commands named in the script (English name, case-insensitive, an optional leading
        /// '_'); the tokens after a command answer its prompts. False when a name is no command.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            var ran = true;
            answers.Clear();
            Enqueue(script);
            while (answers.Count > 0)
            {
                var name = answers.Dequeue().TrimStart('_');
                if (!Command.Registered.TryGetValue(name, out var command))
                {
                    WriteLine("Unknown command: " + name);
                    ran = false;
                    continue;
                }
                if (echo)
                {
                    WriteLine("Command: " + command.EnglishName);
                }
                command.Run(RhinoDoc.ActiveDoc);
            }
            return ran;
        }

        /// <summary>The script's next token, else the next line of standard input ("" for an empty one); null at its end.</summary>
        internal static string Answer()
        {
            while (answers.Count == 0)
            {
                var line = Console.In.ReadLine();
                if (line == null || line.Trim() == "")
                {
                    return line?.Trim();
                }
                Enqueue(line);
            }
            return answers.Dequeue();
        }

        static void Enqueue(string text)
        {
            foreach (var token in text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                answers.Enqueue(token);
            }
        }
    }
}

namespace Rhino.Commands
{
    public enum Result
    {
        Success = 0,
        Cancel = 1,
        Nothing = 2,
        Failure = 3
    }

    public enum RunMode
    {
        Interactive = 0,
        Scripted = 1
    }

    public abstract class Command
    {
        internal static readonly Dictionary<string, Command> Registered = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        public abstract string EnglishName { get; }

        /// <summary>The result of the last command run at the command line.</summary>
        public static Result LastCommandResult { get; private set; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>Like Rhino, reports an exception that leaves the command instead of ending the host.</summary>
        internal void Run(RhinoDoc doc)
        {
            try
            {
                LastCommandResult = RunCommand(doc, RunMode.Interactive);
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine(EnglishName + " failed: " + e);
                LastCommandResult = Result.Failure;
            }
        }
    }
}

namespace Rhino.PlugIns
{
    public abstract class PlugIn
    {
        readonly List<Command> commands = new List<Command>();

        /// <summary>Registers one instance of each public, non-abstract command class in the plug-in's assembly, as Rhino does on loading.</summary>
        protected PlugIn()
        {
            foreach (var type in GetType().Assembly.GetExportedTypes().Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract))
            {
                var command = (Command)Activator.CreateInstance(type);
                commands.Add(command);
                Command.Registered[command.EnglishName] = command;
            }
        }

        public Command[] GetCommands()
        {
            return commands.ToArray();
        }
    }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType
    {
        None = 0,
        Curve = 4,
        Surface = 8
    }

    public enum ObjectColorSource
    {
        ColorFromLayer = 0,
        ColorFromObject = 1
    }

    public enum TextHorizontalAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2
    }

    public enum TextVerticalAlignment
    {
        Top = 0,
        Middle = 3,
        Bottom = 5
    }

    public class ObjectAttributes
    {
        public int LayerIndex { get; set; }
        public string Name { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; }
    }

    public class Layer
    {
        public string Name { get; set; }
        public int Index { get; internal set; }
    }

    public class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
    }

    public class Font
    {
        public string QuartetName { get; private set; }

        /// <summary>
        /// The bold and italic flags are ignored and only the quartet name is kept, unlike Rhino,
        /// whose font carries the requested weight and style.
        /// </summary>
        public static Font FromQuartetProperties(string quartetName, bool bold, bool italic)
        {
            return new Font { QuartetName = quartetName };
        }
    }

    /// <summary>A picked object; it hands out a copy made at selection, as Rhino's document geometry is read-only.</summary>
    public class ObjRef
    {
        readonly GeometryBase geometry;
        ComponentIndex component;

        internal ObjRef(RhinoObject rhinoObject)
        {
            geometry = rhinoObject.Geometry.Duplicate();
        }

        public void SetSelectionComponent(ComponentIndex componentIndex)
        {
            component = componentIndex;
        }

        public Rhino.Geometry.Brep Brep()
        {
            return geometry as Rhino.Geometry.Brep;
        }

        /// <summary>The face that SetSelectionComponent set, else null.</summary>
        public BrepFace Face()
        {
            return component.ComponentIndexType == ComponentIndexType.BrepFace ? Brep()?.Faces[component.Index] : null;
        }

        public Rhino.Geometry.Surface Surface()
        {
            return Face();
        }

        public Rhino.Geometry.Curve Curve()
        {
            return geometry as Rhino.Geometry.Curve;
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class LayerTable
    {
        readonly List<Layer> layers = new List<Layer>();

        /// <summary>
        /// Always 0 in this stub, so the first layer added, "Default", stays current, whereas in
        /// Rhino the index follows whichever layer is made current.
        /// </summary>
        public int CurrentLayerIndex { get; } = 0;

        public Layer this[int index] => layers[index];

        public Layer FindName(string layerName, int startIndex = 0)
        {
            return layers.Skip(startIndex).FirstOrDefault(l => l.Name.Equals(layerName, StringComparison.OrdinalIgnoreCase));
        }

        public int Add(Layer layer)
        {
            layer.Index = layers.Count;
            layers.Add(layer);
            return layer.Index;
        }
    }

    /// <summary>Holds a copy of each added geometry, in the order added.</summary>
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly List<RhinoObject> objects = new List<RhinoObject>();

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            var rhinoObject = new RhinoObject(geometry.Duplicate(), attributes);
            objects.Add(rhinoObject);
            return rhinoObject.Id;
        }

        public Guid AddPoint(Point3d point)
        {
            return Add(new Geometry.Point(point), new ObjectAttributes());
        }

        public Guid AddCircle(Circle circle)
        {
            return Add(new ArcCurve(circle), new ObjectAttributes());
        }

        public IEnumerator<RhinoObject> GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Rhino.Input
{
    public enum GetResult
    {
        NoResult = 0,
        Cancel = 1,
        Nothing = 2,
        Option = 3,
        Object = 12
    }
}

namespace Rhino.Input.Custom
{
    public class OptionToggle
    {
        internal readonly string Off, On;

        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            Off = offValue;
            On = onValue;
        }

        public bool CurrentValue { get; set; }
    }

    /// <summary>
    /// A prompt takes an option (Name=Value, or Name to toggle it), the name of a document object of
    /// the filter's kind, Enter or an empty line, or Cancel (also the end of input).
    /// </summary>
    public class GetObject
    {
        readonly List<(string Name, OptionToggle Toggle)> options = new List<(string, OptionToggle)>();
        readonly List<ObjRef> objects = new List<ObjRef>();
        string prompt = "";
        GetResult result;

        public ObjectType GeometryFilter { get; set; }

        public void SetCommandPrompt(string prompt)
        {
            this.prompt = prompt;
        }

        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue)
        {
            options.Add((englishName, toggleValue));
            return options.Count;
        }

        public GetResult Get()
        {
            return result = Ask(false);
        }

        /// <summary>Collects objects until Enter: Object with one or more, Nothing with none.</summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            return result = Ask(true);
        }

        public ObjRef Object(int index)
        {
            return objects[index];
        }

        public ObjRef[] Objects()
        {
            return objects.ToArray();
        }

        public Result CommandResult()
        {
            return result == GetResult.Cancel ? Result.Cancel : result == GetResult.Nothing ? Result.Nothing : Result.Success;
        }

        GetResult Ask(bool multiple)
        {
            var ignoreCase = StringComparison.OrdinalIgnoreCase;
            objects.Clear();
            while (true)
            {
                var shown = options.Select(o => o.Name + "=" + (o.Toggle.CurrentValue ? o.Toggle.On : o.Toggle.Off));
                RhinoApp.WriteLine(prompt + (options.Count > 0 ? " ( " + string.Join(" ", shown) + " )" : "") + ":");
                var answer = RhinoApp.Answer();
                if (answer == null || answer.Equals("Cancel", ignoreCase))
                {
                    return GetResult.Cancel;
                }
                if (answer == "" || answer.Equals("Enter", ignoreCase))
                {
                    return objects.Count > 0 ? GetResult.Object : GetResult.Nothing;
                }
                var parts = answer.Split('=');
                var toggle = options.FirstOrDefault(o => o.Name.Equals(parts[0], ignoreCase)).Toggle;
                if (toggle != null && (parts.Length == 1 || parts[1].Equals(toggle.On, ignoreCase) || parts[1].Equals(toggle.Off, ignoreCase)))
                {
                    toggle.CurrentValue = parts.Length == 1 ? !toggle.CurrentValue : parts[1].Equals(toggle.On, ignoreCase);
                    return GetResult.Option;
                }
                var picked = RhinoDoc.ActiveDoc.Objects.FirstOrDefault(o => answer.Equals(o.Attributes.Name, ignoreCase)
                    && ((GeometryFilter.HasFlag(ObjectType.Surface) && o.Geometry is Brep) || (GeometryFilter.HasFlag(ObjectType.Curve) && o.Geometry is Curve)));
                if (picked == null)
                {
                    RhinoApp.WriteLine("Unknown answer: " + answer);
                    continue;
                }
                objects.Add(new ObjRef(picked));
                if (!multiple)
                {
                    return GetResult.Object;
                }
            }
        }
    }
}

namespace Rhino.UI
{
    public class SaveFileDialog
    {
        public string Filter { get; set; }
        public string DefaultExt { get; set; }
        public string FileName { get; set; }

        /// <summary>Asks for the file name on the command line; Enter or Cancel gives false.</summary>
        public bool ShowSaveDialog()
        {
            RhinoApp.WriteLine("Save as " + Filter.Split('|')[0] + ":");
            var answer = RhinoApp.Answer();
            if (string.IsNullOrEmpty(answer) || answer.Equals("Enter", StringComparison.OrdinalIgnoreCase)
                || answer.Equals("Cancel", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            FileName = answer;
            return true;
        }
    }

    public static class Dialogs
    {
        public static void ShowTextDialog(string message, string title)
        {
            RhinoApp.WriteLine(title);
            RhinoApp.WriteLine(message);
        }
    }
}
