// Stand-in for Revit's API (RevitAPI.dll: materials, colours, fill patterns and appearance asset
// elements), written for running the add-in on this machine, where Revit cannot be had.
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB;

public class Color
{
    public Color(byte red, byte green, byte blue)
    {
        Red = red;
        Green = green;
        Blue = blue;
    }

    public byte Red { get; }
    public byte Green { get; }
    public byte Blue { get; }

    /// <summary>Every colour made here holds real values.</summary>
    public bool IsValid => true;
}

/// <summary>
/// A material: shading, fill patterns, appearance and the identity parameters Revit gives every
/// material (text ones, and a Cost that holds a number).
/// </summary>
public class Material : Element
{
    static readonly char[] Forbidden = @"\:{}[]|;<>?`~".ToCharArray();

    static readonly (BuiltInParameter Id, string Name)[] TextParameters =
    {
        (BuiltInParameter.ALL_MODEL_MANUFACTURER, "Manufacturer"),
        (BuiltInParameter.ALL_MODEL_MODEL, "Model"),
        (BuiltInParameter.ALL_MODEL_MARK, "Mark"),
        (BuiltInParameter.KEYNOTE_PARAM, "Keynote"),
        (BuiltInParameter.ALL_MODEL_DESCRIPTION, "Description"),
        (BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Comments"),
        (BuiltInParameter.ALL_MODEL_URL, "URL"),
    };

    Color _color = new(127, 127, 127);
    bool _useRenderAppearance;
    int _transparency;
    ElementId _surfacePattern = ElementId.InvalidElementId;
    ElementId _cutPattern = ElementId.InvalidElementId;
    ElementId _appearance = ElementId.InvalidElementId;
    string _class = "";

    Material(Document document, string name) : base(document, name, Category.Materials)
    {
        foreach (var (id, label) in TextParameters) Define(label, id, SpecTypeId.Text, StorageType.String, false);
        Define("Cost", BuiltInParameter.ALL_MODEL_COST, SpecTypeId.Currency, StorageType.Double, false);
    }

    /// <summary>Refuses a name with a character Revit does not allow, or one another material has (ignoring case).</summary>
    public static ElementId Create(Document document, string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Forbidden) >= 0)
            throw new Exceptions.ArgumentException($"\"{name}\" is not a valid material name.");
        if (document.Elements.OfType<Material>().Any(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new Exceptions.ArgumentException($"A material named \"{name}\" already exists.");
        return new Material(document, name).Id;
    }

    public Color Color
    {
        get => _color;
        set => Change(_color, value ?? throw new ArgumentNullException(nameof(value)), v => _color = v);
    }

    public bool UseRenderAppearanceForShading
    {
        get => _useRenderAppearance;
        set => Change(_useRenderAppearance, value, v => _useRenderAppearance = v);
    }

    /// <summary>0 (opaque) to 100.</summary>
    public int Transparency
    {
        get => _transparency;
        set => Change(_transparency,
            value is >= 0 and <= 100 ? value : throw new Exceptions.ArgumentException("Transparency runs from 0 to 100."),
            v => _transparency = v);
    }

    public ElementId SurfaceForegroundPatternId
    {
        get => _surfacePattern;
        set => Change(_surfacePattern, value, v => _surfacePattern = v);
    }

    public ElementId CutForegroundPatternId
    {
        get => _cutPattern;
        set => Change(_cutPattern, value, v => _cutPattern = v);
    }

    public ElementId AppearanceAssetId
    {
        get => _appearance;
        set => Change(_appearance, value, v => _appearance = v);
    }

    /// <summary>Revit's grouping of materials, such as "Masonry"; empty for a new one.</summary>
    public string MaterialClass
    {
        get => _class;
        set => Change(_class, value ?? "", v => _class = v);
    }
}

public enum FillPatternTarget { Drafting, Model }

public enum FillPatternHostOrientation { ToView }

/// <summary>One family of parallel hatch lines. Lengths are in feet, the angle in radians.</summary>
public class FillGrid
{
    List<double> _segments = new();

    public double Angle { get; set; }
    public UV Origin { get; set; } = new(0, 0);
    public double Shift { get; set; }
    public double Offset { get; set; }

    /// <summary>Alternating dash and gap lengths; none is a continuous line.</summary>
    public void SetSegments(IList<double> segments) => _segments = segments.ToList();

    public IList<double> GetSegments() => _segments.ToList();

