/*
 * Dashboard control whose code-behind only loads its XAML and sets no data context.
 */
using System.Windows.Controls;

namespace Welredex.WPF.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        this.InitializeComponent();
    }
}
