using Autodesk.Revit.UI;

namespace JALLAVAN.Revit;

/// <summary>
/// Hands Revit the library pane when it first docks it. The pane is built then, from the
/// handlers and events the add-in made at startup.
/// </summary>
public sealed class LibraryPaneProvider(
    ApplyHandler handler, ExternalEvent applyEvent, ProjectHandler project, ExternalEvent projectEvent)
    : IDockablePaneProvider
{
    /// <summary>The pane's id, fixed so Revit remembers where the user docked it.</summary>
    public static readonly DockablePaneId Id = new(new Guid("7C3F1B52-4E0A-4D8B-9A61-3B2E5D7F9C14"));

    /// <summary>
    /// Revit's selection, passed on to the pane once it exists. Held as a delegate, so following
    /// the selection never needs the pane's type before Revit asks for it.
    /// </summary>
    Action<int>? _selection;

    public void SetupDockablePane(DockablePaneProviderData data)
    {
        var pane = new LibraryPane(handler, applyEvent, project, projectEvent);
        _selection = pane.SelectionChanged;
        data.FrameworkElement = pane;
        data.InitialState = new DockablePaneState { DockPosition = DockPosition.Right };
    }

    public void SelectionChanged(int count) => _selection?.Invoke(count);
}
