/*
 * Displays reports and opens VAT windows modally, one through the view model's quarter request and
 * one through a click handler.
 */
using System.Windows;
using TouchPOS.ViewModels;

namespace TouchPOS.Views;

public partial class ReportsWindow : Window
{
    public ReportsWindow(ReportsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.RequestClose += Close;
        vm.RequestVatQuarter += OpenVatQuarter;
    }

    /// <summary>
    /// Handles the view model's VAT quarter request, showing that window without setting an owner.
    /// </summary>
    private void OpenVatQuarter()
    {
        new VatQuarterWindow().ShowDialog();
    }

    private void VatReturn_Click(object sender, RoutedEventArgs e)
    {
        new VatReturnWindow { Owner = this }.ShowDialog();
    }
}
