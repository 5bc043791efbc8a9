/*
 * Binds the price editing form to its view model and closes when the view model asks.
 */
using System.Windows;
using TouchPOS.ViewModels;

namespace TouchPOS.Views;

public partial class EditPriceWindow : Window
{
    public EditPriceWindow(EditPriceViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.RequestClose += Close;
    }
}
