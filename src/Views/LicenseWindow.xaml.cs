/*
 * Shows licence activation, seeded from an optional earlier licence state; missing values fall
 * back to NotActivated and empty text. When the view model reports a successful activation, the
 * dialog closes with DialogResult true.
 */
using System.Windows;
using TouchPOS.Services;
using TouchPOS.ViewModels;

namespace TouchPOS.Views;

public partial class LicenseWindow : Window
{
    private readonly LicenseViewModel _vm;

    public LicenseWindow(LicenseState? initialState = null)
    {
        InitializeComponent();

        LicenseStatus status = initialState?.Status ?? LicenseStatus.NotActivated;
        string statusText = initialState?.StatusText ?? "";
        string message = initialState?.Message ?? "";

        _vm = new LicenseViewModel(status, statusText, message);
        DataContext = _vm;

        _vm.ActivationSucceeded += OnActivated;
    }

    private void OnActivated()
    {
        DialogResult = true;
        Close();
    }
}
