/*
 * Shows the stored tables so one can be picked. Selecting a table highlights it and, if it's
 * occupied, fetches its open order. Confirming marks the table occupied and saves it, freeing
 * saves it as free, and opening the bill just hands the name back. Confirm, open bill and cancel
 * each raise RequestClose, after which the caller reads ChosenTable, which stays null on cancel.
 * TableViewModel wraps each stored table and keeps its status separately, so changes show at once
 * and are written back through ToModel.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using TouchPOS.Models;

namespace TouchPOS.ViewModels;

public class FloorPlanViewModel : BaseViewModel
{
    public event Action? RequestClose;

    public ObservableCollection<TableViewModel> Tables { get; } = new();

    private TableViewModel? _selectedTable;
    public TableViewModel? SelectedTable
    {
        get => _selectedTable;
        set => Set(ref _selectedTable, value);
    }

    // What was actually chosen, kept for the caller once the window has closed.
    public string? ChosenTable { get; private set; }

    public bool TableSelected => SelectedTable != null;
    public bool SelectedTableIsOccupied => SelectedTable?.Status == TableStatus.Occupied;
    /// <summary>
    /// An open bill only counts while the selected table is still occupied, so freeing the table
    /// hides it.
    /// </summary>
    public bool HasOpenBill => FoundOpenOrder != null && SelectedTableIsOccupied;

    /** Set once a table is selected, if that table already has an open bill on it. */
    public Order? FoundOpenOrder { get; private set; }

    public ICommand SelectTableCommand { get; }
    public ICommand ConfirmCommand { get; }
    public ICommand FreeTableCommand { get; }
    public ICommand OpenBillCommand { get; }
    public ICommand CancelCommand { get; }

    public FloorPlanViewModel()
    {
        SelectTableCommand = new RelayCommand<TableViewModel>(t =>
        {
            // The previous table is unmarked first, so only one tile shows as selected.
            if (SelectedTable != null) SelectedTable.IsSelected = false;
            SelectedTable = t;
            // This is cleared before the lookup, so a free table never carries the previous
            // table's order.
            FoundOpenOrder = null;
            if (t != null)
            {
                t.IsSelected = true;
                if (t.Status == TableStatus.Occupied)
                    FoundOpenOrder = App.Db.GetOpenOrderForTable(t.Name);
            }
            OnPropertyChanged(nameof(TableSelected));
            OnPropertyChanged(nameof(SelectedTableIsOccupied));
            OnPropertyChanged(nameof(HasOpenBill));
        });

        ConfirmCommand = new RelayCommand(() =>
        {
            if (SelectedTable != null)
            {
                ChosenTable = SelectedTable.Name;
                // Confirming marks the table occupied and writes it straight back to the database.
                SelectedTable.Status = TableStatus.Occupied;
                App.Db.SaveTable(SelectedTable.ToModel());
            }
            RequestClose?.Invoke();
        }, () => TableSelected);

        FreeTableCommand = new RelayCommand(() =>
        {
            if (SelectedTable is null) return;
            SelectedTable.Status = TableStatus.Free;
            App.Db.SaveTable(SelectedTable.ToModel());
            // Freeing also drops the found order, so OpenBillCommand can no longer run for this
            // table.
            FoundOpenOrder = null;
            OnPropertyChanged(nameof(SelectedTableIsOccupied));
            OnPropertyChanged(nameof(HasOpenBill));
        }, () => SelectedTable?.Status == TableStatus.Occupied);

        OpenBillCommand = new RelayCommand(() =>
        {
            if (SelectedTable != null) ChosenTable = SelectedTable.Name;
            RequestClose?.Invoke();
        }, () => HasOpenBill);

        CancelCommand = new RelayCommand(() => RequestClose?.Invoke());

        Load();
    }

    private void Load()
    {
        Tables.Clear();
        foreach (var t in App.Db.GetTables())
            Tables.Add(new TableViewModel(t));
    }
}

public class TableViewModel : BaseViewModel
{
    private readonly Table _model;

    private bool _isSelected;
    /// <summary>
    /// Status is held apart from the model so it can change here and raise notifications, while
    /// _model keeps the status it was loaded with.
    /// </summary>
    private TableStatus _status;

    public int Id => _model.Id;
    public string Name => _model.Name;
    public int GridRow => _model.GridRow;
    public int GridColumn => _model.GridColumn;

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    public TableStatus Status
    {
        get => _status;
        set
        {
            Set(ref _status, value);
            OnPropertyChanged(nameof(StatusColor));
            OnPropertyChanged(nameof(StatusLabel));
        }
    }

    /// <summary>
    /// Any status other than the three named ones gets the last colour and an empty label.
    /// </summary>
    public string StatusColor => Status switch
    {
        TableStatus.Free     => "#4CAF50",
        TableStatus.Occupied => "#F44336",
        TableStatus.Reserved => "#FF9800",
        _                    => "#607D8B"
    };

    public string StatusLabel => Status switch
    {
        TableStatus.Free     => "Free",
        TableStatus.Occupied => "Occupied",
        TableStatus.Reserved => "Reserved",
        _                    => ""
    };

    public TableViewModel(Table model)
    {
        _model = model;
        _status = model.Status;
    }

    /// <summary>
    /// Builds a fresh Table for saving, copying the stored fields but taking the current status.
    /// </summary>
    public Table ToModel() => new()
    {
        Id = _model.Id,
        Name = _model.Name,
        Status = _status,
        Covers = _model.Covers,
        GridRow = _model.GridRow,
        GridColumn = _model.GridColumn
    };
}
