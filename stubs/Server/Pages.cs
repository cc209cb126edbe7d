// Stand-in for the JALLAVAN server, for running and testing the add-in on this machine.
// The HTML pages: the editor at /create, the answer to a browser save, and /about.
using System.Net;

namespace JALLAVAN.Server;

static class Pages
{
    static string Html(string title, string body) => $$"""
        <!doctype html>
        <html lang="en"><head><meta charset="utf-8"><title>{{WebUtility.HtmlEncode(title)}}</title>
        <style>
          body { font: 16px system-ui, sans-serif; margin: 2rem auto; max-width: 34rem; color: #161129; }
          label { display: block; margin: .8rem 0; } input[type=text] { width: 100%; padding: .3rem; }
          #status { color: #4b4666; min-height: 1.4em; } small { color: #6b667f; }
        </style></head>
        <body>{{body}}</body></html>
        """;

    /// The editor. Inside WebView2 it talks to the add-in by web messages; in a plain browser the
    /// form posts to /create and the server makes the material itself.
    public static string Editor(string title, string colour) => Html("JALLAVAN editor", $$"""
        <h1>JALLAVAN editor</h1>
        <p><small>Stand-in editor for testing the add-in.</small></p>
        <form id="editor" method="post" action="/create">
          <label>Title <input id="title" name="title" type="text" required value="{{WebUtility.HtmlEncode(title)}}"></label>
          <label>Colour <input id="colour" name="colour" type="color" value="{{WebUtility.HtmlEncode(colour)}}"></label>
          <button id="save" type="submit">Save</button>
        </form>
        <p id="status"></p>
        <script>
          const view = window.chrome && window.chrome.webview;
          const form = document.getElementById("editor");
          const title = document.getElementById("title");
          const colour = document.getElementById("colour");
          const show = text => { document.getElementById("status").textContent = text; };
          if (view) {
            view.addEventListener("message", event => {
              const message = event.data || {}, data = message.data || {};
              if (message.kind === "open") {
                title.value = data.title || "";
                const c = data.recipe && data.recipe.colour;
                if (typeof c === "string" && /^#[0-9a-f]{6}$/i.test(c)) colour.value = c.toLowerCase();
                show("Editing " + (data.title || "a material") + ".");
              } else if (message.kind === "progress") {
                show("Making\u2026 " + (data.elapsed || 0) + " s");
              } else if (message.kind === "saved") {
                show("Saved " + data.name + " (" + data.mode + ").");
              } else if (message.kind === "failed") {
                show("Could not save: " + data.text);
              }
            });
            form.addEventListener("submit", event => {
              event.preventDefault();
              show("Saving\u2026");
              view.postMessage({ kind: "save", data: { title: title.value, recipe: { colour: colour.value }, image: null } });
            });
            window.addEventListener("load", () => view.postMessage({ kind: "editorReady" }));
          }
        </script>
        """);

    /// The answer to a save from a plain browser: made, or why not.
    public static string Saved(string heading, string text) => Html(heading, $"""
        <h1>{WebUtility.HtmlEncode(heading)}</h1>
        <p>{WebUtility.HtmlEncode(text)}</p>
        <p><a href="/create">Back to the editor</a></p>
        """);

    public static string About(string address, int materials) => Html("About JALLAVAN", $"""
        <h1>About JALLAVAN</h1>
        <p>JALLAVAN is a material library for architects; its Revit add-in brings library materials into a project.</p>
        <p><small>This is the stand-in server at {WebUtility.HtmlEncode(address)}, for running and testing the add-in
        on a machine without the real one. The demo account's library holds {materials} materials.</small></p>
        """);
}
