using System;
using System.Collections.Generic;
using System.Linq;

namespace TouchPOS.Services
{
    /// <summary>
    /// One row of online-order report totals: revenue split by fulfilment type (Delivery /
    /// Collection) and, within each, by how the money was taken — Cash, Card or Other.
    /// </summary>
    public record OnlineReportTotals(
        int DeliveryCount, decimal DeliveryTotal, decimal DeliveryCash, decimal DeliveryCard, decimal DeliveryOther,
        int CollectionCount, decimal CollectionTotal, decimal CollectionCash, decimal CollectionCard, decimal CollectionOther)
    {
        /// <summary>
        /// Derived totals rely on each side's Cash, Card and Other already summing to its own
        /// total. For example, delivery 40.00 and collection 25.50 give 65.50.
        /// </summary>
        public decimal Total => DeliveryTotal + CollectionTotal;
        public decimal Cash => DeliveryCash + CollectionCash;
        public decimal Card => DeliveryCard + CollectionCard;
        public decimal Other => DeliveryOther + CollectionOther;
    }

    /// <summary>
    /// An order shown on the Orders page.
    /// </summary>
    public record OnlineOrder(
        int    Id,
        string OrderNumber,
        string Status,
        string Service,          // "delivery" | "collection" | "dine_in"
        string CustomerName,
        string CustomerPhone,
        string DeliveryAddress,
        List<OnlineOrderItem> Items,
        decimal Subtotal,
        decimal DeliveryCharge,
        decimal DiscountAmount,
        decimal Total,
        string Notes,
        string CreatedAt,
        string PaymentMethod,    // "cash" | "card" | anything else is paid online
        string ScheduledTime,    // "ASAP" or a time
        int?    AcceptSecondsLeft)
    {
        /// <summary>The order's number for the day, read from <c>OrderNumber</c>;
        /// 0 when it is not a number.</summary>
        public int DailyNumber => int.TryParse(OrderNumber, out int n) ? n : 0;

        /// <summary>
        /// Status matching is exact and case-sensitive, so "Pending" would not count as pending.
        /// </summary>
        public bool IsPending => Status == "pending";

        /// <summary>Local time by which a pending order must be accepted.</summary>
        public DateTime? AcceptBy { get; init; }

        /// <summary>The raw <c>payment_method</c> from the order, kept alongside
        /// <see cref="PaymentMethod"/>.</summary>
        public string RawPayment { get; init; } = "";

        /// <summary>
        /// True when the order is pending and has an accept timer, so the UI shows the
        /// timer and Accept/Reject buttons instead of the normal status actions.
        /// </summary>
        public bool NeedsAccept => IsPending && AcceptSecondsLeft.HasValue;

        // ── Display helpers ─────────────────────────────────────────────
        public string ServiceLabel => Service == "collection" ? "Collection"
                                    : Service == "dine_in"    ? "Eat In"
                                    : "Delivery";

        /// <summary>
        /// Unknown statuses are shown raw rather than hidden, so a new server status still appears
        /// on the till.
        /// </summary>
        public string StatusLabel => Status switch
        {
            "pending"          => "Pending",
            "accepted"         => "Accepted",
            "preparing"        => "Preparing",
            "ready"            => Service == "delivery" ? "Ready" : "Ready to collect",
            "out_for_delivery" => "Out for Delivery",
            "completed"        => "Completed",
            "rejected"         => "Rejected",
            _                  => Status,
        };

        /// <summary>
        /// An empty or unrecognised payment method counts as paid online. For example, "" or
        /// "paypal" both show "Paid online".
        /// </summary>
        public string PaymentLabel => PaymentMethod == "cash" ? "Cash"
                                    : PaymentMethod == "card" ? "Card"
                                    : "Paid online";

        /// <summary>
        /// Falls back to the database Id when there is no order number. For example, Id 57 with an
        /// empty number shows "#57".
        /// </summary>
        public string Number => "#" + (OrderNumber != "" ? OrderNumber : Id.ToString());
        /// <summary>
        /// Shows only the creation time. If CreatedAt cannot be parsed, just the scheduled part
        /// remains, e.g. "  for 18:30".
        /// </summary>
        public string TimeLabel => (DateTime.TryParse(CreatedAt, out var dt) ? dt.ToString("HH:mm") : "")
                                 + (ScheduledTime is "" or "ASAP" ? "" : "  for " + ScheduledTime);

        public string Summary => ServiceLabel + "  ·  " + CustomerName;
        /// <summary>
        /// The amount is always shown with two decimal places and a pound sign, e.g. 7.5 becomes
        /// "£7.50".
        /// </summary>
        public string TotalLabel => "£" + Total.ToString("0.00");

        /// <summary>
        /// Rejected orders count as done alongside completed ones. Pending and every in-progress
        /// status do not.
        /// </summary>
        public bool IsDone => Status is "completed" or "rejected";

        // ── Lifecycle ───────────────────────────────────────────────────

        /// <summary>
        /// The statuses this order passes through from acceptance onward, with the label the
        /// button for that step should show: accepted → preparing → ready →
        /// out_for_delivery (delivery only) → completed.
        /// </summary>
        public List<(string Value, string Label)> Stages
        {
            get
            {
                // The list order is the lifecycle order, so a caller can treat a stage's position
                // as how far along the order is. Pending and rejected are never included.
                var list = new List<(string, string)>
                {
                    ("accepted",  "ACCEPTED"),
                    ("preparing", "PREPARING"),
                    ("ready",     Service == "delivery" ? "READY" : "READY TO COLLECT"),
                };
                // Only delivery orders get the out-for-delivery stage. Collection and eat-in
                // orders go straight from ready to completed.
                if (Service == "delivery") list.Add(("out_for_delivery", "OUT FOR DELIVERY"));
                // The final stage is always "completed" and only its label varies. Eat-in orders
                // also show COLLECTED because anything other than "delivery" falls to that label.
                list.Add(("completed", Service == "delivery" ? "DELIVERED" : "COLLECTED"));
                return list;
            }
        }

        /// <summary>
        /// The single next step for the current status — the one button the till shows.
        /// Null when there is no further step (pending, completed, rejected).
        /// </summary>
        public (string Value, string Label)? NextStep => Status switch
        {
            "accepted"         => ("preparing", "PREPARING"),
            "preparing"        => ("ready", Service == "delivery" ? "READY" : "READY TO COLLECT"),
            "ready"            => Service == "delivery"
                                    ? ("out_for_delivery", "OUT FOR DELIVERY")
                                    : ("completed", "COLLECTED"),
            "out_for_delivery" => ("completed", "DELIVERED"),
            _                  => null,
        };
    }
}
