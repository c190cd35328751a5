/*
 * Builds workbooks with ClosedXML, imports them or exports from the database, and checks the
 * summary counts, skip messages and stored rows. Import opens a context of its own, so each test
 * reopens the vault afterwards to read what was saved. The cases cover the generated upload
 * template, NEIS-style sheets with a title row above plain headers, a class export read back in, a
 * per-exam score export, curriculum import, and encrypted backup export, inspection and restore.
 * Skip messages name the sheet and its row number, counting the header row, and several asserts
 * match on that prefix.
 */
using ClosedXML.Excel;
using Lime.Core.Data;
using Lime.Core.Models;
using Lime.Core.Services;

namespace Lime.Tests;

public class SheetTests
{
    /// <summary>
    /// Appends each array as one row starting at column A, below the last used row, so a template's
    /// header rows stay in place. On an empty sheet LastRowUsed gives null and writing starts at
    /// row 1.
    /// </summary>
    static void Fill(IXLWorksheet ws, params object?[][] rows)
    {
        int r = ws.LastRowUsed()?.RowNumber() ?? 0;
        foreach (var row in rows)
        {
            r++;
            for (int c = 0; c < row.Length; c++) ws.Cell(r, c + 1).Value = XLCellValue.FromObject(row[c]);
        }
    }

    static ImportSummary Import(TestVault v, string path)
    {
        using var db = v.Open();
        return new ImportService(db).ImportXlsxAsync(path).GetAwaiter().GetResult();
    }

    [Fact]
    public void Template_filled_with_rows_imports_students_scores_and_the_rest()
    {
        using var v = new TestVault();
        var path = Path.Combine(v.Dir, "양식.xlsx");
        UploadTemplateService.Save(path);
        using (var wb = new XLWorkbook(path))
        {
            // The template must hold exactly these seven sheets, in this order.
            Assert.Equal(["학생", "성적", "활동", "상담", "수강신청", "진로", "생활"], wb.Worksheets.Select(w => w.Name));
            // Scores come before the student sheet in the file and still find the students it creates.
            Fill(wb.Worksheet("성적"),
                [10307, "", "1학기 중간", "", 1, "국어", 88, 2, null, 15, null],
                [10307, "", "3월 모의고사", "", null, "수학", 72, null, 3, null, 81.5],
                [20101, "박새봄", "1학기 중간", "지필", 1, "영어", 90, 1, null, 3, null],
                [10399, "", "1학기 중간", "", 1, "국어", 50, 4, null, null, null],
                ["1307", "누구", "1학기 중간", "", 1, "국어", 50, 4, null, null, null]);
            Fill(wb.Worksheet("학생"), [10307, "김하늘", "재학", "2.1", "천문반"]);
            Fill(wb.Worksheet("활동"), [10307, "", "과학탐구대회", new DateTime(2025, 5, 1)]);
            // The second counseling row has text where the date belongs, so it is skipped as row 3
            // of that sheet.
            Fill(wb.Worksheet("상담"), [10307, "", new DateTime(2025, 3, 10, 9, 0, 0), "진로 상담"], [10307, "", "언젠가", "날짜 이상"]);
            Fill(wb.Worksheet("수강신청"), [10307, "", 2, 1, "물리학"]);
            Fill(wb.Worksheet("진로"), [10307, "", "6월", "의사", "의약", null]);
            Fill(wb.Worksheet("생활"), [20101, "", "방과후", "수학반"]);
            wb.Save();
        }

        var s = Import(v, path);
        // Two students are expected: 10307, and 20101, which is known only from a named score row.
        // Three scores survive the two skipped score rows. The single career row, which carries
        // both a hope and a field, is counted as 2.
        Assert.Equal((2, 3, 1, 1, 1, 2), (s.StudentsUpserted, s.ScoresUpserted, s.ParticipationsUpserted, s.CounselingImported, s.EnrollmentsUpserted, s.CareerImported));
        Assert.Empty(s.Notes);
        Assert.Equal(3, s.Skipped.Count);
        Assert.Contains(s.Skipped, x => x.StartsWith("'성적' 5행") && x.Contains("10399"));
        Assert.Contains(s.Skipped, x => x.StartsWith("'성적' 6행") && x.Contains("학번 '1307'"));
        Assert.Contains(s.Skipped, x => x.StartsWith("'상담' 3행"));

        using var db = v.Open();
        var st = db.Students.Single(x => x.Sid == 10307);
        // The student number is split into grade, class and number, so 10307 gives grade 1, class
        // 3, number 7. Rank text and club come from the student sheet.
        Assert.Equal(("김하늘", 1, 3, 7, "2.1", "천문반"), (st.Name, st.Grade, st.ClassNo, st.Num, st.MidRank, st.Club));
        Assert.Equal(2, db.Students.Single(x => x.Sid == 20101).Grade);
        // Exams are per grade: "1학기 중간" exists for grade 1 and grade 2; the mock exam type comes from its name.
        var exams = db.Exams.OrderBy(e => e.Date).ToList();
        // Exam names are kept apart by grade, so the same name yields two exams. The mock exam has
        // no semester cell and is stored with semester 0.
        Assert.Equal([(1, "1학기 중간", "지필", 1), (1, "3월 모의고사", "모의", 0), (2, "1학기 중간", "지필", 1)],
            exams.Select(e => (e.Grade, e.Name, e.Type, e.Semester)));
        var math = db.Scores.Single(x => x.StudentId == st.Id && x.Subject == "수학");
        // The mock row fills the 9-level grade (3) and the percentile (81.5) and leaves the
        // 5-level grade empty.
        Assert.Equal((72.0, (int?)3, (int?)null, 81.5), (math.Value!.Value, math.Grade9, math.Grade5, math.Percentile!.Value));
        Assert.Equal("진로 상담", db.CounselingLogs.Single().Content);
        Assert.Equal("과학탐구대회", db.Participations.Select(p => p.Activity.Name).Single());
        Assert.Equal("의사", db.CareerRecords.Single(c => c.Label == "6월").Hope);
        Assert.Equal("수학반", db.LifeRecords.Single().Value);
    }

