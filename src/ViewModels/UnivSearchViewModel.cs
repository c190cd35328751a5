/*
 * Drives a university search screen with autocomplete and a results view. Each edit to Query
 * restarts a 200 ms delay, after which suggestions are fetched on a background thread from a newly
 * opened database. Searching or picking a suggestion cancels any pending suggestion, then runs the
 * results, related-terms and majors queries in one background task. The bound collections and
 * flags are refilled afterwards, and the shared debounce token and suppressSuggest flag coordinate
 * the two paths.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lime.Core.Models;
using Lime.Core.Services;

namespace Lime.App.ViewModels;

public record UnivRow(string Univ, string Unit, string Track, string Ratio, string Avg, string Cut);
public record RefLinkVM(string Label, string Url);
public record MajorRowVM(string University, string Sido, string Major, string Field, string Jobs, string Quota);

/// <summary>대학정보검색. 자동완성(200ms 디바운스).</summary>
public partial class UnivSearchViewModel : ViewModelBase
{
    /// <summary>
    /// Token of the latest pending suggestion round; each keystroke cancels it and replaces it, so
    /// only the newest delay survives.
    /// </summary>
    private CancellationTokenSource? debounce;
    /// <summary>
    /// One-shot flag set by PickAsync so the Query change it causes skips one suggestion round; it
    /// is cleared on first use.
    /// </summary>
    private bool suppressSuggest;

    [ObservableProperty] private string query = "";
    [ObservableProperty] private bool suggestOpen;
    [ObservableProperty] private string summary = "";
    [ObservableProperty] private bool hasResults;
    [ObservableProperty] private bool hasRefs;
    [ObservableProperty] private bool hasMajors;

    public ObservableCollection<string> Suggestions { get; } = new();
    public ObservableCollection<string> Related { get; } = new();
    public ObservableCollection<UnivRow> Results { get; } = new();
    public ObservableCollection<RefLinkVM> RefLinks { get; } = new();
    public ObservableCollection<MajorRowVM> Majors { get; } = new();

    [RelayCommand]
    private static void OpenRef(RefLinkVM r)
    {
        // Shell execution hands the URL to the system's default handler; any failure is swallowed.
        try { Process.Start(new ProcessStartInfo(r.Url) { UseShellExecute = true }); }
        catch { /* 브라우저 없는 환경 */ }
    }

    partial void OnQueryChanged(string value)
    {
        if (suppressSuggest) { suppressSuggest = false; return; }
        debounce?.Cancel();
        var cts = debounce = new CancellationTokenSource();
        _ = SuggestLaterAsync(value, cts.Token);
    }

    private async Task SuggestLaterAsync(string kw, CancellationToken ct)
    {
        // A cancelled delay means a newer keystroke or a search took over, so this round ends
        // quietly.
        try { await Task.Delay(200, ct); } catch (TaskCanceledException) { return; }
        if (string.IsNullOrWhiteSpace(kw)) { Suggestions.Clear(); SuggestOpen = false; return; }

        var found = await Task.Run(async () =>
        {
            using var db = Program.OpenDb();
            return await new UnivDataService(db).SuggestAsync(kw, "results");
        }, ct);
        // A superseded request drops its results so a slow query can't overwrite newer
        // suggestions.
        if (ct.IsCancellationRequested) return;

        Suggestions.Clear();
        foreach (var s in found) Suggestions.Add(s);
        SuggestOpen = Suggestions.Count > 0;
    }

    [RelayCommand]
    private async Task SearchAsync() => await RunAsync(Query);

    /// <summary>드롭다운에서 항목 클릭/Enter: 즉시 검색.</summary>
    [RelayCommand]
    private async Task PickAsync(string? term)
    {
        // Set only when the value actually changes, because assigning an equal Query raises no
        // change callback and the flag would linger.
        suppressSuggest = Query != term;
        Query = term!;
        SuggestOpen = false;
        await RunAsync(term!);
    }

    private async Task RunAsync(string kw)
    {
        kw = kw.Trim();
        // Blank input leaves the previous results untouched.
        if (kw.Length == 0) return;
        // Cancelling here keeps a pending suggestion from reopening the dropdown after the search.
        debounce?.Cancel();
        SuggestOpen = false;

        var (results, related, majors) = await Task.Run(async () =>
        {
            using var db = Program.OpenDb();
            var us = new UnivDataService(db);
            var v = await us.SearchResultsAsync(kw);
            var rl = await us.RelatedAsync(kw, withMajor: true);
            var ms = await us.SearchMajorsAsync(kw);
            return (v, rl, ms);
        });

        Results.Clear();
        foreach (var r in results)
        {
            string? g70 = r.G70.HasValue ? (r.G70.Value).ToString("0.00") : null;
            // The Cut column prefers G70 and falls back to G50 only when G70 is absent: G70 null
            // and G50 3.456 gives "3.46", and both null gives "-".
            string? g50 = (g70 is null && r.G50.HasValue) ? (r.G50.Value).ToString("0.00") : null;
            // Campus is appended unless it is null or "서울", so "A" with campus "B" shows "A B".
            Results.Add(new UnivRow(
                r.Univ + (r.Campus is not (null or "서울") ? " " + r.Campus : ""),
                r.Unit,
                r.Track ?? "",
                r.Ratio.HasValue ? r.Ratio.Value.ToString("0.##") : "-",
                r.GAvg.HasValue ? r.GAvg.Value.ToString("0.00") : "-",
                g70 ?? g50 ?? "-"));
        }

        Related.Clear();
        foreach (var r in related) Related.Add(r);

        // 결과 대학별 모집요강 참조 링크
        RefLinks.Clear();
        // Links cover at most 8 distinct universities in result order, and each may add several
        // entries.
        foreach (var u in results.Select(r => r.Univ).Distinct().Take(8))
        foreach (var (label, key) in UnivDataService.RefsFor(u))
            RefLinks.Add(new RefLinkVM(u + " " + label,
                "https://portal.example/api/public/ref/" + Uri.EscapeDataString(key)));
        HasRefs = RefLinks.Count > 0;

        Majors.Clear();
        foreach (var m in majors)
            Majors.Add(new MajorRowVM(m.University, m.Sido, m.Major, m.Field,
                m.Jobs.Length > 60 ? m.Jobs[..60] + "…" : m.Jobs,
                m.Quota > 0 ? m.Quota.ToString() : "-"));
        HasMajors = Majors.Count > 0;

        // Set even for zero hits, so the "0건" summary still shows.
        HasResults = true;
        // A count equal to MaxResults is taken to mean the list was capped.
        Summary = $"'{kw}' {results.Count}건" + (results.Count == UnivDataService.MaxResults ? " (상위 120건)" : "");
    }
}
