/*
 * Backs a screen of today's orders. Load reads drivers and today's orders from App.Db, counts all
 * orders and unpaid orders for the filter labels, and fills Orders with either the full list or
 * only the unpaid ones. The selected order decides which commands are enabled and, for delivery
 * orders, preselects the stored driver. Editing, payment and closing are raised as events for the
 * owning view to handle. Reprint and AssignDriver act here and report through Status.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using TouchPOS.Models;

namespace TouchPOS.ViewModels
{
    public class OrdersViewModel : BaseViewModel
    {
        public ObservableCollection<OrderSummary> Orders { get; } = new();
        public ObservableCollection<Driver> Drivers { get; } = new();

        private OrderSummary? _selectedOrder;
        public OrderSummary? SelectedOrder
        {
            get => _selectedOrder;
            // OrderType 2 is treated as delivery throughout. The driver is matched by name against
            // the loaded Drivers, so a missing name or an unknown driver leaves SelectedDriver
            // null.
            set { Set(ref _selectedOrder, value); OnPropertyChanged(nameof(IsDeliverySelected)); if (value?.OrderType == 2 && !string.IsNullOrEmpty(value.DriverName)) SelectedDriver = Drivers.FirstOrDefault(d => d.Name == value.DriverName); else SelectedDriver = null; }
        }
        private Driver? _selectedDriver;
        public Driver? SelectedDriver { get => _selectedDriver; set => Set(ref _selectedDriver, value); }

        private string _status = "";
        public string Status { get => _status; private set => Set(ref _status, value); }
        public bool IsDeliverySelected => _selectedOrder?.OrderType == 2;

        public ICommand RefreshCommand { get; }
        public ICommand ReprintCommand { get; }
        public ICommand AssignDriverCommand { get; }
        public ICommand CloseCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand TakePaymentCommand { get; }
        public ICommand FilterAllCommand { get; }
        public ICommand FilterUnpaidCommand { get; }

        private bool _unpaidOnly;
        /// <summary>
        /// The counts behind both labels change only in Load, so the filter commands set this and
        /// then reload.
        /// </summary>
        public bool UnpaidOnly { get => _unpaidOnly; private set { Set(ref _unpaidOnly, value); OnPropertyChanged(nameof(AllLabel)); OnPropertyChanged(nameof(UnpaidLabel)); } }
        private int _allCount, _unpaidCount;
        public string AllLabel => $"ALL ({_allCount})";
        public string UnpaidLabel => $"NOT PAID ({_unpaidCount})";
        public event Action<int>? TakePaymentRequested;

        /// <summary>
        /// Full edit rights go to admins, to staff allowed to edit, and apply when no staff member
        /// is logged in. Anyone else gets the limited mode, and this flag travels with
        /// EditRequested.
        /// </summary>
        public bool CanEditAmounts => App.CurrentStaff == null || App.CurrentStaff.IsAdmin || App.CurrentStaff.CanEditOrders;
        public string EditLabel => CanEditAmounts ? "EDIT ORDER" : "CHANGE PAYMENT";

        public event Action<int, bool>? EditRequested;
        public event Action? RequestClose;

        public OrdersViewModel()
        {
            RefreshCommand = new RelayCommand(Load);
            ReprintCommand = new RelayCommand(Reprint, () => SelectedOrder != null);
            AssignDriverCommand = new RelayCommand(AssignDriver, () => SelectedOrder?.OrderType == 2 && SelectedDriver != null);
            CloseCommand = new RelayCommand(() => RequestClose?.Invoke());
            EditCommand = new RelayCommand(() => { if (SelectedOrder != null) EditRequested?.Invoke(SelectedOrder.Id, CanEditAmounts); }, () => SelectedOrder != null);
            TakePaymentCommand = new RelayCommand(() => { if (SelectedOrder != null) TakePaymentRequested?.Invoke(SelectedOrder.Id); }, () => SelectedOrder?.IsUnpaid ?? false);
            FilterAllCommand = new RelayCommand(() => { UnpaidOnly = false; Load(); });
            FilterUnpaidCommand = new RelayCommand(() => { UnpaidOnly = true; Load(); });
            Load();
        }

        public void Load()
        {
            // Drivers load first so the SelectedOrder setter can match driver names against a
            // current list.
            Drivers.Clear();
            foreach (var d in App.Db.GetDrivers()) Drivers.Add(d);
            Orders.Clear();
            var all = App.Db.GetOrdersByDate(DateTime.Today);
            // Counts use the unfiltered list. With 12 orders, 3 of them unpaid, the labels read
            // ALL (12) and NOT PAID (3) under either filter.
            _allCount = all.Count;
            _unpaidCount = all.Count(o => o.IsUnpaid);
            foreach (var o in UnpaidOnly ? all.Where(o => o.IsUnpaid) : all)
                Orders.Add(o);
            OnPropertyChanged(nameof(AllLabel));
            OnPropertyChanged(nameof(UnpaidLabel));
            // The selection is reset because the previous OrderSummary object is no longer in
            // Orders after the reload.
            SelectedOrder = null;
            SelectedDriver = null;
        }

        private async void Reprint()
        {
            if (SelectedOrder == null) return;
            var full = App.Db.GetFullOrder(SelectedOrder.Id);
            if (full == null) { Status = "Order not found."; return; }
            var settings = App.Db.GetSettings();
            Status = "Reprinting...";
            var ok = await TouchPOS.Services.PrintService.PrintReceiptAsync(full, settings);
            Status = ok ? "Receipt reprinted." : "Printer not configured or unreachable.";
        }

        private void AssignDriver()
        {
            if (SelectedOrder == null || SelectedDriver == null) return;
            App.Db.SetOrderDriver(SelectedOrder.Id, SelectedDriver.Id, SelectedDriver.Name);
            // Tell the website, which matches the stored order by its id and creation time.
            if (App.Db.GetFullOrder(SelectedOrder.Id) is { } stored) Services.DriverPOSService.Assign(SelectedDriver, stored.Id, stored.CreatedAt);
            Status = $"Driver {SelectedDriver.Name} assigned to order #{SelectedOrder.Id}.";
            // Reloading shows the new driver but clears the selection, while Status keeps the
            // message set above.
            Load();
        }
    }
}
