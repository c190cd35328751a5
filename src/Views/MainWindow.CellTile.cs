/*
 * Builds, in code, a fixed-width tile for one item. Its text lines and badge colours come from
 * bindings resolved against the tile's inherited DataContext. A separate factory returns a
 * horizontal panel for laying items out in a row.
 */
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
    /// <summary>
    /// A new panel is made on each call, so no two callers ever share one instance.
    /// </summary>
    private static Panel BuildHorizontalItemsPanel()
    {
        return new StackPanel { Orientation = Orientation.Horizontal };
    }

    /// <summary>
    /// Three stacked parts with no gap between them: the subject line, a centred row holding the
    /// big value and a badge, then the sub line.
    /// </summary>
    private Control BuildCellTile()
    {
        var tile = new StackPanel
        {
            Width = 96,
            Spacing = 0
        };

        var subjectText = new TextBlock();
        tile.Children.Add(subjectText);
        subjectText.Bind(TextBlock.TextProperty, new Binding("Subject"));
        subjectText.Classes.Add("sub");
        subjectText.TextAlignment = TextAlignment.Center;

        var headerRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        tile.Children.Add(headerRow);

        var bigText = new TextBlock();
        headerRow.Children.Add(bigText);
        bigText.Bind(TextBlock.TextProperty, new Binding("Big"));
        bigText.FontWeight = FontWeight.Bold;
        bigText.FontSize = 15;

        // The background comes from the item's BadgeBg and the text colour from BadgeFg, so each
        // item must supply both colours.
        var badge = new Border();
        headerRow.Children.Add(badge);
        badge.Bind(Border.BackgroundProperty, new Binding("BadgeBg"));
        badge.CornerRadius = new CornerRadius(6);
        // This adds 6 units of padding on the left and right and none above or below, keeping the
        // badge no taller than its text.
        badge.Padding = new Thickness(6, 0);
        badge.VerticalAlignment = VerticalAlignment.Center;

        var badgeText = new TextBlock();
        badge.Child = badgeText;
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("BadgeFg"));
        badgeText.FontSize = 11;
        badgeText.FontWeight = FontWeight.Bold;

        var subText = new TextBlock();
        tile.Children.Add(subText);
        subText.Bind(TextBlock.TextProperty, new Binding("Sub"));
        subText.FontSize = 12;
        // The brush is looked up once, when the tile is built, so a later theme change does not
        // recolour it. If "Ink2" is missing or is not a brush, the sub line keeps its inherited
        // foreground.
        if (this.TryFindResource("Ink2", out var ink) && ink is IBrush inkBrush)
        {
            subText.Foreground = inkBrush;
        }
        subText.TextAlignment = TextAlignment.Center;

        return tile;
    }
}
