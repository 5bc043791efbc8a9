/*
 * Hosts item options for the given view model and closes when it raises RequestClose.
 */
using System.Windows;
using TouchPOS.ViewModels;

namespace TouchPOS.Views;

public partial class ItemOptionsWindow : Window
{
    public ItemOptionsWindow(ItemOptionsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.RequestClose += Close;
    }
}
