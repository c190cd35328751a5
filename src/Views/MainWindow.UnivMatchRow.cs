using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lime.App.ViewModels;

namespace Lime.App.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_4
    {
        /// <summary>
        /// Builds the row for one admission match. The bindings have no source, so they resolve against the
        /// row's DataContext, which is expected to be a UnivMatchVM.
        /// </summary>
        public static object Build_29(System.IServiceProvider param)
        {
            // Only the track column (*) stretches. The other six widths are fixed so the
            // columns line up across rows.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("130,150,*,64,64,64,66"),
                Margin = new Thickness(0, 1, 0, 1)
            };

            var idText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(idText, 0);
            idText.Bind(TextBlock.TextProperty, new Binding(nameof(UnivMatchVM.Univ)));
            grid.Children.Add(idText);

            var schedulerText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(schedulerText, 1);
            schedulerText.Bind(TextBlock.TextProperty, new Binding(nameof(UnivMatchVM.Unit)));
            grid.Children.Add(schedulerText);

            var parametersText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(parametersText, 2);
            // The brush is looked up by resource key, so it follows later changes to that
            // resource. The lookup only resolves once the row is in a tree that defines "Ink2".
            parametersText.Bind(TextBlock.ForegroundProperty, parametersText.GetResourceObservable("Ink2"));
            parametersText.Bind(TextBlock.TextProperty, new Binding(nameof(UnivMatchVM.Track)));
            grid.Children.Add(parametersText);

            var completedText = new TextBlock
            {
                TextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(completedText, 3);
            completedText.Bind(TextBlock.TextProperty, new Binding(nameof(UnivMatchVM.Ratio)));
            grid.Children.Add(completedText);

            var failedText = new TextBlock
            {
                TextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(failedText, 4);
            failedText.Bind(TextBlock.TextProperty, new Binding(nameof(UnivMatchVM.Avg)));
            grid.Children.Add(failedText);

            var progressText = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                TextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(progressText, 5);
            progressText.Bind(TextBlock.TextProperty, new Binding(nameof(UnivMatchVM.Cut)));
            grid.Children.Add(progressText);

            // In the 66-wide column, the 8+8 side margin leaves a 50-wide badge.
            var statusBadge = new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(0, 1, 0, 1),
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(statusBadge, 6);
            // The background and the text foreground both come from the view model, so the two
            // colours always change together.
            statusBadge.Bind(Border.BackgroundProperty, new Binding(nameof(UnivMatchVM.VerdictBg)));

            var statusText = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                TextAlignment = TextAlignment.Center
            };
            statusText.Bind(TextBlock.TextProperty, new Binding(nameof(UnivMatchVM.Verdict)));
            statusText.Bind(TextBlock.ForegroundProperty, new Binding(nameof(UnivMatchVM.VerdictFg)));
            statusBadge.Child = statusText;
            grid.Children.Add(statusBadge);

            return grid;
        }

        /// <summary>
        /// Builds one key/value line, bound to a KVVM.
        /// </summary>
        public static object Build_30(System.IServiceProvider param)
        {
            var dockPanel = new DockPanel
            {
                Margin = new Thickness(0, 1, 0, 1)
            };

            // The fixed width keeps messages aligned from row to row.
            var nodeTypeText = new TextBlock
            {
                Width = 96
            };
            nodeTypeText.Bind(TextBlock.TextProperty, new Binding(nameof(KVVM.K)));
            nodeTypeText.Classes.Add("muted");
            dockPanel.Children.Add(nodeTypeText);

            // The message must stay the last child. DockPanel fills the remaining width with its
            // last child, and the node type docks left by default.
            var messageText = new TextBlock
            {
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            };
            messageText.Bind(TextBlock.TextProperty, new Binding(nameof(KVVM.V)));
            dockPanel.Children.Add(messageText);

            return dockPanel;
        }
    }
}
