// Stand-in for Revit's API (RevitAPI.dll: element ids, documents, transactions and collectors),
// written for running the add-in on this machine, where Revit cannot be had. Plain and in memory.
using System.Globalization;

namespace Autodesk.Revit.DB;

public class ElementId : IEquatable<ElementId>
{
    public ElementId(long id) => Value = id;

    public static ElementId InvalidElementId { get; } = new(-1);

    public long Value { get; }

    public bool Equals(ElementId? other) => other is not null && other.Value == Value;
    public override bool Equals(object? obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);

    public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
}

public class SaveAsOptions
{
    public bool OverwriteExistingFile { get; set; }
}

/// <summary>
/// A model held in memory: its elements by id, and the paint on their faces keyed by
/// (element, face index). Saved documents are remembered process-wide by full path, so
/// Application.OpenDocumentFile can hand them back.
/// </summary>
public class Document
{
    static readonly Dictionary<string, Document> Saved = new();

    readonly SortedDictionary<long, Element> _elements = new();
    readonly Dictionary<(long Element, int Face), ElementId> _paint = new();
    long _nextId = 1;

    /// <summary>Stand-in only: Revit makes documents itself; here a host or test may.</summary>
    public Document(string title, bool isFamilyDocument = false)
    {
        Title = title;
        IsFamilyDocument = isFamilyDocument;
    }

    public string Title { get; private set; }

    /// <summary>Empty until the document is saved.</summary>
    public string PathName { get; private set; } = "";

    public bool IsFamilyDocument { get; }

    /// <summary>The transaction open on this document, if any.</summary>
    internal Transaction? Active { get; set; }

    /// <summary>A snapshot, in id order, so callers may change the document while walking it.</summary>
    internal IReadOnlyList<Element> Elements => _elements.Values.ToList();

    public Element? GetElement(ElementId id) =>
        id is not null && _elements.TryGetValue(id.Value, out var element) ? element : null;

    public Element? GetElement(Reference reference) => GetElement(reference.ElementId);

    internal ElementId Add(Element element)
    {
        var id = new ElementId(_nextId);
        Record(() => _elements.Remove(id.Value));
        _nextId++;
        _elements.Add(id.Value, element);
        return id;
    }

    /// <summary>Notes how to undo a change, called before the change: as in Revit, none is made outside a transaction.</summary>
    internal void Record(Action undo) =>
        (Active ?? throw new Exceptions.ModificationOutsideTransactionException(
            "The document cannot be changed while no transaction is open.")).Undo.Add(undo);

    public void Paint(ElementId elementId, Face face, ElementId materialId)
    {
        var key = FaceKey(elementId, face);
        if (GetElement(materialId) is not Material)
            throw new Exceptions.ArgumentException($"Element {materialId} is not a material of this document.");
        SetPaint(key, materialId);
    }

    public bool IsPainted(ElementId elementId, Face face) => _paint.ContainsKey(FaceKey(elementId, face));

    public void RemovePaint(ElementId elementId, Face face)
    {
        var key = FaceKey(elementId, face);
        if (_paint.ContainsKey(key)) SetPaint(key, null);
    }

    /// <summary>InvalidElementId when the face carries no paint.</summary>
    public ElementId GetPaintedMaterial(ElementId elementId, Face face) =>
        _paint.TryGetValue(FaceKey(elementId, face), out var material) ? material : ElementId.InvalidElementId;

    internal IEnumerable<ElementId> PaintedMaterials(ElementId elementId) =>
        _paint.Where(p => p.Key.Element == elementId.Value).Select(p => p.Value);

    (long, int) FaceKey(ElementId elementId, Face face)
    {
        var element = GetElement(elementId)
            ?? throw new Exceptions.ArgumentException($"Element {elementId} is not in this document.");
        if (face is null || face.Element != element)
            throw new Exceptions.ArgumentException($"The face does not belong to element {elementId}, so it cannot be painted.");
        return (elementId.Value, face.Index);
    }

    void SetPaint((long, int) key, ElementId? material)
    {
        var had = _paint.TryGetValue(key, out var old);
        Record(() => { if (had) _paint[key] = old!; else _paint.Remove(key); });
        if (material is null) _paint.Remove(key);
        else _paint[key] = material;
    }

