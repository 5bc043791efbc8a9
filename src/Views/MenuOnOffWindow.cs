/*
 * Shows the restaurant's online menu full-screen and lets staff switch each dish on or off.
 * LoadAsync fetches the menu with a bearer token, parses categories and items into _cats and
 * _dishes, and then Render rebuilds the list from those fields and the _only filter. A dish's
 * ON/OFF button calls ToggleAsync, which posts the new availability; on success it replaces that
 * dish in _dishes and re-renders. The _busy flag lets only one toggle be in flight, and network or
 * parse failures show a message instead of throwing.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using TouchPOS.Services;

namespace TouchPOS.Views;

public class MenuOnOffWindow : Window
{
    /// <summary>
    /// One client is shared by every window instance; the 15 second timeout turns a hung request
    /// into an exception, which the catch blocks report as a connection problem.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly StackPanel _list;
    private readonly TextBlock _msg;
    private List<(int id, string name)> _cats = new();
    private List<Dish> _dishes = new();
    private bool _busy;
    /// <summary>
    /// Category filter chosen by the chips: null means ALL, and -1 means the synthetic "Other"
    /// group.
    /// </summary>
    private int? _only;
    /// <summary>
    /// Reads settings again each time it is used, which is once per dish row in Render.
    /// </summary>
    private string Cur => App.Db.GetSettings().Currency;

    public MenuOnOffWindow()
    {
        // No back-arrow strip: one big CLOSE button fixed at the top-right,
        // in view regardless of scroll.
        _list = new StackPanel { Margin = new Thickness(20, 8, 20, 20) };
        // _msg sits outside _list, so the last toggle result survives the list clears done by
        // Render and Note.
        _msg = Ui.Text("", 15, true, "#4CAF50", new Thickness(20, 10, 20, 0));

        Title = "Menu on / off";
        WindowState = WindowState.Maximized;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Background = Ui.Hex("#1D1D21");
        try { Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/app.ico")); } catch { }

        var root = new DockPanel();

        var top = new DockPanel { Background = Ui.Hex("#26262B"), Height = 62, LastChildFill = false };
        var title = Ui.Text("MENU ON / OFF", 20, true, "#FFFFFF", new Thickness(16, 0, 0, 0));
        title.FontWeight = System.Windows.FontWeights.Black;
        title.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(title, Dock.Left);
        // CLOSE pinned top-right: fixed position, always visible.
        var close = Ui.Button("CLOSE", "#37474F", Close, 38);
        close.Margin = new Thickness(0, 0, 16, 0);
        // Right-docked children stack leftward in the order they are added, so CLOSE, added first,
        // ends up at the far right with REFRESH beside it.
        var reload = Ui.Button("REFRESH", "#2196F3", async () => await LoadAsync(), 38);
        reload.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(reload, Dock.Right);
        top.Children.Add(title);
        top.Children.Add(close);
        top.Children.Add(reload);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        var note = Ui.Text("Turn a dish off when it's sold out — it disappears from your website and ordering apps until you turn it back on.",
                           14, false, "#B0BEC5", new Thickness(20, 14, 20, 0));
        note.TextWrapping = TextWrapping.Wrap;
        DockPanel.SetDock(note, Dock.Top);
        root.Children.Add(note);
        _msg.TextWrapping = TextWrapping.Wrap;
        DockPanel.SetDock(_msg, Dock.Top);
        root.Children.Add(_msg);

        // Added last and not docked, so with the DockPanel default it fills the space below the
        // header, note and message.
        root.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Builds a new message for every call because a request message cannot be sent twice; the
    /// token is read when the request is built.
    /// </summary>
    private static HttpRequestMessage Req(HttpMethod m, string url, object? body = null)
    {
        var req = new HttpRequestMessage(m, url);
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", RestaurantLink.PosToken);
        if (body != null) req.Content = JsonContent.Create(body);
        return req;
    }

    /// <summary>
    /// Replaces everything in the list, chips included, with a single status line.
    /// </summary>
    private void Note(string t, string color = "#FF9800")
    { _list.Children.Clear(); _list.Children.Add(Ui.Text(t, 15, false, color, new Thickness(0, 16, 0, 0))); }

    private async Task LoadAsync()
    {
        var url = RestaurantLink.Url("api/merchant/pos_menu_sync.php");
        if (url == null || RestaurantLink.PosToken.Length == 0)
        { Note("This till isn't linked to a restaurant website yet."); return; }
        Note("Loading the online menu…", "#607D8B");
        try
        {
            var resp = await Http.SendAsync(Req(HttpMethod.Get, url));
            // Returns before _cats and _dishes are reassigned, so they keep the last good data,
            // but the screen shows only the note.
            if (!resp.IsSuccessStatusCode) { Note("Couldn't load the online menu — check the internet and tap REFRESH."); return; }
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var r = doc.RootElement;
            // If categories are missing, _cats is empty and every dish falls into the "Other"
            // group.
            _cats = r.TryGetProperty("categories", out var cs)
                ? cs.EnumerateArray().OrderBy(c => Int(c, "sort_order"))
                    .Select(c => (Int(c, "id"), Str(c, "name"))).ToList()
                : new();
            _dishes = r.TryGetProperty("items", out var its)
                ? its.EnumerateArray().Select(i => new Dish(
                    Int(i, "id"), Str(i, "name"),
                    i.TryGetProperty("price", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDecimal() : 0m,
                    Int(i, "category_id"), Bool(i, "available", true),
                    Bool(i, "track_stock", false), Int(i, "stock_qty"))).ToList()
                : new();
            Render();
        }
        catch { Note("Couldn't load the online menu — check the internet and tap REFRESH."); }
    }

    /// <summary>
    /// Missing or non-numeric values give 0; a fractional or out-of-range number makes GetInt32
    /// throw, and LoadAsync's catch handles it.
    /// </summary>
    private static int Int(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
    /// <summary>
    /// Only JSON true or false count; a missing key, a string, or a number such as 1 falls back to
    /// the default d.
    /// </summary>
    private static bool Bool(JsonElement e, string k, bool d) => !e.TryGetProperty(k, out var v) ? d
        : v.ValueKind == JsonValueKind.True ? true : v.ValueKind == JsonValueKind.False ? false : d;
    private static string Str(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    private void Render()
    {
        _list.Children.Clear();
        var known = _cats.Select(c => c.id).ToHashSet();
        // Keeps only categories that have dishes and adds "Other" (id -1) for dishes whose
        // category_id is not a known id. For example, with categories 1 and 2 and dishes in 1 and
        // 7, the chips are ALL, category 1 and OTHER.
        var cats = _cats.Append((-1, "Other")).Where(c => _dishes.Any(d => c.Item1 == -1 ? !known.Contains(d.CategoryId) : d.CategoryId == c.Item1)).ToList();
        var chips = new WrapPanel { Margin = new Thickness(0, 10, 0, 4) };
        void AddChip(string t, bool sel, Action a)
        { var b = Ui.Button(t, sel ? "#2196F3" : "#37474F", a, 40); b.Margin = new Thickness(0, 0, 8, 8); chips.Children.Add(b); }
        // Each chip sets _only and calls Render again; the selected chip is drawn blue.
        AddChip("ALL", _only == null, () => { _only = null; Render(); });
        foreach (var (cid, cname) in cats)
        {
            var c0 = cid;
            AddChip(cname.ToUpperInvariant(), _only == c0, () => { _only = c0; Render(); });
        }
        _list.Children.Add(chips);
        foreach (var (cid, cname) in cats.Where(c => _only == null || c.Item1 == _only))
        {
            var dishes = _dishes.Where(d => cid == -1 ? !known.Contains(d.CategoryId) : d.CategoryId == cid).ToList();
            if (dishes.Count == 0) continue;
            _list.Children.Add(Ui.Text(cname, 15, true, "#B0BEC5", new Thickness(0, 16, 0, 6)));
            foreach (var d in dishes)
            {
                var dish = d;
                var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4), LastChildFill = true };
                var btn = Ui.Button(dish.Available ? "ON" : "OFF",
                                    dish.Available ? "#2E7D32" : "#455A64",
                                    async () => await ToggleAsync(dish), 46, 110, 16);
                DockPanel.SetDock(btn, Dock.Right);
                row.Children.Add(btn);
                // A price of 4.5 with currency "£" shows as "Soup  ·  £4.50".
                var label = Ui.Text($"{dish.Name}  ·  {Cur}{dish.Price:0.00}", 17, false,
                                    dish.Available ? "#FFFFFF" : "#90A4AE");
                label.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(label);
                _list.Children.Add(row);
            }
        }
    }

    private async Task ToggleAsync(Dish d)
    {
        // Taps made while a toggle is in flight are dropped, not queued; the buttons stay enabled.
        if (_busy) return;
        var url = RestaurantLink.Url("api/merchant/pos_item_update.php");
        if (url == null) return;
        _busy = true;
        // The target state is taken from the dish captured when its row was rendered.
        var on = !d.Available;
        try
        {
            var resp = await Http.SendAsync(Req(HttpMethod.Post, url,
                new { item_id = d.Id, available = on, track_stock = d.TrackStock, stock_qty = d.StockQty }));
            if (resp.IsSuccessStatusCode)
            {
                // Dish is immutable, so the matching id is swapped for a copy and the list is
                // rebuilt; Render keeps the current _only filter.
                _dishes = _dishes.Select(x => x.Id != d.Id ? x : x with { Available = on }).ToList();
                _msg.Foreground = Ui.Hex("#4CAF50");
                _msg.Text = d.Name + ": " + (on ? "ON — back on the website" : "OFF — not on the website");
                Render();
            }
            else { _msg.Foreground = Ui.Hex("#FF9800"); _msg.Text = "Couldn't change " + d.Name + " — try again."; }
        }
        catch { _msg.Foreground = Ui.Hex("#FF9800"); _msg.Text = "Couldn't change " + d.Name + " — check the internet and try again."; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Positional record; ToggleAsync relies on its with-expression to flip Available.
    /// </summary>
    private sealed record Dish(int Id, string Name, decimal Price, int CategoryId, bool Available, bool TrackStock, int StockQty);
}
