/*
 * Opens the JALLAVAN site in the default browser and reports any failure in a dialog.
 */
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace JALLAVAN.Revit;

/// <summary>Opens the JALLAVAN site in the user's browser.</summary>
[Transaction(TransactionMode.Manual)]
public class OpenJallavanCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // An environment variable overrides the built-in address.
        string url = Environment.GetEnvironmentVariable("JALLAVAN_URL")
            ?? "https://jallavan.example";
        try
        {
            // Shell execution lets the operating system hand the address to the default browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            TaskDialog.Show("JALLAVAN", "Could not open JALLAVAN: " + ex.Message);
            return Result.Failed;
        }
    }
}
