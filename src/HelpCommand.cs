using System;
using System.Diagnostics;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace JALLAVAN.Revit;

/// <summary>
/// The Help panel's button. It opens the help page shipped beside the DLL; when that file is
/// missing, the online about page opens instead.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class HelpCommand : IExternalCommand
{
	public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
	{
		// If the assembly location has no directory, this becomes the bare name "help.html".
		var local = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "", "help.html");
		try
		{
			// The shell opens the local file with its associated program, or the address in the
			// browser.
			Process.Start(new ProcessStartInfo(File.Exists(local) ? local : "https://jallavan.example/about")
			{ UseShellExecute = true });
			return Result.Succeeded;
		}
		catch (Exception ex)
		{
			// The message is handed back to Revit along with Failed.
			message = ex.Message;
			TaskDialog.Show("JALLAVAN", "The help page could not be opened.\n\n" + ex.Message);
			return Result.Failed;
		}
	}
}
