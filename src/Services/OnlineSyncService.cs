using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using TouchPOS.Models;

namespace TouchPOS.Services;

public record OnlineItem(int Id, string Name, decimal Price, int CategoryId, string Color, bool Available);
public record OnlineOptionSetItem(string Name, decimal ExtraCharge);
public record OnlineOptionSet(int Id, string Name, List<OnlineOptionSetItem> Items, List<int> MenuItemIds);

/// <summary>
/// Pushes completed POS orders back to the cloud back-office so the Orders page can
/// show them, live and generally. Fire-and-forget: a failed push is never allowed to
/// disturb a sale, the order is already saved locally.
/// </summary>
public static class OnlineSyncService
{
    /// <summary>
    /// A request that exceeds 15 seconds throws, and every caller treats that as a failed send.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    // Orders push to every linked back office. The licensed one always
    // takes them; the restaurant back office takes them in addition when linked.
    private const string BackOfficeOrders = "https://backoffice.example/api/merchant/pos_sync.php";
    private const string BackOfficeZReport = "https://backoffice.example/api/merchant/pos_z_report.php";

    // Orders whose first push failed (e.g. the venue was offline) are retried on a
    // timer until they go through — a QR order must not stay stranded in AcceptedPOS.
    private static Timer? _retryTimer;
    private static int _retryRunning;

    // Deletes that could not be delivered are kept in settings and re-sent on every tick.
    private const string PendingDeletesKey = "SyncService.PendingDeletes";
    private static readonly object DeletesLock = new();

    public static void StartRetryTimer()
    {
        // The first run starts immediately (TimeSpan.Zero), then every 30 seconds. The lambda's
        // exceptions cannot escape because RetryPendingAsync catches everything itself.
        _retryTimer ??= new Timer(async _ => await RetryPendingAsync(),
            null, TimeSpan.Zero, TimeSpan.FromSeconds(30));
    }

    private static async Task RetryPendingAsync()
    {
        // Every tick and every DeleteOrder or OrderEdited call lands here. A caller that finds a
        // pass already running returns at once rather than queueing, so work it added waits for
        // the next 30-second tick.
        if (Interlocked.Exchange(ref _retryRunning, 1) == 1) return;
        try
        {
            // Licensed back office — the primary; gates on the POS licence.
            string licenceKey = LicenseService.Instance.ValidKey;
            // An empty key means no valid licence, so neither orders nor tombstones are sent to
            // the licensed back office.
            if (licenceKey.Length > 0)
            {
                foreach (Order order in App.Db.GetPendingSyncOrders())
                {
                    if (await SendOrderAsync(order, BackOfficeOrders, licenceKey, backOfficeOnly: true))
                        App.Db.MarkOrderSynced(order.Id);
                }
            }

            // Delete tombstones the licensed back office did not take.
            if (licenceKey.Length > 0)
            {
                List<Dictionary<string, string>> pending = PendingDeletes();
                if (pending.Count > 0)
                {
                    var left = new List<Dictionary<string, string>>();
                    foreach (var d in pending)
                    {
                        try
                        {
                            var resp = await PostAsync(BackOfficeOrders, licenceKey,
                                new { action = "delete", pos_order_id = d["pos_order_id"], created_at = d["created_at"] });
                            // A non-2xx reply keeps the tombstone, the same as a thrown error, so
                            // it is re-sent on the next tick.
                            if (!resp.IsSuccessStatusCode) left.Add(d);
                        }
                        catch { left.Add(d); }
                    }
                    // Only this block runs under the lock. DeleteOrder may append tombstones while
                    // the loop above is awaiting the network, so the stored list is re-read before
                    // it is written back.
                    lock (DeletesLock)
                    {
                        var current = PendingDeletes();
                        // New tombstones are only ever appended, so anything past the snapshot's
                        // length arrived during this pass. For example, a snapshot of 3 with 2
                        // failed, and 1 added meanwhile, leaves 4 stored; skipping 3 keeps the new
                        // one and 3 are saved.
                        left.AddRange(current.Skip(pending.Count));
                        App.Db.SetSyncValue(PendingDeletesKey, System.Text.Json.JsonSerializer.Serialize(left));
                    }
                }
            }

            // Restaurant back office — only when the venue is linked to one.
            if (RestaurantLink.IsLinked)
            {
                // A null URL skips restaurant orders for this tick. They stay pending.
                string? restOrders = RestaurantLink.Url("api/merchant/pos_sync.php");
                if (restOrders != null)
                {
                    foreach (Order order in App.Db.GetPendingRestaurantSyncOrders())
                    {
                        if (await SendOrderAsync(order, restOrders, RestaurantLink.PosToken, backOfficeOnly: false))
                            App.Db.MarkOrderRestaurantSynced(order.Id);
                    }
                }
            }
        }
        catch { /* retried on the next tick */ }
        finally { Interlocked.Exchange(ref _retryRunning, 0); }
    }

