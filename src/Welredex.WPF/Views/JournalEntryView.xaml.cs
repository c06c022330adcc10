using System.Windows.Controls;

namespace Welredex.WPF.Views;

/// <summary>
/// واجهة إدخال قيد يومية أولياً لنظام سطر
/// </summary>
public partial class JournalEntryView : UserControl
{
    public JournalEntryView()
    {
        this.InitializeComponent();
    }
}
