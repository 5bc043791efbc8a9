/*
 * Works out an order discount from a digit pad. Display holds the typed text, and every change to
 * it or to the percent/fixed switch runs Recalc, which turns that text into DiscountValue and the
 * two preview strings. Confirm only sets Confirmed and closes, and the caller then reads
 * DiscountValue.
 */
using System.Windows.Input;

namespace TouchPOS.ViewModels;

public class DiscountViewModel : BaseViewModel
{
    private readonly decimal _orderSubtotal;
    private readonly string _currency;

    private bool _isPct = true;
    public bool IsPct
    {
        get => _isPct;
        set { Set(ref _isPct, value); OnPropertyChanged(nameof(IsFixed)); Recalc(); }
    }
    /// <summary>
    /// IsFixed mirrors IsPct, so two toggle buttons can each bind one while only _isPct is stored.
    /// </summary>
    public bool IsFixed { get => !_isPct; set => IsPct = !value; }

    private string _display = "0";
    public string Display { get => _display; private set { Set(ref _display, value); Recalc(); } }

    public decimal DiscountValue { get; private set; }
    public string DiscountPreview { get; private set; } = "";
    public string NewTotalPreview { get; private set; } = "";
    public bool Confirmed { get; private set; }

    public ICommand DigitCommand { get; }
    public ICommand BackspaceCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand ConfirmCommand { get; }
    public ICommand CancelCommand { get; }

    public event Action? RequestClose;

    public DiscountViewModel(decimal orderSubtotal, string currency = "£")
    {
        _orderSubtotal = orderSubtotal;
        _currency = currency;

        DigitCommand = new RelayCommand<string>(d =>
        {
            if (d is null) return;
            // Only one decimal point is allowed, and a point typed on "0" keeps the zero, giving
            // "0.".
            if (d == "." && _display.Contains('.')) return;
            // A lone "0" is replaced by the first digit, and after that input stops at six
            // characters.
            if (_display == "0" && d != ".") Display = d;
            else if (_display.Length < 6) Display = _display + d;
        });
        BackspaceCommand = new RelayCommand(() => Display = _display.Length > 1 ? _display[..^1] : "0");
        ClearCommand = new RelayCommand(() => Display = "0");
        ConfirmCommand = new RelayCommand(Confirm);
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke());

        Recalc();
    }

    private void Recalc()
    {
        // If the text won't parse, raw is left at 0.
        decimal.TryParse(_display, out var raw);
        if (_isPct)
        {
            // The percentage is capped at 100 and the amount is rounded to pence with Math.Round's
            // default to-even rule, so a subtotal of 20.00 at 15% gives 3.00 off and a new total
            // of 17.00.
            var pct = Math.Min(raw, 100m);
            DiscountValue = Math.Round(_orderSubtotal * pct / 100m, 2);
            DiscountPreview = $"{pct:0.##}%  =  {_currency}{DiscountValue:F2} off";
        }
        else
        {
            // A fixed amount is capped at the subtotal, so it can't push the new total below zero.
            DiscountValue = Math.Min(raw, _orderSubtotal);
            DiscountPreview = $"{_currency}{DiscountValue:F2} off";
        }
        var newTotal = Math.Max(0, _orderSubtotal - DiscountValue);
        NewTotalPreview = $"New total: {_currency}{newTotal:F2}";

        OnPropertyChanged(nameof(DiscountValue));
        OnPropertyChanged(nameof(DiscountPreview));
        OnPropertyChanged(nameof(NewTotalPreview));
    }

    private void Confirm() { Confirmed = true; RequestClose?.Invoke(); }
}
