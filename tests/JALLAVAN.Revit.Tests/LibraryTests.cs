/*
 * Drives LibraryClient and BrowserSignIn against the library server from Support, and against a
 * local listener on a free port for replies that server would not give. The first test walks one
 * session through listing, search, catalogue paging, the editor payload, making materials and
 * signing out. The failure test checks how errors read: a server message, an unreachable host, an
 * unexpected contract version and a request cut off by disposal, and it checks when the session
 * header is sent. The browser tests check the sign-in callback exchange, both through the browser
 * command on PATH and through an action that plays the browser.
 */
using System.Net;
using System.Net.Sockets;
using System.Web;
using JALLAVAN.Server;
using Xunit;
using static JALLAVAN.Revit.Tests.Support;

namespace JALLAVAN.Revit.Tests;

public class LibraryTests
{
    [Fact]
    public async Task The_library_lists_searches_opens_in_the_editor_makes_and_signs_out()
    {
        using var client = new LibraryClient(Library.Address, SignIn());

        var page = await client.MaterialsAsync();
        Assert.False(string.IsNullOrEmpty(page.Plan));
        Assert.Contains(page.Materials, m => m.Id == "oak" && m.RevitReady);
        Assert.Equal(["brick"], (await client.MaterialsAsync("brick")).Materials.Select(m => m.Id));
        var scans = await client.CatalogueAsync("", 0, default);
        // The second page starts at the first page's count; since no id is shared between them,
        // paging neither repeats nor skips back.
        var rest = await client.CatalogueAsync("", scans.Items.Count, default);
        Assert.Empty(scans.Items.Select(i => i.Id).Intersect(rest.Items.Select(i => i.Id)));

        // Edit is offered on every library card, not only on materials made in the editor.
        var brick = await client.EditorPayloadAsync("brick");
        Assert.Equal(("Red brick, stretcher bond", "#9c4a32"),
            (brick.GetProperty("title").GetString(), brick.GetProperty("recipe").GetProperty("colour").GetString()));
        Assert.Equal("Your library has no material \"walnut\".",
            (await Assert.ThrowsAsync<LibraryException>(() => client.EditorPayloadAsync("walnut"))).Message);

        var ready = (await client.CollectionAsync(default))[0];
        var progress = new List<TimeSpan>();
        // Two makes run at once: one from a collection entry with no upload, one from an uploaded
        // PNG with a progress callback; the lock guards the list against callbacks arriving on
        // other threads.
        var made = await Task.WhenAll(
            client.MakeAsync(new { source = "collection", id = ready.Id }, null, _ => { }),
            client.MakeAsync(new { source = "model", name = "Plaster", width_mm = 800, height_mm = 400 },
                (File.ReadAllBytes(Path.Combine(Package(), "textures", "color.png")), "image/png"), p => { lock (progress) progress.Add(p); }));
        // Results come back in call order, and the upload reported progress at least once.
        Assert.Equal([ready.Name, "Plaster"], made.Select(m => m.Name));
        Assert.NotEmpty(progress);
        var listed = (await client.MaterialsAsync()).Materials.Select(m => m.Id);
        Assert.All(made, m => Assert.Contains(m.Id, listed));

        await client.SignOutAsync();
        // After sign-out the same client has no session, so listing fails.
        await Assert.ThrowsAsync<LibraryException>(() => client.MaterialsAsync());
    }

