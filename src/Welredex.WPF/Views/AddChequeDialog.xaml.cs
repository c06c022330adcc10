/*
 * Collects a new cheque in a modal window. Save builds ResultCheque only after the cheque number
 * is non-blank and the amount parses as a positive decimal, and then closes the window with
 * DialogResult true. ResultCheque therefore stays null unless the window was closed through Save.
 */
using System.Windows;
using Welredex.Domain.Entities;

namespace Welredex.WPF.Views;

/// <summary>
/// نافذة تسجيل شيك جديد
/// </summary>
public partial class AddChequeDialog : Window
{
    public Cheque? ResultCheque { get; private set; }

    public AddChequeDialog()
    {
        this.InitializeComponent();
        DueDatePicker.SelectedDate = DateTime.Today;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ChequeNumberBox.Text))
        {
            MessageBox.Show("يرجى إدخال رقم الشيك", "تنبيه");
            return;
        }

        // decimal.TryParse follows the current culture, so the decimal separator is the user's
        // own; zero and negative amounts are refused.
        if (!decimal.TryParse(AmountBox.Text, out var amount) || amount <= 0)
        {
            MessageBox.Show("يرجى إدخال مبلغ صحيح", "تنبيه");
            return;
        }

        ResultCheque = new Cheque
        {
            ChequeNumber = ChequeNumberBox.Text.Trim(),
            BankName = BankNameBox.Text.Trim(),
            Amount = amount,
            DueDate = DueDatePicker.SelectedDate ?? DateTime.Today
        };
        this.DialogResult = true;
    }
}
