/*
 * Backs a PIN entry dialog that checks input against a PIN supplied by the caller. Digits
 * accumulate up to six. When a PIN is set, reaching its length triggers Confirm automatically, so
 * the confirm button is shown only when the PIN is empty. A match, or an empty PIN, sets Confirmed
 * and raises RequestClose, while a mismatch clears the entry and shows an error.
 */
using System;
using System.Linq;
using System.Windows.Input;

namespace TouchPOS.ViewModels
{
    public class PinViewModel : BaseViewModel
    {
        private readonly string _correctPin;
        private string _entered = "";
        public string RestaurantName { get; } = App.Db.GetSettings().RestaurantName;

        /// <summary>
        /// Shows at least four positions, one filled dot per entered digit. Beyond four digits,
        /// only filled dots appear.
        /// </summary>
        public string Display => new string('●', _entered.Length) + new string('○', Math.Max(0, 4 - _entered.Length));
        /// <summary>
        /// The length is the largest of 4, the PIN length and the entered length. A 6-digit PIN
        /// with 2 digits entered gives six items, the first two true.
        /// </summary>
        public bool[] Dots => Enumerable.Range(0, Math.Max(4, Math.Max(_correctPin.Length, _entered.Length))).Select(i => i < _entered.Length).ToArray();

        private string _errorMessage = "";
        public string ErrorMessage { get => _errorMessage; private set => Set(ref _errorMessage, value); }
        public bool ShowConfirm => _correctPin.Length == 0;
        public bool Confirmed { get; private set; }

        public ICommand DigitCommand { get; }
        public ICommand BackspaceCommand { get; }
        public ICommand ConfirmCommand { get; }
        public ICommand CancelCommand { get; }
        public event Action? RequestClose;

        public PinViewModel(string correctPin)
        {
            _correctPin = correctPin;
            DigitCommand = new RelayCommand<string>(d =>
            {
                if (d == null || _entered.Length >= 6) return;
                _entered += d;
                OnPropertyChanged(nameof(Display));
                OnPropertyChanged(nameof(Dots));
                ErrorMessage = "";
                if (_correctPin.Length > 0 && _entered.Length == _correctPin.Length) Confirm();
            });
            BackspaceCommand = new RelayCommand(() =>
            {
                if (_entered.Length > 0) { _entered = _entered[..^1]; OnPropertyChanged(nameof(Display)); OnPropertyChanged(nameof(Dots)); }
            });
            ConfirmCommand = new RelayCommand(Confirm);
            CancelCommand = new RelayCommand(() => RequestClose?.Invoke());
        }

        private void Confirm()
        {
            if (string.IsNullOrEmpty(_correctPin) || _entered == _correctPin)
            {
                Confirmed = true;
                RequestClose?.Invoke();
                return;
            }
            _entered = "";
            OnPropertyChanged(nameof(Display));
            OnPropertyChanged(nameof(Dots));
            ErrorMessage = "Wrong PIN — try again";
        }
    }
}
