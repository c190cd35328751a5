/*
 * Builds the main window and binds it to a new products view model.
 */
using Avalonia.Controls;
using Lime.App.ViewModels;

namespace Lime.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        DataContext = new ProductsViewModel();
        InitializeComponent();
    }
}
