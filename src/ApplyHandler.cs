using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace JALLAVAN.Revit;

/// <summary>
///   Works on the model, inside a transaction, marshalled to Revit's UI thread
///   through an external event.
///
///   Two ways to apply. When elements are already selected — the normal case,
///   because people select what they want painted before they go looking for
///   the material — those are painted. Only with nothing selected does it
///   offer to pick, because a tool that asks where to paint when the answer
///   is staring at the screen has got the question wrong.
/// </summary>
public sealed class ApplyHandler : IExternalEventHandler
{
    /// <summary>
    /// One application of one library material, handed from the UI to Revit's thread.
    /// </summary>
    public sealed class Request
    {
        public required LibraryMaterial Entry { get; init; }
        public required string PackageFolder { get; init; }
        public bool PaintOnly { get; init; }

        /// <summary>
        ///   The material this application replaces, named explicitly. Named
        ///   not guessed, because two applied updates cannot be told apart
        ///   from identity: both match the material they name and the type it
        ///   carries — there is no revision on a material to distinguish
        ///   them. Asking Revit what a material is called would fail exactly
        ///   at the point this matters, since an update has just renamed the
        ///   old one. Null is the first application.
        /// </summary>
        public string? Replaces { get; init; }

        /// <summary>
        ///   "Just add to project": do not ask Revit to pick anything when
        ///   nothing is selected.
        /// </summary>
        public bool NoPicking { get; init; }
    }

    public sealed class Result
    {
        public string MaterialName { get; init; } = "";
        public bool Reused { get; init; }
        public bool Picked { get; init; }
        public string? Error { get; init; }
        public bool Cancelled { get; init; }

        /// <summary>
        ///   An existing material was brought up to date rather than a new one
        ///   being made.
        /// </summary>
        public bool Updated { get; init; }

        /// <summary>
        ///   Nothing was selected and picking was not asked for, so nothing
        ///   was painted. Not an error.
        /// </summary>
        public bool NotInProject { get; init; }
        public Painter.Outcome Outcome { get; init; } = new();
        public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// Holds only the latest request: a second Submit before Execute replaces the first.
    /// </summary>
    Request? _pending;

    public event Action<Result>? Completed;

    public void Submit(Request request)
    {
        // Only stores the request; nothing touches the model until Revit calls Execute.
        _pending = request;
        AddinLog.Write($"submit {request.Entry.Id} ({request.Entry.Name}) replaces={request.Replaces ?? "-"} nopicking={request.NoPicking}");
    }

    public string GetName() => "JALLAVAN: apply material";

    public void Execute(UIApplication app)
    {
        // Taken and cleared before any work, so a repeated Execute finds nothing and applies
        // nothing twice.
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

        if (doc.IsFamilyDocument)
        {
            Completed?.Invoke(new Result
            {
                Error = "Materials are applied in a project. In the Family Editor, assign them with a material parameter.",
            });
            return;
        }

        AddinLog.Write($"execute {request.Entry.Id} in {doc.Title}");
        var result = Run(uidoc, doc, request);
        AddinLog.Write($"result {result.MaterialName}: updated={result.Updated} notinproject={result.NotInProject} "
            + $"cancelled={result.Cancelled} layers={result.Outcome.LayersSet} faces={result.Outcome.FacesPainted} "
            + $"error={result.Error ?? "-"}");
        Completed?.Invoke(result);
    }

