using TouchPOS.Models;

namespace TouchPOS.ViewModels;

/// <summary>
/// An item option on the till's options panel, with how it is picked for the item being added:
/// plain, as a NO (left off) or as a FREE extra.
/// </summary>
public class SelectableOption : BaseViewModel
{
    public ItemOption Option { get; }

    public SelectableOption(ItemOption option) => Option = option;

    private bool _selected;
    public bool Selected { get => _selected; set => Set(ref _selected, value); }

    private bool _isNo;
    public bool IsNo
    {
        get => _isNo;
        set { if (Set(ref _isNo, value)) OnPropertyChanged(nameof(DisplayName)); }
    }

    private bool _isFree;
    public bool IsFree
    {
        get => _isFree;
        set { if (Set(ref _isFree, value)) OnPropertyChanged(nameof(DisplayName)); }
    }

    /// <summary>
    /// The name the kitchen sees: "NO Onion" or "FREE Cheese" for those picks, otherwise the
    /// option's name.
    /// </summary>
    public string DisplayName => IsNo ? "NO " + Option.Name
                               : IsFree ? "FREE " + Option.Name
                               : Option.Name;
}
