// Stand-in for RhinoCommon's document (Rhino is a CAD host that is not available here): documents,
// their events and their object and block tables, held plainly in memory.
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public class DocumentEventArgs(RhinoDoc document) : EventArgs
    {
        public RhinoDoc Document { get; } = document;
    }

    public sealed class RhinoDoc : IDisposable
    {
        private static uint _lastSerialNumber;

        private RhinoDoc()
        {
            RuntimeSerialNumber = Interlocked.Increment(ref _lastSerialNumber);
            Objects = new ObjectTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
        }

        public static RhinoDoc ActiveDoc { get; private set; } = null!;
        public static event EventHandler<DocumentEventArgs>? NewDocument;
        public static event EventHandler<DocumentEventArgs>? EndOpenDocument;
        public static event EventHandler<DocumentEventArgs>? ActiveDocumentChanged;
        public static event EventHandler<DocumentEventArgs>? CloseDocument;

        public uint RuntimeSerialNumber { get; }
        /// <summary>The model's file path; empty until the model is saved (settable here).</summary>
        public string Path { get; set; } = "";
        public ObjectTable Objects { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public ViewTable Views { get; } = new();
        /// <summary>
        /// The tolerance is fixed at 0.001 and read-only in this stub, unlike RhinoCommon, where it
        /// is the document's settable absolute tolerance.
        /// </summary>
        public double ModelAbsoluteTolerance { get; } = 0.001;

        /// <summary>Creates a new model and makes it the active one.</summary>
        public static RhinoDoc Create(string? modelTemplateFileName)
        {
            var doc = new RhinoDoc();
            NewDocument?.Invoke(null, new DocumentEventArgs(doc));
            ActiveDoc = doc;
            ActiveDocumentChanged?.Invoke(null, new DocumentEventArgs(doc));
            return doc;
        }

        public void Dispose()
        {
            CloseDocument?.Invoke(null, new DocumentEventArgs(this));
            if (ActiveDoc == this)
                ActiveDoc = null!;
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ViewTable
    {
        /// <summary>
        /// Redraw does nothing in this stub, unlike RhinoCommon, which redraws the document's
        /// views.
        /// </summary>
        public void Redraw() { }
    }

    public sealed class ObjectTable(RhinoDoc document)
    {
        private readonly List<RhinoObject> _objects = [];

        public IEnumerable<RhinoObject> GetObjectList(ObjectType filter)
            => _objects.Where(item => (item.ObjectType & filter) != 0).ToArray();

        public RhinoObject? FindId(Guid id) => _objects.FirstOrDefault(item => item.Id == id);

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (!_objects.Contains(obj))
                return false;
            obj.Attributes = newAttributes.Duplicate();
            return true;
        }

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform)
        {
            var definition = document.InstanceDefinitions[instanceDefinitionIndex];
            if (definition is null || definition.IsDeleted)
                return Guid.Empty;
            var instance = new InstanceObject(definition, instanceXform);
            _objects.Add(instance);
            return instance.Id;
        }

        public bool Delete(Guid objectId, bool quiet) => _objects.RemoveAll(item => item.Id == objectId) > 0;

        internal void DeleteReferences(InstanceDefinition definition)
            => _objects.RemoveAll(item => item is InstanceObject instance && instance.InstanceDefinition == definition);
    }

    public sealed class InstanceDefinitionTable(RhinoDoc document)
    {
        private readonly List<InstanceDefinition> _definitions = [];

        public InstanceDefinition? this[int index] => index >= 0 && index < _definitions.Count ? _definitions[index] : null;

        /// <summary>Returns the new definition's index, or -1 when the name is taken.</summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry,
            IEnumerable<ObjectAttributes> attributes)
        {
            if (_definitions.Any(item => !item.IsDeleted && string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)))
                return -1;
            // The description and base point are ignored in this stub, unlike RhinoCommon, which
            // keeps both on the new definition.
            _definitions.Add(new InstanceDefinition(_definitions.Count, name, Objects(geometry, attributes)));
            return _definitions.Count - 1;
        }

        public bool ModifyGeometry(int index, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes> newAttributes)
        {
            var definition = this[index];
            if (definition is null || definition.IsDeleted)
                return false;
            definition.Objects = Objects(newGeometry, newAttributes).ToArray();
            return true;
        }

        public bool Delete(int index, bool deleteReferences, bool quiet)
        {
            var definition = this[index];
            if (definition is null || definition.IsDeleted)
                return false;
            if (deleteReferences)
                document.Objects.DeleteReferences(definition);
            definition.IsDeleted = true;
            return true;
        }

        private static IEnumerable<RhinoObject> Objects(IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
            => geometry.Zip(attributes, (item, attribute) => new RhinoObject(item, attribute.Duplicate(), item switch
            {
                Curve => ObjectType.Curve,
                Hatch => ObjectType.Hatch,
                _ => ObjectType.Annotation
            }));
    }
}
