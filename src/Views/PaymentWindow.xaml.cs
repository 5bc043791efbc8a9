/*
 * Shows a payment view model modally and closes when it asks to.
 */
using System.Windows;
using TouchPOS.ViewModels;

namespace TouchPOS.Views;

public partial class PaymentWindow : Window
{
    public PaymentWindow(PaymentViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.RequestClose += Close;
    }
}