    static Result Run(UIDocument uidoc, Document doc, Request request)
    {
        // When the request names the material it replaces, that one is
        // brought up to date in place rather than a new one being made.
        // Named, not searched: "already in this project" matches the material
        // an earlier application just brought in, and the update silently
        // never happens. Naming what is replaced sidesteps that.
        var replaced = request.Replaces is null ? null : MaterialStore.Find(doc, request.Replaces);
        // A named material no longer in the project falls through to a normal application.
        if (replaced is not null)
        {
            var updated = Update(doc, replaced, request);
            // Refreshed so the changed appearance shows at once in the active view.
            uidoc.RefreshActiveView();
            return updated;
        }

        var selection = uidoc.Selection.GetElementIds().ToList();
        // Nothing to paint onto and nothing asked to be picked: report it
        // rather than forcing a pick on someone else's project.
        if (request.NoPicking && selection.Count == 0)
            return new Result { NotInProject = true, MaterialName = request.Entry.Name };

        IList<Reference>? pickedFaces = null;

        // Picking happens before the transaction starts, so Esc leaves nothing to roll back.
        if (selection.Count == 0)
        {
            try
            {
                pickedFaces = uidoc.Selection.PickObjects(
                    ObjectType.Face,
                    new PaintableFilter(),
                    request.PaintOnly
                        ? $"Pick the faces to paint in {request.Entry.Name}. Press Esc when done."
                        : $"Pick the walls, floors or faces to make {request.Entry.Name}. Press Esc when done.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return new Result { Cancelled = true, MaterialName = request.Entry.Name };
            }

            // An empty pick is reported the same as Esc.
            if (pickedFaces.Count == 0)
                return new Result { Cancelled = true, MaterialName = request.Entry.Name };
        }

        using var transaction = new Transaction(doc, $"JALLAVAN: apply {request.Entry.Name}");
        try
        {
            transaction.Start();

            // Looked up by library id, so applying the same entry again reuses its material
            // instead of duplicating it.
            var existing = MaterialStore.Find(doc, request.Entry.Id);
            var reused = existing is not null;
            IReadOnlyList<string> notes = Array.Empty<string>();

            if (existing is null)
            {
                var importer = new MaterialImporter(doc, request.PackageFolder);
                existing = importer.Import(request.Entry.Name);
                // Tagged so the next lookup by id finds it.
                MaterialStore.Tag(existing, request.Entry);
                notes = importer.Notes;
            }
            else
            {
                notes = MaterialImporter.Refresh(doc, existing, request.PackageFolder);
            }

            // Identity is set on both new and reused materials, so a reused one picks up current
            // values.
            MaterialImporter.ApplyIdentity(existing, request.Entry.Identity);

            // Four paths: paint or assign, onto the selection or onto picked faces.
            var outcome = request.PaintOnly
                ? pickedFaces is null
                    ? Painter.PaintElements(doc, selection, existing.Id)
                    : Painter.PaintReferences(doc, pickedFaces, existing.Id)
                : pickedFaces is null
                    ? HostMaterial.AssignElements(doc, selection, existing)
                    : HostMaterial.AssignReferences(doc, pickedFaces, existing);

            // Committed only after painting; a throw anywhere rolls back the import as well.
            transaction.Commit();

            return new Result
            {
                MaterialName = existing.Name,
                Reused = reused,
                Picked = pickedFaces is not null,
                Outcome = outcome,
                Notes = notes,
            };
        }
        catch (Exception e)
        {
            // Start may throw before starting and Commit may already have ended it; rolling back
            // in either state would throw again.
            if (transaction.HasStarted() && !transaction.HasEnded())
                transaction.RollBack();
            // Uses the entry's name, since no material may exist yet.
            return new Result { Error = e.Message, MaterialName = request.Entry.Name };
        }
    }

    /// <summary>
    ///   Brings an existing material up to date in place. Its id stays, so
    ///   anything pointing at it sees the new layers at once; the old name is
    ///   kept, because the file is what has a revision letter, not the
    ///   material, and a revised file does not arrive under a new file name.
    /// </summary>
    static Result Update(Document doc, Material material, Request request)
    {
        // Its own transaction: an update paints nothing and leaves the selection alone.
        using var transaction = new Transaction(doc, $"JALLAVAN: update {material.Name}");
        try
        {
            transaction.Start();
            var importer = new MaterialImporter(doc, request.PackageFolder);
            importer.Update(material, request.Entry.Id);
            MaterialStore.Tag(material, request.Entry);

            MaterialImporter.ApplyIdentity(material, request.Entry.Identity);

            transaction.Commit();
            return new Result
            {
                MaterialName = material.Name,
                Updated = true,
                Notes = importer.Notes,
            };
        }
        catch (Exception e)
        {
            if (transaction.HasStarted() && !transaction.HasEnded())
                transaction.RollBack();
            return new Result { Error = e.Message, MaterialName = material.Name };
        }
    }

    sealed class PaintableFilter : ISelectionFilter
    {
        /// <summary>
        /// Only placed instances of model categories; types and annotation are refused.
        /// </summary>
        public bool AllowElement(Element element) =>
            element is not ElementType
            && element.Category is { CategoryType: CategoryType.Model };

        /// <summary>
        /// Only surface references, so picks land on faces, not edges or whole elements.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) =>
            reference.ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_SURFACE;
    }
}
