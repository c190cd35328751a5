/*
 * Creates exam sessions, saves one student's scores for one exam, lists mismatches between
 * enrollments and written-exam scores, and assembles the student detail view. Each method runs
 * through Run on the shared context, so work finishes before the task is returned and errors
 * arrive as faulted tasks. Exam type splits the data: 지필 carries the 5-level grade and rank, 모의
 * the 9-level grade and percentile.
 */
using Lime.Core.Data;
using Lime.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Lime.Core.Services;

public partial class StudentService
{
    // ---- 시험·성적 ----

    /// <summary>학년 단위 시험 회차를 만든다. 지필의 학기는 오늘 날짜로(3~8월 1학기), 모의는 0.</summary>
    public Task<int> AddExamAsync(int grade, string name, string type) => Run(() =>
    {
        // The name is trimmed before both the empty check and the duplicate check, so names
        // differing only in surrounding spaces collide within a grade.
        name = name.Trim();
        if (name.Length == 0) throw new InvalidOperationException("시험 이름을 입력하세요");
        if (type is not ("지필" or "모의")) throw new InvalidOperationException("시험 종류는 지필 또는 모의만 됩니다");
        if (_db.Exams.Any(e => e.Grade == grade && e.Name == name)) throw new InvalidOperationException($"{grade}학년에 '{name}' 시험이 이미 있어요");
        var now = DateTime.Now;
        // Written exams get semester 1 when created from March through August and 2 otherwise, so
        // one added in October or January is semester 2; mock exams always get 0.
        var exam = new Exam { Grade = grade, Name = name, Type = type, Date = now, Semester = type == "모의" ? 0 : now.Month is >= 3 and <= 8 ? 1 : 2 };
        _db.Exams.Add(exam);
        _db.SaveChanges();
        return exam.Id;
    });

    /// <summary>
    /// Scores are matched through the student's Sid, so an unknown Sid or exam yields an empty list
    /// rather than an error.
    /// </summary>
    public Task<List<ScoreCellInput>> GetScoreInputsAsync(int sid, int examId) => Run(() =>
        _db.Scores.AsNoTracking().Where(s => s.ExamId == examId && _db.Students.Any(st => st.Id == s.StudentId && st.Sid == sid))
            .OrderBy(s => s.Id).Select(s => new ScoreCellInput(s.Subject, s.Value, s.Grade5, s.Grade9, s.Rank, s.Percentile)).ToList());

    /// <summary>목록의 과목은 넣거나 고치고, 이 시험에 저장돼 있지만 목록에 없는 과목은 지운다.</summary>
    public Task<(int upserted, int deleted)> UpsertScoresAsync(int sid, int examId, List<ScoreCellInput> cells) => Run(() =>
    {
        var st = Need(sid);
        var type = _db.Exams.Where(e => e.Id == examId).Select(e => e.Type).FirstOrDefault() ?? throw new InvalidOperationException("시험 회차를 찾을 수 없어요");
        // A subject whose values were all cleared counts as removed, as the score window tells the user.
        var list = cells.Where(c => c.Subject.Trim().Length > 0 && (c.Value, c.Grade5, c.Grade9, c.Rank, c.Percentile) != default).GroupBy(c => c.Subject.Trim()).Select(g => g.Last() with { Subject = g.Key }).ToList();
        // Every cell is validated before any tracked change, so one bad value rejects the whole
        // save; null fields pass each check, while Grade9 = 0 or Rank = 0 throws.
        foreach (var c in list)
        {
            if (c.Grade5 is < 1 or > 5) throw new InvalidOperationException($"{c.Subject}: 등급(5)은 1~5 사이여야 해요");
            if (c.Grade9 is < 1 or > 9) throw new InvalidOperationException($"{c.Subject}: 등급(9)은 1~9 사이여야 해요");
            if (c.Percentile is < 0 or > 100) throw new InvalidOperationException($"{c.Subject}: 백분위는 0~100 사이여야 해요");
            if (c.Rank is < 1) throw new InvalidOperationException($"{c.Subject}: 석차는 1 이상이어야 해요");
        }
        var saved = _db.Scores.Where(s => s.StudentId == st.Id && s.ExamId == examId).ToList();
        foreach (var c in list)
        {
            var s = saved.FirstOrDefault(x => x.Subject == c.Subject);
            if (s == null) _db.Scores.Add(s = new Score { StudentId = st.Id, ExamId = examId, Subject = c.Subject });
            s.Value = c.Value;
            // The score window edits one pair per exam kind; the other pair keeps its stored values.
            if (type == "모의") (s.Grade9, s.Percentile) = (c.Grade9, c.Percentile);
            else (s.Grade5, s.Rank) = (c.Grade5, c.Rank);
        }
        // Stored subjects absent from the cleaned list are deleted, including subjects whose cells
        // were all cleared.
        var gone = saved.Where(s => list.All(c => c.Subject != s.Subject)).ToList();
        _db.Scores.RemoveRange(gone);
        _db.SaveChanges();
        return (list.Count, gone.Count);
    });