    [Fact]
    public void Plain_headers_are_read_and_an_unknown_sheet_becomes_a_note()
    {
        using var v = new TestVault();
        var path = Path.Combine(v.Dir, "나이스.xlsx");
        using (var wb = new XLWorkbook())
        {
            // A NEIS-like list: a title row above the header, 성명/과목명/점수/등급, and the exam named by the sheet.
            var ws = wb.AddWorksheet("1학기 기말");
            // The header sits below a title row and must still be found. The rank text "2/250" is
            // expected to be stored as rank 2. The second row has no score and becomes the one
            // skip.
            Fill(ws, ["2025학년도 성적일람표"], ["학번", "성명", "과목명", "점수", "등급", "석차"],
                [10101, "이가람", "국어", 91, 1, "2/250"], [10101, "이가람", "수학", null, null, null]);
            // A sheet with no recognisable headers yields a note, not a skip.
            Fill(wb.AddWorksheet("메모"), ["아무", "내용"], ["1", "2"]);
            // The dotted date text "2025. 4. 2." must be parsed to 2 April 2025.
            Fill(wb.AddWorksheet("상담기록"), ["학번", "이름", "상담일", "상담내용"], [10101, "이가람", "2025. 4. 2.", "교우 관계"]);
            wb.SaveAs(path);
        }

        var s = Import(v, path);
        Assert.Equal(["'메모' — 알아볼 수 있는 머리글이 없어 건너뜀"], s.Notes);
        // The same student on two score rows is counted once.
        Assert.Equal((1, 1, 1), (s.StudentsUpserted, s.ScoresUpserted, s.CounselingImported));
        Assert.Contains("점수가 없음", Assert.Single(s.Skipped));
        using var db = v.Open();
        var sc = db.Scores.Single();
        Assert.Equal((91.0, (int?)1, (int?)2), (sc.Value!.Value, sc.Grade5, sc.Rank));
        Assert.Equal("1학기 기말", db.Exams.Single().Name);
        Assert.Equal(new DateTime(2025, 4, 2), db.CounselingLogs.Single().CreatedAt);
    }

