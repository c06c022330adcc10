/*
 * Hosts the stocktaking screen, doing nothing beyond loading its XAML.
 */
using System.Windows.Controls;

namespace Welredex.WPF.Views
{
    public partial class StocktakingView : UserControl
    {
        public StocktakingView()
        {
            InitializeComponent();
        }
    }
}
