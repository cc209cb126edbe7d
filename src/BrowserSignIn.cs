using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace JALLAVAN.Revit;

/// <summary>
///   Signs the add-in in through the browser, without asking for a password
///   in the add-in: the account is signed in at JALLAVAN the way it
///   always is, which is where two-factor and password managers belong.
///
///   The shape is OAuth 2.0's native flow — loopback redirect with PKCE. The
///   code comes back over 127.0.0.1, so another address on the network never
///   sees it. PKCE means the code is useless without the verifier that never
///   leaves this process.
/// </summary>
public static class BrowserSignIn
{
    static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

    public sealed record Outcome(string? Token, string? Email, bool Cancelled, string? Error);

    /// <summary>
    ///   Opens the browser and waits for it to come back. Every way of giving
    ///   up is an Outcome rather than an exception, because the caller has to
    ///   say something to the person waiting.
    /// </summary>
    public static async Task<Outcome> RunAsync(string server, CancellationToken cancel,
        Action<string>? open = null)
    {
        // 48 random bytes give a 64-character verifier, inside PKCE's 43 to 128 limit.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(48));
        // Ties the callback to this run; 24 bytes give 32 characters.
        var state = Base64Url(RandomNumberGenerator.GetBytes(24));
        // S256 challenge: SHA-256 of the verifier's ASCII, 32 bytes, 43 characters once encoded.
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

        // Port 0 lets the system pick a free port, read back below for the redirect.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;

        // Linked, so either the caller or the five-minute limit ends the wait.
        var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(Timeout);
        try
        {
            // All three values are base64url or digits, so they go into the query without
            // escaping.
            var target = $"{server}/connect?client=revit&port={port}&state={state}&challenge={challenge}";
            (open ?? (url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })))(target);

