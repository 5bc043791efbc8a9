/*
 * Runs the till screen: the order being built, the category and item grids, the option picker, and
 * the totals the view binds to. Taps flow from categories through AddItem, or through the options
 * panel and ConfirmOptions, into OrderItems, and changes that can move money call NotifyTotals so
 * the computed subtotal, VAT, delivery charge and total are re-read. Sending to the kitchen saves
 * the running order as open and prints only the quantities added since the last send, tracked by a
 * snapshot list. Payment saves the order as paid, prints, frees an eat-in table and resets the
 * screen. Customer, driver, discount, price, settings and reports open as modal dialogs whose
 * results are copied back; the floor plan is raised as an event and answered through
 * HandleFloorPlanResult.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Threading;
using System.Collections.Generic;
using TouchPOS.Models;
using TouchPOS.Views;
using TouchPOS.Services;

namespace TouchPOS.ViewModels
{
    /// <summary>
    /// Settings are read in the constructor and again only in ReloadSettings, so every tax and
    /// delivery rule comes from that cached copy.
    /// </summary>
    public class MainViewModel : BaseViewModel
    {
        private Category? _selectedCategory;
        /// <summary>
        /// Zero means nothing has been saved yet. SendToKitchen or LoadExistingOrder give it the
        /// database Id, and BuildCurrentOrder copies it so later saves update that row.
        /// </summary>
        private int _loadedOrderId = 0;   // set when resuming an existing table tab
        /// <summary>
        /// Kept with the Id so a resumed or already sent order keeps its daily number and creation
        /// time on every later save.
        /// </summary>
        private int _loadedDailyNumber = 0;
        private DateTime? _loadedCreatedAt = null;
        private OrderType _orderType = OrderType.EatIn;
        /// <summary>
        /// Its postcode and address feed DeliveryCharge and MatchedZone, so changing the customer
        /// can change the totals.
        /// </summary>
        private Customer? _currentCustomer;
        private Driver? _selectedDriver;
        private AppSettings _settings;
        private decimal _discountAmount = 0;
        /// <summary>
        /// The menu item waiting in the options panel. ConfirmOptions turns it into a line and
        /// clears it; cancelling leaves it set until the next item with options replaces it.
        /// </summary>
        private MenuItem? _pendingItem;
        private bool _isItemsVisible = false;
        private bool _isOptionsVisible = false;
        /// <summary>
        /// No and Free exclude each other through their property setters, and each lasts for a
        /// single option tap.
        /// </summary>
        private bool _isNoMode = false;
        private bool _isFreeMode = false;

        // ── Collections ──────────────────────────────────────
        public ObservableCollection<Category> Categories { get; } = new();
        /// <summary>
        /// One list per RowGroup, in ascending RowGroup order, rebuilt by LoadCategories.
        /// </summary>
        public ObservableCollection<List<Category>> CategoryRows { get; } = new();
        public ObservableCollection<MenuItem> MenuItems { get; } = new();
        /// <summary>
        /// The live basket. Subtotal sums it, and BuildCurrentOrder copies its lines into each
        /// saved order.
        /// </summary>
        public ObservableCollection<OrderItem> OrderItems { get; } = new();


        // ── Items sent to kitchen this session (for delta printing) ──
        private List<OrderItem> _sentToKitchenItems = new();
        // ── Properties ───────────────────────────────────────
        private string _tableNumber = "";
        public Category? SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                // The item grid reloads on every assignment, even when the same category is chosen
                // again.
                Set(ref _selectedCategory, value);
                LoadMenuItems();
            }
        }
        /// <summary>
        /// True once the order has a database Id, either from a resumed tab or after the first
        /// kitchen send.
        /// </summary>
        public bool HasOpenTab => _loadedOrderId > 0;

        public string TableNumber
        {
            get => _tableNumber;
            // TableDisplay is derived from the same field, so it is raised here too.
            set { Set(ref _tableNumber, value); OnPropertyChanged(nameof(TableDisplay)); }
        }
        public string TableDisplay
            => !string.IsNullOrEmpty(_tableNumber) ? _tableNumber : "No Table";
        private string _clerkName = "Staff";
        public string ClerkName { get => _clerkName; set => Set(ref _clerkName, value); }

        private string _kitchenNote = "";
        public string KitchenNote { get => _kitchenNote; set => Set(ref _kitchenNote, value); }

        public ObservableCollection<SelectableOption> AvailableOptions { get; } = new();
        /// <summary>
        /// Switches once a snapshot exists, that is after a kitchen send or after loading an
        /// existing order. Code that replaces the snapshot raises this name by hand.
        /// </summary>
        public string KitchenButtonLabel
            => _sentToKitchenItems.Count > 0 ? "UPDATE KITCHEN" : "SEND TO KITCHEN";

        private string _pendingItemNote = "";
        public string PendingItemNote { get => _pendingItemNote; set => Set(ref _pendingItemNote, value); }

        // ── Permissions ──────────────────────────────────────
        public bool CanAccessReports
            => App.CurrentStaff == null || App.CurrentStaff.IsAdmin || App.CurrentStaff.CanAccessReports;

        /// <summary>
        /// Each permission is granted when nobody is logged in, when the staff member is an admin,
        /// or when that member's own flag allows it.
        /// </summary>
        public bool CanAccessSettings
            => App.CurrentStaff == null || App.CurrentStaff.IsAdmin || App.CurrentStaff.CanAccessSettings;

        public bool CanApplyDiscount
            => App.CurrentStaff == null || App.CurrentStaff.IsAdmin || App.CurrentStaff.CanApplyDiscount;

        /// <summary>
        /// Refreshed every second by the timer started in the constructor.
        /// </summary>
        private string _currentTime = DateTime.Now.ToString("HH:mm");
        public string CurrentTime { get => _currentTime; set => Set(ref _currentTime, value); }

        public OrderType OrderType
        {
            get => _orderType;
            set
            {
                Set(ref _orderType, value);
                // Eat in drops both the customer and the driver. Collection keeps the customer but
                // loses the driver through the next check, so only a delivery order keeps one.
                if (value == OrderType.EatIn)
                {
                    CurrentCustomer = null;
                    SelectedDriver = null;
                }
                if (value != OrderType.Delivery)
                    SelectedDriver = null;
                OnPropertyChanged(nameof(IsEatIn));
                OnPropertyChanged(nameof(IsCollectionOrDelivery));
                OnPropertyChanged(nameof(IsDelivery));
                OnPropertyChanged(nameof(DriverDisplay));
                OnPropertyChanged(nameof(EatInColor));
                OnPropertyChanged(nameof(ShowEatInPill));
                OnPropertyChanged(nameof(CollectionColor));
                OnPropertyChanged(nameof(DeliveryColor));
                OnPropertyChanged(nameof(OrderTypeDisplay));
                OnPropertyChanged(nameof(HasCustomerInfo));
                // The delivery charge depends on the order type, so all totals are re-read.
                NotifyTotals();
            }
        }

        public bool IsEatIn => _orderType == OrderType.EatIn;
        public bool IsCollectionOrDelivery => _orderType != OrderType.EatIn;
        public bool IsDelivery => _orderType == OrderType.Delivery;
        public string EatInColor => _orderType == OrderType.EatIn ? "#4CAF50" : "#14FFFFFF";
        public string CollectionColor => _orderType == OrderType.Collection ? "#FF9800" : "#14FFFFFF";
        public string DeliveryColor => _orderType == OrderType.Delivery ? "#2196F3" : "#14FFFFFF";
        /// <summary>
        /// The eat-in pill stays visible while eat in is the current type, even when the setting
        /// turns it off.
        /// </summary>
        public bool ShowEatInPill => _settings.OrderTypeEatIn || _orderType == OrderType.EatIn;
        public string RestaurantName => _settings.RestaurantName;

        public string OrderTypeDisplay => _orderType switch
        {
            OrderType.Collection => "COLLECTION",
            OrderType.Delivery => "DELIVERY",
            _ => "EAT IN"
        };

        public Customer? CurrentCustomer
        {
            get => _currentCustomer;
            set
            {
                Set(ref _currentCustomer, value);
                OnPropertyChanged(nameof(CustomerDisplay));
                OnPropertyChanged(nameof(HasCustomerInfo));
                // A different customer can change the postcode or address used for delivery
                // pricing.
                NotifyTotals();
            }
        }

        public string CustomerDisplay => _currentCustomer != null
            ? _currentCustomer.Name : "CUSTOMER";

        /// <summary>
        /// Depends only on the order type: collection and delivery show customer details whether or
        /// not a customer is chosen.
        /// </summary>
        public bool HasCustomerInfo => _orderType != OrderType.EatIn;

        public Driver? SelectedDriver
        {
            get => _selectedDriver;
            set { Set(ref _selectedDriver, value); OnPropertyChanged(nameof(DriverDisplay)); }
        }
        public string DriverDisplay => _selectedDriver != null ? _selectedDriver.Name : "DRIVER";

        // ── Totals ───────────────────────────────────────────
        public decimal Subtotal => OrderItems.Sum(i => i.LineTotal);

        // Tax—only applied when VAT is enabled
        public decimal TaxAmount => _settings.VatEnabled
            ? (!_settings.VatInclusive
                ? (Subtotal + (_settings.VatOnDelivery ? DeliveryCharge : 0)) * _settings.TaxRate
                : (Subtotal + (_settings.VatOnDelivery ? DeliveryCharge : 0)) * _settings.TaxRate / (1m + _settings.TaxRate))
            : 0;

        /// <summary>
        /// The setter is used by the discount dialog and the remove command. ClearOrder,
        /// HandleFloorPlanResult and LoadExistingOrder write the field directly and raise totals
        /// themselves.
        /// </summary>
        public decimal DiscountAmount
        {
            get => _discountAmount;
            private set { Set(ref _discountAmount, value); NotifyTotals(); }
        }

        public bool HasDiscount => _discountAmount > 0;

        public string DiscountLabel
            => _discountAmount > 0
                ? $"-{_settings.Currency}{_discountAmount:F2}"
                : "";
        public decimal DeliveryCharge
        {
            get
            {
                // Checks run in this order: a non-delivery order or delivery switched off gives 0,
                // then the free threshold, then a matched web zone fee, then a positive postcode
                // charge, then the flat rate. With a threshold of 25 and a subtotal of 30 the
                // charge is 0 before any zone is looked at.
                if (_orderType != OrderType.Delivery || !_settings.DeliveryEnabled) return 0;
                // Delivery is free once the basket reaches the minimum spend.
                if (_settings.FreeDeliveryThreshold > 0 && Subtotal >= _settings.FreeDeliveryThreshold) return 0;
                // 1) WebZone order-specific zone.
                var zone = MatchedZone;
                if (zone != null) return zone.Fee;
                // 2) Postcode area pricing.
                if (_settings.UseAreaPricing)
                {
                    var postcode = _currentCustomer?.Postcode;
                    if (!string.IsNullOrWhiteSpace(postcode))
                    {
                        var zoneCharge = App.Db.GetDeliveryChargeForPostcode(postcode);
                        // A null or zero postcode charge falls through to the flat rate; it does
                        // not make delivery free.
                        if (zoneCharge is > 0) return zoneCharge.Value;
                    }
                }
                // 3) Flat rate fallback.
                return _settings.DeliveryCharge;
            }
        }

        /// <summary>
        /// The WebZone zone the current customer's address falls into, or null
        /// for EatIn/Collection or when no zone covers the address.
        /// </summary>
        public WebZone? MatchedZone
        {
            get
            {
                // Recomputed from the customer's full address on each read, so it follows the
                // current customer and order type.
                if (_orderType != OrderType.Delivery || _currentCustomer == null) return null;
                return WebZoneService.Match(_currentCustomer.FullAddress);
            }
        }

        /// <summary>
        /// Exclusive VAT is added on top: with a subtotal of 20, no delivery and a rate of 0.2, tax
        /// is 4 and the total is 24. Inclusive VAT is only extracted, 20 × 0.2 ÷ 1.2 ≈ 3.33, and
        /// the total stays 20. With VatOnDelivery the delivery charge is taxed as well. The
        /// discount is subtracted last and the result is floored at zero, so a subtotal of 10 with
        /// a discount of 15 gives 0.
        /// </summary>
        public decimal Total => Math.Max(0,
            ((_settings.VatInclusive || !_settings.VatEnabled) ? Subtotal + DeliveryCharge : Subtotal + TaxAmount + DeliveryCharge) - _discountAmount);

        /// <summary>
        /// Follows VatInclusive alone, whether or not VAT is enabled.
        /// </summary>
        public string VatLabel
            => _settings.VatInclusive ? "VAT incl." : "VAT";
        public bool HasDeliveryCharge => DeliveryCharge > 0;

        // Navigation state
        public bool IsItemsVisible
        {
            get => _isItemsVisible;
            private set
            {
                Set(ref _isItemsVisible, value);
                OnPropertyChanged(nameof(IsCategoryView));
                OnPropertyChanged(nameof(IsItemsViewActive));
            }
        }
        /// <summary>
        /// The category grid shows only when neither the item grid nor the options panel is open,
        /// so both setters raise this name.
        /// </summary>
        public bool IsCategoryView => !_isItemsVisible && !_isOptionsVisible;

        // Options state
        public bool IsItemsViewActive => _isItemsVisible && !_isOptionsVisible;
        public bool IsOptionsVisible
        {
            get => _isOptionsVisible;
            private set
            {
                Set(ref _isOptionsVisible, value);
                OnPropertyChanged(nameof(IsCategoryView));
                OnPropertyChanged(nameof(IsItemsViewActive));
            }
        }
        /// <summary>
        /// Empty when no item is pending.
        /// </summary>
        public string OptionsItemName => _pendingItem?.Name ?? "";

        /// <summary>
        /// Groups AvailableOptions by SetName so the panel can render set headings.
        /// Populated when an item with options is tapped.
        /// </summary>
        public ICollectionView AvailableOptionsView { get; }

        // ── Modifier commands ────────────────────────────────
        public ICommand ToggleOptionCommand { get; }
        public ICommand ToggleNoModeCommand { get; }
        public ICommand ToggleFreeModeCommand { get; }
        public ICommand ConfirmOptionsCommand { get; }
        public ICommand CancelOptionsCommand { get; }
        /// <summary>
        /// Turning one mode on switches the other off; turning a mode off leaves the other
        /// untouched.
        /// </summary>
        public bool IsNoMode { get => _isNoMode; set { Set(ref _isNoMode, value); if (value) IsFreeMode = false; } }
        public bool IsFreeMode { get => _isFreeMode; set { Set(ref _isFreeMode, value); if (value) IsNoMode = false; } }

        // ── Commands ─────────────────────────────────────────
        public ICommand AddItemCommand { get; }
        public ICommand RemoveItemCommand { get; }
        public ICommand IncreaseQtyCommand { get; }
        public ICommand DecreaseQtyCommand { get; }
        public ICommand ClearOrderCommand { get; }
        public ICommand ApplyDiscountCommand { get; }
        public ICommand RemoveDiscountCommand { get; }
        public ICommand PayCommand { get; }
        public ICommand SendToKitchenCommand { get; }
        public ICommand SelectCategoryCommand { get; }
        public ICommand OpenFloorPlanCommand { get; }
        public ICommand OpenCustomerCommand { get; }
        public ICommand OpenSettingsCommand { get; }
        public ICommand OpenReportsCommand { get; }
        public ICommand OpenDriverCommand { get; }
        public ICommand OpenOrdersCommand { get; }
        public ICommand OpenCashDrawerCommand { get; }
        public ICommand EditItemPriceCommand { get; }
        public ICommand BackToCategoriesCommand { get; }

        public MainViewModel()
        {
            // Settings must load before anything reads totals, RestaurantName or ShowEatInPill,
            // since those dereference _settings.
            _settings = App.Db.GetSettings();

            if (App.CurrentStaff != null)
                _clerkName = App.CurrentStaff.Name;

            // Set up the grouped options view once so the group descriptions
            // survive all panel visibility toggles.
            var optionsView = CollectionViewSource.GetDefaultView(AvailableOptions);
            // Options are grouped by the SetName of each wrapped option, so each option set gets
            // its own heading in the panel.
            optionsView.GroupDescriptions.Add(new PropertyGroupDescription("Option.SetName"));
            AvailableOptionsView = optionsView;

            AddItemCommand = new RelayCommand<MenuItem>(AddItem);
            RemoveItemCommand = new RelayCommand<OrderItem>(RemoveItem);
            IncreaseQtyCommand = new RelayCommand<OrderItem>(IncreaseQty);
            DecreaseQtyCommand = new RelayCommand<OrderItem>(DecreaseQty);
            ClearOrderCommand = new RelayCommand(ClearOrder);
            // Discount and payment are enabled only while the basket holds at least one line.
            ApplyDiscountCommand = new RelayCommand(OpenDiscount, () => OrderItems.Count > 0);
            RemoveDiscountCommand = new RelayCommand(() => DiscountAmount = 0);
            PayCommand = new RelayCommand(OpenPayment, () => OrderItems.Count > 0);
            // Sending is offered only for eat-in orders with a table and at least one line.
            // OpenPayment calls SendToKitchen directly, so this check does not apply there.
            SendToKitchenCommand = new RelayCommand(SendToKitchen,
                () => IsEatIn && OrderItems.Count > 0 && !string.IsNullOrEmpty(TableNumber));
            SelectCategoryCommand = new RelayCommand<Category>(c =>
            {
                SelectedCategory = c;
                // Choosing a category also switches the panel from categories to items.
                IsItemsVisible = true;
            });
            BackToCategoriesCommand = new RelayCommand(() => IsItemsVisible = false);
            OpenFloorPlanCommand = new RelayCommand(OpenFloorPlan);
            OpenCustomerCommand = new RelayCommand(OpenCustomer);
            OpenSettingsCommand = new RelayCommand(OpenSettings);
            OpenReportsCommand = new RelayCommand(OpenReports);
            OpenDriverCommand = new RelayCommand(OpenDriver);
            OpenOrdersCommand = new RelayCommand(OpenOrdersPanel);
            OpenCashDrawerCommand = new RelayCommand(OpenCashDrawer);
            EditItemPriceCommand = new RelayCommand<OrderItem>(EditItemPrice);
            // A tap on an unselected option selects it with the current No or Free mode. A tap on
            // a selected option while a mode is active re-marks it in that mode. A tap on a
            // selected option with no mode active deselects it and clears both marks.
            ToggleOptionCommand = new RelayCommand<SelectableOption>(o =>
            {
                if (o == null) return;
                if (!o.Selected)
                {
                    o.Selected = true;
                    o.IsNo = _isNoMode;
                    o.IsFree = _isFreeMode;
                }
                else if (o.Selected && _isNoMode)
                {
                    o.IsNo = true;
                    o.IsFree = false;
                }
                else if (o.Selected && _isFreeMode)
                {
                    o.IsFree = true;
                    o.IsNo = false;
                }
                else
                {
                    // deselect
                    o.Selected = false;
                    o.IsNo = false;
                    o.IsFree = false;
                }
                // Reset modes after use
                IsNoMode = false;
                // Both modes reset after every tap, so No or Free applies only to the next tap.
                IsFreeMode = false;
            });
            ToggleNoModeCommand = new RelayCommand(() => IsNoMode = !IsNoMode);
            ToggleFreeModeCommand = new RelayCommand(() => IsFreeMode = !IsFreeMode);
            ConfirmOptionsCommand = new RelayCommand(ConfirmOptions);
            // Cancelling hides the panel but keeps the pending item and any ticks until another
            // item with options replaces them.
            CancelOptionsCommand = new RelayCommand(() =>
            {
                IsOptionsVisible = false;
                IsNoMode = false; IsFreeMode = false; // reset modes
            });

            LoadCategories();

            // Clock - update time every second
            var clockTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            // Only hours and minutes are shown, so the one-second tick keeps the text within a
            // second of each new minute.
            clockTimer.Tick += (_, _) => CurrentTime = DateTime.Now.ToString("HH:mm");
            clockTimer.Start();
        }

        /// <summary>
        /// Rebuilds both the flat list and the row groups. The synthetic ALL entry has Id 0 and
        /// sits first in row 0, and LoadMenuItems treats Id 0 as every item.
        /// </summary>
        private void LoadCategories()
        {
            Categories.Clear();
            var all = new Category { Id = 0, Name = "ALL", Color = "#607D8B", RowGroup = 0 };
            Categories.Add(all);
            foreach (var c in App.Db.GetCategories()) Categories.Add(c);

            // Group into rows by RowGroup for WrapPanel layout
            CategoryRows.Clear();
            // GroupBy keeps categories in their original order within a row, and the rows are
            // sorted by RowGroup.
            foreach (var g in Categories
                .GroupBy(c => c.RowGroup)
                .OrderBy(g => g.Key))
            {
                CategoryRows.Add(g.ToList());
            }
        }

        private void LoadMenuItems()
        {
            MenuItems.Clear();

            // A selected category with Id 0 asks for all items; any other selection passes its Id.
            var items = _selectedCategory?.Id == 0
                ? App.Db.GetMenuItems()
                : App.Db.GetMenuItems(_selectedCategory?.Id);

            foreach (var i in items) MenuItems.Add(i);
        }

        /// <summary>
        /// Items with options are parked in _pendingItem and shown in the options panel, and they
        /// become a line only in ConfirmOptions. Other items merge into an existing plain line of
        /// the same menu item or start a new line at quantity 1.
        /// </summary>
        private void AddItem(MenuItem? item)
        {
            if (item == null) return;

            var options = App.Db.GetItemOptions(item.Id);
            if (options.Count > 0)
            {
                _pendingItem = item;
                // Cleared first so options from the previously tapped item don't carry over.
                AvailableOptions.Clear();
                foreach (var opt in options)
                    AvailableOptions.Add(new SelectableOption(opt));
                OnPropertyChanged(nameof(OptionsItemName));
                IsOptionsVisible = true;  // show taps only, stay on category view
                return;
            }

            // Lines with options are never merged here. Two taps on a plain item give one line of
            // 2, but two confirmed option picks give two separate lines.
            var existing = OrderItems.FirstOrDefault(o => o.MenuItemId == item.Id && !o.HasOptions);
            if (existing != null) { existing.Quantity++; Refresh(existing); }
            else OrderItems.Add(new OrderItem
            {
                MenuItemId = item.Id,
                Name = item.Name,
                UnitPrice = item.Price,
                Quantity = 1
            });

            // After a plain add the panel goes back to categories.
            IsItemsVisible = false;
            NotifyTotals();
        }

        /// <summary>
        /// Always adds a new line at quantity 1. Only ticks that are neither No nor Free are
        /// charged: Cheese at 0.50 plus Onion marked No at 0.30 gives an options charge of 0.50.
        /// The option strings also take part in the kitchen matching key.
        /// </summary>
        private void ConfirmOptions()
        {
            if (_pendingItem == null) return;

            var selected = AvailableOptions
                .Where(o => o.Selected)
                .ToList();

            OrderItems.Add(new OrderItem
            {
                MenuItemId = _pendingItem.Id,
                Name = _pendingItem.Name,
                UnitPrice = _pendingItem.Price,
                Quantity = 1,
                Options = selected
                    .Select(o => o.Option.SetName + "::" + o.DisplayName)  // SetName::DisplayName
                    .ToList(),
                OptionsCharge = selected
                    .Where(o => !o.IsNo && !o.IsFree)
                    .Sum(o => o.Option.ExtraCharge),
                Notes = string.IsNullOrWhiteSpace(_pendingItemNote)
                    ? null
                    : _pendingItemNote
            });

            IsOptionsVisible = false;
            IsItemsVisible = false;
            _pendingItem = null;
            _pendingItemNote = "";
            // The note field is cleared directly, so PendingItemNote is raised by hand to empty
            // the note box.
            OnPropertyChanged(nameof(PendingItemNote));
            IsNoMode = false; IsFreeMode = false; // reset
            NotifyTotals();
        }

        /// <summary>
        /// The dialog starts from the current unit price, and a cancelled dialog changes nothing. A
        /// confirmed price is set on this line only, and Refresh redraws it.
        /// </summary>
        private void EditItemPrice(OrderItem? item)
        {
            if (item == null) return;
            var vm = new EditPriceViewModel(item.UnitPrice);
            var win = new EditPriceWindow(vm);
            win.ShowDialog();
            if (!vm.Confirmed) return;
            item.UnitPrice = vm.NewPrice;
            Refresh(item);
            NotifyTotals();
        }

        private void RemoveItem(OrderItem? item)
        {
            if (item == null) return;
            OrderItems.Remove(item);
            NotifyTotals();
        }

        private void IncreaseQty(OrderItem? item)
        {
            if (item == null) return;
            item.Quantity++; Refresh(item); NotifyTotals();
        }

        private void DecreaseQty(OrderItem? item)
        {
            if (item == null) return;
            // Reducing a quantity of 1 removes the line instead of leaving a zero line.
            if (item.Quantity <= 1) { RemoveItem(item); return; }
            item.Quantity--; Refresh(item); NotifyTotals();
        }

        /// <summary>
        /// Removing and reinserting the same object at its index raises collection changes, so
        /// bound lists redraw a line whose fields changed in place. An item not in the list is
        /// ignored.
        /// </summary>
        private void Refresh(OrderItem item)
        {
            int idx = OrderItems.IndexOf(item);
            if (idx >= 0) { OrderItems.RemoveAt(idx); OrderItems.Insert(idx, item); }
        }

        /// <summary>
        /// Forgets the loaded order, its kitchen snapshot and the table, so the next send creates a
        /// new order. Customer, driver and order type are left as they are. Fields are written
        /// directly, and their names are raised by hand.
        /// </summary>
        private void ClearOrder()
        {
            OrderItems.Clear();
            _discountAmount = 0;
            _kitchenNote = "";
            _loadedOrderId = 0;
            _loadedDailyNumber = 0;
            _loadedCreatedAt = null;
            _sentToKitchenItems.Clear();
            TableNumber = "";
            OnPropertyChanged(nameof(KitchenNote));
            OnPropertyChanged(nameof(HasOpenTab));
            OnPropertyChanged(nameof(KitchenButtonLabel));
            NotifyTotals();
        }

        /// <summary>
        /// Adding the current discount back onto Total gives the dialog the amount before the
        /// discount, unless Total was floored at zero. The confirmed value replaces any earlier
        /// discount; it is not added to it.
        /// </summary>
        private void OpenDiscount()
        {
            if (!CanApplyDiscount) return;
            var vm = new DiscountViewModel(Total + _discountAmount, _settings.Currency);
            var win = new DiscountWindow(vm);
            win.ShowDialog();
            if (vm.Confirmed)
                DiscountAmount = vm.DiscountValue;
        }

        /// <summary>
        /// These getters compute from the basket, order type, customer, discount and settings, so
        /// they are raised together whenever any of those may have changed.
        /// </summary>
        private void NotifyTotals()
        {
            OnPropertyChanged(nameof(Subtotal));
            OnPropertyChanged(nameof(TaxAmount));
            OnPropertyChanged(nameof(VatLabel));
            OnPropertyChanged(nameof(DeliveryCharge));
            OnPropertyChanged(nameof(Total));
            OnPropertyChanged(nameof(HasDeliveryCharge));
            OnPropertyChanged(nameof(HasDiscount));
            OnPropertyChanged(nameof(DiscountLabel));
        }

        /// <summary>
        /// The kitchen state is read before anything is saved, and any unsent additions go out
        /// first. The paid order is then built and saved, the table freed, and the receipt and
        /// kitchen tickets printed. ClearOrder comes last because the earlier steps read the table
        /// and the loaded order Id.
        /// </summary>
        private void OpenPayment()
        {
            // Collection and delivery orders may be confirmed unpaid; eat-in orders may not.
            var allowNotPaid = _orderType == OrderType.Delivery || _orderType == OrderType.Collection;
            var vm = new PaymentViewModel(Total, _settings.Currency, allowNotPaid);
            var win = new PaymentWindow(vm);
            win.ShowDialog();

            // Cancelling the payment dialog leaves the order untouched.
            if (!vm.Confirmed) return;

            // Print kitchen only if order was never sent (pay without send to kitchen)
            bool wasNotSentToKitchen = _sentToKitchenItems.Count == 0;
            // Items added since the last send go to the kitchen as UPDATE KITCHEN would send them.
            if (!wasNotSentToKitchen) SendToKitchen();

            // BuildCurrentOrder reuses _loadedOrderId, so an order already saved by a kitchen send
            // is updated to paid rather than added again. For a first save, SaveOrder is relied on
            // to fill in order.Id, as in SendToKitchen, and GetFullOrder uses it below.
            var order = BuildCurrentOrder(OrderStatus.Paid);
            // Store no more than the total, so change isn't booked as paid.
            order.AmountPaid = vm.Method == PaymentMethod.None ? 0 : Math.Min(vm.Tendered, order.Total);
            order.PaymentMethod = vm.Method;
            order.CompletedAt = DateTime.Now;

            App.Db.SaveOrder(order);

            // Release the table only if this was an EatIn tab
            if (_orderType == OrderType.EatIn && !string.IsNullOrEmpty(TableNumber))
                FreeTable(TableNumber);

            // Print receipt: it shows the amount given and the change due
            var receipt = App.Db.GetFullOrder(order.Id) ?? order;
            // Only the printed copy carries the full tendered amount, taken from the reloaded
            // order or, if that returns null, from the in-memory one. Tendering 20 on a total of
            // 15.50 is saved as 15.50 paid but printed as 20, with 4.50 change.
            receipt.AmountPaid = vm.Method == PaymentMethod.None ? 0 : vm.Tendered;
            PrintService.PrintReceiptAsync(receipt, _settings);

            // Print kitchen only if not already sent (no "Send to Kitchen" was pressed)
            if (wasNotSentToKitchen)
                PrintService.PrintKitchenAsync(order, _settings);

            // Auto-open the till for a paid-up collection order
            if (order.OrderType == OrderType.Collection && order.PaymentMethod != PaymentMethod.None)
                PrintService.OpenCashDrawerAsync(_settings);

            // Push to website (fire and forget)
            _ = PushAndMarkAsync(order);

            // Customer and driver are cleared separately because ClearOrder keeps them.
            // OrderPlaced is raised last, once the screen is empty.
            ClearOrder();
            CurrentCustomer = null;
            SelectedDriver = null;
            OrderPlaced?.Invoke();
        }

        /// <summary>
        /// Tables are matched by name, and only the first match is used. An unknown name is
        /// ignored.
        /// </summary>
        private void FreeTable(string tableName)
        {
            var tbl = App.Db.GetTables().FirstOrDefault(t => t.Name == tableName);
            if (tbl == null) return;
            tbl.Status = TableStatus.Free;
            App.Db.SaveTable(tbl);
        }

        /// <summary>
        /// The caller discards the task, so payment finishes without waiting for the push.
        /// </summary>
        private static async Task PushAndMarkAsync(Order order)
        {
            await OnlineSyncService.PushOrderAsync(order);
        }

        private void OpenFloorPlan()
        {
            // Signal only — MainWindow owns navigation and event wiring
            FloorPlanRequested?.Invoke();
        }

        // Called by MainWindow after the floor plan window closes
        public void HandleFloorPlanResult(FloorPlanViewModel fpVm)
        {
            // A chosen table with an open order resumes that order. A chosen free table resets the
            // basket as ClearOrder does but takes the new table name. With no table chosen nothing
            // changes, and customer, driver and order type are kept in every case.
            if (fpVm.ChosenTable != null && fpVm.FoundOpenOrder != null)
            {
                // A table with an open order was chosen — resume it, no need for a table name
                LoadExistingOrder(fpVm.FoundOpenOrder);
                return;
            }

            if (fpVm.ChosenTable != null)
            {
                // Free table — start fresh with that table name
                OrderItems.Clear();
                _discountAmount = 0;
                _kitchenNote = "";
                _loadedOrderId = 0;
                _loadedDailyNumber = 0;
                _loadedCreatedAt = null;
                _sentToKitchenItems.Clear();
                TableNumber = fpVm.ChosenTable;
                OnPropertyChanged(nameof(HasOpenTab));
                OnPropertyChanged(nameof(KitchenNote));
                OnPropertyChanged(nameof(KitchenButtonLabel));
                NotifyTotals();
            }
        }

        // Load an existing order so additional items can be appended
        public void LoadExistingOrder(Order order)
        {
            // The order's own line objects become the basket, and copies of them become the sent
            // list, so later quantity increases on loaded lines still count as new. Order type,
            // customer and driver are not taken from the order.
            _loadedOrderId = order.Id;
            _loadedDailyNumber = order.DailyNumber;
            _loadedCreatedAt = order.CreatedAt;
            TableNumber = order.TableNumber;
            OrderItems.Clear();
            foreach (var item in order.Items)
                OrderItems.Add(item);
            _kitchenNote = order.KitchenNote;
            _discountAmount = order.DiscountAmount;
            OnPropertyChanged(nameof(KitchenNote));
            // Mark all existing items as already sent — only new additions will be newly printed
            _sentToKitchenItems = order.Items.Select(SnapshotItem).ToList();
            OnPropertyChanged(nameof(HasOpenTab));
            OnPropertyChanged(nameof(KitchenButtonLabel));
            NotifyTotals();
        }

        // Build current order state as an Order object
        private Order BuildCurrentOrder(OrderStatus status = OrderStatus.Open) => new Order
        {
            Id = _loadedOrderId,          // 0 = new, >0 = update existing
            CreatedAt = _loadedCreatedAt ?? DateTime.Now,
            CompletedAt = status == OrderStatus.Paid ? DateTime.Now : null,
            DailyNumber = _loadedDailyNumber,
            OrderType = _orderType,
            TableNumber = TableNumber,
            CustomerId = _currentCustomer?.Id,
            CustomerName = _currentCustomer?.Name ?? "",
            CustomerPhone = _currentCustomer?.Phone ?? "",
            DeliveryAddress = _currentCustomer?.FullAddress ?? "",
            DeliveryCharge = DeliveryCharge,
            ClerkName = ClerkName,
            DriverId = _selectedDriver?.Id,
            DriverName = _selectedDriver?.Name ?? "",
            Items = [.. OrderItems],
            TaxRate = _settings.VatEnabled ? _settings.TaxRate : 0m,
            VatEnabled = _settings.VatEnabled,
            VatInclusive = _settings.VatInclusive,
            VatOnDelivery = _settings.VatOnDelivery,
            DiscountAmount = _discountAmount,
            AmountPaid = 0,
            PaymentMethod = PaymentMethod.None,
            Status = status,
            KitchenNote = _kitchenNote
        };

        /// <summary>
        /// Send to Kitchen — prints ONLY delta qty (new items since last send).
        /// </summary>
        private void SendToKitchen()
        {
            // Nothing is saved or printed unless GetNewKitchenItems finds an increase, so pressing
            // again with no changes does nothing. Otherwise the full running order is saved as
            // open, its table is marked occupied, and a reduced order holding only the new
            // quantities goes to the kitchen printer.
            if (OrderItems.Count == 0) return;

            var deltaItems = GetNewKitchenItems();
            if (deltaItems.Count == 0) return;   // nothing new; quantities unchanged

            // Saving the whole basket keeps the stored open order in step, including lines that
            // were removed or reduced, which are never printed.
            var order = BuildCurrentOrder(OrderStatus.Open);
            App.Db.SaveOrder(order);

            // Capture DB-assigned Id and DailyNumber for future UPDATE calls
            if (_loadedOrderId == 0)
            {
                // The first send of a new order picks up the Id, daily number and creation time
                // from the save, so later sends and the payment update this same order.
                _loadedOrderId = order.Id;
                _loadedDailyNumber = order.DailyNumber;
                _loadedCreatedAt = order.CreatedAt;
                OnPropertyChanged(nameof(HasOpenTab));
            }

            if (!string.IsNullOrEmpty(TableNumber))
            {
                var tbl = App.Db.GetTables().FirstOrDefault(t => t.Name == TableNumber);
                // Only a free table is switched; a table that is already occupied is left alone.
                if (tbl != null && tbl.Status == TableStatus.Free)
                {
                    tbl.Status = TableStatus.Occupied;
                    App.Db.SaveTable(tbl);
                }
            }

            // Print only the delta items; full running order still saved to DB
            var deltaOrder = new Order
            {
                Id = order.Id,
                DailyNumber = order.DailyNumber,
                OrderType = order.OrderType,
                TableNumber = order.TableNumber,
                ClerkName = order.ClerkName,
                KitchenNote = order.KitchenNote,
                Items = deltaItems,
                CreatedAt = order.CreatedAt
            };

            // The printed copy holds only identity, type, table, clerk, note, creation time and
            // the new lines. Totals, customer and payment stay out of it.
            PrintService.PrintKitchenAsync(deltaOrder, _settings);

            // Mark all current items as sent
            _sentToKitchenItems = OrderItems.Select(SnapshotItem).ToList();
            // The snapshot is taken from the whole basket after printing, so the next send
            // compares against everything present now.
            OnPropertyChanged(nameof(KitchenButtonLabel));
        }

        /// <summary>
        /// Returns items whose quantity is higher than already sent to kitchen.
        /// New items not previously sent are returned in full.
        /// </summary>
        private List<OrderItem> GetNewKitchenItems()
        {
            // Sent quantities are first summed per key, so two sent lines with the same item and
            // options form one pool. Each current line then draws from that pool in basket order.
            var sentByKey = new Dictionary<string, int>();
            foreach (var s in _sentToKitchenItems)
            {
                // Keys join MenuItemId with the option strings in order. Item 12 with Size::Large
                // and Extra::Cheese gives 12|Size::Large,Extra::Cheese, and a plain item 12 gives
                // 12|. Notes and price are not part of the key.
                var key = ItemKey(s);
                sentByKey[key] = sentByKey.GetValueOrDefault(key) + s.Quantity;
            }

            var delta = new List<OrderItem>();
            foreach (var item in OrderItems)
            {
                var key = ItemKey(item);
                // A worked case: 3 of a key were sent and the line now holds 5, so 2 are printed.
                // If the line dropped to 1, the result is negative and nothing is printed.
                // Reductions never reach the kitchen.
                // Each line uses up the sent quantity it covers, so of two identical picks sent and
                // a third added, only the third is new.
                var sentQty = sentByKey.GetValueOrDefault(key);
                var deltaQty = item.Quantity - sentQty;
                sentByKey[key] = Math.Max(0, sentQty - item.Quantity);
                // The new line copies price, options and note but carries only the added quantity.
                if (deltaQty > 0)
                    delta.Add(new OrderItem
                    {
                        MenuItemId = item.MenuItemId,
                        Name = item.Name,
                        UnitPrice = item.UnitPrice,
                        Quantity = deltaQty,
                        Options = item.Options,
                        OptionsCharge = item.OptionsCharge,
                        Notes = item.Notes
                    });
            }

            return delta;
        }

        // Key used to match items across two lists: item ID + options set
        private static string ItemKey(OrderItem item) =>
            $"{item.MenuItemId}|{string.Join(",", item.Options)}";

        /// <summary>
        /// The copy is a separate object with its own options list, so later quantity changes on
        /// the live line don't alter the record of what was sent.
        /// </summary>
        private static OrderItem SnapshotItem(OrderItem i) => new()
        {
            MenuItemId = i.MenuItemId,
            Name = i.Name,
            UnitPrice = i.UnitPrice,
            Quantity = i.Quantity,
            Options = new List<string>(i.Options),
            OptionsCharge = i.OptionsCharge,
            Notes = i.Notes
        };

        /// <summary>
        /// Closing the dialog without a choice keeps the current customer. Choosing one goes
        /// through the setter, which re-reads the totals.
        /// </summary>
        private void OpenCustomer()
        {
            var vm = new CustomerViewModel();
            var win = new CustomerWindow(vm);
            win.ShowDialog();
            if (vm.ChosenCustomer != null)
                CurrentCustomer = vm.ChosenCustomer;
        }

        private void OpenDriver()
        {
            var drivers = App.Db.GetDrivers();
            // With no drivers configured, a message is shown and the picker does not open.
            if (drivers.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "No drivers configured. Add drivers in Settings.",
                    "No Drivers");
                return;
            }
            var vm = new DriverPickerViewModel(drivers, _selectedDriver);
            var win = new DriverPickerWindow(vm);
            win.ShowDialog();
            // The picker starts from the current driver, and only a confirmed choice is applied.
            if (vm.Confirmed)
                SelectedDriver = vm.ChosenDriver;
        }
        private void OpenOrdersPanel()
        {
            var vm = new OrdersViewModel();
            var win = new OrdersWindow(vm);
            win.ShowDialog();
            // Orders are loaded / voided via the panel — no further action needed here.
        }

        private void OpenSettings()
        {
            if (!CanAccessSettings) return;
            var vm = new SettingsViewModel();
            var win = new SettingsWindow(vm);
            win.ShowDialog();
            // Settings are reloaded after the dialog closes, whatever happened in it, so category
            // rows and totals follow any change.
            ReloadSettings();
        }

        /// <summary>
        /// Rereads settings, rebuilds both category lists and raises the totals, which take their
        /// tax and delivery rules from settings.
        /// </summary>
        public void ReloadSettings()
        {
            _settings = App.Db.GetSettings();
            LoadCategories();
            NotifyTotals();
        }

        private void OpenCashDrawer()
        {
            PrintService.OpenCashDrawerAsync(_settings);
            // Each manual drawer open is logged under the current clerk name.
            App.Db.LogCashDrawerOpen(ClerkName);
        }

        private void OpenReports()
        {
            // Permission is checked first. Admins, and sessions with no staff logged in, must also
            // pass a PIN check before reports open.
            if (!CanAccessReports) return;
            if (App.CurrentStaff == null || App.CurrentStaff.IsAdmin)
                if (!HomeWindow.CheckPin()) return;

            var vm = new ReportsViewModel();
            var win = new ReportsWindow(vm);
            win.ShowDialog();
        }

        /// <summary>
        /// Raised after a completed payment, once the basket, customer and driver have been
        /// cleared.
        /// </summary>
        public event Action? OrderPlaced;
        /// <summary>
        /// Raised by OpenFloorPlan; it carries no data.
        /// </summary>
        public event Action? FloorPlanRequested;
    }
}
