/*
 * Dialog that edits a Customer bound to the window itself and closes with a true DialogResult only
 * when the customer name is non-blank.
 */
using System.Windows;
using Welredex.Domain.Entities;

namespace Welredex.WPF.Views;

/// <summary>
/// نافذة إضافة أو تعديل عميل
/// </summary>
public partial class CustomerDialog : Window
{
    public Customer Customer { get; private set; }

    public CustomerDialog(Customer? customer = null)
    {
        this.InitializeComponent();
        // Passing null creates a new Customer, so the Customer property is never null when the
        // caller reads it.
        this.Customer = customer ?? new Customer();
        this.DataContext = this;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(this.Customer.Name))
        {
            System.Windows.MessageBox.Show("يرجى إدخال اسم العميل");
            return;
        }
        
        // Validations passed, close dialog with success
        this.DialogResult = true;
    }
}
