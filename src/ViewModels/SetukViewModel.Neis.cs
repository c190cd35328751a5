/*
 * Checks an uploaded Neis form against the selected bundle and fills it. RefreshNeisPreview and
 * DownloadNeisResult each open their own database, run a NeisFormService call to completion on the
 * calling thread, and pass the row verdicts to Report. Report rebuilds ExportLines, NeisMissing
 * and the coloured summary from those verdicts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lime.Core.Models;
using Lime.Core.Services;

namespace Lime.App.ViewModels;

public partial class SetukViewModel
{
    /// <summary>올린 나이스 양식의 행마다 판정 — 양식이 없으면 아무것도 하지 않는다.</summary>
    private void RefreshNeisPreview()
    {
        if (_neisTemplatePath is null || SelectedBundle is null) return;
        // HasNeisTemplate is set before the service call, so it stays true even when the preview
        // throws and the catch shows the failure text.
        HasNeisTemplate = true;
        try
        {
            using var db = Program.OpenDb();
            Report(new NeisFormService(db).PreviewAsync(_neisTemplatePath, SelectedBundle.Id).GetAwaiter().GetResult(), null);
        }
        catch (Exception ex) { ExportSummary = "실패: " + ex.Message; ExportSummaryColor = "#d03b3b"; HasExportReport = true; }
    }

    /// <summary>본문을 채운 양식을 outPath로 저장한다.</summary>
    public void DownloadNeisResult(string outPath)
    {
        // Unlike the preview, this method catches nothing, so an exception from FillAsync reaches
        // the caller.
        if (_neisTemplatePath is null || SelectedBundle is null) return;
        using var db = Program.OpenDb();
        Report(new NeisFormService(db).FillAsync(_neisTemplatePath, SelectedBundle.Id, outPath).GetAwaiter().GetResult(), outPath);
    }

    private void Report(List<NeisRowVerdict> rows, string? outPath)
    {
        // Both lists are cleared first, so each call replaces the earlier report instead of adding
        // to it.
        ExportLines.Clear();
        NeisMissing.Clear();
        foreach (var r in rows)
        {
            ExportLines.Add($"{r.Grade}학년 · {r.Ref} {r.Name} — {(r.Verdict == ExportVerdict.Ok ? "✓ 기입" : VerdictLabel(r.Verdict))}");
            // A row with no matching student has nowhere to jump to.
            if (r.Verdict is not (ExportVerdict.Ok or ExportVerdict.NoStudent) && ParseSid(r.Grade, r.Ref) is int sid)
                NeisMissing.Add(new MissVM($"{r.Ref} {r.Name} {VerdictLabel(r.Verdict)}", sid));
        }
        // Any verdict other than Ok counts, NoStudent included. For example, three rows with two
        // not Ok give "3명 중 2명 확인 필요" and the failure colour.
        int bad = rows.Count(r => r.Verdict != ExportVerdict.Ok);
        ExportSummary = (outPath is null ? "" : $"✓ {Path.GetFileName(outPath)} 저장 · ")
            + (bad == 0 ? $"{rows.Count}명 모두 기입 가능" : $"{rows.Count}명 중 {bad}명 확인 필요");
        ExportSummaryColor = bad == 0 ? "#006300" : "#d03b3b";
        HasExportReport = true;
    }
}
