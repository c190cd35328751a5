/*
 * Builds the main window's list item controls in code and assigns them to the named lists.
 * SetupTemplates wires each list to a template: some are static and shared, some are instance
 * methods that read window resources, and some come from RowBuilders. RowBuilders are static, so
 * they get the window through a RootProvider and use it for brushes, the click handler and cell
 * tiles. Rows are DockPanels whose docked children are added before the one child left to fill the
 * remaining width.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Lime.App.ViewModels;

namespace Lime.App.Views;

/// <summary>Lime's row builders and item templates, gathered from the window's pieces and set on its lists.</summary>
public partial class MainWindow
{
    /// <summary>Hands the window to builders that look it up as the XAML root object.</summary>
    private sealed class RootProvider(MainWindow root) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => root;
        public object IntermediateRootObject => root;
        /// <summary>
        /// Only IRootObjectProvider is answered, with this object; any other service type gives
        /// null. RowBuilders rely on this to find the window.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }

    /// <summary>
    /// Reads the named list controls, so they must already exist before this runs. The one
    /// RootProvider is shared by every RowBuilders template set here.
    /// </summary>
    private void SetupTemplates()
    {
        var services = new RootProvider(this);
        // The cell tile template goes into the window's resources under "CellTile" rather than
        // onto a list.
        Resources["CellTile"] = new FuncDataTemplate<CellVM>((_, _) => BuildCellTile());
        // Both warning lists share one template instance. That works because the factory builds a
        // new control for every item.
        HomeUncounseledList.ItemTemplate = HomeDropsList.ItemTemplate = new FuncDataTemplate<HomeItemVM>((_, _) => BuildWarningItem());
        HomeBundlesList.ItemTemplate = new FuncDataTemplate<BundleProgVM>((_, _) => BuildBundleProgressRow());
        HomeRecentList.ItemTemplate = ActivityLineTemplate;
        HomeNoticesList.ItemTemplate = CreateNoticeTemplate();
        JipilSummaryList.ItemsPanel = CreateWideHorizontalItemsPanel();
        JipilSummaryList.ItemTemplate = CreateExamSummaryTemplate();
        // The three header lists get identical horizontal panels and caption templates.
        foreach (var captions in new[] { JipilHeaderList, MockHeaderList, NaesinHeaderList })
        {
            captions.ItemsPanel = CreateHorizontalItemsPanel();
            captions.ItemTemplate = CreateColumnCaptionTemplate();
        }
        // Passing services lets the static builder reach this window for resources and for
        // OnScoreEditClick.
        MockRowsList.ItemTemplate = new FuncDataTemplate<MockRowVM>((_, _) => RowBuilders.BuildMockRow(services));
        CareerList.ItemTemplate = new FuncDataTemplate<KVVM>((_, _) => RowBuilders.BuildKeyValueLine(services));
        LifeList.ItemTemplate = new FuncDataTemplate<KVVM>((_, _) => BuildDetailRow());
        ActsList.ItemTemplate = DetailRowTemplate;
        foreach (var chips in new[] { Enroll1List, Enroll2List })
        {
            chips.ItemsPanel = ChipPanelTemplate;
            chips.ItemTemplate = ChipTemplate;
        }
        LogsList.ItemTemplate = new FuncDataTemplate<LogVM>((_, _) => RowBuilders.BuildLogEntry(services));
        UnivMatchesList.ItemTemplate = new FuncDataTemplate<UnivMatchVM>((_, _) => RowBuilders.BuildUnivMatchRow(services));
        MajorsList.ItemTemplate = new FuncDataTemplate<MajorRowVM>((_, _) => MajorRowTemplate.Build());
        // RelatedList gets only a panel from RowBuilders here, not an item template.
        RelatedList.ItemsPanel = new FuncTemplate<Panel?>(() => RowBuilders.BuildWrapPanel(services));
    }

    /// <summary>
    /// The template is static and typed to object, so When and Text are resolved by name at run
    /// time against whatever item it shows.
    /// </summary>
    private static readonly FuncDataTemplate<object> ActivityLineTemplate = new((_, _) =>
    {
        var time = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("When")
        };
        time.Classes.Add("sub");
        // The time is added first and docked right, so the text, as the DockPanel's last child,
        // fills the rest and wraps within it.
        DockPanel.SetDock(time, Dock.Right);

        var text = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Inlines = new InlineCollection
            {
                new Run { Text = "● ", Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF2A78D6)) },
                new Run { [!Run.TextProperty] = new Binding("Text") }
            }
        };

        // The vertical margin of 1 keeps consecutive activity lines slightly apart.
        return new DockPanel { Margin = new Thickness(0, 1, 0, 1), Children = { time, text } };
    });

    /// <summary>
    /// The template is bound to Name and When. The 92-wide label gives every row the same value
    /// column.
    /// </summary>
    private static readonly FuncDataTemplate<object> DetailRowTemplate = new((_, _) =>
    {
        var label = new TextBlock
        {
            Width = 92,
            [!TextBlock.TextProperty] = new Binding("Name")
        };
        label.Classes.Add("muted");

        var value = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("When")
        };

        return new DockPanel { Margin = new Thickness(0, 1, 0, 1), Children = { label, value } };
    });

    /// <summary>
    /// A WrapPanel lets chips flow onto new lines when the list is narrower than the chips.
    /// </summary>
    private static readonly FuncTemplate<Panel?> ChipPanelTemplate = new(() => new WrapPanel());

    /// <summary>
    /// The background, border and text brushes all come from the item's ChipBg, ChipBorder and
    /// ChipFg properties.
    /// </summary>
    private static readonly FuncDataTemplate<object> ChipTemplate = new((_, _) => new Border
    {
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(14),
        Padding = new Thickness(10, 3),
        Margin = new Thickness(0, 0, 6, 6),
        [!Border.BackgroundProperty] = new Binding("ChipBg"),
        [!Border.BorderBrushProperty] = new Binding("ChipBorder"),
        Child = new TextBlock
        {
            FontSize = 12,
            [!TextBlock.TextProperty] = new Binding("Text"),
            [!TextBlock.ForegroundProperty] = new Binding("ChipFg")
        }
    });

    /// <summary>
    /// This is an instance method because it reads the Bad and Ink brushes from this window when
    /// each item is built. If a resource is missing, the `as IBrush` gives null.
    /// </summary>
    private Control BuildWarningItem()
    {
        var button = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 3)
        };
        // The item's DataContext is the HomeItemVM, so the command is taken from the ancestor
        // Window's DataContext, with the item's Sid as the parameter.
        button.Bind(Button.CommandProperty, new Binding("DataContext.GoStudentCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        button.Bind(Button.CommandParameterProperty, new Binding("Sid"));

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        button.Content = panel;

        var icon = new TextBlock
        {
            Text = "⚠",
            Foreground = this.FindResource("Bad") as IBrush,
            FontSize = 13
        };
        panel.Children.Add(icon);

        var title = new TextBlock
        {
            FontSize = 13.5,
            FontWeight = FontWeight.SemiBold,
            Foreground = this.FindResource("Ink") as IBrush
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        panel.Children.Add(title);

        var detail = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Classes.Add("sub");
        panel.Children.Add(detail);

        return button;
    }

    /// <summary>
    /// The amount is docked right before the bar is added, so the bar fills the width between the
    /// 200-wide name and the 64-wide amount.
    /// </summary>
    private Control BuildBundleProgressRow()
    {
        var row = new DockPanel
        {
            Margin = new Thickness(0, 3)
        };

        var name = new TextBlock
        {
            Width = 200,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The name is trimmed with an ellipsis at 200 wide, so the tooltip shows the full text.
        name.Bind(ToolTip.TipProperty, new Binding("Name"));
        row.Children.Add(name);

        var amount = new TextBlock
        {
            Width = 64,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        amount.Bind(TextBlock.TextProperty, new Binding("Text"));
        DockPanel.SetDock(amount, Dock.Right);
        amount.Classes.Add("muted");
        row.Children.Add(amount);

        var bar = new ProgressBar
        {
            Height = 8,
            CornerRadius = new CornerRadius(4),
            Foreground = this.FindResource("Accent") as IBrush,
            Margin = new Thickness(0, 0, 10, 0)
        };
        bar.Bind(ProgressBar.ValueProperty, new Binding("Done"));
        // Value and Maximum are both bound. For example, Done 3 with Total 8 fills three eighths
        // of the bar.
        bar.Bind(ProgressBar.MaximumProperty, new Binding("Total"));
        row.Children.Add(bar);

        return row;
    }

    /// <summary>
    /// The method is static and binds K and V, the KVVM fields, as label and value.
    /// </summary>
    private static Control BuildDetailRow()
    {
        var row = new DockPanel
        {
            Margin = new Thickness(0, 3)
        };

        var label = new TextBlock
        {
            Width = 86,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Bind(TextBlock.TextProperty, new Binding("K"));
        label.Classes.Add("muted");
        row.Children.Add(label);

        var value = new TextBlock
        {
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        value.Bind(TextBlock.TextProperty, new Binding("V"));
        row.Children.Add(value);

        return row;
    }

    private partial class RowBuilders
    {
        // 점수 요약 행: 라벨 + 수정 버튼 | 2합/3합/4합/평균백분위/변화 | 총점 | 셀 목록
        public static Control BuildMockRow(IServiceProvider services)
        {
            // The window comes from the service provider. If it is not found, the accent brushes
            // stay unset, the edit button gets no handler and cells render as empty TextBlocks.
            var root = (services.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as MainWindow;
            var accent = root?.FindResource("Accent") as IBrush;
            var ink2 = root?.FindResource("Ink2") as IBrush;

            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };

            var labelStack = new StackPanel
            {
                Width = 110,
                VerticalAlignment = VerticalAlignment.Center,
            };
            labelStack.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Exam"),
                FontWeight = FontWeight.SemiBold,
                FontSize = 13,
            });
            // A Binding with no path makes the row item itself the CommandParameter. The Tag is
            // fixed to "mock".
            var editButton = new Button
            {
                Content = "수정",
                FontSize = 10,
                Padding = new Thickness(4, 0, 4, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = new ImmutableSolidColorBrush(Color.Parse("#00FFFFFF")),
                Foreground = new ImmutableSolidColorBrush(Color.Parse("#2A78D6")),
                Tag = "mock",
                [!Button.CommandParameterProperty] = new Binding(),
            };
            // The handler is added for both Direct and Bubble routing, and only when a window was
            // found.
            if (root != null)
                editButton.AddHandler(Button.ClickEvent, root.OnScoreEditClick,
                    RoutingStrategies.Direct | RoutingStrategies.Bubble);
            labelStack.Children.Add(editButton);
            row.Children.Add(labelStack);

            var stats = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 0,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Stats is docked right first, so it sits at the far right and totalStack, docked
            // right next, sits to its left.
            DockPanel.SetDock(stats, Dock.Right);

            // Each of the three sums gets the Accent brush only when the resource exists;
            // otherwise it keeps the default foreground.
            var sum2 = StatValue("H2");
            if (accent != null) sum2.Foreground = accent;
            stats.Children.Add(StatColumn(44, "2합", sum2));

            var sum3 = StatValue("H3");
            if (accent != null) sum3.Foreground = accent;
            stats.Children.Add(StatColumn(44, "3합", sum3));

            var sum4 = StatValue("H4");
            if (accent != null) sum4.Foreground = accent;
            stats.Children.Add(StatColumn(44, "4합", sum4));

            // The average percentile column is wider (56) than the others (44) and keeps the
            // default colour.
            stats.Children.Add(StatColumn(56, "평균백분위", StatValue("Pct")));

            var change = StatValue("Change");
            // The change takes its colour from the ChangeColor binding, unlike the sums, which use the
            // fixed Accent brush.
            change[!TextBlock.ForegroundProperty] = new Binding("ChangeColor");
            stats.Children.Add(StatColumn(44, "변화", change));
            row.Children.Add(stats);

            var totalStack = new StackPanel
            {
                Width = 110,
                Spacing = 0,
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(totalStack, Dock.Right);
            var total = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Total"),
                FontWeight = FontWeight.Bold,
                FontSize = 15,
                TextAlignment = TextAlignment.Center,
            };
            if (accent != null) total.Foreground = accent;
            totalStack.Children.Add(total);
            var totalSub = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("TotalSub"),
                FontSize = 12,
                TextAlignment = TextAlignment.Center,
            };
            // TotalSub takes the Ink2 brush when it exists. The total above it uses Accent.
            if (ink2 != null) totalSub.Foreground = ink2;
            totalStack.Children.Add(totalSub);
            row.Children.Add(totalStack);

            // Each cell is a tile against a CellVM, inside a horizontal panel.
            var cells = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("Cells"),
                ItemsPanel = new FuncTemplate<Panel?>(() => BuildHorizontalItemsPanel()),
                ItemTemplate = new FuncDataTemplate<CellVM>((_, _) => root?.BuildCellTile() ?? new TextBlock()),
            };
            // Cells is added last, so it takes whatever width is left between the left-docked
            // label stack and the right-docked stats and total.
            row.Children.Add(cells);

            return row;
        }

        /// <summary>
        /// Every stat value is the same bold, centred 14-point text; only the binding path changes.
        /// </summary>
        private static TextBlock StatValue(string path) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(path),
            FontWeight = FontWeight.Bold,
            FontSize = 14,
            TextAlignment = TextAlignment.Center,
        };

        /// <summary>
        /// The fixed width keeps each caption-over-value column lined up from row to row.
        /// </summary>
        private static StackPanel StatColumn(double width, string caption, TextBlock value)
        {
            var column = new StackPanel { Width = width };
            var captionBlock = new TextBlock
            {
                Text = caption,
                TextAlignment = TextAlignment.Center,
            };
            captionBlock.Classes.Add("sub");
            column.Children.Add(captionBlock);
            column.Children.Add(value);
            return column;
        }
    }
}
