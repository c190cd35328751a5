/*
 * Fills an empty vault with a fictional grade-1 roster and everything linked to it: exams, scores,
 * counseling notes, activities, career and life records, enrollments and two documents. All of
 * this happens in one transaction. Every value comes from index arithmetic over the fixed tables
 * below, so the same starting database always produces the same rows. Exams, activities,
 * curriculum rows and bundles that already exist are reused by name instead of being added again.
 * RestoreDemoAsync clears the markers and reruns the seed only when no students remain, and
 * IsDemoAsync needs both the "seed.demo" marker and at least one student.
 */
using Microsoft.EntityFrameworkCore;

namespace Lime.Core.Data;

/// <summary>예시 학교(전원 가상 인물) — 1학년 1~3반 8명씩. 같은 입력이면 늘 같은 자료가 나온다.</summary>
public static class SeedData
{
    /// <summary>
    /// Indexed by (i*5) % 11; because 5 and 11 share no factor, the first 11 students get different
    /// family names, and i=1 gives index 5, "강".
    /// </summary>
    static readonly string[] Family = ["김", "이", "박", "최", "정", "강", "조", "윤", "장", "임", "한"];
    /// <summary>
    /// Indexed directly by student number, so it needs at least 24 entries.
    /// </summary>
    static readonly string[] Given = ["서윤", "민준", "지아", "도윤", "하은", "시우", "수아", "예준", "지호", "채원", "은우", "유나", "준서", "다인", "현우", "서아", "건우", "하린", "우진", "소율", "선우", "지민", "태윤", "예린"];
    static readonly string[] Hopes = ["물리치료사", "간호사", "교사", "소프트웨어 개발자", "경찰관", "건축가", "회계사", "방송 PD", "약사", "시각 디자이너", "사회복지사", "기계 엔지니어"];
    /// <summary>
    /// Parallel to Hopes: the same index pairs a hope with its field.
    /// </summary>
    static readonly string[] Fields = ["보건계열", "보건계열", "교육계열", "공학계열", "사회계열", "공학계열", "경상계열", "인문계열", "보건계열", "예체능계열", "사회계열", "공학계열"];
    /// <summary>
    /// Jipil, Groups and Mock are parallel by subject index j, and each holds six entries, which
    /// matches the j &lt; 6 loop below.
    /// </summary>
    static readonly string[] Jipil = ["공통국어1", "공통수학1", "공통영어1", "통합사회1", "통합과학1", "한국사1"];
    static readonly string[] Groups = ["국어", "수학", "영어", "사회(역사/도덕 포함)", "과학", "사회(역사/도덕 포함)"];
    static readonly string[] Mock = ["국어", "수학", "영어", "한국사", "통합사회", "통합과학"];
    static readonly string[] Notes = ["학업 계획 상담 — 수학 오답 노트를 꾸준히 쓰기로 함", "교우 관계 상담 — 모둠 활동에서 역할을 나누는 법을 함께 정리함",
        "진로 상담 — 희망 학과의 권장 과목을 같이 찾아봄", "생활 상담 — 지각이 잦아 등교 시간 계획을 세움"];
    static readonly string[] Roles = ["칠판 정리", "우유 배달", "환기 담당", "분리수거", "학습 도우미", "출석부 정리"];
    static readonly string[] After = ["수학 심화", "영어 독해", "과학 실험", "논술"];

