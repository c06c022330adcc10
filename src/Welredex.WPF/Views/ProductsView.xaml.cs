/*
 * Hosts the products screen, doing nothing beyond loading its XAML.
 */
using System.Windows.Controls;

namespace Welredex.WPF.Views
{
    public partial class ProductsView : UserControl
    {
        public ProductsView()
        {
            InitializeComponent();
        }
    }
}
