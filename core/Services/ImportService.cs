/*
 * Imports an .xlsx workbook by recognizing each worksheet through UploadTemplateService.Recognize
 * and applying every row, keyed by 학번, to students and then to scores, activities, counseling
 * logs, enrollments, career or life records. Sheets of kind 학생 run first, so their names win over
 * the other sheets. Existing students are loaded at the start, and entities created during the run
 * are found again through the context's Local view and the _exams cache, so repeated rows update a
 * record instead of duplicating it. Change detection is off for the run, and one DetectChanges and
 * SaveChanges at the end write everything. The fields are not reset between calls, so each import
 * needs a fresh instance.
 */
using System.Linq.Expressions;
using ClosedXML.Excel;
using Lime.Core.Data;
using Lime.Core.Models;

namespace Lime.Core.Services;

/// <summary>
/// .xlsx 가져오기 — 시트마다 머리글로 종류를 알아채고(업로드 양식, 나이스 성적일람표, 선생님 시트) 학번으로 넣거나 고친다.
/// 저장은 끝에 한 번.
/// </summary>
public class ImportService(LimeDbContext db)
{
    /// <summary>
    /// Keyed by Sid; holds both loaded students and students created in this run.
    /// </summary>
    readonly Dictionary<int, Student> _students = [];
    /// <summary>
    /// Keyed by (grade, exam name), and shared by every score row for that exam.
    /// </summary>
    readonly Dictionary<(int, string), Exam> _exams = [];
    /// <summary>
    /// Sets of Sids; the summary reports their sizes as distinct student counts. _career takes
    /// students from both 진로 and 생활 rows.
    /// </summary>
    readonly HashSet<int> _named = [], _career = [], _nameFromStudentSheet = [];
    /// <summary>
    /// These count applied rows, so re-applying an existing record still counts; _counsel counts
    /// only newly created logs.
    /// </summary>
    int _scores, _parts, _counsel, _enrolls, _newExams;
    /// <summary>
    /// Taken once per import and used for undated counseling rows and for new exam dates.
    /// </summary>
    DateTime _now;

    public Task<ImportSummary> ImportXlsxAsync(string path)
    {
        using var wb = new XLWorkbook(path);
        _now = DateTime.Now;
        var skipped = new List<string>();
        var notes = new List<string>();
        // Added rows are found again through Local, so change detection runs once, at the save.
        db.ChangeTracker.AutoDetectChangesEnabled = false;
        // Loads every student as a tracked entity, so edits made here are saved at the end.
        foreach (var st in db.Students) _students[st.Sid] = st;

        var sheets = wb.Worksheets.Select(ws => (ws, sheet: UploadTemplateService.Recognize(ws))).ToList();
        // OrderBy is stable, so the other sheets keep workbook order, and unrecognized (null)
        // sheets sort after 학생.
        foreach (var (ws, sheet) in sheets.OrderBy(x => x.sheet?.Kind.Name == "학생" ? 0 : 1))
        {
            // An unrecognized sheet goes to notes, not to the skipped-row list.
            if (sheet is not var (kind, rows)) { notes.Add($"'{ws.Name}' — 알아볼 수 있는 머리글이 없어 건너뜀"); continue; }
            foreach (var r in rows)
                if (Apply(kind.Name, r, ws.Name) is { } why) skipped.Add($"'{ws.Name}' {r.Number}행 — {why}");
        }
        db.ChangeTracker.DetectChanges();
        db.SaveChanges();
        db.ChangeTracker.AutoDetectChangesEnabled = true;
        return Task.FromResult(new ImportSummary(_named.Count, _scores, _parts, _counsel, _enrolls, _career.Count, skipped, notes));
    }

