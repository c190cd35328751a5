/*
 * Shows a score edit dialog bound to its view model and closes it when the model reports success.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Lime.App.ViewModels;

namespace Lime.App.Views;

public partial class ScoreEditWindow : Window
{
    public ScoreEditWindow() => InitializeComponent();

    public ScoreEditWindow(ScoreEditViewModel vm) : this()
    {
        DataContext = vm;
        // The true argument becomes the result that a caller awaiting ShowDialog receives.
        vm.Succeeded += () => Close(true);
    }
}