    /// <summary>
    /// Pushes a finished order — once to the licensed back office and, when the venue
    /// is linked to one, once to the restaurant's. Two independent destinations:
    /// succeeding on one must never mark the order synced at the other.
    /// Online-origin orders skip the restaurant copy, they originated there.
    /// </summary>
    public static async Task PushOrderAsync(Order order)
    {
        string licenceKey = LicenseService.Instance.ValidKey;
        // With no valid licence key, no request is made and the order stays pending for the
        // licensed back office.
        bool licensedOk = licenceKey.Length > 0
            && await SendOrderAsync(order, BackOfficeOrders, licenceKey, backOfficeOnly: true);
        if (licensedOk) App.Db.MarkOrderSynced(order.Id);

        // The licensed push above has already run for online orders. Only the restaurant copy is
        // skipped, and it is marked synced so the retry timer never picks it up.
        if (order.ClerkName == "Online")
        {
            // Originated on the restaurant's own system; mark done, never push back.
            App.Db.MarkOrderRestaurantSynced(order.Id);
            return;
        }

        // Each destination has its own synced flag. A failure here leaves only the restaurant flag
        // unset for the retry timer.
        bool restOk = RestaurantLink.IsLinked
            && RestaurantLink.Url("api/merchant/pos_sync.php") is string url
            && await SendOrderAsync(order, url, RestaurantLink.PosToken, backOfficeOnly: false);
        if (restOk) App.Db.MarkOrderRestaurantSynced(order.Id);
    }

    private static List<Dictionary<string, string>> PendingDeletes()
    {
        try
        {
            // A missing or unparsable stored value yields an empty list rather than an error. That
            // means corrupt settings silently drop queued tombstones.
            return System.Text.Json.JsonSerializer.Deserialize<List<Dictionary<string, string>>>(
                       App.Db.GetSyncValue(PendingDeletesKey)!) ?? new List<Dictionary<string, string>>();
        }
        catch { return new List<Dictionary<string, string>>(); }
    }

    /// <summary>
    /// Tells the back office a completed POS order was deleted, so Orders updates LIVE
    /// instead of waiting for Z — removal by pos_order_id.
    /// The tombstone is kept until a delivery confirms, so an offline POS cannot end up
    /// with Orders still holding the order as a zombie.
    /// </summary>
    public static void DeleteOrder(int posOrderId, DateTime createdAt)
    {
        // The value is written as local wall-clock time with no zone, the same format
        // SendOrderAsync uses for created_at.
        string createdAtText = createdAt.ToString("yyyy-MM-dd HH:mm:ss");
        lock (DeletesLock)
        {
            var pending = PendingDeletes();
            pending.Add(new Dictionary<string, string> { ["pos_order_id"] = posOrderId.ToString(), ["created_at"] = createdAtText });
            App.Db.SetSyncValue(PendingDeletesKey,
                System.Text.Json.JsonSerializer.Serialize(pending));
        }
        // This may return at once if a pass is already running. The tombstone is persisted above,
        // so a later tick still delivers it.
        _ = RetryPendingAsync(); // delivers the tombstone now if online

        if (RestaurantLink.IsLinked
            && RestaurantLink.Url("api/merchant/pos_sync.php") is string url)
        {
            string token = RestaurantLink.PosToken;
            // The restaurant delete is sent once only. Its response is ignored and it is never
            // queued, unlike the licensed tombstone.
            _ = Task.Run(async () =>
            {
                try
                {
                    await PostAsync(url, token, new { action = "delete", pos_order_id = posOrderId.ToString(), created_at = createdAtText });
                }
                catch { }
            });
        }
    }