    /// <summary>Writes a short text summary of the elements, and remembers the document under that path.</summary>
    public void SaveAs(string filepath, SaveAsOptions options)
    {
        if (Active is not null)
            throw new Exceptions.InvalidOperationException("A transaction is open; commit or roll it back before saving.");
        var full = Path.GetFullPath(filepath);
        if (File.Exists(full) && !options.OverwriteExistingFile)
            throw new Exceptions.ArgumentException($"{full} already exists and OverwriteExistingFile is not set.");
        Write(full);
        PathName = full;
        Title = Path.GetFileNameWithoutExtension(full);
        lock (Saved) Saved[full] = this;
    }

    public bool Close(bool saveModified)
    {
        if (Active is not null)
            throw new Exceptions.InvalidOperationException("A transaction is open; commit or roll it back before closing.");
        if (saveModified)
        {
            if (PathName.Length == 0)
                throw new Exceptions.InvalidOperationException("The document has never been saved; use SaveAs.");
            Write(PathName);
        }
        return true;
    }

    internal static Document Open(string path)
    {
        var full = Path.GetFullPath(path);
        lock (Saved)
            if (Saved.TryGetValue(full, out var document)) return document;
        if (!File.Exists(full)) throw new FileNotFoundException("No such document.", full);
        throw new Exceptions.ArgumentException(
            $"{full} was not saved by this process; the stand-in keeps documents in memory only.");
    }

    void Write(string path)
    {
        var lines = new List<string> { $"Revit stand-in document \"{Title}\"" };
        lines.AddRange(_elements.Values.Select(e => $"{e.Id}\t{e.GetType().Name}\t{e.Name}"));
        lines.AddRange(_paint.Select(p => $"paint\t{p.Key.Element}:{p.Key.Face}\t{p.Value}"));
        File.WriteAllLines(path, lines);
    }
}

public enum TransactionStatus { Uninitialized, Started, Committed, RolledBack }

/// <summary>
/// Changes made while a transaction is open are recorded, and RollBack undoes them in reverse:
/// new elements go, and changed values, paint and types come back.
/// </summary>
public class Transaction : IDisposable
{
    readonly Document _document;
    readonly string _name;
    TransactionStatus _status = TransactionStatus.Uninitialized;

    public Transaction(Document document, string name)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _name = name;
    }

    internal List<Action> Undo { get; } = new();

    public TransactionStatus Start()
    {
        if (_status != TransactionStatus.Uninitialized)
            throw new Exceptions.InvalidOperationException("The transaction has already been started.");
        if (string.IsNullOrWhiteSpace(_name))
            throw new Exceptions.InvalidOperationException("A transaction needs a name to start.");
        if (_document.Active is not null)
            throw new Exceptions.InvalidOperationException("Another transaction is already open in this document.");
        _document.Active = this;
        return _status = TransactionStatus.Started;
    }

    public TransactionStatus Commit()
    {
        End();
        Undo.Clear();
        return _status = TransactionStatus.Committed;
    }

    public TransactionStatus RollBack()
    {
        End();
        for (var i = Undo.Count - 1; i >= 0; i--) Undo[i]();
        Undo.Clear();
        return _status = TransactionStatus.RolledBack;
    }

    public bool HasStarted() => _status != TransactionStatus.Uninitialized;
    public bool HasEnded() => _status is TransactionStatus.Committed or TransactionStatus.RolledBack;
    /// <summary>A transaction left open is rolled back.</summary>
    public void Dispose()
    {
        if (_status == TransactionStatus.Started) RollBack();
    }

    void End()
    {
        if (_status != TransactionStatus.Started)
            throw new Exceptions.InvalidOperationException("The transaction is not open.");
        _document.Active = null;
    }
}

/// <summary>Elements of a document, in id order; OfClass keeps those of exactly that runtime class.</summary>
public class FilteredElementCollector : IEnumerable<Element>
{
    readonly Document _document;
    readonly List<Type> _classes = new();

    public FilteredElementCollector(Document document) => _document = document;

    public FilteredElementCollector OfClass(Type type)
    {
        _classes.Add(type);
        return this;
    }

    public int GetElementCount() => this.Count();
    public IEnumerator<Element> GetEnumerator() =>
        _document.Elements.Where(e => _classes.All(c => e.GetType() == c)).GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>The elements handed to an external command.</summary>
public class ElementSet : IEnumerable<Element>
{
    readonly List<Element> _elements = new();

    public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
