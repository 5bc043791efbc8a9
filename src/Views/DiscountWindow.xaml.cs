/*
 * Binds the discount form to its view model and closes when the view model asks.
 */
using System.Windows;
using TouchPOS.ViewModels;

namespace TouchPOS.Views;

public partial class DiscountWindow : Window
{
    public DiscountWindow(DiscountViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.RequestClose += Close;
    }
}