    /// <summary>
    /// A saved order was edited (resized / items changed) — mark it for resync so the
    /// back office resizes its merchant order too, and retry.
    /// </summary>
    public static void OrderEdited(int orderId)
    {
        // The resync mark is written before the retry starts, so even a skipped retry leaves the
        // order picked up by a later tick.
        App.Db.MarkOrderForResync(orderId);
        _ = RetryPendingAsync();
    }

    // Uploads one order payload to one back office; true only on a 2xx response.
    private static async Task<bool> SendOrderAsync(Order order, string url, string token, bool backOfficeOnly)
    {
        try
        {
            var payload = new Dictionary<string, object?>
            {
                ["source"]          = "pos",
                // Unique end-to-end — the back office dedupes on this too.
                ["pos_order_id"]    = order.Id,
                ["daily_number"]    = order.DailyNumber,
                ["created_at"]      = order.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                ["order_type"]      = order.OrderType switch
                {
                    OrderType.EatIn      => "dine_in",
                    OrderType.Collection => "collection",
                    OrderType.Delivery   => "delivery",
                    _                    => "collection",
                },
                ["table_number"]    = order.TableNumber,
                ["clerk_name"]      = order.ClerkName,
                ["customer_name"]   = order.CustomerName,
                ["customer_phone"]  = order.CustomerPhone,
                ["delivery_address"]= order.DeliveryAddress,
                ["items"]           = order.Items.Select(i => new
                {
                    i.MenuItemId, i.Name, i.Quantity, i.UnitPrice, i.Options, i.LineTotal
                }).ToList(),
                ["subtotal"]        = order.Subtotal,
                ["delivery_charge"] = order.DeliveryCharge,
                ["discount_amount"] = order.DiscountAmount,
                ["tax_amount"]      = order.TaxAmount,
                ["total"]           = order.Total,
                ["payment_method"]  = order.PaymentMethod.ToString().ToLower(),
                ["amount_paid"]     = order.AmountPaid,
                ["change"]          = order.Change,
            };
            // The flag is set only for the licensed back office. The restaurant payload never
            // carries it.
            if (backOfficeOnly) payload["backoffice_only"] = true;

            var resp = await PostAsync(url, token, payload);

            // Only the status is checked; the response body is not read. Any exception, including
            // the 15-second timeout, yields false.
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    private static async Task<HttpResponseMessage> PostAsync(string url, string token, object payload)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(payload),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await _http.SendAsync(req);
    }

    // Fire-and-forget: pushes the cashed-up Z report so Orders shows the day's takings.
    public static async Task PushZReportAsync(
        DateTime date, int orderCount, decimal revenue, decimal vat, decimal net,
        int deliveries, int collections, decimal cashTotal, decimal cardTotal,
        int cashDrawerCount, List<(string at, string reason)> cashDrawerEvents,
        List<(string name, decimal unpaid, decimal unsettled)> driverSummary)
    {
        var payload = new
        {
            source = "pos",
            business_date = date.ToString("yyyy-MM-dd"),
            order_count = orderCount,
            revenue,
            vat,
            net_sales = net,
            deliveries,
            collections,
            eatins = orderCount - deliveries - collections,
            cash_total = cashTotal,
            card_total = cardTotal,
            cash_drawer_count = cashDrawerCount,
            cash_drawer_events = cashDrawerEvents.Select(e => new { at = e.at, reason = e.reason }),
            // Day totals per delivery person — printed on the Z and shown on Orders.
            driver_summary = driverSummary.Select(d =>
                new { name = d.name, unpaid = d.unpaid, unsettled = d.unsettled, total = d.unpaid + d.unsettled }),
        };

        // Every linked back office gets the report, licensed POS too.
        string licenceKey = LicenseService.Instance.ValidKey;
        if (licenceKey.Length > 0)
        {
            // The response status is not checked, so only a thrown error counts as a failure here.
            // The report is not queued for retry.
            try { await PostAsync(BackOfficeZReport, licenceKey, payload); }
            catch { /* next Z carries whatever wasn't delivered */ }
        }

        // This is independent of the licensed send; a failure there does not stop the restaurant
        // copy.
        if (RestaurantLink.IsLinked
            && RestaurantLink.Url("api/merchant/pos_z_report.php") is string url)
        {
            try { await PostAsync(url, RestaurantLink.PosToken, payload); }
            catch { /* next Z carries whatever wasn't delivered */ }
        }
    }
}
