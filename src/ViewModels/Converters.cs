using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Lime.App.ViewModels;

/// <summary>
/// 더 나빠진 줄에 테두리를 붙인다 — true면 두께 2, 아니면 없음.
/// </summary>
public static class Converters
{
    /// <summary>
    /// default is a zero Thickness on every side, so no border is drawn.
    /// </summary>
    public static readonly IValueConverter WorseBorder = new FuncValueConverter<bool, Thickness>(
        w => w ? new Thickness(2) : default);
}
