using System.IO;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace JALLAVAN.Revit;

/// <summary>
/// Builds or updates one Revit material from a package folder. Problems that still leave a usable
/// material are collected in Notes rather than thrown.
/// </summary>
public sealed class MaterialImporter
{
    /// <summary>Millimetres in a foot, Revit's internal length unit.</summary>
    private const double MillimetresPerFoot = 304.8;
    private readonly Document _doc;
    private readonly string _package;
    private readonly Profile _profile;
    private readonly List<string> _notes = [];

    public MaterialImporter(Document doc, string packageFolder)
    {
        _doc = doc;
        _package = packageFolder;
        // The profile is read once, here, so a missing or damaged package fails construction
        // rather than a later import.
        _profile = Profile.Load(packageFolder);
    }

    /// <summary>
    /// Notes build up across every Import and Update on this instance and are never cleared.
    /// </summary>
    public IReadOnlyList<string> Notes => _notes;

    /// <summary>Create a new material populated from the package.</summary>
    public Material Import(string materialName)
    {
        // A taken name gets a counter, so importing "Oak" twice gives "Oak" and then "Oak (2)".
        // Textures and patterns go under that name, so they never replace another material's.
        string name = UniqueName(materialName);
        // Textures are copied before the material exists so the appearance can point its bitmaps
        // at the copied folder.
        string textureFolder = CopyTextures(name);
        // Both patterns are optional: a package with no drafting entry, or no patterns at all
        // (a colour and a roughness map), still makes a usable material.
        FillPatternElement surface = LoadPattern(_profile.Patterns.Surface, name,
            FillPatternTarget.Model);
        // The " (cut)" suffix gives the drafting pattern a different name from the surface
        // pattern, which carries the bare material name.
        FillPatternElement cut = LoadPattern(PreferredDraftingPattern(),
            name + " (cut)", FillPatternTarget.Drafting);

        ElementId id = Material.Create(_doc, name);
        Material material = (Material)_doc.GetElement(id);
        if (surface != null) material.SurfaceForegroundPatternId = surface.Id;
        if (cut != null) material.CutForegroundPatternId = cut.Id;

        ApplyAppearance(material, materialName, textureFolder);
        ApplyShading(material, _package, _profile, _notes);
        ApplyParameters(material);
        return material;
    }

    /// <summary>
    /// Refresh a material's shading colour and its surface and cut fill patterns from the saved
    /// package, leaving everything else untouched. A missing or damaged package is skipped
    /// silently; notes are returned so the caller can show them.
    /// </summary>
    public static IReadOnlyList<string> Refresh(Document doc, Material material, string packageFolder)
    {
        var notes = new List<string>();
        Profile profile;
        // Only these three exception types count as a damaged package; anything else from
        // Profile.Load still propagates.
        try { profile = Profile.Load(packageFolder); }
        catch (Exception e) when (e is IOException or JsonException or InvalidDataException) { return notes; }
        // Only put back what was never chosen: a shading colour the user has set stands.
        if (IsUnset(material.Color)) ApplyShading(material, packageFolder, profile, notes);

        // Redraw only edits a pattern already assigned to the slot; it never creates one or
        // reassigns the slot.
        void Redraw(ElementId id, string relative, FillPatternTarget target)
        {
            if (string.IsNullOrWhiteSpace(relative)) return;
            if (doc.GetElement(id) is not FillPatternElement fpe) return;
            string file = Path.Combine(packageFolder, relative.Replace('/', Path.DirectorySeparatorChar));
            // A pattern of the other target, such as a model pattern on the cut slot, is left
            // alone rather than redrawn as the wrong kind.
            if (!File.Exists(file) || fpe.GetFillPattern().Target != target) return;
            try
            {
                if (PatFile.Refresh(fpe, file, target))
                    notes.Add("The fill pattern “" + fpe.Name + "” was redrawn from the package.");
            }
            catch (Exception e) when (e is InvalidDataException or Autodesk.Revit.Exceptions.ArgumentException)
            {
                // A damaged file or a pattern that cannot be edited leaves the pattern as it was.
                notes.Add("The fill pattern “" + fpe.Name + "” could not be redrawn: " + e.Message);
            }
        }

        Redraw(material.SurfaceForegroundPatternId, profile.Patterns.Surface, FillPatternTarget.Model);
        // Prefer the 1:50 drafting pattern, then 1:100, then any.
        string cut = new[] { "1:50", "1:100" }.Select(s => profile.Patterns.Drafting.GetValueOrDefault(s))
            .FirstOrDefault(f => f != null) ?? profile.Patterns.Drafting.Values.FirstOrDefault();
        Redraw(material.CutForegroundPatternId, cut, FillPatternTarget.Drafting);
        return notes;
    }

