using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JALLAVAN.Revit;

/// <summary>
/// A failure worth showing as it is: the server's own words, or why the server could not be
/// reached.
/// </summary>
public sealed class LibraryException(string message) : Exception(message);

/// <summary>One material of the account's library.</summary>
public sealed class LibraryMaterial
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Category { get; init; }
    /// <summary>Whether the size was measured, rather than derived from the picture.</summary>
    public bool Measured { get; init; }
    /// <summary>Whether a Revit package can be downloaded for it.</summary>
    public bool RevitReady { get; init; }
    /// <summary>The profiles the material has been exported to, by name ("revit").</summary>
    public Dictionary<string, string>? Profiles { get; init; }
    /// <summary>The real-world size the texture covers once.</summary>
    public MaterialSize Texture { get; init; } = new();
    public string? Thumbnail { get; init; }
    /// <summary>The product behind the material; the library list leaves it out.</summary>
    public ProductIdentity? Identity { get; init; }
}

public sealed class MaterialSize
{
    public double WidthMm { get; init; } = 1000;
    public double HeightMm { get; init; } = 1000;
    /// <summary>The source gave no size, so 1 m was assumed.</summary>
    public bool Assumed { get; init; }
}

public sealed class ProductIdentity
{
    public string? Manufacturer { get; init; }
    public string? ProductName { get; init; }
    public string? ProductCode { get; init; }
    public string? Keynote { get; init; }
    public List<ClassificationCode>? Classification { get; init; }
}

public sealed class ClassificationCode
{
    public string? Code { get; init; }
}

/// <summary>One model of JALLAVAN's ready-made collection.</summary>
public sealed class ReadyEntry
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Category { get; init; }
    public string? Thumbnail { get; init; }
    public MaterialSize Size { get; init; } = new();
}

/// <summary>One PBR scan of the catalogue. A width of zero means the scan gave no size.</summary>
public sealed class CatalogueItem
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public List<string> Categories { get; init; } = [];
    public string? Thumbnail { get; init; }
    public double WidthMm { get; init; }
    public double HeightMm { get; init; }
}

public sealed class MaterialsPage
{
    public List<LibraryMaterial> Materials { get; init; } = [];
    /// <summary>The account's plan, shown in the pane's footer.</summary>
    public string? Plan { get; init; }
}

public sealed class CataloguePage
{
    public List<CatalogueItem> Items { get; init; } = [];
    /// <summary>How many scans match in all, so the pane knows whether to offer more.</summary>
    public int Total { get; init; }
}

/// <summary>
/// The JALLAVAN server, as the add-in uses it: JSON under /api/plugin/, the session as a bearer
/// token, and the server's "detail" as the message of any refusal.
/// </summary>
public sealed class LibraryClient : IDisposable
{
    /// <summary>
    /// The contract this add-in speaks. Every reply states the server's; another one is refused
    /// rather than misread.
    /// </summary>
    const string Contract = "1";
    const string ContractHeader = "X-Contract-Version";

    /// <summary>The add-in's own version, as the self-test reports it.</summary>
    public static readonly string Version = typeof(LibraryClient).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>Packages are unpacked here, one folder per library material.</summary>
    static readonly string Packages = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALLAVAN", "packages");

    readonly string _server;
    readonly string? _session;
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public LibraryClient(string server, string? session)
    {
        _server = server.TrimEnd('/');
        _session = session;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("JALLAVAN-Revit/" + Version);
    }

    public Task<MaterialsPage> MaterialsAsync(string query = "", CancellationToken cancel = default) =>
        GetAsync<MaterialsPage>("/api/plugin/materials?q=" + Uri.EscapeDataString(query), cancel);

    public async Task<List<ReadyEntry>> CollectionAsync(CancellationToken cancel) =>
        (await GetAsync<Collection>("/api/plugin/collection", cancel).ConfigureAwait(false)).Entries;

    public Task<CataloguePage> CatalogueAsync(string query, int offset, CancellationToken cancel) =>
        GetAsync<CataloguePage>($"/api/plugin/catalogue?q={Uri.EscapeDataString(query)}&offset={offset}", cancel);

    /// <summary>The material in full, identity included.</summary>
    public Task<LibraryMaterial> MaterialAsync(string id) =>
        GetAsync<LibraryMaterial>("/api/plugin/materials/" + Uri.EscapeDataString(id), CancellationToken.None);

    /// <summary>What the editor page needs to open a material it made.</summary>
    public Task<JsonElement> EditorPayloadAsync(string id) =>
        GetAsync<JsonElement>($"/api/plugin/materials/{Uri.EscapeDataString(id)}/editor", CancellationToken.None);

