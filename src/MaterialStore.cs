using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace JALLAVAN.Revit;

/// <summary>
/// Marks Revit materials that were created from the jallavan library, and remembers which entry each
/// one came from and the texture size it was authored to.
///
/// The mark rides on the material itself, i.e. in the document, so it survives packages being moved,
/// projects being shared with somebody who has never seen the library, and the library being updated.
/// </summary>
public static class MaterialStore
{
    /// <summary>
    /// Tags are found only under this GUID, so changing it leaves materials already tagged
    /// unrecognised.
    /// </summary>
    private static readonly Guid SchemaId = new Guid("5A1E4C2B-9D3F-4B7A-8E61-2C0F9A7D3B55");
    private const string FieldId = "LibraryId";
    private const string FieldWidth = "TextureWidthMm";
    private const string FieldHeight = "TextureHeightMm";

    /// <summary>
    /// The schema is built on first use by Tag. Find, IdOf and Count only look it up, so before any
    /// tag exists they return null or 0 without creating it.
    /// </summary>
    private static Schema Schema => Schema.Lookup(SchemaId) ?? Build();

    private static Schema Build()
    {
        SchemaBuilder builder = new SchemaBuilder(SchemaId);
        builder.SetSchemaName("JallavanMaterial");
        builder.SetDocumentation("Links a Revit material to the JALLAVAN library entry it was made from.");
        builder.SetReadAccessLevel(AccessLevel.Public);
        // Anyone may read the tag, but writing needs the vendor id set below.
        builder.SetWriteAccessLevel(AccessLevel.Vendor);
        builder.SetVendorId("MTHS");
        builder.AddSimpleField(FieldId, typeof(string));
        builder.AddSimpleField(FieldWidth, typeof(double)).SetSpec(SpecTypeId.Number);
        builder.AddSimpleField(FieldHeight, typeof(double)).SetSpec(SpecTypeId.Number);
        return builder.Finish();
    }

    /// <summary>The jallavan material already holding this library entry, if any.</summary>
    public static Material Find(Document doc, string libraryId)
    {
        Schema schema = Schema.Lookup(SchemaId);
        if (schema == null) return null;
        return new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
            .FirstOrDefault(m =>
            {
                Entity e = m.GetEntity(schema);
                // An invalid entity means the material carries no tag.
                return e.IsValid() && e.Get<string>(FieldId) == libraryId;
            });
    }

    /// <summary>The library entry a material came from, if it is one of ours.</summary>
    public static string IdOf(Material material)
    {
        Schema schema = Schema.Lookup(SchemaId);
        if (schema == null) return null;
        Entity e = material.GetEntity(schema);
        return e.IsValid() ? e.Get<string>(FieldId) : null;
    }

    public static void Tag(Material material, LibraryMaterial entry)
    {
        Entity entity = new Entity(Schema);
        entity.Set(FieldId, entry.Id);
        // Sizes are stored as plain millimetre numbers with the General unit, matching the Number
        // spec of the fields.
        entity.Set(FieldWidth, entry.Texture.WidthMm, UnitTypeId.General);
        entity.Set(FieldHeight, entry.Texture.HeightMm, UnitTypeId.General);
        material.SetEntity(entity);
    }

    public static int Count(Document doc)
    {
        Schema schema = Schema.Lookup(SchemaId);
        if (schema == null) return 0;
        return new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
            .Count(m => m.GetEntity(schema).IsValid());
    }
}
