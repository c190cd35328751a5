/*
 * Part of the main window; its constructor loads markup-defined controls.
 */
using Avalonia.Controls;
using Lime.App.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace Lime.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Markup-declared controls exist only after this call.
        InitializeComponent();
    }
}
