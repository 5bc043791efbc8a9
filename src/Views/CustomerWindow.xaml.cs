using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TouchPOS.ViewModels;

namespace TouchPOS.Views;

public partial class CustomerWindow : Window
{
    public CustomerWindow(CustomerViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // The view model ends this dialog by raising RequestClose.
        vm.RequestClose += Close;
        vm.FocusRequested += FocusBox;
    }

    /// <summary>Focuses the box the view model names; an empty or unknown name focuses nothing.</summary>
    private void FocusBox(string name)
    {
        TextBox? box = name switch
        {
            "Name" => NameBox,
            "Phone" => PhoneBox,
            "House" => HouseBox,
            _ => null
        };
        if (box == null) return;
        // The form may only just have been opened, so the focus waits until it has been laid out
        // and can take it.
        Dispatcher.BeginInvoke(() => box.Focus(), DispatcherPriority.Input);
    }

    private void Box_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        => TouchKeyboardWindow.ShowFor((TextBox)sender);

    private void Box_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        => TouchKeyboardWindow.HideIfFor((TextBox)sender);
}
