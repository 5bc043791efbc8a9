using System.Collections.ObjectModel;
using System.Windows.Input;
using TouchPOS.Models;

namespace TouchPOS.ViewModels;

/// <summary>
/// Options picker for one menu item, from the screen the till used before it picked options
/// inline. Nothing opens it now.
/// </summary>
public class ItemOptionsViewModel : BaseViewModel
{
    public string ItemName { get; }
    public ObservableCollection<SelectableOption> Options { get; } = new();

    /// <summary>True once the pick was confirmed; the chosen options are those with Selected set.</summary>
    public bool Confirmed { get; private set; }

    public ICommand ToggleCommand { get; }
    public ICommand ConfirmCommand { get; }
    public ICommand CancelCommand { get; }

    public event Action? RequestClose;

    public ItemOptionsViewModel(MenuItem item)
    {
        ItemName = item.Name;
        foreach (var opt in App.Db.GetItemOptions(item.Id)) Options.Add(new SelectableOption(opt));

        ToggleCommand = new RelayCommand<SelectableOption>(o => { if (o != null) o.Selected = !o.Selected; });
        ConfirmCommand = new RelayCommand(() => { Confirmed = true; RequestClose?.Invoke(); });
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke());
    }
}
