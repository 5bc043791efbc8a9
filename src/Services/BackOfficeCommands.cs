using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace TouchPOS.Services;

/// <summary>
/// Polls the online back office for queued commands and order changes. A "z_report" command
/// is acknowledged and then closes the day without the cashier doing anything.
/// </summary>
public static class BackOfficeCommands
{
    private const string CommandsUrl = "https://backoffice.example/api/merchant/pos_commands.php";
    private const string ChangesUrl = "https://backoffice.example/api/merchant/pos_order_changes.php";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static System.Threading.Timer? _timer;
    /// <summary>
    /// Set to 1 while a poll runs; swapped atomically so timer ticks cannot overlap.
    /// </summary>
    private static int _running;

    public static void Start()
    {
        // First check after 5 s, then every 30 s.
        _timer ??= new System.Threading.Timer(
            _ => _ = PollAsync(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30));
    }

    private static async Task PollAsync()
    {
        // A tick that finds a poll still running is dropped rather than queued.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;  // don't overlap if a request is slow
        try
        {
            string key = LicenseService.Instance.ValidKey;
            // Without a licence key nothing is polled.
            if (key.Length == 0) return;
            // Order changes are applied before a close-day command runs, so a same-tick Z report
            // includes them.
            await OrderChangesAsync(key);
            await CommandsAsync(key);
        }
        catch { /* offline etc. — the next tick retries */ }
        finally { Interlocked.Exchange(ref _running, 0); }
    }

    private static async Task<JsonDocument?> GetAsync(string url, string key)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        using var resp = await Http.SendAsync(req);
        // A non-success status is treated like being offline: the caller gives up until the next
        // tick.
        if (!resp.IsSuccessStatusCode) return null;
        return JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
    }

    private static async Task CommandsAsync(string key)
    {
        using var doc = await GetAsync(CommandsUrl, key);
        if (doc == null || !doc.RootElement.TryGetProperty("commands", out var commands)
            || commands.ValueKind != JsonValueKind.Array) return;

        foreach (var cmd in commands.EnumerateArray())
        {
            if (!cmd.TryGetProperty("type", out var type) || type.GetString() != "z_report") continue;
            // A command without an id is acknowledged as id 0.
            int id = cmd.TryGetProperty("id", out var idEl) ? idEl.GetInt32() : 0;
            // Ack first, so the command is not run again even if closing the day fails.
            using var ack = new HttpRequestMessage(HttpMethod.Post, CommandsUrl)
            {
                Content = JsonContent.Create(new { id })
            };
            ack.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            using var done = await Http.SendAsync(ack);
            // If the acknowledgement fails, the day is not closed, and the remaining commands wait
            // too.
            if (!done.IsSuccessStatusCode) return;  // POS couldn't report back; retry next tick
            bool printed = await DayClose.CloseDayAsync(openDrawer: false);
            App.Notify($"Day closed from the back office — Z report {(printed ? "printed" : "not printed (check the printer)")}");
        }
    }

    // Pulls order edits and deletions made in the back office, page by page from the stored
    // cursor, and applies them to the matching till orders.
    private static async Task OrderChangesAsync(string key)
    {
        bool any = false;
        for (int page = 0; page < 10; page++)
        {
            // Reread on every page because each page advances the stored cursor; with no cursor
            // stored, it starts from "0".
            string cursor = App.Db.GetSyncValue("OrderChanges.Cursor") is { Length: > 0 } c ? c : "0";
            using var doc = await GetAsync(ChangesUrl + "?since=" + Uri.EscapeDataString(cursor), key);
            if (doc == null) return;  // offline — retry on the next tick; the cursor hasn't moved
            var root = doc.RootElement;
            if (root.TryGetProperty("changes", out var changes) && changes.ValueKind == JsonValueKind.Array)
            {
                foreach (var ch in changes.EnumerateArray())
                {
                    // Changes are matched by till order id and order time; a change for an order
                    // missing here is skipped.
                    int? orderId = App.Db.FindTillOrder(TextOf("pos_order_id", ch), TextOf("ordered_at", ch));
                    if (orderId == null) continue;  // this till never had it
                    switch (TextOf("action", ch))
                    {
                        case "delete":
                            App.Db.DeleteOrder(orderId.Value);
                            any = true;
                            break;
                        case "edit":
                            var items = ch.TryGetProperty("items", out var it) && it.ValueKind == JsonValueKind.Array
                                ? it.EnumerateArray().Select(x => x.Clone()).ToList()
                                : [];
                            App.Db.ApplyBackOfficeEdit(orderId.Value, items, DecimalOf("delivery_charge", ch),
                                DecimalOf("total", ch), TextOf("payment_method", ch));
                            any = true;
                            break;
                    }
                }
            }
            // The cursor is saved only after the whole page is applied, so a failure part-way
            // makes the page come again.
            if (root.TryGetProperty("cursor", out var cur)) App.Db.SetSyncValue("OrderChanges.Cursor", cur.ToString());
            // At most ten pages per tick; anything beyond that is picked up on the next poll.
            if (!root.TryGetProperty("more", out var more) || more.ValueKind != JsonValueKind.True)
            {
                if (any) App.Notify("Orders updated from the back office");
                break;
            }
        }
    }

    private static string TextOf(string k, JsonElement e) =>
        e.TryGetProperty(k, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString()) : "";

    private static decimal DecimalOf(string k, JsonElement e) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal()
        : decimal.TryParse(TextOf(k, e), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0;
}
