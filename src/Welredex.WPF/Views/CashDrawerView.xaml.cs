using System.Windows.Controls;

namespace Welredex.WPF.Views;

/// <summary>
/// واجهة إدارة درج النقدية</summary>
public partial class CashDrawerView : UserControl
{
    public CashDrawerView()
    {
        this.InitializeComponent();
    }
}
