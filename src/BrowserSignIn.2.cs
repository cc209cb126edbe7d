/*
 * Runs a browser-based sign-in for the Revit add-in. RunAsync makes a one-off verifier, state and
 * hashed challenge, opens a listener on a free loopback port, and opens the server's connect page
 * carrying the port, state and challenge. Each browser connection goes to HandleAsync, which reads
 * one request line and checks the path and state. When the callback carries a code, ExchangeAsync
 * trades it, with the original verifier, for a session token. RespondAsync writes a small HTML
 * page back to the tab, and the loop ends on the first non-null outcome, a cancel, or the
 * five-minute timeout.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

namespace JALLAVAN.Revit;

/// <summary>Sign in with the browser session already open on the library.</summary>
public static class BrowserSignIn
{
    /// <summary>
    /// Caps the whole sign-in, from opening the browser to the token exchange.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Only one case applies per result: a token (with an email if the server sent one), Cancelled,
    /// or an Error message.
    /// </summary>
    public sealed record Outcome(string? Token, string? Email, bool Cancelled, string? Error);

    /// <summary>
    /// Opens the sign-in page and waits for the library to hand a session
    /// back to a listener bound to loopback on this machine.
    /// </summary>
    public static async Task<Outcome> RunAsync(
        string server, CancellationToken cancel,
        Action<string>? open = null)
    {
        // The challenge goes in a link the browser rebuilds, so it must be
        // URL-safe: base64 with padding stripped.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(48));
        // The state comes back on the callback and is compared in HandleAsync, so only the reply
        // to this run is accepted; 24 bytes encode to 32 characters.
        var state = Base64Url(RandomNumberGenerator.GetBytes(24));
        // Only this SHA-256 hash goes in the link, and ExchangeAsync later sends the verifier
        // itself so the server can match the two. A 32-byte hash is 44 base64 characters with one
        // '=' pad, which leaves 43 after trimming.
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

        // Port 0 lets the OS choose a free port, which is read back and put in the link so the
        // page knows where to call back.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;

        // Linked to the caller's token, so either the caller or the timer can end the wait.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(Timeout);

        try
        {
            // The optional open callback replaces how the link is opened; by default the shell
            // opens it in the default browser.
            var target = $"{server}/connect?client=revit&port={port}&state={state}&challenge={challenge}";
            (open ?? (url => System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true })))(target);

            // A connection that is not the callback, or that stays silent, yields null, and the
            // loop waits for the next one. Any non-null outcome, success or failure, ends the
            // sign-in.
            while (true)
            {
                // Each connection is disposed after one request, which matches the Connection:
                // close header in the response.
                using var connection = await listener.AcceptTcpClientAsync(timeout.Token)
                    .ConfigureAwait(false);

                var outcome = await HandleAsync(connection, server, state, verifier, timeout.Token)
                    .ConfigureAwait(false);
                if (outcome is not null) return outcome;
            }
        }
        catch (OperationCanceledException)
        {
            // The linked token fires for both reasons, so the caller's own token tells them apart.
            // If it is set, the user cancelled; otherwise the five-minute timer ran out.
            return cancel.IsCancellationRequested
                ? new Outcome(null, null, Cancelled: true, null)
                : new Outcome(null, null, false, "Signing in timed out. Try again.");
        }
        finally
        {
            // Runs on every exit, so the port is released.
            listener.Stop();
        }
    }

    // A request arrives only from this machine’s browser: there is no second
    // device to deliver a link to. The state still proves the reply belongs
    // to this sign-in.
    private static async Task<Outcome?> HandleAsync(
        TcpClient connection, string server, string state, string verifier,
        CancellationToken cancel)
    {
        var stream = connection.GetStream();
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // A connection that opens but never sends a line is dropped after two seconds, so it
        // cannot hold up the accept loop.
        idle.CancelAfter(TimeSpan.FromSeconds(2));

        string? requestLine;
        try
        {
            // leaveOpen keeps the stream usable for the response after the reader is disposed.
            using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
            requestLine = await reader.ReadLineAsync(idle.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // Only the two-second idle limit lands here; a caller cancel or the overall timeout
            // propagates to RunAsync.
            return null;
        }

        // For "GET /callback?state=x HTTP/1.1", the second space-separated token is the path and
        // query. A null or one-word line gives "", which resolves to "/" and gets the 404.
        var target = requestLine?.Split(' ') is [_, var path, ..] ? path : "";
        // Resolving against a loopback base turns the bare path into a Uri, so AbsolutePath and
        // Query can be read.
        var uri = new Uri(new Uri("http://127.0.0.1/"), target);
        if (uri.AbsolutePath != "/callback")
        {
            await RespondAsync(stream, 404, "Not here", "This address is only used to finish signing in.");
            return null;
        }

        var query = HttpUtility.ParseQueryString(uri.Query);
        // A wrong state ends the sign-in with an error instead of waiting for another callback.
        if (query["state"] != state)
        {
            await RespondAsync(stream, 400, "Sign-in not recognised", "Start again from Revit.");
            return new Outcome(null, null, false, "The sign-in could not be verified. Start again.");
        }

        // An error parameter means the user declined on the site, so it is reported as a cancel,
        // not a failure.
        if (query["error"] is not null)
        {
            await RespondAsync(stream, 200, "Not connected", "You can close this tab and return to Revit.");
            return new Outcome(null, null, Cancelled: true, null);
        }

        try
        {
            // A missing code is sent as empty, and the server is left to reject it.
            var (token, email) = await ExchangeAsync(server, query["code"] ?? "", verifier, cancel)
                .ConfigureAwait(false);
            await RespondAsync(stream, 200, "Signed in", "You can close this tab and return to Revit.");
            return new Outcome(token, email, false, null);
        }
        catch (LibraryException ex)
        {
            await RespondAsync(stream, 400, "Sign-in failed", ex.Message);
            return new Outcome(null, null, false, ex.Message);
        }
    }

    private static async Task<(string Token, string? Email)> ExchangeAsync(
        string server, string code, string verifier, CancellationToken cancel)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        using var body = new StringContent(
            JsonSerializer.Serialize(new { code, verifier }), Encoding.UTF8, "application/json");

        HttpResponseMessage response;
        try
        {
            // A connection failure becomes a LibraryException naming the server, so HandleAsync
            // reports it the same way as a server-side refusal.
            response = await http.PostAsync(server + "/api/plugin/token", body, cancel)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new LibraryException("Cannot reach " + server + ". " + ex.Message);
        }

        using (response)
        using (var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false)))
        {
            var body_ = json.RootElement;
            // A failed status uses the body's string detail when there is one, and otherwise a
            // generic message.
            if (!response.IsSuccessStatusCode)
                throw new LibraryException(body_.TryGetProperty("detail", out var d)
                                           && d.ValueKind == JsonValueKind.String
                    ? d.GetString()!
                    : "Sign-in failed.");

            var token = body_.GetProperty("token").GetString()
                        ?? throw new LibraryException("No session was returned.");
            // Email is optional; a body without it gives null.
            var email = body_.TryGetProperty("email", out var e) ? e.GetString() : null;
            return (token, email);
        }
    }

    private static async Task RespondAsync(NetworkStream stream, int status, string title, string detail)
    {
        var html = "<!doctype html><meta charset=\"utf-8\"><title>JALLAVAN</title>"
                   + "<body style=\"font:16px system-ui,sans-serif;display:grid;place-items:center;"
                   + "min-height:90vh;margin:0;color:#161129\"><div style=\"text-align:center;"
                   + "max-width:26rem;padding:1rem\"><p style=\"font-weight:800;font-size:22px;"
                   + "letter-spacing:-.04em;margin:0 0 1rem\">material<span style=\"font-weight:500\">haus"
                   + "</span><span style=\"color:#3900ef\"> /</span></p><h1 style=\"font-size:20px;margin:"
                   + "0 0 .5rem\">" + WebUtility.HtmlEncode(title) + "</h1><p style=\"color:#6b667f;margin:0\">"
                   + WebUtility.HtmlEncode(detail) + "</p></div>";

        // Content-Length must count UTF-8 bytes, not characters, because the encoded title or
        // detail may hold non-ASCII text.
        var content = Encoding.UTF8.GetBytes(html);
        var header = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status} OK\r\nContent-Type: text/html; charset=utf-8\r\n"
            + $"Content-Length: {content.Length}\r\nConnection: close\r\n\r\n");

        try
        {
            await stream.WriteAsync(header).ConfigureAwait(false);
            await stream.WriteAsync(content).ConfigureAwait(false);
        }
        catch (IOException)
        {
            // The browser may have gone; the outcome is unchanged.
        }
    }

    /// <summary>
    /// Base64url turns '+' and '/' into '-' and '_' and drops the padding; 48 bytes encode to 64
    /// characters with no pad to remove.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