    internal FillGrid Copy() => new() { Angle = Angle, Origin = Origin, Shift = Shift, Offset = Offset, _segments = _segments.ToList() };
}

public class FillPattern
{
    readonly FillPatternHostOrientation _orientation;
    List<FillGrid> _grids = new();

    public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation orientation)
    {
        Name = name;
        Target = target;
        _orientation = orientation;
    }

    public string Name { get; }
    public FillPatternTarget Target { get; }

    /// <summary>Stores copies. A grid whose lines have no spacing is refused.</summary>
    public void SetFillGrids(IList<FillGrid> fillGrids)
    {
        if (fillGrids.Any(g => Math.Abs(g.Offset) < 1e-9))
            throw new Exceptions.ArgumentException("A fill grid needs a non-zero offset between its lines.");
        _grids = fillGrids.Select(g => g.Copy()).ToList();
    }

    public IList<FillGrid> GetFillGrids() => _grids.Select(g => g.Copy()).ToList();

    internal FillPattern Copy() => new(Name, Target, _orientation) { _grids = _grids.Select(g => g.Copy()).ToList() };
}

/// <summary>A fill pattern kept in the document. Its name is its pattern's name.</summary>
public class FillPatternElement : Element
{
    FillPattern _pattern;

    FillPatternElement(Document document, FillPattern pattern) : base(document, pattern.Name, null) => _pattern = pattern.Copy();

    /// <summary>Refuses a name already used by a pattern of the same target.</summary>
    public static FillPatternElement Create(Document document, FillPattern fillPattern)
    {
        if (GetFillPatternElementByName(document, fillPattern.Target, fillPattern.Name) is not null)
            throw new Exceptions.ArgumentException($"A {fillPattern.Target} fill pattern named \"{fillPattern.Name}\" already exists.");
        return new FillPatternElement(document, fillPattern);
    }

    /// <summary>Null when there is none.</summary>
    public static FillPatternElement? GetFillPatternElementByName(Document document, FillPatternTarget target, string name) =>
        document.Elements.OfType<FillPatternElement>().FirstOrDefault(e => e._pattern.Target == target && e.Name == name);

    /// <summary>A copy: changing it leaves the element as it is.</summary>
    public FillPattern GetFillPattern() => _pattern.Copy();

    public void SetFillPattern(FillPattern fillPattern)
    {
        Change(_pattern, fillPattern.Copy(), v => _pattern = v);
        Rename(fillPattern.Name);
    }
}

/// <summary>An appearance (rendering) asset kept in the document.</summary>
public class AppearanceAssetElement : Element
{
    Asset _asset;

    internal AppearanceAssetElement(Document document, string name, Asset asset) : base(document, name, null) => _asset = asset;

    /// <summary>A new element holding a deep copy of the asset, under a name no other appearance asset has.</summary>
    public AppearanceAssetElement Duplicate(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || Document.Elements.OfType<AppearanceAssetElement>()
                .Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new Exceptions.ArgumentException($"\"{name}\" is empty or already names an appearance asset.");
        return new AppearanceAssetElement(Document, name, _asset.CopyAsset(false));
    }

    /// <summary>A read-only deep copy; edit through an AppearanceAssetEditScope.</summary>
    public Asset GetRenderingAsset() => _asset.CopyAsset(false);

    internal void Replace(Asset asset) => Change(_asset, asset, v => _asset = v);
}

/// <summary>
/// Edits one appearance asset: Start hands out an editable copy, Commit writes it back into the
/// element, and disposing without Commit discards it.
/// </summary>
public class AppearanceAssetEditScope : IDisposable
{
    readonly Document _document;
    AppearanceAssetElement? _element;
    Asset? _editing;

    public AppearanceAssetEditScope(Document document) => _document = document;

    public Asset Start(ElementId assetElementId)
    {
        if (_editing is not null) throw new Exceptions.InvalidOperationException("The edit scope is already editing an asset.");
        _element = _document.GetElement(assetElementId) as AppearanceAssetElement
                   ?? throw new Exceptions.ArgumentException($"Element {assetElementId} is not an appearance asset element.");
        return _editing = _element.GetRenderingAsset().CopyAsset(true);
    }

    /// <summary>Materials follow their appearance element, so updateMaterials changes nothing here.</summary>
    public void Commit(bool updateMaterials)
    {
        if (_editing is null) throw new Exceptions.InvalidOperationException("The edit scope has not been started.");
        _element!.Replace(_editing.CopyAsset(false));
        Dispose();
    }

    public void Dispose()
    {
        _editing?.SetEditable(false);
        _editing = null;
    }
}
