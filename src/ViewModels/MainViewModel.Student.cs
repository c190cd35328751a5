/*
 * Fills the student detail screen from one StudentOverview fetch: header, photo, exam tables with
 * averages and trend, mock exam sums, school record grades, career, life, activities, enrollment
 * chips, counselling logs and admission guides. A missing student yields null, and every section
 * is then filled from empty defaults. UseGrade9 chooses which grade scale the exam tables and the
 * average KPI show. The last exam that has an average sets the KPI tiles.
 */
using System.IO;
using System.Linq;
using Avalonia.Media.Imaging;
using Lime.Core.Models;
using Lime.Core.Services;

namespace Lime.App.ViewModels;

public partial class MainViewModel
{
    /// <summary>학생 상세 — 한 번의 조회로 머리글·성적·내신·진로·수강·상담·추천 학과를 채운다. 없는 학번이면 비운다.</summary>
    private void LoadStudent(int sid)
    {
        StudentOverview? o;
        // The context is disposed before any view model is touched; the guide lookup further down
        // opens its own.
        using (var db = Program.OpenDb()) o = new StudentService(db).GetOverviewAsync(sid, UseGrade9).GetAwaiter().GetResult();
        // Another student's note must not stay open in the editor.
        if (sid != _currentSid) { _editingLogId = 0; NewLog = ""; LogButtonText = "저장"; }
        // An unknown sid leaves _currentSid at 0 and hands Setuk an empty overview.
        _currentSid = o?.Sid ?? 0;
        OnPropertyChanged(nameof(StudentExportFileName));
        Setuk.LoadFor(_currentSid, o ?? new StudentOverview());

        SName = o?.Name ?? "";
        SSub = o is null ? "" : $"{o.Grade}학년 {o.ClassNo}반 {o.Num}번 · {o.Sid}";
        // Null or empty parts are dropped, so a student with only a status shows just that.
        SMeta = o is null ? "" : string.Join(" · ", new[] { o.Status, o.Club, o.MidRank is { } m ? "중학교 내신 " + m : null }.Where(x => !string.IsNullOrEmpty(x)));
        SPhoto = null;
        // Photo bytes that fail to decode are ignored and leave HasPhoto false.
        if (o?.Photo is { Length: > 0 } photo)
            try { SPhoto = new Bitmap(new MemoryStream(photo)); } catch (Exception) { }
        HasPhoto = SPhoto != null;

        // 지필: one column per subject seen in any exam, in the same order on every row.
        var jipil = o?.Jipil ?? [];
        // Distinct keeps first-seen order, so the columns follow the first exam in which each
        // subject appears.
        var subjects = jipil.SelectMany(e => e.Cells.Select(c => c.Subject)).Distinct().ToList();
        Fill(JipilHeader, subjects);
        JipilAvgHeader = UseGrade9 ? "평균(9)" : "평균(5)";
        JipilRows.Clear();
        JipilSummary.Clear();
        double? prev = null;
        var spark = new List<double>();
        foreach (var e in jipil)
        {
            var avg = Average(e.Cells.Select(c => UseGrade9 ? c.Grade9 : c.Grade5));
            var raw = Average(e.Cells.Select(c => c.Value));
            // A subject missing from an exam gets a blank cell, so every row has one cell per
            // header column.
            JipilRows.Add(new JipilRowVM(e.ExamId, e.Exam,
                subjects.Select(s => Cell(e.Cells.FirstOrDefault(c => c.Subject == s) ?? Blank(s), false, UseGrade9)).ToList(),
                avg?.ToString("0.00") ?? "-", raw is null ? "" : $"원점수 {raw:F0}"));
            // An exam with no grades still gets a table row, but it adds nothing to the summary,
            // the KPIs, the spark line or the previous value used for deltas.
            if (avg is null) continue;
            var (delta, color) = Delta(prev, avg.Value);
            JipilSummary.Add(new ExamSumVM(e.Exam, avg.Value.ToString("0.00"), delta, color));
            (KpiAvg, KpiAvgSub, KpiDelta, KpiDeltaColor) = (avg.Value.ToString("0.00"), e.Exam + " 평균 등급", delta, color);
            prev = avg;
            // The trend line is drawn on the 5-level scale whatever the toggle says.
            if (Average(e.Cells.Select(c => c.Grade5)) is double a5) spark.Add(a5);
        }
        // prev stays null only when no exam had an average, so the KPI falls back to its empty
        // state.
        if (prev is null) (KpiAvg, KpiAvgSub, KpiDelta, KpiDeltaColor) = ("-", "지필 성적 없음", "", "#898781");
        BuildSpark(spark);

        // 모의: always 9 levels; 2합/3합/4합 add the best grades outside 한국사.
        var mock = o?.Mock ?? [];
        var mockSubjects = mock.SelectMany(e => e.Cells.Select(c => c.Subject)).Distinct().ToList();
        Fill(MockHeader, mockSubjects);
        MockRows.Clear();
        prev = null;
        (KpiMock, KpiMockSub, KpiMockColor) = ("-", "모의고사 성적 없음", "#898781");
        foreach (var e in mock)
        {
            var avg = Average(e.Cells.Select(c => c.Grade9));
            // Grades are sorted best first: with 2, 3, 1 and 4 outside 한국사, Sum(3) is 1+2+3 = 6,
            // and fewer than k grades gives "-".
            var best = e.Cells.Where(c => c.Subject != "한국사" && c.Grade9 != null).Select(c => c.Grade9!.Value).Order().ToList();
            string Sum(int k) => best.Count >= k ? best.Take(k).Sum().ToString() : "-";
            var (delta, color) = avg is null ? ("", "#898781") : Delta(prev, avg.Value);
            MockRows.Add(new MockRowVM(e.ExamId, e.Exam,
                mockSubjects.Select(s => Cell(e.Cells.FirstOrDefault(c => c.Subject == s) ?? Blank(s), true, UseGrade9)).ToList(),
                avg?.ToString("0.00") ?? "-", Average(e.Cells.Select(c => c.Value)) is double raw ? $"원점수 평균 {raw:F0}" : "",
                delta, color, Sum(2), Sum(3), Sum(4), Average(e.Cells.Select(c => c.Percentile))?.ToString("F1") ?? "-"));
            if (avg is null) continue;
            (KpiMock, KpiMockSub, KpiMockColor) = (avg.Value.ToString("0.00"), $"{e.Exam} · 3합 {Sum(3)}", GradePalette.Badge((int)Math.Round(avg.Value), true).Fg);
            prev = avg;
        }

        // 내신
        Fill(NaesinSemHeader, o?.NaesinSemesters ?? []);
        string G(double? g) => g?.ToString("0.00") ?? "-";
        // At most four semester columns are shown; a missing semester reads as null and displays
        // "-".
        Fill(NaesinRows, (o?.Naesin ?? []).Select(r => new NaesinRowVM(r.Group,
            G(r.Semesters.ElementAtOrDefault(0)), G(r.Semesters.ElementAtOrDefault(1)),
            G(r.Semesters.ElementAtOrDefault(2)), G(r.Semesters.ElementAtOrDefault(3)), G(r.Total))));
        HasNaesin = o?.NaesinAverage != null;
        _naesinAverage = o?.NaesinAverage;

        Fill(Career, (o?.Career ?? []).Select(c => new KVVM(c.Key, c.Value)));
        Fill(Life, (o?.Life ?? []).Select(c => new KVVM(c.Key, c.Value)));
        Fill(Acts, (o?.Activities ?? []).Select(a => new ActVM(a.Name, a.When)));
        Fill(Enroll1, (o?.Enroll1 ?? []).Select(Chip));
        Fill(Enroll2, (o?.Enroll2 ?? []).Select(Chip));
        Fill(Logs, (o?.Logs ?? []).Select(l => new LogVM(l.Id, l.CreatedAt.ToString("yyyy-MM-dd HH:mm"), l.Content)));
        KpiAct = $"{Acts.Count}개";
        KpiActSub = Acts.LastOrDefault()?.Name ?? "참여 활동 없음";
        KpiCounsel = $"{Logs.Count}회";
        KpiCounselSub = o?.Logs.FirstOrDefault() is { } last ? "최근 " + last.CreatedAt.ToString("M/d") : "상담 기록 없음";

        // The 6월 career hope drives the admission match and the guides shown while the search box is empty.
        var hope = o?.Career.FirstOrDefault(c => c.Key == "진로희망 6월")?.Value;
        // The query is set to the hope, or emptied, before any search runs, and the old matches
        // are cleared, so a student without a hope shows no match.
        UnivMatchQuery = hope ?? "";
        UnivMatches.Clear();
        UnivMatchLabel = "";
        if (hope != null) SearchUnivMatch();
        HasUnivMatch = UnivMatches.Count > 0;
        if (HasUnivMatch) UnivMatchLabel = BuildMatchLabel(hope!, isHope: true);
        _hopeGuideField = hope is null ? "6월 진로희망 없음" : $"진로희망 '{hope}'";
        using (var db = Program.OpenDb())
            // The unit the match found ("물리치료학과" for "물리치료사") names the guides better than the hope itself.
            _hopeGuides = hope is null ? [] : new StudentService(db).SearchGuidesAsync(UnivMatches.FirstOrDefault()?.Unit ?? hope, 8).GetAwaiter().GetResult()
                .Select(g => new GuideVM(g.University, g.Unit, g.Major, g.Core, g.Rec, g.Note)).ToList();
        // Hope-based guides replace the list only while the search box is blank, so a typed search
        // stays on screen.
        if (GuideSearch.Trim().Length == 0) { GuideField = _hopeGuideField; Fill(Guide, _hopeGuides); }

        LoadSubjectGaps();
    }

    private static ScoreCell Blank(string subject) => new(subject, null, null, null, null, null, false);

    /// <summary>
    /// Nulls are skipped, so {2, null, 4} averages to 3, and an all-null input gives null rather
    /// than 0.
    /// </summary>
    private static double? Average(IEnumerable<double?> xs)
    {
        var v = xs.OfType<double>().ToList();
        return v.Count > 0 ? v.Average() : null;
    }

    private static double? Average(IEnumerable<int?> xs) => Average(xs.Select(x => (double?)x));

    /// <summary>직전 대비 등급 변화 — 등급은 낮을수록 좋아서 내려가면 초록, 올라가면 빨강.</summary>
    private static (string Text, string Color) Delta(double? prev, double now) =>
        prev is not double p || Math.Abs(now - p) < 0.005 ? ("", "#898781")
        : now < p ? ($"▲{p - now:0.00}", "#006300") : ($"▼{now - p:0.00}", "#d03b3b");
}
