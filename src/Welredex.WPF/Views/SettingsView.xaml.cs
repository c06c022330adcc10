/*
 * Hosts the settings screen and relays password changes to its SettingsViewModel, since
 * PasswordBox passwords are read in code rather than bound.
 */
using System.Windows;
using System.Windows.Controls;
using Welredex.WPF.ViewModels;

namespace Welredex.WPF.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }

        private async void ChangePassword_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing unless the DataContext is a SettingsViewModel.
            if (DataContext is SettingsViewModel vm)
            {
                var result = await vm.ChangePassword(OldPasswordBox.Password, NewPasswordBox.Password);
                // Both boxes are cleared only on success, so a failed attempt keeps the typed
                // values for correction.
                if (result.success)
                {
                    OldPasswordBox.Password = string.Empty;
                    NewPasswordBox.Password = string.Empty;
                }
            }
        }
    }
}
