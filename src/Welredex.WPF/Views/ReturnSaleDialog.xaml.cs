/*
 * Opens the return-sale window, doing nothing beyond loading its XAML.
 */
using System.Windows;

namespace Welredex.WPF.Views
{
    public partial class ReturnSaleDialog : Window
    {
        public ReturnSaleDialog()
        {
            InitializeComponent();
        }
    }
}
