/*
 * Keeps named bundles, each with a byte limit, a kind and field titles, along with each student's
 * body text per bundle and the check rules that flag expressions in a body. Bundle names are
 * trimmed and kept unique, and a bundle can be deleted only while none of its documents has a
 * non-blank body. Body writes go through Upsert, which marks a document "완료" when its body is not
 * blank and leaves the save to the caller. NBytes and RunRules are static, so other services such
 * as the NEIS form filler use them to measure and check text. Each async method does its work
 * synchronously and returns an already completed task.
 */
using System.Text.Json;
using Lime.Core.Data;
using Lime.Core.Models;
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;

namespace Lime.Core.Services;

/// <summary>세특·생기부 항목과 학생별 본문, 표현 검사.</summary>
public class DocService(LimeDbContext db)
{
    private readonly LimeDbContext _db = db;

    /// <summary>검사 규칙 표가 비어 있으면 기본 규칙(rules.json)을 넣는다 — PrepareDb에서 부른다.</summary>
    public static void InstallDefaultRules(LimeDbContext db)
    {
        // Rules are seeded only into an empty table, so existing rules are left alone; if every
        // rule has been removed, the defaults return on the next call.
        if (db.CheckRules.Any()) return;
        // The null-forgiving operators mean a missing resource or a JSON null ends in an exception
        // here rather than an empty seed.
        using var s = typeof(DocService).Assembly.GetManifestResourceStream("rules.json")!;
        db.CheckRules.AddRange(JsonSerializer.Deserialize<List<CheckRule>>(s)!);
        db.SaveChanges();
    }

    /// <summary>
    /// The first ToList runs the query, so the Select and the FieldTitles copy happen in memory.
    /// </summary>
    public Task<List<BundleInfo>> GetBundlesAsync() => Task.FromResult(_db.Bundles.AsNoTracking().OrderBy(b => b.Id).ToList()
        .Select(b => new BundleInfo(b.Id, b.Name, b.ByteLimit, b.Kind, b.FieldTitles.ToList())).ToList());

    public Task<List<CheckRule>> GetRulesAsync() => Task.FromResult(_db.CheckRules.AsNoTracking().OrderBy(r => r.Id).ToList());

    public Task<int> AddBundleAsync(string name, int byteLimit, string kind)
    {
        name = name.Trim();
        // A selfId of 0 excuses no bundle from the name check.
        RefuseDuplicate(name, 0);
        var b = new Bundle { Name = name, ByteLimit = byteLimit, Kind = kind };
        _db.Bundles.Add(b);
        _db.SaveChanges();
        return Task.FromResult(b.Id);
    }

    public Task UpdateBundleAsync(int bundleId, string name, int byteLimit, string kind)
    {
        name = name.Trim();
        // The name check runs before the lookup, so a clashing name throws even for an unknown id;
        // otherwise an unknown id is ignored.
        RefuseDuplicate(name, bundleId);
        if (_db.Bundles.Find(bundleId) is { } b)
        {
            (b.Name, b.ByteLimit, b.Kind) = (name, byteLimit, kind);
            _db.SaveChanges();
        }
        return Task.CompletedTask;
    }

    private void RefuseDuplicate(string name, int selfId)
    {
        if (_db.Bundles.Any(b => b.Name == name && b.Id != selfId))
            throw new InvalidOperationException("같은 이름의 항목이 이미 있어요");
    }

    /// <summary>본문이 하나라도 작성돼 있으면 지우지 않고 false.</summary>
    public Task<bool> DeleteBundleAsync(int bundleId)
    {
        // Whitespace-only bodies do not block deletion. ExecuteDelete runs at once without
        // SaveChanges, and documents go first so none is left pointing at a removed bundle.
        if (_db.Documents.Any(d => d.BundleId == bundleId && d.Body.Trim() != "")) return Task.FromResult(false);
        _db.Documents.Where(d => d.BundleId == bundleId).ExecuteDelete();
        _db.Bundles.Where(b => b.Id == bundleId).ExecuteDelete();
        return Task.FromResult(true);
    }

    public Task<DocRecord?> GetDocAsync(int sid, int bundleId)
    {
        // The student is matched by Sid through the navigation property, not by the student key.
        var d = _db.Documents.AsNoTracking().FirstOrDefault(d => d.BundleId == bundleId && d.Student.Sid == sid);
        return Task.FromResult(d is null ? null : new DocRecord(d.Body, ReadFields(d.FieldsJson)));
    }

