/*
 * Shows an inventory audit for editing and approval. Only a draft audit is editable and can be
 * committed. Commit asks for confirmation, awaits the OnCommit handler with the audit, and then
 * closes the window with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using Welredex.Domain.Entities;
using Welredex.Domain.Enums;

namespace Welredex.WPF.Views;

/// <summary>
/// نافذة تفاصيل الجرد: الكميات الفعلية مقابل كميات النظام، ثم الاعتماد
/// </summary>
public partial class AuditDetailsDialog : Window
{
    private readonly InventoryAudit _audit;

    public event Func<InventoryAudit, Task>? OnCommit;

    public AuditDetailsDialog(InventoryAudit audit)
    {
        this.InitializeComponent();
        _audit = audit;
        this.DataContext = audit;

        var isDraft = audit.Status == InventoryAuditStatus.Draft;
        ItemsGrid.IsReadOnly = !isDraft;
        CommitButton.IsEnabled = isDraft;
    }

    private void ItemsGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
    {
        // Show the new difference once the edited row is committed.
        Dispatcher.BeginInvoke(() => ItemsGrid.Items.Refresh());
    }

    private async void Commit_Click(object sender, RoutedEventArgs e)
    {
        // This pushes the quantity still being edited in the grid into the bound item; without it
        // the last change would not reach the audit before it is committed.
        ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (MessageBox.Show("هل تريد اعتماد الجرد وتعديل المخزون حسب الكميات الفعلية؟", "تأكيد", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;

        if (OnCommit != null) await OnCommit(_audit);
        this.DialogResult = true;
    }
}
