// Stand-in for Revit's API (RevitAPI.dll: the application, its start-up events and new project
// documents), written for running the add-in on this machine, where Revit cannot be had.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        const double MillimetresPerFoot = 304.8;
        int _projects, _handling;

        /// <summary>Whether an event handler is running: Revit refuses some calls then.</summary>
        internal bool Handling => _handling > 0;

        public string VersionNumber => "2026";

        /// <summary>The stand-in's own template, shipped as Templates/DefaultMetric.rte beside RevitAPI.dll.</summary>
        public string DefaultProjectTemplate => Path.Combine(
            Path.GetDirectoryName(typeof(Application).Assembly.Location) ?? "", "Templates", "DefaultMetric.rte");

        /// <summary>
        /// A new project holding what a metric template gives: Level 1, one basic wall type,
        /// one floor type, one ceiling type, a generic appearance asset, a 3D view and solid fill.
        /// </summary>
        public Document NewProjectDocument(string templateFileName)
        {
            if (!File.Exists(templateFileName))
                throw new FileNotFoundException("The project template does not exist.", templateFileName);
            var document = new Document("Project" + ++_projects);
            // The template's own contents, made in a transaction of the stand-in's, as every change is.
            using var building = new Transaction(document, "Template");
            building.Start();
            new Level(document, "Level 1", 0);
            var wallMaterial = Material.Create(document, "Default Wall");
            new WallType(document, "Generic - 200mm", "Basic Wall", WallKind.Basic,
                Layer(200, MaterialFunctionAssignment.Structure, wallMaterial));
            new FloorType(document, "Generic 150mm", "Floor", false,
                Layer(150, MaterialFunctionAssignment.Structure, ElementId.InvalidElementId));
            new CeilingType(document, "Generic", "Compound Ceiling",
                Layer(25, MaterialFunctionAssignment.Finish1, ElementId.InvalidElementId));
            new AppearanceAssetElement(document, "Generic", Generic.Create());
            var view = new ViewFamilyType(document, "3D View", ViewFamily.ThreeDimensional);
            new View3D(document, "{3D}", view.Id);
            FillPatternElement.Create(document,
                new FillPattern("<Solid fill>", FillPatternTarget.Drafting, FillPatternHostOrientation.ToView));
            building.Commit();
            return document;
        }

        /// <summary>A document saved in this process, by its path.</summary>
        public Document OpenDocumentFile(string fileName) => Document.Open(fileName);

        /// <summary>Raises an event: its handlers run with Handling set.</summary>
        internal void Raise(Action handlers)
        {
            _handling++;
            try { handlers(); }
            finally { _handling--; }
        }

        static CompoundStructure Layer(double millimetres, MaterialFunctionAssignment function, ElementId material) =>
            CompoundStructure.CreateSimpleCompoundStructure(
                new[] { new CompoundStructureLayer(millimetres / MillimetresPerFoot, function, material) });
    }

    public class ControlledApplication
    {
        readonly Application _application;

        public ControlledApplication(Application application) => _application = application;

        public event EventHandler<ApplicationInitializedEventArgs>? ApplicationInitialized;

        /// <summary>Stand-in only: the host calls this once start-up is over. The sender is the Application.</summary>
        public void RaiseApplicationInitialized() =>
            _application.Raise(() => ApplicationInitialized?.Invoke(_application, new ApplicationInitializedEventArgs()));
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class ApplicationInitializedEventArgs : EventArgs
    {
    }
}
