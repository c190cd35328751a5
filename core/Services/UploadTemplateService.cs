using System.Globalization;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace Lime.Core.Services;

/// <summary>업로드 양식의 시트 하나 — 머리글, 그리고 알아보는 데 꼭 있어야 할 머리글('|'는 그중 하나면 된다; 학번은 늘 필요).</summary>
internal sealed record SheetKind(string Name, string[] Headers, string[] Keys);

/// <summary>"lime 업로드 양식" — 가져오기(ImportService)와 내려받기(DataExportService)가 같은 시트·머리글을 쓴다.</summary>
public static class UploadTemplateService
{
    internal static readonly SheetKind[] Kinds =
    [
        new("학생", ["학번", "이름", "학적", "중학교 내신", "동아리"], ["이름|학적|중학교 내신|동아리"]),
        new("성적", ["학번", "이름", "시험", "종류", "학기", "과목", "원점수", "등급(5)", "등급(9)", "석차", "백분위"],
            ["과목", "원점수|등급|등급(5)|등급(9)|석차|백분위"]),
        new("활동", ["학번", "이름", "활동", "날짜"], ["활동"]),
        new("상담", ["학번", "이름", "날짜", "내용"], ["날짜", "내용"]),
        new("수강신청", ["학번", "이름", "학년", "학기", "과목"], ["학기", "과목"]),
        new("진로", ["학번", "이름", "시기", "희망", "계열", "상세"], ["시기"]),
        new("생활", ["학번", "이름", "항목", "내용"], ["항목", "내용"]),
    ];

    // Plain header names a NEIS list or a teacher's own sheet uses; the first name is the template's.
    static readonly string[] Synonyms =
    [
        "이름|성명|학생명", "학적|학적상태", "중학교 내신|내신", "시험|시험명|회차", "종류|시험종류", "과목|과목명",
        "원점수|점수", "등급", "활동|활동명", "날짜|일자|상담일|상담일자", "내용|상담내용", "희망|희망진로", "계열|희망계열",
    ];

    static readonly Dictionary<string, string> Canon = SheetIO.Canon(Kinds.SelectMany(k => k.Headers).Concat(Synonyms));

    public static void Save(string outPath)
    {
        using var wb = new XLWorkbook();
        foreach (var k in Kinds) SheetIO.Write(wb, k.Name, k.Headers, []);
        wb.SaveAs(outPath);
    }

    /// <summary>머리글 행(학번이 있는 행)을 찾아 가장 잘 맞는 시트 종류를 고른다 — 못 알아보면 null.</summary>
    internal static (SheetKind Kind, List<SheetRow> Rows)? Recognize(IXLWorksheet ws)
    {
        var h = SheetIO.FindHeader(ws, t => Canon.GetValueOrDefault(t), c => c.ContainsKey("학번"));
        if (h is not var (row, cols)) return null;
        var kind = Kinds.Where(k => k.Keys.All(key => key.Split('|').Any(cols.ContainsKey)))
            .MaxBy(k => k.Headers.Count(cols.ContainsKey));
        return kind == null ? null : (kind, SheetIO.Rows(ws, row, cols));
    }
}

/// <summary>머리글 이름으로 칸을 읽는 데이터 행.</summary>
internal sealed class SheetRow(IXLRow row, Dictionary<string, int> cols)
{
    public int Number => row.RowNumber();
    public string this[string h] => cols.TryGetValue(h, out var c) ? SheetIO.Text(row.Cell(c)) : "";
    public double? Num(string h) => SheetIO.Num(this[h]);
    public int? Int(string h) => (int?)Num(h);

    /// <summary>날짜 칸 — 날짜 값이나 "2025-03-10"·"2025. 3. 10." 같은 글자; 못 읽으면 null.</summary>
    public DateTime? Date(string h)
    {
        if (!cols.TryGetValue(h, out var c)) return null;
        var v = row.Cell(c).Value;
        if (v.IsDateTime) return v.GetDateTime();
        var t = Regex.Replace(this[h], @"\s", "").Replace('.', '-').TrimEnd('-');
        return DateTime.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    }
}

internal static class SheetIO
{
    public static string Norm(string s) => Regex.Replace(s, @"\s", "");

    /// <summary>"대표|별칭|…" 목록 → 공백 뺀 이름 → 대표 이름.</summary>
    public static Dictionary<string, string> Canon(IEnumerable<string> names)
    {
        var d = new Dictionary<string, string>();
        foreach (var n in names)
            foreach (var a in n.Split('|')) d.TryAdd(Norm(a), n.Split('|')[0]);
        return d;
    }

    public static string Text(IXLCell c)
    {
        var v = c.Value;
        return (v.IsNumber ? v.GetNumber().ToString(CultureInfo.InvariantCulture)
            : v.IsDateTime ? v.GetDateTime().ToString("yyyy-MM-dd HH:mm") : v.ToString()).Trim();
    }

    /// <summary>앞머리의 수 — "3/250"은 3, "2등급"은 2.</summary>
    public static double? Num(string s) =>
        Regex.Match(s, @"^-?\d+(\.\d+)?") is { Success: true } m ? double.Parse(m.Value, CultureInfo.InvariantCulture) : null;

    /// <summary>앞쪽 10행에서 ok를 만족하는 첫 머리글 행 — 칸 제목을 canon으로 바꿔 대표 이름 → 열 번호.</summary>
    public static (int Row, Dictionary<string, int> Cols)? FindHeader(IXLWorksheet ws, Func<string, string?> canon,
        Func<Dictionary<string, int>, bool> ok)
    {
        foreach (var row in ws.RowsUsed(XLCellsUsedOptions.Contents).Take(10))
        {
            var cols = new Dictionary<string, int>();
            foreach (var c in row.CellsUsed(XLCellsUsedOptions.Contents))
                if (canon(Norm(Text(c))) is { } name) cols.TryAdd(name, c.Address.ColumnNumber);
            if (ok(cols)) return (row.RowNumber(), cols);
        }
        return null;
    }

    public static List<SheetRow> Rows(IXLWorksheet ws, int header, Dictionary<string, int> cols) =>
        ws.RowsUsed(XLCellsUsedOptions.Contents).Where(r => r.RowNumber() > header).Select(r => new SheetRow(r, cols)).ToList();

    public static IXLWorksheet Write(XLWorkbook wb, string name, IList<string> headers, IEnumerable<object?[]> rows)
    {
        var ws = wb.AddWorksheet(name);
        for (int c = 0; c < headers.Count; c++) ws.Cell(1, c + 1).Value = headers[c];
        ws.Row(1).Style.Font.Bold = true;
        int r = 2;
        foreach (var vals in rows)
        {
            for (int c = 0; c < vals.Length; c++) ws.Cell(r, c + 1).Value = XLCellValue.FromObject(vals[c], CultureInfo.InvariantCulture);
            r++;
        }
        ws.Columns().AdjustToContents();
        return ws;
    }
}