    public Task SaveDocAsync(int sid, int bundleId, string body, Dictionary<string, string> fields)
    {
        // An unknown sid saves nothing and raises no error.
        if (_db.Students.FirstOrDefault(s => s.Sid == sid) is { } st)
        {
            Upsert(st.Id, bundleId, body, fields);
            _db.SaveChanges();
        }
        return Task.CompletedTask;
    }

    /// <summary>학생·항목의 본문을 넣거나 바꾼다(저장은 부르는 쪽) — 가져오기도 같은 길을 쓴다.</summary>
    internal void Upsert(int studentId, int bundleId, string body, Dictionary<string, string> fields)
    {
        var d = _db.Documents.FirstOrDefault(d => d.StudentId == studentId && d.BundleId == bundleId);
        // A new document stays tracked, so the caller's SaveChanges inserts it.
        if (d is null) _db.Documents.Add(d = new Document { StudentId = studentId, BundleId = bundleId });
        d.Body = body;
        d.FieldsJson = JsonSerializer.Serialize(fields);
        // A whitespace-only body clears the status back to "".
        d.Status = body.Trim().Length > 0 ? "완료" : "";
        d.UpdatedAt = DateTime.Now;
    }

    public Task RenameFieldTitlesAsync(int bundleId, List<string> titles)
    {
        if (_db.Bundles.Find(bundleId) is { } b)
        {
            // Blank titles are dropped, so later titles move up: ["a", " ", "b"] becomes ["a",
            // "b"].
            b.FieldTitles = titles.Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
            _db.SaveChanges();
        }
        return Task.CompletedTask;
    }

    /// <summary>모든 학생(학번순)의 이 항목 작성 여부와 바이트 수.</summary>
    public Task<List<StatusRow>> StudentStatusAsync(int bundleId)
    {
        // Keying by StudentId needs at most one document per student in this bundle; ToDictionary
        // throws on a duplicate key.
        var docs = _db.Documents.AsNoTracking().Where(d => d.BundleId == bundleId)
            .Select(d => new { d.StudentId, d.Status, d.Body }).ToDictionary(d => d.StudentId);
        return Task.FromResult(_db.Students.AsNoTracking().OrderBy(s => s.Sid).ToList().Select(s =>
        {
            var d = docs.GetValueOrDefault(s.Id);
            // A student with no document is reported as not done with 0 bytes.
            return new StatusRow(s.Sid, $"{s.Num}번 {s.Name}", d?.Status == "완료", NBytes(d?.Body ?? ""));
        }).ToList());
    }

    /// <summary>반 번호가 같은 학생(모든 학년) 중 작성 완료한 수.</summary>
    public Task<(int done, int total)> ProgressAsync(int bundleId, int classNo) => Task.FromResult((
        _db.Documents.Count(d => d.BundleId == bundleId && d.Status == "완료" && d.Student.ClassNo == classNo),
        _db.Students.Count(s => s.ClassNo == classNo)));

    /// <summary>NEIS 바이트 — 한글(ASCII 밖) 3, ASCII 1, 줄바꿈(\r\n 또는 \n) 2.</summary>
    public static int NBytes(string text)
    {
        // Example: "가\r\nA" counts 3 for 가, skips \r, counts 2 for \n and 1 for A, giving 6.
        int n = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') continue;   // counted with the \n
            // A lone \r also counts 2. Every char from 128 up counts 3, so a surrogate pair counts
            // 6.
            n += c is '\n' or '\r' ? 2 : c < 128 ? 1 : 3;
        }
        return n;
    }

    /// <summary>걸린 규칙마다 하나 — 잘못된 정규식 규칙은 건너뛴다.</summary>
    public static List<RuleHit> RunRules(string text, List<CheckRule> rules) =>
        rules.Where(r => Hits(text, r)).Select(r => new RuleHit(r.Name, r.Why)).ToList();

    private static bool Hits(string text, CheckRule r)
    {
        // An empty pattern is treated as no hit, since Contains("") would match every text.
        if (r.Pattern.Length == 0) return false;
        if (!r.Regex) return text.Contains(r.Pattern, StringComparison.Ordinal);
        // Matching is case-sensitive with default options; an invalid pattern throws
        // ArgumentException, which counts as no hit.
        try { return Regex.IsMatch(text, r.Pattern); }
        catch (ArgumentException) { return false; }
    }

    internal static Dictionary<string, string> ReadFields(string json)
    {
        // A JSON null deserializes to null and malformed JSON throws; both give an empty map.
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? []; }
        catch (JsonException) { return []; }
    }
}
