/*
 * Hosts the order screen. Once loaded, it wires the view model's order-placed and floor-plan
 * requests, and it opens the floor plan at once for eat-in orders. Floor-plan results go back
 * through HandleFloorPlanResult after the modal closes. Going home, whether after an order is
 * placed or from the home button, replaces this window with a new HomeWindow.
 */
using System.Windows;
using System.Windows.Controls;
using TouchPOS.Models;
using TouchPOS.ViewModels;

namespace TouchPOS.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Wired in Loaded because this class never assigns the DataContext; if it is not a
        // MainViewModel, nothing is wired.
        Loaded += (_, _) =>
        {
            if (DataContext is MainViewModel vm)
            {
                vm.OrderPlaced += GoHome;
                vm.FloorPlanRequested += () => OpenFloorPlan(vm);
                if (vm.IsEatIn) OpenFloorPlan(vm);   // eat-in orders start at the floor plan
            }
        };
    }

    private void OpenFloorPlan(MainViewModel vm)
    {
        var fpVm = new FloorPlanViewModel();
        new FloorPlanWindow(fpVm) { Owner = this }.ShowDialog();
        // Runs after the modal closes whatever the user did in it; the view model decides what to
        // do with the result.
        vm.HandleFloorPlanResult(fpVm);
    }

    private void GoHome()
    {
        var home = new HomeWindow();
        home.Show();
        Close();
    }

    private void NoteBox_GotFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            NoteKeyboard.Target = tb;
            NoteKeyboard.Visibility = Visibility.Visible;
        }
    }

    private void NoteBox_LostFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        // Hides the keyboard only if this box is still its target, so it leaves alone a keyboard
        // another box has taken over.
        if (sender is TextBox tb && NoteKeyboard.Target == tb)
        {
            NoteKeyboard.Visibility = Visibility.Collapsed;
            NoteKeyboard.Target = null;
        }
    }

    private void HomeClick(object sender, RoutedEventArgs e)
    {
        var home = new HomeWindow();
        home.Show();
        Close();
    }

    private void SettingsClick(object sender, RoutedEventArgs e)
    {
        // Three checks in order: a MainViewModel, its CanAccessSettings flag, then the shared
        // admin PIN prompt.
        if (DataContext is not MainViewModel vm)
            return;

        if (!vm.CanAccessSettings)
            return;

        if (!HomeWindow.CheckPin())
            return;

        new SettingsWindow(new SettingsViewModel()) { Owner = this }.ShowDialog();
        vm.ReloadSettings();   // pick up printer/company changes
    }

    private void MinimiseClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void ExitClick(object sender, RoutedEventArgs e)
    {
        Application.Current.Shutdown();
    }
}
