/*
 * Builds, in code, the item templates and item panels used by the main window's lists. Each data
 * template is typed to object and binds its controls to the item through named Binding paths,
 * which are resolved on the item at run time. The items-panel factories return a new horizontal
 * StackPanel on each call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Lime.App.Views;

public partial class MainWindow
{
    /// <summary>
    /// Lays out one notice card as a title, a wrapped detail line and an optional action button,
    /// all bound to the notice item.
    /// </summary>
    private FuncDataTemplate<object> CreateNoticeTemplate() =>
        new((_, _) =>
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(0, 4, 0, 4),
                Spacing = 3
            };

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontSize = 13;
            title.FontWeight = FontWeight.SemiBold;
            panel.Children.Add(title);

            var detail = new TextBlock();
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            detail.Classes.Add("muted");
            detail.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(detail);

            var actionButton = new Button();
            actionButton.Classes.Add("nav");
            actionButton.Bind(ContentControl.ContentProperty, new Binding("ActionLabel"));
            actionButton.FontSize = 11;
            actionButton.Padding = new Thickness(10, 3, 10, 3);
            actionButton.HorizontalAlignment = HorizontalAlignment.Left;
            // The button is hidden while HasAction is false, and a hidden button takes no layout
            // space.
            actionButton.Bind(Visual.IsVisibleProperty, new Binding("HasAction"));
            // Every notice's button uses this same handler, whatever the item is.
            actionButton.Click += OnCurriculumImportClick;
            panel.Children.Add(actionButton);

            return panel;
        });

    private static FuncTemplate<Panel?> CreateWideHorizontalItemsPanel() =>
        new(() =>
        {
            var panel = new StackPanel();
            // Template priority lets a style or local value override this orientation.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 14d, BindingPriority.Template);
            return panel;
        });

    /// <summary>
    /// Shows one exam on a single line: the exam name, the average in a large accent colour, and
    /// the delta in a colour taken from the item.
    /// </summary>
    private FuncDataTemplate<object> CreateExamSummaryTemplate() =>
        new((_, _) =>
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };

            var exam = new TextBlock();
            exam.Bind(TextBlock.TextProperty, new Binding("Exam"));
            exam.Classes.Add("muted");
            exam.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(exam);

            var avg = new TextBlock();
            avg.Bind(TextBlock.TextProperty, new Binding("Avg"));
            avg.FontWeight = FontWeight.Bold;
            avg.FontSize = 16;
            // The accent brush is looked up once, when the template is built. If no Accent
            // resource is found, the average keeps its inherited foreground.
            if (this.TryFindResource("Accent", out var accent))
            {
                avg.Foreground = accent as IBrush;
            }
            avg.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(avg);

            var delta = new TextBlock();
            delta.Bind(TextBlock.TextProperty, new Binding("Delta"));
            delta.FontSize = 12;
            delta.FontWeight = FontWeight.SemiBold;
            // DeltaColor is bound straight to Foreground, so the item must supply a value that the
            // binding can use as a brush.
            delta.Bind(TextBlock.ForegroundProperty, new Binding("DeltaColor"));
            delta.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(delta);

            return panel;
        });

    private static FuncTemplate<Panel?> CreateHorizontalItemsPanel() =>
        new(() =>
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        });

    /// <summary>
    /// The empty Binding binds to the item itself, so each caption shows the item's own text.
    /// </summary>
    private static FuncDataTemplate<object> CreateColumnCaptionTemplate() =>
        new((_, _) =>
        {
            var caption = new TextBlock();
            caption.Bind(TextBlock.TextProperty, new Binding());
            // A fixed width of 102 gives every caption the same width, so captions in a horizontal
            // panel sit at equal steps.
            caption.Width = 102;
            caption.Classes.Add("muted");
            caption.TextAlignment = TextAlignment.Center;
            return caption;
        });
}
