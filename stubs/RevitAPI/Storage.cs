// Stand-in for Revit's API (RevitAPI.dll: extensible storage, in
// Autodesk.Revit.DB.ExtensibleStorage), written for running the add-in on this machine, where
// Revit cannot be had. Schemas are registered process-wide, as Revit keeps them for the session.
namespace Autodesk.Revit.DB.ExtensibleStorage;

public enum AccessLevel { Public, Vendor }

public class Schema
{
    static readonly Dictionary<Guid, Schema> Registry = new();

    internal Schema(Guid guid, string name, IReadOnlyDictionary<string, FieldBuilder> fields)
    {
        GUID = guid;
        SchemaName = name;
        Fields = fields;
    }

    public Guid GUID { get; }
    internal string SchemaName { get; }

    internal IReadOnlyDictionary<string, FieldBuilder> Fields { get; }

    /// <summary>Null when no schema of that GUID has been built in this process.</summary>
    public static Schema? Lookup(Guid guid)
    {
        lock (Registry) return Registry.TryGetValue(guid, out var schema) ? schema : null;
    }

    internal static void Register(Schema schema)
    {
        lock (Registry)
        {
            if (Registry.ContainsKey(schema.GUID))
                throw new Exceptions.InvalidOperationException($"A schema with GUID {schema.GUID} already exists.");
            Registry.Add(schema.GUID, schema);
        }
    }
}

public class SchemaBuilder
{
    static readonly Type[] Simple =
        { typeof(bool), typeof(short), typeof(int), typeof(float), typeof(double), typeof(string), typeof(Guid), typeof(ElementId), typeof(XYZ), typeof(UV) };

    readonly Guid _guid;
    readonly Dictionary<string, FieldBuilder> _fields = new();
    string _name = "", _vendorId = "";
    AccessLevel _read = AccessLevel.Public, _write = AccessLevel.Public;

    public SchemaBuilder(Guid guid) => _guid = guid;

    public SchemaBuilder SetSchemaName(string schemaName) { _name = schemaName; return this; }
    /// <summary>Documentation is for people reading the schema in Revit; the stand-in keeps none.</summary>
    public SchemaBuilder SetDocumentation(string documentation) => this;
    public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel) { _read = readAccessLevel; return this; }
    public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel) { _write = writeAccessLevel; return this; }
    public SchemaBuilder SetVendorId(string vendorId) { _vendorId = vendorId; return this; }

    public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
    {
        if (string.IsNullOrWhiteSpace(fieldName) || _fields.ContainsKey(fieldName))
            throw new Exceptions.ArgumentException($"The field name \"{fieldName}\" is empty or already used.");
        if (!Simple.Contains(fieldType))
            throw new Exceptions.ArgumentException($"{fieldType} cannot be held in a simple field.");
        return _fields[fieldName] = new FieldBuilder(fieldType);
    }

    /// <summary>Builds the schema and registers it for Schema.Lookup.</summary>
    public Schema Finish()
    {
        if (string.IsNullOrWhiteSpace(_name))
            throw new Exceptions.InvalidOperationException("A schema needs a name.");
        if ((_read != AccessLevel.Public || _write != AccessLevel.Public) && string.IsNullOrWhiteSpace(_vendorId))
            throw new Exceptions.InvalidOperationException("A schema that is not public needs a vendor id.");
        var schema = new Schema(_guid, _name, new Dictionary<string, FieldBuilder>(_fields));
        Schema.Register(schema);
        return schema;
    }
}

public class FieldBuilder
{
    internal FieldBuilder(Type type) => Type = type;

    internal Type Type { get; }
    internal ForgeTypeId? Spec { get; private set; }

    /// <summary>Only for fields holding numbers.</summary>
    public FieldBuilder SetSpec(ForgeTypeId specTypeId)
    {
        if (Type != typeof(double) && Type != typeof(float) && Type != typeof(XYZ) && Type != typeof(UV))
            throw new Exceptions.ArgumentException($"A field of {Type.Name} takes no spec.");
        Spec = specTypeId;
        return this;
    }
}

/// <summary>
/// Values of one schema's fields, stored on an element. A default Entity is invalid. A number
/// field with a spec is set with a unit; length units are kept in feet, General as given.
/// </summary>
public class Entity
{
    Dictionary<string, object?> _values = new();

    public Entity() { }

    public Entity(Schema schema) => Schema = schema ?? throw new ArgumentNullException(nameof(schema));

    public Schema? Schema { get; }

    public bool IsValid() => Schema is not null;

    public void Set<T>(string fieldName, T value)
    {
        var field = Field(fieldName, typeof(T));
        if (field.Spec is not null)
            throw new Exceptions.ArgumentException($"{fieldName} has a spec, so it is set with a unit.");
        _values[fieldName] = value;
    }

    public void Set(string fieldName, double value, ForgeTypeId unitTypeId)
    {
        var field = Field(fieldName, typeof(double));
        if (field.Spec is null)
            throw new Exceptions.ArgumentException($"{fieldName} has no spec, so it is set without a unit.");
        _values[fieldName] = UnitUtils.IsLength(unitTypeId) ? UnitUtils.Convert(value, unitTypeId, UnitTypeId.Feet)
            : unitTypeId == UnitTypeId.General ? value
            : throw new Exceptions.ArgumentException($"{unitTypeId.TypeId} does not suit {fieldName}.");
    }

    /// <summary>The field's stored value; an unset string reads as empty, anything else unset as its default.</summary>
    public T Get<T>(string fieldName)
    {
        Field(fieldName, typeof(T));
        return _values.TryGetValue(fieldName, out var value) ? (T)value!
            : typeof(T) == typeof(string) ? (T)(object)"" : default!;
    }

    internal Entity Copy() => new(Schema!) { _values = new Dictionary<string, object?>(_values) };

    FieldBuilder Field(string fieldName, Type type)
    {
        if (Schema is null) throw new Exceptions.InvalidOperationException("The entity is not valid.");
        if (!Schema.Fields.TryGetValue(fieldName, out var field))
            throw new Exceptions.ArgumentException($"{Schema.SchemaName} has no field \"{fieldName}\".");
        if (field.Type != type)
            throw new Exceptions.ArgumentException($"{fieldName} holds {field.Type.Name}, not {type.Name}.");
        return field;
    }
}
