using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using TouchPOS.Models;

namespace TouchPOS.Services;

/// <summary>Takeaway-ordering categories.</summary>
public record OnlineCategory(int Id, string Name, string Color);

/// <summary>
/// Orders from the hosted website. This polls the hosted site, and an accepted order becomes an
/// ordinary order here — one line in the report, one daily number, one set of prints.
/// </summary>
public static class OnlineOrdersService
{
    /// <summary>All online orders.</summary>
    public static List<OnlineOrder> Orders { get; private set; } = new();

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly HashSet<int> Seen = new();     // alerted for already
    private static readonly HashSet<int> Printed = new();  // orders whose kitchen slip has printed
    private static bool _firstPoll = true;                 // the first fetch demands nothing
    private static readonly HashSet<int> Announced = new();// handed to the till for a table, once
    private static System.Threading.Timer? _poll;
    private static int _busy;
    private static int _life;                              // counts Restarts, so a fetch begun before one is dropped

    /// <summary>Online orders waiting for someone to accept or reject.</summary>
    public static int PendingCount => Orders.Count(o => o.IsPending);
    /// <summary>True when this till has been linked to the restaurant's website.</summary>
    public static bool IsLinked => RestaurantLink.Url("") != null && RestaurantLink.OrdersToken.Length > 0;
    /// <summary>Raised on the UI thread whenever the orders list has been refreshed.</summary>
    public static event Action? OrdersChanged;
    /// <summary>A new online order just came in — the screen surfaces itself.</summary>
    public static event Action<OnlineOrder>? NewOrder;
    /// <summary>A just-paid order arrived in the background — the till hands it a table to claim.</summary>
    public static event Action<OnlineOrder>? OrderArrived;

    /// <summary>Everything the online orders of one day took, delivery apart from the other services —
    /// how many orders, what value, and the cash, card and other sides apart. Rejected orders don't
    /// count. Nothing is stored — the figures come from the orders currently held.</summary>
    public static OnlineReportTotals ReportTotals(DateTime date)
    {
        string day = date.ToString("yyyy-MM-dd");
        // The day is matched as a text prefix of the site's created_at. Orders count only if that
        // field starts with the date written as yyyy-MM-dd.
        var live = Orders.Where(o => o.CreatedAt.StartsWith(day) && o.Status != "rejected").ToList();
        var del = live.Where(o => o.Service == "delivery").ToList();
        var oth = live.Where(o => o.Service != "delivery").ToList();
        // These compare RawPayment, which is the site's own lowercased wording, not the cash, card
        // or online value that Parse normalised.
        decimal Cash(List<OnlineOrder> l) => l.Where(o => o.RawPayment == "cash").Sum(o => o.Total);
        decimal Card(List<OnlineOrder> l) => l.Where(IsCard).Sum(o => o.Total);
        // This holds whatever is neither cash nor a known card name, including an empty payment
        // method. Cash, card and other always add up to the service's total.
        decimal Other(List<OnlineOrder> l) => l.Where(o => o.RawPayment != "cash" && !IsCard(o)).Sum(o => o.Total);
        return new OnlineReportTotals(
            del.Count, del.Sum(o => o.Total), Cash(del), Card(del), Other(del),
            oth.Count, oth.Sum(o => o.Total), Cash(oth), Card(oth), Other(oth));
    }

