/*
 * Expense entry window driven by ExpenseDialogViewModel, which closes it by raising CloseRequested
 * with the result that becomes the DialogResult.
 */
using System.Windows;
using Welredex.WPF.ViewModels;

namespace Welredex.WPF.Views;

/// <summary>
/// نافذة إضافة مصروف جديد
/// </summary>
public partial class ExpenseDialog : Window
{
    public ExpenseDialog(ExpenseDialogViewModel viewModel)
    {
        this.InitializeComponent();
        this.DataContext = viewModel;
        
        viewModel.CloseRequested += (result) =>
        {
            this.DialogResult = result;
            this.Close();
        };
    }
}
