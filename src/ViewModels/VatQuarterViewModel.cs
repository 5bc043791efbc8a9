/*
 * Backs a quarterly VAT report screen by holding a selected year and quarter, loading that
 * quarter's monthly rows from the database and summing them into totals. It opens on the current
 * quarter. The previous and next commands step the quarter, rolling the year over at Q1 and Q4,
 * then raise change notifications and reload. Next stays disabled until the following quarter has
 * begun.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using TouchPOS.Models;
using TouchPOS.Services;

namespace TouchPOS.ViewModels;

/// <summary>
/// Quarterly VAT report: the three months of a quarter with their totals.
/// </summary>
public class VatQuarterViewModel : BaseViewModel
{
    private int _year = DateTime.Today.Year;
    /// <summary>
    /// Maps month 1–12 to quarter 1–4; for example August (8) gives 7 / 3 + 1 = 3.
    /// </summary>
    private int _quarter = (DateTime.Today.Month - 1) / 3 + 1;

    public int Year
    {
        get => _year;
        private set { Set(ref _year, value); Refresh(); }
    }
    public int Quarter
    {
        get => _quarter;
        private set { Set(ref _quarter, value); Refresh(); }
    }

    public string QuarterLabel => $"Q{Quarter} {Year}";
    /// <summary>
    /// Any quarter other than 1 to 3 falls through to Oct – Dec.
    /// </summary>
    public string MonthRange => Quarter switch { 1 => "Jan – Mar", 2 => "Apr – Jun", 3 => "Jul – Sep", _ => "Oct – Dec" };

    public ObservableCollection<VatMonthRow> Rows { get; } = [];

    private decimal _totalGross, _totalVat, _totalNet, _totalCash, _totalCard;
    private int _totalOrders;
    public decimal TotalGross { get => _totalGross; private set => Set(ref _totalGross, value); }
    public decimal TotalVat { get => _totalVat; private set => Set(ref _totalVat, value); }
    public decimal TotalNet { get => _totalNet; private set => Set(ref _totalNet, value); }
    public decimal TotalCash { get => _totalCash; private set => Set(ref _totalCash, value); }
    public decimal TotalCard { get => _totalCard; private set => Set(ref _totalCard, value); }
    public int TotalOrders { get => _totalOrders; private set => Set(ref _totalOrders, value); }

    private string _status = "";
    public string Status { get => _status; private set => Set(ref _status, value); }

    public ICommand PrevQuarterCommand { get; }
    public ICommand NextQuarterCommand { get; }
    public ICommand PrintCommand { get; }
    public ICommand CloseCommand { get; }
    public event Action? RequestClose;

    public VatQuarterViewModel()
    {
        PrevQuarterCommand = new RelayCommand(PrevQuarter);
        NextQuarterCommand = new RelayCommand(NextQuarter, CanGoNext);
        PrintCommand = new RelayCommand(() => _ = PrintAsync());
        CloseCommand = new RelayCommand(() => RequestClose?.Invoke());
        Refresh();
    }

    private void PrevQuarter()
    {
        // Writes the fields directly so year and quarter change together before a single reload,
        // instead of each property setter calling Refresh separately.
        if (Quarter == 1) { _quarter = 4; _year--; }
        else _quarter--;
        OnPropertyChanged(nameof(Quarter)); OnPropertyChanged(nameof(Year));
        OnPropertyChanged(nameof(QuarterLabel)); OnPropertyChanged(nameof(MonthRange));
        // Makes WPF re-evaluate CanExecute so the next button enables or disables for the newly
        // selected quarter.
        CommandManager.InvalidateRequerySuggested();
        Refresh();
    }

    private void NextQuarter()
    {
        if (Quarter == 4) { _quarter = 1; _year++; }
        else _quarter++;
        OnPropertyChanged(nameof(Quarter)); OnPropertyChanged(nameof(Year));
        OnPropertyChanged(nameof(QuarterLabel)); OnPropertyChanged(nameof(MonthRange));
        CommandManager.InvalidateRequerySuggested();
        Refresh();
    }

    // Only move forward into quarters that have already started.
    private bool CanGoNext()
    {
        // First day of the following quarter: Q2 gives month 2 * 3 + 1 = 7, the first of July,
        // while Q4 rolls over to January of the next year.
        var startOfNext = Quarter == 4 ? new DateTime(Year + 1, 1, 1) : new DateTime(Year, Quarter * 3 + 1, 1);
        return startOfNext <= DateTime.Today;
    }

    private void Refresh()
    {
        var data = App.Db.GetQuarterlyVatData(Year, Quarter);
        // Refills the existing collection in place, since Rows has no setter and the view binds to
        // this instance.
        Rows.Clear();
        foreach (var r in data) Rows.Add(r);
        // Each total is the sum over the monthly rows, so an empty result gives zeros.
        TotalOrders = data.Sum(r => r.OrderCount);
        TotalGross = data.Sum(r => r.Gross);
        TotalVat = data.Sum(r => r.Vat);
        TotalNet = data.Sum(r => r.Net);
        TotalCash = data.Sum(r => r.Cash);
        TotalCard = data.Sum(r => r.Card);
        Status = "";
    }

    private async Task PrintAsync()
    {
        Status = "Printing...";
        var settings = App.Db.GetSettings();
        // Prints a list copy of the rows currently shown, then reports success or failure in
        // Status.
        bool ok = await PrintService.PrintVatQuarterAsync(Year, Quarter, Rows.ToList(), settings);
        Status = ok ? $"VAT report for {QuarterLabel} printed." : "Printer not configured or unreachable.";
    }
}
