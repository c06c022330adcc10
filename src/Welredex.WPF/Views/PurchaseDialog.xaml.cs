/*
 * Opens a purchase editing window whose bindings all resolve against the view model passed in.
 */
using System.Windows;
using System.Windows.Controls;
using Welredex.WPF.ViewModels;

namespace Welredex.WPF.Views
{
    public partial class PurchaseDialog : Window
    {
        public PurchaseDialog(PurchaseDialogViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
