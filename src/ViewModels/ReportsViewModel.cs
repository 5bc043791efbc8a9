using System.Collections.ObjectModel;
using System.Windows.Input;
using TouchPOS.Models;
using TouchPOS.Services;

namespace TouchPOS.ViewModels;

/// <summary>One driver's takings on the report.</summary>
public record DriverTotalRow(string Name, decimal Cash, decimal Card);

/// <summary>One cash-drawer opening: who opened it and at what time.</summary>
public record DrawerOpenRow(string StaffName, string Time);

/// <summary>
/// Today's figures for the current period: only orders and drawer openings not yet in a Z report.
/// </summary>
public class ReportsViewModel : BaseViewModel
{
    public string DateLabel => DateTime.Today.ToString("dddd d MMMM yyyy");

    public int OrderCount { get; private set; }
    public decimal Revenue { get; private set; }
    public decimal Vat { get; private set; }
    public decimal Net { get; private set; }
    public int CollectionCount { get; private set; }
    public int DeliveryCount { get; private set; }
    public decimal CashTotal { get; private set; }
    public decimal CardTotal { get; private set; }

    public decimal OtherCash { get; private set; }
    public decimal CollectionCash { get; private set; }
    public decimal DeliveryCash { get; private set; }

    public decimal OnlineDeliveryCharges { get; private set; }
    public decimal TillDeliveryCharges { get; private set; }
    public int OnlineDeliveryCount { get; private set; }
    public int TillDeliveryCount { get; private set; }

    public int DrawerOpenCount { get; private set; }

    /// <summary>The online orders of today, from the orders the till currently holds.</summary>
    public OnlineReportTotals? Online { get; private set; }

    public ObservableCollection<DriverTotalRow> Drivers { get; } = new();
    public ObservableCollection<ReportRow> TopItems { get; } = new();
    public ObservableCollection<DrawerOpenRow> DrawerOpens { get; } = new();

    private string _status = "";
    public string Status { get => _status; private set => Set(ref _status, value); }

    /// <summary>
    /// Admins, staff with the Z report flag, or nobody logged in.
    /// </summary>
    public bool CanPrintZ => App.CurrentStaff == null || App.CurrentStaff.IsAdmin || App.CurrentStaff.CanPrintZReport;

    public ICommand RefreshCommand { get; }
    public ICommand ZReportCommand { get; }
    public ICommand VatQuarterCommand { get; }
    public ICommand CloseCommand { get; }

    public event Action? RequestClose;
    public event Action? RequestVatQuarter;

    private bool _closingDay;

    public ReportsViewModel()
    {
        RefreshCommand = new RelayCommand(() => { Status = ""; Load(); });
        // Disabled while a close is running, so a second tap can't close the day twice.
        ZReportCommand = new RelayCommand(() => _ = ZReportAsync(), () => CanPrintZ && !_closingDay);
        VatQuarterCommand = new RelayCommand(() => RequestVatQuarter?.Invoke());
        CloseCommand = new RelayCommand(() => RequestClose?.Invoke());
        Load();
    }

    public void Load()
    {
        var today = DateTime.Today;

        var day = App.Db.GetDailySummary(today, currentPeriodOnly: true);
        OrderCount = day.count;
        Revenue = day.revenue;
        Vat = day.tax;
        Net = day.revenue - day.tax;
        CollectionCount = day.collectionCount;
        DeliveryCount = day.deliveryCount;
        CashTotal = day.cashTotal;
        CardTotal = day.cardTotal;

        var split = App.Db.GetCashSplit(today, currentPeriodOnly: true);
        OtherCash = split.otherCash;
        CollectionCash = split.collectionCash;
        DeliveryCash = split.deliveryCash;

        var charges = App.Db.GetDeliveryCharges(today, currentPeriodOnly: true);
        OnlineDeliveryCharges = charges.onlineCharges;
        TillDeliveryCharges = charges.tillCharges;
        OnlineDeliveryCount = charges.onlineCount;
        TillDeliveryCount = charges.tillCount;

        DrawerOpenCount = App.Db.GetCashDrawerCount(today, currentPeriodOnly: true);
        Online = OnlineOrdersService.ReportTotals(today);

        Drivers.Clear();
        foreach (var d in App.Db.GetDriverSummary(today, currentPeriodOnly: true))
            Drivers.Add(new DriverTotalRow(d.name, d.cash, d.card));

        TopItems.Clear();
        foreach (var i in App.Db.GetTopItems(today, currentPeriodOnly: true)) TopItems.Add(i);

        DrawerOpens.Clear();
        // Openings are stored as round-trip timestamps; only the time of day is shown, and a
        // stamp that won't parse is shown as stored.
        foreach (var e in App.Db.GetCashDrawerEvents(today, currentPeriodOnly: true))
            DrawerOpens.Add(new DrawerOpenRow(e.staffName,
                DateTime.TryParse(e.time, null, System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t.ToString("HH:mm") : e.time));

        // An empty name tells the bindings that every figure above may have changed.
        OnPropertyChanged(string.Empty);
    }

    private async Task ZReportAsync()
    {
        if (!CanPrintZ || _closingDay) return;
        _closingDay = true;
        Status = "Closing the day…";
        try
        {
            bool printed = await DayClose.CloseDayAsync(openDrawer: true);
            Status = printed ? "Z report printed." : "Z report done — not printed — check the printer.";
        }
        finally
        {
            _closingDay = false;
            CommandManager.InvalidateRequerySuggested();
        }
        // The day is now marked as reported, so the current period starts empty.
        Load();
    }
}
