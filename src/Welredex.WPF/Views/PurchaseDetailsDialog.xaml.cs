/*
 * Shows a read-only view of one purchase by binding the window to it, with a button that closes
 * the window.
 */
using System.Windows;
using Welredex.Domain.Entities;

namespace Welredex.WPF.Views
{
    public partial class PurchaseDetailsDialog : Window
    {
        public PurchaseDetailsDialog(Purchase purchase)
        {
            InitializeComponent();
            DataContext = purchase;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
