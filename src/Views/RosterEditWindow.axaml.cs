using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Lime.App.ViewModels;

namespace Lime.App.Views;

/// <summary>
/// 학생 명단 한 화면에서 바로 고치는 창입니다.
///
/// 찾아서 바꾸고 같은 값을 넣을 수 있어 틀린 칸을 손으로 하나씩 고칠 필요가 없습니다.
///
/// 저장하기 전까지는 반영되지 않으며, '되돌리기'로 저장하기 전 상태로 다시 불러옵니다.
/// </summary>
public partial class RosterEditWindow : Window
{
    public RosterEditWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so InitializeComponent loads the XAML before the view model is attached.
    /// </summary>
    public RosterEditWindow(RosterEditViewModel vm) : this()
    {
        DataContext = vm;
    }
}
