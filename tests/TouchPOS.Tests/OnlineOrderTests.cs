/*
 * Checks the OnlineOrder record from the services layer: the stage list and button labels, which
 * depend on the service type, when a pending order needs accepting, and the status and payment
 * labels. It also checks how OnlineReportTotals adds its delivery and collection halves. Every
 * order comes from the Order helper, which fixes all values except service, status, payment and
 * timer seconds. Walk drives an order through NextStep the way repeated presses of the till's
 * button would.
 */
using TouchPOS.Services;

namespace TouchPOS.Tests;

/// <summary>Online orders: an OnlineOrder's lifecycle and labels, and the online report totals.</summary>
public class OnlineOrderTests
{
    [Fact]
    public void DeliveryGoesOutForDeliveryAndEndsDelivered()
    {
        var o = Order("delivery", "accepted");

        Assert.Equal(new[] { "accepted", "preparing", "ready", "out_for_delivery", "completed" }, o.Stages.Select(s => s.Value));
        Assert.Equal("DELIVERED", o.Stages[^1].Label);
        // Walk starts from accepted, so accepted itself is never a step. Delivery adds
        // out_for_delivery, which makes it one step longer than collection.
        Assert.Equal(new (string, string)[] { ("preparing", "PREPARING"), ("ready", "READY"), ("out_for_delivery", "OUT FOR DELIVERY"), ("completed", "DELIVERED") }, Walk(o));
    }

    [Fact]
    public void CollectionIsReadyToCollectAndEndsCollected()
    {
        var o = Order("collection", "accepted");

        Assert.Equal(new[] { "accepted", "preparing", "ready", "completed" }, o.Stages.Select(s => s.Value));
        Assert.Equal(new[] { "ACCEPTED", "PREPARING", "READY TO COLLECT", "COLLECTED" }, o.Stages.Select(s => s.Label));
        Assert.Equal(new (string, string)[] { ("preparing", "PREPARING"), ("ready", "READY TO COLLECT"), ("completed", "COLLECTED") }, Walk(o));
    }

    [Fact]
    public void NoNextStepBeforeAcceptanceOrOnceDone()
    {
        // Pending orders must be accepted first, and completed and rejected are end states, so the
        // test expects none of the three to offer a next step.
        foreach (var status in new[] { "pending", "completed", "rejected" })
            Assert.Null(Order("delivery", status).NextStep);
    }

    [Fact]
    public void OnlyAPendingOrderWithATimerNeedsAccepting()
    {
        // NeedsAccept needs both a pending status and a non-null timer. Each of the three asserts
        // changes one of the two conditions.
        Assert.True(Order("delivery", "pending", seconds: 30).NeedsAccept);
        Assert.False(Order("delivery", "pending").NeedsAccept);
        Assert.False(Order("delivery", "accepted", seconds: 30).NeedsAccept);
    }

    [Fact]
    public void StatusLabelNamesReadyByServiceAndShowsUnknownStatusesRaw()
    {
        Assert.Equal("Ready", Order("delivery", "ready").StatusLabel);
        Assert.Equal("Ready to collect", Order("collection", "ready").StatusLabel);
        Assert.Equal("Out for Delivery", Order("delivery", "out_for_delivery").StatusLabel);
        // A status with no known label is returned unchanged.
        Assert.Equal("on_hold", Order("delivery", "on_hold").StatusLabel);
    }

    [Fact]
    public void PaymentLabelTreatsAnythingButCashOrCardAsPaidOnline()
    {
        Assert.Equal("Cash", Order("delivery", "accepted", "cash").PaymentLabel);
        Assert.Equal("Card", Order("delivery", "accepted", "card").PaymentLabel);
        Assert.Equal("Paid online", Order("delivery", "accepted", "paypal").PaymentLabel);
        // An empty payment string also counts as paid online.
        Assert.Equal("Paid online", Order("delivery", "accepted", "").PaymentLabel);
    }

    [Fact]
    public void ReportTotalsAddDeliveryAndCollection()
    {
        // Each half is a count followed by total, cash, card and other. The expected sums pair
        // them up, for example Total 40.00 + 25.75 = 65.75 and Other 5.00 + 0.25 = 5.25.
        var r = new OnlineReportTotals(2, 40.00m, 20.00m, 15.00m, 5.00m, 1, 25.75m, 10.00m, 15.50m, 0.25m);

        Assert.Equal((65.75m, 30.00m, 30.50m, 5.25m), (r.Total, r.Cash, r.Card, r.Other));
    }

    /// <summary>The buttons the till shows in turn, pressing each one until there is none.</summary>
    private static List<(string Value, string Label)> Walk(OnlineOrder o)
    {
        var steps = new List<(string, string)>();
        // Each pass makes a with-copy that carries the step's value as Status, so the loop stops
        // only when NextStep gives null.
        while (o.NextStep is { } next) { steps.Add(next); o = o with { Status = next.Value }; }
        return steps;
    }

    /// <summary>
    /// Only service, status, payment and the nullable timer seconds vary between tests. The other
    /// positional values stay fixed.
    /// </summary>
    private static OnlineOrder Order(string service, string status, string payment = "cash", int? seconds = null) =>
        new(1, "12", status, service, "Ann", "", "", new(), 10m, 0m, 0m, 10m, "", "2024-05-01T18:30:00", payment, "ASAP", seconds);
}
