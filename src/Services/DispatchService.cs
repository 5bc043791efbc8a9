using System.Text.Json;
using TouchPOS.Models;
using static TouchPOS.Services.RestHttp;
using static TouchPOS.Services.RestJson;

namespace TouchPOS.Services;

/// <summary>
/// POS ↔ merchant dispatch endpoint: driver roster + delivery overview
/// (active/pool/delivered), assign/unassign/delivered, and a per-order POS
/// status map.
/// </summary>
public static class DispatchService
{
    /// <summary>Fires on the UI thread after a background pass that changed stored order data.</summary>
    public static event Action? Synced;

    /// <summary>
    /// Pull the driver roster, the active deliveries, the unassigned pool, the
    /// delivered list and the per-order POS status, optionally for a given date.
    /// </summary>
    public static async Task<DispatchOverview?> FetchOverviewAsync(string? date = null)
    {
        var baseUrl = Base; var token = RestaurantLink.PosToken;
        // With no link URL or no token, null is returned and no request is made.
        if (baseUrl == null || token.Length == 0) return null;
        var (ok, root) = await GetAsync(baseUrl + "?action=overview" + (date != null ? "&date=" + date : ""), token);
        using (root)
        {
            // A failed request, a missing body or success=false all give null, and callers treat
            // that as "no data".
            if (!ok || root == null || !B(root.RootElement, "success")) return null;
            var d = root.RootElement;

            // Drivers without a valid id or without a name are dropped.
            var drivers = Arr(d, "drivers").Where(x => I(x, "id", -1) >= 0 && S(x, "name").Length > 0)
                .Select(x => new Driver { Id = I(x, "id"), Name = S(x, "name"), Phone = S(x, "phone") }).ToList();
            var active = Arr(d, "active").Select(a => ParseDelivery(a)).Where(x => x != null).Select(x => x!).ToList();
            var pool = Arr(d, "pool").Where(p => I(p, "id", -1) >= 0)
                .Select(p => new PoolDelivery(I(p, "id"), S(p, "order_number"), S(p, "customer_name"),
                    S(p, "delivery_address"), D(p, "total"), S(p, "payment_method"))).ToList();
            var delivered = Arr(d, "delivered").Select(a =>
            {
                var at = S(a, "completed_at");
                // Takes the time of day from a "yyyy-MM-dd HH:mm:ss" stamp, so "2024-05-01
                // 18:42:10" becomes "18:42". A stamp shorter than 16 characters is kept as it
                // stands.
                return ParseDelivery(a, at.Length >= 16 ? at.Substring(11, 5) : at);
            }).Where(x => x != null).Select(x => x!).ToList();
            var pos = new PosStatusMap();
            foreach (var p in Arr(d, "pos"))
            {
                if (int.TryParse(S(p, "pos_order_id"), out var pid))
                {
                    // A missing driver_id becomes null rather than -1.
                    var drv = I(p, "driver_id", -1);
                    pos.Add(pid, S(p, "created_at"), new PosOrderStatus(drv < 0 ? null : drv,
                        S(p, "driver_name"), S(p, "payment_method"), D(p, "amount_paid"), S(p, "delivered_at").Length > 0));
                }
            }
            return new DispatchOverview(drivers, active, pool, delivered, pos);
        }
    }

    public static Task<bool> AssignAsync(int orderId, int driverId) => SendAsync(new { action = "assign", order_id = orderId, driver_id = driverId });
    public static Task<bool> UnassignAsync(int orderId) => SendAsync(new { action = "unassign", order_id = orderId });
    public static Task<bool> MarkDeliveredAsync(int doId) => SendAsync(new { action = "delivered", do_id = doId });

    /// <summary>Pull the dispatch status for the given date and apply it to the
    /// stored orders of that date: driver assignment back-fill, payment method
    /// changes, and the amount paid of delivered orders.
    /// </summary>
    public static async Task<DispatchOverview?> SyncDeliveryStatusAsync(DateTime date)
    {
        var ov = await FetchOverviewAsync(date.ToString("yyyy-MM-dd"));
        if (ov == null) return null;
        var changed = false;
        foreach (var orderId in App.Db.GetOrderIdsByDate(date, false))
        {
            var order = App.Db.GetFullOrder(orderId);
            if (order == null) continue;
            var st = ov.PosStatus.Status(order.Id, order.CreatedAt);
            if (st == null) continue;
            // The driver is only back-filled when the till has none. A driver already set locally
            // is never overwritten by the feed.
            if (string.IsNullOrEmpty(order.DriverName) && st.DriverName.Length > 0 && st.DriverId != null)
            {
                App.Db.UpdateOrderDriver(order.Id, st.DriverId, st.DriverName);
                changed = true;
            }
            // Only "cash" and "card" are mapped. Any other or empty value leaves the stored method
            // untouched.
            PaymentMethod? method = st.PaymentMethod switch { "cash" => PaymentMethod.Cash, "card" => PaymentMethod.Card, _ => null };
            if (method != null && method != order.PaymentMethod)
            {
                App.Db.UpdateOrderPaymentMethod(order.Id, (PaymentMethod)method);
                changed = true;
            }
            // The amount paid is copied only once the order is delivered and the amount is
            // positive, so a zero from the feed cannot wipe a stored amount.
            if (st.IsDelivered && st.AmountPaid > 0 && st.AmountPaid != order.AmountPaid)
            {
                App.Db.UpdateOrderAmountPaid(order.Id, st.AmountPaid);
                changed = true;
            }
        }
        if (changed)
        {
            // Stored data changes on the timer thread, and listeners expect the UI thread. Without
            // a running WPF application the event is not raised.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => Synced?.Invoke()));
        }
        return ov;
    }

