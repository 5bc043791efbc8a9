using System.Windows;
using TouchPOS.ViewModels;

namespace TouchPOS.Views
{
    /// <summary>VAT quarter window; closes when its view model asks to</summary>
    public partial class VatQuarterWindow : Window
    {
        public VatQuarterWindow()
        {
            InitializeComponent();
            var vm = new VatQuarterViewModel();
            // The window is closed only through this event.
            vm.RequestClose += () => Close();
            DataContext = vm;
        }
    }
}
