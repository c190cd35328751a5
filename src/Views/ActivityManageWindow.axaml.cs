/*
 * Code-behind for the activity management window, which takes its view model as DataContext.
 */
using Avalonia.Controls;
using Lime.App.ViewModels;

namespace Lime.App.Views;

public partial class ActivityManageWindow : Window
{
    public ActivityManageWindow() => InitializeComponent();

    public ActivityManageWindow(ActivityManageViewModel vm) : this() => DataContext = vm;
}
