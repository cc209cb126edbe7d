// Stand-in for Revit's API (RevitAPI.dll: elements, types, categories, parameters, levels and
// views), written for running the add-in on this machine, where Revit cannot be had.
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB;

public enum CategoryType { Model, Annotation }

public class Category
{
    internal static readonly Category Walls = new("Walls", CategoryType.Model);
    internal static readonly Category Floors = new("Floors", CategoryType.Model);
    internal static readonly Category Ceilings = new("Ceilings", CategoryType.Model);
    internal static readonly Category Materials = new("Materials", CategoryType.Model);
    internal static readonly Category Levels = new("Levels", CategoryType.Annotation);
    internal static readonly Category Views = new("Views", CategoryType.Annotation);

    /// <summary>Stand-in only: lets a test give its own element a category.</summary>
    public Category(string name, CategoryType categoryType)
    {
        Name = name;
        CategoryType = categoryType;
    }

    public string Name { get; }
    public CategoryType CategoryType { get; }
}

public enum StorageType { Double, String, ElementId }

public enum BuiltInParameter
{
    ALL_MODEL_MANUFACTURER,
    ALL_MODEL_MODEL,
    ALL_MODEL_MARK,
    KEYNOTE_PARAM,
    ALL_MODEL_DESCRIPTION,
    ALL_MODEL_INSTANCE_COMMENTS,
    ALL_MODEL_URL,
    ALL_MODEL_COST,
}

public class Definition
{
    readonly ForgeTypeId _dataType;

    internal Definition(string name, ForgeTypeId dataType)
    {
        Name = name;
        _dataType = dataType;
    }

    public string Name { get; }
    public ForgeTypeId GetDataType() => _dataType;
}

/// <summary>One value on an element. Set refuses (returns false) a read-only parameter or a value of another storage type.</summary>
public class Parameter
{
    readonly Element _owner;
    object? _value;

    internal Parameter(Element owner, string name, BuiltInParameter? builtIn, ForgeTypeId dataType,
        StorageType storageType, bool readOnly)
    {
        _owner = owner;
        Definition = new Definition(name, dataType);
        BuiltIn = builtIn;
        StorageType = storageType;
        IsReadOnly = readOnly;
    }

    internal BuiltInParameter? BuiltIn { get; }
    public Definition Definition { get; }
    public StorageType StorageType { get; }
    public bool IsReadOnly { get; }

    public bool Set(string value) => Store(StorageType.String, value);

    /// <summary>A material slot takes a material of its own document, or no material.</summary>
    public bool Set(ElementId value)
    {
        if (value is null) return false;
        if (Definition.GetDataType() == SpecTypeId.Reference.Material && value != ElementId.InvalidElementId
            && _owner.Document.GetElement(value) is not Material)
            return false;
        return Store(StorageType.ElementId, value);
    }

    public string? AsString() => _value as string;
    public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

    bool Store(StorageType kind, object? value)
    {
        if (IsReadOnly || kind != StorageType) return false;
        var old = _value;
        _owner.Document.Record(() => _value = old);
        _value = value;
        return true;
    }

    internal Parameter CopyFor(Element owner) =>
        new(owner, Definition.Name, BuiltIn, Definition.GetDataType(), StorageType, IsReadOnly) { _value = _value };
}

public class ParameterSet : IEnumerable<Parameter>
{
    readonly IReadOnlyList<Parameter> _parameters;

    internal ParameterSet(IEnumerable<Parameter> parameters) => _parameters = parameters.ToList();

    public IEnumerator<Parameter> GetEnumerator() => _parameters.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Element
{
    string _name;
    ElementId _typeId = ElementId.InvalidElementId;
    List<Parameter> _parameters = new();
    Dictionary<Guid, Entity> _entities = new();

    private protected Element(Document document, string name, Category? category)
    {
        Document = document ?? throw new ArgumentNullException(nameof(document));
        _name = name;
        Category = category;
        Id = document.Add(this);
    }

    public ElementId Id { get; private set; }
    public Document Document { get; }
    public Category? Category { get; }
    public virtual string Name => _name;

    public ParameterSet Parameters => new(_parameters);

    public Parameter? LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);

    public Parameter? get_Parameter(BuiltInParameter parameterId) =>
        _parameters.FirstOrDefault(p => p.BuiltIn == parameterId);

