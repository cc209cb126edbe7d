/*
 * Checks MaterialImporter, which builds a material from a package folder, together with PatFile,
 * the reader for hatch pattern files, and ProjectMaterials.Locate for texture paths. Import tests
 * run inside a transaction and inspect the fill patterns, the appearance asset and the notes the
 * importer collects for steps it skipped. Refresh and ApplyIdentity are checked for reporting only
 * what they actually change. PatFile is driven directly with small written files to pin down
 * parsing, dash folding and the conversion of millimetre values to feet.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Xunit;
using static JALLAVAN.Revit.Tests.Support;

namespace JALLAVAN.Revit.Tests;

public class ImportTests
{
    /// <summary>
    /// Follows an asset property to the single bitmap asset connected to it, such as the diffuse
    /// map; a missing slot fails the test with an exception.
    /// </summary>
    static Asset Bitmap(Asset asset, string slot) => asset.FindByName(slot)!.GetSingleConnectedAsset()!;

    /// <summary>
    /// Reads a distance in whatever unit it was stored in and converts it to millimetres, so the
    /// comparison does not depend on the asset's unit.
    /// </summary>
    static double Mm(Asset bitmap, string name)
    {
        var distance = (AssetPropertyDistance)bitmap.FindByName(name)!;
        return UnitUtils.Convert(distance.Value, distance.GetUnitTypeId(), UnitTypeId.Millimeters);
    }

    [Fact]
    public void A_package_imports_as_ImportMaterialCommand_does_it()
    {
        var doc = Project();
        var package = Package();
        var importer = new MaterialImporter(doc, package);
        Material material;
        // Import needs an open transaction; the material it returns is read after the commit.
        using (var paint = new Transaction(doc, "Import JALLAVAN material"))
        {
            paint.Start();
            material = importer.Import("Oak");
            paint.Commit();
        }

        Assert.Equal("Oak", material.Name);
        var surface = ((FillPatternElement)doc.GetElement(material.SurfaceForegroundPatternId)!).GetFillPattern();
        Assert.Equal((FillPatternTarget.Model, 2), (surface.Target, surface.GetFillGrids().Count));
        // The first surface grid's offset is 300 mm in feet, 300 / 304.8, compared to nine places.
        Assert.Equal(300 / 304.8, surface.GetFillGrids()[0].Offset, 9);
        var cut = (FillPatternElement)doc.GetElement(material.CutForegroundPatternId)!;
        Assert.Equal(("Oak (cut)", FillPatternTarget.Drafting), (cut.Name, cut.GetFillPattern().Target));

        var asset = ((AppearanceAssetElement)doc.GetElement(material.AppearanceAssetId)!).GetRenderingAsset();
        var diffuse = Bitmap(asset, Generic.GenericDiffuse);
        Assert.EndsWith("color.png", ((AssetPropertyString)diffuse.FindByName(UnifiedBitmap.UnifiedbitmapBitmap)!).Value);
        // The diffuse map's real-world size comes back as 600 by 300 mm, rounded to six places to
        // absorb conversion error.
        Assert.Equal((600, 300), (Math.Round(Mm(diffuse, UnifiedBitmap.TextureRealWorldScaleX), 6), Math.Round(Mm(diffuse, UnifiedBitmap.TextureRealWorldScaleY), 6)));
        Assert.EndsWith("normal.png", ((AssetPropertyString)Bitmap(asset, Generic.GenericBumpMap).FindByName(UnifiedBitmap.UnifiedbitmapBitmap)!).Value);
        var gloss = Bitmap(asset, Generic.GenericGlossiness);
        Assert.EndsWith("rough.png", ((AssetPropertyString)gloss.FindByName(UnifiedBitmap.UnifiedbitmapBitmap)!).Value);
        // The roughness map sits in the glossiness slot, so the bitmap must be inverted.
        Assert.True(((AssetPropertyBoolean)gloss.FindByName(UnifiedBitmap.UnifiedbitmapInvert)!).Value);

        Assert.Equal("Oak boards", material.LookupParameter("Description")!.AsString());
        // Notes record what the importer skipped instead of failing: a parameter it could not
        // write, and textures left at local paths because the document has no saved location.
        Assert.Contains("Parameter 'Cost' is not writable on this material; it was skipped.", importer.Notes);
        Assert.Contains("The document has not been saved, so textures are referenced from this computer.", importer.Notes);
    }

    [Fact]
    public void Importing_again_gives_a_unique_name_leaves_the_first_alone_and_a_missing_pattern_is_a_note()
    {
        var doc = Project();
        var first = Change(doc, () => new MaterialImporter(doc, Package()).Import("Oak"));
        // The second package names a drafting pattern file that does not exist, and its surface
        // pattern is rewritten to a single grid.
        var package = Package(drafting: "patterns/missing.pat");
        File.WriteAllText(Path.Combine(package, "patterns", "surface.pat"), "*Tile\n0, 0,0, 0,150\n");
        var importer = new MaterialImporter(doc, package);
        var second = Change(doc, () => importer.Import("Oak"));

        Assert.Equal(("Oak", "Oak (2)"), (first.Name, second.Name));
        // The second package's pattern stands under its own name; the first material keeps its own.
        Assert.Equal(2, ((FillPatternElement)doc.GetElement(first.SurfaceForegroundPatternId)!).GetFillPattern().GetFillGrids().Count);
        // Names clash without regard to case: "oak" meets Oak and Oak (2), so it becomes "oak
        // (3)".
        Assert.Equal("oak (3)", Change(doc, () => new MaterialImporter(doc, Package()).Import("oak")).Name);
        // The square brackets in the requested name become dashes.
        Assert.Equal("Oak -brushed-", Change(doc, () => new MaterialImporter(doc, Package()).Import("Oak [brushed]")).Name);
        Assert.Contains("Pattern file missing, skipped: patterns/missing.pat", importer.Notes);
        // The missing drafting pattern leaves the cut pattern unset instead of failing the import.
        Assert.Equal(ElementId.InvalidElementId, second.CutForegroundPatternId);
    }

    [Fact]
    public void Identity_reaches_the_material_with_the_classification_as_keynote_and_only_changes_count()
    {
        var doc = Project();
        var material = NewMaterial(doc, "Brick");
        // The product code has spaces to trim, the keynote is empty and the first classification
        // code is blank, so the keynote is expected to come from B2010.
        var identity = new ProductIdentity
        {
            Manufacturer = "Kiln & Co", ProductName = "Red Stock", ProductCode = " RS-220 ", Keynote = "",
            Classification = [new ClassificationCode { Code = " " }, new ClassificationCode { Code = "B2010" }],
        };

        // ApplyIdentity returns the names of the parameters it wrote, in this order; Mark gets the
        // trimmed code and Keynote the first non-blank classification.
        Assert.Equal(["Manufacturer", "Model", "Mark", "Keynote"], Change(doc, () => MaterialImporter.ApplyIdentity(material, identity)));
        Assert.Equal("RS-220", material.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)!.AsString());
        Assert.Equal("B2010", material.get_Parameter(BuiltInParameter.KEYNOTE_PARAM)!.AsString());
        // A second call with the same identity changes nothing and returns an empty list, and so
        // does a null identity.
        Assert.Empty(MaterialImporter.ApplyIdentity(material, identity));
        Assert.Empty(MaterialImporter.ApplyIdentity(material, null!));
    }

    [Fact]
    public void Refresh_redraws_a_changed_pattern_and_keeps_a_chosen_colour()
    {
        var doc = Project();
        var package = Package();
        var material = Change(doc, () => new MaterialImporter(doc, package).Import("Oak"));
        // A refresh right after import finds nothing different and gives no notes.
        Assert.Empty(Change(doc, () => MaterialImporter.Refresh(doc, material, package)));

        File.WriteAllText(Path.Combine(package, "patterns", "surface.pat"), "*Tile\n0, 0,0, 0,150\n");
        // A colour chosen in the project after import must survive the refresh.
        Change(doc, () => material.Color = new Color(10, 20, 30));
        var notes = Change(doc, () => MaterialImporter.Refresh(doc, material, package));

        Assert.Equal(["The fill pattern “Oak” was redrawn from the package."], notes);
        Assert.Single(((FillPatternElement)doc.GetElement(material.SurfaceForegroundPatternId)!).GetFillPattern().GetFillGrids());
        Assert.Equal((10, 20, 30), (material.Color.Red, material.Color.Green, material.Color.Blue));
        // A package folder that does not exist gives no notes rather than an error.
        Assert.Empty(MaterialImporter.Refresh(doc, material, Path.Combine(package, "absent")));
    }

    [Fact]
    public void A_declared_texture_is_found_beside_the_model_or_by_its_file_name()
    {
        var doc = Project();
        var folder = Directory.CreateTempSubdirectory("model-").FullName;
        // The model is saved first, so its folder becomes the base that Locate searches.
        doc.SaveAs(Path.Combine(folder, "model.rvt"), new SaveAsOptions());
        Directory.CreateDirectory(Path.Combine(folder, "maps"));
        File.WriteAllText(Path.Combine(folder, "maps", "oak.png"), "");
        File.WriteAllText(Path.Combine(folder, "slate.png"), "");

        Assert.Equal(Path.Combine(folder, "maps", "oak.png"), ProjectMaterials.Locate("maps/oak.png", doc));
        // The full path belongs to another machine; only its file name is found, beside the model.
        Assert.Equal(Path.Combine(folder, "slate.png"), ProjectMaterials.Locate("/another/machine/slate.png | x.png", doc));
        Assert.Null(ProjectMaterials.Locate("maps/none.png", doc));
    }

    /// <summary>
    /// Writes the text to a new temporary file and returns its path for PatFile to open.
    /// </summary>
    static string Pat(string text)
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, text);
        return file;
    }

    /// <summary>
    /// Millimetres per foot: pattern values are read in millimetres and stored in feet, so expected
    /// values are divided by this.
    /// </summary>
    const double Foot = 304.8;

    [Fact]
    public void PatFile_reads_only_usable_lines_and_flips_a_negative_offset()
    {
        // Only the last line is a usable grid; the comment, header, short line, non-numeric line
        // and zero-offset line are all dropped.
        var pattern = PatFile.Read(Pat("; comment\n*Header, words\n1, 2, 3\n45, x, 0, 0, 5\n0, 0,0, 0,0\n0, 0,0, 2,-10, 5,-3\n"),
            "P", FillPatternTarget.Model);

        var grid = Assert.Single(pattern.GetFillGrids());
        // The offset -10 flips to 10, and the shift 2 flips sign with it to -2, both in feet.
        Assert.Equal((10 / Foot, -2 / Foot), (grid.Offset, grid.Shift));
        Assert.Equal([5 / Foot, 3 / Foot], grid.GetSegments());
        // The only grid here has zero offset, so no usable line is left and Read throws.
        Assert.Throws<InvalidDataException>(() => PatFile.Read(Pat("*Only a header\n0, 0,0, 0,0\n"), "P", FillPatternTarget.Model));
    }

    [Fact]
    public void PatFile_folds_a_leading_gap_a_trailing_dash_and_a_dot_into_dashes_and_origin()
    {
        // Runs Apply on a plain grid with offset 1 and origin 0 to see how a dash list folds into
        // segments and origin; these lengths are not scaled by Foot.
        FillGrid Fold(params double[] dashes)
        {
            var grid = new FillGrid { Angle = 0, Origin = new UV(0, 0), Offset = 1 };
            PatFile.Apply(grid, dashes);
            return grid;
        }

        // A leading gap of 2 moves the origin to U = 2 and joins the trailing gap of 1, giving
        // segments 5 and 3.
        var gap = Fold(-2, 5, -1);
        Assert.Equal([5.0, 3.0], gap.GetSegments());
        Assert.Equal(2, gap.Origin.U, 9);
        // The trailing dash 2 joins the leading 5 to make 7, and the origin moves back by 2 so the
        // dashes stay in place.
        var trailing = Fold(5, -3, 2);
        Assert.Equal([7.0, 3.0], trailing.GetSegments());
        Assert.Equal(-2, trailing.Origin.U, 9);
        // A zero-length dot becomes a 0.8 mm dash in feet, and the gap is kept as given.
        var dot = Fold(0, -1).GetSegments();
        Assert.Equal((0.8 / Foot, 1.0), (dot[0], dot[1]));
        // A lone dash with no gap gives no segments, that is, a solid line.
        Assert.Empty(Fold(4).GetSegments());
    }

    [Fact]
    public void PatFile_Refresh_writes_only_when_the_file_changed()
    {
        var doc = Project();
        var file = Pat(Grid);
        var element = Change(doc, () => PatFile.CreateOrReplace(doc, file, "Tile", FillPatternTarget.Model));

        // Refresh returns false while the file matches what the element holds, and true once the
        // file has changed.
        Assert.False(Change(doc, () => PatFile.Refresh(element, file, FillPatternTarget.Model)));
        File.WriteAllText(file, "*Tile\n0, 0,0, 0,100\n");
        Assert.True(Change(doc, () => PatFile.Refresh(element, file, FillPatternTarget.Model)));
        // CreateOrReplace with a name already in use gives back the same element rather than a new
        // one.
        Assert.Same(element, Change(doc, () => PatFile.CreateOrReplace(doc, file, "Tile", FillPatternTarget.Model)));
    }
}
