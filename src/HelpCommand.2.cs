/*
 * Opens the add-in's help page in the default browser, using a help.html beside the add-in
 * assembly when it exists and the online page otherwise.
 */
using System.IO;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace JALLAVAN.Revit;

/// <summary>
/// ReadOnly, because the command changes nothing in the model.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class HelpCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // Shipped with the tab so it opens without internet.
        var local = Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", "help.html");
        var target = File.Exists(local) ? local : "https://jallavan.example/about";

        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Revit receives the message in addition to the dialog the user sees.
            message = ex.Message;
            TaskDialog.Show("JALLAVAN",
                "The help page could not be opened.\n\n" + ex.Message);
            return Result.Failed;
        }
    }
}
