using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace JALLAVAN.Revit;

/// <summary>
/// The JALLAVAN editor page in a window of its own, owned by the Revit main window.
/// The page and the plugin talk through web messages; the plugin makes and applies what the
/// page saves.
/// </summary>
public sealed class EditorWindow : Window
{
	private readonly string _server;
	private readonly Func<LibraryClient> _client;
	private readonly Func<LibraryMaterial, string?, Task<string>> _made;
	private readonly Action? _outside;
	// What is edited, and whether the page is mid-save. New until something is written.
	private string? _materialId;
	private bool _saving;
	private readonly WebView2 _web = new();

	public EditorWindow(string server, Func<LibraryClient> client, string? materialId, string title,
		Func<LibraryMaterial, string?, Task<string>> made, Action? outside = null)
	{
		_server = server.TrimEnd('/');
		_client = client;
		_materialId = materialId;
		_made = made;
		_outside = outside;
		Title = title;
		Width = 1280;
		Height = 860;
		MinWidth = 420;
		MinHeight = 480;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		Content = _web;
		// Owned by Revit's main window, so it opens over it and stays with it.
		new System.Windows.Interop.WindowInteropHelper(this).Owner = Process.GetCurrentProcess().MainWindowHandle;
		// The WebView2 starts once the window has loaded. Errors from starting it are caught
		// inside StartAsync.
		Loaded += async (_, _) => await StartAsync();
	}

	/// Each message received from or sent to the page, by kind.
	public event Action<string>? Traffic;

	/// Runs a script in the page and returns its result; "null" until the WebView2 has
	/// initialised.
	public Task<string> RunScriptAsync(string script) =>
		_web.CoreWebView2?.ExecuteScriptAsync(script) ?? Task.FromResult("null");

	// Scheme, host and port of the editor server; a page from anywhere else is not trusted.
	private string Origin => new Uri(_server).GetLeftPart(UriPartial.Authority);

	private async Task StartAsync()
	{
		try
		{
			var data = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALLAVAN", "webview");
			// The browser data goes to a fixed per-user folder under
			// LocalApplicationData\JALLAVAN\webview. The runtime does not choose the folder.
			var environment = await CoreWebView2Environment.CreateAsync(null, data);
			await _web.EnsureCoreWebView2Async(environment);
		}
		catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or InvalidOperationException or COMException or ArgumentException)
		{
			// A host that cannot run the editor must still leave the user with one, not with
			// a window that never opens.
			MessageBox.Show(this,
				"The editor could not start inside Revit (" + ex.Message + "). It opens in your browser instead.",
				"JALLAVAN");
			// The caller's own fallback is used when one is given; otherwise the editor page opens
			// in the default browser.
			if (_outside != null) _outside();
			else OpenOutside(Address());
			// The window closes after the fallback, so the user is never left with an empty
			// window.
			Close();
			return;
		}

