using System.Collections;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Color = System.Windows.Media.Color;

namespace JALLAVAN.Revit;

/// The materials a project actually has, whether or not JALLAVAN put
/// them there, so the panel can show them.
public static class ProjectMaterials
{
    public sealed class Entry
    {
        public long Id { get; init; }
        public string Name { get; init; } = "";
        /// Revit's own grouping — "Masonry", "Metal" — so the panel can
        /// group the list the way Revit does.
        public string? Class { get; init; }
        /// The texture bitmap as the project has it, if it has one; otherwise
        /// only the flat colour is known.
        public string? TexturePath { get; init; }
        /// The texture path as the material declares it, when it does not
        /// resolve on this machine.
        public string? MissingTexture { get; init; }
        /// The real-world size the texture is declared to cover, so the panel
        /// can keep the building's scale rather than stretching the swatch.
        public double WidthMm { get; init; }
        public double HeightMm { get; init; }
        public Color Colour { get; init; }
        /// JALLAVAN's own id, when the material was placed by it.
        public string? LibraryId { get; init; }
        /// Among the current selection's materials.
        public bool InSelection { get; init; }
    }

    public const int MaxPixels = 2000;

    public static List<Entry> Read(Document doc, IEnumerable<ElementId> selection)
    {
        var selected = new HashSet<long>();
        foreach (var id in selection)
            if (doc.GetElement(id) is { } element)
                foreach (var materialId in element.GetMaterialIds(false)
                    .Concat(element.GetMaterialIds(true)))
                    selected.Add(materialId.Value);

        // A malformed material must not sink the whole read: fall back to
        // flat colour and say so.
        return new FilteredElementCollector(doc).OfClass(typeof(Material))
            .Cast<Material>()
            .Select(m => Safely(doc, m, selected.Contains(m.Id.Value)))
            .OrderByDescending(e => e.InSelection)
            .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Only the listed exception kinds are absorbed here; any other ends the whole read and reaches
    /// the handler's catch. The fallback entry has no texture, so it previews as flat colour at
    /// 1000 mm.
    /// </summary>
    private static Entry Safely(Document doc, Material material, bool inSelection)
    {
        try { return Describe(doc, material, inSelection); }
        catch (Exception e) when (e is Autodesk.Revit.Exceptions.ApplicationException
            or InvalidOperationException or ArgumentException or NullReferenceException)
        {
            AddinLog.Write(
                $"project material {material.Id.Value} ({material.Name}) read as colour only: {e.Message}");
            return new Entry
            {
                Id = material.Id.Value,
                Name = material.Name,
                Colour = material.Color.IsValid
                    ? Color.FromRgb(material.Color.Red, material.Color.Green, material.Color.Blue)
                    : Colors.Gray,
                LibraryId = MaterialStore.IdOf(material),
                InSelection = inSelection,
            };
        }
    }

    public static Asset? Bitmap(AssetProperty property)
    {
        if (property.NumberOfConnectedProperties == 0) return null;
        var connected = property.GetAllConnectedProperties();
        // A connected asset that names a bitmap file is preferred. Otherwise the first connected
        // asset is returned, and it may name none, so callers check for the bitmap property
        // themselves.
        return connected.OfType<Asset>()
            .FirstOrDefault(a => a.FindByName(UnifiedBitmap.UnifiedbitmapBitmap) is not null)
            ?? connected.OfType<Asset>().FirstOrDefault();
    }

    private static Entry Describe(Document doc, Material material, bool inSelection)
    {
        var colour = material.Color.IsValid
            ? Color.FromRgb(material.Color.Red, material.Color.Green, material.Color.Blue)
            : Colors.Gray;

        string? path = null, declared = null;
        double width = 0, height = 0;
        if (doc.GetElement(material.AppearanceAssetId) is AppearanceAssetElement element)
        {
            var asset = element.GetRenderingAsset();
            // A valid colour from the appearance asset overrides the material's shading colour.
            if (ColourOf(asset) is { } own) colour = own;
            if (ColourBitmap(asset) is { } bitmap)
            {
                // The declared value may list several paths separated by '|'. Locate tries each in
                // turn, but only the first is reported as missing.
                var value = bitmap.FindByName(UnifiedBitmap.UnifiedbitmapBitmap) is AssetPropertyString p ? p.Value : null;
                // With no bitmap property, the empty string yields no candidate path, so Locate
                // returns null.
                var found = Locate(value ?? "", doc);
                if (found is not null) path = found;

                // Even when the path does not resolve, the declared path is
                // worth reporting.
                if (path is null && value?.Length > 0)
                    declared = value.Split('|')[0];
                // The physical size the render scales the picture to.
                width = Millimetres(bitmap.FindByName(UnifiedBitmap.TextureRealWorldScaleX));
                height = Millimetres(bitmap.FindByName(UnifiedBitmap.TextureRealWorldScaleY));
            }
        }

        return new Entry
        {
            Id = material.Id.Value,
            Name = material.Name,
            Class = string.IsNullOrWhiteSpace(material.MaterialClass)
                ? null : material.MaterialClass,
            TexturePath = path,
            MissingTexture = declared,
            WidthMm = width,
            HeightMm = height,
            Colour = colour,
            LibraryId = MaterialStore.IdOf(material),
            InSelection = inSelection,
        };
    }

    /// The bitmap under the asset's colour channel. The first bitmap in an
    /// asset is often the bump map, so the other channels are ruled out.
    private static Asset? ColourBitmap(Asset asset)
    {
        Asset? fallback = null;
        for (var index = 0; index < asset.Size; index++)
        {
            var property = asset.Get(index);
            var bitmap = Bitmap(property);
            if (bitmap?.FindByName(UnifiedBitmap.UnifiedbitmapBitmap) is null) continue;

            // Names are matched by lower-cased substring, and the exclusions are checked first, so
            // a channel named with both "bump" and "color" is still skipped.
            var name = property.Name.ToLowerInvariant();
            if (name.Contains("bump") || name.Contains("normal") || name.Contains("rough")
                || name.Contains("gloss") || name.Contains("cutout") || name.Contains("reflect")
                || name.Contains("transparen")) continue;

            if (name.Contains("diffuse") || name.Contains("albedo")
                || name.Contains("color") || name.Contains("colour")) return bitmap;
            // The first usable bitmap on a channel with some other name is returned only when no
            // channel is named as colour.
            fallback ??= bitmap;
        }
        return fallback;
    }

    private static Color? ColourOf(Asset asset)
    {
        // The generic diffuse first, then the same colour under its other names.
        foreach (var name in new[] { Generic.GenericDiffuse, "opaque_albedo", "common_Tint_color" })
            if (asset.FindByName(name) is AssetPropertyDoubleArray4d property)
            {
                var colour = property.GetValueAsColor();
                if (colour.IsValid)
                    return Color.FromRgb(colour.Red, colour.Green, colour.Blue);
            }
        return null;
    }

    /// <summary>
    /// Converts from the property's own unit, so a value of 2 ft becomes 609.6 mm.
    /// </summary>
    private static double Millimetres(AssetProperty? property) =>
        property is AssetPropertyDistance distance && distance.Value > 0
            ? UnitUtils.Convert(distance.Value, distance.GetUnitTypeId(), UnitTypeId.Millimeters)
            : 0;

    /// A texture the material names, resolved against the places Revit
    /// keeps its own. The material's declared path is not trusted outright — it is
    /// sometimes a path from another machine — so the installed
    /// libraries are also searched by leaf name.
    public static string? Locate(string declared, Document doc)
    {
        // Order matters here: the first root holding the file wins, so a copy beside the model
        // takes precedence over the library copies.
        var roots = new List<string>();
        // The open model's folder first.
        if (!string.IsNullOrEmpty(doc.PathName)
            && Path.GetDirectoryName(doc.PathName) is { } modelDir)
            roots.Add(modelDir);
        // Both Autodesk shared roots, and the numbered library folders under each.
        foreach (var root in new[] {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles) })
        {
            if (string.IsNullOrEmpty(root)) continue;
            var textures = Path.Combine(root, "Autodesk Shared", "Materials", "Textures");
            roots.Add(textures);
            roots.AddRange(new[] { "1", "2", "3" }
                .Select(n => Path.Combine(textures, n, "Mats")));
        }

        foreach (var path in declared.Split('|').Select(p => p.Trim())
            .Where(p => p.Length > 0))
        {
            try
            {
                // For a rooted path, Path.Combine returns that path unchanged, so a rooted path
                // from another machine can only be found below by its file name under a root.
                if (Path.IsPathRooted(path) && File.Exists(path)) return path;
                // Otherwise relative to each root, then by file name alone.
                var relative = path.Replace('/', Path.DirectorySeparatorChar);
                foreach (var root in roots)
                {
                    if (File.Exists(Path.Combine(root, relative))) return Path.Combine(root, relative);
                    if (File.Exists(Path.Combine(root, Path.GetFileName(relative)))) return Path.Combine(root, Path.GetFileName(relative));
                }
            }
            catch (ArgumentException) { }
        }
        return null;
    }

