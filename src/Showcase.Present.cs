using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace JALLAVAN.Revit;

public static partial class Showcase
{
    /// <summary>
    /// Opens the saved model. Revit refuses OpenAndActivateDocument inside an event handler such
    /// as Idling, and allows it in an external event's handler.
    /// </summary>
    private static ExternalEvent? _open;

    /// <summary>Once Revit is idle, asks Revit to open the saved showcase model.</summary>
    private static void Present(object? sender, IdlingEventArgs e)
    {
        // Unsubscribed first, so the model is opened once.
        _ui!.Idling -= Present;
        _open!.Raise();
    }

    /// <summary>
    /// Opens and activates the saved model and makes a 3D view of it active. The view is recorded
    /// in _view, which is what Settle waits for.
    /// </summary>
    private sealed class Opener : IExternalEventHandler
    {
        public string GetName() => "JALLAVAN showcase";

        public void Execute(UIApplication app)
        {
            try
            {
                var ui = app.OpenAndActivateDocument(_saved);
                var doc = ui.Document;
                var view = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                    .FirstOrDefault(v => !v.IsTemplate);
                // A template need not hold a 3D view, so one is made from the 3D view type.
                if (view == null)
                {
                    using var tx = new Transaction(doc, "Showcase view");
                    tx.Start();
                    var type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                        .First(t => t.ViewFamily == ViewFamily.ThreeDimensional);
                    view = View3D.CreateIsometric(doc, type.Id);
                    tx.Commit();
                }
                ui.ActiveView = view;
                _view = view.Id;
            }
            catch (Exception failure)
            {
                // Settle would wait for ever for a view that never comes.
                _ui!.Idling -= Settle;
                Write($"error: {failure.GetType().Name}: {failure.Message}");
            }
        }
    }
}
