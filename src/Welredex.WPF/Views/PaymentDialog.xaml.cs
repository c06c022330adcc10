/*
 * Payment entry dialog bound to itself. It pre-fills the amount with the outstanding balance,
 * rejects amounts that are not positive, and accepts an amount above the balance only after the
 * user answers Yes.
 */
using System.Windows;

namespace Welredex.WPF.Views;

public partial class PaymentDialog : Window
{
    public decimal CurrentBalance { get; set; }
    public decimal Amount { get; set; }
    public string ReferenceNumber { get; set; }
    public string Notes { get; set; }
    public string EntityName { get; set; } = "";
    public string Method { get; set; } = "Cash"; // Default

    public PaymentDialog(string entityName, decimal currentBalance)
    {
        this.InitializeComponent();
        this.EntityName = entityName;
        this.CurrentBalance = currentBalance;
        // Example: a balance of 250.00 shows 250.00 as the amount, so paying in full needs no
        // typing.
        this.Amount = currentBalance; // Pre-fill with total balance
        
        this.DataContext = this;
        this.Loaded += (s, e) => AmountTextBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A zero or negative balance pre-fills an amount that this check rejects.
        if (this.Amount <= 0)
        {
            System.Windows.MessageBox.Show("يرجى إدخال مبلغ صحيح", "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // With a balance of 100 and an amount of 120, a Yes/No prompt appears, and any answer but
        // Yes leaves the dialog open.
        if (this.Amount > this.CurrentBalance)
        {
            var result = System.Windows.MessageBox.Show(
                $"المبلغ المدخل ({this.Amount:N2}) أكبر من الرصيد المستحق ({this.CurrentBalance:N2}).\n هل تريد المتابعة؟", 
                "تأكيد", 
                MessageBoxButton.YesNo, 
                MessageBoxImage.Question);
                
            if (result != MessageBoxResult.Yes) return;
        }

        this.DialogResult = true;
    }
}
