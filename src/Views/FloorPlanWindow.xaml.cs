using System.Windows;
using System.Windows.Controls;
using TouchPOS.ViewModels;

namespace TouchPOS.Views;

public partial class FloorPlanWindow : Window
{
    private readonly FloorPlanViewModel _vm;

    public FloorPlanWindow(FloorPlanViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // The view model ends this dialog by raising RequestClose.
        vm.RequestClose += Close;
    }

    /// <summary>
    /// Gives the tables' panel one row per GridRow and one column per GridColumn up to the largest
    /// in use, so each table lands in its own cell of the floor layout.
    /// </summary>
    private void TableGrid_Loaded(object sender, RoutedEventArgs e)
    {
        var grid = (Grid)sender;
        grid.RowDefinitions.Clear();
        grid.ColumnDefinitions.Clear();
        int rows = _vm.Tables.Select(t => t.GridRow).DefaultIfEmpty().Max() + 1;
        int cols = _vm.Tables.Select(t => t.GridColumn).DefaultIfEmpty().Max() + 1;
        for (int r = 0; r < rows; r++) grid.RowDefinitions.Add(new RowDefinition());
        for (int c = 0; c < cols; c++) grid.ColumnDefinitions.Add(new ColumnDefinition());
    }
}