    public static void Start()
    {
        // ??= keeps a single timer no matter how often Start runs. The first fetch comes after 1
        // second, then one every 5 seconds.
        _poll ??= new System.Threading.Timer(_ => _ = FetchAsync(), null,
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5));
    }

    /// <summary>Throw all online-order bookkeeping away. The remembered-as-seen and
    /// remembered-as-printed marks only ever lived in memory, so switching a till to another
    /// site in settings used to inherit the previous site's record: one order number clashed
    /// with a new site's order, the new order was seen as printed already — nothing printed,
    /// nothing beeped, nothing appeared. Switching site therefore starts the orders life over.
    /// Live readers hear about it through OrdersChanged.</summary>
    public static void Restart()
    {
        // The marks are cleared and first-fetch mode is restored in one locked step, so a fetch
        // running at the same moment never sees only half of them cleared.
        lock (Seen) { Seen.Clear(); Printed.Clear(); Announced.Clear(); _firstPoll = true; _life++; }
        Orders = new List<OnlineOrder>();
        Ui(() => OrdersChanged?.Invoke());
        Start();
    }

    /// <summary>
    /// Without a running WPF application there is no dispatcher, and the action is silently
    /// dropped.
    /// </summary>
    private static void Ui(Action a) => Application.Current?.Dispatcher.BeginInvoke(a);

    // ---- the server ------------------------------------------------------

    private static string? Endpoint(bool withLimit)
    {
        string? url = RestaurantLink.Url("api/merchant/orders.php");
        if (url == null || RestaurantLink.OrdersToken.Length == 0) return null;
        // Only the list fetch sends the limit. Status updates post to the bare endpoint.
        return url + (withLimit ? "?limit=100" : "");
    }

    private static HttpRequestMessage Request(HttpMethod method, string url, object? body = null)
    {
        var r = new HttpRequestMessage(method, url);
        r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", RestaurantLink.OrdersToken);
        if (body != null) r.Content = JsonContent.Create(body);
        return r;
    }

    public static async Task FetchAsync()
    {
        // The timer fires every 5 seconds whether or not the last fetch has finished, so a fetch
        // that finds another still running returns at once instead of overlapping it.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            int life = _life;
            string? url = Endpoint(true);
            if (url == null) return;
            var res = await Http.SendAsync(Request(HttpMethod.Get, url));
            if (!res.IsSuccessStatusCode) return;
            string json = await res.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("orders", out var arr)) return;

            // Entries that Parse rejects are skipped, so the rest of the list still loads.
            var fresh = arr.EnumerateArray().Select(Parse).Where(o => o != null).Select(o => o!).ToList();
            // A Restart while the request was out means these are the old site's orders.
            if (life != _life) return;

            // Pending orders not alerted for yet. With auto-accept on they are accepted here
            // instead of waiting for a yes or a no.
            var settings = App.Db.GetSettings();
            List<OnlineOrder> pending;
            // The Seen lock also guards Printed, Announced and _firstPoll, so all four change
            // together when the timer and the UI both touch them.
            lock (Seen) pending = fresh.Where(o => o.IsPending && !Seen.Contains(o.Id)).ToList();
            if (settings.AutoAcceptOnlineOrders && pending.Count > 0)
            {
                // Accept first, then fetch again so the list shows them accepted.
                foreach (var o in pending)
                {
                    // The order is marked as alerted before the accept is sent. If the send fails,
                    // the order is not offered again for auto-accept and stays pending for someone
                    // to handle by hand.
                    lock (Seen) Seen.Add(o.Id);
                    if (await SendStatusAsync(o.Id, "accepted")) await AcceptedHereAsync(o, settings);
                }
                // The recursive call below would see the busy flag still set and return without
                // doing anything. The finally block clears it again afterwards, which does no
                // harm.
                Interlocked.Exchange(ref _busy, 0);   // the nested fetch needs the flag free
                await FetchAsync();
                return;
            }
            // The held list is replaced as a whole on every successful fetch. The report figures
            // therefore only ever cover orders the site still returns.
            Orders = fresh;

            // A new order: beep at the till, and let the till open the screen.
            foreach (var o in pending)
            {
                lock (Seen) Seen.Add(o.Id);
                Ui(() =>
                {
                    System.Media.SystemSounds.Exclamation.Play();
                    NewOrder?.Invoke(o);
                });
            }

            // Anything else that arrives — paid already, so nobody is waiting on a beep — is
            // handed over: the till puts it on a table and the card is done.
            List<OnlineOrder> arrivals;
            bool first;
            lock (Seen)
            {
                first = _firstPoll;
                arrivals = fresh.Where(o => !Announced.Contains(o.Id) && o.Status != "rejected").ToList();
                // Every fetched id is recorded here, including rejected and pending ones. That way
                // each order is handed to OrderArrived at most once for as long as this orders
                // life lasts.
                foreach (var o in fresh) Announced.Add(o.Id);
            }
            // On the first fetch after Start or Restart, everything already on the site is only
            // recorded. Nothing is handed over, so old orders don't all land on tables at startup.
            if (!first && arrivals.Count > 0)
            {
                // If pending orders already beeped on this fetch, the arrival stays silent. Only
                // orders that are past pending earn their own beep.
                bool ring = pending.Count == 0 && arrivals.Any(o => !o.IsPending);
                Ui(() => { if (ring) System.Media.SystemSounds.Exclamation.Play(); foreach (var o in arrivals) OrderArrived?.Invoke(o); });
            }

            // An accepted or completed order prints exactly once, if the settings ask for it —
            // but not the orders already there at the first fetch.
            var toPrint = fresh.Where(o => o.Status != "pending" && o.Status != "rejected").ToList();
            bool firstForPrint;
            // _firstPoll is cleared only here, after both the hand-over step and the printing step
            // have read it, so both steps skip the same first fetch.
            lock (Seen) { firstForPrint = _firstPoll; _firstPoll = false; }
            foreach (var o in toPrint)
            {
                bool justRecorded;
                lock (Seen)
                {
                    // HashSet.Add returns true only the first time an id goes in. Each order
                    // prints at most once, even though it comes back on every fetch.
                    justRecorded = Printed.Add(o.Id);
                }
                // On the first fetch the ids are still recorded, so orders already there never
                // print later either.
                // A print that throws loses its mark, so the next fetch prints it, and this fetch
                // still refreshes the list.
                if (justRecorded && !firstForPrint && settings.PrintOnlineOrders)
                    try { await PrintAsync(o, settings); }
                    catch { lock (Seen) Printed.Remove(o.Id); }
            }

            Ui(() => OrdersChanged?.Invoke());
        }
        catch { /* offline — try again in a few seconds */ }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    /// <summary>Accept or reject one order. Returns null on success, otherwise a message.</summary>
    public static async Task<string?> UpdateStatusAsync(OnlineOrder order, string status, string reason = "")
    {
        if (!await SendStatusAsync(order.Id, status, reason))
            return "Couldn't update the order — check the internet and try again.";
        // Only an accept creates a local order record. A reject just tells the site.
        if (status == "accepted") await AcceptedHereAsync(order, App.Db.GetSettings());
        await FetchAsync();
        return null;
    }

    /// <summary>Print the kitchen slip and the customer receipt for an online order.</summary>
    public static Task PrintAsync(OnlineOrder o) => PrintAsync(o, App.Db.GetSettings());

    /// <summary>An order that was accepted here is an order here: it gets a record, which is what
    /// lets it reach the report and a receipt. The slips print only when the settings ask.</summary>
    private static async Task AcceptedHereAsync(OnlineOrder o, AppSettings settings)
    {
        // This is marked as printed before the record is saved and printed. The next fetch sees
        // the order as accepted and must not print it a second time.
        // If saving or printing throws, the mark is taken off again so a later fetch prints it.
        lock (Seen) { Printed.Add(o.Id); }
        try
        {
            Order record = BuildOrder(o, settings);
            App.Db.SaveOrder(record);
            if (settings.PrintOnlineOrders)
            {
                await PrintService.PrintKitchenAsync(record, settings);
                await PrintService.PrintReceiptAsync(record, settings);
            }
        }
        catch { lock (Seen) Printed.Remove(o.Id); throw; }
    }

    private static async Task PrintAsync(OnlineOrder o, AppSettings settings)
    {
        Order record = BuildOrder(o, settings);
        await PrintService.PrintKitchenAsync(record, settings);
        await PrintService.PrintReceiptAsync(record, settings);
    }

    /// <summary>The site's own order, re-told as one of this till's — same money, same items, same
    /// prints. Closed at accept time because that is when someone asked for it: an open book for
    /// an order already taken would show till work that was never taken.</summary>
    private static Order BuildOrder(OnlineOrder o, AppSettings settings)
    {
        var order = new Order
        {
            CreatedAt = DateTime.TryParse(o.CreatedAt, out var ca) ? ca : DateTime.Now,
            CompletedAt = DateTime.Now,
            // Collection and dine-in keep their own kind; anything else files as delivery.
            OrderType = o.Service == "collection" ? OrderType.Collection
                      : o.Service == "dine_in" ? OrderType.EatIn
                      : OrderType.Delivery,
            CustomerName = o.CustomerName, CustomerPhone = o.CustomerPhone, DeliveryAddress = o.DeliveryAddress,
            DeliveryCharge = o.DeliveryCharge, DiscountAmount = o.DiscountAmount,
            TaxRate = settings.VatEnabled ? settings.TaxRate : 0m,
            VatEnabled = settings.VatEnabled,
            VatInclusive = settings.VatInclusive,
            VatOnDelivery = settings.VatOnDelivery,
            KitchenNote = o.Notes,
            ScheduledFor = o.ScheduledTime is "" or "ASAP"
                ? null
                : DateTime.TryParseExact(o.ScheduledTime, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture,
                                         System.Globalization.DateTimeStyles.None, out var t) ? t : null,
            Status = OrderStatus.Paid,
            PaymentMethod = o.PaymentMethod == "cash" ? PaymentMethod.Cash
                          : o.PaymentMethod == "card" ? PaymentMethod.Card : PaymentMethod.Online,
            AmountPaid = o.Total,
            ClerkName = "Online",
            DailyNumber = o.DailyNumber > 0 ? o.DailyNumber : o.Id,
        };
        order.Items = o.Items.Select(i => new OrderItem
        {
            MenuItemId = 0,
            Name = i.Name, UnitPrice = i.UnitPrice, Quantity = i.Quantity,
            CategoryName = i.Category,
            Notes = string.IsNullOrEmpty(i.Notes) ? null : i.Notes, Options = i.Options,
            OptionsCharge = i.LineTotal > 0 ? Math.Max(0, Math.Round(i.LineTotal / i.Quantity - i.UnitPrice, 2)) : 0,
        }).ToList();
        return order;
    }

    // The till's status names, in the site's spelling.
    private static string ApiStatus(string s) => s switch
    {
        "accepted" => "confirmed",
        "completed" => "delivered",
        "rejected" => "cancelled",
        _ => s,
    };

    private static async Task<bool> SendStatusAsync(int orderId, string status, string reason = "")
    {
        try
        {
            string? url = Endpoint(false);
            if (url == null) return false;
            // The site expects its own status words, so the till's names are translated first.
            var body = new Dictionary<string, object> { ["order_id"] = orderId, ["status"] = ApiStatus(status) };
            // A reason goes to the site only when one was given.
            if (reason != "") body["reason"] = reason;
            var res = await Http.SendAsync(Request(HttpMethod.Post, url, body));
            return res.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // ---- parsing — forgiving of which spelling the server uses ------

    private static string Str(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    private static decimal Dec(JsonElement e, string n)
    {
        if (!e.TryGetProperty(n, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDecimal();
        return v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(),
            System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
    }
    private static int Int(JsonElement e, string n)
    {
        if (!e.TryGetProperty(n, out var v)) return 0;
        return v.ValueKind == JsonValueKind.Number ? v.GetInt32()
             : int.TryParse(v.GetString(), out var i) ? i : 0;
    }

    private static OnlineOrder? Parse(JsonElement d)
    {
        int id = Int(d, "id");
        // An order without a usable id is dropped. Every bookkeeping set is keyed on the id.
        if (id == 0) return null;

        var items = new List<OnlineOrderItem>();
        if (d.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var i in arr.EnumerateArray())
            {
                var opts = new List<string>();
                if (i.TryGetProperty("options", out var o) && o.ValueKind == JsonValueKind.Array)
                    foreach (var x in o.EnumerateArray())
                    {
                        // Objects carry their set along ("set::option"), plain strings free-text.
                        if (x.ValueKind == JsonValueKind.String) { opts.Add(x.GetString() ?? ""); continue; }
                        string nm = Str(x, "option_name");
                        if (nm == "") nm = Str(x, "name");
                        string set = Str(x, "option_set_name");
                        opts.Add(set != "" ? set + "::" + nm : nm);
                    }
                items.Add(new OnlineOrderItem(
                    Str(i, "item_name") is { Length: > 0 } itemName ? itemName : Str(i, "name"),
                    Math.Max(1, Int(i, "quantity")),
                    Dec(i, "unit_price") is not 0m and var up ? up : Dec(i, "price"),
                    opts,
                    Dec(i, "total_price") is not 0m and var lt ? lt : Dec(i, "line_total"),
                    Str(i, "notes"),
                    Str(i, "category_name").Trim()));
            }

        // An order with no status at all is treated as pending.
        string status = Str(d, "status") switch
        {
            "confirmed" or "accepted" => "accepted",
            "completed" or "delivered" or "done" => "completed",
            "cancelled" or "rejected" => "rejected",
            "" => "pending",
            var s => s,
        };
        // The order number may come as text or, from older servers, as a number.
        string? number = Str(d, "order_number");
        // A numeric order_number is used only when it is positive. Otherwise the number stays
        // empty.
        if (number == "") { int legacy = Int(d, "order_number"); if (legacy > 0) number = legacy.ToString(); }

        int? secs = d.TryGetProperty("accept_seconds_left", out var sl) && sl.ValueKind == JsonValueKind.Number
            ? sl.GetInt32() : null;
        string rawPayment = Str(d, "payment_method").ToLowerInvariant() switch
        {
            "cash" => "cash",
            "sumup" or "card_machine" or "card" or "trustpay" or "stripe" => "card",   // All other kinds of card
            _ => "online",
        };
        return new OnlineOrder(
            id, number, status,
            Str(d, "service_type") is { Length: > 0 } serviceType ? serviceType : Str(d, "service") is { Length: > 0 } service ? service : "delivery",
            Str(d, "customer_name"),
            Str(d, "customer_phone") is { Length: > 0 } phone ? phone : Str(d, "phone"),
            Str(d, "delivery_address") is { Length: > 0 } address ? address : Str(d, "address"),
            items, Dec(d, "subtotal"),
            Dec(d, "delivery_fee") is not 0m and var fee ? fee : Dec(d, "delivery_charge"),
            Dec(d, "discount_amount"), Dec(d, "total"),
            Str(d, "notes") is { Length: > 0 } notes ? notes : Str(d, "order_notes"),
            Str(d, "created_at"),
            rawPayment,
            Str(d, "scheduled_time"),
            secs)
        {
        // The deadline is taken from this machine's clock at parse time. It is re-based on every
        // fetch, from the seconds the site reports as left.
        AcceptBy = secs is { } left ? DateTime.Now.AddSeconds(left) : null,
        // This replaces the normalised payment passed to the constructor with the site's raw name,
        // lowercased. IsCard and the report totals depend on these raw names.
        RawPayment = Str(d, "payment_method").ToLowerInvariant(),
        };
    }

    /// <summary>True for any card payment, whatever kind of card the site named.</summary>
    private static bool IsCard(OnlineOrder o) =>
        o.RawPayment is "card" or "card_machine" or "sumup" or "trustpay" or "stripe";
}
