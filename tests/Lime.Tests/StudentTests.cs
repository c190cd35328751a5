/*
 * Drives StudentService against fresh vaults. It covers student add and edit, score upsert,
 * counseling, activities, bulk roster edits, the overview and gap list, enrollment, and the demo
 * seed and wipe. The service addresses students by a number built from grade, class and number,
 * for example 1, 3, 7 → 10307. Some tests check service results against DbSet rows on the same
 * context. Others reopen the vault with a second context to confirm the changes were saved.
 */
using Lime.Core.Data;
using Lime.Core.Services;

namespace Lime.Tests;

public class StudentTests
{
    /// <summary>
    /// Adds the single student 10101 (grade 1, class 1, number 1) and returns the service bound to
    /// the caller's context.
    /// </summary>
    static async Task<StudentService> One(LimeDbContext db)
    {
        var svc = new StudentService(db);
        await svc.AddStudentAsync(1, 1, 1, "가온", "재학", null, null);
        return svc;
    }

    /// <summary>
    /// Score input fields run subject, raw score, 5-level grade, 9-level grade, rank, percentile.
    /// This helper fixes the raw score at 90 and the rank at 3 and leaves the 9-level pair empty.
    /// </summary>
    static StudentService.ScoreCellInput G5(string subj, int g) => new(subj, 90, g, null, 3, null);

    [Fact]
    public async Task Add_and_edit_student_refuses_a_taken_sid()
    {
        using var v = new TestVault();
        using var db = v.Open();
        var svc = new StudentService(db);
        // The returned number is 10307. The name is stored trimmed, as the roster check further
        // down shows.
        Assert.Equal(10307, await svc.AddStudentAsync(1, 3, 7, "  한별 ", "재학", null, "방송부"));
        await svc.AddStudentAsync(1, 3, 8, "나래", "재학", "12%", null);
        // A second student in seat 1-3-7 is refused, and so is moving 10308 onto that seat.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.AddStudentAsync(1, 3, 7, "다른", "재학", null, null));
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.UpdateStudentAsync(10308, 1, 3, 7, "나래", "재학", null, null));

        // Moving 10308 to 2-1-1 returns the new number 20101. Later calls must use 20101, and
        // 10308 no longer resolves to an overview.
        Assert.Equal(20101, await svc.UpdateStudentAsync(10308, 2, 1, 1, "나래", "전출", null, null));
        await svc.UpsertCareersAsync(20101, [("4월", "교사", null, null), ("6월", "약사", null, "보건계열")]);
        // An all-empty entry for the "4월" label removes that record, leaving only the 6월 one.
        await svc.UpsertCareersAsync(20101, [("4월", null, null, null)]);
        // A null life value leaves no entry for its key, so only 방과후 remains.
        await svc.UpsertLifeAsync(20101, new() { ["방과후"] = "논술", ["1인 1역"] = null });
        await svc.SetActivitiesAsync(20101, ["과학탐구대회", "독서 캠프"]);
        // Setting activities replaces the whole list, so only 독서 캠프 is left.
        await svc.SetActivitiesAsync(20101, ["독서 캠프"]);
        var pic = Path.Combine(v.Dir, "p.png");
        File.WriteAllBytes(pic, [1, 2]);
        await svc.SetPhotoAsync(20101, pic);
        // A missing photo file must surface as an IOException.
        await Assert.ThrowsAnyAsync<IOException>(() => svc.SetPhotoAsync(20101, pic + "x"));

