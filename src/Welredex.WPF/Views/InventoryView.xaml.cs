using System.Windows.Controls;

namespace Welredex.WPF.Views;

/// <summary>
/// واجهة إدارة المخزون والمنتجات
/// </summary>
public partial class InventoryView : UserControl
{
    public InventoryView()
    {
        this.InitializeComponent();
    }
}
