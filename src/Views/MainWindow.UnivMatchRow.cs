/*
 * Builds, in code, the controls for two kinds of list rows: a seven-column grid showing one
 * admission match, and a two-part key/value line. Each call creates a fresh control tree. The
 * bindings name only a property path, so they read from whatever DataContext the host assigns to
 * the returned control. Column widths and the key width are fixed so that stacked rows line up.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lime.App.ViewModels;

namespace Lime.App.Views;

public partial class MainWindow : Window
{
    private partial class RowBuilders
    {
        /// <summary>
        /// Builds the row for one admission match. The bindings have no source, so they resolve against the
        /// row's DataContext, which is expected to be a UnivMatchVM.
        /// </summary>
        public static Control BuildUnivMatchRow(System.IServiceProvider param)
        {
            // Only the track column (*) stretches. The other six widths are fixed so the
            // columns line up across rows.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("130,150,*,64,64,64,66"),
                Margin = new Thickness(0, 1, 0, 1)
            };

            // Column 0 has a fixed width of 130, so a long university name is cut off with an
            // ellipsis instead of widening the column.
            var univText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(univText, 0);
            univText.Bind(TextBlock.TextProperty, new Binding(nameof(UnivMatchVM.Univ)));
            grid.Children.Add(univText);

            var unitText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(unitText, 1);
            unitText.Bind(TextBlock.TextProperty, new Binding(nameof(UnivMatchVM.Unit)));
            grid.Children.Add(unitText);

            var trackText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(trackText, 2);
            // GetResourceObservable follows the "Ink2" resource, so the colour updates when that
            // resource changes rather than being read once.
            trackText.Bind(TextBlock.ForegroundProperty, trackText.GetResourceObservable("Ink2"));
            trackText.Bind(TextBlock.TextProperty, new Binding(nameof(UnivMatchVM.Track)));
            grid.Children.Add(trackText);

            // Ratio, Avg and Cut are centred in their 64-wide columns and have no trimming set.
            var ratioText = new TextBlock
            {
                TextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(ratioText, 3);
            ratioText.Bind(TextBlock.TextProperty, new Binding(nameof(UnivMatchVM.Ratio)));
            grid.Children.Add(ratioText);

            var avgText = new TextBlock
            {
                TextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(avgText, 4);
            avgText.Bind(TextBlock.TextProperty, new Binding(nameof(UnivMatchVM.Avg)));
            grid.Children.Add(avgText);

            var cutText = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                TextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(cutText, 5);
            cutText.Bind(TextBlock.TextProperty, new Binding(nameof(UnivMatchVM.Cut)));
            grid.Children.Add(cutText);

            // The badge's 8-unit side margins leave 50 of the 66-wide column for the pill, so a
            // long verdict has little room. Its background is bound to VerdictBg, which lets the
            // view model choose the colour for each verdict.
            var verdictBadge = new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(0, 1, 0, 1),
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(verdictBadge, 6);
            verdictBadge.Bind(Border.BackgroundProperty, new Binding(nameof(UnivMatchVM.VerdictBg)));

            var verdictText = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                TextAlignment = TextAlignment.Center
            };
            verdictText.Bind(TextBlock.TextProperty, new Binding(nameof(UnivMatchVM.Verdict)));
            // The foreground comes from the view model as well, so the text colour and the badge
            // background can be paired per verdict.
            verdictText.Bind(TextBlock.ForegroundProperty, new Binding(nameof(UnivMatchVM.VerdictFg)));
            verdictBadge.Child = verdictText;
            // Only the Border is added to the grid. The verdict text enters the visual tree as its
            // Child.
            grid.Children.Add(verdictBadge);

            // Nothing here sets a DataContext. The bindings stay empty until the host assigns a
            // UnivMatchVM.
            return grid;
        }

        /// <summary>
        /// Builds one key/value line, bound to a KVVM.
        /// </summary>
        public static Control BuildKeyValueLine(System.IServiceProvider param)
        {
            // A margin of 1 above and 1 below gives a gap of 2 between stacked lines, because the
            // margins of neighbouring lines add together.
            var dockPanel = new DockPanel
            {
                Margin = new Thickness(0, 1, 0, 1)
            };

            // The fixed width keeps values aligned from row to row.
            var keyText = new TextBlock
            {
                Width = 96
            };
            keyText.Bind(TextBlock.TextProperty, new Binding(nameof(KVVM.K)));
            // The key's colour and weight come from whatever style targets the "muted" class, not
            // from properties set here.
            keyText.Classes.Add("muted");
            dockPanel.Children.Add(keyText);

            // The value must stay the last child. DockPanel fills the remaining width with its
            // last child, and the key docks left by default.
            var valueText = new TextBlock
            {
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            };
            // Wrapping lets a long value grow downward within the width left after the 96-wide
            // key.
            valueText.Bind(TextBlock.TextProperty, new Binding(nameof(KVVM.V)));
            dockPanel.Children.Add(valueText);

            return dockPanel;
        }
    }
}