    /// <summary>지필 성적이 있는 학기만 본다 — 신청했는데 성적이 없는 과목, 성적은 있는데 신청 기록이 없는 과목.</summary>
    public Task<List<SubjectGap>> GetSubjectGapsAsync(int sid) => Run(() =>
    {
        var st = _db.Students.AsNoTracking().FirstOrDefault(s => s.Sid == sid);
        if (st == null) return [];
        // Distinct (grade, semester, subject) triples from written exams with a real semester; the
        // grade is the exam's, not the student's current one.
        var scored = (from sc in _db.Scores
                      join e in _db.Exams on sc.ExamId equals e.Id
                      where sc.StudentId == st.Id && e.Type == "지필" && e.Semester > 0
                      select new { e.Grade, e.Semester, sc.Subject }).Distinct().ToList();
        var enrolled = _db.Enrollments.AsNoTracking().Where(e => e.StudentId == st.Id).ToList();
        var gaps = new List<SubjectGap>();
        // Only semesters with at least one written score are compared, so enrollments in semesters
        // without scores never show as gaps.
        foreach (var sem in scored.Select(x => (x.Grade, x.Semester)).Distinct().OrderBy(x => x))
        {
            var have = scored.Where(x => (x.Grade, x.Semester) == sem).Select(x => x.Subject).ToHashSet();
            var took = enrolled.Where(e => (e.Grade, e.Semester) == sem).Select(e => e.Subject).ToHashSet();
            // Per semester, missing scores come before missing enrollments, each sorted by name;
            // subjects match by exact string.
            gaps.AddRange(took.Except(have).Order().Select(s => new SubjectGap(sem.Grade, sem.Semester, s, "수강 신청했는데 성적이 없음")));
            gaps.AddRange(have.Except(took).Order().Select(s => new SubjectGap(sem.Grade, sem.Semester, s, "성적은 있는데 수강 기록이 없음")));
        }
        return gaps;
    });

    // ---- 학생 상세 ----

