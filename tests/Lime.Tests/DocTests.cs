/*
 * Tests for document bundles, the rule checker, encrypted bundle exchange and filling a NEIS Excel
 * form, each run against a temporary TestVault database. A test seeds students with AddStudents,
 * calls the services synchronously through GetAwaiter().GetResult(), and then opens a fresh
 * context on the same vault to check what was actually persisted. The exchange test uses two
 * vaults so an export from one is imported into a database that holds different students.
 */
using ClosedXML.Excel;
using Lime.Core.Data;
using Lime.Core.Models;
using Lime.Core.Services;

namespace Lime.Tests;

#pragma warning disable xUnit1031 // the app blocks on these calls, so the tests call them the same way

public class DocTests
{
    /// <summary>
    /// Splits each five-digit sid into its parts, so 10301 gives Grade 1, ClassNo 3 and Num 1.
    /// SaveChanges runs once, after every student has been added.
    /// </summary>
    private static void AddStudents(LimeDbContext db, params (int Sid, string Name)[] list)
    {
        foreach (var (sid, name) in list)
            db.Students.Add(new Student { Sid = sid, Grade = sid / 10000, ClassNo = sid / 100 % 100, Num = sid % 100, Name = name });
        db.SaveChanges();
    }

    /// <summary>
    /// Passed wherever a saved document carries no extra fields.
    /// </summary>
    private static readonly Dictionary<string, string> NoFields = [];

    [Fact]
    public void NBytes_counts_hangul_3_ascii_1_and_a_line_break_2()
    {
        // Traced: 가 is 3, a is 1, \r\n is 2, 나 is 3, the lone \n is also 2 and the space is 1, for
        // a total of 12. A line break therefore counts 2 bytes whether or not it has a \r.
        Assert.Equal(3 + 1 + 2 + 3 + 2 + 1, DocService.NBytes("가a\r\n나\n "));
        Assert.Equal(0, DocService.NBytes(""));
    }

    [Fact]
    public void Default_rules_install_once_and_find_each_kind()
    {
        using var v = new TestVault();
        using var db = v.Open();
        DocService.InstallDefaultRules(db);
        var count = db.CheckRules.Count();
        // A second install must not add duplicates, so the rule count stays the same as after the
        // first.
        DocService.InstallDefaultRules(db);
        Assert.Equal(count, db.CheckRules.Count());

        var rules = new DocService(db).GetRulesAsync().GetAwaiter().GetResult();
        Assert.Equal(["둥근따옴표"], DocService.RunRules("“탐구”를 했다.", rules).Select(h => h.Name));
        Assert.Equal(["이중 공백"], DocService.RunRules("탐구를  했다.", rules).Select(h => h.Name));
        Assert.Equal(["플랫폼명"], DocService.RunRules("유튜브 영상을 보고 인스타그램에 올림.", rules).Select(h => h.Name));
        // The curly single quotes, the double space and the platform name each give a hit with a
        // non-empty Why, which makes three.
        Assert.Equal(3, DocService.RunRules("‘a’  틱톡", rules).Count(h => h.Why != ""));
        // Straight quotes and generic wording in place of a platform name trigger no rule.
        Assert.Empty(DocService.RunRules("\"탐구\"를 했다. 동영상 공유 플랫폼을 활용함.", rules));
    }

