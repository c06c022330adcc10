/*
 * Placeholder control whose code-behind only loads its XAML.
 */
using System.Windows.Controls;

namespace Welredex.WPF.Views;

public partial class PlaceholderView : UserControl
{
    public PlaceholderView()
    {
        InitializeComponent();
    }
}
