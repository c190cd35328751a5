/*
 * Checks the reference data that UnivDataService installs, and its searches over that data.
 * Installed returns an open context that the caller must dispose. The tests cover install only
 * into empty tables, result search, suggestions, related terms, matching a career hope with a
 * verdict, and empty answers for unknown or blank terms.
 */
using Lime.Core.Data;
using Lime.Core.Services;

namespace Lime.Tests;

public class UnivTests
{
    private static LimeDbContext Installed(TestVault v)
    {
        var db = v.Open();
        UnivDataService.InstallReferenceData(db);
        return db;
    }

    [Fact]
    public async Task Install_fills_only_empty_tables_and_search_finds_physio_units_with_cut_and_ratio()
    {
        using var v = new TestVault();
        using (var db = Installed(v))
        {
            // With majors removed, the next install must fill that table again. The install after
            // that must leave the result count unchanged.
            db.UnivMajors.RemoveRange(db.UnivMajors);
            db.SaveChanges();
        }
        int results;
        using (var db = Installed(v))
        {
            results = db.UnivResults.Count();
            Assert.True(db.UnivMajors.Any() && db.MajorGuides.Any());
        }
        using (var db = Installed(v)) Assert.Equal(results, db.UnivResults.Count());

        using var d = v.Open();
        var us = new UnivDataService(d);
        var rows = await us.SearchResultsAsync("물리치료");
        Assert.True(rows.Count >= 4);
        Assert.All(rows, r => Assert.Contains("물리치료", r.Unit));
        // Results are ordered by university name using ordinal comparison.
        Assert.Equal(rows.OrderBy(r => r.Univ, StringComparer.Ordinal).Select(r => r.Univ), rows.Select(r => r.Univ));
        // At least one row must have a 70% cut strictly between 1 and 9 with a positive ratio.
        // Another must have only a 50% value.
        Assert.Contains(rows, r => r.G70 is > 1 and < 9 && r.Ratio > 0 && r.Track == "학생부교과");
        Assert.Contains(rows, r => r.G70 is null && r.G50 is not null);
        // A university name finds all its units; reference links exist only for shipped universities.
        Assert.Contains(await us.SearchResultsAsync("한빛대학교"), r => r.Unit == "간호학과");
        // Reference links exist for one shipped university, and an unknown name gets none.
        Assert.Equal(["2026 모집요강", "2025 입결"], UnivDataService.RefsFor("한빛대학교").Select(x => x.Label));
        Assert.Empty(UnivDataService.RefsFor("없는대학교"));

        var majors = await us.SearchMajorsAsync("간호");
        Assert.NotEmpty(majors);
        Assert.All(majors, m => Assert.Contains("간호", m.Major));
        var guides = await new StudentService(d).SearchGuidesAsync("생명과학", 3);
        Assert.Equal(3, guides.Count);
        Assert.All(guides, g => Assert.Contains("생명과학", g.Core + g.Rec));
    }

    [Fact]
    public async Task Suggestions_put_prefix_matches_first_and_related_terms_share_words_or_field()
    {
        using var v = new TestVault();
        using var db = Installed(v);
        var us = new UnivDataService(db);

        // A prefix match comes first. A single common syllable returns at most 10 entries, with no
        // duplicates.
        Assert.Equal("물리치료학과", (await us.SuggestAsync("물리", "results"))[0]);
        Assert.StartsWith("한빛", (await us.SuggestAsync("한빛", "results"))[0]);
        var many = await us.SuggestAsync("학", "results");
        Assert.Equal(10, many.Count);
        Assert.Equal(many.Distinct(), many);

        var rel = await us.RelatedAsync("물리치료", withMajor: true);
        Assert.Contains("작업치료학과", rel);
        Assert.Contains("방사선학과", rel);
        // Related terms exclude anything that contains the query itself.
        Assert.DoesNotContain(rel, r => r.Contains("물리치료"));
        Assert.True(rel.Count <= 10);
        Assert.Contains("국어교육과", await us.RelatedAsync("교육학", withMajor: false));
    }

    [Fact]
    public async Task Hope_match_shortens_the_query_and_gives_the_three_verdicts_or_none_without_average()
    {
        using var v = new TestVault();
        using var db = Installed(v);
        var us = new UnivDataService(db);
        async Task<string> Verdict(double? my, string univ, string track)
        {
            var (kw, rows) = await us.MatchForHopeAsync("물리치료사", my);
            // The hope "물리치료사" is searched as the keyword "물리치료".
            Assert.Equal("물리치료", kw);
            return rows.Single(r => r.Univ == univ && r.Track == track).Verdict;
        }

        // 한빛 교과 cut 2.31, 가람 교과 2.58, 한빛 종합 2.86
        Assert.Equal("근접", await Verdict(2.61, "한빛대학교", "학생부교과"));
        Assert.Equal("도전", await Verdict(2.62, "한빛대학교", "학생부교과"));
        Assert.Equal("지원권", await Verdict(2.58, "가람대학교 대전", "학생부교과"));
        Assert.Equal("지원권", await Verdict(2.61, "한빛대학교", "학생부종합"));

        var (_, none) = await us.MatchForHopeAsync("물리치료", null);
        // Without an average, every verdict is empty but the rows are still returned.
        Assert.All(none, r => Assert.Equal("", r.Verdict));
        var row = none.Single(r => r.Univ == "한빛대학교" && r.Track == "학생부교과");
        // Expected strings are formatted with the current culture, so the test holds in any
        // locale. The cut and average use two decimals and the ratio up to two.
        Assert.Equal((2.31.ToString("0.00"), 8.2.ToString("0.##"), 2.05.ToString("0.00")), (row.Cut, row.Ratio, row.Avg));
        // A G50-only row shows G50 as the cut and "-" for the missing average.
        var g50 = none.Single(r => r.Univ == "가람대학교 대전" && r.Track == "학생부종합");
        Assert.Equal((2.9.ToString("0.00"), "-"), (g50.Cut, g50.Avg));
        Assert.Equal("간호", (await us.MatchForHopeAsync("간호사", 3)).Keyword);
    }

    [Fact]
    public async Task Unknown_or_empty_terms_return_empty_results()
    {
        using var v = new TestVault();
        using var db = Installed(v);
        var us = new UnivDataService(db);
        // A whitespace-only term must behave like an unknown one in every search.
        foreach (var kw in new[] { "우주항공정비", "  " })
        {
            Assert.Empty(await us.SearchResultsAsync(kw));
            Assert.Empty(await us.SuggestAsync(kw, "results"));
            Assert.Empty(await us.RelatedAsync(kw, withMajor: true));
            Assert.Empty(await us.SearchMajorsAsync(kw));
            Assert.Empty((await us.MatchForHopeAsync(kw, 2.5)).Rows);
            Assert.Empty(await new StudentService(db).SearchGuidesAsync(kw, 8));
        }
    }
}