    [Fact]
    public async Task Class_export_has_the_template_sheets_and_imports_again_without_duplicates()
    {
        using var v = new TestVault();
        var src = Path.Combine(v.Dir, "src.xlsx");
        using (var wb = new XLWorkbook())
        {
            // Only 10301 is in grade 1 class 3. 20302 (grade 2) and 10401 (class 4) must stay out
            // of the export.
            Fill(wb.AddWorksheet("성적"), ["학번", "이름", "시험", "과목", "원점수"], [10301, "가", "중간", "국어", 80], [20302, "나", "중간", "국어", 70], [10401, "다", "중간", "국어", 60]);
            Fill(wb.AddWorksheet("상담"), ["학번", "날짜", "내용"], [10301, new DateTime(2025, 3, 2, 10, 30, 0), "첫 상담"]);
            wb.SaveAs(src);
        }
        Import(v, src);

        var outPath = Path.Combine(v.Dir, DataExportService.ClassFileName(1, 3));
        using (var db = v.Open())
        {
            var r = await new DataExportService(db).ExportClassAsync(1, 3, outPath);
            Assert.Equal((1, 3), (r.Students, r.Sheets)); // 1학년 3반 only: 학생, 성적, 상담
        }
        using (var wb = new XLWorkbook(outPath))
        {
            Assert.Equal(["학생", "성적", "상담"], wb.Worksheets.Select(w => w.Name));
            // Row 2, column 2 is the first student's name. Only the student sheet is changed, and
            // the scores sheet still carries the old name.
            wb.Worksheet("학생").Cell(2, 2).Value = "가람"; // a name changed in the 학생 sheet only
            wb.Save();
        }

        var again = Import(v, outPath);
        // Importing the export back into the same vault upserts the student and the score again
        // but adds no counseling log. This shows an existing matching log is not duplicated, and
        // the new name from the student sheet wins.
        Assert.Equal((1, 1, 0), (again.StudentsUpserted, again.ScoresUpserted, again.CounselingImported));
        Assert.Empty(again.Skipped);
        using (var db = v.Open()) Assert.Equal("가람", db.Students.Single(s => s.Sid == 10301).Name);

        using var fresh = new TestVault();
        // In an empty vault the same file creates all three rows, and the counseling time survives
        // to the minute.
        var s = Import(fresh, outPath);
        Assert.Equal((1, 1, 1), (s.StudentsUpserted, s.ScoresUpserted, s.CounselingImported));
        using var db2 = fresh.Open();
        Assert.Equal(new DateTime(2025, 3, 2, 10, 30, 0), db2.CounselingLogs.Single().CreatedAt);
    }

    [Fact]
    public async Task Score_export_writes_a_sheet_per_exam_with_a_row_per_student()
    {
        using var v = new TestVault();
        var src = Path.Combine(v.Dir, "src.xlsx");
        using (var wb = new XLWorkbook())
        {
            Fill(wb.AddWorksheet("성적"), ["학번", "이름", "시험", "과목", "원점수", "등급"],
                [10301, "가", "1학기 중간", "국어", 80, 2], [10302, "나", "1학기 중간", "수학", 70, 3],
                [10301, "가", "6월 모의/평가", "국어", 77, 4], [10501, "다", "기말", "국어", 1, 5]);
            wb.SaveAs(src);
        }
        Import(v, src);

        var outPath = Path.Combine(v.Dir, ScoreExportService.DefaultFileName(1, 3));
        Assert.Equal("1학년3반_성적.xlsx", Path.GetFileName(outPath));
        using (var db = v.Open())
        {
            var r = await new ScoreExportService(db).ExportAsync(1, 3, outPath);
            Assert.Equal((2, 2), (r.Students, r.Sheets));
        }
        using var book = new XLWorkbook(outPath);
        Assert.Equal(["1학기 중간", "6월 모의_평가"], book.Worksheets.Select(w => w.Name));
        var ws = book.Worksheet(1);
        Assert.Equal(["학번", "이름", "국어 원점수", "국어 등급", "수학 원점수", "수학 등급"], ws.Row(1).CellsUsed().Select(c => c.GetString()));
        // Row 2 is student 10301. Column 1 is the number, column 3 its 국어 raw score and column 4
        // its 국어 grade.
        Assert.Equal([10301.0, 80, 2], new[] { 1, 3, 4 }.Select(c => ws.Cell(2, c).GetDouble()));
        Assert.Equal(3, ws.LastRowUsed()!.RowNumber());
        Assert.Equal(4, book.Worksheet(2).Cell(2, 4).GetDouble()); // the mock exam's grade is the 9-level one
    }

