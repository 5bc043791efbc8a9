namespace TouchPOS.Services;

/// <summary>
/// Closes the day: prints the Z report, pushes the day's totals to the online back office,
/// marks the day as reported and optionally opens the cash drawer.
/// </summary>
public static class DayClose
{
    public static async Task<bool> CloseDayAsync(bool openDrawer)
    {
        var today = DateTime.Today;
        var settings = App.Db.GetSettings();
        // Net is derived as revenue minus VAT further down, not read separately.
        var (orders, rev, vat, del, col, cash, card) = App.Db.GetDailySummary(today, currentPeriodOnly: true);
        int drawer = App.Db.GetCashDrawerCount(today, currentPeriodOnly: true);
        var drivers = App.Db.GetDriverSummary(today, currentPeriodOnly: true);
        var events = App.Db.GetCashDrawerEvents(today, currentPeriodOnly: true);
        var topItems = App.Db.GetTopItems(today, currentPeriodOnly: true).ToList();

        bool printed;
        try
        {
            // A printer failure must not stop the day close, so any exception counts as not
            // printed.
            printed = await PrintService.PrintZReportAsync(today, orders, rev, vat, rev - vat,
                del, col, cash, card, drawer, drivers, topItems, settings,
                App.Db.GetCashSplit(today, currentPeriodOnly: true), App.Db.GetDeliveryCharges(today, currentPeriodOnly: true),
                OnlineOrdersService.ReportTotals(today));
        }
        catch { printed = false; }

        // The push runs whether or not printing succeeded.
        await OnlineSyncService.PushZReportAsync(today, orders, rev, vat, rev - vat, del, col, cash, card,
            drawer, events.Select(e => (e.time, e.staffName)).ToList(), drivers);
        // Mark the DB as reported regardless of the print outcome.
        App.Db.MarkZReported(today);
        // Skipped when the close comes from the back office, where no cashier is at the till.
        if (openDrawer)
            await PrintService.OpenCashDrawerAsync(settings);
        // Raised only after the day is marked as reported.
        DayClosed?.Invoke();
        return printed;
    }

    public static event Action? DayClosed;
}
