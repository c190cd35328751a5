/*
 * Code-behind for the enrolment edit window, which closes with result true when its view model
 * raises Succeeded.
 */
using Avalonia.Controls;
using Lime.App.ViewModels;

namespace Lime.App.Views;

public partial class EnrollEditWindow : Window
{
    public EnrollEditWindow() => InitializeComponent();

    public EnrollEditWindow(EnrollEditViewModel vm) : this()
    {
        DataContext = vm;
        vm.Succeeded += () => Close(true);
    }
}
