/*
 * Binds the driver picker form to its view model and closes when the view model asks.
 */
using System.Windows;
using TouchPOS.ViewModels;

namespace TouchPOS.Views;

public partial class DriverPickerWindow : Window
{
    public DriverPickerWindow(DriverPickerViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.RequestClose += Close;
    }
}