            // Stray connections return null and the loop accepts the next; only a real callback
            // ends it.
            while (true)
            {
                using var connection = await listener.AcceptTcpClientAsync(timeout.Token).ConfigureAwait(false);
                var outcome = await HandleAsync(connection, server, state, verifier, timeout.Token).ConfigureAwait(false);
                if (outcome is not null)
                    return outcome;
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            return new Outcome(null, null, Cancelled: true, null);
        }
        catch (OperationCanceledException)
        {
            return new Outcome(null, null, Cancelled: false, "Signing in timed out. Try again.");
        }
        finally
        {
            // Stopping frees the port; a browser returning later is refused.
            listener.Stop();
            timeout.Dispose();
        }
    }

    /// <summary>
    ///   Reads one request, however it squirms. A connection that sends
    ///   nothing, or a browser that opens one speculatively and never writes,
    ///   is answered with nothing and the wait goes on: neither has said
    ///   anything about whether the sign-in succeeded, so there is nothing
    ///   honest to report yet.
    /// </summary>
    static async Task<Outcome?> HandleAsync(TcpClient connection, string server, string state,
        string verifier, CancellationToken cancel)
    {
        var stream = connection.GetStream();
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // Two seconds per connection, so a silent socket cannot hold the one-at-a-time loop until
        // the overall limit.
        idle.CancelAfter(TimeSpan.FromSeconds(2));
        string? requestLine;
        try
        {
            using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
            requestLine = await reader.ReadLineAsync(idle.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // Only this connection's idle limit fired; the overall wait goes on.
            return null;
        }
        // "GET /callback?state=x HTTP/1.1" gives "/callback?state=x"; a blank or garbled line
        // gives "", which resolves to "/" and gets 404.
        var target = requestLine?.Split(' ') is [_, var path, ..] ? path : "";
        var callback = new Uri(new Uri("http://127.0.0.1/"), target);

        if (callback.AbsolutePath != "/callback")
        {
            await RespondAsync(stream, 404, "Not here", "This address is only used to finish signing in.");
            return null;
        }

        var query = HttpUtility.ParseQueryString(callback.Query);
        // State is checked before error, so even a refusal carrying the wrong state counts as
        // unverified and ends the run.
        if (query["state"] != state)
        {
            await RespondAsync(stream, 400, "Sign-in not recognised",
                "Start again from Revit.");
            return new Outcome(null, null, Cancelled: false, "The sign-in could not be verified. Start again.");
        }
        if (query["error"] is not null)
        {
            await RespondAsync(stream, 200, "Not connected", "You can close this tab and return to Revit.");
            return new Outcome(null, null, Cancelled: true, null);
        }

        try
        {
            // A missing code is sent as "" and left to the server to turn down. The overall token
            // is used here, not the idle one.
            var (token, email) = await ExchangeAsync(server, query["code"] ?? "", verifier, cancel).ConfigureAwait(false);
            await RespondAsync(stream, 200, "Signed in", "You can close this tab and return to Revit.");
            return new Outcome(token, email, Cancelled: false, null);
        }
        catch (LibraryException e)
        {
            await RespondAsync(stream, 400, "Sign-in failed", e.Message);
            return new Outcome(null, null, Cancelled: false, e.Message);
        }
    }

    static async Task<(string Token, string? Email)> ExchangeAsync(string server, string code,
        string verifier, CancellationToken cancel)
    {
        // Its 30-second timeout surfaces as OperationCanceledException, which RunAsync reports as
        // timed out.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        using var body = new StringContent(
            JsonSerializer.Serialize(new { code, verifier }), Encoding.UTF8, "application/json");
        HttpResponseMessage response;
        try { response = await http.PostAsync($"{server}/api/plugin/token", body, cancel).ConfigureAwait(false); }
        catch (HttpRequestException e) { throw new LibraryException($"Cannot reach {server}. {e.Message}"); }
        using var ownedResponse = response;

        JsonDocument parsed;
        // A reply that is not JSON, such as a proxy's error page, fails the sign-in like a refusal.
        try { parsed = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false)); }
        catch (JsonException) { throw new LibraryException("Sign-in failed."); }
        using var document = parsed;
        var root = document.RootElement;
        // Shows the server's "detail" when it is a string, otherwise a generic line.
        if (!response.IsSuccessStatusCode)
            throw new LibraryException(root.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String
                ? detail.GetString()! : "Sign-in failed.");

        var token = root.GetProperty("token").GetString()
            ?? throw new LibraryException("No session was returned.");
        // Email is optional in the reply; the token is not.
        var email = root.TryGetProperty("email", out var confirmed) ? confirmed.GetString() : null;
        return (token, email);
    }

    static async Task RespondAsync(NetworkStream stream, int status, string title, string detail)
    {
        var html = "<!doctype html><meta charset=\"utf-8\"><title>JALLAVAN</title><body style=\"font:16px "
            + "system-ui,sans-serif;display:grid;place-items:center;min-height:90vh;margin:0;color:#161129\">"
            + "<div style=\"text-align:center;max-width:26rem;padding:1rem\">"
            + "<p style=\"font-weight:800;font-size:22px;letter-spacing:-.04em;margin:0 0 1rem\">material"
            + "<span style=\"font-weight:500\">haus</span><span style=\"color:#3900ef\"> /</span></p>"
            + $"<h1 style=\"font-size:20px;margin:0 0 .5rem\">{WebUtility.HtmlEncode(title)}</h1>"
            + $"<p style=\"color:#6b667f;margin:0\">{WebUtility.HtmlEncode(detail)}</p></div>";
        var content = Encoding.UTF8.GetBytes(html);
        // Content-Length counts UTF-8 bytes, not characters; Connection: close matches the socket
        // being dropped after one reply.
        var header = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} OK\r\nContent-Type: text/html; charset=utf-8\r\n"
            + $"Content-Length: {content.Length}\r\nConnection: close\r\n\r\n");
        // Write failures are ignored: the browser may already be gone, and the outcome stands
        // either way.
        try
        {
            await stream.WriteAsync(header).ConfigureAwait(false);
            await stream.WriteAsync(content).ConfigureAwait(false);
        }
        catch (System.IO.IOException) { }
    }

    /// <summary>
    /// URL-safe alphabet without padding: '+' becomes '-', '/' becomes '_', trailing '=' dropped.
    /// </summary>
    static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
