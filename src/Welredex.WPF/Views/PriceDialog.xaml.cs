/*
 * Asks for a price for the named product and, once confirmed, exposes the parsed value through
 * Price.
 */
using System.Windows;

namespace Welredex.WPF.Views;

public partial class PriceDialog : Window
{
    public decimal Price { get; private set; }

    public PriceDialog(string productName)
    {
        InitializeComponent();
        ProductNameText.Text = productName;
        PriceInput.Focus();
    }
    
    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // Parsing uses the current culture, and text that does not parse leaves the dialog open.
        if (decimal.TryParse(PriceInput.Text, out var price))
        {
            Price = price;
            DialogResult = true;
        }
        else
        {
            MessageBox.Show("يرجى إدخال سعر صحيح");
        }
    }
}
