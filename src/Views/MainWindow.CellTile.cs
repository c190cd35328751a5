using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Media;
using Avalonia.Data;
using Avalonia.Layout;

namespace Lime.App.Views;

public partial class MainWindow : Window
{
    private static Control BuildHorizontalItemsPanel()
    {
        return new StackPanel { Orientation = Orientation.Horizontal };
    }

    /// <summary>
    /// This is an instance method because the resource lookup below starts from this window. Each
    /// binding has no source, so it reads from the item the tile's DataContext inherits.
    /// </summary>
    private Control BuildStatusTile()
    {
        var tile = new StackPanel
        {
            Width = 96,
            Spacing = 0
        };

        var captionText = new TextBlock();
        tile.Children.Add(captionText);
        captionText.Bind(TextBlock.TextProperty, new Binding("Subject"));
        captionText.Classes.Add("sub");
        captionText.TextAlignment = TextAlignment.Center;

        // This row is centred inside the fixed 96-wide tile.
        var headerRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        tile.Children.Add(headerRow);

        var connectionText = new TextBlock();
        headerRow.Children.Add(connectionText);
        connectionText.Bind(TextBlock.TextProperty, new Binding("Big"));
        connectionText.FontWeight = FontWeight.Bold;
        connectionText.FontSize = 15;

        var modeBadge = new Border();
        headerRow.Children.Add(modeBadge);
        modeBadge.Bind(Border.BackgroundProperty, new Binding("BadgeBg"));
        modeBadge.CornerRadius = new CornerRadius(6);
        // The badge gets 6 of horizontal padding and no vertical padding.
        modeBadge.Padding = new Thickness(6, 0);
        modeBadge.VerticalAlignment = VerticalAlignment.Center;

        var modeText = new TextBlock();
        modeBadge.Child = modeText;
        modeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        modeText.Bind(TextBlock.ForegroundProperty, new Binding("BadgeFg"));
        modeText.FontSize = 11;
        modeText.FontWeight = FontWeight.Bold;

        var stateText = new TextBlock();
        tile.Children.Add(stateText);
        stateText.Bind(TextBlock.TextProperty, new Binding("Sub"));
        stateText.FontSize = 12;
        // The brush is looked up once, when the tile is built, so a later theme change does not
        // recolour it. If "Ink2" is missing or is not a brush, the state line keeps its inherited
        // foreground.
        if (this.TryFindResource("Ink2", out var ink) && ink is IBrush inkBrush)
        {
            stateText.Foreground = inkBrush;
        }
        stateText.TextAlignment = TextAlignment.Center;

        return tile;
    }
}
