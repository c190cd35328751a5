/*
 * Covers activities and participation together with curriculum offerings and enrollments, all
 * through the shared _db context, and every public method wraps its work in Run. The Set methods
 * compare the wanted state with the stored rows, add and remove only the differences, and save
 * once.
 */
using Lime.Core.Data;
using Microsoft.EntityFrameworkCore;

namespace Lime.Core.Services;

public partial class StudentService
{
    // ---- 활동·참여 ----

    public Task<List<ActivityRow>> GetActivitiesAsync() => Run(() =>
        _db.Activities.OrderBy(a => a.Name)
            .Select(a => new ActivityRow(a.Id, a.Name, _db.Participations.Count(p => p.ActivityId == a.Id))).ToList());

    public Task<int> AddActivityAsync(string name) => Run(() =>
    {
        name = name.Trim();
        // The name is checked after trimming, so whitespace-only input is rejected and "  동아리 "
        // clashes with "동아리".
        if (name.Length == 0) throw new InvalidOperationException("활동 이름을 입력하세요");
        if (_db.Activities.Any(a => a.Name == name)) throw new InvalidOperationException($"'{name}' 활동이 이미 있어요");
        var a = new Activity { Name = name };
        _db.Activities.Add(a);
        _db.SaveChanges();
        return a.Id;
    });

    /// <summary>활동을 지우고 지운 참여 기록 수를 돌려준다.</summary>
    public Task<int> DeleteActivityAsync(int activityId) => Run(() =>
    {
        // The transaction ties the two deletes together; ExecuteDelete bypasses the change tracker
        // and runs immediately.
        using var tx = _db.Database.BeginTransaction();
        // An unknown activity id deletes nothing and returns 0.
        int n = _db.Participations.Where(p => p.ActivityId == activityId).ExecuteDelete();
        _db.Activities.Where(a => a.Id == activityId).ExecuteDelete();
        tx.Commit();
        return n;
    });

    /// <summary>
    /// A null grade or class means no filter on that field.
    /// </summary>
    public Task<List<ParticipantRow>> GetParticipantsAsync(int activityId, int? grade, int? classNo) => Run(() =>
        _db.Students.Where(s => (grade == null || s.Grade == grade) && (classNo == null || s.ClassNo == classNo)).OrderBy(s => s.Sid)
            .Select(s => new ParticipantRow(s.Sid, s.Grade, s.ClassNo, s.Num, s.Name,
                _db.Participations.Any(p => p.ActivityId == activityId && p.StudentId == s.Id))).ToList());

    /// <summary>목록 학생의 체크 상태와 다른 것만 더하고 뺀다 — 목록에 없는 학생은 그대로.</summary>
    public Task<(int added, int removed)> SetParticipationAsync(int activityId, List<(int Sid, bool Joined)> rows) => Run(() =>
    {
        // An unknown activity throws, while unknown Sids in the list are skipped silently.
        if (!_db.Activities.Any(a => a.Id == activityId)) throw new InvalidOperationException("활동을 찾을 수 없어요");
        var sids = rows.Select(r => r.Sid).ToList();
        var ids = _db.Students.Where(s => sids.Contains(s.Sid)).ToDictionary(s => s.Sid, s => s.Id);
        // Keyed by StudentId, and updated in the loop so the same Sid listed twice is added or
        // removed only once.
        var have = _db.Participations.Where(p => p.ActivityId == activityId).ToDictionary(p => p.StudentId);
        int added = 0, removed = 0;
        foreach (var (sid, joined) in rows)
        {
            if (!ids.TryGetValue(sid, out var id)) continue;
            // Storing the new row in have keeps a second joined=true row for the same student from
            // adding a duplicate.
            if (joined && !have.ContainsKey(id)) { _db.Participations.Add(have[id] = new Participation { StudentId = id, ActivityId = activityId }); added++; }
            else if (!joined && have.Remove(id, out var p)) { _db.Participations.Remove(p); removed++; }
        }
        _db.SaveChanges();
        return (added, removed);
    });

    /// <summary>학생의 참여 활동을 정확히 이 이름들로 맞춘다. 없는 이름은 활동으로 새로 만든다.</summary>
    public Task SetActivitiesAsync(int sid, List<string> activityNames) => Run(() =>
    {
        var st = Need(sid);
        // Names are trimmed, blanks dropped and duplicates removed, so "A", " A " and "" give just
        // ["A"].
        var names = activityNames.Select(n => n.Trim()).Where(n => n.Length > 0).Distinct().ToList();
        var acts = _db.Activities.Where(a => names.Contains(a.Name)).ToList();
        // New activities are never added directly; the participations below reference them through
        // the Activity navigation, and SaveChanges inserts both.
        var fresh = names.Where(n => acts.All(a => a.Name != n)).Select(n => new Activity { Name = n }).ToList();
        var have = _db.Participations.Where(p => p.StudentId == st.Id).ToList();
        // Participations whose activity is not among the existing named activities are removed.
        _db.Participations.RemoveRange(have.Where(p => acts.All(a => a.Id != p.ActivityId)));
        // Existing activities the student lacks and every new activity each get one participation.
        foreach (var a in acts.Where(a => have.All(p => p.ActivityId != a.Id)).Concat(fresh))
            _db.Participations.Add(new Participation { StudentId = st.Id, Activity = a });
        _db.SaveChanges();
    });

