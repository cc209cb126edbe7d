/*
 * Lets the user pick a package's revit-profile.json, takes the folder holding it as the package,
 * and imports it into the active document inside one transaction named for the import. The
 * material is named after the folder, and the importer's notes are shown once the transaction has
 * committed; any exception is shown in a dialog and the command returns Failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace JALLAVAN.Revit;

/// <summary>
/// Imports a JALLAVAN material package folder into the model.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class ImportMaterialCommand : IExternalCommand
{
	public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
	{
		var doc = commandData.Application.ActiveUIDocument.Document;
		var folder = AskForPackage();
		if (folder == null) return Result.Cancelled;
		try
		{
			var importer = new MaterialImporter(doc, folder);
			// Trimming a trailing separator first makes GetFileName return the last folder name,
			// so "C:\pk\Oak\" gives "Oak" rather than an empty string.
			var name = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar));
			using var transaction = new Transaction(doc, "Import JALLAVAN material");
			transaction.Start();
			var material = importer.Import(name);
			transaction.Commit();
			Report(material, importer.Notes);
			return Result.Succeeded;
		}
		catch (Exception ex)
		{
			message = ex.Message;
			TaskDialog.Show("JALLAVAN", "The material could not be imported.\n\n" + ex.Message);
			return Result.Failed;
		}
	}

	private static string? AskForPackage()
	{
		// The export is a FOLDER; the dialog filters to its manifest and yields the folder.
		var dialog = new OpenFileDialog
		{
			Title = "Select the JALLAVAN package (revit-profile.json)",
			Filter = "JALLAVAN profile|revit-profile.json",
			CheckFileExists = true,
		};
		// ShowDialog returns a nullable bool; only true counts as a choice, so closing or
		// cancelling yields null and the command returns Cancelled.
		return dialog.ShowDialog() != true ? null : Path.GetDirectoryName(dialog.FileName);
	}

	private static void Report(Autodesk.Revit.DB.Material material, IReadOnlyList<string> notes)
	{
		new TaskDialog("JALLAVAN")
		{
			// With no notes the import is reported as complete; otherwise each note is listed as a
			// bullet.
			MainInstruction = "Imported “" + material.Name + "”.",
			MainContent = notes.Count == 0
				? "Maps, real-world scale, fill patterns and identity parameters were applied."
				: "Imported with the following left undone:\n\n• " + string.Join("\n• ", notes),
		}.Show();
	}
}
