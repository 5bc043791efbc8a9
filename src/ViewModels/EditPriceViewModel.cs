/*
 * Edits a price as a string of pence digits typed on a pad. The digits are shown with a point two
 * places from the right, and Confirm turns them back into pounds in NewPrice.
 */
using System.Windows.Input;

namespace TouchPOS.ViewModels;

public class EditPriceViewModel : BaseViewModel
{
    private string _input = "";

    public string Display
    {
        get => _input.Length == 0 ? "0.00" : FormatDisplay(_input);
        private set { }
    }

    public bool Confirmed { get; private set; }
    public decimal NewPrice { get; private set; }

    public ICommand DigitCommand { get; }
    public ICommand BackspaceCommand { get; }
    public ICommand ConfirmCommand { get; }
    public ICommand CancelCommand { get; }

    public event Action? RequestClose;

    public EditPriceViewModel(decimal currentPrice)
    {
        // The current price becomes its pence digits with leading zeros dropped: 12.50 gives
        // "1250", 0.05 gives "5", and 0.00 ends up as "0".
        var pence = currentPrice.ToString("F2").Replace(".", "");
        _input = pence.TrimStart('0');
        if (_input.Length == 0) _input = "0";

        DigitCommand = new RelayCommand<string>(AddDigit);
        BackspaceCommand = new RelayCommand(Backspace);
        ConfirmCommand = new RelayCommand(Confirm);
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke());
    }

    private void AddDigit(string? d)
    {
        // The input holds pence, so a decimal point has no place in it.
        if (d is null || d == ".") return;
        // A lone "0" is overwritten, so the digits never gain a leading zero.
        if (_input == "0") _input = d;
        else _input += d;
        OnPropertyChanged(nameof(Display));
    }

    private void Backspace()
    {
        // Backspace can empty the input, and Display then shows 0.00.
        if (_input.Length > 0) _input = _input[..^1];
        OnPropertyChanged(nameof(Display));
    }

    private void Confirm()
    {
        // Digits only, so this parses as whole pence; an emptied input is the 0.00 shown.
        if (decimal.TryParse(_input.Length == 0 ? "0" : _input, out var pence))
        {
            // Whole pence divided by 100 gives pounds, so "1250" becomes 12.50.
            NewPrice = pence / 100m;
            Confirmed = true;
        }
        RequestClose?.Invoke();
    }

    private static string FormatDisplay(string digits)
    {
        // Padding to three digits keeps at least one digit before the point, so "5" becomes "005"
        // and shows as 0.05.
        var padded = digits.PadLeft(3, '0');
        return padded[..^2] + "." + padded[^2..];
    }
}
