/*
 * Groups today's delivery orders into sections for a dispatch screen: one red section of orders
 * without a driver, then one green section per driver name. Load rebuilds everything from the
 * database and sets IsEmpty, and the constructor runs it once. Driver assignment is handed out
 * through an event. The caller reports the choice back through ApplyDriverResult, which stores it,
 * notifies the driver service and reloads.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using TouchPOS.Models;

namespace TouchPOS.ViewModels
{
    public class DispatchSection
    {
        public string Header { get; set; } = "";
        public string HeaderColor { get; set; } = "#F44336";
        public ObservableCollection<OrderSummary> Orders { get; } = new();
    }

    public class DispatchViewModel : BaseViewModel
    {
        public ObservableCollection<DispatchSection> Sections { get; } = new();

        private bool _isEmpty = true;
        public bool IsEmpty
        {
            get => _isEmpty;
            private set => Set(ref _isEmpty, value);
        }

        public ICommand RefreshCommand { get; }
        public ICommand AssignDriverCommand { get; }
        public ICommand CloseCommand { get; }

        public event Action? RequestClose;
        public event Action<OrderSummary>? AssignDriverRequested;

        public DispatchViewModel()
        {
            RefreshCommand = new RelayCommand(() => Load());
            AssignDriverCommand = new RelayCommand<OrderSummary>(o =>
            {
                if (o != null) AssignDriverRequested?.Invoke(o);
            });
            CloseCommand = new RelayCommand(() => RequestClose?.Invoke());
            Load();
        }

        public void Load()
        {
            // Clearing first makes each Load replace the sections rather than append to them.
            Sections.Clear();
            var all = App.Db.GetTodayDeliveryOrders();

            // Null and empty driver names both count as unassigned, mirroring the filter below, so
            // each order lands in exactly one section.
            var unassigned = all.Where(o => string.IsNullOrEmpty(o.DriverName)).ToList();
            if (unassigned.Any())
            {
                var sec = new DispatchSection { Header = "UNASSIGNED", HeaderColor = "#F44336" };
                foreach (var o in unassigned) sec.Orders.Add(o);
                Sections.Add(sec);
            }

            // Sections follow the order of driver names. A driver with no orders today gets no
            // section.
            var byDriver = all.Where(o => !string.IsNullOrEmpty(o.DriverName))
                              .GroupBy(o => o.DriverName)
                              .OrderBy(g => g.Key);
            foreach (var g in byDriver)
            {
                var sec = new DispatchSection { Header = g.Key, HeaderColor = "#2E7D32" };
                foreach (var o in g) sec.Orders.Add(o);
                Sections.Add(sec);
            }

            // True only when today has no delivery orders at all.
            IsEmpty = !Sections.Any();
        }

        public void ApplyDriverResult(OrderSummary order, bool confirmed, Driver? chosenDriver)
        {
            // A cancelled choice leaves the order and the sections as they were.
            if (!confirmed) return;
            // A null driver means unassign: the id is null and the name empty, so the next Load
            // shows the order under UNASSIGNED.
            int? driverId = chosenDriver?.Id;
            string driverName = chosenDriver?.Name ?? "";
            App.Db.UpdateOrderDriver(order.Id, driverId, driverName);
            // Tell the website, which matches the stored order by its id and creation time.
            var stored = App.Db.GetFullOrder(order.Id);
            if (stored != null && chosenDriver != null) Services.DriverPOSService.Assign(chosenDriver, stored.Id, stored.CreatedAt);
            else if (stored != null) Services.DriverPOSService.Unassign(stored.Id, stored.CreatedAt);
            Load();
        }
    }
}