        using var db2 = v.Open();
        var s2 = new StudentService(db2);
        var o = (await s2.GetOverviewAsync(20101))!;
        Assert.Equal(("나래", "전출"), (o.Name, o.Status));
        // One career record appears as separate hope and field entries, each keyed with its label.
        Assert.Equal(["진로희망 6월=약사", "희망계열 6월=보건계열"], o.Career.Select(c => $"{c.Key}={c.Value}"));
        Assert.Equal("논술", Assert.Single(o.Life).Value);
        Assert.True(await s2.HasPhotoAsync(20101) && o.Photo!.SequenceEqual(new byte[] { 1, 2 }));
        Assert.Equal("독서 캠프", Assert.Single(o.Activities).Name);
        Assert.Equal("한별", (await s2.GetRosterAsync(1, 3)).Single().Name);
        Assert.Null(await s2.GetOverviewAsync(10308));
    }

    [Fact]
    public async Task Scores_upsert_and_delete_the_subjects_no_longer_listed()
    {
        using var v = new TestVault();
        using var db = v.Open();
        var svc = await One(db);
        int exam = await svc.AddExamAsync(1, "새 지필 1", "지필");
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.AddExamAsync(1, "새 지필 1", "지필"));
        // Paper exams get their semester from the current month: March to August gives 1, any
        // other month gives 2, so an exam added in May is semester 1. Mock exams always get 0.
        Assert.Equal(DateTime.Now.Month is >= 3 and <= 8 ? 1 : 2, db.Exams.Find(exam)!.Semester);
        Assert.Equal(0, db.Exams.Find(await svc.AddExamAsync(1, "새 모의고사 1", "모의"))!.Semester);

        // The result is (saved, deleted). Dropping 수학 from the list on the second call deletes it,
        // giving (2, 1).
        Assert.Equal((3, 0), await svc.UpsertScoresAsync(10101, exam, [G5("국어", 2), G5("수학", 3), G5("영어", 1)]));
        Assert.Equal((2, 1), await svc.UpsertScoresAsync(10101, exam, [G5("국어", 4), G5("영어", 1)]));
        // A 5-level grade of 6 is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.UpsertScoresAsync(10101, exam, [G5("국어", 6)]));
        // A subject row with every value null creates no score and counts as neither saved nor
        // deleted.
        Assert.Equal((2, 0), await svc.UpsertScoresAsync(10101, exam, [G5("국어", 4), G5("영어", 1), new("수학", null, null, null, null, null)]));

        // The window edits one pair per exam kind (지필 5등급·석차, 모의 9등급·백분위); the other pair keeps what was stored.
        int mock = db.Exams.Single(e => e.Type == "모의").Id;
        await svc.UpsertScoresAsync(10101, mock, [new("국어", 70, null, 4, null, 88)]);
        // This writes both pairs directly, so the next two saves can show which pair each exam
        // kind overwrites.
        foreach (var s in db.Scores.Where(s => s.Subject == "국어")) (s.Grade5, s.Rank, s.Grade9, s.Percentile) = (5, 9, 9, 1);
        db.SaveChanges();
        await svc.UpsertScoresAsync(10101, exam, [G5("국어", 4), G5("영어", 1)]);
        await svc.UpsertScoresAsync(10101, mock, [new("국어", 70, null, 4, null, 88)]);

        using var db2 = v.Open();
        string Row(StudentService.ScoreCellInput s) => $"{s.Subject}:{s.Grade5}/{s.Rank}/{s.Grade9}/{s.Percentile}";
        // The paper exam rewrote grade and rank to 4/3 and kept the 9/1 written directly. 영어 never
        // had a 9-level pair, so those fields print empty.
        Assert.Equal(["국어:4/3/9/1", "영어:1/3//"], (await new StudentService(db2).GetScoreInputsAsync(10101, exam)).Select(Row));
        // The mock save rewrote the 9-level grade and percentile to 4/88 and kept the 5/9 pair.
        Assert.Equal(["국어:5/9/4/88"], (await new StudentService(db2).GetScoreInputsAsync(10101, mock)).Select(Row));
    }

    [Fact]
    public async Task Counseling_add_edit_delete_shows_in_the_roster_flag()
    {
        using var v = new TestVault();
        using var db = v.Open();
        var svc = await One(db);
        Assert.False((await svc.GetRosterAsync(1, 1))[0].Counseled);
        int first = await svc.AddCounselingAsync(10101, "첫 상담");
        int second = await svc.AddCounselingAsync(10101, "둘째 상담");
        await svc.UpdateCounselingAsync(first, "고친 상담");
        Assert.True((await svc.GetRosterAsync(1, 1))[0].Counseled);
        var logs = (await svc.GetOverviewAsync(10101))!.Logs;
        // The later log is listed first. The content shows the edit made to the earlier one.
        Assert.Equal([second, first], logs.Select(l => l.Id));
        Assert.Equal("고친 상담", logs[1].Content);
        await svc.DeleteCounselingAsync(first);
        await svc.DeleteCounselingAsync(second);
        // The roster flag is cleared once the student has no counseling left.
        Assert.False((await svc.GetRosterAsync(1, 1))[0].Counseled);
    }

    [Fact]
    public async Task Participation_applies_only_the_differences()
    {
        using var v = new TestVault();
        using var db = v.Open();
        var svc = new StudentService(db);
        for (int n = 1; n <= 3; n++) await svc.AddStudentAsync(1, 1, n, $"학생{n}", "재학", null, null);
        await svc.AddStudentAsync(1, 2, 1, "옆반", "재학", null, null);
        // The name is stored trimmed, so adding "봉사" again is refused as a duplicate.
        int act = await svc.AddActivityAsync(" 봉사 ");
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.AddActivityAsync("봉사"));
        await svc.SetActivitiesAsync(10201, ["봉사"]);
        await svc.SetActivitiesAsync(10101, ["봉사"]);

        // 10201 is out of the list: kept
        Assert.Equal((1, 1), await svc.SetParticipationAsync(act, [(10101, false), (10102, true), (10103, false)]));
        Assert.Equal((0, 0), await svc.SetParticipationAsync(act, [(10101, false), (10102, true), (10103, false)]));
        Assert.Equal([false, true, false], (await svc.GetParticipantsAsync(act, 1, 1)).Select(p => p.Joined));
        // The participants are 10102 and 10201. 10201 is in class 1-2 and outside the submitted
        // list, so it stays.
        Assert.Equal(2, (await svc.GetActivitiesAsync()).Single().Participants);
        // Deleting the activity returns the number of participation rows it took with it.
        Assert.Equal(2, await svc.DeleteActivityAsync(act));
        Assert.Empty(await svc.GetActivitiesAsync());
    }

    [Fact]
    public async Task Bulk_roster_update_saves_all_or_nothing()
    {
        using var v = new TestVault();
        using (var db = v.Open())
        {
            var svc = new StudentService(db);
            await svc.AddStudentAsync(1, 1, 1, "가온", "재학", null, "방송부");
            await svc.AddStudentAsync(1, 1, 2, "나래", "재학", null, null);
        }
        var first = new StudentService.RosterEditRow(10101, "가온", "재학", "5%", "", "교사", "교육계열");
        using (var db = v.Open())
            await Assert.ThrowsAsync<InvalidOperationException>(() => new StudentService(db).BulkUpdateRosterAsync([first, new(10102, " ", "재학", null, null, null, null)]));
        using (var db = v.Open())
        {
            var svc = new StudentService(db);
            Assert.Equal("방송부", (await svc.GetRosterForEditAsync(1, 1))[0].Club);
            var r = await svc.BulkUpdateRosterAsync([first, new(10102, "나래", "재학", null, null, null, null)]);
            Assert.Equal(1, r.Changed); // 나래 is unchanged
        }
        using (var db = v.Open())
        {
            var rows = await new StudentService(db).GetRosterForEditAsync(1, 1);
            // The empty club string is stored as null, clearing the earlier club.
            Assert.Equal(new StudentService.RosterEditRow(10101, "가온", "재학", "5%", null, "교사", "교육계열"), rows[0]);
        }
    }

    [Fact]
    public async Task Overview_flags_worse_scores_weights_naesin_and_lists_gaps()
    {
        using var v = new TestVault();
        using var db = v.Open();
        var svc = await One(db);
        // The empty 빈 회차 exam still yields a semester and an overview row. The grade 2 exam
        // belongs to another grade and must not appear.
        db.Exams.AddRange(new Exam { Grade = 1, Name = "중간", Type = "지필", Semester = 1, Date = new(2025, 4, 1) },
            new Exam { Grade = 1, Name = "기말", Type = "지필", Semester = 1, Date = new(2025, 7, 1) },
            new Exam { Grade = 1, Name = "빈 회차", Type = "지필", Semester = 2, Date = new(2025, 10, 1) },
            new Exam { Grade = 2, Name = "남의 학년", Type = "지필", Semester = 1, Date = new(2025, 5, 1) });
        db.SaveChanges();
        var ids = db.Exams.OrderBy(e => e.Id).Select(e => e.Id).ToList();
        await svc.UpsertScoresAsync(10101, ids[0], [G5("공통국어1", 2), G5("한국사1", 3)]);
        await svc.UpsertScoresAsync(10101, ids[1], [G5("공통국어1", 3), G5("한국사1", 3)]);
        await svc.AddOfferedAsync(1, 1, "공통국어1", "국어", "공통", "학교지정", 4);
        await svc.AddOfferedAsync(1, 1, "통합과학1", "과학", "공통", "학교지정", 4);
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.AddOfferedAsync(1, 1, " 공통국어1 ", "국어", "공통", "학교지정", 4));
        // StudentId 1 relies on the only student in this fresh vault getting id 1.
        db.Enrollments.Add(new Enrollment { StudentId = 1, Grade = 1, Semester = 1, Subject = "공통국어1" });
        db.Enrollments.Add(new Enrollment { StudentId = 1, Grade = 1, Semester = 1, Subject = "통합과학1" });
        db.SaveChanges();

        Assert.True((await svc.GetRosterAsync(1, 1))[0].Drop); // 지필 average 2.5 → 3.0
        var o = (await svc.GetOverviewAsync(10101))!;
        Assert.Equal(["중간", "기말", "빈 회차"], o.Jipil.Select(x => x.Exam));
        Assert.Empty(o.Jipil[2].Cells);
        // 공통국어1 fell from grade 2 to 3 and is flagged as worse. 한국사1 stayed at 3 and is not.
        Assert.Equal([true, false], o.Jipil[1].Cells.Select(c => c.Worse));
        Assert.Equal(["1-1", "1-2"], o.NaesinSemesters);
        // 국어 2.5 × 4학점, 한국사 3.0 × 1 (no curriculum row)
        Assert.Equal(2.6, o.NaesinAverage);
        // Semester 1-2 has no scores, so that group's second value is null.
        Assert.Equal([2.5, null], o.Naesin.Single(r => r.Group == "국영수사과").Semesters);
        Assert.Equal(["공통국어1 4학점", "통합과학1 4학점"], o.Enroll1.Where(c => c.Picked).Select(c => $"{c.Subject} {c.Mark}"));
        var gaps = await svc.GetSubjectGapsAsync(10101);
        // 통합과학1 is enrolled but has no score. 한국사1 has scores but no enrollment or curriculum row.
        Assert.Equal([("통합과학1", true), ("한국사1", false)], gaps.Select(g => (g.Subject, g.Why.Contains("성적이 없"))));
    }

    [Fact]
    public async Task Enrollment_becomes_exactly_the_picked_subjects()
    {
        using var v = new TestVault();
        using var db = v.Open();
        var svc = await One(db);
        int a = await svc.AddOfferedAsync(1, 1, "공통국어1", "국어", "공통", "학교지정", 4);
        int b = await svc.AddOfferedAsync(1, 2, "공통국어2", "국어", "공통", "학교지정", 4);
        db.Enrollments.Add(new Enrollment { StudentId = 1, Grade = 2, Semester = 1, Subject = "문학" });
        db.SaveChanges();
        await svc.SetEnrollmentAsync(10101, [a, b]);
        // The second call leaves only b enrolled. The grade 2 문학 row, which matches no offered
        // subject, is still kept.
        await svc.SetEnrollmentAsync(10101, [b]);
        Assert.Equal([b], await svc.GetEnrolledIdsAsync(10101));
        Assert.Equal([0, 1], (await svc.GetOfferedAsync(1, 1)).Concat(await svc.GetOfferedAsync(1, 2)).Select(o => o.Takers));
        Assert.True(db.Enrollments.Any(e => e.Grade == 2 && e.Subject == "문학"));
        await svc.DeleteOfferedAsync(b);
        // After b's offered subject is deleted, the Enroll2 list holds one entry, marked as
        // outside the curriculum.
        Assert.Equal("편제 외", (await svc.GetOverviewAsync(10101))!.Enroll2.Single().Mark);
    }

    [Fact]
    public async Task Demo_seed_wipe_counts_and_restore_only_when_empty()
    {
        using var v = new TestVault();
        using var db = v.Open();
        await SeedData.SeedAsync(db);
        var svc = new StudentService(db);
        Assert.True(await SeedData.IsDemoAsync(db));
        // Restoring the demo is refused while data already exists.
        Assert.False(await SeedData.RestoreDemoAsync(db));
        Assert.Equal([(1, 1), (1, 2), (1, 3)], await svc.GetGradeClassesAsync());
        Assert.Contains((await svc.GetRosterAsync(1, 1)), r => r.Drop);
        Assert.Equal("물리치료사", (await svc.GetOverviewAsync(10101))!.Career.Single(c => c.Key == "진로희망 6월").Value);
        int logs = db.CounselingLogs.Count(), docs = db.Documents.Count();

        // The wipe removes 24 students and 576 score rows (24 × 6 × 4), which is six subjects per
        // student for each of the 4 exams that remain afterwards. The log and document counts are
        // read just before the wipe.
        Assert.Equal(new StudentService.WipeResult(24, 24 * 6 * 4, logs, docs), await svc.WipeAllAsync());
        Assert.False(await SeedData.IsDemoAsync(db));
        // The wipe leaves seed.disabled set to "1". A later restore into the now empty vault
        // succeeds and removes the flag.
        Assert.Equal("1", db.AppSettings.Single(a => a.Key == "seed.disabled").Value);
        Assert.Equal(4, db.Exams.Count());
        Assert.True(await SeedData.RestoreDemoAsync(db));
        Assert.Equal(24, db.Students.Count());
        Assert.False(db.AppSettings.Any(a => a.Key == "seed.disabled"));
    }
}