    /// <summary>
    /// True when the colour is invalid or pure black, which is taken as never having been set.
    /// </summary>
    private static bool IsUnset(Color colour)
        => !colour.IsValid || (colour.Red == 0 && colour.Green == 0 && colour.Blue == 0);

    /// <summary>
    /// Set a material's shading colour to the average colour of the package's base-colour map.
    /// A map it cannot be read from is passed over with a note rather than failing the import.
    /// </summary>
    private static void ApplyShading(Material material, string package, Profile profile, List<string> notes)
    {
        string baseColor = profile.Appearance.BaseColor;
        string file = string.IsNullOrWhiteSpace(baseColor)
            ? null : Path.Combine(package, baseColor.Replace('/', Path.DirectorySeparatorChar));
        // With no base-colour map, or a path that does not exist, the colour stays as it was and
        // no note is added.
        if (file == null || !File.Exists(file)) return;
        Color colour;
        try { colour = Average(file); }
        // A corrupt or unsupported image is passed over, with a note, rather than failing the
        // import: the shading colour is the one piece of this nothing else depends on.
        catch (Exception e) when (e is IOException or NotSupportedException or FileFormatException
            or UnauthorizedAccessException)
        {
            notes.Add("The shading colour could not be taken from the colour map: " + e.Message);
            return;
        }
        material.Color = colour;
        // Shade with this colour rather than with the render appearance.
        material.UseRenderAppearanceForShading = false;
        // Shading is made fully opaque, whatever transparency the material had before.
        material.Transparency = 0;
    }

    /// <summary>
    /// Average a colour map down to one colour, the way the map looks at a distance. The map is
    /// decoded at a width of 64 pixels, which is plenty for an average.
    /// </summary>
    public static Color Average(string file)
    {
        // OnLoad reads the whole file at EndInit, so decode errors surface there, inside the
        // caller's catch. Setting only the width keeps the aspect ratio: a 2048×1024 map decodes
        // to 64×32.
        var source = new System.Windows.Media.Imaging.BitmapImage();
        source.BeginInit();
        source.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        source.DecodePixelWidth = 64;
        source.UriSource = new Uri(file);
        source.EndInit();
        // Bgr32 gives four bytes per pixel in blue, green, red, unused order, whatever the source
        // format. The loop's offsets rely on this. Alpha is dropped, so transparent areas count at
        // their colour.
        var rgb = new System.Windows.Media.Imaging.FormatConvertedBitmap(
            source, System.Windows.Media.PixelFormats.Bgr32, null, 0);
        int stride = rgb.PixelWidth * 4;
        var pixels = new byte[stride * rgb.PixelHeight];
        rgb.CopyPixels(pixels, stride, 0);
        // Sums are kept as long so they stay in range for whatever size the decode produces.
        long blue = 0, green = 0, red = 0;
        int count = pixels.Length / 4;
        for (int i = 0; i < pixels.Length; i += 4)
        {
            blue += pixels[i];
            green += pixels[i + 1];
            red += pixels[i + 2];
        }
        // Integer division truncates: a red total of 261,000 over 2048 pixels is 127.44, stored as
        // 127.
        return new Color((byte)(red / count), (byte)(green / count), (byte)(blue / count));
    }

    /// <summary>Apply the package on top of what a material already has.</summary>
    public void Update(Material material, string version)
    {
        // The package version is part of the texture folder's name, so the textures of a new
        // version are copied afresh rather than over the ones in use.
        string stamp = new string(version.Where(char.IsLetterOrDigit).Take(8).ToArray());
        // The folder name is the material name plus up to eight letters and digits of the version.
        // For example, "2.1.0-beta" gives "Oak 210beta".
        string textureFolder = CopyTextures(material.Name + " " + stamp);
        FillPatternElement surface = LoadPattern(_profile.Patterns.Surface, material.Name,
            FillPatternTarget.Model);
        FillPatternElement cut = LoadPattern(PreferredDraftingPattern(),
            material.Name + " (cut)", FillPatternTarget.Drafting);
        if (surface != null) material.SurfaceForegroundPatternId = surface.Id;
        if (cut != null) material.CutForegroundPatternId = cut.Id;
        // Update keeps the material's current name. A fresh appearance asset with a unique name is
        // still duplicated and assigned.
        ApplyAppearance(material, material.Name, textureFolder);
        ApplyShading(material, _package, _profile, _notes);
        ApplyParameters(material);
    }

