/*
 * User control code-behind that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace Welredex.WPF.Views
{
    public partial class SuppliersView : UserControl
    {
        public SuppliersView()
        {
            InitializeComponent();
        }
    }
}
