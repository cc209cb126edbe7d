// Stand-in for Revit's UI API (RevitAPIUI.dll: add-in entry points, external events, the UI
// application and documents, the ribbon and task dialogs), written for running the add-in on
// this machine, where Revit cannot be had. There is no window: the host drives it through the
// stand-in-only members marked below.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI;

public enum Result { Succeeded, Failed, Cancelled }

public interface IExternalApplication
{
    Result OnStartup(UIControlledApplication application);
    Result OnShutdown(UIControlledApplication application);
}

public interface IExternalCommand
{
    Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
}

public class ExternalCommandData
{
    public ExternalCommandData(UIApplication application) => Application = application;

    public UIApplication Application { get; }
}

public interface IExternalEventHandler
{
    void Execute(UIApplication app);
    string GetName();
}

public enum ExternalEventRequest { Accepted, Pending }

/// <summary>
/// Raise queues the handler, process-wide, until the host calls UIApplication.RunPendingExternalEvents.
/// An event already waiting is not queued twice.
/// </summary>
public class ExternalEvent
{
    static readonly List<ExternalEvent> Queue = new();
    readonly IExternalEventHandler _handler;

    ExternalEvent(IExternalEventHandler handler) => _handler = handler;

    public static ExternalEvent Create(IExternalEventHandler handler) =>
        new(handler ?? throw new ArgumentNullException(nameof(handler)));

    public ExternalEventRequest Raise()
    {
        lock (Queue)
        {
            if (Queue.Contains(this)) return ExternalEventRequest.Pending;
            Queue.Add(this);
            return ExternalEventRequest.Accepted;
        }
    }

    /// <summary>Runs each event waiting now once, in the order raised; those raised meanwhile wait for the next call.</summary>
    internal static int RunPending(UIApplication application)
    {
        ExternalEvent[] due;
        lock (Queue) due = Queue.ToArray();
        foreach (var pending in due)
        {
            lock (Queue) Queue.Remove(pending);
            pending._handler.Execute(application);
        }
        return due.Length;
    }
}

public class UIApplication
{
    readonly Dictionary<DockablePaneId, DockablePane> _panes = new()
    {
        [DockablePanes.BuiltInDockablePanes.ProjectBrowser] = new(),
        [DockablePanes.BuiltInDockablePanes.PropertiesPalette] = new(),
    };

    public UIApplication(Application application)
    {
        Application = application;
        Controlled = new ControlledApplication(application);
    }

    internal Application Application { get; }

    internal ControlledApplication Controlled { get; }

    /// <summary>Null until a document is opened.</summary>
    public UIDocument? ActiveUIDocument { get; private set; }

    internal event EventHandler<SelectionChangedEventArgs>? SelectionChanged;

    internal event EventHandler<IdlingEventArgs>? Idling;

    /// <summary>
    /// Opens a document saved in this process and makes it the active one. As in Revit, not while
    /// an event handler runs; an external event's handler may.
    /// </summary>
    public UIDocument OpenAndActivateDocument(string fileName) => Application.Handling
        ? throw new Exceptions.InvalidOperationException("OpenAndActivateDocument may not be called from inside an event handler.")
        : OpenProject(Application.OpenDocumentFile(fileName));

    /// <summary>Stand-in only: makes a document the active one, as opening it in Revit would.</summary>
    public UIDocument OpenProject(Document document)
    {
        if (ActiveUIDocument?.Document != document) ActiveUIDocument = new UIDocument(this, document);
        return ActiveUIDocument;
    }

    /// <summary>A built-in pane or one registered at start-up.</summary>
    public DockablePane GetDockablePane(DockablePaneId id) =>
        _panes.TryGetValue(id, out var pane)
            ? pane
            : throw new Exceptions.ArgumentException($"No dockable pane {id.Guid} is registered.");

    /// <summary>Stand-in only: runs the handlers of the raised external events; returns how many ran.</summary>
    public int RunPendingExternalEvents() => ExternalEvent.RunPending(this);

    /// <summary>Tells the subscribers Revit is idle. The sender is this UIApplication.</summary>
    internal void RaiseIdling() => Application.Raise(() => Idling?.Invoke(this, new IdlingEventArgs()));

    internal void Register(DockablePaneId id)
    {
        if (_panes.ContainsKey(id)) throw new Exceptions.ArgumentException($"The dockable pane {id.Guid} is already registered.");
        _panes[id] = new DockablePane();
    }

    internal void OnSelectionChanged(ICollection<ElementId> selected) =>
        Application.Raise(() => SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(selected)));
}

/// <summary>What an add-in sees at start-up. The ribbon it builds is kept as data in Tabs.</summary>
public class UIControlledApplication
{
    readonly UIApplication _application;
    readonly Dictionary<string, List<RibbonPanel>> _tabs = new();
    readonly Dictionary<DockablePaneId, IDockablePaneProvider> _panes = new();

    public UIControlledApplication(UIApplication application) => _application = application;

    public ControlledApplication ControlledApplication => _application.Controlled;

    public event EventHandler<IdlingEventArgs> Idling
    {
        add => _application.Idling += value;
        remove => _application.Idling -= value;
    }

    public event EventHandler<SelectionChangedEventArgs> SelectionChanged
    {
        add => _application.SelectionChanged += value;
        remove => _application.SelectionChanged -= value;
    }

    /// <summary>Stand-in only: tab name to its panels, in the order made.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<RibbonPanel>> Tabs =>
        _tabs.ToDictionary(t => t.Key, t => (IReadOnlyList<RibbonPanel>)t.Value.AsReadOnly());

