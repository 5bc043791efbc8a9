/*
 * Binds the dispatch form to its own view model; an assign request opens a modal driver picker
 * over this window.
 */
using System.Windows;
using TouchPOS.ViewModels;

namespace TouchPOS.Views;

/// <summary>Today's deliveries by driver; ASSIGN picks a driver for one order.</summary>
public partial class DispatchWindow : Window
{
    public DispatchWindow()
    {
        InitializeComponent();
        var vm = new DispatchViewModel();
        DataContext = vm;
        vm.RequestClose += Close;
        vm.AssignDriverRequested += order =>
        {
            var picker = new DriverPickerViewModel(App.Db.GetDrivers());
            new DriverPickerWindow(picker) { Owner = this }.ShowDialog();
            // ShowDialog returns only once the picker has closed, so its result is final here.
            vm.ApplyDriverResult(order, picker.Confirmed, picker.ChosenDriver);
        };
    }
}
