using System.Windows.Controls;
using System.Windows.Input;
using Welredex.WPF.ViewModels;

namespace Welredex.WPF.Views;

/// <summary>
/// واجهة شاشة البيع - POS
/// </summary>
public partial class PosView : UserControl
{
    public PosView()
    {
        this.InitializeComponent();
    }

    private void BarcodeBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (this.DataContext is PosViewModel vm)
            {
                // Barcode scanners typically send data followed by an "Enter" key.
                // If the field is empty, we assume the intent is to complete the sale.
                if (string.IsNullOrWhiteSpace(vm.SearchText))
                {
                    // The sale runs only when its command allows it. Otherwise an empty box does
                    // nothing.
                    if (vm.ProcessSaleCommand.CanExecute(null))
                    {
                        vm.ProcessSaleCommand.Execute(null);
                    }
                }
                else
                {
                    // Adding runs without a CanExecute check and reads the search text itself.
                    vm.AddProductCommand.Execute(null);
                }
            }
        }
    }
}