    /// <summary>한 행을 넣는다 — 건너뛰면 그 이유.</summary>
    string? Apply(string kind, SheetRow r, string sheetName)
    {
        string raw = r["학번"], name = r["이름"];
        // Example: 20315 gives grade 2, class 3 and number 15. A grade outside 1–3, or a class or
        // number of 00, is rejected: 40101, 20015 and 20300 all fail.
        if (!int.TryParse(raw, out var sid) || sid / 10000 is < 1 or > 3 || sid / 100 % 100 == 0 || sid % 100 == 0)
            return $"학번 '{raw}'이(가) 올바르지 않음";
        if (!_students.TryGetValue(sid, out var st))
        {
            // A new student is created only when the row carries a name.
            if (name.Length == 0) return $"학번 {sid} 학생이 없음 (이름이 있으면 새로 만듭니다)";
            db.Students.Add(st = new Student { Sid = sid, Grade = sid / 10000, ClassNo = sid / 100 % 100, Num = sid % 100 });
            _students[sid] = st;
        }
        // The 학생 sheet is read first; its name is not overwritten by the other sheets' 이름 columns.
        if (name.Length > 0 && (kind == "학생" || !_nameFromStudentSheet.Contains(sid))) st.Name = name;
        // A later 학생 row for the same Sid still overwrites the name, so within 학생 sheets the last
        // name wins.
        if (name.Length > 0 && kind == "학생") _nameFromStudentSheet.Add(sid);
        // A 학생 row counts as named even when its 이름 cell is blank.
        if (name.Length > 0 || kind == "학생") _named.Add(sid);
        // Nul turns a blank cell into null, so blank cells keep the stored value.
        st.Status = Nul(r["학적"]) ?? st.Status;
        st.MidRank = Nul(r["중학교 내신"]) ?? st.MidRank;
        st.Club = Nul(r["동아리"]) ?? st.Club;
        int studentId = Key(st);

        switch (kind)
        {
            case "성적":
            {
                var subject = r["과목"];
                if (subject.Length == 0) return "과목이 없음";
                // With no 시험 cell, the sheet name is used as the exam name.
                var exam = ExamFor(st.Grade, Nul(r["시험"]) ?? sheetName, r);
                bool mock = exam.Type == "모의";
                double? value = r.Num("원점수"), pct = r.Num("백분위");
                // Explicit 등급(5) and 등급(9) cells win; a plain 등급 counts as 9-level for a mock exam
                // and as 5-level otherwise. A mock row with 등급=3 gives g5 null and g9 3.
                int? g5 = r.Int("등급(5)") ?? (mock ? null : r.Int("등급")), g9 = r.Int("등급(9)") ?? (mock ? r.Int("등급") : null), rank = r.Int("석차");
                // A row that has a subject but no value of any kind is rejected.
                if (value == null && g5 == null && g9 == null && rank == null && pct == null) return "점수가 없음";
                int examId = Key(exam);
                var s = Get(x => x.StudentId == studentId && x.ExamId == examId && x.Subject == subject,
                    () => new Score { StudentId = studentId, ExamId = examId, Subject = subject });
                (s.Value, s.Grade5, s.Grade9, s.Rank, s.Percentile) = (value ?? s.Value, g5 ?? s.Grade5, g9 ?? s.Grade9, rank ?? s.Rank, pct ?? s.Percentile);
                _scores++;
                break;
            }
            case "활동":
            {
                var activityName = r["활동"];
                if (activityName.Length == 0) return "활동 이름이 없음";
                // Activities are matched by name alone, so the same name in different sheets or
                // rows is one activity; its date changes only when a date is given.
                var act = Get(a => a.Name == activityName, () => new Activity { Name = activityName });
                act.Date = r.Date("날짜") ?? act.Date;
                int activityId = Key(act);
                // An existing participation is left as is, but the row still adds to _parts.
                Get(p => p.StudentId == studentId && p.ActivityId == activityId, () => new Participation { StudentId = studentId, ActivityId = activityId });
                _parts++;
                break;
            }
            case "상담":
            {
                var text = r["내용"];
                if (text.Length == 0) return "내용이 없음";
                // A blank date means now; a non-blank date that cannot be read gives null and the
                // row is rejected.
                var at = r.Date("날짜") ?? (r["날짜"].Length == 0 ? _now : null);
                if (at is not { } when) return $"날짜 '{r["날짜"]}'을(를) 알 수 없음";
                // The same note on the same day is not added twice (re-importing an export).
                DateTime day = when.Date, next = day.AddDays(1);
                // The counter is incremented inside the factory, so it counts only logs actually
                // created. The window [day, next) covers the whole calendar day of the date.
                Get(l => l.StudentId == studentId && l.Content == text && l.CreatedAt >= day && l.CreatedAt < next,
                    () => { _counsel++; return new CounselingLog { StudentId = studentId, CreatedAt = when, Content = text }; });
                break;
            }
            case "수강신청":
            {
                string subject = r["과목"];
                // With no 학년 cell, the student's own grade is used.
                int grade = r.Int("학년") ?? st.Grade;
                // 학기 must be exactly 1 or 2, and the subject must not be blank.
                if (r.Int("학기") is not (1 or 2) || subject.Length == 0) return "학기(1·2)나 과목이 없음";
                int sem = r.Int("학기")!.Value;
                Get(e => e.StudentId == studentId && e.Grade == grade && e.Semester == sem && e.Subject == subject,
                    () => new Enrollment { StudentId = studentId, Grade = grade, Semester = sem, Subject = subject });
                _enrolls++;
                break;
            }
            case "진로":
            {
                var label = r["시기"];
                if (label.Length == 0) return "시기가 없음";
                var c = Get(x => x.StudentId == studentId && x.Label == label, () => new CareerRecord { StudentId = studentId, Label = label });
                (c.Hope, c.Field, c.Detail) = (Nul(r["희망"]) ?? c.Hope, Nul(r["계열"]) ?? c.Field, Nul(r["상세"]) ?? c.Detail);
                _career.Add(sid);
                break;
            }
            case "생활":
            {
                var key = r["항목"];
                if (key.Length == 0) return "항목이 없음";
                // Unlike the other columns, a blank 내용 is assigned directly and clears the stored
                // value.
                Get(x => x.StudentId == studentId && x.Key == key, () => new LifeRecord { StudentId = studentId, Key = key }).Value = Nul(r["내용"]);
                _career.Add(sid);
                break;
            }
        }
        // A null result means the row was applied.
        return null;
    }

