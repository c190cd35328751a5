/*
 * Code-behind for the curriculum window, which takes its view model as DataContext.
 */
using Avalonia.Controls;
using Lime.App.ViewModels;

namespace Lime.App.Views;

public partial class CurriculumWindow : Window
{
    public CurriculumWindow() => InitializeComponent();

    public CurriculumWindow(CurriculumViewModel vm) : this() => DataContext = vm;
}
