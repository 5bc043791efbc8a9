using System.Collections.ObjectModel;
using System.Windows.Input;
using TouchPOS.Models;

namespace TouchPOS.ViewModels;

/** Picker over the registered drivers (the `drivers` table). Clear unassigns — the
    order can sit unassigned while you put it together and go pick the driver. */
public class DriverPickerViewModel : BaseViewModel
{
    public ObservableCollection<Driver> Drivers { get; } = new();

    public Driver? ChosenDriver { get; private set; }
    public bool Confirmed { get; private set; }

    public ICommand PickDriverCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand CloseCommand { get; }

    public event Action? RequestClose;

    /// <summary>
    /// The current driver is accepted but never used; nothing is selected to begin with.
    /// </summary>
    public DriverPickerViewModel(IEnumerable<Driver> drivers, Driver? current = null)
    {
        foreach (var d in drivers) Drivers.Add(d);

        PickDriverCommand = new RelayCommand<Driver>(d =>
        {
            ChosenDriver = d;
            Confirmed = true;
            RequestClose?.Invoke();
        });
        // Confirmed is set with a null driver, so the caller can tell "unassign" apart from a
        // plain close, which leaves Confirmed false.
        ClearCommand = new RelayCommand(() =>
        {
            ChosenDriver = null;
            Confirmed = true;
            RequestClose?.Invoke();
        });
        CloseCommand = new RelayCommand(() => RequestClose?.Invoke());
    }
}
