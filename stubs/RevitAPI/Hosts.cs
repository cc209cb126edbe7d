// Stand-in for Revit's API (RevitAPI.dll: walls, floors, ceilings, their types and compound
// structures), written for running the add-in on this machine, where Revit cannot be had.
namespace Autodesk.Revit.DB;

/// <summary>
/// Imitates Revit's walls, floors and ceilings and their layered types: each create call checks its
/// type and level ids and makes a host that keeps its type, whose geometry is always one six-face
/// box and whose materials come from its type's layers and its own material parameters.
/// </summary>
public enum MaterialFunctionAssignment { Structure, Finish1, Finish2, Membrane }

public enum ShellLayerType { Exterior, Interior }

public enum WallKind { Basic }

public class CompoundStructureLayer
{
    public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
    {
        Width = width;
        Function = function;
        MaterialId = materialId;
    }

    public double Width { get; }
    public MaterialFunctionAssignment Function { get; }
    public ElementId MaterialId { get; }
}

/// <summary>The layers of a host type, outside (or top) first. Widths are in feet.</summary>
public class CompoundStructure
{
    readonly List<CompoundStructureLayer> _layers;

    CompoundStructure(IEnumerable<CompoundStructureLayer> layers) => _layers = layers.ToList();

    public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers) => new(layers);

    public int LayerCount => _layers.Count;

    /// <summary>A copy: changing it leaves this structure as it is.</summary>
    public IList<CompoundStructureLayer> GetLayers() => _layers.ToList();

    public ElementId GetMaterialId(int layerIdx) => _layers[Index(layerIdx)].MaterialId;

    public void SetMaterialId(int layerIdx, ElementId materialId)
    {
        var layer = _layers[Index(layerIdx)];
        _layers[layerIdx] = new CompoundStructureLayer(layer.Width, layer.Function, materialId);
    }

    internal CompoundStructure Copy() => new(_layers);

    int Index(int layerIdx) => layerIdx >= 0 && layerIdx < _layers.Count
        ? layerIdx
        : throw new Exceptions.ArgumentException($"There is no layer {layerIdx}; the structure has {_layers.Count}.");
}

public class HostObjAttributes : ElementType
{
    CompoundStructure? _structure;

    private protected HostObjAttributes(Document document, string name, string familyName, Category category,
        CompoundStructure? structure) : base(document, name, familyName, category) => _structure = structure;

    /// <summary>A copy, or null for a type without layers.</summary>
    public CompoundStructure? GetCompoundStructure() => _structure?.Copy();

    public void SetCompoundStructure(CompoundStructure structure)
    {
        if (_structure is null)
            throw new Exceptions.InvalidOperationException($"{Name} has no compound structure to set.");
        if (structure is null || structure.LayerCount == 0)
            throw new Exceptions.ArgumentException("A compound structure needs at least one layer.");
        Change(_structure, structure.Copy(), v => _structure = v);
    }

    internal IEnumerable<ElementId> LayerMaterials =>
        _structure?.GetLayers().Select(l => l.MaterialId).Where(id => id != ElementId.InvalidElementId)
        ?? Enumerable.Empty<ElementId>();

    private protected override void OnCopied() => _structure = _structure?.Copy();
}

public class WallType : HostObjAttributes
{
    internal WallType(Document document, string name, string familyName, WallKind kind, CompoundStructure? structure)
        : base(document, name, familyName, Category.Walls, structure) => Kind = kind;

    public WallKind Kind { get; }
}

public class FloorType : HostObjAttributes
{
    internal FloorType(Document document, string name, string familyName, bool isFoundationSlab, CompoundStructure structure)
        : base(document, name, familyName, Category.Floors, structure) => IsFoundationSlab = isFoundationSlab;

    public bool IsFoundationSlab { get; }
}

public class CeilingType : HostObjAttributes
{
    internal CeilingType(Document document, string name, string familyName, CompoundStructure structure)
        : base(document, name, familyName, Category.Ceilings, structure) { }
}

/// <summary>
/// An element built from a layered type. Its geometry is one box Solid of six faces: 0 bottom,
/// 1 top, 2 and 3 the two long sides (a wall's exterior and interior, swapped when flipped),
/// 4 and 5 the ends. A host is named after its type, as in Revit.
/// </summary>
public class HostObject : Element
{
    internal const int Bottom = 0, Top = 1;

