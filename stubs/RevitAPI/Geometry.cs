// Stand-in for Revit's API (RevitAPI.dll: points, curves, solids, faces and references),
// written for running the add-in on this machine, where Revit cannot be had.
namespace Autodesk.Revit.DB;

public class XYZ
{
    public XYZ(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static XYZ Zero { get; } = new(0, 0, 0);

    public double X { get; }
    public double Y { get; }
    public double Z { get; }
}

public class UV
{
    public UV(double u, double v)
    {
        U = u;
        V = v;
    }

    public double U { get; }
    public double V { get; }
}

public class Options
{
    /// <summary>Asked for by the add-in; the stand-in's faces are found by their references either way.</summary>
    public bool ComputeReferences { get; set; }
    public bool IncludeNonVisibleObjects { get; set; }
}

public abstract class GeometryObject
{
    private protected GeometryObject() { }
}

public abstract class Curve : GeometryObject
{
    private protected Curve() { }
}

public class Line : Curve
{
    Line() { }

    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
    {
        ArgumentNullException.ThrowIfNull(endpoint1);
        ArgumentNullException.ThrowIfNull(endpoint2);
        var dx = endpoint2.X - endpoint1.X;
        var dy = endpoint2.Y - endpoint1.Y;
        var dz = endpoint2.Z - endpoint1.Z;
        if (Math.Sqrt(dx * dx + dy * dy + dz * dz) < 1e-9)
            throw new Exceptions.ArgumentException("The two end points are too close to make a line.");
        return new Line();
    }
}

public class CurveLoop : IEnumerable<Curve>
{
    readonly List<Curve> _curves;

    CurveLoop(IEnumerable<Curve> curves) => _curves = curves.ToList();

    public static CurveLoop Create(IList<Curve> curves) => new(curves);

    public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
{
    readonly List<GeometryObject> _objects;

    internal GeometryElement(IEnumerable<GeometryObject> objects) => _objects = objects.ToList();

    public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Solid : GeometryObject
{
    internal Solid(Element element, int faceCount) =>
        Faces = new FaceArray(Enumerable.Range(0, faceCount).Select(i => new PlanarFace(element, i)));

    public FaceArray Faces { get; }
}

public class FaceArray : IEnumerable<Face>
{
    readonly List<Face> _faces;

    internal FaceArray(IEnumerable<Face> faces) => _faces = faces.ToList();

    public int Size => _faces.Count;

    public IEnumerator<Face> GetEnumerator() => _faces.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// A face knows its element and its index in that element's solid, so faces from separate
/// get_Geometry calls are the same face when both match.
/// </summary>
public abstract class Face : GeometryObject
{
    private protected Face(Element element, int index)
    {
        Element = element;
        Index = index;
    }

    internal Element Element { get; }
    internal int Index { get; }
}

public class PlanarFace : Face
{
    internal PlanarFace(Element element, int index) : base(element, index) { }
}

public enum ElementReferenceType { REFERENCE_TYPE_SURFACE }

/// <summary>A reference to one face of an element.</summary>
public class Reference
{
    internal Reference(Element element, int faceIndex)
    {
        ElementId = element.Id;
        FaceIndex = faceIndex;
    }

    public ElementId ElementId { get; }
    public ElementReferenceType ElementReferenceType => ElementReferenceType.REFERENCE_TYPE_SURFACE;
    internal int FaceIndex { get; }

    /// <summary>"&lt;element id&gt;:&lt;face index&gt;:SURFACE", the same for the same face however it was reached.</summary>
    public string ConvertToStableRepresentation(Document document) =>
        document.GetElement(ElementId) is null
            ? throw new Exceptions.ArgumentException($"Element {ElementId} is not in this document.")
            : $"{ElementId}:{FaceIndex}:SURFACE";
}