    /// <summary>
    /// Downloads the material's Revit package and unpacks it into a folder of this computer,
    /// returned for the importer: revit-profile.json and the files it names.
    /// </summary>
    public async Task<string> PrepareAsync(LibraryMaterial material)
    {
        using var response = await SendAsync(
            Request(HttpMethod.Get, $"/api/plugin/materials/{Uri.EscapeDataString(material.Id)}/revit"),
            CancellationToken.None).ConfigureAwait(false);
        // Only letters, digits, '-' and '_' of the id name the folder, so an id cannot point outside.
        var folder = Path.Combine(Packages,
            string.Concat(material.Id.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_')));
        try
        {
            using var zip = new MemoryStream(await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
            Directory.CreateDirectory(folder);
            // Overwritten in place: a newer package replaces the files of the one before.
            ZipFile.ExtractToDirectory(zip, folder, overwriteFiles: true);
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            throw new LibraryException($"The package of {material.Name} could not be unpacked. {e.Message}");
        }
        return folder;
    }

    /// <summary>
    /// Has the server make a material into the account's library, from a spec and an optional
    /// picture, and waits for it, reporting the time taken so far while the server works.
    /// </summary>
    public async Task<LibraryMaterial> MakeAsync(object spec, (byte[] Data, string Type)? picture,
        Action<TimeSpan> progress)
    {
        using var form = new MultipartFormDataContent
        {
            { new StringContent(JsonSerializer.Serialize(spec), Encoding.UTF8, "application/json"), "spec" },
        };
        if (picture is { } image)
        {
            var part = new ByteArrayContent(image.Data);
            part.Headers.ContentType = new MediaTypeHeaderValue(image.Type);
            form.Add(part, "picture", "picture." + image.Type.Split('/').Last());
        }
        var request = Request(HttpMethod.Post, "/api/plugin/make");
        request.Content = form;
        string job;
        using (var response = await SendAsync(request, CancellationToken.None).ConfigureAwait(false))
            job = (await ReadAsync<Started>(response, CancellationToken.None).ConfigureAwait(false)).Job;

        var clock = Stopwatch.StartNew();
        while (true)
        {
            await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            var state = await GetAsync<JobState>("/api/plugin/jobs/" + Uri.EscapeDataString(job),
                CancellationToken.None).ConfigureAwait(false);
            if (state.State == "done" && state.Material is { } made) return made;
            if (state.State == "failed") throw new LibraryException(state.Detail ?? "JALLAVAN could not make the material.");
            progress(clock.Elapsed);
        }
    }

    /// <summary>Signs in with email and password; returns the session.</summary>
    public async Task<string> SignInAsync(string email, string password, CancellationToken cancel)
    {
        var request = Request(HttpMethod.Post, "/api/plugin/session");
        request.Content = JsonContent.Create(new { email, password });
        using var response = await SendAsync(request, cancel).ConfigureAwait(false);
        var session = await ReadAsync<Session>(response, cancel).ConfigureAwait(false);
        return session.Token is { Length: > 0 } token ? token : throw new LibraryException("No session was returned.");
    }

    /// <summary>
    /// Ends the session on the server. Never throws: signing out locally goes ahead whether or not
    /// the server heard it.
    /// </summary>
    public async Task SignOutAsync()
    {
        if (_session == null) return;
        try { (await SendAsync(Request(HttpMethod.Delete, "/api/plugin/session"), CancellationToken.None).ConfigureAwait(false)).Dispose(); }
        catch (Exception e) when (e is LibraryException or OperationCanceledException) { }
    }

    /// <summary>A thumbnail or other file, by its address.</summary>
    public async Task<byte[]> BytesAsync(string url)
    {
        var address = new Uri(new Uri(_server + "/"), url);
        // The session goes only to the server itself, never to another host a thumbnail lives on.
        var request = address.GetLeftPart(UriPartial.Authority) == new Uri(_server).GetLeftPart(UriPartial.Authority)
            ? Request(HttpMethod.Get, address.PathAndQuery)
            : new HttpRequestMessage(HttpMethod.Get, address);
        using var response = await SendAsync(request, CancellationToken.None, contract: false).ConfigureAwait(false);
        return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
    }

    public void Dispose() => _http.Dispose();

    HttpRequestMessage Request(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, _server + path);
        if (_session != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session);
        return request;
    }

    async Task<T> GetAsync<T>(string path, CancellationToken cancel)
    {
        using var response = await SendAsync(Request(HttpMethod.Get, path), cancel).ConfigureAwait(false);
        return await ReadAsync<T>(response, cancel).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends, and turns every way of failing into a LibraryException: an unreachable server, one
    /// that does not answer in time (or a client disposed mid-request), a contract other than
    /// this add-in's, or a refusal with the server's "detail". Only a cancel the caller asked for
    /// ends as OperationCanceledException.
    /// </summary>
    async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel, bool contract = true)
    {
        HttpResponseMessage response;
        using (request)
        {
            try { response = await _http.SendAsync(request, cancel).ConfigureAwait(false); }
            catch (HttpRequestException e) { throw new LibraryException($"Cannot reach {_server}. {e.Message}"); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException && !cancel.IsCancellationRequested)
            { throw new LibraryException($"{_server} did not answer in time."); }
        }
        var stated = response.Headers.TryGetValues(ContractHeader, out var values) ? values.FirstOrDefault() : null;
        if (contract && stated != Contract)
        {
            response.Dispose();
            throw new LibraryException($"{_server} answered with contract version {stated ?? "(none)"}; this add-in "
                + $"speaks version {Contract}. Update the add-in, or check the server address.");
        }
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            var detail = $"{_server} answered {(int)response.StatusCode} {response.ReasonPhrase}.";
            try
            {
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false));
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("detail", out var text) && text.ValueKind == JsonValueKind.String)
                    detail = text.GetString()!;
            }
            catch (JsonException) { }
            throw new LibraryException(detail);
        }
    }

    async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancel)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(Json, cancel).ConfigureAwait(false)
                ?? throw new LibraryException($"{_server} sent an empty reply.");
        }
        catch (JsonException) { throw new LibraryException($"{_server} sent a reply this add-in cannot read."); }
    }

    sealed record Collection(List<ReadyEntry> Entries);
    sealed record Started(string Job);
    sealed record JobState(string State, LibraryMaterial? Material, string? Detail);
    sealed record Session(string? Token, string? Email);
}