    [Fact]
    public async Task Failures_carry_the_server_detail_or_name_the_server_and_the_session_stays_with_it()
    {
        using var anonymous = new LibraryClient(Library.Address, null);
        var refused = await Assert.ThrowsAsync<LibraryException>(() =>
            anonymous.SignInAsync(LibraryServer.DemoEmail, "wrong", default));
        Assert.Equal("The email or password is not right.", refused.Message);

        // Nothing listens on this port yet, so the first call cannot connect.
        var port = FreePort();
        using var other = new LibraryClient($"http://127.0.0.1:{port}", null);
        Assert.StartsWith($"Cannot reach http://127.0.0.1:{port}.", (await Assert.ThrowsAsync<LibraryException>(() => other.MaterialsAsync())).Message);

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers the next request with a valid body but contract version 2, which the client is
        // expected to reject.
        var answer = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.AddHeader("X-Contract-Version", "2");
            context.Response.Close("""{"plan":"x","materials":[]}"""u8.ToArray(), false);
        });
        var error = await Assert.ThrowsAsync<LibraryException>(() => other.MaterialsAsync());
        Assert.Contains("contract version 2", error.Message);
        await answer;

        // A file from the server itself carries the session; one from another host does not.
        using var signedIn = new LibraryClient(Library.Address, SignIn());
        // A path on the library server is fetched with the session, but an absolute address on
        // another host must arrive without the Authorization header.
        Assert.NotEmpty(await signedIn.BytesAsync("/api/plugin/materials"));
        var fetched = signedIn.BytesAsync($"http://127.0.0.1:{port}/picture.png");
        // The wait is capped at ten seconds, so a request that never comes fails the test instead
        // of stalling it.
        var asked = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Null(asked.Request.Headers["Authorization"]);
        asked.Response.Close([1], false);
        await fetched;

        // A reply that never comes, here because the pane reconnects and disposes the client.
        var hanging = other.MaterialsAsync();
        await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        other.Dispose();
        Assert.Equal($"http://127.0.0.1:{port} did not answer in time.", (await Assert.ThrowsAsync<LibraryException>(() => hanging)).Message);
    }

    /// <summary>
    /// Binds to port 0 so the system picks a free port, then releases it for the test to use;
    /// something else could take it in between.
    /// </summary>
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
        // The add-in opens the address in the default browser: the browser stand-in, first on PATH.
        var path = Environment.GetEnvironmentVariable("PATH");
        // The colon separator suits a Unix PATH, and the finally block restores PATH even if
        // sign-in throws.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + ":" + path);
        BrowserSignIn.Outcome outcome;
        try { outcome = await BrowserSignIn.RunAsync(Library.Address, default); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }

        // A browser sign-in that succeeds gives the demo account's email and a token the client
        // can use.
        Assert.Equal((LibraryServer.DemoEmail, false, null), (outcome.Email, outcome.Cancelled, outcome.Error));
        using var client = new LibraryClient(Library.Address, outcome.Token);
        Assert.NotEmpty((await client.MaterialsAsync()).Materials);
    }

    /// <summary>A browser that comes back to the add-in's callback with the query it is given.</summary>
    static Action<string> Returns(HttpClient browser, Func<string, string> query) => url =>
    {
        // Reads the port and state the add-in put in the sign-in address and calls its local
        // callback; the request is not awaited, because it only has to arrive.
        var asked = HttpUtility.ParseQueryString(new Uri(url).Query);
        _ = browser.GetAsync($"http://127.0.0.1:{asked["port"]}/callback?{query(asked["state"]!)}");
    };

    [Fact]
    public async Task Browser_sign_in_refuses_a_foreign_state_or_code_and_can_be_cancelled()
    {
        using var browser = new HttpClient();

        // A state other than the one issued is refused.
        var forged = await BrowserSignIn.RunAsync(Library.Address, default, Returns(browser, _ => "state=forged&code=x"));
        Assert.Equal("The sign-in could not be verified. Start again.", forged.Error);

        // The right state with an unknown code gives no token and the server's refusal.
        var refused = await BrowserSignIn.RunAsync(Library.Address, default, Returns(browser, state => $"state={state}&code=bogus"));
        Assert.Equal((null, "That sign-in code is unknown, expired or already used. Start again."), (refused.Token, refused.Error));

        // The user declined in the browser, so the run reports Cancelled with no token.
        var declined = await BrowserSignIn.RunAsync(Library.Address, default, Returns(browser, state => $"state={state}&error=access_denied"));
        Assert.Equal((true, null), (declined.Cancelled, declined.Token));

        using var cancel = new CancellationTokenSource();
        // No callback ever comes; cancelling 100 ms after the browser opens ends the wait as
        // Cancelled.
        var cancelled = await BrowserSignIn.RunAsync(Library.Address, cancel.Token, _ => cancel.CancelAfter(100));
        Assert.Equal((true, null), (cancelled.Cancelled, cancelled.Token));
    }
}
