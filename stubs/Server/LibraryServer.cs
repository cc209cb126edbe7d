// Stand-in for the JALLAVAN server, for running and testing the add-in on this machine.
// The HTTP side: an HttpListener on loopback, routing each request to its handler.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace JALLAVAN.Server;

/// A small working stand-in for the JALLAVAN server, speaking the add-in's protocol over HttpListener
/// on 127.0.0.1. Everything lives in memory and starts afresh with each Start.
public sealed class LibraryServer : IDisposable
{
    public const string DemoEmail = "demo@jallavan.test";
    public const string DemoPassword = "demo-password";
    const int PageSize = 24;

    readonly HttpListener listener = new();
    readonly Store store;

    /// Where it listens, e.g. "http://127.0.0.1:5080" (no trailing slash).
    public string Address { get; }
    /// Told one line per request, when set.
    public Action<string>? Log { get; set; }

    LibraryServer(int port, Store store)
    {
        (this.store, Address) = (store, $"http://127.0.0.1:{port}");
        listener.Prefixes.Add(Address + "/");
        listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    /// Starts on the given loopback port (0 picks a free one), with the demo account and data.json beside the assembly.
    public static LibraryServer Start(int port = 0)
    {
        var data = Path.Combine(Path.GetDirectoryName(typeof(LibraryServer).Assembly.Location) ?? AppContext.BaseDirectory, "data.json");
        return new LibraryServer(port == 0 ? FreePort() : port, new Store(data, DemoEmail, DemoPassword));
    }

    /// HttpListener cannot bind port 0, so a TcpListener finds a free port first.
    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try { return ((IPEndPoint)probe.LocalEndpoint).Port; } finally { probe.Stop(); }
    }

    public void Dispose() => listener.Close();

    async Task AcceptAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    void Handle(HttpListenerContext context)
    {
        var (request, response) = (context.Request, context.Response);
        var path = request.Url!.AbsolutePath;
        if (path.StartsWith("/api/plugin/")) response.Headers["X-Contract-Version"] = "1";
        try { Route(request, response, path); }
        catch (Refusal refusal) { Json(response, refusal.Status, new { detail = refusal.Message }); }
        catch (Exception e) { Json(response, 500, new { detail = $"The stand-in server failed: {e.Message}" }); }
        finally
        {
            Log?.Invoke($"{request.HttpMethod} {request.Url.PathAndQuery} -> {response.StatusCode}");
            try { response.Close(); } catch (Exception) { }   // the client has gone
        }
    }

