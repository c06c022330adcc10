/*
 * Holds the login form's username, password and error text, and runs one login attempt through
 * IdentityService when LoginCommand fires. A successful attempt raises LoginSuccess for its
 * subscribers, and a rejected one sets a fixed error message. If the attempt throws, the exception
 * is logged and its message shown in ErrorMessage.
 */
using Welredex.Application.Services;
using Welredex.WPF.Services;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Welredex.WPF.ViewModels
{
    public class LoginViewModel : ViewModelBase
    {
        private string _username = string.Empty;
        private string _password = string.Empty;
        private string? _errorMessage;
        
        private readonly IdentityService _identityService;
        private readonly SystemSettings _systemSettings;

        public string Username { get => _username; set => SetProperty(ref _username, value); }
        public string Password { get => _password; set => SetProperty(ref _password, value); }
        public string? ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }
        public SystemSettings SystemSettings => _systemSettings;

        public ICommand LoginCommand { get; }
        public event Action? LoginSuccess;

        public LoginViewModel(IdentityService identityService, SystemSettings systemSettings)
        {
            _identityService = identityService;
            _systemSettings = systemSettings;
            LoginCommand = new RelayCommand(async o => await Login());
        }

        private async Task Login()
        {
            // The message is cleared first so that an earlier attempt's error does not stay on
            // screen during this one.
            ErrorMessage = null;
            try 
            {
                // Only the username is trimmed, and a null username becomes empty. The password is
                // passed exactly as typed, so surrounding spaces count.
                var user = (Username ?? "").Trim();
                if (await _identityService.LoginAsync(user, Password))
                {
                    LoginSuccess?.Invoke();
                }
                else
                {
                    ErrorMessage = "اسم المستخدم أو كلمة المرور غير صحيحة";
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Detailed login error");
                ErrorMessage = $"خطأ في النظام: {ex.Message}";
            }
        }
    }
}
