/*
 * Backs a user management screen: users are loaded with their roles, and users are added or edited
 * through a modal dialog. Changes are written through the unit of work, and the list is then
 * reloaded. Passwords are kept only as hashes produced by IdentityService. The dialog's role text
 * is reduced to a role name by substring checks and then looked up among the stored roles. Load,
 * add and edit each catch their own exceptions and report them in a message box.
 */
using Welredex.Application.Services;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;
using Welredex.WPF.Views;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Welredex.WPF.ViewModels
{
    public class UsersViewModel : ViewModelBase
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly IdentityService _identityService;

        private ObservableCollection<User> _users = new();

        public ObservableCollection<User> Users
        {
            get => _users;
            set => SetProperty(ref _users, value);
        }

        public ICommand AddUserCommand { get; }
        public ICommand EditUserCommand { get; }

        public UsersViewModel(IUnitOfWork unitOfWork, IdentityService identityService)
        {
            _unitOfWork = unitOfWork;
            _identityService = identityService;
            
            // EditUser receives the command parameter; anything that is not a User becomes null
            // and is ignored.
            AddUserCommand = new RelayCommand(async _ => await AddUser());
            EditUserCommand = new RelayCommand(async o => await EditUser(o as User));
            
            // Not awaited because constructors cannot await; the list fills once the query
            // completes.
            _ = LoadUsersAsync();
        }

        private async Task LoadUsersAsync()
        {
            try
            {
                // Both the join rows and each join's Role are included so the list can show role
                // names.
                var users = await _unitOfWork.Repository<User>()
                    .GetWithIncludesAsync("UserRoles", "UserRoles.Role");
                // A new collection is assigned rather than refilled, so the Users change
                // notification refreshes the bindings.
                Users = new ObservableCollection<User>(users);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("خطأ في تحميل المستخدمين: " + ex.Message, "خطأ");
            }
        }

        private async Task AddUser()
        {
            var dialog = new UserDialog();
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var user = new User
                    {
                        Username = dialog.Username.Trim(),
                        FullName = dialog.FullName.Trim(),
                        PasswordHash = _identityService.HashPassword(dialog.Password),
                        IsActive = dialog.IsSelectedUserActive
                    };

                    // Dialog text containing Admin, Cashier or Accountant becomes that exact name,
                    // checked in this order and case-sensitively; text containing both Admin and
                    // Cashier becomes Admin. Any other text is looked up unchanged.
                    string roleName = dialog.SelectedRole;
                    if (roleName.Contains("Admin")) roleName = "Admin";
                    else if (roleName.Contains("Cashier")) roleName = "Cashier";
                    else if (roleName.Contains("Accountant")) roleName = "Accountant";

                    // All roles are loaded and matched ignoring case; if none matches, the user is
                    // saved with no role.
                    var role = (await _unitOfWork.Repository<Role>().GetAllAsync()).FirstOrDefault(r => r.Name.Equals(roleName, StringComparison.OrdinalIgnoreCase));
                    if (role != null)
                    {
                        user.UserRoles.Add(new UserRole { UserId = user.Id, RoleId = role.Id });
                    }

                    await _unitOfWork.Repository<User>().AddAsync(user);
                    await _unitOfWork.SaveChangesAsync();
                    await LoadUsersAsync();
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("خطأ في إضافة المستخدم: " + ex.Message, "خطأ");
                }
            }
        }

        private async Task EditUser(User? user)
        {
            // A missing or non-User command parameter does nothing.
            if (user == null) return;

            var dialog = new UserDialog(user);
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    user.Username = dialog.Username.Trim();
                    user.FullName = dialog.FullName.Trim();
                    user.IsActive = dialog.IsSelectedUserActive;
                    // An empty password field keeps the existing hash.
                    if (!string.IsNullOrEmpty(dialog.Password))
                    {
                        user.PasswordHash = _identityService.HashPassword(dialog.Password);
                    }

                    string roleName = dialog.SelectedRole;
                    if (roleName.Contains("Admin")) roleName = "Admin";
                    else if (roleName.Contains("Cashier")) roleName = "Cashier";
                    else if (roleName.Contains("Accountant")) roleName = "Accountant";

                    var role = (await _unitOfWork.Repository<Role>().GetAllAsync()).FirstOrDefault(r => r.Name.Equals(roleName, StringComparison.OrdinalIgnoreCase));
                    if (role != null)
                    {
                        // The user's current UserRole rows are found by filtering all rows in
                        // memory, removed, and the navigation collection cleared, so the user ends
                        // with only the new role. When no role name matched, this block is skipped
                        // and the existing roles stay.
                        var existingRoles = (await _unitOfWork.Repository<UserRole>().GetAllAsync()).Where(x => x.UserId == user.Id).ToList();
                        foreach (var ur in existingRoles)
                        {
                            _unitOfWork.Repository<UserRole>().Remove(ur);
                        }
                        user.UserRoles.Clear();
                        user.UserRoles.Add(new UserRole { UserId = user.Id, RoleId = role.Id });
                    }

                    // Update and save persist the edited fields and role changes together, then
                    // the list is reloaded.
                    _unitOfWork.Repository<User>().Update(user);
                    await _unitOfWork.SaveChangesAsync();
                    await LoadUsersAsync();
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("خطأ في تعديل المستخدم: " + ex.Message, "خطأ");
                }
            }
        }
    }
}
