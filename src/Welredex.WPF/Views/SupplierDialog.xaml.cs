/*
 * Dialog that edits a given Supplier or a new one and binds to its own properties. Saving requires
 * a non-blank Name and sets DialogResult to true, which closes the modal window.
 */
using System.Windows;
using Welredex.Domain.Entities;

namespace Welredex.WPF.Views
{
    public partial class SupplierDialog : Window
    {
        public Supplier Supplier { get; private set; }

        public SupplierDialog(Supplier? supplier = null)
        {
            InitializeComponent();
            Supplier = supplier ?? new Supplier();
            this.DataContext = this;
            
            // Focus is set once the window has loaded, so typing starts in the name box.
            this.Loaded += (s, e) => NameTextBox.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Supplier.Name))
            {
                MessageBox.Show("يرجى إدخال اسم المورد", "خطأ");
                return;
            }

            this.DialogResult = true;
        }
    }
}
