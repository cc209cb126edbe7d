// Stand-in for Revit's API (RevitAPI.dll: rendering assets and their properties, in
// Autodesk.Revit.DB.Visual), written for running the add-in on this machine, where Revit cannot be had.
namespace Autodesk.Revit.DB.Visual;

/// <summary>
/// A named value of an asset. Any property may have an asset connected to it (a bitmap, say).
/// Properties can be changed only while editable, that is inside an AppearanceAssetEditScope.
/// </summary>
public class AssetProperty
{
    List<Asset> _connected = new();
    bool _editable;

    internal AssetProperty(string name) => Name = name;

    public string Name { get; }

    public int NumberOfConnectedProperties => _connected.Count;

    /// <summary>Only "UnifiedBitmap" is known here. A property holds at most one connected asset.</summary>
    public void AddConnectedAsset(string schemaId)
    {
        Editing();
        if (schemaId != "UnifiedBitmap")
            throw new Exceptions.ArgumentException($"\"{schemaId}\" is not an asset schema the stand-in knows.");
        if (_connected.Count > 0)
            throw new Exceptions.InvalidOperationException($"{Name} already has a connected asset.");
        var bitmap = UnifiedBitmap.Create();
        bitmap.SetEditable(_editable);
        _connected.Add(bitmap);
    }

    public void RemoveConnectedAsset()
    {
        Editing();
        _connected.Clear();
    }

    public IList<AssetProperty> GetAllConnectedProperties() => _connected.Cast<AssetProperty>().ToList();

    /// <summary>Null when nothing is connected.</summary>
    public Asset? GetSingleConnectedAsset() => _connected.FirstOrDefault();

    private protected void Editing()
    {
        if (!_editable)
            throw new Exceptions.InvalidOperationException($"{Name} is read-only; change it inside an AppearanceAssetEditScope.");
    }

    internal virtual void SetEditable(bool editable)
    {
        _editable = editable;
        foreach (var asset in _connected) asset.SetEditable(editable);
    }

    /// <summary>A deep copy, editable or not.</summary>
    internal AssetProperty Copy(bool editable)
    {
        var copy = (AssetProperty)MemberwiseClone();
        copy.CopyChildren();
        copy.SetEditable(editable);
        return copy;
    }

    private protected virtual void CopyChildren() => _connected = _connected.Select(a => a.CopyAsset(false)).ToList();
}

/// <summary>A set of properties found by index or name.</summary>
public class Asset : AssetProperty
{
    List<AssetProperty> _properties;

    internal Asset(string name, params AssetProperty[] properties) : base(name) => _properties = properties.ToList();

    public int Size => _properties.Count;

    public AssetProperty Get(int index) => index >= 0 && index < _properties.Count
        ? _properties[index]
        : throw new Exceptions.ArgumentException($"The asset has no property {index}; it has {_properties.Count}.");

    /// <summary>Null when the asset has no property of that name.</summary>
    public AssetProperty? FindByName(string name) => _properties.FirstOrDefault(p => p.Name == name);

    internal Asset CopyAsset(bool editable) => (Asset)Copy(editable);

    internal override void SetEditable(bool editable)
    {
        base.SetEditable(editable);
        foreach (var property in _properties) property.SetEditable(editable);
    }

    private protected override void CopyChildren()
    {
        base.CopyChildren();
        _properties = _properties.Select(p => p.Copy(false)).ToList();
    }
}

public class AssetPropertyString : AssetProperty
{
    string _value;

    internal AssetPropertyString(string name, string value) : base(name) => _value = value;

    public string Value
    {
        get => _value;
        set { Editing(); _value = value; }
    }
}

public class AssetPropertyDouble : AssetProperty
{
    double _value;

    internal AssetPropertyDouble(string name, double value) : base(name) => _value = value;

    public double Value
    {
        get => _value;
        set { Editing(); _value = value; }
    }
}

/// <summary>A length, in the unit GetUnitTypeId gives.</summary>
public class AssetPropertyDistance : AssetProperty
{
    readonly ForgeTypeId _unit;
    double _value;

    internal AssetPropertyDistance(string name, double value, ForgeTypeId unit) : base(name)
    {
        _value = value;
        _unit = unit;
    }

    public double Value
    {
        get => _value;
        set { Editing(); _value = value; }
    }

    public ForgeTypeId GetUnitTypeId() => _unit;
}

public class AssetPropertyBoolean : AssetProperty
{
    bool _value;

    internal AssetPropertyBoolean(string name, bool value) : base(name) => _value = value;

    public bool Value
    {
        get => _value;
        set { Editing(); _value = value; }
    }
}

/// <summary>Four numbers from 0 to 1: red, green, blue and alpha.</summary>
public class AssetPropertyDoubleArray4d : AssetProperty
{
    (double Red, double Green, double Blue, double Alpha) _value;

    internal AssetPropertyDoubleArray4d(string name, double red, double green, double blue, double alpha) : base(name) =>
        _value = (red, green, blue, alpha);

    public Color GetValueAsColor() => new(Byte(_value.Red), Byte(_value.Green), Byte(_value.Blue));

    static byte Byte(double value) => (byte)Math.Round(Math.Clamp(value, 0, 1) * 255);
}

/// <summary>Property names of the generic appearance schema.</summary>
public static class Generic
{
    public const string GenericDiffuse = "generic_diffuse";
    public const string GenericBumpMap = "generic_bump_map";
    public const string GenericBumpAmount = "generic_bump_amount";
    public const string GenericGlossiness = "generic_glossiness";

    /// <summary>A plain generic asset: grey diffuse, nothing connected.</summary>
    internal static Asset Create() => new("Generic",
        new AssetPropertyDoubleArray4d(GenericDiffuse, 0.5, 0.5, 0.5, 1),
        new AssetProperty(GenericBumpMap),
        new AssetPropertyDouble(GenericBumpAmount, 0.3),
        new AssetPropertyDouble(GenericGlossiness, 0.5));
}

/// <summary>Property names of the bitmap schema connected to a map channel.</summary>
public static class UnifiedBitmap
{
    public const string UnifiedbitmapBitmap = "unifiedbitmap_Bitmap";
    public const string TextureRealWorldScaleX = "texture_RealWorldScaleX";
    public const string TextureRealWorldScaleY = "texture_RealWorldScaleY";
    public const string UnifiedbitmapInvert = "unifiedbitmap_Invert";

    /// <summary>An empty bitmap: no file, a 12 inch tile, not inverted.</summary>
    internal static Asset Create() => new("UnifiedBitmap",
        new AssetPropertyString(UnifiedbitmapBitmap, ""),
        new AssetPropertyDistance(TextureRealWorldScaleX, 12, UnitTypeId.Inches),
        new AssetPropertyDistance(TextureRealWorldScaleY, 12, UnitTypeId.Inches),
        new AssetPropertyBoolean(UnifiedbitmapInvert, false));
}
