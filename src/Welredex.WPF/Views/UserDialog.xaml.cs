/*
 * Dialog that collects a username, full name, password, role and active flag, exposing them as
 * read-only properties read straight from the controls. When editing, it prefills the fields and
 * picks the role from the user's first role. The password box is left empty. Save requires a
 * username, a full name and a selected role. The caller reads the properties after a true result.
 */
using System.Linq;
using System.Windows;
using Welredex.Domain.Entities;

namespace Welredex.WPF.Views
{
    public partial class UserDialog : Window
    {
        public string Username => TxtUsername.Text;
        public string FullName => TxtFullName.Text;
        public string Password => TxtPassword.Password;
        /// <summary>
        /// The role comes from the selected ComboBoxItem's content text; with no selection it is an
        /// empty string.
        /// </summary>
        public string SelectedRole => (ComboRole.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "";
        /// <summary>
        /// An indeterminate check box counts as active.
        /// </summary>
        public bool IsSelectedUserActive => ChkActive.IsChecked ?? true;

        public UserDialog(User? user = null)
        {
            InitializeComponent();
            
            if (user != null)
            {
                TxtUsername.Text = user.Username;
                TxtFullName.Text = user.FullName;
                ChkActive.IsChecked = user.IsActive;
                
                var roleName = user.UserRoles.FirstOrDefault()?.Role?.Name;
                if (roleName != null)
                {
                    // Selects the first item whose content contains the role name, so "Admin"
                    // would also match an item reading "Admin (full)".
                    foreach (System.Windows.Controls.ComboBoxItem item in ComboRole.Items)
                    {
                        if (item.Content.ToString()?.Contains(roleName) == true)
                        {
                            ComboRole.SelectedItem = item;
                            break;
                        }
                    }
                }
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(FullName))
            {
                MessageBox.Show("يرجى إدخال اسم المستخدم والاسم الكامل", "تنبيه");
                return;
            }

            if (ComboRole.SelectedItem == null)
            {
                MessageBox.Show("يرجى اختيار رتبة الموظف", "تنبيه");
                return;
            }

            this.DialogResult = true;
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
