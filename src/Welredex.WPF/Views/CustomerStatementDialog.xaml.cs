/*
 * Window that shows a customer statement by binding its XAML to the CustomerStatementViewModel the
 * caller supplies.
 */
using System.Windows;
using Welredex.WPF.ViewModels;

namespace Welredex.WPF.Views;

public partial class CustomerStatementDialog : Window
{
    public CustomerStatementDialog(CustomerStatementViewModel viewModel)
    {
        this.InitializeComponent();
        this.DataContext = viewModel;
    }
}
