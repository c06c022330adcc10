using System.Windows.Controls;

namespace Welredex.WPF.Views;

/// <summary>
/// واجهة إدارة أصناف المنتجات
/// </summary>
public partial class CategoriesView : UserControl
{
    public CategoriesView()
    {
        this.InitializeComponent();
    }
}
