/*
 * Reads every worksheet, finds a header row with a subject column and at least one grade-semester
 * column, and walks the rows below it. Group, kind and section carry down from the rows above. For
 * each filled term cell, the service adds or updates a CurriculumSubject keyed by (grade,
 * semester, subject) through an in-memory dictionary and saves once at the end. It returns sheet,
 * distinct-subject and placement counts, plus a note for each sheet it skipped or that placed
 * nothing.
 */
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Lime.Core.Data;
using Lime.Core.Models;

namespace Lime.Core.Services;

/// <summary>
/// 학교 교육과정 편제표 가져오기 — 과목 행마다 학년-학기 칸(1-1 … 3-2, "1학년 1학기")에 수가 있으면 그 학기에 개설(그 수가 학점),
/// 수가 아닌 표시(○ 등)면 학점 칸의 값으로 넣는다. (학년, 학기, 과목)으로 넣거나 고친다.
/// </summary>
public class CurriculumImportService(LimeDbContext db)
{
    static readonly Dictionary<string, string> Canon =
        SheetIO.Canon(["교과(군)|교과군|교과", "과목구분|과목유형", "과목|과목명", "구분", "학점|기준학점|단위수"]);
    /// <summary>
    /// Matches "2-1" and "3학년2학기". Groups 1 and 2 become a "g-s" key such as "3-2".
    /// </summary>
    static readonly Regex Term = new(@"^([1-3])(?:-|학년)([12])(?:학기)?$");
    static readonly string[] Totals = ["계", "소계", "합계", "총계"];

    public Task<CurriculumImportResult> ImportAsync(string path)
    {
        using var wb = new XLWorkbook(path);
        var notes = new List<string>();
        var subjects = new HashSet<string>();
        int sheets = 0, placements = 0;
        // New rows are also put into this dictionary, so the same subject and term on a later
        // sheet updates that row instead of adding a second one.
        var existing = db.CurriculumSubjects.ToList().ToDictionary(c => (c.Grade, c.Semester, c.Subject));

        foreach (var ws in wb.Worksheets)
        {
            var h = SheetIO.FindHeader(ws, t => Term.Match(t) is { Success: true } m ? $"{m.Groups[1]}-{m.Groups[2]}" : Canon.GetValueOrDefault(t),
                c => c.ContainsKey("과목") && c.Keys.Any(k => k.Contains('-')));
            // A sheet without a matching header is skipped with a note and does not count toward
            // sheets.
            if (h is not var (header, cols)) { notes.Add($"'{ws.Name}' — 과목과 학년-학기(1-1 … 3-2) 머리글이 없어 건너뜀"); continue; }
            sheets++;
            int before = placements;
            string group = "", kind = "", section = "";
            foreach (var r in SheetIO.Rows(ws, header, cols))
            {
                // Merged cells hold their value in the first row only, so these carry down.
                group = Nul(r["교과(군)"]) ?? group;
                kind = Nul(r["과목구분"]) ?? kind;
                section = Nul(r["구분"]) ?? section;
                var subject = r["과목"];
                // Skips blank subject cells and total rows such as "소계".
                if (subject.Length == 0 || Totals.Contains(SheetIO.Norm(subject))) continue;
                foreach (var term in cols.Keys.Where(k => k.Contains('-')))
                {
                    var cell = r[term];
                    double? n = SheetIO.Num(cell);
                    // A mark such as ○ gives n = null, and null <= 0 is false, so the mark passes
                    // and takes its credit from the 학점 column.
                    if (cell.Length == 0 || n <= 0) continue;
                    // Character arithmetic on the term key: "2-1" gives g=2, s=1.
                    int g = term[0] - '0', s = term[2] - '0';
                    if (!existing.TryGetValue((g, s, subject), out var cs))
                        db.CurriculumSubjects.Add(existing[(g, s, subject)] = cs = new CurriculumSubject { Grade = g, Semester = s, Subject = subject });
                    (cs.SubjectGroup, cs.Kind, cs.Section, cs.Credit) = (group, kind, section, (int)(n ?? r.Num("학점") ?? 0));
                    subjects.Add(subject);
                    placements++;
                }
            }
            if (placements == before) notes.Add($"'{ws.Name}' — 학년-학기 칸에 배정된 과목이 없음");
        }
        // Completed-task wrapper; all of the work above is synchronous.
        db.SaveChanges();
        return Task.FromResult(new CurriculumImportResult(sheets, subjects.Count, placements, notes));
    }

    static string? Nul(string s) => s.Length > 0 ? s : null;
}
