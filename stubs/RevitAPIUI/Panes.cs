// Stand-in for Revit's UI API (RevitAPIUI.dll: dockable panes), written for running the add-in
// on this machine, where Revit cannot be had. Panes are shown or hidden as state only.
namespace Autodesk.Revit.UI;

public class DockablePaneId : IEquatable<DockablePaneId>
{
    public DockablePaneId(Guid guid) => Guid = guid;

    public Guid Guid { get; }

    public bool Equals(DockablePaneId? other) => other is not null && other.Guid == Guid;
    public override bool Equals(object? obj) => Equals(obj as DockablePaneId);
    public override int GetHashCode() => Guid.GetHashCode();
}

public static class DockablePanes
{
    public static class BuiltInDockablePanes
    {
        public static DockablePaneId ProjectBrowser { get; } = new(new Guid("2d6f1a0e-6c59-4c36-9a3e-0f4b5f0b7c01"));
        public static DockablePaneId PropertiesPalette { get; } = new(new Guid("2d6f1a0e-6c59-4c36-9a3e-0f4b5f0b7c02"));
    }
}

/// <summary>A pane starts shown.</summary>
public class DockablePane
{
    readonly string _title;
    bool _shown = true;

    internal DockablePane(string title) => _title = title;

    public string GetTitle() => _title;
    public void Show() => _shown = true;
    public void Hide() => _shown = false;
    public bool IsShown() => _shown;
}

public interface IDockablePaneProvider
{
    void SetupDockablePane(DockablePaneProviderData data);
}

public class DockablePaneProviderData
{
    public System.Windows.FrameworkElement? FrameworkElement { get; set; }
    public DockablePaneState? InitialState { get; set; }
}

public enum DockPosition { Top, Bottom, Left, Right, Floating, Tabbed }

public class DockablePaneState
{
    public DockPosition DockPosition { get; set; }

    /// <summary>The pane this one is tabbed behind, when DockPosition is Tabbed.</summary>
    public DockablePaneId? TabBehind { get; set; }
}