    void Route(HttpListenerRequest request, HttpListenerResponse response, string path)
    {
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        var origin = $"{request.Url!.Scheme}://{request.Url.Authority}";
        var query = request.QueryString;
        switch (request.HttpMethod, segments)
        {
            case ("POST", ["api", "plugin", "session"]):
                var signIn = JsonBody(request);
                var token = store.SignIn(Text(signIn, "email"), Text(signIn, "password"))
                    ?? throw new Refusal(401, "The email or password is not right.");
                Json(response, 200, new { token, email = store.Session(token)!.Email });
                break;
            case ("DELETE", ["api", "plugin", "session"]):
                Need(request);
                store.SignOut(Bearer(request));
                response.StatusCode = 204;
                break;
            case ("GET", ["api", "plugin", "materials"]):
                var found = store.Find(Need(request), (query["q"] ?? "").Trim());
                Json(response, 200, new { plan = store.Plan, materials = found.Select(m => View(m, origin, full: false)) });
                break;
            case ("GET", ["api", "plugin", "materials", var id]):
                Json(response, 200, View(Owned(request, id), origin, full: true));
                break;
            case ("GET", ["api", "plugin", "materials", var id, "revit"]):
                var packaged = Owned(request, id);
                if (!packaged.RevitReady) throw new Refusal(409, $"{packaged.Name} has no Revit package yet.");
                response.AddHeader("Content-Disposition", $"attachment; filename=\"{packaged.Id}-revit.zip\"");
                Bytes(response, 200, "application/zip", Files.Package(packaged));
                break;
            case ("GET", ["api", "plugin", "materials", var id, "editor"]):
                var edited = Owned(request, id);
                var image = edited.Picture is { } p ? $"data:{p.Type};base64,{Convert.ToBase64String(p.Bytes)}" : null;
                Json(response, 200, new { id = edited.Id, title = edited.Title ?? edited.Name, recipe = Recipe(edited), image });
                break;
            case ("GET", ["api", "plugin", "collection"]):
                Json(response, 200, new { entries = store.Collection.Select(e => new
                {
                    e.Id, e.Name, e.Category, Thumbnail = Thumbnail(origin, "collection", e.Id), Size = new { e.WidthMm, e.HeightMm, e.Assumed },
                }) });
                break;
            case ("GET", ["api", "plugin", "catalogue"]):
                var q = (query["q"] ?? "").Trim();
                var offset = 0;
                if (!string.IsNullOrEmpty(query["offset"]) && (!int.TryParse(query["offset"], out offset) || offset < 0))
                    throw new Refusal(400, "offset must be a whole number, 0 or more.");
                var matches = store.Catalogue.Where(s => s.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || s.Categories.Any(c => c.Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();
                var items = matches.Skip(offset).Take(PageSize)
                    .Select(s => new { s.Id, s.Name, s.Categories, Thumbnail = Thumbnail(origin, "catalogue", s.Id), s.WidthMm, s.HeightMm });
                Json(response, 200, new { items, total = matches.Count });
                break;
            case ("GET", ["api", "plugin", "thumbnails", var kind, var id]):
                var thumbnail = kind switch
                {
                    "library" => store.Anywhere(id) is { } m ? Files.Image(m) : null,
                    "collection" => store.Collection.FirstOrDefault(e => e.Id == id) is { } e ? new Picture(Files.Png(e.Colour), "image/png") : null,
                    "catalogue" => store.Catalogue.FirstOrDefault(s => s.Id == id) is { } s ? new Picture(Files.Png(s.Colour), "image/png") : null,
                    _ => null,
                } ?? throw new Refusal(404, $"No thumbnail for {kind}/{id}.");
                Bytes(response, 200, thumbnail.Type, thumbnail.Bytes);
                break;
            case ("POST", ["api", "plugin", "make"]):
                Make(request, response);
                break;
            case ("GET", ["api", "plugin", "jobs", var id]):
                var job = store.Job(Need(request), id) ?? throw new Refusal(404, "No such job for this account.");
                Json(response, 200, job.Done ? new { state = "done", material = View(job.Material, origin, full: true) } : (object)new { state = "working" });
                break;
            case ("POST", ["api", "plugin", "token"]):
                var exchange = JsonBody(request);
                var (session, account) = store.Redeem(Text(exchange, "code"), Text(exchange, "verifier"));
                Json(response, 200, new { token = session, email = account.Email });
                break;
            case ("GET", ["connect"]):
                if (!int.TryParse(query["port"], out var port) || port is < 1 or > 65535)
                    throw new Refusal(400, "port must be the add-in's loopback port, 1-65535.");
                if (string.IsNullOrEmpty(query["state"]) || string.IsNullOrEmpty(query["challenge"]))
                    throw new Refusal(400, "state and challenge are both needed.");
                // The stand-in approves the demo account at once, as if it were signed in the browser.
                var code = store.Grant(store.Demo, query["challenge"]!);
                response.StatusCode = 302;
                response.RedirectLocation = $"http://127.0.0.1:{port}/callback?state={Uri.EscapeDataString(query["state"]!)}&code={code}";
                break;
            case ("GET", ["create"]):
                // The browser counts as signed in as the demo account: its library material opens filled in.
                var open = query["material"] is { } wanted ? store.Get(store.Demo, wanted) : null;
                Page(response, 200, open is null ? Pages.Editor("", Colours.Default) : Pages.Editor(open.Title ?? open.Name, open.Colour));
                break;
            case ("POST", ["create"]):
                var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(Body(request)));
                var spec = new JsonObject { ["source"] = "recipe", ["title"] = form["title"] ?? "", ["recipe"] = new JsonObject { ["colour"] = form["colour"] ?? "" } };
                try
                {
                    var made = store.Add(store.Demo, store.Build(spec, null));
                    Page(response, 200, Pages.Saved($"Made {made.Name}",
                        $"It is in the library of {store.Demo.Email} as {made.Id}, colour {made.Colour}. Revit picks it up from there."));
                }
                catch (Refusal refusal) { Page(response, refusal.Status, Pages.Saved("Not made", refusal.Message)); }
                break;
            case ("GET", [] or ["about"]):
                Page(response, 200, Pages.About(origin, store.Find(store.Demo, "").Count));
                break;
            default:
                throw new Refusal(404, $"Nothing at {request.HttpMethod} {path}.");
        }
    }

    void Make(HttpListenerRequest request, HttpListenerResponse response)
    {
        var account = Need(request);
        var parts = Files.Multipart(Body(request), request.ContentType ?? "");
        var spec = parts.Find(p => p.Name == "spec") ?? throw new Refusal(400, "The make needs a \"spec\" part.");
        Picture? picture = null;
        if (parts.Find(p => p.Name == "picture") is { } part)
        {
            if (part.Type is not ("image/png" or "image/jpeg" or "image/webp"))
                throw new Refusal(400, "The picture must be image/png, image/jpeg or image/webp.");
            picture = part.Body.Length > 0 ? new Picture(part.Body, part.Type) : throw new Refusal(400, "The picture is empty.");
        }
        var material = store.Build(ParseObject(spec.Body, "The spec part must be a JSON object."), picture);
        Json(response, 202, new { job = store.StartJob(account, material) });
    }

    static object View(Material m, string origin, bool full) => new
    {
        m.Id, m.Name, m.Category, m.Measured, m.RevitReady, m.Profiles, m.Texture,
        Thumbnail = Thumbnail(origin, "library", m.Id), Identity = full ? m.Identity : null,
    };

    /// What the editor opens: the recipe a material was made from, or else one of its stored colour.
    static JsonNode Recipe(Material m) => m.Recipe ?? new JsonObject { ["colour"] = m.Colour };

    static string Thumbnail(string origin, string kind, string id) => $"{origin}/api/plugin/thumbnails/{kind}/{Uri.EscapeDataString(id)}";

    /// The material of the signed-in account, or 404.
    Material Owned(HttpListenerRequest request, string id) =>
        store.Get(Need(request), id) ?? throw new Refusal(404, $"Your library has no material \"{id}\".");

    static string Bearer(HttpListenerRequest request) =>
        request.Headers["Authorization"] is { } h && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : "";

    /// The signed-in account, or 401.
    Account Need(HttpListenerRequest request) => store.Session(Bearer(request)) ?? throw new Refusal(401, "Sign in to JALLAVAN first.");

    static byte[] Body(HttpListenerRequest request)
    {
        var copy = new MemoryStream();
        request.InputStream.CopyTo(copy);
        return copy.ToArray();
    }

    static JsonObject JsonBody(HttpListenerRequest request) => ParseObject(Body(request), "The body must be a JSON object.");

    static JsonObject ParseObject(byte[] bytes, string detail)
    {
        try { return JsonNode.Parse(bytes) as JsonObject ?? throw new Refusal(400, detail); }
        catch (JsonException) { throw new Refusal(400, detail); }
    }

    static string Text(JsonObject body, string key) => body[key] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    static void Json(HttpListenerResponse response, int status, object body) =>
        Bytes(response, status, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(body, Store.Json));

    static void Page(HttpListenerResponse response, int status, string html) =>
        Bytes(response, status, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));

    static void Bytes(HttpListenerResponse response, int status, string type, byte[] bytes)
    {
        response.StatusCode = status;
        response.ContentType = type;
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }
}
