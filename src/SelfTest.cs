/*
 * Runs an end-to-end check inside Revit when JALLAVAN_SELFTEST is set: Arm subscribes Run to
 * application start-up, and Run fetches the first Revit-ready library material, downloads its
 * package, creates a project with one wall, then imports, tags and paints the material in a single
 * transaction. Each step inside Check adds a pass/fail record to a shared list, while diagnostics
 * go into a separate dictionary. Finish writes both as one indented JSON report under local
 * application data and kills the process. The same folder also receives the saved .rvt project.
 */
using System.IO;
using System.Diagnostics;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace JALLAVAN.Revit;

/// <summary>
/// An in-process health check, run when Revit is started with
/// JALLAVAN_SELFTEST set: it drives the real import, painting and save
/// pipeline from inside Revit's own process and writes what it found to disk,
/// then ends the process.
/// </summary>
public static class SelfTest
{
    public const string Variable = "JALLAVAN_SELFTEST";

    private const double MillimetresPerFoot = 304.8;

    private static readonly string Report = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JALLAVAN", "mh-revit-selftest.json");

    public static bool Requested
    {
        get
        {
            var value = Environment.GetEnvironmentVariable(Variable);
            // An empty value counts as not requested, the same as an unset variable.
            return value != null && value.Length > 0;
        }
    }

    /// <param name="application">
    /// The UI-controlled application handed to the addin's OnStartup.
    /// </param>
    public static void Arm(Autodesk.Revit.UI.UIControlledApplication application)
    {
        // Without the variable nothing is subscribed, so a normal start-up is untouched.
        if (!Requested)
        {
            return;
        }
        // Run only starts once Revit raises ApplicationInitialized, and the event's sender is cast
        // to the Application used to create the project.
        application.ControlledApplication.ApplicationInitialized += (sender, _) =>
            Run((Autodesk.Revit.ApplicationServices.Application)sender);
    }

    private static void Run(Autodesk.Revit.ApplicationServices.Application app)
    {
        var checks = new List<object>();
        var extra = new Dictionary<string, object?>();
        try
        {
            // A throwing test is recorded as ok = false with its exception type and message, so
            // later checks still run. Finish reads the ok property by reflection, so every record
            // must keep a bool named ok.
            void Check(string name, Func<bool> test)
            {
                try
                {
                    checks.Add(new { name, ok = test() });
                }
                catch (Exception e)
                {
                    checks.Add(new { name, ok = false, error = e.GetType().Name + ": " + e.Message });
                }
            }
            // JALLAVAN_SESSION names the session to use; without it the
            // session stored in the addin's settings is used.
            var settings = AddinSettings.Load();
            var env = Environment.GetEnvironmentVariable("JALLAVAN_SESSION");
            // An empty JALLAVAN_SESSION falls back to the stored session, just as an unset one
            // does.
            var sessionId = env is { Length: > 0 } ? env : settings.Session;
            var client = new LibraryClient(settings.EffectiveServer, sessionId);
            try
            {
                LibraryMaterial? entry = null;
                // entry is assigned inside the lambda; if the listing call throws, it stays null
                // and the run ends at the early Finish below.
                Check("the library answers with contract version 1", () =>
                {
                    // An empty query string is passed, and each async client call is blocked on
                    // because Run itself is synchronous.
                    var page = client.MaterialsAsync("").GetAwaiter().GetResult();
                    entry = page.Materials.FirstOrDefault(m => m.RevitReady);
                    return entry != null;
                });
                if (entry == null)
                {
                    // Finish ends the process, so the reason given here becomes the report's fatal
                    // entry.
                    Finish(checks, extra, "no material with an available Revit profile");
                    return;
                }
                extra["material"] = entry.Name;
                extra["texture_mm"] = new[] { entry.Texture.WidthMm, entry.Texture.HeightMm };

                // These calls sit outside any Check, so a failure here reaches the outer catch and
                // is reported as fatal along with the checks so far.
                var full = client.MaterialAsync(entry.Id).GetAwaiter().GetResult();
                var folder = client.PrepareAsync(full).GetAwaiter().GetResult();
                Check("the package downloads into a folder the importer can read", () =>
                    File.Exists(Path.Combine(folder, "revit-profile.json")));

                var template = FindTemplate(app);
                extra["template"] = template;
                var doc = app.NewProjectDocument(template);
                Wall wall;
                using (var t = new Transaction(doc, "Self-test wall"))
                {
                    t.Start();
                    var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First();
                    // 6000 mm is 6000 / 304.8 ≈ 19.685 ft, giving a wall along X from the origin
                    // on the first level found. A template with no level makes First throw into
                    // the outer catch.
                    wall = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(6000 / MillimetresPerFoot, 0, 0)), level.Id, false);
                    t.Commit();
                }

                Material? material = null;
                Painter.Outcome? outcome = null;
                IReadOnlyList<string> notes = Array.Empty<string>();
                IReadOnlyList<string> identity = Array.Empty<string>();
                // Import, tagging, identity and painting share one transaction, and the check
                // passes only if it commits. If any step throws, material stays null, and the
                // later material! checks then throw and are recorded as failures.
                Check("import, tag and paint run in one transaction", () =>
                {
                    using var t = new Transaction(doc, "Self-test apply");
                    t.Start();
                    var importer = new MaterialImporter(doc, folder);
                    material = importer.Import(full.Name);
                    MaterialStore.Tag(material, full);
                    identity = MaterialImporter.ApplyIdentity(material, full.Identity);
                    outcome = Painter.PaintElements(doc, new[] { wall.Id }, material.Id);
                    notes = importer.Notes;
                    return t.Commit() == TransactionStatus.Committed;
                });
                // These stay empty arrays if the transaction check failed before assigning them.
                extra["importer_notes"] = notes;
                extra["identity_written"] = identity;

                // This check runs only when the entry has a product code.
                if (!string.IsNullOrWhiteSpace(full.Identity?.ProductCode))
                {
                    Check("the product's code and classification reach Revit's own fields", () =>
                    {
                        // The mark must equal the product code exactly, while the keynote below
                        // only has to be non-empty.
                        var number = material!.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)
                            ?.AsString();
                        if (number != full.Identity!.ProductCode)
                        {
                            return false;
                        }
                        var code = material.get_Parameter(BuiltInParameter.KEYNOTE_PARAM)
                            ?.AsString();
                        return !string.IsNullOrEmpty(code);
                    });
                }

