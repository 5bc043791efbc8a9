using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using TouchPOS.Models;

namespace TouchPOS.ViewModels;

/// <summary>
/// One panel switches between the search results and the customer form; the live search and
/// postcode lookup both run off property setters, so they fire on every keystroke.
/// </summary>
public class CustomerViewModel : BaseViewModel
{
    // ===== quick search =====
    private string _searchQuery = "";
    public string SearchQuery
    {
        get => _searchQuery;
        // A query shorter than two characters clears the results without querying the database.
        set { if (Set(ref _searchQuery, value)) LiveSearch(); }
    }
    public ObservableCollection<Customer> SearchResults { get; } = new();
    public bool HasSearchResults => SearchResults.Count > 0;
    public bool ShowNotFound => SearchQuery.Trim().Length >= 2 && SearchResults.Count == 0 && !_formOpen;
    public string NotFoundText => $"No customer found for \"{SearchQuery.Trim()}\"";

    public ICommand ClearSearchCommand => new RelayCommand(() => SearchQuery = "");
    private Customer? _selectedSearchResult;
    public Customer? SelectedSearchResult
    {
        get => _selectedSearchResult;
        // Picking a result copies it into the form and opens it for editing, so saving updates
        // that record.
        set { Set(ref _selectedSearchResult, value); if (value != null) FillFormFromCustomer(value); }
    }

    // ===== the form =====
    private bool _filling;
    private int? _editingCustomerId;
    private string _name = "", _phone = "", _postcode = "";
    private string _houseNumber = "", _street = "", _town = "", _notes = "";
    public string Name { get => _name; set => Set(ref _name, value); }
    public string Phone { get => _phone; set => Set(ref _phone, value); }
    public string Postcode
    {
        get => _postcode;
        // _filling stops programmatic fills (picking a customer or a postcode, clearing) from
        // starting a fresh lookup that would wipe the list just chosen from.
        set { if (Set(ref _postcode, value) && !_filling) LivePostcode(); }
    }

    // ===== postcode lookup (live) =====
    public ObservableCollection<PostcodeEntry> PostcodeResults { get; } = new();
    public bool HasPostcodeResults => PostcodeResults.Count > 0;

    private string _postcodeStatus = "";
    public string PostcodeStatus
    {
        get => _postcodeStatus;
        private set { Set(ref _postcodeStatus, value); OnPropertyChanged(nameof(HasPostcodeStatus)); }
    }
    public bool HasPostcodeStatus => PostcodeStatus.Length > 0;

    private PostcodeEntry? _selectedPostcodeEntry;
    public PostcodeEntry? SelectedPostcodeEntry
    {
        get => _selectedPostcodeEntry;
        set
        {
            Set(ref _selectedPostcodeEntry, value);
            if (value is null) return;
            // Raised so that setting Postcode below doesn't start a new lookup.
            _filling = true;
            if (!string.IsNullOrEmpty(value.Street)) Street = value.Street;   // online lookups don't give a street
            Town = value.Town;
            Postcode = value.Postcode;                                       // tidy "M15 5UH" formatting
            _filling = false;
            PostcodeResults.Clear(); PostcodeStatus = "";
            OnPropertyChanged(nameof(HasPostcodeResults));
            // An empty name tells the view there is nothing to focus.
            FocusRequested?.Invoke(string.IsNullOrEmpty(HouseNumber) ? "House" : "");
        }
    }

    public string HouseNumber { get => _houseNumber; set => Set(ref _houseNumber, value); }
    public string Street { get => _street; set => Set(ref _street, value); }
    public string Town { get => _town; set => Set(ref _town, value); }
    public string Notes { get => _notes; set => Set(ref _notes, value); }

    /** One panel holds BOTH search results and the details form. */
    private bool _formOpen;
    public bool IsFormOpen => _formOpen;
    public bool IsFormClosed => !_formOpen;

    // what the area BELOW the add-new bar should show:
    //  - blank: a quiet "Start typing to search…" hint
    //  - matches: the results
    public bool ShowSearchHint => SearchQuery.Trim().Length < 2;
    /// <summary>
    /// The add-new bar stays hidden while a search of two or more characters finds nothing; the
    /// not-found text shows in its place.
    /// </summary>
    public bool ShowNewCustomerBar => SearchQuery.Trim().Length < 2 || SearchResults.Count > 0;

    public string FormHeading => _editingCustomerId is null ? "NEW CUSTOMER" : "CUSTOMER DETAILS";

    // ===== commands =====
    public ICommand SearchCommand { get; }
    public ICommand FindPostcodeCommand { get; }
    public ICommand ConfirmCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand NewCustomerCommand { get; }
    public ICommand AddNewFromSearchCommand { get; }

