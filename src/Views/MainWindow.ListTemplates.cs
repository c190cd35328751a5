using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Lime.App.Views;

public partial class MainWindow
{
    private FuncDataTemplate<object> CreateCurriculumItemTemplate() =>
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

            var description = new TextBlock();
            description.Bind(TextBlock.TextProperty, new Binding("Detail"));
            description.Classes.Add("muted");
            description.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(description);

            var importButton = new Button();
            importButton.Classes.Add("nav");
            importButton.Bind(ContentControl.ContentProperty, new Binding("ActionLabel"));
            importButton.FontSize = 11;
            importButton.Padding = new Thickness(10, 3, 10, 3);
            importButton.HorizontalAlignment = HorizontalAlignment.Left;
            // The button is hidden while HasAction is false, and a hidden button takes no layout
            // space.
            importButton.Bind(Visual.IsVisibleProperty, new Binding("HasAction"));
            // Every built item subscribes the same window handler.
            importButton.Click += OnCurriculumImportClick;
            panel.Children.Add(importButton);

            return panel;
        });

    private static FuncTemplate<Panel?> CreateWideHorizontalItemsPanel() =>
        new(() =>
        {
            var panel = new StackPanel();
            // Set at template priority rather than as local values, so a value set locally on the
            // panel still overrides orientation and spacing.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 14d, BindingPriority.Template);
            return panel;
        });

    private FuncDataTemplate<object> CreateStatisticTemplate() =>
        new((_, _) =>
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };

            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("Exam"));
            label.Classes.Add("muted");
            label.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(label);

            var value = new TextBlock();
            value.Bind(TextBlock.TextProperty, new Binding("Avg"));
            value.FontWeight = FontWeight.Bold;
            value.FontSize = 16;
            // The accent is read once per built item, not bound, so existing items keep the brush
            // found at build time. With no such resource the default foreground stays. A resource
            // that is not an IBrush sets null.
            if (this.TryFindResource("Accent", out var accent))
            {
                value.Foreground = accent as IBrush;
            }
            value.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(value);

            var note = new TextBlock();
            note.Bind(TextBlock.TextProperty, new Binding("Delta"));
            note.FontSize = 12;
            note.FontWeight = FontWeight.SemiBold;
            note.Bind(TextBlock.ForegroundProperty, new Binding("DeltaColor"));
            note.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(note);

            return panel;
        });

    private static FuncTemplate<Panel?> CreateHorizontalItemsPanel() =>
        new(() =>
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        });

    private static FuncDataTemplate<object> CreateColumnCaptionTemplate() =>
        new((_, _) =>
        {
            var caption = new TextBlock();
            // A path-less binding shows the item itself, so each caption item is displayed as its
            // own value.
            caption.Bind(TextBlock.TextProperty, new Binding());
            // Fixed width keeps every caption the same width whatever its text length.
            caption.Width = 102;
            caption.Classes.Add("muted");
            caption.TextAlignment = TextAlignment.Center;
            return caption;
        });
}
