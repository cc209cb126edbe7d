/*
 * Builds a demo model for screenshots and records how far the run got. Arm does nothing unless the
 * environment variable is set; otherwise it hooks ApplicationInitialized to run Build. Build
 * creates a project, draws walls and a floor in one transaction, then imports library materials
 * onto them in a second. It saves and closes the model, then adds Idling handlers. Settle waits
 * until the view held in _view is active, then tidies the window and shows the library pane. Every
 * outcome, success or error, is written to a status text file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace JALLAVAN.Revit;

/// <summary>
/// Builds a demo model for screenshots: a box room wearing real library materials, saved to disk,
/// then shows the library pane beside it. Gated on an environment variable so an ordinary launch
/// never runs this.
/// </summary>
public static partial class Showcase
{
    /// <summary>
    /// Any non-empty value enables the showcase; an unset or empty variable makes Arm return at
    /// once.
    /// </summary>
    public const string Variable = "JALLAVAN_SHOWCASE";

    /// <summary>
    /// The saved model and the status file both go under the per-user local application data
    /// folder.
    /// </summary>
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALLAVAN"
    );

    /// <summary>
    /// Revit stores lengths in feet, so millimetres are divided by 304.8; 6000 mm becomes about
    /// 19.69 ft.
    /// </summary>
    private const double MillimetresPerFoot = 304.8;

    /// <summary>
    /// Arm sets _ui, and Build and Settle use it to add and remove Idling handlers; _notes collects
    /// pane failures reported by Settle.
    /// </summary>
    private static UIControlledApplication? _ui;
    private static string _saved = "";
    private static ElementId _view = ElementId.InvalidElementId;
    private static readonly List<string> _notes = [];

    public static void Arm(UIControlledApplication application)
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(Variable)))
            return;

        _ui = application;
        _open = ExternalEvent.Create(new Opener());
        application.ControlledApplication.ApplicationInitialized += (sender, _) =>
            Build((Application)sender!);
    }

    /// <summary>
    /// Converts millimetre coordinates to feet, so P(6000, 4500) gives roughly (19.69, 14.76, 0).
    /// </summary>
    private static XYZ P(double x, double y, double z = 0) =>
        new(x / MillimetresPerFoot, y / MillimetresPerFoot, z / MillimetresPerFoot);

    private static void Build(Application app)
    {
        // Declared outside the try so the catch block can close a model that was created before an
        // exception.
        Document? doc = null;
        try
        {
            var settings = AddinSettings.Load();
            using var client = new LibraryClient(settings.EffectiveServer, settings.Session);
            var materials = client.MaterialsAsync().GetAwaiter().GetResult().Materials;

            doc = app.NewProjectDocument(SelfTest.FindTemplate(app));
            var hosts = new Dictionary<string, List<ElementId>>();

            using (var tx = new Transaction(doc, "Showcase room"))
            {
                tx.Start();

                // Every element goes on the lowest level; First throws if the template has no
                // level, and the catch reports that.
                var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(l => l.Elevation).First();
                var kinds = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
                    .Where(t => t.Kind == WallKind.Basic).ToList();
                // The wall type is chosen in order: a single-layer type whose name contains
                // "Generic", then any single-layer type, then the first basic type.
                var generic = kinds.FirstOrDefault(t =>
                    t.GetCompoundStructure()?.LayerCount == 1 && t.Name.Contains("Generic"))
                    ?? kinds.FirstOrDefault(t => t.GetCompoundStructure()?.LayerCount == 1)
                    ?? kinds.First();
                var wallType = generic.Id;

                Wall Make(XYZ a, XYZ b, double height) => Wall.Create(
                    doc, Line.CreateBound(a, b), wallType, level.Id, height / MillimetresPerFoot, 0, false, false
                );

                // Each key must equal a library material id, because the second transaction looks
                // materials up by these keys.
                hosts["brick"] =
                [
                    Make(P(0, 4500), P(6000, 4500), 2800).Id,
                    Make(P(0, 0), P(0, 4500), 2800).Id,  // the west wall is the subject
                ];
                hosts["oak"] = [Make(P(6000, 1800), P(6000, 4500), 2800).Id];
                // This is a 450 mm high wall running across the room at y 3700 mm, from x 1200 to
                // 3900 mm.
                hosts["terrazzo"] = [Make(P(1200, 3700), P(3900, 3700), 450).Id];

                var floorKind = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>()
                    .First(t => !t.IsFoundationSlab).Id;
                // The loop is a closed 6000 by 4500 mm rectangle that follows the wall lines.
                var rectangle = CurveLoop.Create(
                [
                    Line.CreateBound(P(0, 0), P(6000, 0)),
                    Line.CreateBound(P(6000, 0), P(6000, 4500)),
                    Line.CreateBound(P(6000, 4500), P(0, 4500)),
                    Line.CreateBound(P(0, 4500), P(0, 0)),
                ]);
                hosts["travertine"] = [Floor.Create(doc, [rectangle], floorKind, level.Id).Id];

                tx.Commit();
            }

            using (var tx = new Transaction(doc, "Showcase materials"))
            {
                tx.Start();
                foreach (var (id, elements) in hosts)
                {
                    // A key with no matching RevitReady material is skipped, so those elements
                    // keep their type's material.
                    var material = materials.FirstOrDefault(m => m.Id == id && m.RevitReady);
                    if (material == null)
                        continue;

                    // Each async call is blocked on in turn; the material is imported, tagged with
                    // its library detail, and then assigned to the hosts.
                    var detail = client.MaterialAsync(material.Id).GetAwaiter().GetResult();
                    var folder = client.PrepareAsync(detail).GetAwaiter().GetResult();
                    var revitMaterial = new MaterialImporter(doc, folder).Import(detail.Name);
                    MaterialStore.Tag(revitMaterial, detail);
                    HostMaterial.AssignElements(doc, elements, revitMaterial);
                }
                tx.Commit();
            }

            Directory.CreateDirectory(Folder);
            _saved = Path.Combine(Folder, "mh-revit-showcase.rvt");
            // OverwriteExistingFile lets a repeated run replace the earlier model.
            doc.SaveAs(_saved, new SaveAsOptions { OverwriteExistingFile = true });
            doc.Close(false);
            // Setting doc to null stops the catch block from closing a document that is already
            // closed.
            doc = null;

            _ui!.Idling += Present;
            _ui.Idling += Settle;
        }
        catch (Exception failure)
        {
            Write($"error: {failure.GetType().Name}: {failure.Message}");
            // A model made before the failure is closed, not left open in the session.
            doc?.Close(false);
        }
    }

    /// <summary>
    /// Runs on every idle and returns until a valid _view is the active view.
    /// </summary>
    private static void Settle(object? sender, IdlingEventArgs e)
    {
        var app = (UIApplication)sender!;
        var ui = app.ActiveUIDocument;
        if (_view == ElementId.InvalidElementId || ui == null || ui.ActiveView.Id != _view)
            return;

        // Unsubscribing before the work means the layout runs once, even if a later step throws.
        _ui!.Idling -= Settle;
        try
        {
            foreach (var open in ui.GetOpenUIViews())
            {
                if (open.ViewId != _view)
                    open.Close();
            }
            // The zoom box adds 900 mm on each side of the 6000 by 4500 mm room, and its height
            // range of -200 to 3000 mm covers the 2800 mm walls.
            ui.GetOpenUIViews().FirstOrDefault(v => v.ViewId == _view)
              ?.ZoomAndCenterRectangle(P(-900, -900, -200), P(6900, 5400, 3000));

            foreach (var pane in new DockablePaneId[]
                     {
                         DockablePanes.BuiltInDockablePanes.ProjectBrowser,
                         DockablePanes.BuiltInDockablePanes.PropertiesPalette,
                     })
            {
                // Each pane is hidden in its own try, so one failure is noted and the remaining
                // panes are still handled.
                try { app.GetDockablePane(pane).Hide(); }
                catch (Exception failure)
                {
                    _notes.Add($"{pane.Guid}: {failure.GetType().Name}: {failure.Message}");
                }
            }

            app.GetDockablePane(LibraryPaneProvider.Id).Show();
            // The status reads "ready", with each collected note on a new line after it.
            Write("ready" + string.Concat(_notes.Select(n => Environment.NewLine + n)));
        }
        catch (Exception failure)
        {
            Write($"error: {failure.GetType().Name}: {failure.Message}");
        }
    }

    private static void Write(string state)
    {
        Directory.CreateDirectory(Folder);
        // The file is overwritten on each call, so it holds only the latest state.
        File.WriteAllText(Path.Combine(Folder, "mh-revit-showcase.txt"), state);
    }
}
