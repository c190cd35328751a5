/*
 * Exports one class's scores: students of the grade and class, all their scores, and the exams
 * those scores belong to, in date order, one sheet per exam written through SheetIO.Write. It
 * throws when the class has no students or no scores.
 */
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Lime.Core.Data;
using Lime.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Lime.Core.Services;

/// <summary>반 성적을 한 파일로 — 시험 회차마다 시트 하나, 학생마다 한 줄(과목별 원점수·등급).</summary>
public class ScoreExportService(LimeDbContext db)
{
    public static string DefaultFileName(int grade, int classNo) => $"{grade}학년{classNo}반_성적.xlsx";

    /// <summary>grade학년 classNo반 학생들.</summary>
    public Task<ScoreExportResult> ExportAsync(int grade, int classNo, string outPath)
    {
        var students = db.Students.AsNoTracking().Where(s => s.Grade == grade && s.ClassNo == classNo).OrderBy(s => s.Sid).ToList();
        if (students.Count == 0) throw new InvalidOperationException($"{classNo}반 학생이 없습니다");
        var ids = students.Select(s => s.Id).ToList();
        // Ordering by Id makes each sheet's subject columns follow the order in which the scores
        // were stored.
        var scores = db.Scores.AsNoTracking().Where(s => ids.Contains(s.StudentId)).OrderBy(s => s.Id).ToList();
        var examIds = scores.Select(s => s.ExamId).Distinct().ToList();
        // Exams with equal dates are ordered by Id.
        var exams = db.Exams.AsNoTracking().Where(e => examIds.Contains(e.Id)).OrderBy(e => e.Date).ThenBy(e => e.Id).ToList();
        if (exams.Count == 0) throw new InvalidOperationException($"{classNo}반 학생의 성적이 없습니다");

        using var wb = new XLWorkbook();
        foreach (var e in exams)
        {
            var mine = scores.Where(s => s.ExamId == e.Id).ToList();
            var subjects = mine.Select(s => s.Subject).Distinct().ToList();
            // Students of the exam's grade get a row even with no score (blank cells); others
            // appear only if they have a score in this exam.
            var rows = students.Where(st => st.Grade == e.Grade || mine.Any(s => s.StudentId == st.Id)).Select(st =>
            {
                var row = new List<object?> { st.Sid, st.Name };
                foreach (var subj in subjects)
                {
                    var s = mine.FirstOrDefault(x => x.StudentId == st.Id && x.Subject == subj);
                    row.Add(s?.Value);
                    // Mock exams show the 9-level grade, falling back to the 5-level one; other
                    // exams do the reverse.
                    row.Add(e.Type == "모의" ? s?.Grade9 ?? s?.Grade5 : s?.Grade5 ?? s?.Grade9);
                }
                return row.ToArray();
            });
            SheetIO.Write(wb, SheetName(wb, e.Name), ["학번", "이름", .. subjects.SelectMany(s => new[] { $"{s} 원점수", $"{s} 등급" })], rows);
        }
        wb.SaveAs(outPath);
        return Task.FromResult(new ScoreExportResult(students.Count, exams.Count, outPath));
    }

    /// <summary>엑셀 시트 이름 규칙(31자, : \ / ? * [ ] 불가)에 맞추고 겹치면 " (2)"…를 붙인다.</summary>
    static string SheetName(XLWorkbook wb, string name)
    {
        // Forbidden characters become "_", and apostrophes and spaces are trimmed from both ends;
        // an empty result is named "시험".
        var b = Regex.Replace(name, @"[:\\/?*\[\]]", "_").Trim('\'', ' ');
        b = b.Length == 0 ? "시험" : b[..Math.Min(b.Length, 31)];
        var n = b;
        // The base is cut to 26 characters to leave room for the suffix: "(2)" plus its space
        // makes 30, and up to "(99)" stays within 31.
        for (int i = 2; wb.Worksheets.Contains(n); i++) n = $"{b[..Math.Min(b.Length, 26)]} ({i})";
        return n;
    }
}
