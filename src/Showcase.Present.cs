using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace JALLAVAN.Revit;

public static partial class Showcase
{
    /// <summary>
    /// Opens the saved showcase model once Revit is idle and makes a 3D view of it active. The
    /// view is recorded in _view, which is what Settle waits for.
    /// </summary>
    private static void Present(object? sender, IdlingEventArgs e)
    {
        // Unsubscribed first, so the model is opened once whatever happens below.
        _ui!.Idling -= Present;
        try
        {
            var ui = ((UIApplication)sender!).OpenAndActivateDocument(_saved);
            var view = new FilteredElementCollector(ui.Document).OfClass(typeof(View3D)).Cast<View3D>()
                .First(v => !v.IsTemplate);
            ui.ActiveView = view;
            _view = view.Id;
        }
        catch (Exception failure)
        {
            // Settle would wait for ever for a view that never comes.
            _ui.Idling -= Settle;
            Write($"error: {failure.GetType().Name}: {failure.Message}");
        }
    }
}
