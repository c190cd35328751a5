using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lime.App.ViewModels;
using Microsoft.EntityFrameworkCore;
using System.Net.Http;
using CoreTabItem = Avalonia.Controls.TabItem;
using CoreWindow = Avalonia.Controls.Window;

namespace Lime.App.ViewModels
{
    public record ActVM(string Name, string When);

    /// <summary>
    /// The colours are plain strings, compared by exact text.
    /// </summary>
    public record ChipVM(
        string Text,
        string ChipBg,
        string ChipFg,
        string ChipBorder
    );

    /// <summary>
    /// Date is plain text, so sorting by it orders characters rather than dates; being a record,
    /// entries with equal fields compare equal.
    /// </summary>
    public record LogVM(int Id, string Date, string Content);

    public record GuideVM(string U, string Unit, string Major, string Core, string Rec, string Note);
}
