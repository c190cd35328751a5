/*
 * Reads the first sheet of a NEIS download form, finds its header row and columns by title text,
 * matches each data row to a student by grade and "class/number", and gives each row a verdict
 * against the bundle's body, byte limit and check rules. PreviewAsync and FillAsync share Run and
 * differ only in whether bodies are written and the workbook saved to outPath, so the verdicts
 * match.
 */
using ClosedXML.Excel;
using Lime.Core.Data;
using Lime.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Lime.Core.Services;

/// <summary>
/// NEIS 내려받기 양식(.xlsx) — 첫 시트에서 "반/번호" 머리글이 있는 줄(1~10행)을 찾고
/// "학년"·"반/번호"·"성명"(또는 "이름") 열을 읽어, "특기사항"이나 "내용"이 든 머리글 열(없으면 마지막 열)에 본문을 쓴다.
/// </summary>
public class NeisFormService(LimeDbContext db)
{
    private readonly LimeDbContext _db = db;

    public Task<List<NeisRowVerdict>> PreviewAsync(string templatePath, int bundleId)
    {
        using var wb = new XLWorkbook(templatePath);
        return Task.FromResult(Run(wb.Worksheet(1), bundleId, fill: false));
    }

    /// <summary>학생을 찾았고 본문이 있는 줄마다 본문을 채운 사본을 outPath에 쓴다.</summary>
    public Task<List<NeisRowVerdict>> FillAsync(string templatePath, int bundleId, string outPath)
    {
        using var wb = new XLWorkbook(templatePath);
        var verdicts = Run(wb.Worksheet(1), bundleId, fill: true);
        wb.SaveAs(outPath);
        return Task.FromResult(verdicts);
    }

    private List<NeisRowVerdict> Run(IXLWorksheet ws, int bundleId, bool fill)
    {
        // The cast to int? tells a missing bundle apart from a byte limit of 0, and a missing
        // bundle throws before the sheet is read.
        var limit = _db.Bundles.AsNoTracking().Where(b => b.Id == bundleId).Select(b => (int?)b.ByteLimit).FirstOrDefault()
                    ?? throw new InvalidOperationException("항목을 찾을 수 없습니다");
        // Only rows 1–10 are searched; 0 is FirstOrDefault's default for int and means not found.
        var head = Enumerable.Range(1, 10).FirstOrDefault(r => ws.Row(r).CellsUsed().Any(c => Text(c) == "반/번호"));
        if (head == 0) throw new InvalidOperationException("NEIS 양식에서 '반/번호' 머리글을 찾지 못했습니다");
        var cols = ws.Row(head).CellsUsed().Select(c => (Col: c.Address.ColumnNumber, Title: Text(c))).Where(c => c.Title != "").ToList();
        // An absent header gives column 0, which Cell reads as "".
        int Col(Func<string, bool> p) => cols.FirstOrDefault(c => p(c.Title)).Col;
        int gradeCol = Col(t => t == "학년"), refCol = Col(t => t == "반/번호"), nameCol = Col(t => t is "성명" or "이름");
        int textCol = Col(t => t.Contains("특기사항") || t.Contains("내용"));
        // Without a matching title, the last titled column receives the text.
        if (textCol == 0) textCol = cols[^1].Col;

        var students = _db.Students.AsNoTracking().ToDictionary(s => s.Sid);
        // Blank bodies are left out, so those rows count as Empty and are not written.
        var bodies = _db.Documents.AsNoTracking().Where(d => d.BundleId == bundleId && d.Body.Trim() != "")
            .ToDictionary(d => d.StudentId, d => d.Body);
        var rules = _db.CheckRules.AsNoTracking().ToList();

        var list = new List<NeisRowVerdict>();
        // The scan stops at the first row whose class/number and name cells are both blank.
        for (int r = head + 1; ; r++)
        {
            string refText = Cell(ws, r, refCol), name = Cell(ws, r, nameCol);
            if (refText == "" && name == "") break;
            // A grade cell such as "2학년" becomes 2.
            int? grade = int.TryParse(Cell(ws, r, gradeCol).Replace("학년", ""), out var g) ? g : null;
            var p = refText.Split('/');
            // Example: grade 2 with "3/15" looks up Sid 20315. Without a grade or a two-part
            // number, the row gets no student.
            Student? st = grade is not null && p.Length == 2 && int.TryParse(p[0], out var c) && int.TryParse(p[1], out var n)
                ? students.GetValueOrDefault(grade.Value * 10000 + c * 100 + n) : null;
            var body = st is null ? null : bodies.GetValueOrDefault(st.Id);
            // The first failing check decides, so a body over the limit reads TooLong even if it
            // also breaks a rule or the name differs.
            var v = st is null ? ExportVerdict.NoStudent
                : body is null ? ExportVerdict.Empty
                : DocService.NBytes(body) > limit ? ExportVerdict.TooLong
                : DocService.RunRules(body, rules).Count > 0 ? ExportVerdict.Risk
                : st.Name.Trim() != name ? ExportVerdict.NameMismatch
                : ExportVerdict.Ok;
            // The body is written for every verdict except NoStudent and Empty, including TooLong,
            // Risk and NameMismatch.
            if (fill && body is not null) ws.Cell(r, textCol).Value = body;
            list.Add(new NeisRowVerdict(r, grade, refText, name, v));
        }
        return list;
    }

    private static string Cell(IXLWorksheet ws, int row, int col) => col == 0 ? "" : Text(ws.Cell(row, col));
    private static string Text(IXLCell c) => c.GetFormattedString().Trim();
}