		var core = _web.CoreWebView2;
		core.Settings.AreDevToolsEnabled = false;
		core.WebMessageReceived += async (_, args) => await ReceiveAsync(args);
		// Leaving the editor's server is the browser's job, and so is a new window.
		core.NavigationStarting += (_, args) =>
		{
			// The navigation is cancelled first, so the frame stays on the editor while the
			// address opens in the browser.
			if (!SameOrigin(args.Uri)) { args.Cancel = true; OpenOutside(args.Uri); }
		};
		// Handled means no WebView2 popup window is created.
		core.NewWindowRequested += (_, args) => { args.Handled = true; OpenOutside(args.Uri); };
		core.Navigate(Address());
	}

	/// The editor's own page, told its host and, when editing, the material.
	private string Address() =>
		_server + "/create?host=revit" + (_materialId != null ? "&material=" + Uri.EscapeDataString(_materialId) : "");

	private bool SameOrigin(string uri) =>
		Uri.TryCreate(uri, UriKind.Absolute, out var asked)
		&& string.Equals(asked.GetLeftPart(UriPartial.Authority), Origin, StringComparison.OrdinalIgnoreCase);

	private async Task ReceiveAsync(CoreWebView2WebMessageReceivedEventArgs args)
	{
		// A page that has been navigated away from does not get to drive Revit.
		if (!SameOrigin(args.Source)) return;
		string kind;
		JsonElement data;
		try
		{
			using var message = JsonDocument.Parse(args.WebMessageAsJson);
			// A missing "kind" throws KeyNotFoundException, and a "kind" that is not a string
			// throws InvalidOperationException. Both are caught below.
			kind = message.RootElement.GetProperty("kind").GetString() ?? "";
			// Clone is needed because the JsonDocument is disposed at the end of the using.
			// Without Clone, data would point into released memory. A missing "data" leaves data
			// at default (Undefined).
			data = message.RootElement.TryGetProperty("data", out var d) ? d.Clone() : default;
		}
		catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
		{
			// Malformed messages are dropped without an answer to the page.
			return;
		}
		Traffic?.Invoke("got:" + kind);
		// Unknown kinds are ignored.
		switch (kind)
		{
			case "editorReady":
				await HandOverAsync();
				break;
			case "save":
				await SaveAsync(data);
				break;
			case "openExternal":
				// Only http and https addresses are opened.
				if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("url", out var url))
					OpenOutside(url.GetString() ?? "");
				break;
		}
	}

	/// Once the page is ready, sends it the saved material to edit; a new material needs nothing.
	private async Task HandOverAsync()
	{
		if (_materialId == null) return;
		try
		{
			var saved = await _client().EditorPayloadAsync(_materialId);
			Post("open", saved);
		}
		catch (LibraryException e)
		{
			Post("failed", new { text = e.Message });
		}
	}

	/// <summary>
	/// The page saved. Make the material, hand it to the plugin to apply, then tell the page
	/// the material's name and what was done with it.
	/// </summary>
	private async Task SaveAsync(JsonElement data)
	{
		// The guard is checked and set before the first await, so a second "save" that arrives
		// while one is running is dropped. So is a "save" whose data is not an object.
		if (_saving || data.ValueKind != JsonValueKind.Object) return;
		_saving = true;
		try
		{
			var title = data.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
			var recipe = data.TryGetProperty("recipe", out var r) ? r : default;
			// An image that Picture rejects is sent as no picture, and the save still goes ahead.
			var picture = Picture(data.TryGetProperty("image", out var img) ? img.GetString() : null);
			Post("progress", new { elapsed = 0 });
			var made = await _client().MakeAsync(new { source = "recipe", title, recipe }, picture,
				s => Dispatcher.InvokeAsync(() => Post("progress", new { elapsed = (int)s.TotalSeconds })));
			// This records whether the save started from a new material before _made runs. An
			// empty string means new.
			var replaced = _materialId ?? "";
			AddinLog.Write($"editor made {made.Id} ({made.Name}) from {_materialId ?? "new"}");
			var applied = await _made(made, _materialId);
			AddinLog.Write($"editor applied {made.Id}: {applied}");
			// An update, or the first save of a new material, makes it the one being edited.
			if (applied == "updated" || replaced.Length == 0) _materialId = made.Id;
			Post("saved", new { name = made.Name, mode = applied });
		}
		catch (LibraryException e)
		{
			AddinLog.Write("editor save failed: " + e.Message);
			Post("failed", new { text = e.Message });
		}
		finally
		{
			// The flag is cleared even when the save throws something other than LibraryException,
			// so later saves are not blocked.
			_saving = false;
		}
	}

	/// Only png, jpeg and webp data URLs are forwarded to the library server.
	private static (byte[] bytes, string type)? Picture(string? url)
	{
		// Example: "data:image/png;base64,QUJD". The ';' is at 14 and the ',' at 21. The type is
		// the text from 5 to 14, "image/png", and the bytes come from "QUJD".
		if (string.IsNullOrEmpty(url) || !url.StartsWith("data:image/", StringComparison.Ordinal)) return null;
		var comma = url.IndexOf(',');
		var semi = url.IndexOf(';');
		// A ';' that appears only after the comma lies in the payload, so the URL is rejected.
		if (comma < 0 || semi < 0 || semi > comma) return null;
		var type = url.Substring(5, semi - 5);
		if (type is not ("image/png" or "image/jpeg" or "image/webp")) return null;
		try { return (Convert.FromBase64String(url.Substring(comma + 1)), type); }
		catch (FormatException) { return null; }
	}

	private void Post(string kind, object data)
	{
		// Before the WebView2 has initialised, the message is not posted.
		_web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { kind, data }));
		Traffic?.Invoke("sent:" + kind);
	}

	/// Opens an http or https address in the default browser.
	private static void OpenOutside(string uri)
	{
		// Relative addresses and schemes other than http and https are ignored without notice.
		if (!Uri.TryCreate(uri, UriKind.Absolute, out var url) || (url.Scheme != "https" && url.Scheme != "http")) return;
		try
		{
			// UseShellExecute hands the address to the shell, so it opens in the default browser.
			Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
		}
		catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
		{
			// A failed open must not take the editor down.
		}
	}
}
