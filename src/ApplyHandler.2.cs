using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace JALLAVAN.Revit;

/// <summary>Applies the JALLAVAN material the user picked in the panel.</summary>
public sealed class ApplyHandler : IExternalEventHandler
{
    public sealed class Request
    {
        public required LibraryMaterial Entry { get; init; }

        /// <summary>Where the installed package keeps its maps.</summary>
        public required string PackageFolder { get; init; }
    }

    public sealed class Result
    {
        public string MaterialName { get; init; } = "";

        /// <summary>True when this Revit project already had the material.</summary>
        public bool Reused { get; init; }

        /// <summary>True when faces were picked, instead of taking the selection.</summary>
        public bool Picked { get; init; }

        /// <summary>How many places were painted.</summary>
        public Painter.Outcome Outcome { get; init; } = new();

        /// <summary>What could not be applied, or what the host never had.</summary>
        public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

        public string? Error { get; init; }

        public bool Cancelled { get; init; }
    }

    public event Action<Result>? Completed;

    private Request? _pending;

    /// <summary>
    /// Only the latest request is kept; a second Submit before Execute runs replaces the first.
    /// </summary>
    public void Submit(Request request) => _pending = request;
    public string GetName() => "JALLAVAN: apply material";

    public void Execute(UIApplication app)
    {
        // The pending request is cleared before any work, so a repeated raise of the event never
        // applies the same material twice.
        var request = _pending;
        _pending = null;
        if (request is null)
            return;

        var uidoc = app.ActiveUIDocument;
        if (uidoc is null)
        {
            Completed?.Invoke(new Result { Error = "Open a project first." });
            return;
        }

        var doc = uidoc.Document;

        // In a family, a material parameter is how it is meant to be
        // finished, and a project may map it differently.
        if (doc.IsFamilyDocument)
        {
            Completed?.Invoke(new Result
            {
                Error = "Materials are applied in a project. "
                        + "In the Family Editor, assign them with a material parameter.",
            });
            return;
        }

        // Completed is raised on Revit's API thread; subscribers that touch the panel need to
        // marshal to their own dispatcher.
        Completed?.Invoke(Run(uidoc, doc, request));
    }

    private static Result Run(UIDocument uidoc, Document doc, Request request)
    {
        // Selection first, so a wall already being finished takes the
        // material with one click. Faces are picked only when nothing is
        // selected, with Esc as the way to finish.
        var elementIds = uidoc.Selection.GetElementIds().ToList();
        IList<Reference>? references = null;

        if (elementIds.Count == 0)
        {
            try
            {
                // PickObjects throws on Esc with nothing picked, which is reported as a cancel
                // rather than an error.
                references = uidoc.Selection.PickObjects(
                    ObjectType.Face,
                    new PaintableFilter(),
                    "Pick the faces to finish in " + request.Entry.Name + ". Press Esc when done.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return new Result { Cancelled = true, MaterialName = request.Entry.Name };
            }

            if (references.Count == 0)
                return new Result { Cancelled = true, MaterialName = request.Entry.Name };
        }

        // Picking happens before the transaction opens, since Revit does not allow interactive
        // selection while one is running on the document.
        using var transaction = new Transaction(
            doc, "JALLAVAN: apply " + request.Entry.Name);
        try
        {
            transaction.Start();

            // A material already tagged with this library id is reused, so applying the same entry
            // twice does not create duplicates.
            var existing = MaterialStore.Find(doc, request.Entry.Id);
            var reused = existing is not null;
            IReadOnlyList<string> notes = Array.Empty<string>();

            var material = existing;
            if (material is null)
            {
                var importer = new MaterialImporter(doc, request.PackageFolder);
                material = importer.Import(request.Entry.Name);
                MaterialStore.Tag(material, request.Entry);
                notes = importer.Notes;
            }

            // A re-downloaded package may carry newer identity values; keep
            // the project in step with the library each time.
            MaterialImporter.ApplyIdentity(material, request.Entry.Identity);

            var outcome = references is not null
                ? Painter.PaintReferences(doc, references, material.Id)
                : Painter.PaintElements(doc, elementIds, material.Id);

            // Import, tagging, identity update and painting commit together; any failure rolls all
            // of them back.
            transaction.Commit();

            return new Result
            {
                MaterialName = material.Name,
                Reused = reused,
                Picked = references is not null,
                Outcome = outcome,
                Notes = notes,
            };
        }
        catch (Exception ex)
        {
            // Rollback is only valid between Start and an end state; an exception from Commit
            // itself leaves nothing to undo.
            if (transaction.HasStarted() && !transaction.HasEnded())
                transaction.RollBack();
            return new Result { Error = ex.Message, MaterialName = request.Entry.Name };
        }
    }

    private sealed class PaintableFilter : ISelectionFilter
    {
        /// <summary>
        /// Type elements and annotation or analytical categories are excluded, so only placed model
        /// geometry can be picked.
        /// </summary>
        public bool AllowElement(Element element) =>
            element is not ElementType
            && element.Category is { CategoryType: CategoryType.Model };

        public bool AllowReference(Reference reference, XYZ position) =>
            reference.ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_SURFACE;
    }
}