    private static Timer? _auto;

    /// <summary>Background reconcile loop (every 3 min, first after 10 s) while
    /// the POS process runs and the restaurant is linked. Safe to call repeatedly.
    /// </summary>
    public static void StartAutoSync()
    {
        // A second call would start a second timer and run each sync twice.
        if (_auto != null) return;
        _auto = new Timer(async _ =>
        {
            try
            {
                if (!RestaurantLink.IsLinked) return;
                // Yesterday is synced too, so orders from before midnight still pick up late
                // deliveries and payments.
                await SyncDeliveryStatusAsync(DateTime.Today);
                await SyncDeliveryStatusAsync(DateTime.Today.AddDays(-1));
                // Refresh the merchant's live web-zone config.
                await WebZoneService.RefreshAsync(false);
            }
            catch { /* best effort */ }
        }, null, TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(3));
    }

    private static string? Base => RestaurantLink.Url("api/merchant/dispatch.php");

    private static async Task<bool> SendAsync(object payload)
    {
        var baseUrl = Base; var token = RestaurantLink.PosToken;
        if (baseUrl == null || token.Length == 0) return false;
        var (_, root) = await PostAsync(baseUrl, token, payload);
        // The response is disposed on every path. Only an explicit success=true counts as success.
        using (root) return root != null && B(root.RootElement, "success");
    }

    /// <summary>One active/delivered row decoded from the dispatch feed.</summary>
    internal static ActiveDelivery? ParseDelivery(JsonElement a, string completedAt = "")
    {
        var id = I(a, "do_id", -1); var driverId = I(a, "driver_id", -1); var orderId = I(a, "order_id", -1);
        // Rows missing any of the delivery, driver or order ids give null and are filtered out by
        // callers.
        if (id < 0 || driverId < 0 || orderId < 0) return null;
        return new ActiveDelivery(id, driverId, orderId, S(a, "driver_name"), S(a, "order_number"),
            S(a, "customer_name"), S(a, "delivery_address"), D(a, "total"), S(a, "payment_method"), completedAt);
    }
}

public record PosOrderStatus(int? DriverId, string DriverName, string PaymentMethod, decimal AmountPaid, bool IsDelivered);

/// <summary>
/// Looks up the dispatch status of a stored order. Exact (id,created) is
/// preferred; otherwise fall back to id alone.
/// </summary>
public class PosStatusMap
{
    private readonly Dictionary<string, PosOrderStatus> _exact = new();
    private readonly Dictionary<int, PosOrderStatus> _byId = new();

    /// <param name="createdAt">Empty string when unknown.</param>
    public void Add(int id, string createdAt, PosOrderStatus st)
    {
        // A status sent without created_at can only be matched by id. With a stamp it is keyed as
        // "id|created", and a later duplicate for the same key replaces the earlier one.
        if (createdAt.Length == 0) _byId[id] = st;
        else _exact[id + "|" + createdAt] = st;
    }

    /// <summary>
    /// The lookup key must use the same "yyyy-MM-dd HH:mm:ss" format that DriverPOSService sends as
    /// created_at, or exact matches never hit.
    /// </summary>
    public PosOrderStatus? Status(int id, DateTime createdAt)
        => _exact.TryGetValue(id + "|" + createdAt.ToString("yyyy-MM-dd HH:mm:ss"), out var exact)
            ? exact : _byId.TryGetValue(id, out var byId) ? byId : null;
}

/// <summary>Raw decoded dispatch tab (driver roster + active/pool/delivered + POS sidecars).</summary>
public record DispatchOverview(List<Driver> Drivers, List<ActiveDelivery> Active, List<PoolDelivery> Pool,
    List<ActiveDelivery> Delivered, PosStatusMap PosStatus);
