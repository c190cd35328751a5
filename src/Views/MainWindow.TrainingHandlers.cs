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
}
