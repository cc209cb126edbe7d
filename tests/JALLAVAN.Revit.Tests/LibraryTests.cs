using System.Net;
using System.Net.Sockets;
using System.Web;
using Autodesk.Revit.DB;
using JALLAVAN.Server;
using Xunit;
using static JALLAVAN.Revit.Tests.Support;

namespace JALLAVAN.Revit.Tests;

public class LibraryTests
{
    [Fact]
    public async Task The_library_lists_searches_prepares_makes_and_signs_out()
    {
        using var client = new LibraryClient(Library.Address, SignIn());

        var page = await client.MaterialsAsync();
        Assert.False(string.IsNullOrEmpty(page.Plan));
        Assert.Contains(page.Materials, m => m.Id == "oak" && m.RevitReady);
        Assert.All((await client.MaterialsAsync("brick")).Materials, m => Assert.Contains("brick", (m.Name + m.Category).ToLowerInvariant()));
        Assert.NotEmpty(await client.CollectionAsync(default));
        var scans = await client.CatalogueAsync("", 0, default);
        var rest = await client.CatalogueAsync("", scans.Items.Count, default);
        Assert.Equal(scans.Total, scans.Items.Count + rest.Items.Count);
        Assert.Empty(scans.Items.Select(i => i.Id).Intersect(rest.Items.Select(i => i.Id)));

        var oak = await client.MaterialAsync("oak");
        Assert.NotNull(oak.Identity);
        var folder = await client.PrepareAsync(oak);
        var doc = Project();
        var material = Change(doc, () => new MaterialImporter(doc, folder).Import(oak.Name));
        Assert.NotEqual(ElementId.InvalidElementId, material.SurfaceForegroundPatternId);
        Assert.NotEqual(ElementId.InvalidElementId, material.CutForegroundPatternId);

        var ready = (await client.CollectionAsync(default))[0];
        var progress = new List<TimeSpan>();
        var made = await Task.WhenAll(
            client.MakeAsync(new { source = "collection", id = ready.Id }, null, _ => { }),
            client.MakeAsync(new { source = "catalogue", id = scans.Items[0].Id }, null, _ => { }),
            client.MakeAsync(new { source = "model", name = "Plaster", width_mm = 800, height_mm = 400 },
                (File.ReadAllBytes(Path.Combine(Package(), "textures", "color.png")), "image/png"), p => { lock (progress) progress.Add(p); }),
            client.MakeAsync(new { source = "recipe", title = "Green render", recipe = new { colour = "#40a060" } }, null, _ => { }));
        Assert.Equal([ready.Name, scans.Items[0].Name, "Plaster", "Green render"], made.Select(m => m.Name));
        Assert.Equal((800, 400), (made[2].Texture.WidthMm, made[2].Texture.HeightMm));
        Assert.NotEmpty(progress);
        var listed = (await client.MaterialsAsync()).Materials.Select(m => m.Id);
        Assert.All(made, m => Assert.Contains(m.Id, listed));

        await client.SignOutAsync();
        await Assert.ThrowsAsync<LibraryException>(() => client.MaterialsAsync());
    }

    [Fact]
    public async Task Refusals_carry_the_server_detail_and_an_unknown_contract_or_server_is_named()
    {
        using var anonymous = new LibraryClient(Library.Address, null);
        var refused = await Assert.ThrowsAsync<LibraryException>(() =>
            anonymous.SignInAsync(LibraryServer.DemoEmail, "wrong", default));
        Assert.Equal("The email or password is not right.", refused.Message);
        Assert.Equal("Sign in to JALLAVAN first.", (await Assert.ThrowsAsync<LibraryException>(() => anonymous.MaterialsAsync())).Message);

        var port = FreePort();
        using var unreachable = new LibraryClient($"http://127.0.0.1:{port}", null);
        Assert.StartsWith($"Cannot reach http://127.0.0.1:{port}.", (await Assert.ThrowsAsync<LibraryException>(() => unreachable.MaterialsAsync())).Message);

        using var newer = new HttpListener();
        newer.Prefixes.Add($"http://127.0.0.1:{port}/");
        newer.Start();
        var answer = Task.Run(async () =>
        {
            var context = await newer.GetContextAsync();
            context.Response.AddHeader("X-Contract-Version", "2");
            context.Response.Close("""{"plan":"x","materials":[]}"""u8.ToArray(), false);
        });
        var error = await Assert.ThrowsAsync<LibraryException>(() => unreachable.MaterialsAsync());
        Assert.Contains("contract version 2", error.Message);
        await answer;
    }

    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task Browser_sign_in_follows_connect_back_to_the_add_in()
    {
        using var browser = new HttpClient();
        var outcome = await BrowserSignIn.RunAsync(Library.Address, default, url => _ = browser.GetAsync(url));

        Assert.Equal((LibraryServer.DemoEmail, false, null), (outcome.Email, outcome.Cancelled, outcome.Error));
        using var client = new LibraryClient(Library.Address, outcome.Token);
        Assert.NotEmpty((await client.MaterialsAsync()).Materials);
    }

    /// <summary>A browser that comes back to the add-in's callback with the query it is given.</summary>
    static Action<string> Returns(HttpClient browser, Func<string, string> query) => url =>
    {
        var asked = HttpUtility.ParseQueryString(new Uri(url).Query);
        _ = browser.GetAsync($"http://127.0.0.1:{asked["port"]}/callback?{query(asked["state"]!)}");
    };

    [Fact]
    public async Task Browser_sign_in_refuses_a_foreign_state_or_code_and_can_be_cancelled()
    {
        using var browser = new HttpClient();

        var forged = await BrowserSignIn.RunAsync(Library.Address, default, Returns(browser, _ => "state=forged&code=x"));
        Assert.Equal("The sign-in could not be verified. Start again.", forged.Error);

        var refused = await BrowserSignIn.RunAsync(Library.Address, default, Returns(browser, state => $"state={state}&code=bogus"));
        Assert.Equal((null, "That sign-in code is unknown, expired or already used. Start again."), (refused.Token, refused.Error));

        using var cancel = new CancellationTokenSource();
        var cancelled = await BrowserSignIn.RunAsync(Library.Address, cancel.Token, _ => cancel.CancelAfter(100));
        Assert.Equal((true, null), (cancelled.Cancelled, cancelled.Token));
    }
}
