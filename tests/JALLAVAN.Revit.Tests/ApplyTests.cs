/*
 * Exercises applying a library material to elements: ApplyHandler's Apply as the entry point, and
 * the HostMaterial and Painter steps it relies on, each wrapped in Change. Every test opens a
 * fresh project through the Support helpers and builds walls, floors or ceilings, some with
 * layered types. It then checks the resulting types, layer materials, painted faces and outcome
 * counts. Apply reads the package folder for its profile, so a request without one is expected to
 * fail before any material is stored. The tests share no state beyond what each Open or Project
 * call returns.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using static JALLAVAN.Revit.Tests.Support;

namespace JALLAVAN.Revit.Tests;

public class ApplyTests
{
    /// <summary>
    /// Builds a request for the Oak entry from the shared package; by default it sets layers for id
    /// "oak", replaces nothing and allows picking.
    /// </summary>
    static ApplyHandler.Request Request(bool paint = false, string id = "oak", string? replaces = null, bool noPicking = false) =>
        new() { Entry = Oak(id), PackageFolder = Package(), PaintOnly = paint, Replaces = replaces, NoPicking = noPicking };

    /// <summary>
    /// Reads the material of one layer from the element's current type, so it follows a retype; in
    /// the three-layer type used here, index 0 is the exterior side and 2 the interior, as the side
    /// test shows.
    /// </summary>
    static ElementId LayerMaterial(Document doc, HostObject host, int layer) =>
        ((HostObjAttributes)doc.GetElement(host.GetTypeId())!).GetCompoundStructure()!.GetMaterialId(layer);

    [Fact]
    public void Applying_to_a_selected_layered_wall_retypes_it_and_applying_again_reuses_both()
    {
        var (ui, doc) = Open();
        var wall = Wall(doc, Layered<WallType>(doc, "Layered", ThreeLayers));
        ui.ActiveUIDocument!.Selection.SetElementIds([wall.Id]);

        // The first apply retypes the wall: one layer set, one new type reported with true and
        // named "base type · material", and no existing material reused.
        var first = Apply(ui, Request());

        Assert.Null(first.Error);
        Assert.Equal((1, false), (first.Outcome.LayersSet, first.Reused));
        Assert.Equal([("Layered · Oak", true)], first.Outcome.Types);
        var material = MaterialStore.Find(doc, "oak")!;
        Assert.Equal(("Layered · Oak", material.Id), (doc.GetElement(wall.GetTypeId())!.Name, LayerMaterial(doc, wall, 0)));

        // Types are counted before the second apply to prove nothing new is made, since the wall
        // already has the Oak type and the project already holds the oak material.
        var types = new FilteredElementCollector(doc).OfClass(typeof(WallType)).GetElementCount();
        var again = Apply(ui, Request());

        Assert.Equal((1, true, "Oak"), (again.Outcome.LayersSet, again.Reused, again.MaterialName));
        Assert.Empty(again.Outcome.Types);
        Assert.Equal(types, new FilteredElementCollector(doc).OfClass(typeof(WallType)).GetElementCount());
        // A single stored material means the second apply found oak by its entry id instead of
        // importing it again.
        Assert.Equal(1, MaterialStore.Count(doc));
    }

    [Fact]
    public void Paint_goes_on_the_selection_or_on_picked_faces_and_Esc_cancels()
    {
        var (ui, doc) = Open();
        var wall = Wall(doc);
        var floor = Floor(doc);
        var selection = ui.ActiveUIDocument!.Selection;
        selection.SetElementIds([wall.Id]);

        var painted = Apply(ui, Request(paint: true));
        var material = MaterialStore.Find(doc, "oak")!.Id;
        // Painting the selected wall covers all six faces of its box and counts it as one element.
        Assert.Equal((6, 1), (painted.Outcome.FacesPainted, painted.Outcome.ElementsPainted));
        Assert.All(Faces(wall), f => Assert.Equal(material, doc.GetPaintedMaterial(wall.Id, f)));

        // With the selection cleared, Apply falls back to picking, and QueuePick supplies the
        // floor's top face as the pick.
        selection.SetElementIds([]);
        var top = HostObjectUtils.GetTopFaces(floor)[0];
        selection.QueuePick([top]);
        var picked = Apply(ui, Request(paint: true));
        Assert.Equal((true, 1), (picked.Picked, picked.Outcome.FacesPainted));
        Assert.True(doc.IsPainted(floor.Id, (Face)floor.GetGeometryObjectFromReference(top)!));

        // Nothing is queued now, so the pick ends as if Esc were pressed and the result reports
        // Cancelled.
        Assert.True(Apply(ui, Request(paint: true)).Cancelled);
    }

    [Fact]
    public void A_request_naming_what_it_replaces_updates_that_material_in_place()
    {
        var (ui, doc) = Open();
        ui.ActiveUIDocument!.Selection.SetElementIds([Wall(doc).Id]);
        var original = Apply(ui, Request());
        ui.ActiveUIDocument.Selection.SetElementIds([]);

        // Nothing is selected and picking is off, so the request only updates the material stored
        // for oak: it moves to the new entry id and keeps its Revit name.
        var update = Apply(ui, Request(id: "oak-2", replaces: "oak", noPicking: true));

        Assert.Equal((true, original.MaterialName), (update.Updated, update.MaterialName));
        Assert.Null(MaterialStore.Find(doc, "oak"));
        Assert.Equal("Oak", MaterialStore.Find(doc, "oak-2")!.Name);
        // walnut was never applied and picking is off, so there is nothing to update and the
        // result reports NotInProject.
        Assert.True(Apply(ui, Request(id: "walnut", noPicking: true)).NotInProject);
    }

    [Fact]
    public void Without_a_project_in_a_family_or_without_a_profile_nothing_is_applied()
    {
        // A UI application with no open document, so Apply refuses before doing anything.
        var ui = new UIApplication(new Application());
        Assert.Equal("Open a project first.", Apply(ui, Request()).Error);

        ui.OpenProject(new Document("Chair", isFamilyDocument: true));
        Assert.StartsWith("Materials are applied in a project.", Apply(ui, Request()).Error);

        var (project, doc) = Open();
        project.ActiveUIDocument!.Selection.SetElementIds([Wall(doc).Id]);
        // The package folder is a fresh empty directory with no profile; the refusal must come
        // before any material is stored, hence the zero count.
        var bare = Apply(project, new() { Entry = Oak(), PackageFolder = Directory.CreateTempSubdirectory("empty-").FullName });
        Assert.StartsWith("This folder has no revit-profile.json", bare.Error);
        Assert.Equal(0, MaterialStore.Count(doc));
    }

    [Fact]
    public void A_picked_side_or_face_chooses_the_exterior_or_interior_layer()
    {
        var doc = Project();
        var type = Layered<WallType>(doc, "Layered", ThreeLayers);
        var (outside, inside) = (Wall(doc, type), Wall(doc, type));
        var oak = NewMaterial(doc, "Oak");

        // Picking the exterior side of one wall sets layer 0 and the interior side of the other
        // sets layer 2; the two walls then need different layers, so they end up with different
        // types.
        Change(doc, () => HostMaterial.AssignReferences(doc,
            [HostObjectUtils.GetSideFaces(outside, ShellLayerType.Exterior)[0], HostObjectUtils.GetSideFaces(inside, ShellLayerType.Interior)[0]], oak));

        Assert.Equal(oak.Id, LayerMaterial(doc, outside, 0));
        Assert.Equal(oak.Id, LayerMaterial(doc, inside, 2));
        Assert.NotEqual(outside.GetTypeId(), inside.GetTypeId());
    }

    [Fact]
    public void Membranes_and_empty_layers_are_passed_over_and_a_ceiling_is_seen_from_below()
    {
        var doc = Project();
        var oak = NewMaterial(doc, "Oak");
        // Layers are (width, function): the zero-width membrane and zero-width finish are passed
        // over, so the first layer that can take oak is the 200 structure at index 2.
        var wall = Wall(doc, Layered<WallType>(doc, "Membraned",
            (0, MaterialFunctionAssignment.Membrane), (0, MaterialFunctionAssignment.Finish1), (200, MaterialFunctionAssignment.Structure)));
        // For a ceiling the last layer, the 15 finish at index 1, is the one seen from below, so
        // oak goes there.
        var ceiling = Ceiling(doc, Layered<CeilingType>(doc, "Boarded",
            (50, MaterialFunctionAssignment.Structure), (15, MaterialFunctionAssignment.Finish1)));

        var outcome = Change(doc, () => HostMaterial.AssignElements(doc, [wall.Id, ceiling.Id], oak));

        Assert.Equal(2, outcome.LayersSet);
        Assert.Equal(oak.Id, LayerMaterial(doc, wall, 2));
        Assert.Equal(oak.Id, LayerMaterial(doc, ceiling, 1));
    }

    [Fact]
    public void A_new_type_is_named_from_the_base_type_a_taken_name_gets_a_number_and_the_same_layers_are_reused()
    {
        var doc = Project();
        var type = Layered<WallType>(doc, "Layered", ThreeLayers);
        // Taking the name "Layered · Slate" beforehand forces the later retype to Slate to get a
        // number.
        Layered<WallType>(doc, "Layered · Slate", (100, MaterialFunctionAssignment.Structure));
        var (first, second) = (Wall(doc, type), Wall(doc, type));

        var oak = NewMaterial(doc, "Oak");
        var made = Change(doc, () => HostMaterial.AssignElements(doc, [first.Id], oak));
        var slate = NewMaterial(doc, "Slate");
        var retyped = Change(doc, () => HostMaterial.AssignElements(doc, [first.Id], slate));
        // The second wall still has the base type and gets slate; "Layered · Slate (2)" already
        // has those layers, so it is reused and reported with false.
        var reused = Change(doc, () => HostMaterial.AssignElements(doc, [second.Id], slate));

        Assert.Equal([("Layered · Oak", true)], made.Types);
        Assert.Equal([("Layered · Slate (2)", true)], retyped.Types);
        Assert.Equal([("Layered · Slate (2)", false)], reused.Types);
    }

    [Fact]
    public void Paint_comes_off_the_faces_that_now_show_the_layer()
    {
        var doc = Project();
        var wall = Wall(doc, Layered<WallType>(doc, "Layered", ThreeLayers));
        var old = NewMaterial(doc, "Old");
        // Every face is painted with Old before the layer apply, so the test can see which paint
        // is taken off.
        Change(doc, () => Painter.PaintElements(doc, [wall.Id], old.Id));
        Face Side(ShellLayerType side) => (Face)wall.GetGeometryObjectFromReference(HostObjectUtils.GetSideFaces(wall, side)[0])!;

        var oak = NewMaterial(doc, "Oak");
        Change(doc, () => HostMaterial.AssignElements(doc, [wall.Id], oak));

        // Oak went to layer 0, the exterior, so paint on that side comes off; the interior still
        // shows its old layer and keeps its paint.
        Assert.False(doc.IsPainted(wall.Id, Side(ShellLayerType.Exterior)));
        Assert.True(doc.IsPainted(wall.Id, Side(ShellLayerType.Interior)));
    }

    [Fact]
    public void Without_faces_the_material_parameter_takes_it_and_otherwise_the_element_is_refused()
    {
        var doc = Project();
        var oak = NewMaterial(doc, "Oak");
        var model = new Category("Generic Models", CategoryType.Model);
        var chair = Change(doc, () => new FamilyInstance(doc, "Chair", model));
        // Two material parameters are added; only the one named Material is expected to take oak,
        // and Finish stays unset.
        var finish = chair.AddParameter("Finish", SpecTypeId.Reference.Material, StorageType.ElementId, false);
        var named = chair.AddParameter("Material", SpecTypeId.Reference.Material, StorageType.ElementId, false);
        // The lamp has neither faces nor a material parameter, so it is refused and listed as
        // "category: name".
        var lamp = Change(doc, () => new FamilyInstance(doc, "Lamp", model));

        var outcome = Change(doc, () => Painter.PaintElements(doc, [chair.Id, lamp.Id], oak.Id));

        Assert.Equal((1, 0), (outcome.ParametersSet, outcome.FacesPainted));
        Assert.Equal((oak.Id, ElementId.InvalidElementId), (named.AsElementId(), finish.AsElementId()));
        Assert.Equal(["Generic Models: Lamp"], outcome.Refused);
    }
}
