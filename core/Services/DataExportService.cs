/*
 * Writes the records of one student or one class into an .xlsx whose sheets and headers match the
 * upload template. Both entry points load the students, and Export collects each record type for
 * their ids. Export prefixes every row with Sid and Name and writes only the non-empty sheets, in
 * the template's sheet order.
 */
using ClosedXML.Excel;
using Lime.Core.Data;
using Lime.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Lime.Core.Services;

/// <summary>학생 한 명이나 반 전체의 자료를 업로드 양식과 같은 시트·머리글로 — 그대로 다시 가져올 수 있다.</summary>
public class DataExportService(LimeDbContext db)
{
    /// <summary>
    /// File names embed the Sid and name, or the grade and class.
    /// </summary>
    public static string StudentFileName(int sid, string name) => $"{sid}_{name}_데이터.xlsx";
    public static string ClassFileName(int grade, int classNo) => $"{grade}학년{classNo}반_전체.xlsx";

    public Task<DataExportResult> ExportStudentAsync(int sid, string outPath) =>
        Export(db.Students.AsNoTracking().Where(s => s.Sid == sid).ToList(), "학생을 찾을 수 없습니다", outPath);

    /// <summary>grade학년 classNo반 학생들.</summary>
    public Task<DataExportResult> ExportClassAsync(int grade, int classNo, string outPath) =>
        Export(db.Students.AsNoTracking().Where(s => s.Grade == grade && s.ClassNo == classNo).OrderBy(s => s.Sid).ToList(), $"{classNo}반 학생이 없습니다", outPath);

    Task<DataExportResult> Export(List<Student> students, string emptyMessage, string outPath)
    {
        // An empty selection throws with the caller's message before any workbook is made.
        if (students.Count == 0) throw new InvalidOperationException(emptyMessage);
        var byId = students.ToDictionary(s => s.Id);
        var ids = byId.Keys.ToList();
        // Every row starts with Sid and Name, looked up from StudentId; every queried StudentId
        // comes from ids, so the lookup always finds a key.
        object?[] Row(int id, params object?[] rest) => [byId[id].Sid, byId[id].Name, .. rest];

        var data = new Dictionary<string, List<object?[]>>
        {
            ["학생"] = students.Select(s => new object?[] { s.Sid, s.Name, s.Status, s.MidRank, s.Club }).ToList(),
            ["성적"] = (from s in db.Scores join e in db.Exams on s.ExamId equals e.Id
                        where ids.Contains(s.StudentId) orderby e.Date, e.Id, s.StudentId, s.Id
                        select new { s, e }).AsNoTracking().AsEnumerable()
                .Select(x => Row(x.s.StudentId, x.e.Name, x.e.Type, x.e.Semester, x.s.Subject, x.s.Value, x.s.Grade5, x.s.Grade9, x.s.Rank, x.s.Percentile)).ToList(),
            ["활동"] = db.Participations.Where(p => ids.Contains(p.StudentId)).OrderBy(p => p.StudentId).ThenBy(p => p.Activity.Name)
                .Select(p => new { p.StudentId, p.Activity.Name, p.Activity.Date }).AsEnumerable().Select(x => Row(x.StudentId, x.Name, x.Date)).ToList(),
            ["상담"] = db.CounselingLogs.AsNoTracking().Where(l => ids.Contains(l.StudentId)).OrderBy(l => l.StudentId).ThenBy(l => l.CreatedAt)
                .AsEnumerable().Select(l => Row(l.StudentId, l.CreatedAt, l.Content)).ToList(),
            ["수강신청"] = db.Enrollments.AsNoTracking().Where(x => ids.Contains(x.StudentId)).OrderBy(x => x.StudentId).ThenBy(x => x.Grade).ThenBy(x => x.Semester).ThenBy(x => x.Id)
                .AsEnumerable().Select(x => Row(x.StudentId, x.Grade, x.Semester, x.Subject)).ToList(),
            ["진로"] = db.CareerRecords.AsNoTracking().Where(x => ids.Contains(x.StudentId)).OrderBy(x => x.StudentId).ThenBy(x => x.Id)
                .AsEnumerable().Select(x => Row(x.StudentId, x.Label, x.Hope, x.Field, x.Detail)).ToList(),
            ["생활"] = db.LifeRecords.AsNoTracking().Where(x => ids.Contains(x.StudentId)).OrderBy(x => x.StudentId).ThenBy(x => x.Id)
                .AsEnumerable().Select(x => Row(x.StudentId, x.Key, x.Value)).ToList(),
        };

        using var wb = new XLWorkbook();
        // Sheets follow the template's order, and empty ones are left out; 학생 always has rows.
        foreach (var k in UploadTemplateService.Kinds.Where(k => data[k.Name].Count > 0))
            SheetIO.Write(wb, k.Name, k.Headers, data[k.Name]);
        wb.SaveAs(outPath);
        // The sheet count is read back from the workbook, so it counts only the sheets written.
        return Task.FromResult(new DataExportResult(students.Count, wb.Worksheets.Count, outPath));
    }
}
