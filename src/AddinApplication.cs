using Autodesk.Revit.UI;

namespace JALLAVAN.Revit;

/// <summary>
/// The add-in's start, named in JALLAVAN.addin: the JALLAVAN tab, the library pane and the
/// handlers that let it reach the model.
/// </summary>
public sealed class AddinApplication : IExternalApplication
{
    const string Tab = "JALLAVAN";

    public Result OnStartup(UIControlledApplication application)
    {
        // Both stay idle unless their environment variable is set.
        SelfTest.Arm(application);
        Showcase.Arm(application);

        var assembly = typeof(AddinApplication).Assembly.Location;
        application.CreateRibbonTab(Tab);
        var library = application.CreateRibbonPanel(Tab, "Library");
        library.AddItem(new PushButtonData("OpenJallavan", "Open JALLAVAN", assembly, typeof(OpenJallavanCommand).FullName)
            { ToolTip = "Open JALLAVAN in the browser." });
        library.AddItem(new PushButtonData("ImportMaterial", "Import material", assembly, typeof(ImportMaterialCommand).FullName)
            { ToolTip = "Import a JALLAVAN material package folder into this model." });
        application.CreateRibbonPanel(Tab, "Help").AddItem(
            new PushButtonData("Help", "Help", assembly, typeof(HelpCommand).FullName) { ToolTip = "How the JALLAVAN add-in works." });

        var apply = new ApplyHandler();
        var project = new ProjectHandler();
        var pane = new LibraryPaneProvider(apply, ExternalEvent.Create(apply), project, ExternalEvent.Create(project));
        application.RegisterDockablePane(LibraryPaneProvider.Id, "JALLAVAN", pane);
        application.SelectionChanged += (_, e) => pane.SelectionChanged(e.GetSelectedElements().Count);
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;
}
