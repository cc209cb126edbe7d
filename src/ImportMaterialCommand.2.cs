/*
 * Lets the user pick a package's revit-profile.json, then imports the material from that folder
 * inside one transaction and reports what the importer could not apply. The folder's name becomes
 * the material name.
 */
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace JALLAVAN.Revit;

/// <summary>
/// Manual mode, because the command starts and commits its own transaction.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class ImportMaterialCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var doc = commandData.Application.ActiveUIDocument.Document;

        var packageFolder = AskForPackage();
        if (packageFolder is null)
            return Result.Cancelled;

        try
        {
            var importer = new MaterialImporter(doc, packageFolder);
            // TrimEnd strips a trailing separator so the last folder name is taken; for
            // C:\pkg\Stone the name is Stone.
            var name = Path.GetFileName(packageFolder.TrimEnd(Path.DirectorySeparatorChar));

            using var transaction = new Transaction(doc, "Import JALLAVAN material");
            transaction.Start();
            var material = importer.Import(name);
            transaction.Commit();

            // The report comes only after the commit, so the dialog describes a material that is
            // now in the project.
            Report(material, importer.Notes);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            TaskDialog.Show("JALLAVAN",
                "The material could not be imported.\n\n" + ex.Message);
            return Result.Failed;
        }
    }

    // The package is the folder that also holds revit-profile.json, which the
    // filter then locks the picker down to.
    private static string? AskForPackage()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select the JALLAVAN package (revit-profile.json)",
            Filter = "JALLAVAN profile|revit-profile.json",
            CheckFileExists = true,
        };

        // ShowDialog returns a nullable bool, and only an explicit true means a file was chosen.
        if (dialog.ShowDialog() != true)
            return null;

        return Path.GetDirectoryName(dialog.FileName);
    }

    private static void Report(Material material, IReadOnlyList<string> notes)
    {
        // With no notes, the dialog lists what a full import covers; otherwise each note becomes
        // its own bullet line.
        var dialog = new TaskDialog("JALLAVAN")
        {
            MainInstruction = $"Imported “{material.Name}”.",
            MainContent = notes.Count == 0
                ? "Maps, real-world scale, fill patterns and identity parameters were applied."
                : "Imported with the following left undone:\n\n• " + string.Join("\n• ", notes),
        };
        dialog.Show();
    }
}
