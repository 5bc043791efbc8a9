/*
 * Drives a payment dialog for a fixed order total. A keypad and quick-amount buttons build the
 * Display string, from which the tendered amount, the change and whether cash is accepted are
 * derived. The cash, card and pay-later paths each set Method and Confirmed and raise
 * RequestClose, and the caller reads the outcome afterwards. When a reader is configured, card
 * payment goes through SumUpSoloService, showing a card panel whose waiting, failed and unknown
 * flags follow the charge outcome. Without a reader it confirms straight away. Every Display
 * change re-raises the derived properties and requeries command availability through
 * NotifyPayment.
 */
using System;
using System.Globalization;
using System.Windows.Input;
using TouchPOS.Models;

using System.Threading;
using System.Threading.Tasks;

namespace TouchPOS.ViewModels
{
    public class PaymentViewModel : BaseViewModel
    {
        public decimal OrderTotal { get; }
        public string Currency { get; }
        private string _display;
        public string Display { get => _display; private set { Set(ref _display, value); NotifyPayment(); } }

        /// <summary>
        /// Empty or unparsable text counts as 0. The invariant culture keeps '.' as the decimal
        /// separator whatever the machine locale, matching what AppendDigit builds.
        /// </summary>
        private decimal Entered =>
            decimal.TryParse(_display, NumberStyles.Number, Inv, out var v) ? v : 0m;

        /// <summary>What the customer handed over — the typed amount, or the exact total when none.</summary>
        public decimal Tendered => string.IsNullOrEmpty(_display) ? OrderTotal : Entered;
        public decimal Change => Math.Max(0m, Tendered - OrderTotal);
        /// <summary>
        /// An empty display means paying exact, so it is allowed. Otherwise the typed amount must
        /// cover the total within 0.001. With a total of 12.50, typing '10' gives CanPay false,
        /// while '20' gives true and Change 7.50.
        /// </summary>
        public bool CanPay => string.IsNullOrEmpty(_display) || Entered >= OrderTotal - 0.001m;
        public bool HasChange => Change > 0m;

        public string TotalText => Currency + OrderTotal.ToString("F2", Inv);
        public string DisplayText => string.IsNullOrEmpty(_display) ? "—" : Currency + Entered.ToString("F2", Inv);
        public string ChangeText => "Change: " + Currency + Change.ToString("F2", Inv);
        public string Plus5 => "+" + Currency + "5";
        public string Plus10 => "+" + Currency + "10";
        public string Plus20 => "+" + Currency + "20";
        public string Plus50 => "+" + Currency + "50";

        public string CardLabel =>
            TouchPOS.Services.SumUpSoloService.IsConfigured(App.Db.GetSettings())
                ? "CARD READER" : "CARD";

        public ICommand QuickAmountCommand { get; }
        public ICommand AppendDigitCommand { get; }
        public ICommand BackspaceCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand ExactCommand { get; }
        public ICommand ConfirmCashCommand { get; }
        public ICommand ConfirmCardCommand { get; }
        public ICommand CancelCommand { get; }
        public bool Confirmed { get; private set; }
        public PaymentMethod Method { get; private set; }
        public event Action? RequestClose;

        /// <summary>Pay Later path — confirms the order without payment.</summary>
        public ICommand NotPaidCommand { get; }
        public bool AllowNotPaid { get; }

        public PaymentViewModel(decimal orderTotal, string currency = "£", bool allowNotPaid = false)
        {
            OrderTotal = orderTotal;
            Currency = currency;
            AllowNotPaid = allowNotPaid;
            _display = "";
            QuickAmountCommand = new RelayCommand<string>(AddQuickAmount);
            AppendDigitCommand = new RelayCommand<string>(AppendDigit);
            BackspaceCommand = new RelayCommand(Backspace);
            ClearCommand = new RelayCommand(() => Display = "");
            ExactCommand = new RelayCommand(() => Display = OrderTotal.ToString("F2", Inv));
            ConfirmCashCommand = new RelayCommand(ConfirmCash, () => CanPay);
            ConfirmCardCommand = new RelayCommand(ConfirmCard);
            // Cancel and Not Paid are both ignored while a card charge is pending, so the dialog
            // cannot close mid-transaction.
            CancelCommand = new RelayCommand(() => { if (!CardWaiting) RequestClose?.Invoke(); });
            NotPaidCommand = new RelayCommand(() =>
            {
                if (CardWaiting) return;
                Method = PaymentMethod.None;
                // Setting Display to '0' leaves Tendered at 0 for the caller, and Method None
                // records that no payment was taken.
                Display = "0";
                Confirmed = true;
                RequestClose?.Invoke();
            });
            CancelCardCommand = new RelayCommand(() => _cardCts?.Cancel());
            CardRetryCommand = new RelayCommand(() => ChargeOnReaderAsync());
            CardBackCommand = new RelayCommand(() => { CardPanel = false; CardFailed = false; CardUnknown = false; });
            CardTakenCommand = new RelayCommand(FinishCard);
        }

