using System.Text.Json;
using Lime.Core.Data;
using Lime.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Lime.Core.Services;

/// <summary>대학 입결·학과 정보 검색. 자료는 함께 배포되는 univ.json(가상의 예시 대학)에서 채운다.</summary>
public class UnivDataService(LimeDbContext db)
{
    public const int MaxResults = 120;
    // Endings of a career hope that are not part of a unit name ("물리치료사" → "물리치료").
    private static readonly string[] Endings = ["전문가", "학과", "학부", "전공", "교사", "사", "과"];

    private record UnivFile(string About, List<UnivResult> Results, List<UnivMajor> Majors, List<MajorGuide> Guides);

    private static UnivFile Load()
    {
        using var s = typeof(UnivDataService).Assembly.GetManifestResourceStream("univ.json")!;
        return JsonSerializer.Deserialize<UnivFile>(s, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
    }

    private static readonly Lazy<HashSet<string>> Shipped = new(() => Load().Results.Select(r => r.Univ).ToHashSet());

    /// <summary>입결·학과·과목 안내 표 가운데 비어 있는 표만 배포 자료로 채운다.</summary>
    public static void InstallReferenceData(LimeDbContext db)
    {
        var f = Load();
        if (!db.UnivResults.Any()) db.UnivResults.AddRange(f.Results);
        if (!db.UnivMajors.Any()) db.UnivMajors.AddRange(f.Majors);
        if (!db.MajorGuides.Any()) db.MajorGuides.AddRange(f.Guides);
        db.SaveChanges();
    }

    /// <summary>대학별 모집요강·입결 참조 (이름표, 키). 배포 자료에 없는 대학은 빈 목록.</summary>
    public static IEnumerable<(string Label, string Key)> RefsFor(string university) =>
        Shipped.Value.Contains(university)
            ? [("2026 모집요강", university + "-2026-guide"), ("2025 입결", university + "-2025-result")]
            : [];

    private static string Norm(string keyword) => keyword.Trim().ToLowerInvariant();

    private IQueryable<UnivResult> Results(string k, bool unitOnly) => db.UnivResults.AsNoTracking()
        .Where(r => r.Unit.ToLower().Contains(k) || (!unitOnly && r.Univ.ToLower().Contains(k)))
        .OrderBy(r => r.Univ).ThenBy(r => r.Campus).ThenBy(r => r.Unit).ThenBy(r => r.Track)
        .Take(MaxResults);

    /// <summary>자동완성: 검색어가 들어간 대학·모집단위 이름, 앞부분이 같은 것부터 10개까지.
    /// source "majors"는 학과 정보 표, 그 밖에는 입결 표.</summary>
    public async Task<List<string>> SuggestAsync(string keyword, string source)
    {
        string k = Norm(keyword);
        if (k.Length == 0) return [];
        var (a, b) = source == "majors"
            ? (db.UnivMajors.Select(m => m.University), db.UnivMajors.Select(m => m.Major))
            : (db.UnivResults.Select(r => r.Univ), db.UnivResults.Select(r => r.Unit));
        var names = await a.Where(n => n.ToLower().Contains(k)).Distinct().ToListAsync().ConfigureAwait(false);
        names.AddRange(await b.Where(n => n.ToLower().Contains(k)).Distinct().ToListAsync().ConfigureAwait(false));
        return names.Distinct().OrderBy(n => !n.StartsWith(k, StringComparison.OrdinalIgnoreCase))
            .ThenBy(n => n.Length).ThenBy(n => n, StringComparer.Ordinal).Take(10).ToList();
    }

    /// <summary>대학 또는 모집단위 이름으로 찾은 입결, 대학·모집단위 순으로 최대 120건.</summary>
    public async Task<List<UnivResultRow>> SearchResultsAsync(string keyword)
    {
        string k = Norm(keyword);
        if (k.Length == 0) return [];
        return await Results(k, false)
            .Select(r => new UnivResultRow(r.Univ, r.Campus, r.Unit, r.Track, r.Ratio, r.GAvg, r.G70, r.G50))
            .ToListAsync().ConfigureAwait(false);
    }

    /// <summary>연관 검색어: 검색어가 들어간 학과와 낱말(두 글자)이나 계열이 겹치는 다른 학과, 10개까지.
    /// withMajor면 학과 정보 표의 학과 이름도 후보로 쓴다.</summary>
    public async Task<List<string>> RelatedAsync(string keyword, bool withMajor)
    {
        string k = Norm(keyword);
        if (k.Length == 0) return [];
        var names = await db.UnivResults.Select(r => r.Unit).Distinct().ToListAsync().ConfigureAwait(false);
        var majors = await db.UnivMajors.Select(m => new { m.Major, m.Field }).ToListAsync().ConfigureAwait(false);
        if (withMajor) names = names.Union(majors.Select(m => m.Major)).ToList();

        bool Has(string n) => n.ToLowerInvariant().Contains(k);
        var words = names.Where(Has).SelectMany(Bigrams).ToHashSet();
        var fields = majors.Where(m => Has(m.Major) || m.Field == keyword.Trim()).Select(m => m.Field).ToHashSet();
        return names.Where(n => !Has(n))
            .Select(n => (n, word: Bigrams(n).Any(words.Contains), field: majors.Any(m => m.Major == n && fields.Contains(m.Field))))
            .Where(x => x.word || x.field)
            .OrderByDescending(x => x.word).ThenBy(x => x.n, StringComparer.Ordinal)
            .Select(x => x.n).Take(10).ToList();
    }

    // Two-letter pieces of a name without its trailing "과" (물리치료학과 → 물리, 리치, 치료, 료학).
    private static IEnumerable<string> Bigrams(string name)
    {
        string s = name.EndsWith('과') ? name[..^1] : name;
        for (int i = 0; i + 2 <= s.Length; i++) yield return s.Substring(i, 2);
    }

    /// <summary>대학·학과·계열로 찾은 학과 정보.</summary>
    public async Task<List<MajorRow>> SearchMajorsAsync(string keyword)
    {
        string k = Norm(keyword);
        if (k.Length == 0) return [];
        return await db.UnivMajors.AsNoTracking()
            .Where(m => m.University.ToLower().Contains(k) || m.Major.ToLower().Contains(k) || m.Field.ToLower().Contains(k))
            .OrderBy(m => m.University).ThenBy(m => m.Major)
            .Select(m => new MajorRow(m.University, m.Sido, m.Major, m.Field, m.Jobs, m.Quota))
            .ToListAsync().ConfigureAwait(false);
    }

    /// <summary>진로희망(또는 입력한 학과)에 맞는 입결과 내 내신 기준 판정. 그대로 없으면 어미를 떼고
    /// 뒤에서부터 두 글자까지 줄여 찾고, 실제로 찾은 검색어를 함께 돌려준다.</summary>
    public async Task<(string Keyword, List<HopeMatch> Rows)> MatchForHopeAsync(string query, double? myAverage)
    {
        string q = query.Trim();
        foreach (var kw in Candidates(q))
        {
            var rows = await Results(kw.ToLowerInvariant(), true).ToListAsync().ConfigureAwait(false);
            if (rows.Count == 0) continue;
            return (kw, rows.Select(r =>
            {
                double? cut = r.G70 ?? r.G50;
                return new HopeMatch(r.Univ + (r.Campus is not (null or "서울") ? " " + r.Campus : ""), r.Unit, r.Track ?? "",
                    Format(r.Ratio, "0.##"), Format(r.GAvg, "0.00"), Format(cut, "0.00"), Verdict(myAverage, cut));
            }).ToList());
        }
        return (q, []);
    }

    private static IEnumerable<string> Candidates(string q)
    {
        if (q.Length == 0) yield break;
        yield return q;
        string s = q;
        foreach (var e in Endings)
            if (s.EndsWith(e) && s.Length - e.Length >= 2) s = s[..^e.Length];
        if (s != q) yield return s;
        while (s.Length > 2) yield return s = s[..^1];
    }

    private static string Format(double? v, string format) => v?.ToString(format) ?? "-";

    // Lower grade is better: inside the cut → 지원권, within 0.3 → 근접, beyond → 도전.
    private static string Verdict(double? my, double? cut) => (my, cut) switch
    {
        (null, _) or (_, null) => "",
        var (m, c) when m <= c => "지원권",
        var (m, c) when m - c <= 0.3 + 1e-9 => "근접",
        _ => "도전",
    };
}