    public event Action? RequestClose;
    public event Action<string>? FocusRequested;   // "Name" | "Phone" | "House" | "" (next happens automatically)
    public Customer? ChosenCustomer { get; private set; }

    public CustomerViewModel()
    {
        SearchCommand = new RelayCommand(LiveSearch);
        FindPostcodeCommand = new RelayCommand(LivePostcode);
        ConfirmCommand = new RelayCommand(Confirm, CanConfirm);
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke());
        NewCustomerCommand = new RelayCommand(() =>
        {
            ClearForm();
            _formOpen = true;
            RefreshSearchState();
            FocusRequested?.Invoke("Name");
        });
        AddNewFromSearchCommand = new RelayCommand(StartNewFromSearch);
    }

    private bool CanConfirm() => !string.IsNullOrWhiteSpace(Phone);

    private void RefreshSearchState()
    {
        OnPropertyChanged(nameof(HasSearchResults));
        OnPropertyChanged(nameof(ShowNotFound));
        OnPropertyChanged(nameof(NotFoundText));
        OnPropertyChanged(nameof(IsFormOpen));
        OnPropertyChanged(nameof(IsFormClosed));
        OnPropertyChanged(nameof(ShowSearchHint));
        OnPropertyChanged(nameof(ShowNewCustomerBar));
    }

    private void LiveSearch()
    {
        SearchResults.Clear();
        var q = SearchQuery.Trim();
        if (q.Length >= 2)
        {
            // Typing a real search closes an open form, so the results can be seen.
            _formOpen = false;
            foreach (var c in App.Db.SearchCustomers(q)) SearchResults.Add(c);
        }
        RefreshSearchState();
    }

    /** Opens a fresh form, carrying over whatever they searched: a phone number, a postcode,
        or words that look like a name. */
    private void StartNewFromSearch()
    {
        var q = SearchQuery.Trim();
        ClearForm();
        _formOpen = true;
        // A phone needs at least five digits and only digits, spaces and + ( ) -, so "0161 555
        // 0199" becomes the phone; anything else is tried as a postcode, then as a name.
        if (q.Count(char.IsDigit) >= 5 && q.All(ch => char.IsDigit(ch) || " +()-".Contains(ch))) Phone = q;
        else if (LooksLikeUkPostcode(q)) Postcode = q.ToUpperInvariant();
        else if (q.Length > 0) Name = string.Join(' ', q.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpper(w[0]) + w[1..]));
        RefreshSearchState();
        // Focus goes to the first empty field: Name, then Phone, otherwise House.
        FocusRequested?.Invoke(Name.Length == 0 ? "Name" : Phone.Length == 0 ? "Phone" : "House");
    }

    // both spellings: with the space ("M15 5UH") and crammed together ("M155UH")
    private static readonly Regex UkPostcode = new(@"^[A-Z]{1,2}[0-9][A-Z0-9]?\s?[0-9][A-Z]{2}$");
    /// <summary>
    /// Shared by every instance so repeated lookups reuse one client; the eight-second timeout ends
    /// in the catch-all message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    private static bool LooksLikeUkPostcode(string s) => UkPostcode.IsMatch(s.Trim().ToUpperInvariant());

    /**
     * Live postcode box. Matches addresses in the local table as soon as there are
     * three characters to match.
     *
     * Nothing in the local table at all? Then it asks the postcodes.io service
     * online, after a short pause so it isn't firing on every keystroke. That
     * service only does *understood* postcodes, so a street name finds nothing
     * locally and nothing online either — that isn't a bug, say so instead of
     * pretending.
     */
    private CancellationTokenSource? _lookup;

    private void LivePostcode()
    {
        // Cancelling the earlier lookup stops an older answer from landing after a newer
        // keystroke.
        _lookup?.Cancel();
        PostcodeResults.Clear();
        PostcodeStatus = "";

        var q = Postcode.Trim();
        // Spaces don't count, so "M1 " is still too short.
        if (q.Replace(" ", "").Length >= 3)
        {
            var hits = App.Db.SearchPostcodes(q);
            var maxRows = q.Any(char.IsDigit) ? 8 : 150;   // postcode = one full screen of results, 150 sod it
            foreach (var hit in hits.Take(maxRows)) PostcodeResults.Add(hit);
            // Only an empty local result that parses as a full postcode goes online; partial input
            // never does.
            if (hits.Count == 0 && LooksLikeUkPostcode(q)) _ = LookupOnlineAsync(q);
        }
        OnPropertyChanged(nameof(HasPostcodeResults));
    }

    private async Task LookupOnlineAsync(string postcode)
    {
        // The source is kept in _lookup so the next keystroke can cancel this one.
        var cts = _lookup = new CancellationTokenSource();
        try
        {
            // The pause is the debounce: a keystroke within 400 ms cancels this call before any
            // request goes out.
            await Task.Delay(400, cts.Token);
            PostcodeStatus = "Looking up the postcode…";
            var pc = Uri.EscapeDataString(postcode.Replace(" ", "").ToUpperInvariant());
            var found = new List<PostcodeEntry>();
            using (var r = await Http.GetAsync("https://api.postcodes.io/postcodes/" + pc, cts.Token))
                if (r.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync(cts.Token));
                    if (doc.RootElement.TryGetProperty("result", out var res) && res.ValueKind == JsonValueKind.Object) found.Add(Entry(res));
                }
            // Checked after the request too, because a cancel can arrive after the response is
            // read.
            if (cts.IsCancellationRequested) return;
            foreach (var f in found) PostcodeResults.Add(f);
            PostcodeStatus = found.Count == 0 ? "Postcode not found. Check it, or type the address below." : "";
            OnPropertyChanged(nameof(HasPostcodeResults));
        }
        // Only our own cancel is silent; the client's timeout is a failure like any other.
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        catch { if (!cts.IsCancellationRequested) PostcodeStatus = "Couldn't look the postcode up (no internet?). Type the address below."; }
    }

    /* Turns a postcodes.io "result" into a PostcodeEntry: the postcode comes tidied ("M155UH" -> "M15 5UH"),
       the district (or parish) and the county together become the town. */
    private static PostcodeEntry Entry(JsonElement r)
    {
        string S(string k) => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        var district = S("admin_district");
        if (district.Length == 0) district = S("parish");
        var region = S("admin_county");
        // Both parts give "Manchester, Greater Manchester"; with one missing, the other is used
        // alone.
        var town = region.Length == 0 ? district : district.Length == 0 ? region : district + ", " + region;
        // The street is empty because this service returns none; the postcode selector keeps the
        // street already typed.
        return new PostcodeEntry("", S("postcode"), town);
    }

    /* Pulls a customer record into the form so it can be corrected, then saved
       (which UPDATES that same record instead of creating a duplicate). */
    private void FillFormFromCustomer(Customer c)
    {
        _lookup?.Cancel();
        _editingCustomerId = c.Id;
        _filling = true;
        Name = c.Name;
        Phone = c.Phone;
        Postcode = c.Postcode;
        HouseNumber = c.HouseNumber;
        Street = c.Street;
        Town = c.Town;
        Notes = c.Notes;
        _filling = false;
        _formOpen = true;
        SearchResults.Clear();
        RefreshSearchState();
        PostcodeResults.Clear();
        PostcodeStatus = "";
        OnPropertyChanged(nameof(HasPostcodeResults));
        OnPropertyChanged(nameof(FormHeading));
        // Called again after PostcodeStatus has changed.
        RefreshSearchState();
    }

    private void ClearForm()
    {
        _lookup?.Cancel();
        _editingCustomerId = null;
        // The field is set directly so the setter doesn't fill the form again from the old
        // selection.
        _selectedSearchResult = null;
        OnPropertyChanged(nameof(SelectedSearchResult));
        _filling = true;
        Name = Phone = Postcode = HouseNumber = Street = Town = Notes = "";
        _filling = false;
        SearchResults.Clear();
        PostcodeResults.Clear();
        PostcodeStatus = "";
        OnPropertyChanged(nameof(HasPostcodeResults));
        OnPropertyChanged(nameof(FormHeading));
        RefreshSearchState();
    }

    private void Confirm()
    {
        var c = new Customer
        {
            Id = _editingCustomerId ?? 0,
            Name = Name.Trim(),
            Phone = Phone.Trim(),
            Postcode = Postcode.Trim(),
            HouseNumber = HouseNumber.Trim(),
            Street = Street.Trim(),
            Town = Town.Trim(),
            Notes = Notes.Trim()
        };
        App.Db.SaveCustomer(c);
        /* Save the address too (topping up the postcode) so the next order's drop-down
           offers it and auto-fills the area — need a postcode and a street to be useful. */
        if (!string.IsNullOrEmpty(c.Postcode) && !string.IsNullOrEmpty(c.Street))
            try { App.Db.AddPostcodeIfNew(c.Street, c.Postcode, c.Town); } catch { }
        ChosenCustomer = c;
        RequestClose?.Invoke();
    }
}
