/*
 * Builds one table row as a Grid of six TextBlocks, each bound to a property of the row's data
 * context (University, Sido, Major, Field, Jobs, Quota). Build lays out the columns and calls
 * AddCell once per column. AddCell places each cell, optionally ties its brush to a named
 * resource, and binds its text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Lime.App.Views;

public partial class MainWindow : Window
{
    private static class MajorRowTemplate
    {
        internal static Control Build()
        {
            // Fixed columns total 550 px (150+104+180+66+50) and the star column gets the rest, so
            // an 800 px row leaves 250 px for the jobs text, and narrower rows shrink it
            // first.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(150, GridUnitType.Pixel),
                    new ColumnDefinition(104, GridUnitType.Pixel),
                    new ColumnDefinition(180, GridUnitType.Pixel),
                    new ColumnDefinition(66, GridUnitType.Pixel),
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(50, GridUnitType.Pixel)
                },
                Margin = new Thickness(0, 1, 0, 1)
            };

            // University, Major and Jobs use ellipsis trimming so long text is cut to their column
            // width instead of spilling over.
            var university = AddCell(grid, 0, "University");
            university.FontWeight = FontWeight.SemiBold;
            university.TextTrimming = TextTrimming.CharacterEllipsis;

            AddCell(grid, 1, "Sido", "Muted");

            var major = AddCell(grid, 2, "Major");
            major.TextTrimming = TextTrimming.CharacterEllipsis;

            AddCell(grid, 3, "Field", "Ink2");

            var jobs = AddCell(grid, 4, "Jobs", "Ink2");
            jobs.FontSize = 12;
            jobs.TextTrimming = TextTrimming.CharacterEllipsis;

            var quota = AddCell(grid, 5, "Quota");
            quota.TextAlignment = TextAlignment.Center;

            return grid;
        }

        /// <summary>
        /// A null foregroundKey skips the resource binding, so the cell keeps its inherited
        /// foreground.
        /// </summary>
        private static TextBlock AddCell(Grid grid, int column, string path, string? foregroundKey = null)
        {
            var cell = new TextBlock();
            grid.Children.Add(cell);
            Grid.SetColumn(cell, column);
            if (foregroundKey != null)
                cell.Bind(TextBlock.ForegroundProperty, cell.GetResourceObservable(foregroundKey));
            // The path is resolved against the inherited DataContext, so Build never sets one
            // itself.
            cell.Bind(TextBlock.TextProperty, new Binding(path));
            return cell;
        }
    }
}