    [Fact]
    public void Bundles_and_texts_save_count_and_delete_only_when_empty()
    {
        using var v = new TestVault();
        using (var db = v.Open()) AddStudents(db, (10301, "김하나"), (10302, "이두리"), (20301, "박세나"), (10401, "최네오"));
        int id;
        using (var db = v.Open())
        {
            var docs = new DocService(db);
            // The name is stored trimmed. A second bundle with the same trimmed name throws, even
            // though its limit and kind differ.
            id = docs.AddBundleAsync(" 진로독서 ", 1500, "창체-자율").GetAwaiter().GetResult();
            Assert.Throws<InvalidOperationException>(() => docs.AddBundleAsync("진로독서", 750, "기타").GetAwaiter().GetResult());
            docs.SaveDocAsync(10301, id, "책을 읽고 탐구함.", new() { ["도서"] = "코스모스" }).GetAwaiter().GetResult();
            // A body of only whitespace is saved with Status "" rather than "완료", as checked
            // below.
            docs.SaveDocAsync(20301, id, "  ", NoFields).GetAwaiter().GetResult();
            // Titles are trimmed and the blank one is dropped, which leaves ["도서", "저자"].
            docs.RenameFieldTitlesAsync(id, [" 도서 ", "", "저자"]).GetAwaiter().GetResult();
        }
        using (var db = v.Open())
        {
            var docs = new DocService(db);
            var b = Assert.Single(docs.GetBundlesAsync().GetAwaiter().GetResult());
            Assert.Equal(("진로독서", 1500, "창체-자율"), (b.Name, b.ByteLimit, b.Kind));
            Assert.Equal(["도서", "저자"], b.FieldTitles);
            var doc = docs.GetDocAsync(10301, id).GetAwaiter().GetResult()!;
            Assert.Equal(("책을 읽고 탐구함.", "코스모스"), (doc.Body, doc.Fields["도서"]));
            // 10302 never saved a document, so the lookup returns null rather than an empty one.
            Assert.Null(docs.GetDocAsync(10302, id).GetAwaiter().GetResult());
            Assert.Equal("완료", db.Documents.Single(d => d.Student.Sid == 10301).Status);
            Assert.Equal("", db.Documents.Single(d => d.Student.Sid == 20301).Status);

            var rows = docs.StudentStatusAsync(id).GetAwaiter().GetResult();
            // Every seeded student appears in sid order, including students with no document and
            // students in another grade or class.
            Assert.Equal([10301, 10302, 10401, 20301], rows.Select(r => r.Sid));
            // The label is built from Num and the name; the byte count is that of the saved body.
            Assert.Equal(new StatusRow(10301, "1번 김하나", true, DocService.NBytes("책을 읽고 탐구함.")), rows[0]);
            Assert.False(rows[3].Done);
            // The expected total of 3 matches the three seeded students with ClassNo 3 (10301,
            // 10302 and 20301), counted across grades; only 10301 is done.
            Assert.Equal((1, 3), docs.ProgressAsync(id, 3).GetAwaiter().GetResult());

            // Deletion is refused while 10301 still has a non-empty body. After that body is
            // cleared it succeeds, and the documents are removed along with the bundle.
            Assert.False(docs.DeleteBundleAsync(id).GetAwaiter().GetResult());
            docs.SaveDocAsync(10301, id, "", NoFields).GetAwaiter().GetResult();
            Assert.True(docs.DeleteBundleAsync(id).GetAwaiter().GetResult());
        }
        using (var db = v.Open())
        {
            Assert.Empty(db.Bundles);
            Assert.Empty(db.Documents);
        }
    }

    [Fact]
    public void Exchange_round_trip_into_a_fresh_vault_and_bad_password_or_file_refused()
    {
        using var a = new TestVault();
        using var b = new TestVault();
        var path = Path.Combine(a.Dir, "진로독서.limedoc");
        using (var db = a.Open())
        {
            AddStudents(db, (10301, "김하나"), (10302, "이두리"), (10303, "박세나"), (10304, "최네오"));
            var docs = new DocService(db);
            var id = docs.AddBundleAsync("진로독서", 750, "창체-자율").GetAwaiter().GetResult();
            docs.RenameFieldTitlesAsync(id, ["도서"]).GetAwaiter().GetResult();
            foreach (var sid in new[] { 10301, 10302, 10303 })
                docs.SaveDocAsync(sid, id, $"본문 {sid}", new() { ["도서"] = $"책 {sid}" }).GetAwaiter().GetResult();
            // 10304 gets an empty body, so the export count below is 3, not 4.
            docs.SaveDocAsync(10304, id, "", NoFields).GetAwaiter().GetResult();
            var r = DocExchangeService.ExportAsync(db, id, path, "secret1").GetAwaiter().GetResult();
            Assert.Equal(new BundleExportResult("진로독서", 3), r);
        }
        // The body text must not appear as plain UTF-8 in the exported file.
        Assert.DoesNotContain("본문", System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(path)));

