/*
 * Loads one student's existing scores for one exam in the constructor and turns them into editable
 * text cells. On save, it parses the cells back into typed inputs for
 * StudentService.UpsertScoresAsync. IsMock picks the 9-level grade and percentile columns;
 * otherwise the 5-level grade and rank columns are used. A successful save raises Succeeded, and
 * any exception becomes Msg.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lime.Core.Data;
using Lime.Core.Services;

namespace Lime.App.ViewModels;

/// <summary>
/// 단건 성적 입력/수정 (한 학생+시험). 모의=등급9/백분위, 내신=등급5/석차.
/// 시험 종류는 카탈로그와 무관하게 사용자 입력이라 행을 자유롭게 추가/삭제한다.
/// </summary>
public partial class ScoreEditViewModel : ViewModelBase
{
    public int Sid { get; }
    public int ExamId { get; }
    public bool IsMock { get; }

    [ObservableProperty] private string title = "";
    [ObservableProperty] private string gradeHeader = "";
    [ObservableProperty] private string extraHeader = "";
    [ObservableProperty] private string msg = "";

    public ObservableCollection<ScoreCellEditVM> Cells { get; } =
        new ObservableCollection<ScoreCellEditVM>();

    public ScoreEditViewModel(int sid, int examId, string examLabel, bool isMock)
    {
        Sid = sid;
        ExamId = examId;
        IsMock = isMock;
        Title = "성적 입력 — " + examLabel;
        GradeHeader = isMock ? "등급(9)" : "등급(5)";
        ExtraHeader = isMock ? "백분위" : "석차";

        using var db = Program.OpenDb();
        var svc = new StudentService(db);
        // The constructor blocks on the async load with GetResult, so Cells is filled before the
        // view sees the instance.
        var existing = svc.GetScoreInputsAsync(sid, examId).GetAwaiter().GetResult();
        foreach (var e in existing)
        {
            // Nulls become empty strings, and "0.#" drops a trailing zero, so 87.0 shows as "87".
            Cells.Add(new ScoreCellEditVM(
                e.Subject,
                e.Value?.ToString("0.#") ?? "",
                (isMock ? e.Grade9 : e.Grade5)?.ToString() ?? "",
                (isMock ? e.Percentile?.ToString("0.#") : e.Rank?.ToString()) ?? ""));
        }
        // Makes sure a new exam starts with one blank row.
        if (Cells.Count == 0) AddRow();
    }

    [RelayCommand]
    private void AddRow()
    {
        Cells.Add(new ScoreCellEditVM("", "", "", ""));
    }

    [RelayCommand]
    private void Save()
    {
        try
        {
            // Rows whose subject is empty or only whitespace are left out of the inputs.
            var inputs = Cells
                .Where(c => c.Subject.Trim().Length > 0)
                .Select(c =>
                {
                    var subj = c.Subject.Trim();
                    // Text that fails to parse becomes null instead of an error, so an empty cell
                    // saves as no value.
                    double? value = double.TryParse(c.Value, out var v) ? v : null;
                    // Only the grade and extra pair matching IsMock is filled; the other pair
                    // stays null.
                    int? grade = !IsMock && int.TryParse(c.Grade, out var g) ? g : null;
                    int? g9 = IsMock && int.TryParse(c.Grade, out var g9v) ? g9v : null;
                    int? extra = !IsMock && int.TryParse(c.Extra, out var e) ? e : null;
                    double? pct = IsMock && double.TryParse(c.Extra, out var p) ? p : null;
                    return new StudentService.ScoreCellInput(subj, value, grade, g9, extra, pct);
                }).ToList();

            using var db = Program.OpenDb();
            var svc = new StudentService(db);
            var (upserted, deleted) = svc.UpsertScoresAsync(Sid, ExamId, inputs).GetAwaiter().GetResult();
            Msg = $"✓ 저장 {upserted}과목" + (deleted > 0 ? $" · 삭제 {deleted}과목" : "");
            // Raised only after the upsert returns without throwing.
            Succeeded?.Invoke();
        }
        catch (Exception ex) { Msg = "⚠ " + ex.Message; }
    }

    /// <summary>저장 성공 후 발생. 뷰가 구독해 닫는다.</summary>
    public event Action? Succeeded;
}
