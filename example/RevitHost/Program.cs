// A stand-in for Revit the host program. Does Revit's part, and no more, on the Revit stand-in in
// stubs/: loads the add-in its manifest names, opens a small project, raises Revit's start-up and
// idle events, runs the external events the add-in raised, and presses the ribbon button named on
// the command line.
//   dotnet run --project example/RevitHost -- "Open JALLAVAN"
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

var here = AppContext.BaseDirectory;
var manifest = Path.Combine(here, "JALLAVAN.addin");
var addIn = XDocument.Load(manifest).Root!.Element("AddIn")!;
var assembly = Assembly.LoadFrom(Path.Combine(here, (string)addIn.Element("Assembly")!));
var start = (IExternalApplication)assembly.CreateInstance((string)addIn.Element("FullClassName")!)!;

var app = new Application();
var ui = new UIApplication(app);
var controlled = new UIControlledApplication(ui);
Console.WriteLine($"{Path.GetFileName(manifest)}: OnStartup {start.OnStartup(controlled)}");
foreach (var (tab, panels) in controlled.Tabs)
{
    Console.WriteLine($"[{tab}]");
    foreach (var panel in panels)
        Console.WriteLine($"  {panel.Name}: " + string.Join(", ", panel.GetItems().Select(i => $"\"{i.ItemText}\"")));
}

// A project as someone opens it: a wall and a floor, the wall selected.
var doc = app.NewProjectDocument(app.DefaultProjectTemplate);
Wall wall;
using (var t = new Transaction(doc, "Host project"))
{
    t.Start();
    var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).First().Id;
    wall = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(20, 0, 0)), level, false);
    var floorType = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).First().Id;
    var corners = new[] { XYZ.Zero, new XYZ(20, 0, 0), new XYZ(20, 15, 0), new XYZ(0, 15, 0) };
    Floor.Create(doc, [CurveLoop.Create(corners.Select((c, i) => (Curve)Line.CreateBound(c, corners[(i + 1) % 4])).ToList())],
        floorType, level);
    t.Commit();
}
var uidoc = ui.OpenProject(doc);
uidoc.Selection.SetElementIds([wall.Id]);

controlled.ControlledApplication.RaiseApplicationInitialized();
// A few idle moments, each running what the add-in asked Revit to run.
for (var tick = 0; tick < 3; tick++)
{
    controlled.RaiseIdling();
    ui.RunPendingExternalEvents();
}

if (args.Length > 0)
{
    var button = controlled.Tabs.Values.SelectMany(p => p).SelectMany(p => p.GetItems()).OfType<PushButton>()
        .FirstOrDefault(b => b.ItemText == args[0] || b.Name == args[0]);
    if (button is null)
    {
        Console.WriteLine($"No button \"{args[0]}\".");
        return 1;
    }
    var command = (IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName)!;
    var message = "";
    Result result;
    // As Revit does, a command that throws has failed, and what it threw is the message.
    try { result = command.Execute(new ExternalCommandData(ui), ref message, new ElementSet()); }
    catch (Exception e) { (result, message) = (Result.Failed, $"{e.GetType().Name}: {e.Message}"); }
    ui.RunPendingExternalEvents();
    Console.WriteLine($"\"{button.ItemText}\": {result}" + (message.Length > 0 ? $" ({message})" : ""));
}
Console.WriteLine($"OnShutdown {start.OnShutdown(controlled)}");
return 0;