        using (var db = b.Open())
        {
            AddStudents(db, (10301, "김하나"), (10302, "이두리아"));
            Assert.Equal("암호가 맞지 않거나 파일이 손상됐습니다", Assert.Throws<InvalidOperationException>(
                () => DocExchangeService.ImportAsync(db, path, "secret2").GetAwaiter().GetResult()).Message);
            var bytes = File.ReadAllBytes(path);
            // Flipping the lowest bit of the last byte must make import fail even with the right
            // password.
            bytes[^1] ^= 1;
            var bad = Path.Combine(b.Dir, "bad.limedoc");
            File.WriteAllBytes(bad, bytes);
            Assert.Throws<InvalidOperationException>(() => DocExchangeService.ImportAsync(db, bad, "secret1").GetAwaiter().GetResult());
            File.WriteAllText(bad, "아무 파일");
            Assert.Throws<InvalidOperationException>(() => DocExchangeService.ImportAsync(db, bad, "secret1").GetAwaiter().GetResult());
            // None of the failed imports leaves a partial bundle behind.
            Assert.Empty(db.Bundles);

            var r = DocExchangeService.ImportAsync(db, path, "secret1").GetAwaiter().GetResult();
            // Against vault b, 10301 matches by number and name, 10302 has a different name and
            // 10303 does not exist, which fits the three counts of 1.
            Assert.Equal(new ExchangeResult("진로독서", 1, 1, 1), r);
        }
        using (var db = b.Open())
        {
            var docs = new DocService(db);
            var bi = Assert.Single(docs.GetBundlesAsync().GetAwaiter().GetResult());
            Assert.Equal((750, "창체-자율", "도서"), (bi.ByteLimit, bi.Kind, bi.FieldTitles.Single()));
            var doc = docs.GetDocAsync(10301, bi.Id).GetAwaiter().GetResult()!;
            Assert.Equal(("본문 10301", "책 10301"), (doc.Body, doc.Fields["도서"]));
            // 10302's text is not imported, because the stored name differs from the exported one.
            Assert.Null(docs.GetDocAsync(10302, bi.Id).GetAwaiter().GetResult());
            Assert.Equal((1, 2), docs.ProgressAsync(bi.Id, 3).GetAwaiter().GetResult());
        }
    }

    [Fact]
    public void Neis_form_preview_gives_each_verdict_and_fill_writes_the_texts()
    {
        using var v = new TestVault();
        var form = Path.Combine(v.Dir, "form.xlsx");
        var outPath = Path.Combine(v.Dir, "form(작성완료).xlsx");
        // "3/9" has no matching student, and "3/5" names 정다섯 while the vault stores 정다섯둘. Together
        // these give the NoStudent and NameMismatch rows.
        var rows = new (int Grade, string Ref, string Name)[]
        { (1, "3/1", "김하나"), (1, "3/2", "이두리"), (1, "3/3", "박세나"), (1, "3/4", "최네오"), (1, "3/9", "없는이"), (1, "3/5", "정다섯") };
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("세특");
            ws.Cell(1, 1).Value = "2025학년도 세부능력 및 특기사항";
            ws.Cell(3, 1).Value = "학년"; ws.Cell(3, 2).Value = "반/번호"; ws.Cell(3, 3).Value = "성명";
            ws.Cell(3, 4).Value = "세부능력 및 특기사항"; ws.Cell(3, 5).Value = "비고";
            for (int i = 0; i < rows.Length; i++)
            {
                ws.Cell(4 + i, 1).Value = rows[i].Grade; ws.Cell(4 + i, 2).Value = rows[i].Ref; ws.Cell(4 + i, 3).Value = rows[i].Name;
            }
            // Row 10 is left blank, so reading stops there and this row is never matched or
            // filled.
            ws.Cell(11, 2).Value = "3/1"; ws.Cell(11, 3).Value = "김하나";   // after the blank row: not read
            wb.SaveAs(form);
        }
        int id;
        using (var db = v.Open())
        {
            DocService.InstallDefaultRules(db);
            AddStudents(db, (10301, "김하나"), (10302, "이두리"), (10303, "박세나"), (10304, "최네오"), (10305, "정다섯둘"));
            var docs = new DocService(db);
            // The limit is 100 bytes, so 40 copies of 가 (120 bytes) is TooLong. The 유튜브 body hits
            // the platform rule and becomes Risk.
            id = docs.AddBundleAsync("수학", 100, "세특(과목)").GetAwaiter().GetResult();
            docs.SaveDocAsync(10301, id, "함수를 탐구함.", NoFields).GetAwaiter().GetResult();
            docs.SaveDocAsync(10303, id, new string('가', 40), NoFields).GetAwaiter().GetResult();
            docs.SaveDocAsync(10304, id, "유튜브 강의를 들음.", NoFields).GetAwaiter().GetResult();
            docs.SaveDocAsync(10305, id, "통계를 정리함.", NoFields).GetAwaiter().GetResult();
        }
        ExportVerdict[] expected = [ExportVerdict.Ok, ExportVerdict.Empty, ExportVerdict.TooLong, ExportVerdict.Risk, ExportVerdict.NoStudent, ExportVerdict.NameMismatch];
        using (var db = v.Open())
        {
            var preview = new NeisFormService(db).PreviewAsync(form, id).GetAwaiter().GetResult();
            Assert.Equal(expected, preview.Select(p => p.Verdict));
            Assert.Equal(new NeisRowVerdict(4, 1, "3/1", "김하나", ExportVerdict.Ok), preview[0]);
            var filled = new NeisFormService(db).FillAsync(form, id, outPath).GetAwaiter().GetResult();
            Assert.Equal(expected, filled.Select(p => p.Verdict));
        }
        using var result = new XLWorkbook(outPath);
        var text = result.Worksheet(1).Column(4);
        // Column 4 receives text for the Ok, TooLong, Risk and NameMismatch rows. The Empty and
        // NoStudent rows stay blank.
        Assert.Equal(["함수를 탐구함.", "", new string('가', 40), "유튜브 강의를 들음.", "", "통계를 정리함."],
            Enumerable.Range(4, 6).Select(r => text.Cell(r).GetString()));
        Assert.Equal("", result.Worksheet(1).Cell(11, 4).GetString());
        // Filling writes to outPath and leaves the source form untouched.
        Assert.Equal("", new XLWorkbook(form).Worksheet(1).Cell(4, 4).GetString());
    }
}