    // ---- 편제표·수강신청 ----

    /// <summary>학년·학기의 개설 과목 — Takers는 그 학년 학생 중 이 과목을 신청한 수.</summary>
    public Task<List<OfferedSubject>> GetOfferedAsync(int grade, int semester) => Run(() =>
    {
        // Takers count only students currently in that grade whose enrollment is for the same
        // grade and semester, grouped by subject text.
        var takers = (from e in _db.Enrollments
                      join s in _db.Students on e.StudentId equals s.Id
                      where e.Grade == grade && e.Semester == semester && s.Grade == grade
                      group e by e.Subject into g
                      select new { g.Key, N = g.Count() }).ToDictionary(x => x.Key, x => x.N);
        return _db.CurriculumSubjects.AsNoTracking().Where(c => c.Grade == grade && c.Semester == semester).OrderBy(c => c.Id).ToList()
            .Select(c => new OfferedSubject(c.Id, c.Subject, c.Section, c.SubjectGroup, c.Kind, c.Credit, c.Choose, takers.GetValueOrDefault(c.Subject))).ToList();
    });

    public Task<int> AddOfferedAsync(int grade, int semester, string subject, string subjectGroup, string kind, string section, int credit) => Run(() =>
    {
        subject = subject.Trim();
        if (subject.Length == 0) throw new InvalidOperationException("과목명을 입력하세요");
        // Subjects must be unique within one grade and semester, compared after trimming.
        if (_db.CurriculumSubjects.Any(c => c.Grade == grade && c.Semester == semester && c.Subject == subject))
            throw new InvalidOperationException($"{grade}학년 {semester}학기에 '{subject}' 과목이 이미 있어요");
        var c = new CurriculumSubject { Grade = grade, Semester = semester, Subject = subject, SubjectGroup = subjectGroup.Trim(), Kind = kind.Trim(), Section = section.Trim(), Credit = credit };
        _db.CurriculumSubjects.Add(c);
        _db.SaveChanges();
        return c.Id;
    });

    /// <summary>
    /// Only the offering row is removed, and an unknown id does nothing; enrollment rows hold
    /// subject text and are not touched.
    /// </summary>
    public Task DeleteOfferedAsync(int id) => Run(() => { _db.CurriculumSubjects.Where(c => c.Id == id).ExecuteDelete(); });

    /// <summary>학생 학년의 개설 과목 가운데 신청한 것의 Id.</summary>
    public Task<List<int>> GetEnrolledIdsAsync(int sid) => Run(() =>
        (from c in _db.CurriculumSubjects
         join s in _db.Students on c.Grade equals s.Grade
         where s.Sid == sid && _db.Enrollments.Any(e => e.StudentId == s.Id && e.Grade == c.Grade && e.Semester == c.Semester && e.Subject == c.Subject)
         orderby c.Id
         select c.Id).ToList());

    /// <summary>학생 학년의 수강신청을 정확히 이 개설 과목들로 맞춘다. 다른 학년 기록은 그대로.</summary>
    public Task SetEnrollmentAsync(int sid, List<int> offeredIds) => Run(() =>
    {
        // Need is called with the given Sid, and the enrollment changes below apply to the student
        // it returns.
        var st = Need(sid);
        // Ids from other grades are ignored because of the grade filter.
        var want = _db.CurriculumSubjects.Where(c => c.Grade == st.Grade && offeredIds.Contains(c.Id)).ToList();
        var have = _db.Enrollments.Where(e => e.StudentId == st.Id && e.Grade == st.Grade).ToList();
        // Enrollments of this grade are matched to offerings by semester and subject text, so one
        // with no wanted offering is removed.
        _db.Enrollments.RemoveRange(have.Where(e => !want.Any(c => c.Semester == e.Semester && c.Subject == e.Subject)));
        // Each wanted offering not yet enrolled is added with the student's current grade.
        foreach (var c in want.Where(c => !have.Any(e => e.Semester == c.Semester && e.Subject == c.Subject)))
            _db.Enrollments.Add(new Enrollment { StudentId = st.Id, Grade = st.Grade, Semester = c.Semester, Subject = c.Subject });
        _db.SaveChanges();
    });
}
