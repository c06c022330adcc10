/*
 * Invoices control whose code-behind only loads its XAML and sets no data context.
 */
using System.Windows.Controls;

namespace Welredex.WPF.Views;

public partial class InvoicesView : UserControl
{
    public InvoicesView()
    {
        this.InitializeComponent();
    }
}
