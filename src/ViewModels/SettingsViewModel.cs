/*
 * Backs the settings screen of the till. It loads the stored AppSettings and the menu, staff,
 * driver, delivery-area and option-set records from App.Db into bindable properties and observable
 * collections, and it turns the view's commands into database writes followed by reloads. Most
 * simple settings are pass-through properties over one shared Settings object, which reaches the
 * database only when a save command calls SaveSettings. Record editors follow a select, edit a
 * copy, save pattern: choosing a record copies its fields into Edit* properties, and saving writes
 * them back, persists, then rebuilds the collection from the database. Async commands for test
 * prints, menu sync, licence linking and reader pairing report progress through StatusMessage or
 * ReaderStatus.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Input;
using TouchPOS.Models;
using TouchPOS.Services;
using MenuItem = TouchPOS.Models.MenuItem;

namespace TouchPOS.ViewModels;

/// <summary>
/// After each record write, the visible lists are rebuilt from App.Db rather than patched in place,
/// so the list objects are always the ones the database last returned.
/// </summary>
public class SettingsViewModel : BaseViewModel
{
    /// <summary>
    /// Loaded once in the constructor and shared by every settings section. The pass-through
    /// properties edit it in memory only, so any save command that calls SaveSettings also persists
    /// pending edits made in other sections, not just its own.
    /// </summary>
    public AppSettings Settings { get; private set; }

    // General settings
    public string RestaurantName { get => Settings.RestaurantName; set { Settings.RestaurantName = value; OnPropertyChanged(); } }
    /// <summary>
    /// These setters write straight into Settings and raise a change notice. Nothing reaches the
    /// database until a save command runs.
    /// </summary>
    public string Address        { get => Settings.Address;        set { Settings.Address        = value; OnPropertyChanged(); } }
    public string Phone          { get => Settings.Phone;          set { Settings.Phone          = value; OnPropertyChanged(); } }
    public string Currency       { get => Settings.Currency;       set { Settings.Currency       = value; OnPropertyChanged(); } }
    public bool   VatEnabled     { get => Settings.VatEnabled;     set { Settings.VatEnabled     = value; OnPropertyChanged(); } }
    /// <summary>
    /// The guard keeps at least one order type switched on: clearing this one is accepted only if
    /// another type is still set. With only eat-in on, setting it to false leaves it true, and
    /// because the notification still fires, the bound checkbox re-reads true and snaps back.
    /// </summary>
    public bool   OrderTypeEatIn { get => Settings.OrderTypeEatIn;   set { if (value || Settings.OrderTypeCollection || Settings.OrderTypeDelivery) Settings.OrderTypeEatIn   = value; OnPropertyChanged(); } }
    /// <summary>
    /// Same rule as eat-in: this can only be cleared while eat-in or delivery stays on.
    /// </summary>
    public bool   OrderTypeCollection { get => Settings.OrderTypeCollection; set { if (value || Settings.OrderTypeEatIn || Settings.OrderTypeDelivery) Settings.OrderTypeCollection = value; OnPropertyChanged(); } }
    public bool   OrderTypeDelivery   { get => Settings.OrderTypeDelivery;   set { if (value || Settings.OrderTypeEatIn || Settings.OrderTypeCollection) Settings.OrderTypeDelivery = value; OnPropertyChanged(); } }
    public bool   VatInclusive   { get => Settings.VatInclusive;   set { Settings.VatInclusive   = value; OnPropertyChanged(); } }
    public bool   VatOnDelivery  { get => Settings.VatOnDelivery;  set { Settings.VatOnDelivery  = value; OnPropertyChanged(); } }
    public string AdminPin       { get => Settings.AdminPin;       set { Settings.AdminPin       = value ?? ""; OnPropertyChanged(); } }
    public string ReceiptFooter  { get => Settings.ReceiptFooter;  set { Settings.ReceiptFooter  = value ?? ""; OnPropertyChanged(); } }
    /// <summary>
    /// Text that is not a whole number is ignored and raises no notification. Numbers below 1 are
    /// raised to 1, so "0" or "-3" both store one copy.
    /// </summary>
    public string ReceiptCopies  { get => Settings.ReceiptCopies.ToString(); set { if (int.TryParse(value, out int v)) { Settings.ReceiptCopies = Math.Max(1, v); OnPropertyChanged(); } } }
    /// <summary>
    /// Clamped to the range 20..80: "100" stores 80, "10" stores 20, and unparsable text is
    /// ignored.
    /// </summary>
    public string ReceiptCharWidth { get => Settings.ReceiptCharWidth.ToString(); set { if (int.TryParse(value, out int v)) { Settings.ReceiptCharWidth = Math.Max(20, Math.Min(80, v)); OnPropertyChanged(); } } }
    public string VatRegNumber           { get => Settings.VatRegNumber;           set { Settings.VatRegNumber = value ?? ""; OnPropertyChanged(); } }
    public bool   PrinterStarMode        { get => Settings.PrinterStarMode;        set { Settings.PrinterStarMode = value; OnPropertyChanged(); } }

    /// <summary>
    /// The property pattern matches only a non-null, non-empty key; anything else shows the
    /// placeholder text.
    /// </summary>
    public string LicenceKey    => TouchPOS.Services.LicenseService.Instance.StoredKey is { Length: > 0 } key ? key : "Not activated";
    public string LicenceStatus
    {
        get
        {
            // Checks run in this order: no stored key, then no licence result yet, then an invalid
            // status (its own text, else its message, else a fixed fallback). A valid status gets
            // the day count appended only when 1 to 30 days remain. Twelve days left gives "Active
            // - 12 days left"; 45 days gives just "Active".
            var state = TouchPOS.Services.LicenseService.Instance.LastState;
            if (TouchPOS.Services.LicenseService.Instance.StoredKey.Length == 0) return "No licence on this till.";
            if (state == null) return "Active (checked when the till started)";
            var s = state.Status != TouchPOS.Services.LicenseStatus.Valid ? (state.StatusText ?? state.Message ?? "Not valid") : "Active";
            if (state.Status == TouchPOS.Services.LicenseStatus.Valid && state.DaysRemaining > 0 && state.DaysRemaining <= 30)
                s += $" - {state.DaysRemaining} days left";
            return s;
        }
    }

    public bool   AutoAcceptOnlineOrders { get => Settings.AutoAcceptOnlineOrders; set { Settings.AutoAcceptOnlineOrders = value; OnPropertyChanged(); } }
    public bool   PrintOnlineOrders      { get => Settings.PrintOnlineOrders;      set { Settings.PrintOnlineOrders      = value; OnPropertyChanged(); } }
    /// <summary>
    /// Built from RestaurantSubdomain after trimming and lower-casing, so " Pizza " is shown as
    /// "pizza". It raises no notice of its own, which is why Relink raises it by name after
    /// re-reading the link fields.
    /// </summary>
    public string LinkStatus
    {
        get
        {
            var host = (Settings.RestaurantSubdomain ?? "").Trim().ToLowerInvariant();
            return host.Length == 0
                ? "Not linked to a restaurant. Till sales still go to your TouchPOS Back Office."
                : $"Linked to {host}.draterix.net — online orders and till sales go to that restaurant.";
        }
    }
    /// <summary>
    /// Settings keeps the rate as a fraction while the box shows a whole percentage: a rate of 0.20
    /// shows "20", and typing "20" stores 0.20. Parsing uses the invariant culture. On a failed
    /// parse the old rate is kept, and the notification makes the box show it again.
    /// </summary>
    public string TaxRatePct     { get => (Settings.TaxRate * 100).ToString("F0");              set { if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var v)) Settings.TaxRate = v / 100; OnPropertyChanged(); } }

    // STAFF
    public ObservableCollection<Staff> StaffList { get; } = new();
    private Staff? _selectedStaff;
    /// <summary>
    /// Selecting a staff member copies all of its fields into the form. Selecting null leaves the
    /// form as it was. The selection also gates the save and delete staff commands.
    /// </summary>
    public Staff? SelectedStaff
    {
        get => _selectedStaff;
        set { Set(ref _selectedStaff, value); if (value != null) LoadEditStaff(value); }
    }
    private string _editStaffName = "", _editStaffPin = "";
    public string EditStaffName { get => _editStaffName; set => Set(ref _editStaffName, value); }
    public string EditStaffPin  { get => _editStaffPin;  set => Set(ref _editStaffPin,  value); }
    /// <summary>
    /// Permission flags of the staff form. They mirror the Staff fields one to one and are written
    /// back only by AddStaff or SaveStaff.
    /// </summary>
    private bool _editStaffIsAdmin, _editStaffCanReports, _editStaffCanZReport, _editStaffCanDelete, _editStaffCanSettings, _editStaffCanDiscount, _editStaffCanEditOrders;
    public bool EditStaffIsAdmin       { get => _editStaffIsAdmin;       set => Set(ref _editStaffIsAdmin,       value); }
    public bool EditStaffCanReports    { get => _editStaffCanReports;    set => Set(ref _editStaffCanReports,    value); }
    public bool EditStaffCanZReport    { get => _editStaffCanZReport;    set => Set(ref _editStaffCanZReport,    value); }
    public bool EditStaffCanDelete     { get => _editStaffCanDelete;     set => Set(ref _editStaffCanDelete,     value); }
    public bool EditStaffCanSettings   { get => _editStaffCanSettings;   set => Set(ref _editStaffCanSettings,   value); }
    public bool EditStaffCanDiscount   { get => _editStaffCanDiscount;   set => Set(ref _editStaffCanDiscount,   value); }
    public bool EditStaffCanEditOrders { get => _editStaffCanEditOrders; set => Set(ref _editStaffCanEditOrders, value); }
    public ICommand AddStaffCommand    { get; }
    public ICommand SaveStaffCommand   { get; }
    public ICommand DeleteStaffCommand { get; }

    private void LoadEditStaff(Staff s)
    {
        EditStaffName           = s.Name;
        EditStaffPin            = s.Pin;
        EditStaffIsAdmin        = s.IsAdmin;
        EditStaffCanReports        = s.CanAccessReports;
        EditStaffCanZReport        = s.CanPrintZReport;
        EditStaffCanDelete         = s.CanDeleteOrders;
        EditStaffCanSettings       = s.CanAccessSettings;
        EditStaffCanDiscount       = s.CanApplyDiscount;
        EditStaffCanEditOrders     = s.CanEditOrders;
    }

    /// <summary>
    /// A blank name cancels the add. Name and PIN are trimmed before saving. The list is then
    /// rebuilt from the database, and every form field is reset so the next entry starts empty.
    /// </summary>
    private void AddStaff()
    {
        if (string.IsNullOrWhiteSpace(EditStaffName)) return;
        var s = new Staff
        {
            Name             = EditStaffName.Trim(),
            Pin              = EditStaffPin.Trim(),
            IsAdmin          = EditStaffIsAdmin,
            CanAccessReports = EditStaffCanReports,
            CanPrintZReport  = EditStaffCanZReport,
            CanDeleteOrders  = EditStaffCanDelete,
            CanAccessSettings= EditStaffCanSettings,
            CanApplyDiscount = EditStaffCanDiscount,
            CanEditOrders    = EditStaffCanEditOrders,
        };
        App.Db.SaveStaff(s);
        ReloadStaff();
        EditStaffName = EditStaffPin = "";
        EditStaffIsAdmin = EditStaffCanReports = EditStaffCanZReport =
        EditStaffCanDelete = EditStaffCanSettings = EditStaffCanDiscount = EditStaffCanEditOrders = false;
    }

    /// <summary>
    /// Writes the form back onto the selected object in place, persists it and reloads the list. A
    /// blank name, or no selection, cancels the save.
    /// </summary>
    private void SaveStaff()
    {
        if (_selectedStaff == null || string.IsNullOrWhiteSpace(EditStaffName)) return;
        _selectedStaff.Name             = EditStaffName.Trim();
        _selectedStaff.Pin              = EditStaffPin.Trim();
        _selectedStaff.IsAdmin          = EditStaffIsAdmin;
        _selectedStaff.CanAccessReports = EditStaffCanReports;
        _selectedStaff.CanPrintZReport  = EditStaffCanZReport;
        _selectedStaff.CanDeleteOrders  = EditStaffCanDelete;
        _selectedStaff.CanAccessSettings= EditStaffCanSettings;
        _selectedStaff.CanApplyDiscount = EditStaffCanDiscount;
        _selectedStaff.CanEditOrders    = EditStaffCanEditOrders;
        App.Db.SaveStaff(_selectedStaff);
        ReloadStaff();
    }

    private void DeleteStaff()
    {
        if (_selectedStaff == null) return;
        App.Db.DeleteStaff(_selectedStaff.Id);
        ReloadStaff();
        _selectedStaff = null;
    }

    /// <summary>
    /// Rebuilds StaffList from the database records. Every staff write calls this afterwards.
    /// </summary>
    private void ReloadStaff()
    {
        StaffList.Clear();
        foreach (var s in App.Db.GetAllStaff()) StaffList.Add(s);
    }

    // PRINTER
    public string ReceiptPrinterIp   { get => Settings.ReceiptPrinterIp;          set { Settings.ReceiptPrinterIp   = value;                          OnPropertyChanged(); } }
    /// <summary>
    /// Port text that is not a number is ignored, but the notification still fires, so the box
    /// reverts to the stored port. The kitchen port below works the same way.
    /// </summary>
    public string ReceiptPrinterPort { get => Settings.ReceiptPrinterPort.ToString(); set { if (int.TryParse(value, out int v)) Settings.ReceiptPrinterPort = v; OnPropertyChanged(); } }
    public string KitchenPrinterIp   { get => Settings.KitchenPrinterIp;          set { Settings.KitchenPrinterIp   = value;                          OnPropertyChanged(); } }
    public string KitchenPrinterPort { get => Settings.KitchenPrinterPort.ToString(); set { if (int.TryParse(value, out int v)) Settings.KitchenPrinterPort = v; OnPropertyChanged(); } }
    public string ReceiptPrinterName { get => Settings.ReceiptPrinterName; set { Settings.ReceiptPrinterName = value ?? ""; OnPropertyChanged(); } }
    public string KitchenPrinterName { get => Settings.KitchenPrinterName; set { Settings.KitchenPrinterName = value ?? ""; OnPropertyChanged(); } }
    public ICommand RefreshPrintersCommand { get; }

    // DELIVERY
    public bool DeliveryEnabled     { get => Settings.DeliveryEnabled;      set { Settings.DeliveryEnabled      = value;                             OnPropertyChanged(); } }
    public bool UseAreaPricing      { get => Settings.UseAreaPricing;       set { Settings.UseAreaPricing       = value;                             OnPropertyChanged(); } }
    /// <summary>
    /// Money amounts are shown with two decimals and parsed with the invariant culture; a failed
    /// parse keeps the stored amount. Entering "2.5" stores 2.5 and then shows "2.50".
    /// </summary>
    public string DeliveryCharge    { get => Settings.DeliveryCharge.ToString("F2");      set { if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var v)) Settings.DeliveryCharge = v;      OnPropertyChanged(); } }
    public string MinimumOrder      { get => Settings.MinimumOrder.ToString("F2");        set { if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var v)) Settings.MinimumOrder = v;        OnPropertyChanged(); } }
    public string FreeDeliveryThreshold { get => Settings.FreeDeliveryThreshold.ToString("F2"); set { if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var v)) Settings.FreeDeliveryThreshold = v; OnPropertyChanged(); } }

    public ObservableCollection<DeliveryArea> DeliveryAreas { get; } = new();
    private DeliveryArea? _selectedArea;
    /// <summary>
    /// Gates RemoveAreaCommand through the command's can-execute check.
    /// </summary>
    public DeliveryArea? SelectedArea { get => _selectedArea; set => Set(ref _selectedArea, value); }
    /// <summary>
    /// Form fields for a new area. AddArea parses and normalises them, then resets them after
    /// saving.
    /// </summary>
    private string _newAreaName = "", _newAreaPostcode = "", _newAreaCharge = "0.00";
    public string NewAreaName     { get => _newAreaName;     set => Set(ref _newAreaName,     value); }
    public string NewAreaPostcode { get => _newAreaPostcode; set => Set(ref _newAreaPostcode, value); }
    public string NewAreaCharge   { get => _newAreaCharge;   set => Set(ref _newAreaCharge,   value); }

    // CATEGORIES edit
    public ObservableCollection<Category> Categories { get; } = new();

    private Category? _selectedCategory;
    /// <summary>
    /// Choosing a category loads its fields into the editor. The selection also enables the save
    /// and delete category commands.
    /// </summary>
    public Category? SelectedCategory
    {
        get => _selectedCategory;
        set { Set(ref _selectedCategory, value); if (value != null) LoadEditCategory(value); }
    }
    /// <summary>
    /// The colour default matches the one AddCategory gives a new category.
    /// </summary>
    private string _editCatName = "", _editCatColor = "#2196F3";
    public string EditCatName  { get => _editCatName;  set => Set(ref _editCatName,  value); }
    public string EditCatColor { get => _editCatColor; set => Set(ref _editCatColor, value); }
    /// <summary>
    /// Row group and position of the category; SaveCategory copies them to RowGroup and SortOrder.
    /// </summary>
    private int _editCatRow, _editCatPos;
    public int EditCatRow { get => _editCatRow; set => Set(ref _editCatRow, value); }
    public int EditCatPos { get => _editCatPos; set => Set(ref _editCatPos, value); }
    /// <summary>
    /// Closing the editor means clearing the selection, which also disables the save and delete
    /// category commands.
    /// </summary>
    public ICommand CloseCategoryCommand => new RelayCommand(() => SelectedCategory = null);

    // MENU ITEMS edit
    public ObservableCollection<MenuItem> AllMenuItems { get; } = new();
    /// <summary>
    /// ItemCategories and FilterCategories hold the same Category objects as Categories.
    /// FilterCategories also starts with an id-0 "All Categories" entry, which the menu filter
    /// treats as no category filter.
    /// </summary>
    public ObservableCollection<Category> ItemCategories { get; } = new(); // categories shown on the item panel
    public ObservableCollection<Category> FilterCategories { get; } = new(); // items filter (starts "All")

    /// <summary>
    /// Default collection view over AllMenuItems, grouped by each item's CategoryName and filtered
    /// by the search text and the category filter. It is set up in the constructor before any items
    /// load.
    /// </summary>
    public ICollectionView MenuItemsView { get; }

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        // The filter delegate reads the backing fields, and the view does not re-run it by itself,
        // so each change refreshes the view.
        set { Set(ref _searchText, value); MenuItemsView.Refresh(); }
    }

    private Category? _categoryFilter;
    public Category? CategoryFilter
    {
        get => _categoryFilter;
        set { Set(ref _categoryFilter, value); MenuItemsView.Refresh(); }
    }

    private bool _isNewItemMode;
    /// <summary>
    /// True while the editor holds an unsaved new dish. The setter also raises the header,
    /// options-section and editor-open properties that are computed from it.
    /// </summary>
    public bool IsNewItemMode
    {
        get => _isNewItemMode;
        private set { Set(ref _isNewItemMode, value); OnPropertyChanged(nameof(EditPanelHeader)); OnPropertyChanged(nameof(ShowOptionsSection)); OnPropertyChanged(nameof(IsItemEditorOpen)); }
    }
    public string EditPanelHeader => _isNewItemMode ? "New dish" : "Edit dish";
    /// <summary>
    /// The editor counts as open either for a new dish or while an existing dish is selected.
    /// </summary>
    public bool IsItemEditorOpen => _isNewItemMode || _selectedItem != null;
    /// <summary>
    /// Clears the selection through the field, which skips the SelectedItem setter, then raises the
    /// dependent properties by hand.
    /// </summary>
    public ICommand CloseItemCommand => new RelayCommand(() => { _selectedItem = null; OnPropertyChanged(nameof(SelectedItem)); IsNewItemMode = false; OnPropertyChanged(nameof(ShowOptionsSection)); OnPropertyChanged(nameof(IsItemEditorOpen)); });

    // True only when an existing item's edit panel is open (options sets only apply once an item exists)
    public bool ShowOptionsSection => !_isNewItemMode && _selectedItem != null;

    private MenuItem? _selectedItem;
    public MenuItem? SelectedItem
    {
        get => _selectedItem;
        // Selecting an existing dish loads the form and its attached and available option sets,
        // and leaves new-dish mode. Selecting null keeps the form contents but still updates the
        // editor visibility properties.
        set { Set(ref _selectedItem, value); if (value != null) { LoadEditItem(value); IsNewItemMode = false; } OnPropertyChanged(nameof(ShowOptionsSection)); OnPropertyChanged(nameof(IsItemEditorOpen)); }
    }

    /// <summary>
    /// These defaults match the values AddItem resets the form to. The price is kept as text and
    /// parsed only on save.
    /// </summary>
    private string _editItemName = "", _editItemPrice = "0.00", _editItemColor = "#4CAF50";
    private bool   _editItemAvailable = true;
    private Category? _editItemCategory;
    public string   EditItemName      { get => _editItemName;      set => Set(ref _editItemName,      value); }
    public string   EditItemPrice     { get => _editItemPrice;     set => Set(ref _editItemPrice,     value); }
    public string   EditItemColor     { get => _editItemColor;     set => Set(ref _editItemColor,     value); }
    public bool     EditItemAvailable { get => _editItemAvailable; set => Set(ref _editItemAvailable, value); }
    /// <summary>
    /// Must be one of the ItemCategories instances for the category picker to show it, which is why
    /// LoadEditItem looks it up by id.
    /// </summary>
    public Category? EditItemCategory { get => _editItemCategory;  set => Set(ref _editItemCategory,  value); }

    // OPTION SETS (per item)
    public ObservableCollection<OptionSet> OptionSets { get; } = new();
    /// <summary>
    /// SetItems holds the options of the set open in the set editor. AttachedSets and AvailableSets
    /// split the option sets into those on the selected dish and the rest, as the database returns
    /// them.
    /// </summary>
    public ObservableCollection<ItemOption> SetItems { get; } = new();
    public ObservableCollection<OptionSet> AttachedSets { get; } = new();
    public ObservableCollection<OptionSet> AvailableSets { get; } = new();

    private ItemOption? _selectedSetItem;
    private string _editSetItemName = "", _editSetItemCharge = "0.00";
    private string _editSetColor = "#2A2A4A", _editSetName = "";
    private string _newSetItemName = "", _newSetItemCharge = "0.00";
    public ICommand CloseOptionSetCommand => new RelayCommand(() => SelectedOptionSet = null);

    private OptionSet? _selectedOptionSet;
    public OptionSet? SelectedOptionSet
    {
        get => _selectedOptionSet;
        // Opening a set copies its name and colour into the editor and loads its options. Setting
        // null closes the editor without clearing those fields.
        set { Set(ref _selectedOptionSet, value); if (value != null) { EditSetName = value.Name; EditSetColor = value.Color; LoadSetItems(value.Id); } }
    }
    public ItemOption? SelectedSetItem
    {
        get => _selectedSetItem;
        // The extra charge is shown with two decimals, so 1.5 appears as "1.50".
        set { Set(ref _selectedSetItem, value); if (value != null) { EditSetItemName = value.Name; EditSetItemCharge = value.ExtraCharge.ToString("F2"); } }
    }
    public string EditSetItemName   { get => _editSetItemName;   set => Set(ref _editSetItemName,   value); }
    public string EditSetItemCharge { get => _editSetItemCharge; set => Set(ref _editSetItemCharge, value); }
    /// <summary>
    /// Picks in the attached and available lists. AttachSet needs the available pick and DetachSet
    /// the attached one, and each clears its pick afterwards.
    /// </summary>
    private OptionSet? _selectedAttachedSet, _selectedAvailableSet;
    public OptionSet? SelectedAttachedSet  { get => _selectedAttachedSet;  set => Set(ref _selectedAttachedSet,  value); }
    public OptionSet? SelectedAvailableSet { get => _selectedAvailableSet; set => Set(ref _selectedAvailableSet, value); }
    public string EditSetName        { get => _editSetName;        set => Set(ref _editSetName,        value); }
    public string EditSetColor       { get => _editSetColor;       set => Set(ref _editSetColor,       value); }
    public string NewSetItemName     { get => _newSetItemName;     set => Set(ref _newSetItemName,     value); }
    public string NewSetItemCharge   { get => _newSetItemCharge;   set => Set(ref _newSetItemCharge,   value); }

    public ICommand SaveGeneralCommand          { get; }
    public ICommand SavePrintersCommand         { get; }
    public ICommand SaveDeliveryCommand         { get; }
    public ICommand SaveOnlineCommand           { get; }
    public ICommand RelinkCommand               { get; }
    public ICommand SaveSumUpCommand            { get; }
    public ICommand PairReaderCommand           { get; }
    public ICommand CheckReaderCommand          { get; }
    public ICommand UnpairReaderCommand         { get; }
    public string SumUpApiKey  { get => Settings.SumUpApiKey;  set { Settings.SumUpApiKey  = value ?? ""; OnPropertyChanged(); } }
    public string SumUpMerchantCode { get => Settings.SumUpMerchantCode; set { Settings.SumUpMerchantCode = value ?? ""; OnPropertyChanged(); } }
    public string SumUpAffiliateKey { get => Settings.SumUpAffiliateKey; set { Settings.SumUpAffiliateKey = value ?? ""; OnPropertyChanged(); } }
    public string SumUpAppId   { get => Settings.SumUpAppId;   set { Settings.SumUpAppId   = value ?? ""; OnPropertyChanged(); } }

    /// <summary>
    /// The code shown on the card reader. PairReader requires at least four characters after
    /// trimming and clears the code on success.
    /// </summary>
    private string _pairingCode = "";
    public string PairingCode { get => _pairingCode; set => Set(ref _pairingCode, value ?? ""); }

    /// <summary>
    /// Stored as the reader's name. A blank name falls back to "Till" when pairing.
    /// </summary>
    private string _newReaderName = "Till";
    public string NewReaderName { get => _newReaderName; set => Set(ref _newReaderName, value ?? ""); }

    private string _readerStatus = "";
    public string ReaderStatus { get => _readerStatus; set => Set(ref _readerStatus, value); }

    /// <summary>
    /// Both reader properties are computed from SumUpReaderId and raise no notice themselves, so
    /// PairReader and UnpairReader raise them after changing it.
    /// </summary>
    public string PairedReader => Settings.SumUpReaderId.Length > 0
        ? "Paired reader: " + Settings.SumUpReaderName
        : "No reader paired. PAY CARD records a card payment taken on another machine.";

    public bool HasReader => Settings.SumUpReaderId.Length > 0;
    public ICommand ClearMenuCommand    { get; }
    public ICommand SyncMenuCommand     { get; }
    public ICommand TestReceiptPrinterCommand { get; }
    public ICommand TestKitchenPrinterCommand { get; }
    public ICommand AddCategoryCommand  { get; }
    public ICommand SaveCategoryCommand { get; }
    public ICommand DeleteCategoryCommand{ get; }
    public ICommand AddItemCommand      { get; }
    public ICommand SaveItemCommand     { get; }
    public ICommand DeleteItemCommand   { get; }
    public ICommand ClearSearchCommand  { get; }
    public ICommand AttachSetCommand          { get; }
    public ICommand DetachSetCommand          { get; }
    public ICommand AddOptionSetCommand       { get; }
    public ICommand SaveOptionSetCommand      { get; }
    public ICommand DeleteOptionSetCommand    { get; }
    public ICommand AddSetItemCommand         { get; }
    public ICommand SaveSetItemCommand        { get; }
    public ICommand RemoveSetItemCommand      { get; }
    public ICommand AddAreaCommand            { get; }
    public ICommand RemoveAreaCommand         { get; }

    // DRIVERS
    public ObservableCollection<Driver> Drivers { get; } = new();
    private Driver? _selectedDriver;
    public Driver? SelectedDriver
    {
        get => _selectedDriver;
        set
        {
            // Choosing a driver copies name and phone into the form; null leaves the form as it
            // was. The selection also gates the save and delete driver commands.
            Set(ref _selectedDriver, value);
            if (value != null) { EditDriverName = value.Name; EditDriverPhone = value.Phone; }
        }
    }
    private string _editDriverName = "", _editDriverPhone = "";
    public string EditDriverName  { get => _editDriverName;  set => Set(ref _editDriverName,  value); }
    public string EditDriverPhone { get => _editDriverPhone; set => Set(ref _editDriverPhone, value); }
    public ICommand AddDriverCommand    { get; }
    public ICommand SaveDriverCommand   { get; }
    public ICommand DeleteDriverCommand { get; }

    /// <summary>
    /// Shared feedback line for most commands, set through Status. The card reader commands use
    /// ReaderStatus instead.
    /// </summary>
    private string _statusMessage = "";
    public string StatusMessage { get => _statusMessage; set => Set(ref _statusMessage, value); }

    public ObservableCollection<string> InstalledPrinters { get; } = new();
    /// <summary>
    /// Fixed palette for the colour pickers. The Set*ColorCommand handlers take one of these
    /// strings as their parameter and ignore null.
    /// </summary>
    public static IReadOnlyList<string> ColorPalette { get; } = new[]
        { "#F44336","#E91E63","#9C27B0","#2196F3","#00BCD4","#009688","#4CAF50","#FF9800","#FF5722","#795548","#607D8B","#37474F" };
    public ICommand SetCatColorCommand { get; }
    public ICommand SetItemColorCommand { get; }
    public ICommand SetSetColorCommand { get; }
    public ICommand CloseCommand { get; }
    /// <summary>
    /// Raised by CloseCommand; this class does nothing else when closing.
    /// </summary>
    public event Action? RequestClose;

    public SettingsViewModel()
    {
        // Settings must load first, since every pass-through property reads it.
        Settings = App.Db.GetSettings();
        // The view is created before any load, so LoadMenuItems can refresh it. Grouping reads a
        // CategoryName property on each MenuItem.
        MenuItemsView = CollectionViewSource.GetDefaultView(AllMenuItems);
        MenuItemsView.GroupDescriptions.Add(new PropertyGroupDescription("CategoryName"));
        // An item is kept when its name contains the search text, ignoring case, and its category
        // matches. A null filter or the id-0 All entry lets every category pass. With search "chi"
        // and the All entry, "Chicken Wrap" passes and "Beef Burger" does not.
        MenuItemsView.Filter = o =>
        {
            if (o is not MenuItem mi) return false;
            bool matchSearch = string.IsNullOrWhiteSpace(_searchText) ||
                               mi.Name.Contains(_searchText, StringComparison.OrdinalIgnoreCase);
            bool matchCat    = _categoryFilter == null || _categoryFilter.Id == 0 ||
                               mi.CategoryId == _categoryFilter.Id;
            return matchSearch && matchCat;
        };

        SaveGeneralCommand = new RelayCommand(SaveGeneral);
        SavePrintersCommand= new RelayCommand(SavePrinters);
        SaveDeliveryCommand= new RelayCommand(SaveDelivery);
        SaveOnlineCommand  = new RelayCommand(SaveOnline);
        ClearMenuCommand   = new RelayCommand(ClearMenu);
        SyncMenuCommand    = new RelayCommand(SyncMenuFromOnline);
        RelinkCommand      = new RelayCommand(Relink);
        // Persists the whole Settings object and reports on the reader status line rather than
        // StatusMessage.
        SaveSumUpCommand   = new RelayCommand(() => { App.Db.SaveSettings(Settings); ReaderStatus = "SumUp details saved."; });
        PairReaderCommand  = new RelayCommand(PairReader);
        // "Checking..." shows while the status request runs, then the returned text replaces it.
        CheckReaderCommand = new RelayCommand(async () => { ReaderStatus = "Checking..."; ReaderStatus = await SumUpSoloService.ReaderStatusAsync(Settings); });
        UnpairReaderCommand= new RelayCommand(UnpairReader);
        TestReceiptPrinterCommand = new RelayCommand(TestReceiptPrinter);
        TestKitchenPrinterCommand = new RelayCommand(TestKitchenPrinter);
        AddCategoryCommand   = new RelayCommand(AddCategory);
        // Can-execute checks read the current selection, so these buttons are enabled only while
        // something is selected.
        SaveCategoryCommand  = new RelayCommand(SaveCategory,  () => SelectedCategory != null);
        DeleteCategoryCommand= new RelayCommand(DeleteCategory,() => SelectedCategory != null);
        AddItemCommand       = new RelayCommand(AddItem);
        // Saving is allowed for a new dish or a selected one; deleting only for a selected dish
        // that is not in new-dish mode.
        SaveItemCommand      = new RelayCommand(SaveItem,  () => SelectedItem != null || IsNewItemMode);
        DeleteItemCommand    = new RelayCommand(DeleteItem,() => SelectedItem != null && !IsNewItemMode);
        // Resets both filters. Once categories have loaded, the first filter entry is the All
        // placeholder.
        ClearSearchCommand   = new RelayCommand(() => { SearchText = ""; CategoryFilter = FilterCategories.FirstOrDefault(); });
        AttachSetCommand      = new RelayCommand(AttachSet);
        DetachSetCommand      = new RelayCommand(DetachSet);
        AddOptionSetCommand   = new RelayCommand(AddOptionSet);
        SaveOptionSetCommand  = new RelayCommand(SaveOptionSet);
        DeleteOptionSetCommand= new RelayCommand(DeleteOptionSet);
        AddSetItemCommand     = new RelayCommand(AddSetItem);
        SaveSetItemCommand   = new RelayCommand(SaveSetItem,  () => SelectedSetItem != null);
        RemoveSetItemCommand = new RelayCommand(RemoveSetItem);
        RefreshPrintersCommand = new RelayCommand(LoadInstalledPrinters);
        LoadInstalledPrinters();
        AddAreaCommand    = new RelayCommand(AddArea);
        RemoveAreaCommand = new RelayCommand(RemoveArea, () => SelectedArea != null);
        SetCatColorCommand = new RelayCommand<string>(c => { if (c != null) EditCatColor = c; });
        SetItemColorCommand = new RelayCommand<string>(c => { if (c != null) EditItemColor = c; });
        SetSetColorCommand = new RelayCommand<string>(c => { if (c != null) EditSetColor = c; });
        CloseCommand = new RelayCommand(() => RequestClose?.Invoke());
        AddDriverCommand    = new RelayCommand(AddDriver);
        SaveDriverCommand   = new RelayCommand(SaveDriver,  () => SelectedDriver != null);
        DeleteDriverCommand = new RelayCommand(DeleteDriver,() => SelectedDriver != null);
        AddStaffCommand    = new RelayCommand(AddStaff);
        SaveStaffCommand   = new RelayCommand(SaveStaff,  () => SelectedStaff != null);
        DeleteStaffCommand = new RelayCommand(DeleteStaff,() => SelectedStaff != null);

        // Categories load before the filter is set and before the items, so the All entry exists
        // and item ordering can use category positions. The filter is set through its field, so no
        // view refresh runs yet.
        LoadCategories();
        _categoryFilter = FilterCategories.FirstOrDefault();
        LoadMenuItems();
        LoadDeliveryAreas();
        LoadOptionSets();
        LoadDrivers();
        ReloadStaff();
    }

    private void LoadCategories()
    {
        // Fills the three category lists from one database read, with the id-0 All placeholder at
        // the head of the filter list. If the filtered category is gone after the reload, the
        // lookup returns null, which the filter treats as all categories.
        Categories.Clear(); ItemCategories.Clear(); FilterCategories.Clear();
        FilterCategories.Add(new Category { Id = 0, Name = "All Categories", Color = "#607D8B" });
        foreach (var c in App.Db.GetCategories()) { Categories.Add(c); ItemCategories.Add(c); FilterCategories.Add(c); }
        // Re-select the current filter from the reloaded list by its id.
        if (_categoryFilter != null)
            _categoryFilter = FilterCategories.FirstOrDefault(f => f.Id == _categoryFilter!.Id);
    }

    private void LoadMenuItems()
    {
        AllMenuItems.Clear();
        // Order items by their category's position in the category list,
        // so the "All" list reads in category order instead of raw ID order.
        var catOrder = App.Db.GetCategories()
            .Select((c, i) => (c.Id, i))
            .ToDictionary(x => x.Id, x => x.i);
        // For example, categories read in the order [5, 2] give {5: 0, 2: 1}, so dishes in
        // category 5 come before those in 2. A dish whose category 9 is missing sorts last with
        // int.MaxValue. OrderBy is stable, so dishes within one category keep the database order.
        foreach (var m in App.Db.GetAllMenuItems()
                                .OrderBy(m => catOrder.TryGetValue(m.CategoryId, out var r) ? r : int.MaxValue))
            AllMenuItems.Add(m);
        // Re-applies grouping and the filter to the refilled list.
        MenuItemsView?.Refresh();
    }

    private void LoadEditCategory(Category cat)
    {
        EditCatName  = cat.Name;
        EditCatColor = cat.Color;
        EditCatRow   = cat.RowGroup;
        EditCatPos   = cat.SortOrder;
    }

    /// <summary>
    /// The price text uses two decimals. The category is found by id among ItemCategories and is
    /// null when absent. The dish's option-set lists load last.
    /// </summary>
    private void LoadEditItem(MenuItem item)
    {
        EditItemName      = item.Name;
        EditItemPrice     = item.Price.ToString("F2");
        EditItemColor     = item.Color;
        EditItemAvailable = item.IsAvailable;
        EditItemCategory  = ItemCategories.FirstOrDefault(c => c.Id == item.CategoryId);
        LoadItemSets(item.Id);
    }

    /// <summary>
    /// Both lists are queried separately by dish id; the split between attached and available comes
    /// from the database.
    /// </summary>
    private void LoadItemSets(int menuItemId)
    {
        AttachedSets.Clear();
        foreach (var s in App.Db.GetAttachedOptionSets(menuItemId)) AttachedSets.Add(s);
        AvailableSets.Clear();
        foreach (var s in App.Db.GetAvailableOptionSets(menuItemId)) AvailableSets.Add(s);
    }

    private void LoadOptionSets()
    {
        OptionSets.Clear();
        foreach (var os in App.Db.GetOptionSets()) OptionSets.Add(os);
    }

    private void LoadSetItems(int optionSetId)
    {
        SetItems.Clear();
        foreach (var o in App.Db.GetOptionSetItems(optionSetId)) SetItems.Add(o);
    }

    /// <summary>
    /// Saves a set with a default name, reloads, and selects the reloaded instance whose id matches
    /// the saved one, which opens it in the editor.
    /// </summary>
    private void AddOptionSet()
    {
        var os = new OptionSet { Name = "New Option Set" };
        App.Db.SaveOptionSet(os);
        LoadOptionSets();
        SelectedOptionSet = OptionSets.FirstOrDefault(x => x.Id == os.Id);
        Status("Option set created.");
    }

    /// <summary>
    /// A blank name cancels. After saving, the selected dish's attached and available lists reload
    /// too, since they show the same sets. The editor then closes by clearing the selection.
    /// </summary>
    private void SaveOptionSet()
    {
        if (SelectedOptionSet == null || string.IsNullOrWhiteSpace(EditSetName)) return;
        SelectedOptionSet.Name = EditSetName.Trim();
        SelectedOptionSet.Color = EditSetColor;
        App.Db.SaveOptionSet(SelectedOptionSet);
        LoadOptionSets();
        if (SelectedItem != null) LoadItemSets(SelectedItem.Id);
        SelectedOptionSet = null;
        Status("Option set saved.");
    }

    /// <summary>
    /// The selection is cleared first. The setter does nothing else on null, so the options list
    /// and name field are emptied by hand before the lists reload.
    /// </summary>
    private void DeleteOptionSet()
    {
        if (SelectedOptionSet == null) return;
        App.Db.DeleteOptionSet(SelectedOptionSet.Id);
        SelectedOptionSet = null;
        SetItems.Clear();
        EditSetName = "";
        LoadOptionSets();
        if (SelectedItem != null) LoadItemSets(SelectedItem.Id);
        Status("Option set deleted.");
    }

    /// <summary>
    /// Needs an open set and a non-blank name. A charge that does not parse is stored as 0, so
    /// "abc" gives 0 and "0.5" gives 0.5. The options and the set list both reload, then the add
    /// form resets.
    /// </summary>
    private void AddSetItem()
    {
        if (SelectedOptionSet == null || string.IsNullOrWhiteSpace(NewSetItemName)) return;
        var o = new ItemOption
        {
            OptionSetId = SelectedOptionSet.Id,
            Name = NewSetItemName.Trim(),
            ExtraCharge = decimal.TryParse(NewSetItemCharge, NumberStyles.Any, CultureInfo.InvariantCulture, out var p) ? p : 0
        };
        App.Db.SaveOptionSetItem(o);
        LoadSetItems(SelectedOptionSet.Id);
        LoadOptionSets();
        NewSetItemName = "";
        NewSetItemCharge = "0.00";
    }

    /// <summary>
    /// Updates the chosen option in place. As with adding, an unparsable charge becomes 0 rather
    /// than keeping the old charge.
    /// </summary>
    private void SaveSetItem()
    {
        if (SelectedSetItem == null || string.IsNullOrWhiteSpace(EditSetItemName)) return;
        SelectedSetItem.Name = EditSetItemName.Trim();
        SelectedSetItem.ExtraCharge = decimal.TryParse(EditSetItemCharge, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;
        App.Db.SaveOptionSetItem(SelectedSetItem);
        if (SelectedOptionSet != null) LoadSetItems(SelectedOptionSet.Id);
        Status("Option saved.");
    }

    /// <summary>
    /// Deletes by id and clears the selection, then reloads the open set's options and the set
    /// list.
    /// </summary>
    private void RemoveSetItem()
    {
        if (SelectedSetItem == null) return;
        App.Db.DeleteOptionSetItem(SelectedSetItem.Id);
        SelectedSetItem = null;
        if (SelectedOptionSet != null) { LoadSetItems(SelectedOptionSet.Id); LoadOptionSets(); }
    }

    private void AttachSet()
    {
        // Both the dish and a pick from the available list are needed. After attaching, both lists
        // reload, so the set moves from available to attached.
        if (SelectedItem == null || SelectedAvailableSet == null) return;
        App.Db.AttachOptionSet(SelectedItem.Id, SelectedAvailableSet.Id);
        LoadItemSets(SelectedItem.Id);
        SelectedAvailableSet = null;
        Status("Option set attached.");
    }

    private void DetachSet()
    {
        if (SelectedItem == null || SelectedAttachedSet == null) return;
        App.Db.DetachOptionSet(SelectedItem.Id, SelectedAttachedSet.Id);
        LoadItemSets(SelectedItem.Id);
        SelectedAttachedSet = null;
        Status("Option set detached.");
    }

    /// <summary>
    /// Persists the whole shared Settings object, so pending edits from other sections are saved as
    /// well.
    /// </summary>
    private void SaveGeneral()
    {
        App.Db.SaveSettings(Settings);
        Status("General settings saved.");
    }

    private void LoadInstalledPrinters()
    {
        InstalledPrinters.Clear();
        // The first entry is a fixed placeholder meaning no installed printer; the names
        // PrintService reports follow it.
        InstalledPrinters.Add("(none — use TCP/IP below)");
        foreach (var p in PrintService.GetInstalledPrinters())
            InstalledPrinters.Add(p);
    }

    private void SavePrinters()
    {
        App.Db.SaveSettings(Settings);
        Status("Printer settings saved.");
    }

    private async void TestReceiptPrinter()
    {
        // The method is async void, so the try/catch keeps any exception inside it. A null result
        // means success; any other string is shown as the failure reason. The kitchen test below
        // differs only in the flag and the messages.
        try { Status("Testing receipt printer..."); var err = await PrintService.TestPrintAsync(Settings.RestaurantName, Settings, false); Status(err == null ? "Receipt printer OK!" : "FAILED: " + err); }
        catch (Exception ex) { Status("FAILED: " + ex.Message); }
    }

    private async void TestKitchenPrinter()
    {
        try { Status("Testing kitchen printer..."); var err = await PrintService.TestPrintAsync(Settings.RestaurantName, Settings, true); Status(err == null ? "Kitchen printer OK!" : "FAILED: " + err); }
        catch (Exception ex) { Status("FAILED: " + ex.Message); }
    }

    private void SaveDelivery()
    {
        App.Db.SaveSettings(Settings);
        Status("Delivery settings saved.");
    }

    private void LoadDrivers()
    {
        Drivers.Clear();
        foreach (var d in App.Db.GetDrivers()) Drivers.Add(d);
    }

    private void AddDriver()
    {
        // A blank name is reported and nothing is saved. Name and phone are trimmed, and the form
        // is cleared before the list reloads.
        if (string.IsNullOrWhiteSpace(EditDriverName)) { Status("Enter a driver name."); return; }
        App.Db.SaveDriver(new Driver { Name = EditDriverName.Trim(), Phone = EditDriverPhone.Trim() });
        EditDriverName = ""; EditDriverPhone = "";
        LoadDrivers();
        Status("Driver added.");
    }

    private void SaveDriver()
    {
        if (SelectedDriver == null) return;
        // Writes the trimmed form onto the selected driver in place, then persists and reloads.
        SelectedDriver.Name  = EditDriverName.Trim();
        SelectedDriver.Phone = EditDriverPhone.Trim();
        App.Db.SaveDriver(SelectedDriver);
        LoadDrivers();
        Status("Driver saved.");
    }

    private void DeleteDriver()
    {
        if (SelectedDriver == null) return;
        App.Db.DeleteDriver(SelectedDriver.Id);
        // The selection and form are cleared before the reload, so nothing still shows the removed
        // driver.
        SelectedDriver = null;
        EditDriverName = ""; EditDriverPhone = "";
        LoadDrivers();
        Status("Driver deleted.");
    }

    private void LoadDeliveryAreas()
    {
        DeliveryAreas.Clear();
        foreach (var a in App.Db.GetDeliveryAreas()) DeliveryAreas.Add(a);
    }

    private void AddArea()
    {
        // The postcode becomes a prefix by trimming, removing spaces and upper-casing: " ab1 2 "
        // becomes "AB12". A blank prefix cancels, a blank name falls back to the prefix, and an
        // unparsable charge is stored as 0.
        var prefix = NewAreaPostcode.Trim().Replace(" ", "").ToUpper();
        if (string.IsNullOrWhiteSpace(prefix)) return;
        var area = new DeliveryArea
        {
            Name           = string.IsNullOrWhiteSpace(NewAreaName) ? prefix : NewAreaName.Trim(),
            PostcodePrefix = prefix,
            Charge         = decimal.TryParse(NewAreaCharge, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0
        };
        App.Db.SaveDeliveryArea(area);
        LoadDeliveryAreas();
        NewAreaName = NewAreaPostcode = ""; NewAreaCharge = "0.00";
        Status("Delivery area added.");
    }

    private void RemoveArea()
    {
        if (SelectedArea == null) return;
        App.Db.DeleteDeliveryArea(SelectedArea.Id);
        LoadDeliveryAreas();
        SelectedArea = null;
        Status("Delivery area removed.");
    }

    private void AddCategory()
    {
        // Saves a placeholder category, reloads, and selects the reloaded instance with the same
        // id, which loads it into the editor.
        var cat = new Category { Name = "New Category", Color = "#2196F3" };
        App.Db.SaveCategory(cat);
        LoadCategories();
        SelectedCategory = Categories.FirstOrDefault(c => c.Id == cat.Id);
    }

    private void SaveCategory()
    {
        if (SelectedCategory == null) return;
        SelectedCategory.Name      = EditCatName;
        SelectedCategory.Color     = EditCatColor;
        SelectedCategory.RowGroup  = EditCatRow;
        SelectedCategory.SortOrder = EditCatPos;
        // Dishes reload as well as categories, because the dish list is grouped by category name
        // and ordered by category position.
        App.Db.SaveCategory(SelectedCategory);
        LoadCategories();
        LoadMenuItems();
        SelectedCategory = null;
        Status("Category saved.");
    }

    private void DeleteCategory()
    {
        if (SelectedCategory == null) return;
        App.Db.DeleteCategory(SelectedCategory.Id);
        LoadCategories();
        // Dishes reload along with categories, so the grouped list matches the database after the
        // delete.
        LoadMenuItems();
        SelectedCategory = null;
        Status("Category deleted.");
    }

    private void AddItem()
    {
        // Opens an empty editor. The selection is cleared through its field so the setter does not
        // load a dish, the form takes its defaults, and new-dish mode is set last, which raises
        // the editor properties.
        _selectedItem = null;
        OnPropertyChanged(nameof(SelectedItem));
        EditItemName = "";
        EditItemPrice = "0.00";
        EditItemColor = "#4CAF50";
        EditItemAvailable = true;
        EditItemCategory = ItemCategories.FirstOrDefault();
        IsNewItemMode = true;
    }

    private void SaveItem()
    {
        // Runs in two modes. A new dish needs a name and takes its category from the picker, else
        // the first category, else 0; an unparsable price is stored as 0. After saving, it
        // reselects the dish by id (falling back to the last item), which leaves new-dish mode and
        // shows its option sets. An existing dish keeps its category when none is picked, and the
        // editor closes afterwards.
        if (IsNewItemMode)
        {
            if (string.IsNullOrWhiteSpace(EditItemName)) { Status("Enter item name."); return; }
            var item = new MenuItem
            {
                Name        = EditItemName.Trim(),
                Price       = decimal.TryParse(EditItemPrice, NumberStyles.Any, CultureInfo.InvariantCulture, out var p) ? p : 0,
                Color       = EditItemColor,
                IsAvailable = EditItemAvailable,
                CategoryId  = EditItemCategory?.Id ?? ItemCategories.FirstOrDefault()?.Id ?? 0
            };
            App.Db.SaveMenuItem(item);
            LoadMenuItems();
            SelectedItem = AllMenuItems.FirstOrDefault(x => x.Id == item.Id) ?? AllMenuItems.LastOrDefault();
            IsNewItemMode = false;
            Status("Item added.");
        }
        else
        {
            if (SelectedItem == null) return;
            SelectedItem.Name          = EditItemName.Trim();
            SelectedItem.Price         = decimal.TryParse(EditItemPrice, NumberStyles.Any, CultureInfo.InvariantCulture, out var p) ? p : 0;
            SelectedItem.Color         = EditItemColor;
            SelectedItem.IsAvailable   = EditItemAvailable;
            SelectedItem.CategoryId    = EditItemCategory?.Id ?? SelectedItem.CategoryId;
            App.Db.SaveMenuItem(SelectedItem);
            LoadMenuItems();
            CloseItemCommand.Execute(null);
            Status("Item saved.");
        }
    }

    private void DeleteItem()
    {
        if (SelectedItem == null) return;
        App.Db.DeleteMenuItem(SelectedItem.Id);
        LoadMenuItems();
        SelectedItem = null;
        Status("Item deleted.");
    }

    private void SaveOnline()
    {
        App.Db.SaveSettings(Settings);
        OnlineOrdersService.Restart();
        Status("Saved.");
    }

    private async void Relink()
    {
        // This first status stays on screen until linking finishes; the read-back and the final
        // message run after the await.
        Status("Linking with your licence...");
        await LicenseService.Instance.LinkRestaurantAsync();
        // Linking stores the result in the database, so the three link fields are read back into
        // Settings, leaving unsaved edits elsewhere in place, and both link texts are raised.
        var linked = App.Db.GetSettings();
        (Settings.RestaurantSubdomain, Settings.OrdersToken, Settings.RestaurantPosToken) =
            (linked.RestaurantSubdomain, linked.OrdersToken, linked.RestaurantPosToken);
        foreach (var n in new[] { nameof(LinkStatus), nameof(LicenceStatus) }) OnPropertyChanged(n);
        // The final message depends on the subdomain just read back; a blank one means no
        // restaurant is linked.
        Status(string.IsNullOrWhiteSpace(Settings.RestaurantSubdomain)
            ? "This licence isn't linked to a DrateRix restaurant. Till sales still go to your TouchPOS Back Office."
            : "Linked to " + Settings.RestaurantSubdomain + ".draterix.net.");
    }

    private void ClearMenu()
    {
        // Any answer but Yes leaves the menu untouched. After clearing, categories and dishes
        // reload from the database.
        if (System.Windows.MessageBox.Show(
            "This will delete ALL categories and menu items from the POS.\n\nAre you sure?",
            "Clear Menu", System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
            return;

        App.Db.ClearAllMenuData();
        LoadCategories();
        LoadMenuItems();
        Status("All menu data cleared.");
    }

    private async void SyncMenuFromOnline()
    {
        try
        {
            // If the sync throws, the lists are not reloaded and the error text replaces this
            // progress line. Otherwise the service's returned message is shown, then categories,
            // dishes and option sets reload.
            Status("Syncing menu with your TouchPOS Back Office...");
            var msg = await MenuSyncService.SyncNowAsync();
            Status(msg);
            LoadCategories();
            LoadMenuItems();
            LoadOptionSets();
        }
        catch (Exception ex) { Status("Sync error: " + ex.Message); }
    }

    private async void PairReader()
    {
        // Checks run in order: the API key and merchant code must be present, then the pairing
        // code must be at least four characters. Each failure shows a hint and stops.
        if (Settings.SumUpApiKey.Trim() == "" || Settings.SumUpMerchantCode.Trim() == "")
        { ReaderStatus = "Enter your SumUp API key and merchant code first."; return; }
        if (PairingCode.Trim().Length < 4) { ReaderStatus = "On the Solo: Connections, API, Connect - then type the code it shows."; return; }
        ReaderStatus = "Pairing...";
        string name = NewReaderName.Trim().Length > 0 ? NewReaderName.Trim() : "Till";
        var (id, err) = await SumUpSoloService.PairAsync(Settings, PairingCode, name);
        // A null id means pairing failed and the error text is shown. On success the reader id and
        // name are saved to the database at once, together with any other pending Settings edits.
        if (id == null) { ReaderStatus = "Pairing failed: " + err; return; }
        Settings.SumUpReaderId = id; Settings.SumUpReaderName = name;
        App.Db.SaveSettings(Settings);
        PairingCode = "";
        OnPropertyChanged(nameof(PairedReader));
        OnPropertyChanged(nameof(HasReader));
        ReaderStatus = "Paired. PAY CARD now sends the amount to this reader.";
    }

    private async void UnpairReader()
    {
        if (System.Windows.MessageBox.Show("Unpair the SumUp reader from this till?", "SumUp",
            System.Windows.MessageBoxButton.YesNo) != System.Windows.MessageBoxResult.Yes) return;
        // The local reader id is cleared and saved whatever the remote result. A non-null error
        // only changes the message, which then asks for the reader to be disconnected on the
        // device as well.
        var err = await SumUpSoloService.UnpairAsync(Settings);
        Settings.SumUpReaderId = ""; Settings.SumUpReaderName = "";
        App.Db.SaveSettings(Settings);
        OnPropertyChanged(nameof(PairedReader));
        OnPropertyChanged(nameof(HasReader));
        ReaderStatus = err == null ? "Reader unpaired." : "Unpaired on this till. SumUp said: " + err + " Also disconnect it on the reader.";
    }

    private void Status(string msg) => StatusMessage = msg;
}
