/*
 * Checks the add-in's start-up and its commands: the class the manifest names builds the ribbon
 * tab and registers the pane, and the Host helper runs a command, the self-test or the showcase
 * and returns its output. The self-test and showcase leave files under the data folder, which the
 * tests clear or prepare first and then parse.
 */
using System.Text.Json;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Xunit;
using static JALLAVAN.Revit.Tests.Support;

namespace JALLAVAN.Revit.Tests;

public class StartTests
{
    [Fact]
    public void The_manifest_start_makes_the_tab_with_its_commands_and_registers_the_pane()
    {
        var addIn = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "JALLAVAN.addin")).Root!.Element("AddIn")!;
        Assert.Equal("MTHS", (string?)addIn.Element("VendorId"));
        // The start class is created from the name the manifest gives, so a renamed class or a
        // stale manifest fails here.
        var start = (IExternalApplication)typeof(AddinApplication).Assembly.CreateInstance((string)addIn.Element("FullClassName")!)!;
        var ui = new UIControlledApplication(new UIApplication(new Application()));

        Assert.Equal(Result.Succeeded, start.OnStartup(ui));

        // Flattens every panel on the tab into button text mapped to panel and button;
        // ToDictionary throws if two buttons share a text.
        var buttons = ui.Tabs["JALLAVAN"].SelectMany(p => p.GetItems().Select(b => (Panel: p.Name, Button: (PushButton)b)))
            .ToDictionary(b => b.Button.ItemText);
        Assert.Equal(typeof(OpenJallavanCommand).FullName, buttons["Open JALLAVAN"].Button.ClassName);
        Assert.Equal(typeof(ImportMaterialCommand).FullName, buttons["Import material"].Button.ClassName);
        Assert.Equal(("Help", typeof(HelpCommand).FullName), (buttons["Help"].Panel, buttons["Help"].Button.ClassName));
        Assert.IsType<LibraryPaneProvider>(ui.RegisteredPanes[LibraryPaneProvider.Id]);
    }

    [Fact]
    public void Open_JALLAVAN_opens_its_address_and_Help_the_page_beside_the_dll()
    {
        // JALLAVAN_URL gives the address that Open JALLAVAN should open.
        var open = Host("Open JALLAVAN", ("JALLAVAN_URL", Library.Address + "/about"));
        Assert.Contains($"xdg-open: opened {Library.Address}/about", open);
        Assert.Contains("\"Open JALLAVAN\": Succeeded", open);

        var help = Host("Help");
        // Help opens a help.html that sits beside the add-in, and the page's content shows up in
        // the output.
        Assert.Matches(@"xdg-open: opened /\S+/RevitHost/\S+/help\.html", help);
        Assert.Contains("<title>JALLAVAN for Revit</title>", help);
        Assert.Contains("\"Help\": Succeeded", help);
    }

    [Fact]
    public void The_self_test_reports_the_real_import_tagging_and_painting()
    {
        var report = Path.Combine(Home, "data", "JALLAVAN", "mh-revit-selftest.json");
        // The old report is deleted so that only this run's report can be read.
        File.Delete(report);

        Host(null, ("JALLAVAN_SELFTEST", "1"), ("JALLAVAN_SERVER", Library.Address), ("JALLAVAN_SESSION", SignIn()));

        using var json = JsonDocument.Parse(File.ReadAllText(report));
        var checks = json.RootElement.GetProperty("checks").EnumerateArray()
            .ToDictionary(c => c.GetProperty("name").GetString()!, c => c.GetProperty("ok").GetBoolean());
        Assert.Equal(JsonValueKind.Null, json.RootElement.GetProperty("fatal").ValueKind);
        // Eleven named checks, all passing, with no fatal error.
        Assert.Equal(11, checks.Count);
        Assert.All(checks, check => Assert.True(check.Value, check.Key));
    }

    [Fact]
    public async Task The_showcase_saves_its_model_and_gets_ready_when_Revit_is_idle()
    {
        var settings = AddinSettings.Load();
        // Signs in and saves the session to settings, because the showcase run gets the server
        // from the environment but no session.
        using var client = new LibraryClient(Library.Address, settings.Session = SignIn());
        settings.Save();
        var folder = Path.Combine(Home, "data", "JALLAVAN");

        Host(null, ("JALLAVAN_SHOWCASE", "1"), ("JALLAVAN_SERVER", Library.Address));

        Assert.Equal("ready", File.ReadAllText(Path.Combine(folder, "mh-revit-showcase.txt")));
        // The stand-in saves a line per element: id, class and name; a wall or floor is named after its type.
        var saved = File.ReadAllLines(Path.Combine(folder, "mh-revit-showcase.rvt")).Select(l => l.Split('\t')).Where(l => l.Length == 3)
            .GroupBy(l => l[1], l => l[2]).ToDictionary(g => g.Key, g => g.ToList());
        // Each row gives an element kind, a library id and how many elements of that kind end with
        // the material's name; the name is fetched from the library so it is not hard-coded.
        foreach (var (kind, id, count) in new[] { ("Wall", "brick", 2), ("Wall", "oak", 1), ("Wall", "terrazzo", 1), ("Floor", "travertine", 1) })
        {
            var name = (await client.MaterialAsync(id)).Name;
            Assert.Equal(count, saved[kind].Count(n => n.EndsWith(" · " + name)));
        }
    }
}