    public static async Task SeedAsync(LimeDbContext db)
    {
        // Runs only on an empty roster; any existing student stops the seed.
        if (await db.Students.AnyAsync().ConfigureAwait(false)) return;
        // Disposing the transaction without the commit at the end rolls back both saves if either
        // one fails.
        using var tx = await db.Database.BeginTransactionAsync().ConfigureAwait(false);
        var y = 2025;
        // For i=10: ClassNo 10/8+1 = 2, Num 10%8+1 = 3, Sid 10203, and MidRank 8 + (70 % 30) =
        // "18%", since * and % bind tighter than +.
        var studs = Enumerable.Range(0, 24).Select(i => new Student
        {
            Sid = 10000 + (i / 8 + 1) * 100 + i % 8 + 1, Grade = 1, ClassNo = i / 8 + 1, Num = i % 8 + 1,
            Name = Family[(i * 5) % Family.Length] + Given[i], MidRank = $"{8 + i * 7 % 30}%", Club = new[] { "과학탐구반", "방송부", "독서토론반", "밴드부" }[i % 4],
        }).ToList();
        // Ids are assigned by the first SaveChangesAsync below, and the score loop reads them.
        db.Students.AddRange(studs);
        // Rows left by an earlier wipe (exams, activities, curriculum, bundles) are reused by name.
        Exam E(string name, string type, int sem, DateTime d) => db.Exams.FirstOrDefault(e => e.Grade == 1 && e.Name == name)
            ?? db.Exams.Add(new Exam { Grade = 1, Name = name, Type = type, Semester = sem, Date = d }).Entity;
        // Order matters: indexes 0 and 1 are the 지필 exams of semester 1, and 2 and 3 are the 모의
        // exams that the k loop reaches as exams[2 + k].
        var exams = new[] { E("1학기 중간", "지필", 1, new(y, 4, 25)), E("1학기 기말", "지필", 1, new(y, 7, 3)), E("3월 모의고사", "모의", 0, new(y, 3, 26)), E("6월 모의고사", "모의", 0, new(y, 6, 4)) };
        Activity A(string name, DateTime d) => db.Activities.FirstOrDefault(a => a.Name == name) ?? db.Activities.Add(new Activity { Name = name, Date = d }).Entity;
        var acts = new[] { A("과학탐구대회", new(y, 5, 14)), A("진로 박람회", new(y, 6, 11)), A("독서토론 캠프", new(y, 7, 18)) };
        for (int sem = 1; sem <= 2; sem++)
            for (int j = 0; j < Jipil.Length; j++)
            {
                // Semester 2 names come from replacing '1', so "공통수학1" becomes "공통수학2"; each name
                // has a single '1'.
                var subj = sem == 1 ? Jipil[j] : Jipil[j].Replace('1', '2');
                if (!db.CurriculumSubjects.Any(c => c.Grade == 1 && c.Semester == sem && c.Subject == subj))
                    db.CurriculumSubjects.Add(new CurriculumSubject { Grade = 1, Semester = sem, Subject = subj, SubjectGroup = Groups[j], Kind = "공통", Section = "학교지정", Credit = j == 5 ? 3 : 4 });
            }
        Bundle B(string name, int limit, string kind) => db.Bundles.FirstOrDefault(b => b.Name == name) ?? db.Bundles.Add(new Bundle { Name = name, ByteLimit = limit, Kind = kind }).Entity;
        var kor = B("공통국어1 세특", 1500, "세특(과목)");
        var careerBundle = B("진로활동", 2100, "창체-진로");
        // This first save gives identity ids to students, exams, activities, bundles and
        // curriculum rows, which the rows below reference by value.
        await db.SaveChangesAsync().ConfigureAwait(false);
        // Includes any grade-1 curriculum rows that already existed, not only the twelve added
        // above, so every student is enrolled in all of them.
        var curr = db.CurriculumSubjects.Where(c => c.Grade == 1).ToList();
        for (int i = 0; i < studs.Count; i++)
        {
            int id = studs[i].Id;
            for (int j = 0; j < 6; j++)
            {
                // Always between 1 and 5. For i=2, j=1: 1 + (14 + 3) % 5 = 3.
                int g5 = 1 + (i * 7 + j * 3) % 5;
                // Every fifth student slips in the 기말; the others hold or improve.
                int g5b = i % 5 == 2 ? Math.Min(5, g5 + 1) : Math.Max(1, g5 - (i + j) % 2);
                foreach (var (exam, g) in new[] { (exams[0], g5), (exams[1], g5b) })
                    db.Scores.Add(new Score { StudentId = id, ExamId = exam.Id, Subject = Jipil[j], Value = 97 - g * 12 - (i + j) % 6, Grade5 = g, Grade9 = Math.Min(9, g * 2 - (i + j) % 2), Rank = (g - 1) * 40 + 1 + (i * 3 + j) % 37 });
                for (int k = 0; k < 2; k++)
                {
                    // Clamped into 1..9. For i=2, j=1, k=0 with g5=3: 6-1+0-1 = 4.
                    int g9 = Math.Clamp(g5 * 2 - 1 + (i + j + k) % 3 - 1, 1, 9);
                    // Mock scores use the Mock subject names. With g9=4, Percentile is 99-40+3 =
                    // 62.
                    db.Scores.Add(new Score { StudentId = id, ExamId = exams[2 + k].Id, Subject = Mock[j], Value = 98 - g9 * 9 + (i + j) % 5, Grade9 = g9, Percentile = 99 - g9 * 10 + (i + j + k) % 7 });
                }
            }
            // Even-numbered students get an April note on day 7+i, which is at most 29 for i=22.
            if (i % 2 == 0) db.CounselingLogs.Add(new CounselingLog { StudentId = id, CreatedAt = new DateTime(y, 4, 7 + i, 15, 30, 0), Content = Notes[i / 2 % Notes.Length] });
            // Students 0, 6, 12 and 18 also get a June note, on day 2+i.
            if (i % 6 == 0) db.CounselingLogs.Add(new CounselingLog { StudentId = id, CreatedAt = new DateTime(y, 6, 2 + i, 16, 0, 0), Content = Notes[(i / 6 + 2) % Notes.Length] });
            for (int a = 0; a < acts.Length; a++)
                if ((i + a) % 3 == 0) db.Participations.Add(new Participation { StudentId = id, ActivityId = acts[a].Id });
            int h = i % Hopes.Length;
            // For students whose i is a multiple of 3, the April hope is shifted by one, so their
            // hope changes between April and June.
            db.CareerRecords.Add(new CareerRecord { StudentId = id, Label = "4월", Hope = Hopes[(h + (i % 3 == 0 ? 1 : 0)) % Hopes.Length] });
            db.CareerRecords.Add(new CareerRecord { StudentId = id, Label = "6월", Hope = Hopes[h], Field = Fields[h] });
            // Four distinct keys per student, which fits the unique (StudentId, Key) index.
            db.LifeRecords.Add(new LifeRecord { StudentId = id, Key = "야자 참여", Value = i % 3 == 0 ? "미참여" : "참여" });
            db.LifeRecords.Add(new LifeRecord { StudentId = id, Key = "방과후", Value = After[i % After.Length] });
            db.LifeRecords.Add(new LifeRecord { StudentId = id, Key = "석식(2분기)", Value = i % 4 == 3 ? "미신청" : "신청" });
            db.LifeRecords.Add(new LifeRecord { StudentId = id, Key = "1인 1역", Value = Roles[i % Roles.Length] });
            foreach (var c in curr)
                db.Enrollments.Add(new Enrollment { StudentId = id, Grade = 1, Semester = c.Semester, Subject = c.Subject });
        }
        string[] korTexts = [
            "비문학 제재를 읽고 핵심 논지를 구조도로 정리하는 활동에서 문단 간 관계를 정확히 파악함. 모둠 토의에서 근거를 들어 자신의 견해를 차분히 밝히고 친구의 의견을 경청하는 태도가 돋보임.",
            "고전 시가 단원에서 화자의 정서를 현대적 상황에 빗대어 재해석한 감상문을 작성함. 어휘 선택이 섬세하고 문장의 흐름이 자연스러워 학급 발표에서 좋은 평가를 받음.",
            "매체 자료의 관점과 표현 방식을 비교하는 수업에서 광고 문구의 설득 전략을 분석하여 발표함. 자료의 출처를 꼼꼼히 확인하는 습관이 있음."];
        // Only the first three students get a 국어 document, each updated on a different day.
        for (int i = 0; i < korTexts.Length; i++)
            db.Documents.Add(new Document { StudentId = studs[i].Id, BundleId = kor.Id, Body = korTexts[i], Status = "완료", FieldsJson = "{}", UpdatedAt = new DateTime(y, 7, 10 + i, 14, 0, 0) });
        // Student 0 also gets the 진로활동 document, so one student has two items filled.
        db.Documents.Add(new Document { StudentId = studs[0].Id, BundleId = careerBundle.Id, Status = "완료", FieldsJson = "{}", UpdatedAt = new DateTime(y, 7, 15, 10, 0, 0),
            Body = "진로 박람회에서 물리치료사의 업무와 재활 과정을 체험하고, 근골격계 손상의 회복 원리를 조사하여 보고서로 정리함. 보건계열 진학을 위해 생명과학 관련 독서를 꾸준히 이어 감." });
        // The marker is added only if missing, since AppSetting.Key is the primary key.
        if (!db.AppSettings.Any(a => a.Key == "seed.demo")) db.AppSettings.Add(new AppSetting { Key = "seed.demo", Value = "1" });
        await db.SaveChangesAsync().ConfigureAwait(false);
        // Commits both saves together; nothing is visible until this point.
        await tx.CommitAsync().ConfigureAwait(false);
    }

    /// <summary>지금 자료가 예시 자료인가 — 표시가 있고 학생이 남아 있을 때.</summary>
    public static async Task<bool> IsDemoAsync(LimeDbContext db) =>
        await db.AppSettings.AnyAsync(a => a.Key == "seed.demo").ConfigureAwait(false) && await db.Students.AnyAsync().ConfigureAwait(false);

    /// <summary>학생이 하나도 없을 때만 예시 자료를 다시 넣는다.</summary>
    public static async Task<bool> RestoreDemoAsync(LimeDbContext db)
    {
        // Refuses, returning false, while any student exists.
        if (await db.Students.AnyAsync().ConfigureAwait(false)) return false;
        // Both marker keys are removed and saved on their own, before SeedAsync opens its
        // transaction.
        db.AppSettings.RemoveRange(db.AppSettings.Where(a => a.Key == "seed.disabled" || a.Key == "seed.demo"));
        await db.SaveChangesAsync().ConfigureAwait(false);
        await SeedAsync(db).ConfigureAwait(false);
        return true;
    }
}
