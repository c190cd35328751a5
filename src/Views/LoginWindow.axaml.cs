/*
 * Shows the login form, then opens the main window and closes itself once login succeeds.
 */
using Avalonia.Controls;
using Lime.App.ViewModels;

namespace Lime.App.Views;

public partial class LoginWindow : Window
{
    public LoginWindow() {
        InitializeComponent();
        var vm = new LoginViewModel();
        // Each Succeeded event opens a new MainWindow with a fresh MainViewModel.
        vm.Succeeded += () => { new MainWindow { DataContext = new MainViewModel() }.Show(); Close(); };
        DataContext = vm;
    }
}
