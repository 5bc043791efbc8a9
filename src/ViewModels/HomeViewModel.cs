using System.Collections.ObjectModel;
using System.Windows.Input;
using TouchPOS.Models;

namespace TouchPOS.ViewModels;

/// <summary>
/// Home screen: the staff login tiles and the order types that can be started from the settings.
/// </summary>
public class HomeViewModel : BaseViewModel
{
    private AppSettings _settings;

    public ObservableCollection<Staff> StaffMembers { get; } = new();

    public Staff? CurrentStaff => App.CurrentStaff;
    public bool IsLoggedIn => App.CurrentStaff != null;
    /// <summary>
    /// Once any staff are set up, someone has to log in before an order can be started.
    /// </summary>
    public bool NeedsLogin => StaffMembers.Count > 0 && App.CurrentStaff == null;

    public string RestaurantName => _settings.RestaurantName;
    public bool ShowEatIn => _settings.OrderTypeEatIn;
    public bool ShowCollection => _settings.OrderTypeCollection;
    /// <summary>
    /// Delivery also needs DeliveryEnabled, the master switch for delivery.
    /// </summary>
    public bool ShowDelivery => _settings.OrderTypeDelivery && _settings.DeliveryEnabled;

    public ICommand EatInCommand { get; }
    public ICommand CollectionCommand { get; }
    public ICommand DeliveryCommand { get; }
    public ICommand LogoutCommand { get; }

    public event Action<OrderType>? OrderSelected;

    public HomeViewModel()
    {
        _settings = App.Db.GetSettings();
        foreach (var s in App.Db.GetAllStaff()) StaffMembers.Add(s);

        EatInCommand = new RelayCommand(() => OrderSelected?.Invoke(OrderType.EatIn), () => !NeedsLogin);
        CollectionCommand = new RelayCommand(() => OrderSelected?.Invoke(OrderType.Collection), () => !NeedsLogin);
        DeliveryCommand = new RelayCommand(() => OrderSelected?.Invoke(OrderType.Delivery), () => !NeedsLogin);
        LogoutCommand = new RelayCommand(() =>
        {
            App.CurrentStaff = null;
            NotifyLogin();
        });
    }

    public void LoginStaff(Staff staff)
    {
        App.CurrentStaff = staff;
        NotifyLogin();
    }

    /// <summary>
    /// Re-reads the staff and the settings, after the settings window may have changed them.
    /// </summary>
    public void Reload()
    {
        _settings = App.Db.GetSettings();
        StaffMembers.Clear();
        foreach (var s in App.Db.GetAllStaff()) StaffMembers.Add(s);
        // An empty name refreshes every binding on this view model.
        OnPropertyChanged(string.Empty);
        CommandManager.InvalidateRequerySuggested();
    }

    private void NotifyLogin()
    {
        OnPropertyChanged(nameof(CurrentStaff));
        OnPropertyChanged(nameof(IsLoggedIn));
        OnPropertyChanged(nameof(NeedsLogin));
        // The order buttons depend on the login, so they are re-checked now.
        CommandManager.InvalidateRequerySuggested();
    }
}