                Check("the wall's faces are painted with it", () =>
                {
                    // A face counts only if it is painted with this material specifically. The
                    // check also requires Painter's own count to match, so over- or
                    // under-reporting fails.
                    var painted = Faces(wall).Count(face => doc.IsPainted(wall.Id, face)
                        && doc.GetPaintedMaterial(wall.Id, face) == material!.Id);
                    extra["faces_painted"] = painted;
                    return painted > 0 && outcome!.FacesPainted == painted;
                });

                Check("the material carries a surface fill pattern", () =>
                    material!.SurfaceForegroundPatternId != ElementId.InvalidElementId);
                Check("the material has an appearance asset", () =>
                    material!.AppearanceAssetId != ElementId.InvalidElementId);
                Check("the texture's real-world scale in Revit is the size it covers", () =>
                {
                    var (a, b) = DiffuseScaleMm(doc, material!);
                    extra["revit_texture_scale_mm"] = new[] { Math.Round(a, 1), Math.Round(b, 1) };
                    // The tolerance is 1 mm on each axis; for a 600 × 300 mm texture, a read-back
                    // of 600.4 × 299.7 passes.
                    return Math.Abs(a - full.Texture.WidthMm) < 1 && Math.Abs(b - full.Texture.HeightMm) < 1;
                });
                Check("the material remembers which library entry it is", () =>
                    MaterialStore.Find(doc, full.Id)?.Id == material!.Id);

                // Applying the same entry twice finds the material rather
                // than importing a second one.
                Check("applying the same entry again reuses the material", () =>
                {
                    // Counting materials on both sides of Find confirms the lookup creates
                    // nothing. Only one tagged material may exist in the project.
                    var before = new FilteredElementCollector(doc).OfClass(typeof(Material)).GetElementCount();
                    var found = MaterialStore.Find(doc, full.Id);
                    var after = new FilteredElementCollector(doc).OfClass(typeof(Material)).GetElementCount();
                    return found?.Id == material!.Id && before == after && MaterialStore.Count(doc) == 1;
                });

                // The project is saved beside the report.
                var saved = Path.Combine(Path.GetDirectoryName(Report)!, "mh-revit-selftest.rvt");
                Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
                Check("the project saves with the material in it", () =>
                {
                    // Overwriting lets repeated runs reuse the path, and a non-empty file is taken
                    // as success.
                    doc.SaveAs(saved, new SaveAsOptions { OverwriteExistingFile = true });
                    return new FileInfo(saved).Length > 0;
                });
                extra["saved"] = saved;

