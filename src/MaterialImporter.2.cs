/*
 * Builds one Revit material from a package folder whose revit-profile.json is read once, in the
 * constructor. Import picks a free name, copies the texture maps beside the saved project, creates
 * surface and cut fill patterns, creates the material, then duplicates an existing generic
 * appearance asset and wires bitmaps into it before writing string parameters. Missing files,
 * failed patterns and unwritable parameters become entries in Notes rather than exceptions, so an
 * import still finishes with whatever could be made. ApplyIdentity is a separate static step that
 * works on any material and reports the labels it changed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace JALLAVAN.Revit;

/// <summary>
/// Turns a package folder into a Revit material: a surface pattern, a cut pattern,
/// and an appearance asset for rendering.
/// Runs inside one transaction; the caller owns it.
/// </summary>
public sealed class MaterialImporter
{
    private const double MillimetresPerFoot = 304.8;

    private readonly Document _doc;
    private readonly string _package;
    private readonly Profile _profile;
    /// <summary>
    /// Only ever appended to, so calling Import twice on one instance leaves the notes of both runs
    /// in Notes.
    /// </summary>
    private readonly List<string> _notes = new();

    public MaterialImporter(Document doc, string packageFolder)
    {
        _doc = doc;
        _package = packageFolder;
        // Load throws when the folder has no revit-profile.json, so a non-package folder fails
        // here, before anything touches the document.
        _profile = Profile.Load(packageFolder);
    }

    /// <summary>Things that were mapped approximately or skipped, for the result dialog.</summary>
    public IReadOnlyList<string> Notes => _notes;

    public Material Import(string materialName)
    {
        // The material name is made unique against existing materials, so importing the same
        // package twice yields "Name (2)" rather than failing. Textures and patterns go under that
        // name, so they never replace another material's.
        string name = UniqueName(materialName);

        // Textures must live somewhere the model keeps on disk, or the appearance breaks
        // the moment the package folder moves. Copy next to the saved project.
        string textureFolder = CopyTextures(name);

        // The surface pattern takes the material's final name, so a second import of the same
        // package gets its own pattern instead of sharing the first one's.
        FillPatternElement? surface = LoadPattern(_profile.Patterns.Surface, name, FillPatternTarget.Model);
        // The cut pattern is chosen by drafting scale rather than taken from the profile's cut
        // entry, and the " (cut)" suffix keeps its name apart from the surface pattern.
        FillPatternElement? cut = LoadPattern(
            PreferredDraftingPattern(),
            name + " (cut)",
            FillPatternTarget.Drafting);

        ElementId materialId = Material.Create(_doc, name);
        var material = (Material)_doc.GetElement(materialId);

        if (surface is not null)
        {
            material.SurfaceForegroundPatternId = surface.Id;
        }
        if (cut is not null)
        {
            material.CutForegroundPatternId = cut.Id;
        }

        // Receives the name as asked, not the uniqued one; UniqueAssetName makes the asset name
        // free on its own.
        ApplyAppearance(material, materialName, textureFolder);
        ApplyParameters(material);
        return material;
    }

    /// <summary>
    /// Example: drafting keys {"1:100", "1:20"} skip "1:50", match "1:100" and return its path; an
    /// empty dictionary yields null, and LoadPattern then creates no cut pattern.
    /// </summary>
    private string? PreferredDraftingPattern()
    {
        // 1:50 reads as a materials drawing; fall back to whatever is there.
        foreach (string scale in new[] { "1:50", "1:100" })
        {
            if (_profile.Patterns.Drafting.TryGetValue(scale, out string? path))
            {
                return path;
            }
        }
        return _profile.Patterns.Drafting.Values.FirstOrDefault();
    }

    /// <summary>
    /// Returns null for a blank path, a missing file or a failed creation, and notes the last two,
    /// so the caller only has to test for null before assigning the pattern.
    /// </summary>
    private FillPatternElement? LoadPattern(string? relative, string name, FillPatternTarget target)
    {
        if (string.IsNullOrWhiteSpace(relative))
        {
            return null;
        }

        // Profile paths use forward slashes; they are turned into platform separators before being
        // joined onto the package folder.
        string full = Path.Combine(_package, relative.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(full))
        {
            _notes.Add($"Pattern file missing, skipped: {relative}");
            return null;
        }

        try
        {
            return PatFile.CreateOrReplace(_doc, full, name, target);
        }
        catch (Exception ex)
        {
            _notes.Add($"Pattern {relative} could not be created: {ex.Message}");
            return null;
        }
    }

    /// <summary>Copies only the files this material actually uses, not the whole package.</summary>
    private string CopyTextures(string materialName)
    {
        // An unsaved project has no folder to copy into, so the maps are referenced inside the
        // package and break if it moves.
        if (string.IsNullOrEmpty(_doc.PathName))
        {
            _notes.Add("The document has not been saved, so textures are referenced in place.");
            return _package;
        }

        string? host = Path.GetDirectoryName(_doc.PathName);
        if (host is null)
        {
            return _package;
        }

        // Layout is <project folder>\JALLAVAN\<sanitised material name>; since the name is already
        // unique, two imports of one package get separate folders.
        string folder = Path.Combine(host, "JALLAVAN", Sanitise(materialName));
        Directory.CreateDirectory(folder);

        // Only these five maps are copied; blank entries are skipped and missing sources are
        // passed over without a note.
        foreach (string? relative in new[]
        {
            _profile.Appearance.BaseColor,
            _profile.Appearance.Roughness,
            _profile.Appearance.Normal,
            _profile.Appearance.Height,
            _profile.Appearance.Metallic,
        })
        {
            if (string.IsNullOrWhiteSpace(relative))
            {
                continue;
            }

            string source = Path.Combine(_package, relative.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(source))
            {
                // Copies are flattened to bare file names, so two maps with the same file name in
                // different subfolders leave only the later one, and a repeat import into the same
                // folder overwrites.
                File.Copy(source, Path.Combine(folder, Path.GetFileName(source)), overwrite: true);
            }
        }

        return folder;
    }

    private void ApplyAppearance(Material material, string materialName, string textureFolder)
    {
        // With no template the material keeps its patterns and parameters but has no appearance
        // asset at all.
        AppearanceAssetElement? template = FindGenericTemplate();
        if (template is null)
        {
            _notes.Add("No generic appearance asset was found to base this material on; the material was created without an appearance.");
            return;
        }

        AppearanceAssetElement appearance = template.Duplicate(UniqueAssetName(materialName));
        material.AppearanceAssetId = appearance.Id;

        // Asset properties can only be changed between Start and Commit of this scope; edits made
        // on the asset outside it are not kept.
        using (var scope = new AppearanceAssetEditScope(_doc))
        {
            Asset editable = scope.Start(appearance.Id);
            // SampleSizeMm is read as width then height, so the profile must give at least two
            // values.
            double widthMm = _profile.Appearance.SampleSizeMm[0];
            double heightMm = _profile.Appearance.SampleSizeMm[1];

            Connect(editable, Generic.GenericDiffuse, _profile.Appearance.BaseColor, textureFolder, widthMm, heightMm);
            Connect(editable, Generic.GenericBumpMap, _profile.Appearance.Normal, textureFolder, widthMm, heightMm);

            // Full bump strength is set even when no normal map was connected.
            if (editable.FindByName(Generic.GenericBumpAmount) is AssetPropertyDouble bumpAmount)
            {
                bumpAmount.Value = 1.0;
            }

            // The glossiness map is connected only when the schema exposes glossiness as a double,
            // and success is checked afterwards through its connection count.
            if (_profile.Appearance.Roughness is not null
                && editable.FindByName(Generic.GenericGlossiness) is AssetPropertyDouble glossiness)
            {
                // Roughness is the inverse of glossiness, so the map is connected inverted.
                Connect(editable, Generic.GenericGlossiness, _profile.Appearance.Roughness, textureFolder, widthMm, heightMm, invert: true);
                if (glossiness.NumberOfConnectedProperties == 0)
                {
                    _notes.Add("Roughness could not be connected; the appearance uses a flat glossiness.");
                }
            }

            scope.Commit(true);

            // Case-insensitive, so "OpenGL" passes while, for example, "directx" adds the note.
            if (!string.Equals(_profile.Appearance.NormalConvention, "opengl", StringComparison.OrdinalIgnoreCase))
            {
                _notes.Add($"The package's normals are {_profile.Appearance.NormalConvention}; Revit reads OpenGL, so the green channel may need inverting.");
            }
        }
    }

    /// <summary>
    /// Points one appearance property at a texture through a UnifiedBitmap sub-asset, sized to the
    /// sample's real-world width and height; each early return leaves that property as it was.
    /// </summary>
    private void Connect(
        Asset asset,
        string propertyName,
        string? relative,
        string textureFolder,
        double widthMm,
        double heightMm,
        bool invert = false)
    {
        if (string.IsNullOrWhiteSpace(relative))
        {
            return;
        }

        // Tries the package layout first, which matches when textureFolder is the package itself,
        // then the flattened copy; "maps/albedo.png" is looked for as
        // textureFolder\maps\albedo.png, then textureFolder\albedo.png.
        string? file = new[]
        {
            Path.Combine(textureFolder, relative.Replace('/', Path.DirectorySeparatorChar)),
            Path.Combine(textureFolder, Path.GetFileName(relative)),
        }.FirstOrDefault(File.Exists);
        if (file is null)
        {
            _notes.Add($"Texture missing, not connected: {relative}");
            return;
        }

        AssetProperty? property = asset.FindByName(propertyName);
        if (property is null)
        {
            _notes.Add($"This appearance schema has no {propertyName}; that map was not connected.");
            return;
        }

        // A bitmap is added only when nothing is connected; otherwise the asset already connected
        // is reused and rewritten.
        if (property.NumberOfConnectedProperties == 0)
        {
            property.AddConnectedAsset("UnifiedBitmap");
        }

        Asset? bitmap = property.GetSingleConnectedAsset();
        if (bitmap is null)
        {
            return;
        }

        if (bitmap.FindByName(UnifiedBitmap.UnifiedbitmapBitmap) is AssetPropertyString bitmapPath)
        {
            bitmapPath.Value = file;
        }

        // Real-world scale is stored in the property's own unit.
        if (bitmap.FindByName(UnifiedBitmap.TextureRealWorldScaleX) is AssetPropertyDistance scaleX)
        {
            // The value is converted into whatever unit the property reports; a 1000 mm sample in
            // an inch-based property becomes about 39.37.
            scaleX.Value = UnitUtils.Convert(widthMm, UnitTypeId.Millimeters, scaleX.GetUnitTypeId());
        }
        if (bitmap.FindByName(UnifiedBitmap.TextureRealWorldScaleY) is AssetPropertyDistance scaleY)
        {
            scaleY.Value = UnitUtils.Convert(heightMm, UnitTypeId.Millimeters, scaleY.GetUnitTypeId());
        }

        if (invert && bitmap.FindByName(UnifiedBitmap.UnifiedbitmapInvert) is AssetPropertyBoolean inverted)
        {
            inverted.Value = true;
        }
    }

    /// <summary>
    /// Takes the first appearance asset, in collector order, whose rendering asset has a generic
    /// diffuse property; that is what marks it as usable for Connect.
    /// </summary>
    private AppearanceAssetElement? FindGenericTemplate()
    {
        foreach (AppearanceAssetElement candidate in new FilteredElementCollector(_doc)
                     .OfClass(typeof(AppearanceAssetElement))
                     .Cast<AppearanceAssetElement>())
        {
            if (candidate.GetRenderingAsset().FindByName(Generic.GenericDiffuse) is not null)
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Blank values are skipped without a note; any other value that has no writable text parameter
    /// of that name is noted instead.
    /// </summary>
    private void ApplyParameters(Material material)
    {
        foreach (KeyValuePair<string, string> pair in _profile.Parameters)
        {
            if (string.IsNullOrWhiteSpace(pair.Value))
            {
                continue;
            }

            Parameter? parameter = material.LookupParameter(pair.Key);
            if (parameter is null || parameter.IsReadOnly || parameter.StorageType != StorageType.String)
            {
                _notes.Add($"Parameter '{pair.Key}' is not writable on this material; it was skipped.");
            }
            else
            {
                parameter.Set(pair.Value);
            }
        }
    }

    /// <summary>Writes product identity into the material's identity fields; returns the labels that changed.</summary>
    public static IReadOnlyList<string> ApplyIdentity(Material material, ProductIdentity identity)
    {
        var changed = new List<string>();
        if (identity is null)
        {
            return changed;
        }

        // The first classification with a non-blank code serves as the keynote only when the
        // identity has no keynote of its own.
        ClassificationCode? classification = identity.Classification?
            .FirstOrDefault(c => !string.IsNullOrWhiteSpace(c.Code));

        var fields = new (BuiltInParameter Parameter, string Label, string? Value)[]
        {
            ((BuiltInParameter)(-1010108), "Manufacturer", identity.Manufacturer),
            ((BuiltInParameter)(-1010109), "Model", identity.ProductName),
            (BuiltInParameter.ALL_MODEL_MARK, "Mark", identity.ProductCode),
            (BuiltInParameter.KEYNOTE_PARAM, "Keynote",
                !string.IsNullOrWhiteSpace(identity.Keynote) ? identity.Keynote : classification?.Code),
        };

        foreach ((BuiltInParameter builtIn, string label, string? value) in fields)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            Parameter? parameter = material.get_Parameter(builtIn);
            if (parameter is null
                || parameter.IsReadOnly
                || parameter.StorageType != StorageType.String
                || parameter.AsString() == value.Trim())
            {
                continue;
            }

            parameter.Set(value.Trim());
            changed.Add(label);
        }

        return changed;
    }

    /// <summary>
    /// Matching ignores case: with "Oak" and "oak (2)" taken, "Oak" becomes "Oak (3)".
    /// </summary>
    private string UniqueName(string wanted)
    {
        string name = Sanitise(wanted);
        var taken = new HashSet<string>(
            new FilteredElementCollector(_doc)
                .OfClass(typeof(Material))
                .Cast<Material>()
                .Select(m => m.Name),
            StringComparer.OrdinalIgnoreCase);

        if (!taken.Contains(name))
        {
            return name;
        }

        for (int suffix = 2; ; suffix++)
        {
            string candidate = $"{name} ({suffix})";
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Same search as UniqueName, over appearance asset names, with " appearance" appended before
    /// the check.
    /// </summary>
    private string UniqueAssetName(string wanted)
    {
        string name = Sanitise(wanted) + " appearance";
        var taken = new HashSet<string>(
            new FilteredElementCollector(_doc)
                .OfClass(typeof(AppearanceAssetElement))
                .Cast<AppearanceAssetElement>()
                .Select(a => a.Name),
            StringComparer.OrdinalIgnoreCase);

        if (!taken.Contains(name))
        {
            return name;
        }

        for (int suffix = 2; ; suffix++)
        {
            string candidate = $"{name} ({suffix})";
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>Replaces characters Revit refuses in element names.</summary>
    private static string Sanitise(string name)
    {
        // Each listed character becomes a hyphen, so "Oak: natural" becomes "Oak- natural".
        foreach (char bad in new[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' })
        {
            name = name.Replace(bad, '-');
        }

        // Trimming happens after replacement; a name left empty falls back to a fixed default so
        // Revit never receives a blank name.
        name = name.Trim();
        return name.Length == 0 ? "JALLAVAN material" : name;
    }
}