    /// The bitmap the panel renders as the swatch: at most MaxPixels on its
    /// longest side. The whole texture is kept, scaled rather than cropped.
    /// Without a texture, a flat swatch of the material's colour.
    public static (byte[] bytes, string mime) Picture(Entry entry)
    {
        BitmapSource picture;
        if (entry.TexturePath is not null)
        {
            picture = BitmapDecoder.Create(new Uri(entry.TexturePath),
                BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            // Images are only ever shrunk: 4000×3000 gives a scale of 0.5 and 2000×1500 pixels,
            // while 800×600 stays as it is.
            var scale = Math.Min(1.0, (double)MaxPixels / Math.Max(picture.PixelWidth, picture.PixelHeight));
            if (scale < 1) picture = new TransformedBitmap(picture, new ScaleTransform(scale, scale));
            // JPEG carries no alpha: anything else becomes 24-bit colour.
            if (picture.Format != PixelFormats.Bgr24 && picture.Format != PixelFormats.Bgr32)
                picture = new FormatConvertedBitmap(picture, PixelFormats.Bgr24, null, 0);
        }
        else
        {
            var pixels = new byte[256 * 256 * 3];
            for (var index = 0; index < pixels.Length; index += 3)
            {
                pixels[index] = entry.Colour.B;
                pixels[index + 1] = entry.Colour.G;
                pixels[index + 2] = entry.Colour.R;
            }
            // The stride of 768 is 256 pixels × 3 bytes, and each pixel's bytes run blue, green,
            // red, as Bgr24 requires.
            picture = BitmapSource.Create(256, 256, 96, 96, PixelFormats.Bgr24, null, pixels, 768);
        }

        var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
        encoder.Frames.Add(BitmapFrame.Create(picture));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return (stream.ToArray(), "image/jpeg");
    }

    /// How large the material's texture is declared to be in place, in
    /// millimetres; 1m when there is no texture or no declared size.
    public static (int width, int height) Extent(Entry entry) =>
        entry.TexturePath is not null && entry.WidthMm > 0 && entry.HeightMm > 0
            ? ((int)Math.Round(entry.WidthMm), (int)Math.Round(entry.HeightMm))
            : (1000, 1000);
}

/// Provides the project's materials to an ExternalEvent.
public sealed class ProjectHandler : Autodesk.Revit.UI.IExternalEventHandler
{
    /// <summary>
    /// The message is null on success. On failure the list is empty and the message says why.
    /// </summary>
    public event Action<IReadOnlyList<ProjectMaterials.Entry>, string?>? Listed;

    public string GetName() => "JALLAVAN: read project materials";

    public void Execute(Autodesk.Revit.UI.UIApplication app)
    {
        var uiDoc = app.ActiveUIDocument;
        if (uiDoc is null)
        {
            Listed?.Invoke(Array.Empty<ProjectMaterials.Entry>(), "Open a project first.");
            return;
        }

        try
        {
            // Listed subscribers run synchronously inside Execute, within Revit's API context.
            Listed?.Invoke(ProjectMaterials.Read(uiDoc.Document, uiDoc.Selection.GetElementIds()), null);
        }
        catch (Exception e)
        {
            Listed?.Invoke(Array.Empty<ProjectMaterials.Entry>(), e.Message);
        }
    }
}
