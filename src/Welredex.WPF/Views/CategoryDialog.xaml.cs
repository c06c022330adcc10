/*
 * Dialog that edits a Category bound to the window itself and closes with a true DialogResult once
 * the Arabic name is non-blank.
 */
using System.Windows;
using Welredex.Domain.Entities;

namespace Welredex.WPF.Views;

/// <summary>
/// نافذة إضافة أو تعديل صنف لمنتج
/// </summary>
public partial class CategoryDialog : Window
{
    public Category Category { get; private set; }

    public CategoryDialog(Category? category = null)
    {
        this.InitializeComponent();
        // A null argument yields a new Category, so callers always read a non-null Category
        // afterwards.
        this.Category = category ?? new Category();
        this.DataContext = this;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(this.Category.NameAr))
        {
            System.Windows.MessageBox.Show("يرجى إدخال اسم الصنف بالعربية");
            return;
        }

        this.DialogResult = true;
    }
}