    /// <summary>Stand-in only: the providers handed to RegisterDockablePane. None is ever set up, as there is no docking UI here.</summary>
    public IReadOnlyDictionary<DockablePaneId, IDockablePaneProvider> RegisteredPanes => _panes;

    /// <summary>Stand-in only: tells the subscribers Revit is idle. The sender is the UIApplication.</summary>
    public void RaiseIdling() => _application.RaiseIdling();

    public void CreateRibbonTab(string tabName)
    {
        if (string.IsNullOrWhiteSpace(tabName) || _tabs.ContainsKey(tabName))
            throw new Exceptions.ArgumentException($"The tab name \"{tabName}\" is empty or already used.");
        _tabs[tabName] = new List<RibbonPanel>();
    }

    public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
    {
        if (!_tabs.TryGetValue(tabName, out var panels))
            throw new Exceptions.ArgumentException($"There is no tab \"{tabName}\".");
        if (string.IsNullOrWhiteSpace(panelName) || panels.Any(p => p.Name == panelName))
            throw new Exceptions.ArgumentException($"The panel name \"{panelName}\" is empty or already used on {tabName}.");
        var panel = new RibbonPanel(panelName);
        panels.Add(panel);
        return panel;
    }

    /// <summary>Keeps the provider; SetupDockablePane is never called, because WPF does not load on this machine.</summary>
    public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        _application.Register(id);
        _panes[id] = provider;
    }
}

public abstract class RibbonItemData
{
    private protected RibbonItemData(string name) => Name = name;

    public string Name { get; }
    public string? ToolTip { get; set; }
}

public class PushButtonData : RibbonItemData
{
    public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
    {
        Text = text;
        AssemblyName = assemblyName;
        ClassName = className;
    }

    public string Text { get; }
    public string AssemblyName { get; }
    public string ClassName { get; }
}

public class RibbonItem
{
    private protected RibbonItem(RibbonItemData data, string text)
    {
        Name = data.Name;
        ItemText = text;
        ToolTip = data.ToolTip;
    }

    public string Name { get; }
    public string ItemText { get; }
    public string? ToolTip { get; }
}

public class PushButton : RibbonItem
{
    internal PushButton(PushButtonData data) : base(data, data.Text)
    {
        AssemblyName = data.AssemblyName;
        ClassName = data.ClassName;
    }

    public string AssemblyName { get; }
    public string ClassName { get; }
}

public class RibbonPanel
{
    readonly List<RibbonItem> _items = new();

    internal RibbonPanel(string name) => Name = name;

    public string Name { get; }

    public RibbonItem AddItem(RibbonItemData itemData)
    {
        if (itemData is not PushButtonData button)
            throw new Exceptions.ArgumentException("Only push buttons can be added here.");
        if (_items.Any(i => i.Name == button.Name))
            throw new Exceptions.ArgumentException($"The panel {Name} already has an item named \"{button.Name}\".");
        var item = new PushButton(button);
        _items.Add(item);
        return item;
    }

    public IList<RibbonItem> GetItems() => _items.ToList();
}

/// <summary>An open document. Opening one activates its first view.</summary>
public class UIDocument
{
    readonly UIApplication _application;
    readonly List<UIView> _open = new();
    View? _active;

    internal UIDocument(UIApplication application, Document document)
    {
        _application = application;
        Document = document;
        Selection = new Selection.Selection(this);
        if (new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>()
                .FirstOrDefault(v => !v.IsTemplate) is { } first)
            ActiveView = first;
    }

    public Document Document { get; }

    public Selection.Selection Selection { get; }

    /// <summary>Setting it opens a UIView for the view, if none is open.</summary>
    public View ActiveView
    {
        get => _active!;
        set
        {
            if (value is null || value.Document != Document)
                throw new Exceptions.ArgumentException("The view is not in this document.");
            _active = value;
            if (_open.All(v => v.ViewId != value.Id)) _open.Add(new UIView(this, value.Id));
        }
    }

    /// <summary>Nothing is drawn on this machine, so there is nothing to redraw.</summary>
    public void RefreshActiveView() { }

    public IList<UIView> GetOpenUIViews() => _open.ToList();

    /// <summary>The last open view stays open. Closing the active view activates another.</summary>
    internal bool Close(UIView view)
    {
        if (_open.Count <= 1 || !_open.Remove(view)) return false;
        if (_active?.Id == view.ViewId) _active = Document.GetElement(_open[0].ViewId) as View;
        return true;
    }

    internal void Notify(ICollection<ElementId> selected) => _application.OnSelectionChanged(selected);
}

public class UIView
{
    readonly UIDocument _document;

    internal UIView(UIDocument document, ElementId viewId)
    {
        _document = document;
        ViewId = viewId;
    }

    public ElementId ViewId { get; }

    public bool Close() => _document.Close(this);

    /// <summary>The stand-in draws no view, so there is nothing to zoom.</summary>
    public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) { }
}

public enum TaskDialogResult { Close }

/// <summary>Writes its title and text to the console instead of showing a window.</summary>
public class TaskDialog
{
    public TaskDialog(string title) => Title = title;

    public string Title { get; }
    public string MainInstruction { get; set; } = "";
    public string MainContent { get; set; } = "";

    public static TaskDialogResult Show(string title, string mainInstruction) =>
        new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

    public TaskDialogResult Show()
    {
        Console.Out.WriteLine($"[{Title}] {MainInstruction}");
        if (MainContent.Length > 0) Console.Out.WriteLine(MainContent);
        return TaskDialogResult.Close;
    }
}
