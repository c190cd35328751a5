/*
 * Serves the roster and per-student records: class lists, roster reading and bulk editing, adding
 * and renumbering students, career, life, photo and counseling records, and a full wipe. Every
 * public method wraps its body in Run on the one injected context; writers fetch the tracked
 * student through Need, change entities and finish with SaveChanges.
 */
using Lime.Core.Data;
using Microsoft.EntityFrameworkCore;

namespace Lime.Core.Services;

/// <summary>명단 한 줄 — Drop은 최근 지필 평균(5등급)이 직전보다 나빠졌다는 뜻.</summary>
public record RosterRow(int Sid, int Num, string Name, bool Counseled, bool Drop);

/// <summary>학생·성적·상담·활동·편제·수강신청.
/// Work is done synchronously on the caller's thread and handed back as a completed task,
/// so the UI's GetAwaiter().GetResult() can never deadlock.</summary>
public partial class StudentService(LimeDbContext db)
{
    private readonly LimeDbContext _db = db;

    public record RosterEditRow(int Sid, string Name, string? Status, string? MidRank, string? Club, string? Hope, string? HopeField);
    public record ScoreCellInput(string Subject, double? Value, int? Grade5, int? Grade9, int? Rank, double? Percentile);
    public record OfferedSubject(int Id, string Subject, string Section, string SubjectGroup, string Kind, int Credit, string? Choose, int Takers);
    public record ActivityRow(int Id, string Name, int Participants);
    public record ParticipantRow(int Sid, int Grade, int ClassNo, int Num, string Name, bool Joined);
    public record WipeResult(int Students, int Scores, int Counseling, int Documents);
    public record SubjectGap(int Grade, int Semester, string Subject, string Why);
    public record BulkResult(int Changed);

    /// <summary>
    /// f runs immediately on the calling thread; any exception it throws is stored in a faulted
    /// task instead of escaping the call, so callers see it when they await or read the result.
    /// </summary>
    private static Task<T> Run<T>(Func<T> f)
    {
        try { return Task.FromResult(f()); }
        catch (Exception ex) { return Task.FromException<T>(ex); }
    }

    private static Task Run(Action f) => Run(() => { f(); return 0; });

