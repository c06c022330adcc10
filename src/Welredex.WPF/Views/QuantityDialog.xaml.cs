/*
 * Prompts for a decimal quantity, prefilled and selected so typing replaces it, and exposes the
 * parsed value once the user confirms.
 */
using System.Windows;
using System.Windows.Input;

namespace Welredex.WPF.Views
{
    public partial class QuantityDialog : Window
    {
        public decimal Quantity { get; private set; }

        public QuantityDialog(string productName, decimal initialQuantity = 0)
        {
            InitializeComponent();
            ProductNameText.Text = productName;
            QuantityInput.Text = initialQuantity.ToString();
            QuantityInput.Focus();
            QuantityInput.SelectAll();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Parsing follows the current culture; text that fails to parse keeps the dialog open
            // and leaves Quantity unchanged.
            if (decimal.TryParse(QuantityInput.Text, out decimal qty))
            {
                Quantity = qty;
                DialogResult = true;
            }
            else
            {
                MessageBox.Show("يرجى إدخال رقم صحيح");
            }
        }

        private void QuantityInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter confirms exactly like the OK button.
            if (e.Key == Key.Enter) Ok_Click(sender, e);
        }
    }
}
