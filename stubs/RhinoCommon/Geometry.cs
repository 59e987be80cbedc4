// Stand-in for RhinoCommon's geometry (Rhino is a CAD host that is not available here): only the
// members that ExcelWorks calls, computed plainly in memory.
namespace Rhino.Geometry;

public readonly record struct Point3d(double X, double Y, double Z)
{
    public static Point3d Origin => new(0, 0, 0);
    public static explicit operator Vector3d(Point3d point) => new(point.X, point.Y, point.Z);
    public static Point3d operator +(Point3d point, Vector3d vector) => new(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);
}

public readonly record struct Vector3d(double X, double Y, double Z)
{
    public static Vector3d ZAxis => new(0, 0, 1);
}

public readonly record struct Plane(Point3d Origin, Vector3d Normal)
{
    public static Plane WorldXY => new(Point3d.Origin, Vector3d.ZAxis);
}

/// <summary>Translation is the only transform ExcelWorks makes.</summary>
public readonly record struct Transform(Vector3d Offset)
{
    public static Transform Translation(Vector3d motion) => new(motion);
    public static Transform Translation(double dx, double dy, double dz) => new(new Vector3d(dx, dy, dz));
}

public readonly record struct BoundingBox(Point3d Min, Point3d Max)
{
    public Vector3d Diagonal => new(Max.X - Min.X, Max.Y - Min.Y, Max.Z - Min.Z);

    internal static BoundingBox Of(IEnumerable<Point3d> points)
    {
        var list = points.ToList();
        return new BoundingBox(new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
            new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)));
    }
}

public abstract class GeometryBase
{
    /// <summary>Moves the geometry itself.</summary>
    public bool Transform(Transform xform)
    {
        // Always reports true here; RhinoCommon's GeometryBase.Transform returns false when the
        // transform cannot be applied.
        Move(xform.Offset);
        return true;
    }

    private protected abstract void Move(Vector3d offset);

    public abstract BoundingBox GetBoundingBox(bool accurate);
}

public abstract class Curve : GeometryBase
{
    internal abstract IReadOnlyList<Point3d> Points { get; }
    public Point3d PointAtStart => Points[0];
    public Point3d PointAtEnd => Points[^1];
    /// <summary>
    /// Needs more than two points and exact equality of the first and last point; RhinoCommon's
    /// IsClosed compares the ends within a tolerance.
    /// </summary>
    internal bool IsClosed => Points.Count > 2 && Points[0] == Points[^1];
    public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Of(Points);
}

public class PolylineCurve : Curve
{
    private readonly List<Point3d> _points;
    public PolylineCurve(IEnumerable<Point3d> points) => _points = points.ToList();
    internal override IReadOnlyList<Point3d> Points => _points;
    private protected override void Move(Vector3d offset)
    {
        for (var i = 0; i < _points.Count; i++)
            _points[i] += offset;
    }
}

public class LineCurve : PolylineCurve
{
    public LineCurve(Point3d from, Point3d to) : base([from, to]) { }
}

public class Hatch : GeometryBase
{
    private readonly Curve _boundary;

    private Hatch(Curve boundary) => _boundary = boundary;

    /// <summary>One hatch for each closed boundary; open curves give none.</summary>
    public static Hatch[] Create(IEnumerable<Curve> curves, int hatchPatternIndex, double rotationRadians,
        double scale, double tolerance)
        => curves.Where(curve => curve.IsClosed).Select(curve => new Hatch(curve)).ToArray();

    /// <summary>
    /// The hatch holds the caller's boundary curve itself, so moving the hatch also moves that
    /// curve; a RhinoCommon hatch keeps its own loops and leaves its input curves in place.
    /// </summary>
    private protected override void Move(Vector3d offset) => _boundary.Transform(Geometry.Transform.Translation(offset));
    public override BoundingBox GetBoundingBox(bool accurate) => _boundary.GetBoundingBox(accurate);
}

public class TextEntity : GeometryBase
{
    public string PlainText { get; set; } = "";
    public double TextHeight { get; set; } = 1;
    public Plane Plane { get; set; } = Plane.WorldXY;
    private bool _bold;
    public DocObjects.TextHorizontalAlignment TextHorizontalAlignment { get; set; }
    public DocObjects.TextVerticalAlignment TextVerticalAlignment { get; set; }

    // The extent estimate below knows no font faces, so only boldness is kept.
    public bool SetFacename(bool updateDependents, string facename) => true;
    public bool SetBold(bool bold)
    {
        _bold = bold;
        return true;
    }
    public bool SetItalic(bool italic) => true;
    public bool SetUnderline(bool underline) => true;

    private protected override void Move(Vector3d offset) => Plane = Plane with { Origin = Plane.Origin + offset };

    /// <summary>
    /// A plain estimate with no font renderer: each character is 0.6 of the text height wide (0.66
    /// when bold) and lines stand 1.6 text heights apart, placed by the alignments around the
    /// plane's origin.
    /// </summary>
    public override BoundingBox GetBoundingBox(bool accurate)
    {
        var lines = PlainText.Split('\n');
        var width = lines.Max(line => line.Length) * TextHeight * (_bold ? 0.66 : 0.6);
        var height = TextHeight * (1 + 1.6 * (lines.Length - 1));
        var left = Plane.Origin.X - TextHorizontalAlignment switch
        {
            DocObjects.TextHorizontalAlignment.Center => width / 2,
            DocObjects.TextHorizontalAlignment.Right => width,
            _ => 0
        };
        var bottom = Plane.Origin.Y - TextVerticalAlignment switch
        {
            DocObjects.TextVerticalAlignment.Middle => height / 2,
            DocObjects.TextVerticalAlignment.Top => height,
            _ => 0
        };
        return new BoundingBox(new Point3d(left, bottom, Plane.Origin.Z),
            new Point3d(left + width, bottom + height, Plane.Origin.Z));
    }
}