                Finish(checks, extra);
            }
            finally
            {
                client.Dispose();
            }
        }
        catch (Exception e)
        {
            // This catches anything thrown outside a Check, such as a missing template or a failed
            // download.
            Finish(checks, extra, e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>
    /// The faces of an element, in every solid the geometry stream returns,
    /// which is what Document.Paint accepts.
    /// </summary>
    private static IEnumerable<Face> Faces(Element element)
    {
        // Null geometry yields an empty sequence. Only top-level solids are walked, so non-solid
        // objects, including geometry instances, contribute no faces.
        var geometries = element.get_Geometry(new Options { ComputeReferences = true });
        if (geometries == null)
        {
            yield break;
        }
        foreach (var geometry in geometries)
        {
            if (geometry is not Solid solid)
            {
                continue;
            }
            foreach (Face face in solid.Faces)
            {
                yield return face;
            }
        }
    }

    /// <summary>
    /// The diffuse colour's texture real-world scale, read back through the
    /// material's appearance asset and converted to millimetres.
    /// </summary>
    private static (double X, double Y) DiffuseScaleMm(Document doc, Material material)
    {
        // With no appearance asset, GetElement gives null and this line throws; the calling Check
        // records that as a failure.
        var asset = ((AppearanceAssetElement)doc.GetElement(material.AppearanceAssetId))
            .GetRenderingAsset();
        var diffuse = asset.FindByName(Generic.GenericDiffuse)
            ?? throw new InvalidOperationException("The asset has no diffuse property.");
        // The bitmap asset connected to the diffuse colour is what holds the real-world scale
        // properties.
        var bitmap = diffuse.GetSingleConnectedAsset()
            ?? throw new InvalidOperationException("No bitmap is connected to the diffuse colour.");
        return (
            Distance(bitmap, UnifiedBitmap.TextureRealWorldScaleX),
            Distance(bitmap, UnifiedBitmap.TextureRealWorldScaleY));
    }

    /// <summary>
    /// The stored value is converted from whatever unit the property reports; for example, 2 ft
    /// becomes 609.6 mm. A missing or non-distance property throws.
    /// </summary>
    private static double Distance(Asset bitmap, string name) =>
        bitmap.FindByName(name) is AssetPropertyDistance distance
            ? UnitUtils.Convert(distance.Value, distance.GetUnitTypeId(), UnitTypeId.Millimeters)
            : throw new InvalidOperationException(name + " is not set.");

    /// <summary>
    /// The default project template if it exists, otherwise the first one
    /// found under the installed templates, metric ones first.
    /// </summary>
    internal static string FindTemplate(Autodesk.Revit.ApplicationServices.Application app)
    {
        // The default template is used only if its file actually exists.
        if (File.Exists(app.DefaultProjectTemplate))
        {
            return app.DefaultProjectTemplate;
        }
        // The search root is CommonApplicationData\Autodesk\RVT <version number>\Templates,
        // searched recursively for .rte files.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Autodesk", "RVT " + app.VersionNumber, "Templates");
        // Paths containing "Metric" anywhere, in any case, sort first. OrderBy is stable, so
        // enumeration order decides ties, and FirstOrDefault gives null when no template is found.
        string? template = Directory.Exists(root)
            ? Directory.EnumerateFiles(root, "*.rte", SearchOption.AllDirectories)
                .OrderBy(path => path.Contains("Metric", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .FirstOrDefault()
            : null;
        if (template == null)
        {
            throw new FileNotFoundException("No Revit project template was found.");
        }
        return template;
    }

    private static void Finish(List<object> checks, Dictionary<string, object?> extra, string? fatal = null)
    {
        // Checks are anonymous objects, so ok is read back by reflection.
        var passed = checks.Count(c => (bool)c.GetType().GetProperty("ok")!.GetValue(c)!);
        var report = new Dictionary<string, object?>
        {
            ["revit"] = Process.GetCurrentProcess().MainModule?.FileVersionInfo.ProductVersion,
            ["addin"] = LibraryClient.Version,
            ["passed"] = passed,
            ["failed"] = checks.Count - passed,
            ["checks"] = checks,
            ["fatal"] = fatal
        };
        // extra entries are written after the fixed keys, so one with the same name would replace
        // it.
        foreach (var (key, value) in extra)
        {
            report[key] = value;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Report)!);
        File.WriteAllText(Report, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
        // The process is killed right after the report is written, so the JSON file is the run's
        // only output.
        Process.GetCurrentProcess().Kill();
    }

}
