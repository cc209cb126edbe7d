// Stand-in for Revit's UI API (RevitAPIUI.dll: dockable panes), written for running the add-in
// on this machine, where Revit cannot be had.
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

/// <summary>The stand-in has no docking UI, so showing or hiding a pane changes nothing on screen.</summary>
public class DockablePane
{
    public void Show() { }
    public void Hide() { }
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

public enum DockPosition { Right }

public class DockablePaneState
{
    public DockPosition DockPosition { get; set; }
}
