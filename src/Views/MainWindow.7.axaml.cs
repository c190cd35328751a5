using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Lime.App.Data;
using Lime.App.ViewModels;

namespace Lime.App.Views;

public partial class MainWindow : Window
{
    // 타이틀 액션 핸들러. ti-cost 지표의 "평균 랭킹" 클릭 시 cost 시뮬 시트 열기.
    public void OnTitleActionClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is AppViewModel appVm && appVm.SelectedTraining is { } t)
        {
            // Rows are ordered by RowIdx so the first "ti-cost" criterion in the 양쪽 or 공통 section
            // is used when there are several.
            var crit = t.Criteria
                .OrderBy(c => c.RowIdx)
                .FirstOrDefault(c => c.MetricId == "ti-cost"
                                  && (c.Section == "양쪽" || c.Section == "공통"));
            // When no criterion matches, crit is null and it is passed on as null.
            appVm.OpenTiCostWhatifFor(crit);
        }
    }

    // 점수 편집 핸들러. 실점수 cell 의 Tag="real" AND 라벨 "점수" 만 트리거.
    public void OnScoreEditClick(object? sender, RoutedEventArgs e)
    {
        // Only buttons whose DataContext is a CellVM go on; any other sender is ignored.
        if (sender is not Button { DataContext: CellVM cell }) return;
        // 디자인타임(null) + 점수 cell(Text != null) + 라벨 매칭 가드
        if (DataContext is not AppViewModel appVm) return;
        if (appVm.Title == null || appVm.SelectedTraining == null) return;
        // The enum Tag on the cell is checked rather than the button's Tag, so a missing Tag
        // binding in the markup cannot open the window for a non-real cell.
        if (cell.Tag != CellTag.Real) return;       // ⭐ XAML Tag 미바인딩 시 fallback
        if (cell.Label != "점수") return;
        var section = appVm.CurrentSectionKey;
        var trainingId = appVm.SelectedTraining.TrainingId;
        var title = appVm.Title;
        var win = new ScoreRankWhatifWindow();
        // The section key is passed with the null-forgiving operator, so a null CurrentSectionKey
        // is not caught here.
        win.DataContext = new ScoreRankWhatifViewModel(title, trainingId, section!);
        win.Show(this);
        // Marking the click handled keeps it from bubbling on to the ListBoxItem, so pressing edit
        // does not also change the selected row.
        e.Handled = true;                            // ListBoxItem select 가로채기
    }

    private partial class XamlClosure_4
    {
        // 점수 요약 행: 라벨 + 수정 버튼 | 2합/3합/4합/평균백분위/변화 | 총점 | 셀 목록
        public static object Build_26(IServiceProvider services)
        {
            // The root window is found through the service provider so its brushes and click
            // handler can be reused. It is null when the root is not a MainWindow.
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
                [!TextBlock.TextProperty] = new Binding("Label"),
                FontWeight = FontWeight.SemiBold,
                FontSize = 13,
            });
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
            // Without a root window, such as at design time, no click handler is attached and the
            // edit button does nothing.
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
            // Docked items take their space in the order they are added, so stats sits at the far
            // right and totalStack to its left. The cells list, added last, fills what is left.
            DockPanel.SetDock(stats, Dock.Right);

            var sum2 = StatValue("Sum2");
            if (accent != null) sum2.Foreground = accent;
            stats.Children.Add(StatColumn(44, "2합", sum2));

            var sum3 = StatValue("Sum3");
            if (accent != null) sum3.Foreground = accent;
            stats.Children.Add(StatColumn(44, "3합", sum3));

            var sum4 = StatValue("Sum4");
            if (accent != null) sum4.Foreground = accent;
            stats.Children.Add(StatColumn(44, "4합", sum4));

            stats.Children.Add(StatColumn(56, "평균백분위", StatValue("AvgPercentile")));

            var delta = StatValue("Delta");
            // Delta takes its colour from the DeltaBrush binding, unlike the sums, which use the
            // fixed Accent brush.
            delta[!TextBlock.ForegroundProperty] = new Binding("DeltaBrush");
            stats.Children.Add(StatColumn(44, "변화", delta));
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
            if (ink2 != null) totalSub.Foreground = ink2;
            totalStack.Children.Add(totalSub);
            row.Children.Add(totalStack);

            // Each cell is built from Build_28 against a CellVM, inside the panel that Build_27
            // returns.
            var cells = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("Cells"),
                ItemsPanel = new FuncTemplate<Panel>(() => (Panel)Build_27(services)),
                ItemTemplate = new FuncDataTemplate<CellVM>((_, _) => (Control)Build_28(services)),
            };
            row.Children.Add(cells);

            return row;
        }

        private static TextBlock StatValue(string path) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(path),
            FontWeight = FontWeight.Bold,
            FontSize = 14,
            TextAlignment = TextAlignment.Center,
        };

        /// <summary>
        /// Each column has a caption with the "sub" class above its bound value, at the given fixed
        /// width.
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
