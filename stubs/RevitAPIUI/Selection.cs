// Stand-in for Revit's UI API (RevitAPIUI.dll: selection, picking and UI events), written for
// running the add-in on this machine, where Revit cannot be had. A pick answers with what the
// host or a test queued beforehand.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Face }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        readonly UIDocument _document;
        readonly Queue<List<Reference>> _picks = new();
        List<ElementId> _selected = new();

        internal Selection(UIDocument document) => _document = document;

        public ICollection<ElementId> GetElementIds() => _selected.ToList();

        /// <summary>Raises UIApplication.SelectionChanged.</summary>
        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            _selected = elementIds.Distinct().ToList();
            _document.Notify(GetElementIds());
        }

        /// <summary>Stand-in only: what the next PickObjects returns, before filtering. Each call queues one pick.</summary>
        public void QueuePick(IEnumerable<Reference> references) => _picks.Enqueue(references.ToList());

        /// <summary>
        /// The next queued pick, keeping what the filter allows (and, for Face, only faces). The
        /// filter is asked about each reference at XYZ.Zero, as no point was clicked. With nothing
        /// queued, it is as if the user pressed Esc.
        /// </summary>
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            if (_picks.Count == 0) throw new Exceptions.OperationCanceledException("The pick was cancelled: " + statusPrompt);
            var document = _document.Document;
            return _picks.Dequeue().Where(r =>
                    (objectType != ObjectType.Face || r.ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_SURFACE)
                    && document.GetElement(r) is { } element
                    && (selectionFilter is null || (selectionFilter.AllowElement(element) && selectionFilter.AllowReference(r, XYZ.Zero))))
                .ToList();
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs
    {
    }

    public class SelectionChangedEventArgs : EventArgs
    {
        readonly HashSet<ElementId> _selected;

        internal SelectionChangedEventArgs(IEnumerable<ElementId> selected) => _selected = selected.ToHashSet();

        public ISet<ElementId> GetSelectedElements() => new HashSet<ElementId>(_selected);
    }
}