    private protected HostObject(Document document, ElementId typeId, Category category)
        : base(document, "", category) => SetTypeId(typeId);

    public override string Name => Document.GetElement(GetTypeId())?.Name ?? "";

    /// <summary>
    /// Ignores the options and the host's curve, profile and height, unlike Revit, which builds the
    /// geometry from them.
    /// </summary>
    public override GeometryElement get_Geometry(Options options) =>
        new(new GeometryObject[] { new Solid(this, 6) });

    private protected override IEnumerable<ElementId> OwnMaterials() =>
        ((Document.GetElement(GetTypeId()) as HostObjAttributes)?.LayerMaterials ?? Enumerable.Empty<ElementId>())
        .Concat(base.OwnMaterials());

    private protected static void Require<T>(Document document, ElementId id, string what) where T : Element
    {
        if (document.GetElement(id) is not T)
            throw new Exceptions.ArgumentException($"Element {id} is not a {what}.");
    }
}

public class Wall : HostObject
{
    readonly bool _flipped;

    Wall(Document document, ElementId typeId, bool flipped) : base(document, typeId, Category.Walls) => _flipped = flipped;

    internal int ExteriorFace => _flipped ? 3 : 2;
    internal int InteriorFace => _flipped ? 2 : 3;

    /// <summary>A wall of the document's first basic wall type.</summary>
    public static Wall Create(Document document, Curve curve, ElementId levelId, bool structural)
    {
        var type = new FilteredElementCollector(document).OfClass(typeof(WallType)).Cast<WallType>()
                       .FirstOrDefault(t => t.Kind == WallKind.Basic)
                   ?? throw new Exceptions.InvalidOperationException("The document has no basic wall type for a new wall.");
        return Create(document, curve, type.Id, levelId, 10, 0, false, structural);
    }

    public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId,
        double height, double offset, bool flip, bool structural)
    {
        ArgumentNullException.ThrowIfNull(curve);
        Require<WallType>(document, wallTypeId, "wall type");
        Require<Level>(document, levelId, "level");
        if (!(height > 0)) throw new Exceptions.ArgumentException("A wall needs a positive height.");
        // Only the type, level and flip take effect here; the curve is only checked for null,
        // height is only checked to be positive, and offset and structural are ignored, whereas
        // Revit builds the wall along the curve.
        return new Wall(document, wallTypeId, flip);
    }
}

public class Floor : HostObject
{
    Floor(Document document, ElementId typeId) : base(document, typeId, Category.Floors) { }

    public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
    {
        Outline(profile);
        Require<FloorType>(document, floorTypeId, "floor type");
        Require<Level>(document, levelId, "level");
        return new Floor(document, floorTypeId);
    }

    internal static void Outline(IList<CurveLoop> profile)
    {
        // Only checks that there is a loop and that each loop has a curve; unlike Revit, it does
        // not reject loops that are open or do not form a valid boundary.
        if (profile is null || profile.Count == 0 || profile.Any(loop => !loop.Any()))
            throw new Exceptions.ArgumentException("The profile needs at least one closed loop of curves.");
    }
}

public class Ceiling : HostObject
{
    Ceiling(Document document, ElementId typeId) : base(document, typeId, Category.Ceilings) { }

    public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
    {
        Floor.Outline(profile);
        Require<CeilingType>(document, ceilingTypeId, "ceiling type");
        Require<Level>(document, levelId, "level");
        return new Ceiling(document, ceilingTypeId);
    }
}

public static class HostObjectUtils
{
    public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType shellLayerType) =>
        hostObject is Wall wall
            ? new List<Reference> { new(wall, shellLayerType == ShellLayerType.Exterior ? wall.ExteriorFace : wall.InteriorFace) }
            : throw new Exceptions.ArgumentException("Only a wall has side faces.");

    public static IList<Reference> GetTopFaces(HostObject hostObject) => Flat(hostObject, HostObject.Top);

    public static IList<Reference> GetBottomFaces(HostObject hostObject) => Flat(hostObject, HostObject.Bottom);

    static IList<Reference> Flat(HostObject host, int face) =>
        host is Floor or Ceiling
            ? new List<Reference> { new(host, face) }
            : throw new Exceptions.ArgumentException("Only a floor or a ceiling has top and bottom faces.");
}
