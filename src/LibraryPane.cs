using Autodesk.Revit.UI;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace JALLAVAN.Revit;

/// <summary>
/// The dockable library: the materials that belong to this account on JALLAVAN, a ready-made
/// collection, PBR scans and this project's own materials, shown as cards with their real size and
/// filtered as someone types.
/// </summary>
public sealed class LibraryPane : UserControl
{
    /// <summary>The pane's own look: warm, matte, easy to scan. Not Revit's interface.</summary>
    static readonly Brush Ink = Hex("#161129");
    static readonly Brush Muted = Hex("#6b667f");
    static readonly Brush Faint = Hex("#9a96ab");
    static readonly Brush Rule = Hex("#e6e4ef");
    static readonly Brush Ground = Hex("#f6f5f9");
    static readonly Brush Paper = Brushes.White;
    static readonly Brush Mark = Hex("#3900ef");
    static readonly Brush MarkSoft = Hex("#ece7ff");
    static readonly Brush Danger = Hex("#b3261e");

    readonly ApplyHandler _handler;
    readonly ExternalEvent _applyEvent;
    /// <summary>Lists what this project's own materials are, from Revit's database.</summary>
    readonly ExternalEvent _projectEvent;
    AddinSettings _settings = AddinSettings.Load();
    LibraryClient _client;
    /// <summary>
    /// Keyed by URL and only ever added to, so it lasts as long as the pane.
    /// </summary>
    readonly Dictionary<string, ImageSource> _thumbnails = new();

    /// <summary>Which of the three lists the body is showing.</summary>
    enum Tab { Library, Ready, Project }

