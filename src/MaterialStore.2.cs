using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace JALLAVAN.Revit;

/// <summary>
/// Remembers which library entry a Revit material came from.
///
/// Stored with the extensible storage API rather than description fields because it has
/// to travel with the project: the same project opened on a machine with no JALLAVAN
/// workspace still knows what it is.
/// </summary>
public static class MaterialStore
{
    /// <summary>
    /// This GUID identifies the schema in every project; changing it orphans existing tags.
    /// </summary>
    private static readonly Guid SchemaId = new("5A1E4C2B-9D3F-4B7A-8E61-2C0F9A7D3B55");
    private const string FieldId = "LibraryId";
    private const string FieldWidth = "TextureWidthMm";
    private const string FieldHeight = "TextureHeightMm";

    /// <summary>
    /// The schema is built on first write only; the readers look it up and return nothing when it
    /// is absent.
    /// </summary>
    private static Schema Schema => Schema.Lookup(SchemaId) ?? Build();

    private static Schema Build()
    {
        var builder = new SchemaBuilder(SchemaId);
        builder.SetSchemaName("JallavanMaterial");
        builder.SetDocumentation("Links a Revit material to the JALLAVAN library entry it was made from.");

        // Readable by any add-in; writable only by this vendor's add-ins.
        builder.SetReadAccessLevel(AccessLevel.Public);
        // Vendor write access needs the vendor id below to match the add-in's registered vendor.
        builder.SetWriteAccessLevel(AccessLevel.Vendor);
        builder.SetVendorId("MTHS");

        builder.AddSimpleField(FieldId, typeof(string));
        builder.AddSimpleField(FieldWidth, typeof(double)).SetSpec(SpecTypeId.Number);
        builder.AddSimpleField(FieldHeight, typeof(double)).SetSpec(SpecTypeId.Number);

        return builder.Finish();
    }

    public static Material? Find(Document doc, string libraryId)
    {
        Schema? schema = Schema.Lookup(SchemaId);
        if (schema is null)
        {
            return null;
        }

        return new FilteredElementCollector(doc)
            .OfClass(typeof(Material))
            .Cast<Material>()
            .FirstOrDefault(m =>
            {
                Entity entity = m.GetEntity(schema);
                // Compares by exact, case-sensitive string; the first matching material wins when
                // duplicates exist.
                return entity.IsValid() && entity.Get<string>(FieldId) == libraryId;
            });
    }

    public static void Tag(Material material, LibraryMaterial entry)
    {
        var entity = new Entity(Schema);
        entity.Set(FieldId, entry.Id);
        // Sizes are stored as plain numbers in millimetres, not as Revit lengths.
        entity.Set(FieldWidth, entry.Texture.WidthMm, UnitTypeId.General);
        entity.Set(FieldHeight, entry.Texture.HeightMm, UnitTypeId.General);
        // SetEntity replaces any earlier tag for this schema, so retagging keeps one entry.
        material.SetEntity(entity);
    }

    public static int Count(Document doc)
    {
        Schema? schema = Schema.Lookup(SchemaId);
        if (schema is null)
        {
            return 0;
        }

        return new FilteredElementCollector(doc)
            .OfClass(typeof(Material))
            .Cast<Material>()
            .Count(m => m.GetEntity(schema).IsValid());
    }
}
