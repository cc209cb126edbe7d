/*
 * Provides the shared test harness for the Revit tests. Before any test runs, it points the
 * add-in's config and data folders at a throwaway temp home and starts one library server that all
 * tests reuse. It builds projects, walls, floors, ceilings, layered types, materials and on-disk
 * packages for the tests, and every element builder goes through Change, so each creation commits
 * in its own transaction. Host runs the separate host example as a child process and returns its
 * text, while Apply pushes a request through Revit's external event queue.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using JALLAVAN.Server;

// The tests share environment variables, the settings file and Revit's external event queue.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace JALLAVAN.Revit.Tests;

static class Support
{
    /// <summary>The add-in's settings, log, packages and reports go here, not to the user's folders.</summary>
    public static readonly string Home = Directory.CreateTempSubdirectory("jallavan-tests-").FullName;

    /// <summary>
    /// Runs once when this test assembly loads, so the XDG variables already point into Home before
    /// the first test starts.
    /// </summary>
    [ModuleInitializer]
    internal static void Isolate()
    {
        // Created first: .NET names no folder for one that does not exist.
        foreach (var (variable, folder) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data") })
            Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(Home, folder)).FullName);
    }

    /// <summary>
    /// Lazy creates the server on first use, and every later test gets that same instance.
    /// </summary>
    static readonly Lazy<LibraryServer> Shared = new(() => LibraryServer.Start());
    public static LibraryServer Library => Shared.Value;

    public static string SignIn() =>
        new LibraryClient(Library.Address, null).SignInAsync(LibraryServer.DemoEmail, LibraryServer.DemoPassword, default).Result;

    public static string Root
    {
        get
        {
            // Walks up from the test binaries until a folder holds JALLAVAN.slnx. If there is
            // none, GetDirectoryName finally yields null and Path.Combine throws rather than
            // returning.
            var folder = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "JALLAVAN.slnx"))) folder = Path.GetDirectoryName(folder)!;
            return folder;
        }
    }

    /// <summary>Runs the host example, which does Revit's part, with stubs/ (the browser stand-in) first on PATH.</summary>
    public static string Host(string? button, params (string Name, string Value)[] environment)
    {
        // Swaps the project segment of the output path, so the host must be built into the same
        // layout; for example, .../tests/JALLAVAN.Revit.Tests/bin/Debug/<framework>/ becomes
        // .../example/RevitHost/bin/Debug/<framework>/.
        var host = AppContext.BaseDirectory.Replace(Path.Combine("tests", "JALLAVAN.Revit.Tests"), Path.Combine("example", "RevitHost"));
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(host, "RevitHost.dll"));
        if (button != null) start.ArgumentList.Add(button);
        // The colon separator is the Unix PATH form, and putting stubs first lets its executables
        // win over same-named ones further along.
        start.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        foreach (var (name, value) in environment) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        // Stderr is drained asynchronously while stdout is read, so a child that fills the stderr
        // pipe cannot block on it while this thread waits on stdout.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Stdout comes first and stderr after it, not interleaved in time order.
        return output + error.Result;
    }

    public static (UIApplication Ui, Document Doc) Open()
    {
        var app = new Application();
        var ui = new UIApplication(app);
        var doc = app.NewProjectDocument(app.DefaultProjectTemplate);
        ui.OpenProject(doc);
        return (ui, doc);
    }

    public static Document Project() => Open().Doc;

    public static T Change<T>(Document doc, Func<T> work)
    {
        // If work throws, the transaction is disposed without Commit, and Revit rolls back an
        // uncommitted transaction.
        using var transaction = new Transaction(doc, "Test");
        transaction.Start();
        var result = work();
        transaction.Commit();
        return result;
    }

    /// <summary>
    /// First throws InvalidOperationException when the document holds no element of type T.
    /// </summary>
    public static T Of<T>(Document doc) where T : Element =>
        new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().First();

    /// <summary>
    /// These corners make a 20 by 15 rectangle at elevation zero. The (i + 1) % 4 index closes the
    /// loop, so corner 3 joins back to corner 0.
    /// </summary>
    static readonly XYZ[] Corners = [XYZ.Zero, new(20, 0, 0), new(20, 15, 0), new(0, 15, 0)];
    static IList<CurveLoop> Outline() =>
        [CurveLoop.Create(Corners.Select((c, i) => (Curve)Line.CreateBound(c, Corners[(i + 1) % 4])).ToList())];

    /// <summary>A type like the template's with these layers (millimetres, outside or top first).</summary>
    public static ElementId Layered<T>(Document doc, string name, params (double Mm, MaterialFunctionAssignment Function)[] layers)
        where T : HostObjAttributes => Change(doc, () =>
    {
        // Duplicating the template's first type of T keeps its other settings, and only the layers
        // are replaced.
        var type = (HostObjAttributes)Of<T>(doc).Duplicate(name);
        // Dividing by 304.8 turns millimetres into feet, Revit's internal length unit; for
        // example, 200 mm becomes about 0.656 ft.
        type.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(
            layers.Select(l => new CompoundStructureLayer(l.Mm / 304.8, l.Function, ElementId.InvalidElementId)).ToList()));
        return type.Id;
    });

    public static readonly (double, MaterialFunctionAssignment)[] ThreeLayers =
        [(20, MaterialFunctionAssignment.Finish1), (200, MaterialFunctionAssignment.Structure), (15, MaterialFunctionAssignment.Finish2)];

    /// <summary>
    /// Creates a 20 ft wall along X on the first level, 10 ft high with no offset, not flipped and
    /// not structural.
    /// </summary>
    public static Wall Wall(Document doc, ElementId? type = null) => Change(doc, () => Autodesk.Revit.DB.Wall.Create(doc,
        Line.CreateBound(XYZ.Zero, new XYZ(20, 0, 0)), type ?? Of<WallType>(doc).Id, Of<Level>(doc).Id, 10, 0, false, false));

    public static Floor Floor(Document doc) =>
        Change(doc, () => Autodesk.Revit.DB.Floor.Create(doc, Outline(), Of<FloorType>(doc).Id, Of<Level>(doc).Id));

    public static Ceiling Ceiling(Document doc, ElementId type) =>
        Change(doc, () => Autodesk.Revit.DB.Ceiling.Create(doc, Outline(), type, Of<Level>(doc).Id));

    public static Face[] Faces(Element element) => Painter.Faces(element).ToArray();

    public static Material NewMaterial(Document doc, string name) =>
        Change(doc, () => (Material)doc.GetElement(Material.Create(doc, name))!);

    /// <summary>A 1×1 PNG: the maps are only copied and pointed at here, never decoded.</summary>
    static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    /// <summary>
    /// Written below as surface.pat. Its 600 x 300 tile matches sample_size_mm and the Oak texture
    /// size.
    /// </summary>
    public const string Grid = "*Tile, 600 x 300\n0, 0,0, 0,300\n90, 0,0, 0,600\n";

    /// <summary>A package folder as the library exports it: profile, maps and two patterns.</summary>
    public static string Package(string drafting = "patterns/cut.pat")
    {
        // Every call makes a fresh temp folder, and nothing here deletes it.
        var folder = Directory.CreateTempSubdirectory("package-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "textures"));
        Directory.CreateDirectory(Path.Combine(folder, "patterns"));
        foreach (var map in new[] { "color", "normal", "rough" })
            File.WriteAllBytes(Path.Combine(folder, "textures", map + ".png"), Png);
        File.WriteAllText(Path.Combine(folder, "patterns", "surface.pat"), Grid);
        File.WriteAllText(Path.Combine(folder, "patterns", "cut.pat"), "*Cut\n45, 0,0, 0,3\n");
        // With $$, single braces stay literal JSON and only {{drafting}} is interpolated. Any
        // value is inserted verbatim, even one naming no written file.
        File.WriteAllText(Path.Combine(folder, "revit-profile.json"), $$"""
            {"appearance": {"base_color": "textures/color.png", "normal": "textures/normal.png",
                            "roughness": "textures/rough.png", "sample_size_mm": [600, 300]},
             "patterns": {"surface": "patterns/surface.pat", "drafting": {"1:50": "{{drafting}}" } },
             "parameters": {"Description": "Oak boards", "Cost": "12"} }
            """);
        return folder;
    }

    /// <summary>
    /// The 600 by 300 texture matches the package's sample size.
    /// </summary>
    public static LibraryMaterial Oak(string id = "oak") => new()
    {
        Id = id, Name = "Oak", RevitReady = true, Texture = new MaterialSize { WidthMm = 600, HeightMm = 300 },
    };

    /// <summary>Hands a request to Revit's thread as the pane does: Submit, raise, and let Revit run it.</summary>
    public static ApplyHandler.Result Apply(UIApplication ui, ApplyHandler.Request request)
    {
        var handler = new ApplyHandler();
        var applyEvent = ExternalEvent.Create(handler);
        ApplyHandler.Result? result = null;
        // Subscribing before Submit and Raise makes sure the handler's result is captured.
        handler.Completed += r => result = r;
        handler.Submit(request);
        applyEvent.Raise();
        // Runs the raised event on this thread, so result is set by the time this returns; it
        // stays null if Completed never fires.
        ui.RunPendingExternalEvents();
        return result!;
    }
}
