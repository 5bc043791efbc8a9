/*
 * Drives the licence window. The constructor fills in the state it was opened with, the key field
 * binds to LicenceKey, and Activate sends that key to LicenseService. A Valid answer raises
 * ActivationSucceeded and leaves the text unchanged; any other answer replaces the status and
 * message. IsBusy disables ActivateCommand while a check is waiting.
 */
using System;
using System.Windows;
using System.Windows.Input;
using TouchPOS.Services;

namespace TouchPOS.ViewModels
{
    /// <summary>
    /// The licence screen: shows the state it was opened with and activates a key through
    /// LicenseService. Nothing here passes the check; only a key the server accepts does.
    /// </summary>
    public class LicenseViewModel : BaseViewModel
    {
        private string _statusText;
        public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }
        private string _message;
        public string Message { get => _message; private set => Set(ref _message, value); }
        private string _licenceKey = "";
        public string LicenceKey { get => _licenceKey; set => Set(ref _licenceKey, value); }
        private bool _busy;
        public bool IsBusy { get => _busy; private set => Set(ref _busy, value); }

        public ICommand ActivateCommand { get; }
        public ICommand QuitCommand { get; }
        public event Action? ActivationSucceeded;

        public LicenseViewModel(LicenseStatus status, string statusText, string message)
        {
            // An empty statusText falls back to "Not activated" for NotActivated, else to the
            // status's enum name.
            _statusText = statusText.Length > 0 ? statusText
                        : status == LicenseStatus.NotActivated ? "Not activated" : status.ToString();
            _message = message;
            ActivateCommand = new RelayCommand(Activate, () => !IsBusy);
            QuitCommand = new RelayCommand(() => Application.Current.Shutdown());
        }

        private async void Activate()
        {
            IsBusy = true;
            StatusText = "Checking...";
            var state = await LicenseService.Instance.ActivateAsync(LicenceKey);
            IsBusy = false;
            if (state.Status == LicenseStatus.Valid) { ActivationSucceeded?.Invoke(); return; }
            // Status falls back to the enum name when the answer carries no text; the message
            // prefers a fixed line for NoInternet, then the server's message, then the status
            // text, then "Activation refused."
            StatusText = state.StatusText ?? state.Status.ToString();
            Message = state.Status == LicenseStatus.NoInternet
                ? "The licence server can't be reached. Check the internet connection and try again."
                : !string.IsNullOrEmpty(state.Message) ? state.Message : state.StatusText ?? "Activation refused.";
        }
    }
}