        private void AddQuickAmount(string? amount)
        {
            // Quick amounts add to what is already typed rather than replacing it. With '10.00'
            // shown, +20 gives '30.00'.
            if (decimal.TryParse(amount, NumberStyles.Number, Inv, out var v))
                Display = (Entered + v).ToString("F2", Inv);
        }

        private void AppendDigit(string? digit)
        {
            if (string.IsNullOrEmpty(digit)) return;
            if (digit == ".")
            {
                // Only one dot is allowed, and a leading dot becomes '0.'.
                if (!_display.Contains('.')) Display = (_display.Length == 0 ? "0" : _display) + ".";
                return;
            }
            var dot = _display.IndexOf('.');
            // Entry stops after two decimal places. At '4.5' the dot sits at index 1 in a string
            // of length 3, so one more digit is allowed. At '4.55' any further digit is dropped.
            if (dot >= 0 && _display.Length - dot > 2) return;
            // Caps the entry at seven digits, not counting the dot.
            if (_display.Replace(".", "").Length >= 7) return;
            // A lone '0' is replaced rather than extended, so typing 5 after '0' gives '5', not
            // '05'.
            Display = (_display == "0" ? "" : _display) + digit;
        }

        private void Backspace()
        {
            if (_display.Length > 0) Display = _display[..^1];
        }

        private void ConfirmCash()
        {
            Method = PaymentMethod.Cash;
            Confirmed = true;
            RequestClose?.Invoke();
        }

        private void ConfirmCard()
        {
            // No reader set up → straight to the honour-system path.
            if (!TouchPOS.Services.SumUpSoloService.IsConfigured(App.Db.GetSettings()))
            {
                FinishCard();
                return;
            }
            _ = ChargeOnReaderAsync();
        }

        private void FinishCard()
        {
            Method = PaymentMethod.Card;
            // Card payments record the exact total as tendered, which keeps Change at zero.
            Display = OrderTotal.ToString("F2", Inv);
            Confirmed = true;
            RequestClose?.Invoke();
        }

        private async Task ChargeOnReaderAsync()
        {
            // Stops a second charge from starting while one is in flight, for example after a
            // repeated retry tap.
            if (CardWaiting) return;
            CardPanel = true;
            CardWaiting = true;
            CardFailed = false;
            CardUnknown = false;
            // Each attempt gets a new token, and CancelCardCommand cancels whichever attempt is
            // current.
            _cardCts = new CancellationTokenSource();
            var outcome = await TouchPOS.Services.SumUpSoloService.ChargeAsync(
                App.Db.GetSettings(), OrderTotal, "TouchPOS order",
                s => System.Windows.Application.Current.Dispatcher.Invoke(() => CardStatus = s),
                _cardCts.Token);
            // An approved charge still counts as waiting through the pause below, so Cancel can't
            // close the dialog before the payment is recorded.
            CardWaiting = outcome.Result == TouchPOS.Services.CardResult.Approved;
            CardStatus = outcome.Message;
            switch (outcome.Result)
            {
                case TouchPOS.Services.CardResult.Approved:
                    CardTransactionCode = outcome.TransactionCode;
                    await Task.Delay(900);
                    FinishCard();
                    break;
                // Unknown is kept separate from failure. From here CardTakenCommand can record the
                // payment as card, or CardBackCommand returns to the keypad.
                case TouchPOS.Services.CardResult.Unknown:
                    CardUnknown = true;
                    break;
                default:
                    CardFailed = true;
                    break;
            }
        }

        // ----- Card reader state -----
        private bool _cardPanel;
        private bool _cardWaiting;
        private bool _cardUnknown;
        private bool _cardFailed;
        private string _cardStatus = "";
        private CancellationTokenSource? _cardCts;

        public bool CardPanel { get => _cardPanel; private set => Set(ref _cardPanel, value); }
        public bool CardWaiting { get => _cardWaiting; private set => Set(ref _cardWaiting, value); }
        public bool CardFailed { get => _cardFailed; private set => Set(ref _cardFailed, value); }
        public bool CardUnknown { get => _cardUnknown; private set => Set(ref _cardUnknown, value); }
        public string CardStatus { get => _cardStatus; private set => Set(ref _cardStatus, value); }
        public string CardAmount => Currency + OrderTotal.ToString("F2", Inv);
        public string? CardTransactionCode { get; private set; }

        public ICommand CancelCardCommand { get; }
        public ICommand CardRetryCommand { get; }
        public ICommand CardBackCommand { get; }
        public ICommand CardTakenCommand { get; }

        /// <summary>
        /// Display is the only input to these derived properties, so its setter calls this.
        /// InvalidateRequerySuggested makes ConfirmCashCommand re-check CanPay.
        /// </summary>
        private void NotifyPayment()
        {
            OnPropertyChanged(nameof(Tendered));
            OnPropertyChanged(nameof(Change));
            OnPropertyChanged(nameof(CanPay));
            OnPropertyChanged(nameof(HasChange));
            OnPropertyChanged(nameof(DisplayText));
            OnPropertyChanged(nameof(ChangeText));
            CommandManager.InvalidateRequerySuggested();
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