    /// <summary>The 1:50 drafting pattern, else the 1:100 one, else any, else none.</summary>
    private string PreferredDraftingPattern()
    {
        foreach (string scale in new[] { "1:50", "1:100" })
        {
            if (_profile.Patterns.Drafting.TryGetValue(scale, out string relative)) return relative;
        }
        // With neither preferred scale present, the first entry in enumeration order is used.
        foreach (string relative in _profile.Patterns.Drafting.Values) return relative;
        return null;
    }

    private FillPatternElement LoadPattern(string relative, string name, FillPatternTarget target)
    {
        // A blank path means the package has no such pattern, so no note is added.
        if (string.IsNullOrWhiteSpace(relative)) return null;
        string file = Path.Combine(_package, relative.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(file))
        {
            _notes.Add("Pattern file missing, skipped: " + relative);
            return null;
        }
        // Any failure becomes a note, so one bad pattern leaves that slot as it was instead of
        // aborting the import.
        try { return PatFile.CreateOrReplace(_doc, file, name, target); }
        catch (Exception e)
        {
            _notes.Add("Pattern " + relative + " could not be created: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Copy the package textures next to the project so the material does not depend on
    /// the library staying where it is.
    /// </summary>
    private string CopyTextures(string materialName)
    {
        // An unsaved document has no path yet.
        string project = string.IsNullOrEmpty(_doc.PathName)
            ? null : Path.GetDirectoryName(_doc.PathName);
        if (project == null)
        {
            _notes.Add("The document has not been saved, so textures are referenced from this computer.");
            // Textures go to "revit-textures" inside the package. If that cannot be written
            // either, bitmaps point at the package folder itself, which Connect searches in the
            // package's own layout first.
            string scratch = Path.Combine(_package, "revit-textures");
            return WriteTextures(scratch) ? scratch : _package;
        }
        // Beside a saved document, each material's textures go in their own folder under
        // JALLAVAN.
        string target = Path.Combine(project, "JALLAVAN", Sanitise(materialName));
        if (WriteTextures(target)) return target;
        _notes.Add("Textures could not be written beside the project; they are referenced "
            + "from this computer's JALLAVAN folder instead.");
        string scratch2 = Path.Combine(_package, "revit-textures");
        return WriteTextures(scratch2) ? scratch2 : _package;
    }

    /// <summary>
    /// Copy the package textures into a folder, resampling them through RevitTexture where it
    /// can and copying them as they are where it cannot.
    ///
    /// Returns false where nothing could be written to the folder at all, so the caller takes
    /// the next one or falls back to the package itself.
    /// </summary>
    private bool WriteTextures(string target)
    {
        try
        {
            // The outer catch also covers the fallback File.Copy. So one copy that fails with
            // IOException makes the whole folder count as unwritten, even when other maps were
            // already written.
            Directory.CreateDirectory(target);
            foreach (string relative in new[] { _profile.Appearance.BaseColor,
                _profile.Appearance.Roughness, _profile.Appearance.Normal,
                _profile.Appearance.Height, _profile.Appearance.Metallic })
            {
                if (string.IsNullOrWhiteSpace(relative)) continue;
                string source = Path.Combine(_package, relative.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(source)) continue;
                // The same file name as in the package, whatever folder it sits in there, which
                // is one of the names Connect looks for.
                string destination = Path.Combine(target, Path.GetFileName(source));
                try { RevitTexture.Write(source, destination); }
                catch (Exception e) when (e is NotSupportedException or FileFormatException
                    or ArgumentException or InvalidOperationException)
                {
                    // A map that cannot be resampled is copied as it is.
                    File.Copy(source, destination, overwrite: true);
                    _notes.Add(relative + " was copied without resampling: " + e.Message);
                }
            }
            // True once the folder exists, even when the package names no map that could be found.
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            _notes.Add("Textures could not be written to " + target + ": " + e.Message);
            return false;
        }
    }

    private void ApplyAppearance(Material material, string materialName, string textureFolder)
    {
        AppearanceAssetElement template = FindGenericTemplate();
        // Without a template the material has no appearance, but shading and parameters are still
        // applied afterwards.
        if (template == null)
        {
            _notes.Add("No generic appearance asset was found to base this material on; "
                + "the material was created without an appearance.");
            return;
        }
        // Editing always happens on a duplicate, so the template and any material sharing it are
        // never changed.
        AppearanceAssetElement copy = template.Duplicate(UniqueAssetName(materialName));
        material.AppearanceAssetId = copy.Id;

        // The edits apply only through this scope and only once Commit runs.
        using var edit = new AppearanceAssetEditScope(_doc);
        Autodesk.Revit.DB.Visual.Asset asset = edit.Start(copy.Id);
        // SampleSizeMm must hold at least two values, width then height, in millimetres.
        double width = _profile.Appearance.SampleSizeMm[0];
        double height = _profile.Appearance.SampleSizeMm[1];
        Connect(asset, Generic.GenericDiffuse, _profile.Appearance.BaseColor, textureFolder, width, height);
        Connect(asset, Generic.GenericBumpMap, _profile.Appearance.Normal, textureFolder, width, height);
        if (asset.FindByName(Generic.GenericBumpAmount) is AssetPropertyDouble bumpAmount)
            bumpAmount.Value = 1;
        if (_profile.Appearance.Roughness != null
            && asset.FindByName(Generic.GenericGlossiness) is AssetPropertyDouble gloss)
        {
            // Glossiness is the opposite of roughness, so the roughness map goes in inverted.
            Connect(asset, Generic.GenericGlossiness, _profile.Appearance.Roughness, textureFolder, width, height,
                true);
            // Checked after the call because Connect returns quietly when the texture or its
            // bitmap cannot be found.
            if (gloss.NumberOfConnectedProperties == 0)
                _notes.Add("Roughness could not be connected; the appearance uses a flat glossiness.");
        }
        edit.Commit(true);
        // A missing convention also produces this note, since null does not equal "opengl".
        if (!string.Equals(_profile.Appearance.NormalConvention, "opengl",
                StringComparison.OrdinalIgnoreCase))
            _notes.Add("The package's normals are " + _profile.Appearance.NormalConvention
                + "; Revit reads OpenGL, so the green channel may need inverting.");
    }

    /// <summary>
    /// Connect one map as a bitmap on an appearance property, or nothing where the package names
    /// no map for it, scaled to the real-world size the textures were authored for.
    /// </summary>
    private void Connect(Autodesk.Revit.DB.Visual.Asset asset, string propertyName, string relative,
        string textureFolder, double widthMm, double heightMm, bool invert = false)
    {
        if (string.IsNullOrWhiteSpace(relative)) return;
        // The package's own layout first, then the flat file name the copied folder uses.
        string file = new[] { Path.Combine(textureFolder, relative.Replace('/', Path.DirectorySeparatorChar)),
            Path.Combine(textureFolder, Path.GetFileName(relative)) }
            .FirstOrDefault(File.Exists);
        if (file == null)
        {
            _notes.Add("Texture missing, not connected: " + relative);
            return;
        }
        AssetProperty found = asset.FindByName(propertyName);
        if (found == null)
        {
            _notes.Add("This appearance schema has no " + propertyName + "; that map was not connected.");
            return;
        }
        // With more than one connection, the connected assets are removed before a UnifiedBitmap
        // is added. A single existing connection is left in place and filled in below.
        if (found.NumberOfConnectedProperties > 1) found.RemoveConnectedAsset();
        if (found.NumberOfConnectedProperties == 0) found.AddConnectedAsset("UnifiedBitmap");
        Autodesk.Revit.DB.Visual.Asset bitmap = ProjectMaterials.Bitmap(found);
        if (bitmap == null) return;
        if (bitmap.FindByName(UnifiedBitmap.UnifiedbitmapBitmap) is AssetPropertyString path)
            path.Value = file;
        // The millimetre size is converted into the property's own unit; 600 mm becomes about 1.97
        // if that unit is feet.
        if (bitmap.FindByName(UnifiedBitmap.TextureRealWorldScaleX) is AssetPropertyDistance scaleX)
            scaleX.Value = UnitUtils.Convert(widthMm, UnitTypeId.Millimeters, scaleX.GetUnitTypeId());
        if (bitmap.FindByName(UnifiedBitmap.TextureRealWorldScaleY) is AssetPropertyDistance scaleY)
            scaleY.Value = UnitUtils.Convert(heightMm, UnitTypeId.Millimeters, scaleY.GetUnitTypeId());
        if (invert && bitmap.FindByName(UnifiedBitmap.UnifiedbitmapInvert) is AssetPropertyBoolean inv)
            inv.Value = true;
    }

    /// <summary>
    /// A generic appearance asset to copy: the first with at most one map on its diffuse and
    /// bump slots, or else the first generic one found.
    /// </summary>
    private AppearanceAssetElement FindGenericTemplate()
    {
        // Assets whose rendering asset cannot be read, or that have no generic diffuse property,
        // are skipped. The fallback is the first usable asset, taken only when every candidate has
        // more than one map on a slot.
        AppearanceAssetElement fallback = null;
        foreach (AppearanceAssetElement candidate in new FilteredElementCollector(_doc)
            .OfClass(typeof(AppearanceAssetElement)).Cast<AppearanceAssetElement>())
        {
            Autodesk.Revit.DB.Visual.Asset asset;
            try { asset = candidate.GetRenderingAsset(); }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { continue; }
            AssetProperty diffuse = asset.FindByName(Generic.GenericDiffuse);
            if (diffuse == null) continue;
            fallback ??= candidate;
            int bump = asset.FindByName(Generic.GenericBumpMap)?.NumberOfConnectedProperties ?? 0;
            if (diffuse.NumberOfConnectedProperties <= 1 && bump <= 1) return candidate;
        }
        return fallback;
    }

    /// <summary>Write the package's text parameters onto the material where it can take them.</summary>
    private void ApplyParameters(Material material)
    {
        foreach (KeyValuePair<string, string> pair in _profile.Parameters)
        {
            // Blank values are skipped without a note. LookupParameter takes the first parameter
            // with that name.
            if (string.IsNullOrWhiteSpace(pair.Value)) continue;
            Parameter parameter = material.LookupParameter(pair.Key);
            if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.String)
                _notes.Add("Parameter '" + pair.Key + "' is not writable on this material; it was skipped.");
            else
                parameter.Set(pair.Value);
        }
    }

    /// <summary>
    /// Write a product's manufacturer, model, code and keynote into the material's own
    /// parameters. Returns the labels of the parameters that changed.
    /// </summary>
    public static IReadOnlyList<string> ApplyIdentity(Material material, ProductIdentity identity)
    {
        var changed = new List<string>();
        if (identity == null) return changed;
        // The first classification with a code stands in for the keynote only when the product has
        // no keynote.
        ClassificationCode classification = identity.Classification?
            .FirstOrDefault(c => !string.IsNullOrWhiteSpace(c.Code));
        var fields = new (BuiltInParameter Parameter, string Label, string Value)[]
        {
            (BuiltInParameter.ALL_MODEL_MANUFACTURER, "Manufacturer", identity.Manufacturer),
            (BuiltInParameter.ALL_MODEL_MODEL, "Model", identity.ProductName),
            (BuiltInParameter.ALL_MODEL_MARK, "Mark", identity.ProductCode),
            (BuiltInParameter.KEYNOTE_PARAM, "Keynote",
                !string.IsNullOrWhiteSpace(identity.Keynote) ? identity.Keynote : classification?.Code),
        };
        foreach (var (builtIn, label, value) in fields)
        {
            if (string.IsNullOrWhiteSpace(value)) continue;
            Parameter parameter = material.get_Parameter(builtIn);
            // Values are compared trimmed, so an unchanged value is neither set again nor listed
            // as changed.
            if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.String
                || parameter.AsString() == value.Trim())
                continue;
            parameter.Set(value.Trim());
            changed.Add(label);
        }
        return changed;
    }

    /// <summary>A material name not yet taken in the document.</summary>
    private string UniqueName(string wanted)
    {
        string name = Sanitise(wanted);
        // Names compare ignoring case, so "oak" counts as taken when "Oak" exists. The loop ends
        // because the set is finite.
        var taken = new HashSet<string>(new FilteredElementCollector(_doc).OfClass(typeof(Material))
            .Cast<Material>().Select(m => m.Name), StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(name)) return name;
        for (int n = 2; ; n++)
        {
            string candidate = $"{name} ({n})";
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    /// <summary>An appearance asset name not yet taken in the document.</summary>
    private string UniqueAssetName(string wanted)
    {
        string name = Sanitise(wanted) + " appearance";
        var taken = new HashSet<string>(new FilteredElementCollector(_doc).OfClass(typeof(AppearanceAssetElement))
            .Cast<AppearanceAssetElement>().Select(a => a.Name), StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(name)) return name;
        for (int n = 2; ; n++)
        {
            string candidate = $"{name} ({n})";
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    /// <summary>Replace the characters Revit refuses in names, with a fallback for an empty one.</summary>
    private static string Sanitise(string name)
    {
        // For example, "Oak [brushed]" becomes "Oak -brushed-". Trimming comes after replacement,
        // so an all-space name falls back to the default.
        foreach (char c in new[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' })
            name = name.Replace(c, '-');
        name = name.Trim();
        return name.Length != 0 ? name : "JALLAVAN material";
    }
}