    /// <summary>
    /// Null or whitespace-only text becomes null and anything else is trimmed, so "  " gives null
    /// and " A " gives "A".
    /// </summary>
    private static string? Nul(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Tracked lookup by Sid, so changes to the returned student are saved by the caller's
    /// SaveChanges; an unknown Sid throws.
    /// </summary>
    private Student Need(int sid) =>
        _db.Students.FirstOrDefault(s => s.Sid == sid) ?? throw new InvalidOperationException($"학번 {sid} 학생을 찾을 수 없어요");

    // ---- 명단 ----

    public Task<List<(int grade, int cls)>> GetGradeClassesAsync() => Run(() =>
        _db.Students.Select(s => new { s.Grade, s.ClassNo }).Distinct().ToList()
            .OrderBy(x => x.Grade).ThenBy(x => x.ClassNo).Select(x => (x.Grade, x.ClassNo)).ToList());

    public Task<List<RosterRow>> GetRosterAsync(int grade, int classNo) => Run(() =>
    {
        var studs = _db.Students.AsNoTracking().Where(s => s.Grade == grade && s.ClassNo == classNo).OrderBy(s => s.Num).ToList();
        var ids = studs.Select(s => s.Id).ToList();
        var counseled = _db.CounselingLogs.Where(l => ids.Contains(l.StudentId)).Select(l => l.StudentId).Distinct().ToHashSet();
        var marks = (from sc in _db.Scores
                     join e in _db.Exams on sc.ExamId equals e.Id
                     where ids.Contains(sc.StudentId) && e.Type == "지필" && sc.Grade5 != null
                     select new { sc.StudentId, e.Id, e.Date, G = sc.Grade5!.Value }).ToList();
        var drop = marks.GroupBy(m => m.StudentId).Where(g =>
        {
            // Each exam (date, then Id for same-date ties) yields one average; the flag is set
            // when the latest is worse, meaning higher, than the one before, as with 2.5 then 3.0,
            // and fewer than two exams never flag.
            var avgs = g.GroupBy(m => (m.Date, m.Id)).OrderBy(x => x.Key).Select(x => x.Average(m => m.G)).ToList();
            return avgs.Count >= 2 && avgs[^1] > avgs[^2];
        }).Select(g => g.Key).ToHashSet();
        return studs.Select(s => new RosterRow(s.Sid, s.Num, s.Name, counseled.Contains(s.Id), drop.Contains(s.Id))).ToList();
    });

    public Task<List<RosterEditRow>> GetRosterForEditAsync(int grade, int classNo) => Run(() =>
    {
        var studs = _db.Students.AsNoTracking().Where(s => s.Grade == grade && s.ClassNo == classNo).OrderBy(s => s.Num).ToList();
        var ids = studs.Select(s => s.Id).ToList();
        // Hope and field come from the career record labelled "6월"; students without one get
        // nulls.
        var june = _db.CareerRecords.AsNoTracking().Where(c => c.Label == "6월" && ids.Contains(c.StudentId)).ToDictionary(c => c.StudentId);
        return studs.Select(s => new RosterEditRow(s.Sid, s.Name, s.Status, s.MidRank, s.Club,
            june.GetValueOrDefault(s.Id)?.Hope, june.GetValueOrDefault(s.Id)?.Field)).ToList();
    });

    /// <summary>바뀐 행을 한 번의 SaveChanges(한 트랜잭션)로 저장 — 한 줄이라도 틀리면 아무것도 바꾸지 않는다.</summary>
    public Task<BulkResult> BulkUpdateRosterAsync(List<RosterEditRow> rows) => Run(() =>
    {
        int changed = 0;
        foreach (var r in rows)
        {
            // An unknown Sid or an empty name throws before SaveChanges, so this call saves
            // nothing.
            var st = Need(r.Sid);
            var name = r.Name.Trim();
            if (name.Length == 0) throw new InvalidOperationException($"학번 {r.Sid}: 이름은 비울 수 없어요");
            st.Name = name;
            // A blank status falls back to "재학", whereas UpdateStudentAsync stores status as
            // given.
            st.Status = Nul(r.Status) ?? "재학";
            st.MidRank = Nul(r.MidRank);
            st.Club = Nul(r.Club);
            // Only hope and field are replaced, so an existing Detail keeps the record even when
            // both are cleared.
            var career = PutCareer(st.Id, "6월", c => { c.Hope = Nul(r.Hope); c.Field = Nul(r.HopeField); });
            // Refreshes entity states so the check below sees the property edits made above.
            _db.ChangeTracker.DetectChanges();
            // A row counts once if the student changed or its career record was added, modified or
            // deleted; writing identical values does not count.
            if (_db.Entry(st).State == EntityState.Modified || career != null && _db.Entry(career).State != EntityState.Unchanged) changed++;
        }
        _db.SaveChanges();
        return new BulkResult(changed);
    });

    // ---- 학생 ----

    public Task<int> AddStudentAsync(int grade, int classNo, int num, string name, string status, string? midRank, string? club) => Run(() =>
    {
        // The Sid packs grade, class and number: grade 2, class 3, number 15 gives 20315.
        int sid = grade * 10000 + classNo * 100 + num;
        if (_db.Students.Any(s => s.Sid == sid)) throw new InvalidOperationException($"학번 {sid}은(는) 이미 등록된 학생이 쓰고 있어요");
        _db.Students.Add(new Student { Sid = sid, Grade = grade, ClassNo = classNo, Num = num, Name = name.Trim(), Status = status, MidRank = midRank, Club = club });
        _db.SaveChanges();
        return sid;
    });

    public Task<int> UpdateStudentAsync(int sid, int grade, int classNo, int num, string name, string status, string? midRank, string? club) => Run(() =>
    {
        var st = Need(sid);
        int nsid = grade * 10000 + classNo * 100 + num;
        // Keeping the same numbers skips the clash check; the new Sid is returned because the
        // student must be looked up by it afterwards.
        if (nsid != sid && _db.Students.Any(s => s.Sid == nsid)) throw new InvalidOperationException($"학번 {nsid}은(는) 이미 다른 학생이 쓰고 있어요");
        (st.Sid, st.Grade, st.ClassNo, st.Num, st.Name, st.Status, st.MidRank, st.Club) = (nsid, grade, classNo, num, name.Trim(), status, midRank, club);
        _db.SaveChanges();
        return nsid;
    });

    /// <summary>라벨마다 진로 기록을 덮어쓴다 — null은 비움, 세 칸이 다 비면 줄을 지운다.</summary>
    public Task UpsertCareersAsync(int sid, IEnumerable<(string Label, string? Hope, string? Detail, string? Field)> rows) => Run(() =>
    {
        var st = Need(sid);
        foreach (var r in rows) PutCareer(st.Id, r.Label, c => { c.Hope = Nul(r.Hope); c.Detail = Nul(r.Detail); c.Field = Nul(r.Field); });
        _db.SaveChanges();
    });

    private CareerRecord? PutCareer(int studentId, string label, Action<CareerRecord> set)
    {
        var c = _db.CareerRecords.FirstOrDefault(x => x.StudentId == studentId && x.Label == label);
        bool fresh = c == null;
        c ??= new CareerRecord { StudentId = studentId, Label = label };
        set(c);
        bool empty = c.Hope == null && c.Field == null && c.Detail == null;
        // A new record that would be empty is never added, and null tells the caller nothing is
        // tracked.
        if (fresh && empty) return null;
        if (fresh) _db.CareerRecords.Add(c);
        else if (empty) _db.CareerRecords.Remove(c);
        return c;
    }

    public Task UpsertLifeAsync(int sid, Dictionary<string, string?> values) => Run(() =>
    {
        var st = Need(sid);
        var have = _db.LifeRecords.Where(l => l.StudentId == st.Id).ToList();
        // A blank value deletes that key's row, a new key adds one and an existing key is
        // overwritten; keys absent from the dictionary are left alone.
        foreach (var (key, raw) in values)
        {
            var v = Nul(raw);
            var row = have.FirstOrDefault(l => l.Key == key);
            if (v == null) { if (row != null) _db.LifeRecords.Remove(row); }
            else if (row == null) _db.LifeRecords.Add(new LifeRecord { StudentId = st.Id, Key = key, Value = v });
            else row.Value = v;
        }
        _db.SaveChanges();
    });

    public Task<bool> HasPhotoAsync(int sid) => Run(() =>
        _db.StudentPhotos.Any(p => _db.Students.Any(s => s.Id == p.StudentId && s.Sid == sid)));

    /// <summary>파일을 읽어 사진으로 저장한다 — 읽기 실패는 IOException 그대로.</summary>
    public Task SetPhotoAsync(int sid, string path) => Run(() =>
    {
        // The student is checked before the file is read, so an unknown Sid fails without touching
        // the file; photos are keyed by the student's Id.
        var st = Need(sid);
        var bytes = File.ReadAllBytes(path);
        var p = _db.StudentPhotos.Find(st.Id);
        if (p == null) _db.StudentPhotos.Add(new StudentPhoto { StudentId = st.Id, Data = bytes });
        else p.Data = bytes;
        _db.SaveChanges();
    });

    // ---- 상담 ----

    public Task<int> AddCounselingAsync(int sid, string text) => Run(() =>
    {
        var log = new CounselingLog { StudentId = Need(sid).Id, CreatedAt = DateTime.Now, Content = text.Trim() };
        _db.CounselingLogs.Add(log);
        _db.SaveChanges();
        return log.Id;
    });

    public Task UpdateCounselingAsync(int id, string text) => Run(() =>
    {
        // An unknown Id is ignored rather than treated as an error.
        if (_db.CounselingLogs.Find(id) is not { } log) return;
        log.Content = text.Trim();
        _db.SaveChanges();
    });

    /// <summary>
    /// Runs as a direct delete without loading or tracking the row; an unknown Id deletes nothing.
    /// </summary>
    public Task DeleteCounselingAsync(int id) => Run(() => { _db.CounselingLogs.Where(l => l.Id == id).ExecuteDelete(); });

    // ---- 전체 비우기 ----

    /// <summary>학생과 딸린 기록을 모두 지운다. 시험·항목·활동·편제는 남기고, 데모가 저절로 다시 생기지 않게 표시한다.</summary>
    public Task<WipeResult> WipeAllAsync() => Run(() =>
    {
        // The transaction makes the bulk deletes and the flag change commit or roll back together.
        using var tx = _db.Database.BeginTransaction();
        int scores = _db.Scores.ExecuteDelete(), logs = _db.CounselingLogs.ExecuteDelete(), docs = _db.Documents.ExecuteDelete();
        _db.Enrollments.ExecuteDelete(); _db.CareerRecords.ExecuteDelete(); _db.LifeRecords.ExecuteDelete();
        _db.Participations.ExecuteDelete(); _db.StudentPhotos.ExecuteDelete();
        // Students is emptied last, after the per-student tables.
        int students = _db.Students.ExecuteDelete();
        _db.ChangeTracker.Clear(); // bulk deletes bypass the tracker
        // Existing seed flags are removed and saved before the fresh "seed.disabled" row is added
        // in a second save.
        _db.AppSettings.RemoveRange(_db.AppSettings.Where(a => a.Key == "seed.demo" || a.Key == "seed.disabled"));
        _db.SaveChanges();
        _db.AppSettings.Add(new AppSetting { Key = "seed.disabled", Value = "1" });
        _db.SaveChanges();
        tx.Commit();
        // Counts are the rows each bulk delete reported; the other cleared tables are not
        // reported.
        return new WipeResult(students, scores, logs, docs);
    });
}
