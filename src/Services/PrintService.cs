// SKELETON — being written
using TouchPOS.Models;
namespace TouchPOS.Services;
public static class PrintService
{
    public static Task<bool> PrintReceiptAsync(Order order, AppSettings settings) => throw new NotImplementedException();
    public static Task<bool> PrintKitchenAsync(Order order, AppSettings settings) => throw new NotImplementedException();
    public static Task OpenCashDrawerAsync(AppSettings settings) => throw new NotImplementedException();
    public static Task<bool> PrintZReportAsync(DateTime date, int orders, decimal revenue, decimal vat, decimal net,
        int deliveries, int collections, decimal cash, decimal card, int drawerOpens,
        List<(string name, decimal cash, decimal card)> drivers, List<ReportRow> topItems, AppSettings settings,
        (decimal otherCash, decimal collectionCash, decimal deliveryCash) cashSplit,
        (decimal onlineCharges, decimal tillCharges, int onlineCount, int tillCount) deliveryCharges,
        OnlineReportTotals online) => throw new NotImplementedException();
    public static Task<bool> PrintVatQuarterAsync(int year, int quarter, List<VatMonthRow> rows, AppSettings settings) => throw new NotImplementedException();
    public static IEnumerable<string> GetInstalledPrinters() => throw new NotImplementedException();
    public static Task<string?> TestPrintAsync(string restaurantName, AppSettings settings, bool kitchen) => throw new NotImplementedException();
}
