using System.Windows.Controls;

namespace Welredex.WPF.Views;

/// <summary>
/// واجهة إدارة المصروفات
/// </summary>
public partial class ExpensesView : UserControl
{
    public ExpensesView()
    {
        this.InitializeComponent();
    }
}
