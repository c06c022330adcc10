using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Welredex.Domain.Interfaces;
using Welredex.WPF.ViewModels;

namespace Welredex.WPF.Views;

/// <summary>
/// النافذة الرئيسية: القائمة الجانبية والقسم المفتوح
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow(MainViewModel viewModel, IBarcodeScanner barcodeScanner)
    {
        this.InitializeComponent();
        this.DataContext = viewModel;

        // Scanner keys reach the POS when no text box has the focus, as in ProductDialog.
        this.PreviewKeyDown += (s, e) =>
        {
            if (Keyboard.FocusedElement is TextBox) return;
            // Keys are passed by their enum name, such as D1 for the digit 1, so the scanner has
            // to map names.
            barcodeScanner.HandleKeyDown(e.Key.ToString());
        };
    }
}