    /// <summary>
    /// The element's own materials (its type's layers and its material parameters), or with
    /// returnPaintMaterials the materials painted on its faces.
    /// </summary>
    public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) =>
        (returnPaintMaterials ? Document.PaintedMaterials(Id) : OwnMaterials()).Distinct().ToList();

    private protected virtual IEnumerable<ElementId> OwnMaterials() =>
        _parameters.Where(p => p.StorageType == StorageType.ElementId
                               && p.Definition.GetDataType() == SpecTypeId.Reference.Material)
            .Select(p => p.AsElementId()).Where(id => id != ElementId.InvalidElementId);

    /// <summary>Null for an element without geometry.</summary>
    public virtual GeometryElement? get_Geometry(Options options) => null;

    /// <summary>The face a reference names, taken from fresh geometry.</summary>
    public GeometryObject? GetGeometryObjectFromReference(Reference reference) =>
        reference.ElementId != Id
            ? null
            : get_Geometry(new Options())?.OfType<Solid>()
                .SelectMany(s => s.Faces).FirstOrDefault(f => f.Index == reference.FaceIndex);

    /// <summary>An invalid entity when none of that schema is stored.</summary>
    public Entity GetEntity(Schema schema) =>
        _entities.TryGetValue(schema.GUID, out var entity) ? entity.Copy() : new Entity();

    public void SetEntity(Entity entity)
    {
        if (!entity.IsValid()) throw new Exceptions.ArgumentException("The entity is not valid.");
        var guid = entity.Schema!.GUID;
        var had = _entities.TryGetValue(guid, out var old);
        Document.Record(() => { if (had) _entities[guid] = old!; else _entities.Remove(guid); });
        _entities[guid] = entity.Copy();
    }

    public ElementId GetTypeId() => _typeId;

    /// <summary>Only to another type of the same class as the current one.</summary>
    public ElementId ChangeTypeId(ElementId typeId)
    {
        var current = Document.GetElement(_typeId);
        if (current is null || Document.GetElement(typeId) is not ElementType type || type.GetType() != current.GetType())
            throw new Exceptions.ArgumentException($"Element {typeId} is not a type this element can take.");
        Change(_typeId, typeId, v => _typeId = v);
        return Id;
    }

    internal void SetTypeId(ElementId typeId) => _typeId = typeId;

    internal Parameter Define(string name, BuiltInParameter? builtIn, ForgeTypeId dataType, StorageType storageType, bool readOnly)
    {
        var parameter = new Parameter(this, name, builtIn, dataType, storageType, readOnly);
        _parameters.Add(parameter);
        return parameter;
    }

    /// <summary>Sets a value, noting how to put the old one back if the transaction rolls back.</summary>
    private protected void Change<T>(T current, T value, Action<T> assign)
    {
        Document.Record(() => assign(current));
        assign(value);
    }

    internal void Rename(string name) => Change(_name, name, v => _name = v);

    /// <summary>Makes a copy of this element, with its own id, name, parameters and entities.</summary>
    private protected Element CopyAs(string name)
    {
        var copy = (Element)MemberwiseClone();
        copy._name = name;
        copy._parameters = _parameters.Select(p => p.CopyFor(copy)).ToList();
        copy._entities = _entities.ToDictionary(e => e.Key, e => e.Value.Copy());
        copy.OnCopied();
        copy.Id = Document.Add(copy);
        return copy;
    }

    private protected virtual void OnCopied() { }
}

public class ElementType : Element
{
    private protected ElementType(Document document, string name, string familyName, Category? category)
        : base(document, name, category) => FamilyName = familyName;

    public string FamilyName { get; }

    /// <summary>A copy under a new name, which no other type of the same class may have (ignoring case).</summary>
    public ElementType Duplicate(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || Document.Elements.Any(e =>
                e.GetType() == GetType() && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new Exceptions.ArgumentException($"\"{name}\" is empty or already in use by another {GetType().Name}.");
        return (ElementType)CopyAs(name);
    }
}

/// <summary>
/// A placed element with no geometry. Stand-in only: tests make their own, with the parameters
/// they need, through the public constructor and AddParameter.
/// </summary>
public class FamilyInstance : Element
{
    public FamilyInstance(Document document, string name, Category? category) : base(document, name, category) { }

    public Parameter AddParameter(string name, ForgeTypeId dataType, StorageType storageType, bool readOnly) =>
        Define(name, null, dataType, storageType, readOnly);
}

public class Level : Element
{
    internal Level(Document document, string name, double elevation) : base(document, name, Category.Levels) =>
        Elevation = elevation;

    public double Elevation { get; }
}

public enum ViewFamily { ThreeDimensional }

public class ViewFamilyType : ElementType
{
    internal ViewFamilyType(Document document, string name, ViewFamily viewFamily) : base(document, name, name, null) =>
        ViewFamily = viewFamily;

    public ViewFamily ViewFamily { get; }
}

public class View : Element
{
    private protected View(Document document, string name, ElementId typeId) : base(document, name, Category.Views) =>
        SetTypeId(typeId);
}

public class View3D : View
{
    internal View3D(Document document, string name, ElementId typeId) : base(document, name, typeId) { }

    /// <summary>A new 3D view of a 3D view family type.</summary>
    public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) =>
        document.GetElement(viewFamilyTypeId) is ViewFamilyType { ViewFamily: ViewFamily.ThreeDimensional }
            ? new View3D(document, "{3D} " + viewFamilyTypeId, viewFamilyTypeId)
            : throw new Exceptions.ArgumentException($"Element {viewFamilyTypeId} is not a 3D view family type.");

    /// <summary>No view templates are made here, so every view is a plain one.</summary>
    public bool IsTemplate => false;
}
