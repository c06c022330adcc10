/*
 * Hosts the reports screen, doing nothing beyond loading its XAML beyond what the XAML declares.
 */
using Welredex.WPF.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Welredex.WPF.Views
{
    public partial class ReportsView : UserControl
    {
        public ReportsView()
        {
            InitializeComponent();
        }
    }
}
