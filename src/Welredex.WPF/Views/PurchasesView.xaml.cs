/*
 * Hosts the purchases screen, doing nothing beyond loading its XAML.
 */
using System.Windows.Controls;

namespace Welredex.WPF.Views
{
    public partial class PurchasesView : UserControl
    {
        public PurchasesView()
        {
            InitializeComponent();
        }
    }
}