    /// <summary>상세 화면 한 번에 필요한 것 전부. 없는 학번이면 null. nine이면 내신을 9등급으로 센다.</summary>
    public Task<StudentOverview?> GetOverviewAsync(int sid, bool nine = false) => Run(() =>
    {
        var st = _db.Students.AsNoTracking().FirstOrDefault(s => s.Sid == sid);
        if (st == null) return null;
        var scores = _db.Scores.AsNoTracking().Where(s => s.StudentId == st.Id).OrderBy(s => s.Id).ToList();
        var taken = scores.Select(s => s.ExamId).Distinct().ToList();
        // Exams are those of the student's current grade plus any other exam the student has a
        // score in, sorted in memory by date, then Id.
        var exams = _db.Exams.AsNoTracking().Where(e => e.Grade == st.Grade || taken.Contains(e.Id)).ToList()
            .OrderBy(e => e.Date).ThenBy(e => e.Id).ToList();
        var curr = _db.CurriculumSubjects.AsNoTracking().ToList();
        var enrolls = _db.Enrollments.AsNoTracking().Where(e => e.StudentId == st.Id && e.Grade == st.Grade).ToList();

        // Builds one row per exam of the given kind in date order; grade picks the level used for
        // the worsening flag.
        List<ExamScores> Table(string type, Func<Score, int?> grade)
        {
            var rows = new List<ExamScores>();
            List<Score> prev = [];
            foreach (var e in exams.Where(e => e.Type == type))
            {
                var mine = scores.Where(s => s.ExamId == e.Id).ToList();
                // Worse: the grade is higher than the same subject's in the previous exam of this kind.
                int? Before(string subject) => prev.FirstOrDefault(p => p.Subject == subject) is { } p ? grade(p) : null;
                // The lifted comparison is false when either grade is null, so a subject new in
                // this exam is never flagged; 수학 at 2 then 3 is flagged.
                rows.Add(new ExamScores(e.Id, e.Name, e.Semester, e.Date, mine.Select(s =>
                    new ScoreCell(s.Subject, s.Value, s.Grade5, s.Grade9, s.Rank, s.Percentile, grade(s) > Before(s.Subject))).ToList()));
                // prev takes this exam's scores even when empty, so an exam without scores leaves
                // the next one nothing to compare with.
                prev = mine;
            }
            return rows;
        }

        // 내신: 학기마다 과목별 평균 등급을 학점(편제표, 없으면 1)으로 가중한다.
        var jipil = exams.Where(e => e.Type == "지필" && e.Semester > 0).ToList();
        // Semesters come from the exams, not the scores, so a semester without scores still gets a
        // column, averaging null; only the first four are kept.
        var sems = jipil.Select(e => (e.Grade, e.Semester)).Distinct().OrderBy(x => x).Take(4).ToList();
        // Each mark is one subject in one semester: its grade averaged over that semester's
        // written exams, weighted by the matching curriculum credit, with a missing or below-1
        // credit counted as 1.
        var marks = sems.SelectMany((sem, i) => scores
            .Where(s => jipil.Any(e => e.Id == s.ExamId && (e.Grade, e.Semester) == sem) && (nine ? s.Grade9 : s.Grade5) != null)
            .GroupBy(s => s.Subject)
            .Select(g => (Sem: i, Subject: g.Key, Avg: g.Average(s => (nine ? s.Grade9 : s.Grade5)!.Value),
                W: Math.Max(1, curr.FirstOrDefault(c => c.Grade == sem.Grade && c.Semester == sem.Semester && c.Subject == g.Key)?.Credit ?? 1)))).ToList();
        // Weighted mean rounded to two decimals, null when there are no marks; averages 2 (weight
        // 4) and 3 (weight 2) give 14 / 6 = 2.33.
        static double? Avg(IEnumerable<(int Sem, string Subject, double Avg, int W)> xs) =>
            xs.Any() ? Math.Round(xs.Sum(x => x.Avg * x.W) / xs.Sum(x => x.W), 2) : null;
        NaesinRow Line(string group, Func<string, bool> pick)
        {
            var xs = marks.Where(m => pick(m.Subject)).ToList();
            // Per-semester values stay aligned by index with sems; the total weights every
            // subject-semester mark across all kept semesters.
            return new NaesinRow(group, sems.Select((_, i) => Avg(xs.Where(x => x.Sem == i))).ToList(), Avg(xs));
        }
        string[] core = ["국어", "수학", "영어", "사회", "과학"];
        // core matches by substring, so any subject name containing one of the five words joins
        // the second row; the first row's total becomes NaesinAverage.
        var naesin = sems.Count == 0 ? [] : new List<NaesinRow> { Line("전 과목", _ => true), Line("국영수사과", s => core.Any(s.Contains)) };

        // Lists current-grade curriculum subjects for the semester in Id order, marked enrolled or
        // not, then enrolled subjects outside the curriculum, sorted.
        List<EnrollChip> Chips(int sem)
        {
            var offered = curr.Where(c => c.Grade == st.Grade && c.Semester == sem).OrderBy(c => c.Id).ToList();
            var mine = enrolls.Where(e => e.Semester == sem).Select(e => e.Subject).ToHashSet();
            return offered.Select(c => new EnrollChip(mine.Contains(c.Subject), c.Subject, $"{c.Credit}학점"))
                .Concat(mine.Where(m => offered.All(c => c.Subject != m)).Order().Select(m => new EnrollChip(true, m, "편제 외"))).ToList();
        }

        var career = new List<KeyValue>();
        foreach (var c in _db.CareerRecords.AsNoTracking().Where(c => c.StudentId == st.Id).OrderBy(c => c.Id).ToList())
        {
            if (c.Hope is { Length: > 0 }) career.Add(new($"진로희망 {c.Label}", c.Hope));
            if (c.Field is { Length: > 0 }) career.Add(new($"희망계열 {c.Label}", c.Field));
            if (c.Detail is { Length: > 0 }) career.Add(new(c.Label, c.Detail));
        }

        // Activities are sorted in memory by date, undated ones first, then by name; logs run
        // newest first, with Id breaking ties.
        return new StudentOverview
        {
            Sid = st.Sid, Name = st.Name, Grade = st.Grade, ClassNo = st.ClassNo, Num = st.Num,
            Status = st.Status, MidRank = st.MidRank, Club = st.Club,
            Photo = _db.StudentPhotos.AsNoTracking().Where(p => p.StudentId == st.Id).Select(p => p.Data).FirstOrDefault(),
            Jipil = Table("지필", s => s.Grade5),
            Mock = Table("모의", s => s.Grade9),
            NaesinSemesters = sems.Select(x => $"{x.Grade}-{x.Semester}").ToList(),
            Naesin = naesin,
            NaesinAverage = naesin.FirstOrDefault()?.Total,
            Career = career,
            Life = _db.LifeRecords.AsNoTracking().Where(l => l.StudentId == st.Id).OrderBy(l => l.Id).Select(l => new KeyValue(l.Key, l.Value ?? "")).ToList(),
            Activities = _db.Participations.AsNoTracking().Where(p => p.StudentId == st.Id).Select(p => p.Activity).ToList()
                .OrderBy(a => a.Date).ThenBy(a => a.Name).Select(a => new ActivityInfo(a.Name, a.Date?.ToString("yyyy-MM-dd") ?? "")).ToList(),
            Enroll1 = Chips(1),
            Enroll2 = Chips(2),
            Logs = _db.CounselingLogs.AsNoTracking().Where(l => l.StudentId == st.Id).OrderByDescending(l => l.CreatedAt).ThenByDescending(l => l.Id)
                .Select(l => new CounselingNote(l.Id, l.CreatedAt, l.Content)).ToList(),
        };
    });
}