    [Fact]
    public async Task Curriculum_import_places_subjects_per_grade_and_semester()
    {
        using var v = new TestVault();
        var path = Path.Combine(v.Dir, "편제표.xlsx");
        using (var wb = new XLWorkbook())
        {
            // The first row is a title. Grade-semester columns are written both as "1-1" and as
            // "2학년 1학기". A blank 교과(군) cell takes the group from the row above, so 문학 is filed
            // under 국어. A "○" mark gives the base credit (4), and a number gives that credit. The
            // 소계 row must not become a subject.
            Fill(wb.AddWorksheet("편제"), ["2025 교육과정 편제표"], ["교과(군)", "과목 유형", "과목", "구분", "기준학점", "1-1", "1-2", "2학년 1학기"],
                ["국어", "공통", "공통국어1", "학교지정", 4, 4, null, null],
                [null, "일반", "문학", "선택", 4, null, null, "○"],
                ["수학", "일반", "대수", "선택", 4, null, 3, 1],
                [null, null, "소계", null, null, 4, 3, 5]);
            Fill(wb.AddWorksheet("안내"), ["설명"]);
            wb.SaveAs(path);
        }
        using (var db = v.Open())
        {
            var r = await new CurriculumImportService(db).ImportAsync(path);
            // The expected counts are one curriculum sheet and three subjects. The four placements
            // are 공통국어1 in 1-1, 대수 in 1-2 and 2-1, and 문학 in 2-1. The 안내 sheet gives the single
            // note.
            Assert.Equal((1, 3, 4), (r.Sheets, r.Subjects, r.Placements));
            Assert.Single(r.Notes);
        }
        using (var db = v.Open())
        {
            var cs = db.CurriculumSubjects.OrderBy(c => c.Grade).ThenBy(c => c.Semester).ThenBy(c => c.Subject).ToList();
            Assert.Equal([(1, 1, "공통국어1", 4, "국어", "학교지정"), (1, 2, "대수", 3, "수학", "선택"), (2, 1, "대수", 1, "수학", "선택"), (2, 1, "문학", 4, "국어", "선택")],
                cs.Select(c => (c.Grade, c.Semester, c.Subject, c.Credit, c.SubjectGroup, c.Section)));
            Assert.Equal("공통", cs[0].Kind);

            var template = Path.Combine(v.Dir, "양식.xlsx");
            UploadTemplateService.Save(template);
            var none = await new CurriculumImportService(db).ImportAsync(template);
            Assert.Equal(0, none.Subjects);
            // Each of the template's seven sheets yields a note, and none yields a subject.
            Assert.Equal(7, none.Notes.Count);
        }
    }

    [Fact]
    public void Backup_inspects_restores_a_deleted_student_and_refuses_a_wrong_password()
    {
        using var v = new TestVault();
        using (var db = v.Open())
        {
            var st = new Student { Sid = 10101, Grade = 1, ClassNo = 1, Num = 1, Name = "가람" };
            db.Students.Add(st);
            db.SaveChanges();
            db.CounselingLogs.Add(new CounselingLog { StudentId = st.Id, CreatedAt = DateTime.Now, Content = "상담" });
            db.SaveChanges();
        }
        var bak = Path.Combine(v.Dir, BackupService.DefaultBackupName());
        Assert.EndsWith(".limebackup", bak);
        BackupService.Export(v.DbPath, TestVault.Password, bak);
        // With one student and one counseling log in the vault, the backup reports (1, 1, 0). A
        // wrong password must fail with the Korean message asserted below.
        Assert.Equal(new BackupInfo(1, 1, 0), BackupService.Inspect(bak, TestVault.Password));
        var ex = Assert.Throws<InvalidOperationException>(() => BackupService.Inspect(bak, "wrong"));
        Assert.Equal("백업 파일의 암호가 맞지 않습니다", ex.Message);

        using (var db = v.Open()) { db.Students.Remove(db.Students.Single()); db.SaveChanges(); }
        // A failed restore must throw before the deleted student comes back. Only the correct
        // password restores it.
        Assert.Throws<InvalidOperationException>(() => BackupService.Restore(bak, v.DbPath, "wrong"));
        Assert.Equal(new BackupInfo(1, 1, 0), BackupService.Restore(bak, v.DbPath, TestVault.Password));
        using (var db = v.Open()) Assert.Equal("가람", db.Students.Single().Name);
        // The restore keeps the replaced database next to it with a ".before-restore" suffix. That
        // copy was taken after the student was removed, so all its counts are zero.
        Assert.Equal(new BackupInfo(0, 0, 0), BackupService.Inspect(v.DbPath + ".before-restore", TestVault.Password));
    }
}
