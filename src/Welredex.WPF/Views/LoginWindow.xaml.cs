/*
 * Login window bound to a LoginViewModel that copies the typed password into the view model. When
 * LoginSuccess fires, it resolves MainWindow from the service provider, makes it the application's
 * main window, shows it and closes itself. It also handles its own header dragging, minimizing and
 * closing.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace Welredex.WPF.Views;

/// <summary>
/// نافذة تسجيل الدخول
/// </summary>
public partial class LoginWindow : Window
{
    public LoginWindow(Welredex.WPF.ViewModels.LoginViewModel vm)
    {
        this.InitializeComponent();
        this.DataContext = vm;

        vm.LoginSuccess += () =>
        {
            var main = App.ServiceProvider?.GetRequiredService<MainWindow>();
            if (main is not null)
            {
                System.Windows.Application.Current.MainWindow = main;
            }
            main?.Show();
            this.Close();
        };
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is Welredex.WPF.ViewModels.LoginViewModel vm)
        {
            // PasswordBox.Password is not a bindable dependency property, so every change is
            // copied into the view model by hand.
            vm.Password = ((System.Windows.Controls.PasswordBox)sender).Password;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Shutdown ends the whole application, not just this window.
        System.Windows.Application.Current.Shutdown();
    }

    private void Minimize_Click(object sender, RoutedEventArgs e)
    {
        this.WindowState = WindowState.Minimized;
    }

    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
        {
            this.DragMove();
        }
    }
}