    /// <summary>학년의 시험 회차 — 없으면 만든다(종류는 '종류' 칸, 없으면 이름에 "모의"가 있으면 모의; 시트 순서대로 날짜).</summary>
    Exam ExamFor(int grade, string name, SheetRow r)
    {
        // The lookup order is the per-import cache, then the database, then a new exam.
        if (_exams.TryGetValue((grade, name), out var exam)) return exam;
        exam = db.Exams.FirstOrDefault(e => e.Grade == grade && e.Name == name);
        if (exam == null)
        {
            // The 종류 cell decides first; without one, the exam name is checked for "모의". With no
            // 학기 cell, a mock exam gets semester 0 and any other exam semester 1.
            var type = (Nul(r["종류"]) ?? name).Contains("모의") ? "모의" : "지필";
            // Each new exam is one second later than the one before (_now, _now+1s, …), so exams
            // made in one import sort in the order they were created.
            exam = new Exam { Grade = grade, Name = name, Type = type, Semester = r.Int("학기") ?? (type == "모의" ? 0 : 1), Date = _now.AddSeconds(_newExams++) };
            db.Exams.Add(exam);
        }
        return _exams[(grade, name)] = exam;
    }

    /// <summary>이번에 넣은 행이나 보관함에서 찾고, 없으면 만들어 추가한다.</summary>
    T Get<T>(Expression<Func<T, bool>> key, Func<T> make) where T : class
    {
        var set = db.Set<T>();
        // Local is searched first because rows added in this run are not in the database until the
        // save; the compiled predicate runs in memory, while the expression is translated for the
        // database query.
        var e = set.Local.FirstOrDefault(key.Compile()) ?? set.FirstOrDefault(key);
        if (e == null) set.Add(e = make());
        return e;
    }

    // A new row's key is EF's temporary value until the save; foreign keys set to it are fixed up then.
    int Key(object entity) => (int)db.Entry(entity).Property("Id").CurrentValue!;

    /// <summary>
    /// Turns a blank cell into null so that `??` falls back to the existing value.
    /// </summary>
    static string? Nul(string s) => s.Length > 0 ? s : null;
}
