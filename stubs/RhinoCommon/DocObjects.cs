// Stand-in for RhinoCommon's document objects (Rhino is a CAD host that is not available here):
// only the members that ExcelWorks calls, held plainly in memory.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.DocObjects;

[Flags]
public enum ObjectType : uint
{
    Curve = 4,
    Annotation = 512,
    InstanceReference = 4096,
    Hatch = 65536
}

public enum ObjectColorSource { ColorFromLayer, ColorFromObject }

public enum ObjectPlotWeightSource { PlotWeightFromLayer, PlotWeightFromObject }

public enum TextHorizontalAlignment { Left, Center, Right }

public enum TextVerticalAlignment { Top, Middle, Bottom }

public class ObjectAttributes
{
    private Dictionary<string, string> _userStrings = new();

    public ObjectColorSource ColorSource { get; set; }
    public Color ObjectColor { get; set; } = Color.Black;
    public ObjectPlotWeightSource PlotWeightSource { get; set; }
    public double PlotWeight { get; set; }

    public string? GetUserString(string key) => _userStrings.GetValueOrDefault(key);

    public bool SetUserString(string key, string value)
    {
        // Stores the value under the key and reports true every time; RhinoCommon removes the key
        // when the value is null, which this stub does not do.
        _userStrings[key] = value;
        return true;
    }

    public ObjectAttributes Duplicate()
    {
        var copy = (ObjectAttributes)MemberwiseClone();
        copy._userStrings = new Dictionary<string, string>(_userStrings);
        return copy;
    }
}

public class RhinoObject
{
    internal RhinoObject(GeometryBase? geometry, ObjectAttributes attributes, ObjectType type)
        => (Geometry, Attributes, ObjectType) = (geometry, attributes, type);

    public Guid Id { get; } = Guid.NewGuid();
    public GeometryBase? Geometry { get; }
    public ObjectAttributes Attributes { get; internal set; }
    internal ObjectType ObjectType { get; }
}

public class InstanceObject : RhinoObject
{
    internal InstanceObject(InstanceDefinition definition, Transform xform)
        : base(null, new ObjectAttributes(), ObjectType.InstanceReference)
        => (InstanceDefinition, InstanceXform) = (definition, xform);

    public InstanceDefinition InstanceDefinition { get; }
    private Transform InstanceXform { get; }
    public Point3d InsertionPoint => Point3d.Origin + InstanceXform.Offset;
}

public class InstanceDefinition
{
    internal InstanceDefinition(int index, string name, IEnumerable<RhinoObject> objects)
        => (Index, Name, Objects) = (index, name, objects.ToArray());

    public int Index { get; }
    public string Name { get; }
    public bool IsDeleted { get; internal set; }
    internal RhinoObject[] Objects { get; set; }

    public RhinoObject[] GetObjects() => Objects.ToArray();
}