    readonly TextBox _search = new();
    readonly TextBlock _searchHint = new();
    readonly TextBlock _target = new();
    readonly Ellipse _targetDot = new() { Width = 7, Height = 7, Fill = Faint };
    readonly RadioButton _asElement = new() { Content = "Element's material", GroupName = "mh-mode" };
    readonly RadioButton _asPaint = new() { Content = "Paint on faces", GroupName = "mh-mode" };
    readonly Dictionary<Tab, Button> _tabButtons = new();
    readonly Button _fromCollection = new();
    readonly Button _fromScans = new();
    readonly StackPanel _readySwitch = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 10, 10, 0) };
    readonly WrapPanel _grid = new() { Margin = new Thickness(10) };
    readonly StackPanel _rows = new() { Margin = new Thickness(10) };
    readonly Button _more = new();
    readonly StackPanel _body = new();
    readonly ScrollViewer _scroll = new();
    readonly Border _stateHost = new();
    readonly TextBlock _status = new();
    readonly Border _statusBar = new();
    readonly Button _account = new();
    readonly TextBlock _accountText = new() { TextTrimming = TextTrimming.CharacterEllipsis };
    readonly TextBlock _where = new();

    Tab _tab = Tab.Library;
    /// <summary>Which universe 'Ready-made' shows: the JALLAVAN collection, or the PBR scans
    /// Poly Haven provides (CC0).</summary>
    bool _scans;
    /// <summary>The collection is loaded once and searched in memory.</summary>
    List<ReadyEntry>? _collection;
    /// <summary>PBR scans, loaded a page at a time, so the whole catalogue is never fetched at once.</summary>
    readonly List<CatalogueItem> _catalogue = new();
    int _catalogueTotal;
    /// <summary>
    /// Starts empty, so filtering works before the first project read arrives.
    /// </summary>
    IReadOnlyList<ProjectMaterials.Entry> _project = Array.Empty<ProjectMaterials.Entry>();
    readonly HashSet<long> _savedThisSession = new();
    CancellationTokenSource? _loading;
    DispatcherTimer? _debounce;
    DispatcherTimer? _watch;
    /// <summary>The card being prepared or applied, so it cannot be pressed twice.</summary>
    string? _busyId;
    int _selected;
    /// <summary>Set while a card is being edited: the result of the operation it starts.</summary>
    TaskCompletionSource<ApplyHandler.Result>? _fromEditor;
    /// <summary>Ids of the library materials this project already uses, so the library can show and
    /// sort them. Refreshed through <see cref="ProjectHandler"/>.</summary>
    HashSet<string> _inProject = new();
    /// <summary>What the library tab is showing, so the project lookup is not rebuilt on every event.</summary>
    List<LibraryMaterial> _shown = new();

    /// <summary>
    /// The editor window, if one is open. There is at most one: opening another closes the first,
    /// because only one thing can use the external event.
    /// </summary>
    EditorWindow? _editor;

    /// <summary>
    /// A sign-in through the browser still waiting for the user, so another one can replace it.
    /// </summary>
    CancellationTokenSource? _browserSignIn;

    public LibraryPane(
        ApplyHandler handler, ExternalEvent applyEvent,
        ProjectHandler project, ExternalEvent projectEvent)
    {
        _handler = handler;
        _applyEvent = applyEvent;
        _projectEvent = projectEvent;
        _client = new LibraryClient(_settings.EffectiveServer, _settings.Session);
        // Completed is raised from Revit's side, so the result is handed to the UI thread. Show
        // runs first, then the editor's wait is released; TrySetResult tolerates a result with
        // nobody waiting.
        _handler.Completed += result => Dispatcher.Invoke(() =>
        {
            Show(result);
            _fromEditor?.TrySetResult(result);
            _fromEditor = null;
        });
        // The project list also arrives from Revit's side and is handed to the UI thread the same
        // way.
        project.Listed += (entries, error) => Dispatcher.Invoke(() => ShowProject(entries, error));
        Content = Build();
        // WPF can raise Loaded again when the pane is re-hosted, which reloads the current tab.
        Loaded += async (_, _) => await ReloadAsync();
    }

    /// <summary>Follows Revit's current selection, so the user can see what a click will affect.</summary>
    public void SelectionChanged(int count)
    {
        _selected = count;
        var has = count > 0;
        _targetDot.Fill = has ? Mark : Faint;
        _target.Foreground = has ? Ink : Muted;
        // For example, 1 gives "1 selected element" and 3 gives "3 selected elements".
        var what = $"{count} selected element{(count == 1 ? "" : "s")}";
        _target.Text = has
            ? (_settings.PaintOnly
                ? $"Click a material to paint the faces of {what}."
                : $"Click a material to make it what {what} {(count == 1 ? "is" : "are")} made of.")
            : (_settings.PaintOnly
                ? "Nothing selected — click a material, then pick the faces to paint."
                : "Nothing selected — click a material, then pick the walls, floors or faces to give it.");
    }

    UIElement Build()
    {
        // DockPanel, not Grid with star rows: the pane is docked on an edge, and inside a panel
        // Revit offers a width but no height, so star rows would be given nothing.
        var root = new DockPanel { Background = Ground, LastChildFill = true };
        // Set on the root, so every text element in the pane inherits them.
        TextElement.SetFontFamily(root, new FontFamily("Segoe UI"));
        TextElement.SetFontSize(root, 12.5);
        TextElement.SetForeground(root, Ink);

        // Everything above the list: identity, search, tabs, and what applying will affect.
        var header = new StackPanel { Background = Paper };

        var bar = new Grid { Margin = new Thickness(14, 12, 14, 0) };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition());
        // Two colours only: ink for the name, the signal mark for the full stop.
        var title = new TextBlock { FontSize = 17, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
        title.Inlines.Add(new Run("material"));
        title.Inlines.Add(new Run("haus") { FontWeight = FontWeights.Normal });
        title.Inlines.Add(new Run(" /") { Foreground = Mark });
        bar.Children.Add(title);
        var create = new Button { Content = "+ New", ToolTip = "Make a material in the JALLAVAN editor. When you save it there, it appears here." };
        StyleChip(create);
        create.Background = Mark;
        create.Foreground = Brushes.White;
        create.BorderThickness = new Thickness(0);
        create.Margin = new Thickness(0, 0, 6, 0);
        create.Click += (_, _) => OpenEditor(null, null);
        Grid.SetColumn(create, 1);
        bar.Children.Add(create);
        StyleChip(_account);
        _account.HorizontalAlignment = HorizontalAlignment.Right;
        _account.Content = _accountText;
        _account.Click += async (_, _) => await AccountAsync();
        Grid.SetColumn(_account, 2);
        bar.Children.Add(_account);
        header.Children.Add(bar);

        _search.Margin = new Thickness(14, 10, 14, 8);
        _search.Padding = new Thickness(8, 6, 8, 6);
        _search.BorderBrush = Hex("#d3d0e0");
        _search.Background = Ground;
        _search.ToolTip = "Search by material, finish or colour";
        _search.TextChanged += (_, _) => Debounce();
        header.Children.Add(Placeholder(_search, _searchHint));

        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 10, 0) };
        foreach (var (tab, label) in new[]
        {
            (Tab.Library, "Library"),
            (Tab.Ready, "Ready-made"),
            (Tab.Project, "In this project"),
        })
        {
            var button = new Button
            {
                Content = label,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0, 0, 0, 2),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 4, 0),
                Cursor = Cursors.Hand,
                FontSize = 12,
            };
            // Each iteration has its own tab variable, so every button selects its own tab.
            button.Click += async (_, _) => await SelectTabAsync(tab);
            _tabButtons[tab] = button;
            tabs.Children.Add(button);
        }
        header.Children.Add(tabs);

        header.Children.Add(new Border { Height = 1, Background = Rule });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // What applying will affect, always visible so a click is never ambiguous.
        var targetPanel = new StackPanel { Margin = new Thickness(14, 8, 14, 8) };
        var targetRow = new StackPanel { Orientation = Orientation.Horizontal };
        _targetDot.Margin = new Thickness(0, 0, 8, 0);
        _targetDot.VerticalAlignment = VerticalAlignment.Center;
        targetRow.Children.Add(_targetDot);
        _target.TextWrapping = TextWrapping.Wrap;
        _target.FontSize = 12;
        _target.MaxWidth = 320;
        targetRow.Children.Add(_target);
        targetPanel.Children.Add(targetRow);

        // What applying will do: change the element's own material, or paint on top of it. Both
        // are real modes — the second is Paint — so the user decides, not a warning.

        // The reason for each mode, on hover.
        _asElement.ToolTip = "Walls, floors, roofs and ceilings take it in their layer, in a copy of their type, so other elements of that type keep theirs. Sections, schedules and quantities read it.";
        _asPaint.ToolTip = "A coat on the faces, as Revit's Paint tool does. The element's own material is unchanged.";

        var choice = new WrapPanel { Margin = new Thickness(15, 6, 0, 0) };
        choice.Children.Add(new TextBlock { Text = "Apply as", Foreground = Muted, FontSize = 11.5, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        foreach (var radio in new[] { _asElement, _asPaint })
        {
            radio.FontSize = 11.5;
            radio.Margin = new Thickness(0, 0, 10, 0);
            radio.VerticalContentAlignment = VerticalAlignment.Center;
            choice.Children.Add(radio);
        }
        // IsChecked is set before the Checked handlers are attached, so setting up the pane does
        // not call SetMode or save the settings.
        _asElement.IsChecked = !_settings.PaintOnly;
        _asPaint.IsChecked = _settings.PaintOnly;
        _asElement.Checked += (_, _) => SetMode(false);
        _asPaint.Checked += (_, _) => SetMode(true);
        targetPanel.Children.Add(choice);

        var targetBar = new Border
        {
            Background = Paper,
            BorderBrush = Rule,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = targetPanel,
        };
        DockPanel.SetDock(targetBar, Dock.Top);
        root.Children.Add(targetBar);

        // The target line is set before Revit reports a selection, so it never starts empty.
        SelectionChanged(0);

        // Footer: the server and plan, and the server settings.
        var footer = new DockPanel { Background = Paper, LastChildFill = false };
        _where.Foreground = Faint;
        _where.FontSize = 11;
        _where.Margin = new Thickness(14, 7, 8, 7);
        _where.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(_where);
        var server = new Button
        {
            Content = "Server…",
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = Faint,
            FontSize = 11,
            Margin = new Thickness(0, 0, 14, 0),
            Cursor = Cursors.Hand,
        };
        server.Click += async (_, _) => await ChangeServerAsync();
        DockPanel.SetDock(server, Dock.Right);
        footer.Children.Add(server);
        var footerBar = new Border { BorderBrush = Rule, BorderThickness = new Thickness(0, 1, 0, 0), Child = footer };
        DockPanel.SetDock(footerBar, Dock.Bottom);
        root.Children.Add(footerBar);

        _status.TextWrapping = TextWrapping.Wrap;
        _status.Foreground = Brushes.White;
        _statusBar.Background = Ink;
        _statusBar.Padding = new Thickness(12, 9, 12, 9);
        _statusBar.Margin = new Thickness(10, 0, 10, 8);
        _statusBar.CornerRadius = new CornerRadius(6);
        _statusBar.Child = _status;
        _statusBar.Visibility = Visibility.Collapsed;
        // A click on the bar dismisses it; a new notice shows it again.
        _statusBar.MouseLeftButtonUp += (_, _) => _statusBar.Visibility = Visibility.Collapsed;
        DockPanel.SetDock(_statusBar, Dock.Bottom);
        root.Children.Add(_statusBar);

        // Ready-made's switch between the collection and the PBR scans. Hidden on the other tabs.
        foreach (var (button, scans, label) in new[]
        {
            (_fromCollection, false, "Collection"),
            (_fromScans, true, "PBR scans · CC0"),
        })
        {
            button.Content = label;
            StyleChip(button);
            button.Margin = new Thickness(0, 0, 6, 0);
            // The switch is set before loading, because LoadReadyAsync calls RenderTabs, which
            // highlights the switch from it.
            button.Click += async (_, _) => { _scans = scans; await LoadReadyAsync(reset: true); };
            _readySwitch.Children.Add(button);
        }

        _more.Content = "Show more scans";
        StyleChip(_more);
        _more.HorizontalAlignment = HorizontalAlignment.Center;
        _more.Margin = new Thickness(0, 0, 0, 14);
        _more.Click += async (_, _) => await LoadReadyAsync(false);

        _body.Children.Add(_readySwitch);
        _body.Children.Add(_grid);
        _body.Children.Add(_rows);
        _body.Children.Add(_more);
        _scroll.Content = _body;
        _scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // With horizontal scrolling disabled, the wrap panel is given the pane's width and wraps
        // the cards into rows.
        _scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;

        var center = new Grid();
        center.Children.Add(_scroll);
        // The state host shares the scroll viewer's cell and comes after it, so a message covers
        // the list until its child is cleared.
        center.Children.Add(_stateHost);
        root.Children.Add(center);

        RenderAccount();
        RenderTabs();
        return root;
    }

    Border Card(string key, string name, string? thumbnail, string size,
        IEnumerable<(string Text, bool Strong)> badges, string tooltip, Func<Task> click,
        Action? edit = null)
    {
        var image = new Image { Stretch = Stretch.UniformToFill, Height = 138, Width = 150 };
        if (!string.IsNullOrEmpty(thumbnail))
        {
            // Cards are rebuilt on every render, so thumbnails are cached by URL. Only the first
            // card with a URL fetches it.
            if (_thumbnails.TryGetValue(thumbnail!, out var cached)) image.Source = cached;
            else _ = LoadThumbnailAsync(thumbnail!, image);
        }

        var text = new StackPanel { Margin = new Thickness(9, 8, 9, 9) };
        text.Children.Add(new TextBlock
        {
            Text = name, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, MaxHeight = 34,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // The size the texture repeats at.
        text.Children.Add(new TextBlock
        {
            Text = size, Foreground = Muted,
            FontFamily = new FontFamily("Consolas"), FontSize = 11, Margin = new Thickness(0, 3, 0, 0),
        });

        var tags = new WrapPanel { Margin = new Thickness(0, 5, 0, 0) };
        foreach (var (Text, Strong) in badges) tags.Children.Add(Badge(Text, Strong));
        text.Children.Add(tags);

        if (edit != null)
        {
            // A separate click, so editing never also applies.
            var editButton = new Button
            {
                Content = "Edit", FontSize = 11, Padding = new Thickness(8, 1, 8, 1),
                Margin = new Thickness(0, 2, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
                Background = Paper, BorderBrush = Hex("#d3d0e0"), Cursor = Cursors.Hand,
                ToolTip = $"Open {name} in the JALLAVAN editor. Saving updates it in this project, everywhere it is used.",
            };
            editButton.Click += (_, e) => { e.Handled = true; edit(); };
            text.Children.Add(editButton);
        }

        var stack = new StackPanel();
        stack.Children.Add(new Border { Child = image, Background = Ground, BorderBrush = Rule, BorderThickness = new Thickness(0, 0, 0, 1), ClipToBounds = true });
        stack.Children.Add(text);

        var card = new Border
        {
            Width = 150, Margin = new Thickness(0, 0, 10, 10),
            Background = Paper, BorderBrush = Rule, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Child = stack, Cursor = Cursors.Hand,
            Opacity = _busyId == null ? 1 : (_busyId == key ? 0.5 : 0.8),
            ToolTip = tooltip, Focusable = true, Tag = key,
        };
        card.MouseEnter += (_, _) => card.BorderBrush = Mark;
        card.MouseLeave += (_, _) => card.BorderBrush = Rule;
        card.MouseLeftButtonUp += async (_, _) => await click();
        card.KeyUp += async (_, e) => { if (e.Key is Key.Enter or Key.Space) await click(); };
        return card;
    }

    /// <summary>Fills the grid with the library's cards.</summary>
    void RenderLibrary()
    {
        _grid.Children.Clear();
        // Materials this project already uses come first.
        foreach (var item in _shown.OrderByDescending(m => _inProject.Contains(m.Id)))
            _grid.Children.Add(LibraryCard(item));
    }

    /// <summary>One library material's card, with its sizing and how it will import.</summary>
    Border LibraryCard(LibraryMaterial item)
    {
        var badges = new List<(string, bool)>
        {
            // Whether the size was measured or derived.
            (item.Measured ? "MEASURED" : "DERIVED", item.Measured),
        };
        if (!string.IsNullOrEmpty(item.Category)) badges.Add((item.Category!.ToUpperInvariant(), false));
        if (!item.RevitReady) badges.Add(("NO REVIT PROFILE", false));
        // Inserted at the front, so the project badge comes before the sizing badge.
        if (_inProject.Contains(item.Id)) badges.Insert(0, ("IN PROJECT", true));

        return Card(item.Id, item.Name, item.Thumbnail, Size(item.Texture.WidthMm, item.Texture.HeightMm),
            badges,
            $"{item.Name}\nThe texture repeats every {Size(item.Texture.WidthMm, item.Texture.HeightMm)}.",
            () => ApplyAsync(item),
            edit: () => OpenEditor(item.Id, item.Name));
    }

    /// <summary>One JALLAVAN collection model. A click adds it to the library and then
    /// applies it.</summary>
    Border ReadyCard(ReadyEntry item)
    {
        var badges = new List<(string, bool)> { ("COLLECTION", false) };
        if (!string.IsNullOrEmpty(item.Category)) badges.Add((item.Category!.ToUpperInvariant(), false));
        if (item.Size.Assumed) badges.Add(("SIZE ASSUMED", false));
        var key = $"collection:{item.Id}";
        return Card(key, item.Name, item.Thumbnail,
            Size(item.Size.WidthMm, item.Size.HeightMm),
            badges,
            $"{item.Name}\nA click adds it to your library and applies it.{(item.Size.Assumed ? "\nIts source gave no size, so 1 m is assumed; adjust it on JALLAVAN." : "")}",
            () => MakeAsync(key, item.Name, new { source = "collection", id = item.Id }, apply: true));
    }

    /// <summary>One of Poly Haven's PBR scans; one without a size says so.</summary>
    Border ScanCard(CatalogueItem item)
    {
        var badges = new List<(string, bool)> { ("CC0 SCAN", true) };
        var category = item.Categories.FirstOrDefault();
        if (!string.IsNullOrEmpty(category)) badges.Add((category!.ToUpperInvariant(), false));
        // A width of zero or less means the scan gave no size. Only the width is checked.
        var size = item.WidthMm > 0 ? Size(item.WidthMm, item.HeightMm) : "size assumed";
        var key = $"scan:{item.Id}";
        return Card(key, item.Name, item.Thumbnail, size,
            badges,
            $"{item.Name} — Poly Haven, CC0\nScanned over {size}. A click adds it to your library and applies it.",
            () => MakeAsync(key, item.Name, new { source = "catalogue", id = item.Id }, apply: true));
    }

    /// <summary>One material of this project, with a way to keep it: the material list answers
    /// what a project uses, the library answers what an office has — and this is how the first
    /// becomes the second.</summary>
    UIElement ProjectRow(ProjectMaterials.Entry entry)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // A texture's own picture, or the material's colour, so rows without a file are
        // recognisable too.
        var swatch = new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(4),
            BorderBrush = Rule, BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(entry.Colour), Margin = new Thickness(0, 0, 10, 0),
            ClipToBounds = true,
        };
        // The colour stays behind the picture, so a texture that fails to load still leaves the
        // row recognisable.
        if (entry.TexturePath != null)
        {
            // Revit's own copy — a missing one is left out rather than shown as a broken image.
            var picture = new Image { Stretch = Stretch.UniformToFill };
            _ = LoadFileThumbnailAsync(entry.TexturePath, picture);
            swatch.Child = picture;
        }
        row.Children.Add(swatch);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = entry.Name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        var subtitle = entry.TexturePath != null
            ? $"Texture {Size(ProjectMaterials.Extent(entry).width, ProjectMaterials.Extent(entry).height)}"
            : entry.MissingTexture != null ? $"Texture not found on this computer: {System.IO.Path.GetFileName(entry.MissingTexture)}"
            : "Colour only";
        if (entry.Class != null) subtitle = $"{entry.Class} · {subtitle}";
        text.Children.Add(new TextBlock { Text = subtitle, Foreground = Muted, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis });
        var tags = new WrapPanel { Margin = new Thickness(0, 3, 0, 0) };
        if (entry.InSelection) tags.Children.Add(Badge("IN SELECTION", strong: true));
        if (entry.LibraryId != null) tags.Children.Add(Badge("FROM JALLAVAN", strong: false));
        if (tags.Children.Count > 0) text.Children.Add(tags);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        // Kept in memory only, so after a restart a saved row depends on the project read to show
        // it as in the library.
        var saved = _savedThisSession.Contains(entry.Id);
        var save = new Button
        {
            Content = entry.LibraryId != null ? "In library" : (saved ? "Saved" : "Save to library"),
            IsEnabled = entry.LibraryId == null && !saved && entry.MissingTexture == null && _busyId == null,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
            ToolTip = entry.MissingTexture != null
                ? "Revit cannot find this material's texture on this computer, so there is nothing to send."
                : entry.TexturePath != null
                ? "Send this material's texture to JALLAVAN at the size Revit shows it, and make a full material from it."
                : "This material has no texture; its colour is sent, at an assumed 1 m.",
        };
        StyleChip(save);
        save.Click += async (_, _) => await SaveAsync(entry);
        var action = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (entry.LibraryId != null)
        {
            // Already in the library: the way to change it is to edit the library material, which
            // updates it everywhere — not to make another one from this project's copy.
            var edit = new Button
            {
                Content = "Edit", Margin = new Thickness(8, 0, 0, 0),
                ToolTip = "Open it in the JALLAVAN editor. Saving updates it here, everywhere it is used.",
            };
            StyleChip(edit);
            var id = entry.LibraryId;
            edit.Click += (_, _) => OpenEditor(id, entry.Name);
            action.Children.Add(edit);
        }
        else
        {
            action.Children.Add(save);
        }
        Grid.SetColumn(action, 2);
        // Exactly one button goes here: Edit for a material already in the library, or Save for
        // one that is not.
        row.Children.Add(action);

        return new Border
        {
            Background = Paper, BorderBrush = Rule, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 8),
            Child = row,
        };
    }

    async Task SelectTabAsync(Tab tab)
    {
        // The tab is set before reloading, so the load's check of the tab after its await matches.
        _tab = tab;
        RenderTabs();
        await ReloadAsync();
    }

    void RenderTabs()
    {
        foreach (var (tab, button) in _tabButtons)
        {
            var active = tab == _tab;
            button.BorderBrush = active ? Mark : Brushes.Transparent;
            button.Foreground = active ? Ink : Muted;
            button.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
        }
        _readySwitch.Visibility = _tab == Tab.Ready ? Visibility.Visible : Visibility.Collapsed;
        _grid.Visibility = _tab == Tab.Project ? Visibility.Collapsed : Visibility.Visible;
        _rows.Visibility = _tab == Tab.Project ? Visibility.Visible : Visibility.Collapsed;
        _more.Visibility = Visibility.Collapsed;

        foreach (var (button, scans) in new[] { (_fromCollection, false), (_fromScans, true) })
        {
            var active = scans == _scans;
            button.Background = active ? MarkSoft : Paper;
            button.Foreground = active ? Mark : Ink;
        }

        _searchHint.Text = _tab switch
        {
            Tab.Library => "Search your library…",
            Tab.Ready => _scans ? "Search 800+ scans: brick, oak, plaster…" : "Search the collection: marble, tiles…",
            _ => "Search this project's materials…",
        };
    }

    Task ReloadAsync() => _tab switch
    {
        Tab.Library => LoadAsync(_search.Text),
        Tab.Ready => LoadReadyAsync(reset: true),
        _ => LoadProjectAsync(),
    };

    async Task LoadAsync(string query)
    {
        var cancel = Restart();
        State("Loading your library…", null);
        try
        {
            var page = await _client.MaterialsAsync(query, cancel);
            // Also dropped when the user has moved to another tab while the request was out, so a
            // late answer never fills the wrong tab.
            if (cancel.IsCancellationRequested || _tab != Tab.Library) return;
            _shown = page.Materials;
            RenderLibrary();
            // Refresh the project badges without waiting for a model event: the tab was just
            // viewed, and the project's own list may already have changed.
            _projectEvent.Raise();
            RenderAccount(page.Plan);
            if (page.Materials.Count == 0)
            {
                State(
                    string.IsNullOrWhiteSpace(query) ? "Your library is empty" : "Nothing matches that search",
                    string.IsNullOrWhiteSpace(query)
                        ? "Pick a surface under Ready-made, save one from this project, or press + New to make one."
                        : "Try a material, a finish or a colour.");
            }
            else _stateHost.Child = null;
        }
        catch (OperationCanceledException) { }
        catch (LibraryException error)
        {
            // The grid is cleared so stale cards do not sit under the error.
            _grid.Children.Clear();
            State("The library could not be loaded", error.Message, retry: true);
        }
    }

    /// <summary>
    /// Loads the page behind the Ready-made tab: the collection, filtered in memory, or the scan
    /// catalogue one page at a time.
    /// </summary>
    async Task LoadReadyAsync(bool reset)
    {
        // RenderTabs also hides "Show more" until the new page shows whether more scans remain.
        RenderTabs();
        var cancel = Restart();
        var query = _search.Text.Trim();
        try
        {
            if (!_scans)
            {
                if (_collection == null)
                {
                    State("Loading the collection…", null);
                    // The collection is fetched once per client and filtered in memory after that;
                    // Reconnect clears it.
                    _collection = await _client.CollectionAsync(cancel);
                }
                if (cancel.IsCancellationRequested || _tab != Tab.Ready) return;
                // An empty query shows everything, and a missing category counts as empty text.
                var shown = _collection
                    .Where(e => query.Length == 0
                        || e.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                        || (e.Category ?? "").Contains(query, StringComparison.CurrentCultureIgnoreCase))
                    .ToList();
                _grid.Children.Clear();
                foreach (var item in shown) _grid.Children.Add(ReadyCard(item));
                if (shown.Count == 0) State("Nothing in the collection matches", "Try the PBR scans, or another word.");
                else _stateHost.Child = null;
                return;
            }

            // A reset starts the list again. Otherwise the next page is added below the scans
            // already shown.
            if (reset)
            {
                _catalogue.Clear();
                _grid.Children.Clear();
                State("Loading the scan catalogue…", null);
            }
            // The offset is the number of scans already held, so each page starts where the last
            // one ended.
            var page = await _client.CatalogueAsync(query, _catalogue.Count, cancel);
            // The scan switch is checked too: the user can move to the collection while a page of
            // scans is still loading.
            if (cancel.IsCancellationRequested || _tab != Tab.Ready || !_scans) return;
            _catalogue.AddRange(page.Items);
            _catalogueTotal = page.Total;
            foreach (var item in page.Items) _grid.Children.Add(ScanCard(item));
            // For example, with 48 of 120 scans held the button stays visible; at 120 of 120 it
            // hides.
            _more.Visibility = _catalogue.Count < _catalogueTotal ? Visibility.Visible : Visibility.Collapsed;
            if (_catalogue.Count == 0) State("No scan matches", "Try brick, oak, plaster, concrete or tiles.");
            else _stateHost.Child = null;
        }
        catch (OperationCanceledException) { }
        catch (LibraryException error)
        {
            _grid.Children.Clear();
            State(_scans ? "The scan catalogue could not be loaded" : "The collection could not be loaded",
                error.Message, retry: true);
        }
    }

    /// <summary>Asks Revit for this project's materials; they arrive on the next event tick.</summary>
    Task LoadProjectAsync()
    {
        // No token is needed for the project list itself, since it arrives through the event.
        // Restarting cancels any library or Ready-made load still running, so it cannot draw over
        // this tab.
        Restart();
        _rows.Children.Clear();
        State("Reading this project's materials…", null);
        _projectEvent.Raise();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Recomputes which library materials the project uses, repainting the library's badges and
    /// ordering only when that set actually changed, and paints what was read if the project tab
    /// is the one showing.
    /// </summary>
    void ShowProject(IReadOnlyList<ProjectMaterials.Entry> entries, string? error)
    {
        if (error == null)
        {
            // Only materials that came from the library carry an id; duplicates collapse into one
            // entry.
            var ids = entries.Where(e => e.LibraryId != null).Select(e => e.LibraryId!).ToHashSet();
            // The library is repainted only when the set of ids changes, so a model event that
            // changes nothing does not rebuild every card.
            if (!ids.SetEquals(_inProject))
            {
                _inProject = ids;
                if (_tab == Tab.Library) RenderLibrary();
            }
        }
        // The ids are updated above whatever the tab, so the library's badges are right when it is
        // next shown. The rows are only painted while the project tab is showing.
        if (_tab != Tab.Project) return;
        if (error != null)
        {
            _rows.Children.Clear();
            State("The project's materials could not be read", error);
            return;
        }
        _project = entries;
        RenderProject();
    }

    void RenderProject()
    {
        var query = _search.Text.Trim();
        var shown = _project.Where(e => query.Length == 0
            || e.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || (e.Class ?? "").Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();
        _rows.Children.Clear();
        _rows.Children.Add(new TextBlock
        {
            Text = "Save a material from this project to your JALLAVAN library: its texture goes at the size Revit shows it, and JALLAVAN makes the full material — maps, fill patterns, package — from it. Select an element first to see its materials at the top.",
            TextWrapping = TextWrapping.Wrap, Foreground = Muted, FontSize = 11.5,
            Margin = new Thickness(2, 0, 2, 10),
        });
        foreach (var entry in shown) _rows.Children.Add(ProjectRow(entry));
        if (shown.Count == 0) State(query.Length == 0 ? "This project has no materials" : "No material matches", null);
        else _stateHost.Child = null;
    }

    async Task ApplyAsync(LibraryMaterial item)
    {
        // Only one apply or make runs at a time. The marker is cleared by Show when Revit reports
        // back, or here on failure.
        if (_busyId != null) return;
        // A material without a Revit profile is refused before the busy marker is set, so a
        // refusal never locks the other cards.
        if (!item.RevitReady)
        {
            // Either the plan predates Revit export, or the material was made before it existed.
            Notice(item.Profiles?.ContainsKey("revit") == true
                ? "Your plan does not include Revit fill patterns for this material."
                : $"“{item.Name}” was made before Revit export existed. Regenerate it on JALLAVAN to use it here.",
                error: true);
            return;
        }
        // The card is marked and dimmed before the first await, so a second press during the
        // download is ignored.
        _busyId = item.Id;
        Repaint();
        Notice($"Preparing {item.Name}…");
        try
        {
            // The list trims each material, so the full definition is fetched once per apply.
            var full = await _client.MaterialAsync(item.Id);
            var folder = await _client.PrepareAsync(full);
            // The request is stored before the event is raised, so the handler finds it when Revit
            // runs it.
            _handler.Submit(new ApplyHandler.Request
            {
                Entry = full,
                PackageFolder = folder,
                PaintOnly = _settings.PaintOnly,
            });
            _applyEvent.Raise();
            RevitWake.Poke();
            // With nothing selected the handler waits for a pick, so the user is told what to
            // click. The busy marker stays set until the result comes back.
            if (_selected == 0)
                Notice(_settings.PaintOnly
                    ? $"Pick the faces to paint in {item.Name}. Press Esc when done."
                    : $"Pick the walls, floors or faces to make {item.Name}. Press Esc when done.");
        }
        catch (LibraryException error)
        {
            _busyId = null;
            Repaint();
            Notice(error.Message, error: true);
        }
    }

    /// <summary>
    /// Has JALLAVAN make a library material — from a collection model, a Poly Haven scan, or
    /// one of this project's own materials — and applies it when asked.
    /// </summary>
    async Task<bool> MakeAsync(string key, string name, object spec, (byte[] Data, string Type)? picture = null, bool apply = false)
    {
        // Sign-in is checked before the busy marker is set, so a refusal leaves every card usable.
        if (_busyId != null) return false;
        if (_settings.Session == null) { Notice("Sign in first: the material is made in your own JALLAVAN library.", error: true); return false; }
        _busyId = key;
        Repaint();
        Notice($"Adding {name} to your library…");
        try
        {
            // Progress is reported during the wait and handed to the UI thread. The format writes
            // minutes and seconds, so 75 seconds shows as 1:15.
            var material = await _client.MakeAsync(spec, picture, elapsed => Dispatcher.InvokeAsync(() =>
                Notice($"JALLAVAN is making {name}: {elapsed:m\\:ss}. Online this takes about a minute.")));
            // The busy marker is cleared before applying, because ApplyAsync returns at once while
            // any card is marked busy; clearing it afterwards would leave the new material
            // unapplied.
            _busyId = null;
            Repaint();
            // A collection model or a scan is made and then applied straight away; the material
            // ends up in the library either way.
            if (apply) await ApplyAsync(material);
            else Notice($"{material.Name} is in your JALLAVAN library, at {Size(material.Texture.WidthMm, material.Texture.HeightMm)}.");
            return true;
        }
        catch (LibraryException error)
        {
            _busyId = null;
            Repaint();
            Notice(error.Message, error: true);
            return false;
        }
    }

    /// Saves one of this project's own materials — its texture, at Revit's measured size — as
    /// a material in the library.
    async Task SaveAsync(ProjectMaterials.Entry entry)
    {
        // The extent is Revit's size for the texture, sent with the picture so the library
        // material repeats at the same size.
        var (width, height) = ProjectMaterials.Extent(entry);
        (byte[] Data, string Type) picture;
        // The texture is read off the UI thread. Only the listed read failures become a notice;
        // any other exception propagates.
        try { picture = await Task.Run(() => ProjectMaterials.Picture(entry)); }
        catch (Exception error) when (error is IOException or NotSupportedException
            or FileFormatException or UnauthorizedAccessException or ArgumentException)
        {
            Notice($"The texture of {entry.Name} could not be read. {error.Message}", error: true);
            return;
        }
        // MakeAsync returns false when it refuses or fails, so only a real save marks the row as
        // saved.
        if (await MakeAsync($"project:{entry.Id}", entry.Name,
            new { source = "model", name = entry.Name, width_mm = width, height_mm = height }, picture))
        {
            _savedThisSession.Add(entry.Id);
            RenderProject();
        }
    }

    void Show(ApplyHandler.Result result)
    {
        // The busy marker is cleared first, so every outcome, even a cancel or an error, frees the
        // cards.
        _busyId = null;
        Repaint();
        if (result.Cancelled) { Notice("Nothing changed."); return; }
        if (result.Error != null) { Notice(result.MaterialName + " could not be applied. " + result.Error, error: true); return; }
        if (result.NotInProject)
        {
            // Saved to the library, but the card being edited is not the one in this project.
            Notice(result.MaterialName + " is saved to your library, but the card you edited is not " +
                "the one in this project, so nothing in the model changed. Click the new card to " +
                "apply it, or edit the project's own material from In this project ▸ Edit — that " +
                "one updates in place.", error: true);
            return;
        }
        if (result.Updated)
        {
            Notice(result.MaterialName + " is updated in the project, everywhere it is used. Ctrl+Z takes it back." +
                   (result.Notes.Count > 0 ? "\n" + string.Join("\n", result.Notes.Take(3)) : ""));
            if (_tab == Tab.Project) _projectEvent.Raise();
            return;
        }
        var outcome = result.Outcome;
        var parts = new List<string>();
        // Pluralised by count: 1 gives "1 element", 3 gives "3 elements".
        if (outcome.LayersSet > 0) parts.Add($"the material of {outcome.LayersSet} element{(outcome.LayersSet == 1 ? "" : "s")}");
        if (outcome.FacesPainted > 0) parts.Add($"paint on {outcome.FacesPainted} face{(outcome.FacesPainted == 1 ? "" : "s")}");
        if (outcome.ParametersSet > 0) parts.Add($"the material of {outcome.ParametersSet} element{(outcome.ParametersSet == 1 ? "" : "s")} by its material parameter");
        // When no element took the material, the message uses the error colour.
        var text = parts.Count == 0
            ? result.MaterialName + " is in the project, but nothing selected could take it."
            : result.MaterialName + " is now " + string.Join(" and ", parts) + ". Ctrl+Z undoes it in one step.";
        foreach (var (type, newType) in outcome.Types.Take(3))
            text += newType
                ? $"\nNew type “{type}”, so other elements of the old type keep theirs."
                : $"\nMoved to the type “{type}”.";
        // At most four names are listed; with six refused it reads four names and then "and 2
        // more".
        if (outcome.Refused.Count > 0)
            text += "\nNot changed: " + string.Join(", ", outcome.Refused.Take(4)) +
                (outcome.Refused.Count > 4 ? $" and {outcome.Refused.Count - 4} more" : "") +
                ". Revit does not let a project change those; set the material in the family or type.";
        // At most two notes from the outcome and three from the result, so the bar stays short.
        foreach (var note in outcome.Notes.Take(2).Concat(result.Notes.Take(3))) text += "\n" + note;
        Notice(text, error: parts.Count == 0);
    }

    /// <summary>
    /// Switches between changing the element's own material and painting its faces, and keeps
    /// the choice in the settings.
    /// </summary>
    void SetMode(bool paint)
    {
        // Checking one radio button unchecks the other, and only the checked one raises an event.
        // The guard skips a write when the mode is already the stored one.
        if (_settings.PaintOnly == paint) return;
        _settings.ApplyMode = paint ? "paint" : "element";
        _settings.Save();
        // The target line depends on the mode, so it is rewritten for the same selection.
        SelectionChanged(_selected);
    }

    /// <summary>
    /// Opens the JALLAVAN editor, for a finished material by its id on JALLAVAN, or for a
    /// new one. An editor already open is closed first.
    /// </summary>
    void OpenEditor(string? materialId, string? name)
    {
        if (_settings.Session == null)
        {
            Notice("Sign in first: what the editor saves goes into your own JALLAVAN library.", error: true);
            return;
        }
        // The old window is closed before the new one is stored, so the old window's Closed
        // handler clears the field for the old window only.
        _editor?.Close();
        _editor = new EditorWindow(
            _settings.EffectiveServer,
            () => _client,
            materialId,
            name != null ? $"JALLAVAN — edit {name}" : "JALLAVAN editor",
            MadeInEditorAsync,
            OpenInBrowser);
        _editor.Closed += (_, _) => _editor = null;
        _editor.Show();
    }

    /// <summary>
    /// Applies a material made in the editor, the same way as a click on a library card, or
    /// re-applies an edited material in place.
    /// <para>
    /// Returns which path the save took, so the editor can say what it did: <c>updated</c>,
    /// <c>pick</c>, <c>selection</c> or <c>library</c>.
    /// </para>
    /// </summary>
    async Task<string> MadeInEditorAsync(LibraryMaterial made, string? replaces)
    {
        var full = await _client.MaterialAsync(made.Id);
        var folder = await _client.PrepareAsync(full);
        // A new material with nothing selected goes into picking. Nothing is awaited then, because
        // the pick can take as long as the user wants.
        var wait = replaces == null && _selected == 0;
        var reply = new TaskCompletionSource<ApplyHandler.Result>();
        _fromEditor = wait ? null : reply;           // an edit is acknowledged by Revit; a new material by the pick
        _handler.Submit(new ApplyHandler.Request
        {
            Entry = full, PackageFolder = folder, PaintOnly = _settings.PaintOnly,
            Replaces = replaces,
            // An edit to an existing material does not wait for a pick.
            NoPicking = replaces != null,
        });
        _applyEvent.Raise();
        RevitWake.Poke();
        // The library, when it is the tab showing, is reloaded without waiting, so a new or edited
        // card appears while Revit works.
        if (_tab == Tab.Library) _ = LoadAsync(_search.Text);
        if (wait)
        {
            Notice(_settings.PaintOnly
                ? $"Pick the faces to paint in {full.Name}. Press Esc when done."
                : $"Pick the walls, floors or faces to make {full.Name}. Press Esc when done.");
            return "pick";
        }
        // Only an edit, or a new material with elements already selected, waits here for Revit's
        // answer. Show has already run for the same result.
        var result = await reply.Task;
        // An error from Revit is raised to the editor as a library error, so the editor reports it
        // like any other failed save.
        if (result.Error != null) throw new LibraryException(result.Error);
        return result.Updated ? "updated" : result.NotInProject ? "library" : "selection";
    }

    /// <summary>Opens JALLAVAN's own maker. A browser session has no way to reach Revit
    /// directly, so the material is picked up by polling the library for what was not there
    /// before — at most twenty minutes, and only while this is waiting.</summary>
    void OpenInBrowser()
    {
        try
        {
            Process.Start(new ProcessStartInfo($"{_settings.EffectiveServer}/create?from=revit")
            { UseShellExecute = true });
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Notice($"The browser could not be opened. Go to {_settings.EffectiveServer}/create", error: true);
            return;
        }
        if (_settings.Session == null)
        {
            Notice("Make the material on JALLAVAN and sign in here with the same account to use it.");
            return;
        }
        Notice("Make the material on JALLAVAN and press Create and save. It will appear here in the library.");
        WatchAsync();
    }

    async Task WatchAsync()
    {
        // Only one watch runs; opening the browser again starts a fresh one with a new baseline.
        _watch?.Stop();
        HashSet<string> known;
        // The baseline is the account's ids when watching starts; anything outside it counts as
        // the new material. If the baseline cannot be read, nothing is watched.
        try { known = (await _client.MaterialsAsync("", CancellationToken.None)).Materials.Select(m => m.Id).ToHashSet(); }
        catch (LibraryException) { return; }

        // Polling every 8 seconds for 20 minutes makes at most 150 requests.
        var until = DateTime.UtcNow.AddMinutes(20);
        _watch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _watch.Tick += async (_, _) =>
        {
            if (DateTime.UtcNow > until) { _watch?.Stop(); return; }
            try
            {
                var page = await _client.MaterialsAsync("", CancellationToken.None);
                var fresh = page.Materials.FirstOrDefault(m => !known.Contains(m.Id));
                if (fresh != null)
                {
                    // Stopped before the reload is awaited, so a slow reload cannot be followed by
                    // another announcement of the same material.
                    _watch?.Stop();
                    Notice($"{fresh.Name} arrived from JALLAVAN. Click it in the library to apply it.");
                    if (_tab == Tab.Library) await LoadAsync(_search.Text);
                    else await SelectTabAsync(Tab.Library);
                }
            }
            catch (LibraryException) { }
        };
        _watch.Start();
    }

    async Task AccountAsync()
    {
        if (_settings.Session != null)
        {
            // The server session is ended before the local token is dropped, while the client
            // still carries it.
            await _client.SignOutAsync();
            _settings.Session = null;
            _settings.Save();
            Reconnect();
            Notice("Signed out.");
            await ReloadAsync();
            return;
        }
        var window = new SignInWindow(_settings.Email) { Owner = Window.GetWindow(this) };
        // Only a confirmed dialog returns true; closing it leaves the account as it was.
        if (window.ShowDialog() != true) return;
        if (window.UseBrowser)
        {
            await BrowserSignInAsync();
            return;
        }
        try
        {
            SignedIn(await _client.SignInAsync(window.Email, window.Password, CancellationToken.None), window.Email);
            await ReloadAsync();
        }
        catch (LibraryException error) { Notice(error.Message, error: true); }
    }

    /// <summary>
    /// Signs in through the browser, for accounts that sign in with Google or when the password
    /// boxes are not enough. A new sign-in replaces one still waiting.
    /// </summary>
    async Task BrowserSignInAsync()
    {
        // A sign-in still waiting is cancelled, so only the newest one can complete.
        _browserSignIn?.Cancel();
        var attempt = _browserSignIn = new CancellationTokenSource();
        Notice("Finish signing in in your browser — Google or email, whichever you use on JALLAVAN.");
        var outcome = await BrowserSignIn.RunAsync(_settings.EffectiveServer, attempt.Token);
        // A sign-in replaced by a newer one says nothing over the newer one's notice.
        if (attempt != _browserSignIn) return;
        if (outcome.Token != null)
        {
            // The browser may not return an email; it is stored as empty and shown as "Signed in".
            SignedIn(outcome.Token, outcome.Email ?? "");
            await ReloadAsync();
        }
        else if (outcome.Cancelled) Notice("Not signed in.");
        else Notice(outcome.Error ?? "Sign-in failed.", error: true);
    }

    void SignedIn(string token, string email)
    {
        // The session is saved before Reconnect, because the new client is built from the
        // settings.
        _settings.Email = email;
        _settings.Session = token;
        _settings.Save();
        Reconnect();
        Notice(email.Length > 0 ? $"Signed in as {email}." : "Signed in.");
    }

    async Task ChangeServerAsync()
    {
        var entered = Prompt.Ask("JALLAVAN server", "Server address", _settings.EffectiveServer, Window.GetWindow(this));
        if (string.IsNullOrWhiteSpace(entered)) return;
        // Only absolute http or https addresses are accepted; anything else leaves the settings
        // untouched.
        if (!Uri.TryCreate(entered.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("https" or "http"))
        {
            Notice("Enter an address like https://jallavan.example", error: true);
            return;
        }
        // Drops any path: the server is an origin, and a stored path would silently route every
        // request away from JALLAVAN.
        _settings.Server = uri.GetLeftPart(UriPartial.Authority);
        _settings.Session = null;                    // a session belongs to one server
        _settings.Save();
        Reconnect();
        await ReloadAsync();
    }

    CancellationToken Restart()
    {
        // Each load checks its own token after every await, so cancelling here makes a slower
        // earlier load drop its result instead of painting over a newer one.
        _loading?.Cancel();
        _loading = new CancellationTokenSource();
        return _loading.Token;
    }

    void Reconnect()
    {
        // The old client is disposed before it is replaced. The cached collection is dropped
        // because it came from the previous server or account.
        _client.Dispose();
        _client = new LibraryClient(_settings.EffectiveServer, _settings.Session);
        _collection = null;
        RenderAccount();
    }

    void RenderAccount(string? plan = null)
    {
        var signedIn = _settings.Session != null;
        // An account without a stored email shows "Signed in".
        _accountText.Text = signedIn ? (_settings.Email.Length > 0 ? _settings.Email : "Signed in") : "Sign in";
        _account.Background = signedIn ? MarkSoft : Paper;
        _account.Foreground = signedIn ? Mark : Ink;
        _account.ToolTip = signedIn ? "Signed in. Click to sign out." : "Sign in to see your own library";

        var host = new Uri(_settings.EffectiveServer).Authority;
        _where.Text = host + (plan != null ? $" · {plan}" : "");
    }

    /// <summary>Updates the busy state of cards already on screen, without refetching.</summary>
    void Repaint()
    {
        foreach (var card in _grid.Children.OfType<Border>())
            card.Opacity = _busyId == null ? 1 : (Equals(card.Tag, _busyId) ? 0.5 : 0.8);
        if (_tab == Tab.Project) RenderProject();     // the save button's state belongs to this tab
    }

    /// <summary>Typing fetches once it pauses, not once per keystroke.</summary>
    void Debounce()
    {
        // A new timer replaces the old one on every keystroke, so the fetch runs 250 ms after the
        // last keystroke.
        _debounce?.Stop();
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _debounce.Tick += async (_, _) =>
        {
            // Stopped on its first tick, so one pause triggers one reload.
            _debounce?.Stop();
            // The project's list is read from the model, not the server, so it is filtered in
            // place rather than through a request.
            if (_tab == Tab.Project) RenderProject();
            else await ReloadAsync();
        };
        _debounce.Start();
    }

    async Task LoadThumbnailAsync(string url, Image target)
    {
        try
        {
            var bytes = await _client.BytesAsync(url);
            // Decoding to 300 pixels wide bounds the memory by that width, whatever the size of
            // the source. The aspect ratio is kept because only the width is set.
            var image = Decode(new MemoryStream(bytes), 300);
            // The cache gets only images that decoded, so a failed thumbnail is tried again on the
            // next render.
            _thumbnails[url] = image;
            target.Source = image;
        }
        catch (Exception error) when (error is LibraryException or NotSupportedException or IOException or FileFormatException) { }
    }

    /// <summary>
    /// One of Revit's own texture files. Decoded up front (OnLoad) so the file's stream is not
    /// kept open for the life of the document.
    /// </summary>
    static async Task LoadFileThumbnailAsync(string path, Image target)
    {
        try
        {
            var image = await Task.Run(() =>
            {
                using var stream = File.OpenRead(path);
                // Revit's file is decoded off the UI thread to 88 pixels wide, and the stream is
                // closed when this block ends.
                return Decode(stream, 88);
            });
            target.Source = image;
        }
        catch (Exception error) when (error is NotSupportedException or IOException or FileFormatException or UnauthorizedAccessException) { }
    }

    /// Without OnLoad the stream must stay open until the bitmap is actually decoded, which
    /// WPF may do on another thread, later.
    static ImageSource Decode(Stream stream, int width)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the caller may close the stream as soon
        // as this returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = width;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing lets an image decoded inside Task.Run be assigned on the UI thread; an unfrozen
        // BitmapImage would stay tied to the thread that made it.
        image.Freeze();
        return image;
    }

    void State(string title, string? detail, bool retry = false)
    {
        var stack = new StackPanel { Margin = new Thickness(24, 48, 24, 24), HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
        if (detail != null) stack.Children.Add(new TextBlock { Text = detail, Foreground = Muted, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), MaxWidth = 280 });
        if (retry)
        {
            var again = new Button { Content = "Try again", Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(14, 6, 14, 6), Background = Mark, Foreground = Brushes.White, BorderThickness = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Center, Cursor = Cursors.Hand };
            again.Click += async (_, _) => await ReloadAsync();
            stack.Children.Add(again);
        }
        _stateHost.Child = stack;
    }

    void Notice(string message, bool error = false)
    {
        _status.Text = message;
        _statusBar.Background = error ? Danger : Ink;
        _statusBar.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Rounded to whole millimetres: 1200.4 × 600.6 gives "1200 × 601 mm".
    /// </summary>
    static string Size(double width, double height) => $"{width:0} × {height:0} mm";

    static Border Badge(string text, bool strong) => new()
    {
        Background = strong ? MarkSoft : Ground, CornerRadius = new CornerRadius(3),
        Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 0, 4, 4),
        Child = new TextBlock { Text = text, FontSize = 9.5, Foreground = strong ? Mark : Muted },
    };

    static void StyleChip(Button button)
    {
        button.Padding = new Thickness(10, 3, 10, 3);
        button.BorderBrush = Hex("#d3d0e0");
        button.BorderThickness = new Thickness(1);
        button.Background = Paper;
        button.Cursor = Cursors.Hand;
        button.FontSize = 12;
        // Caps the width, so a long email does not widen the header.
        button.MaxWidth = 170;
    }

    /// <summary>A TextBox with a hint drawn behind it while it is empty.</summary>
    static Grid Placeholder(TextBox box, TextBlock label)
    {
        label.Foreground = Faint;
        // The hint lets clicks through to the box beneath it.
        label.IsHitTestVisible = false;
        // The hint sits over the box's text, e.g. a margin of 14, 10 puts it at 24, 17.
        label.Margin = new Thickness(box.Margin.Left + 10, box.Margin.Top + 7, 0, 0);
        box.TextChanged += (_, _) => label.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var grid = new Grid();
        grid.Children.Add(box);
        grid.Children.Add(label);
        return grid;
    }

    static SolidColorBrush Hex(string value)
    {
        // The string must be a colour WPF can parse, or this throws. Freezing lets one static
        // brush be shared by every card.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
        brush.Freeze();
        return brush;
    }
}
