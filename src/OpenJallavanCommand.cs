/*
 * Runs as a Revit command that opens a web address in the default browser, showing a dialog and
 * returning Failed if the address cannot be opened.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Diagnostics;

namespace JALLAVAN.Revit;

[Transaction(TransactionMode.Manual)]
public class OpenJallavanCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // JALLAVAN_URL, when set, overrides the address opened.
        string url = Environment.GetEnvironmentVariable("JALLAVAN_URL") ?? "https://jallavan.com";
        try
        {
            // UseShellExecute hands the address to the shell so the default browser opens it,
            // rather than running it as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return Result.Succeeded;
        }
        catch (Exception e)
        {
            TaskDialog.Show("JALLAVAN", "Could not open JALLAVAN: " + e.Message);
            return Result.Failed;
        }
    }
}
