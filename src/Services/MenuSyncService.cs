/*
 * Keeps this till's menu and the Back Office catalog in step through one endpoint. A GET fetches
 * the server menu, and a POST uploads the local snapshot; both send the licence key as a bearer
 * token. Start records an edit stamp on each local edit and schedules a pass two seconds later. It
 * also runs a pass every 30 seconds after a 3-second delay. Each pass compares the stored licence,
 * version, sync stamp and edit stamp to decide whether to apply the server menu, upload local
 * changes, or both, and raises MenuChanged when the local menu changed.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using TouchPOS.Data;

namespace TouchPOS.Services;

/// <summary>
/// Bi-directional sync between this till's menu and the Back Office catalog: a 30s
/// poll plus a sync ~2s after a local edit. The local edit stamp decides which side
/// wins when both sides changed.
/// </summary>
public static class MenuSyncService
{
    private const string Endpoint = "https://pos-backoffice.example/api/merchant/pos_menu_sync.php?source=backoffice";

    /// <summary>
    /// A request that runs past 20 seconds throws, and SyncAsync's catch turns that into a failed
    /// pass.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static System.Threading.Timer? _loop;
    private static System.Threading.Timer? _debounce;
    /// <summary>
    /// Holds 1 while a pass runs and 0 otherwise; it is flipped only with Interlocked.Exchange, so
    /// only one pass holds it at a time.
    /// </summary>
    private static int _running;
    /// <summary>
    /// Set by a call that found a pass running; the running pass clears it in its finally block and
    /// starts one more pass, so a request made mid-pass is not dropped.
    /// </summary>
    private static bool _runAgain;

    public static event Action? MenuChanged;

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// A missing or unparsable stored value reads as 0, which SyncAsync treats as never edited or
    /// never synced.
    /// </summary>
    private static long Get(string k) => long.TryParse(App.Db.GetSyncValue(k), out var v) ? v : 0;

    public static void Start()
    {
        Database.MenuEditedLocally += () =>
        {
            App.Db.SetSyncValue("MenuSync.EditedAt", Now.ToString());
            _debounce?.Dispose();
            // Each edit disposes the pending one-shot timer and starts a new one, so a burst of
            // edits leads to a single pass 2 seconds after the last edit.
            _debounce = new System.Threading.Timer(_ => _ = SyncAsync(), null, TimeSpan.FromSeconds(2), System.Threading.Timeout.InfiniteTimeSpan);
        };
        // The ??= keeps a single polling timer even if Start is called again.
        _loop ??= new System.Threading.Timer(_ => _ = SyncAsync(), null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(30));
    }

    /// <summary>Clears the stored menu version so the next pass re-applies the server menu.</summary>
    public static void ForgetVersion() => App.Db.SetSyncValue("MenuSync.Version", "");

    /// <summary>"Sync now" button — a manual pass, surfacing reachability.</summary>
    public static async Task<string> SyncNowAsync()
    {
        if (LicenseService.Instance.ValidKey.Length == 0) return "Activate your TouchPOS licence to sync the menu.";
        return await SyncAsync() ? "Menu synced with your TouchPOS Back Office." : "Couldn't reach the Back Office — it will try again by itself.";
    }

    private static async Task<bool> SyncAsync()
    {
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            _runAgain = true;
            // A pass that ended between the exchange and the flag missed it, so the guard is
            // tried once more; if it is free now, this call runs the pass itself.
            if (Interlocked.Exchange(ref _running, 1) == 1) return true;
        }
        try
        {
            var key = LicenseService.Instance.ValidKey;
            if (key.Length == 0) return false;
            var startedAt = Now;

            var server = await FetchAsync(key);
            if (server is null) return false;
            var db = App.Db;

            var syncedAt = Get("MenuSync.SyncedAt");
            var edited = Get("MenuSync.EditedAt");
            var changed = false;
            var pending = false;

            // A stored licence that differs from the current key, including none stored yet, sends
            // the menu down the adopt path.
            if (db.GetSyncValue("MenuSync.Licence") != key)
            {
                // a different licence = a different owner's menu: adopt by name
                db.AdoptServerMenuByName(server);
                db.ApplyServerMenu(server);
                changed = true;
                pending = db.HasUnsyncedMenuEntries();
            }
            else
            {
                // Example: with syncedAt 1000, an edit at 990 gives true and the server wins,
                // while an edit at 1000 or 1005 gives false and local changes are uploaded.
                var serverNewer = edited <= 0 || edited < syncedAt;
                if (server.Version != db.GetSyncValue("MenuSync.Version"))
                {
                    // When local edits are newer, the last sync stamp is passed instead of null.
                    db.ApplyServerMenu(server, serverNewer ? null : syncedAt);
                    changed = true;
                }
                // An upload is needed when local edits are newer or unsynced entries remain, even
                // if the server version matched.
                pending = !serverNewer || db.HasUnsyncedMenuEntries();
            }

            if (pending)
            {
                var result = await UploadAsync(key, db.MenuSnapshotBody());
                // A failed upload leaves the version, licence and sync stamp unchanged, so the
                // next pass re-evaluates from the same state.
                if (result is null)
                {
                    if (changed) MenuChanged?.Invoke();
                    return false;
                }
                db.ApplyMenuOnlineIds(result.Value.idMaps);
                // Stores the version returned by the upload rather than the fetched one, so the
                // next pass does not re-apply the menu it just sent.
                db.SetSyncValue("MenuSync.Version", result.Value.version);
                changed = true;
            }
            else db.SetSyncValue("MenuSync.Version", server.Version);

            db.SetSyncValue("MenuSync.Licence", key);
            // startedAt is taken before the fetch, so an edit made during this pass gets EditedAt
            // no lower than SyncedAt and is uploaded on the next pass.
            db.SetSyncValue("MenuSync.SyncedAt", startedAt.ToString());
            if (changed) MenuChanged?.Invoke();
            return true;
        }
        catch { return false; }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
            if (_runAgain) { _runAgain = false; _ = SyncAsync(); }
        }
    }

    private static async Task<ServerMenu?> FetchAsync(string key)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, Endpoint);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        var resp = await Http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        var r = doc.RootElement;
        // A response without a version yields null, which fails the pass.
        if (!r.TryGetProperty("version", out var v)) return null;
        var menu = new ServerMenu { Version = v.GetString() ?? "" };
        // GetProperty throws when categories, items or option_sets is missing, which fails the
        // whole pass.
        foreach (var c in r.GetProperty("categories").EnumerateArray())
            menu.Categories.Add(new(Int(c, "id"), Str(c, "name", ""), Str(c, "color", "#2196F3"), Int(c, "sort_order")));
        foreach (var i in r.GetProperty("items").EnumerateArray())
            menu.Items.Add(new(Int(i, "id"), Str(i, "name", ""), Dec(i, "price"), Int(i, "category_id"),
                Str(i, "color", "#4CAF50"), !(i.TryGetProperty("available", out var a) && a.ValueKind == JsonValueKind.False), Int(i, "sort_order")));
        foreach (var o in r.GetProperty("option_sets").EnumerateArray())
        {
            var choices = o.TryGetProperty("items", out var arr)
                ? arr.EnumerateArray().Select(x => new ServerMenu.Choice(Str(x, "name", ""), Dec(x, "extra_charge"))).ToList()
                : new List<ServerMenu.Choice>();
            var ids = o.TryGetProperty("menu_item_ids", out var mids)
                ? mids.EnumerateArray().Select(x => x.GetInt32()).ToList()
                : new List<int>();
            menu.Sets.Add(new(Int(o, "id"), Str(o, "name", ""), Str(o, "color", "#2A2A4A"), choices, ids));
        }
        return menu;
    }

    private static async Task<(Dictionary<string, Dictionary<string, int>> idMaps, string version)?> UploadAsync(
        string key, Dictionary<string, object?> body)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json"),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        var resp = await Http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        var r = doc.RootElement;
        // Only a literal JSON true under success counts as a successful upload.
        if (!r.TryGetProperty("success", out var ok) || ok.ValueKind != JsonValueKind.True) return null;
        var maps = new Dictionary<string, Dictionary<string, int>>();
        if (r.TryGetProperty("ids", out var ids) && ids.ValueKind == JsonValueKind.Object)
            foreach (var kind in ids.EnumerateObject())
            {
                var m = new Dictionary<string, int>();
                if (kind.Value.ValueKind == JsonValueKind.Object)
                    foreach (var pair in kind.Value.EnumerateObject()) m[pair.Name] = pair.Value.GetInt32();
                maps[kind.Name] = m;
            }
        return (maps, r.GetProperty("version").GetString() ?? "");
    }

    internal static string Str(JsonElement e, string n, string d) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? d : d;

    /// <summary>
    /// Returns 0 when the field is absent or not a number; a fractional or out-of-range number
    /// makes GetInt32 throw.
    /// </summary>
    internal static int Int(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    internal static decimal Dec(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : 0m;
}
