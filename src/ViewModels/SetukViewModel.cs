/*
 * Backs the screen where a teacher writes a student's text for a chosen item. It keeps the list of
 * items, loads and saves each student's body and named fields, and recounts bytes and rule
 * warnings whenever the body changes. Each database step opens its own connection through
 * Program.OpenDb and waits on the async service call synchronously. Choosing an item fills the
 * edit boxes and refreshes the class status list, and once LoadFor has set a student it also
 * reloads that student's text. Adding, editing and deleting items all end in ReloadBundles, which
 * reselects an item and so runs the same chain.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lime.Core.Data;
using Lime.Core.Models;
using Lime.Core.Services;

namespace Lime.App.ViewModels;

public partial class SetukViewModel : ViewModelBase
{
    /// <summary>
    /// Ready-made name, kind and byte limit sets that ApplyPreset copies into the new-item boxes.
    /// Each kind here is one of KindOptions. The limit stays a string, so it goes through the same
    /// 100–5000 check in AddBundle as typed input.
    /// </summary>
    public static BundlePreset[] Presets { get; } =
    {
        new("진로독서", "창체-자율", "1500"),
        new("프로젝트 봉사활동", "창체-자율", "1500"),
        new("진로연구", "창체-진로", "750"),
        new("개인연구", "창체-진로", "750"),
        new("공동연구", "창체-진로", "1500"),
        new("동아리", "창체-동아리", "1500"),
        new("행동특성", "행특", "1500"),
    };
    /// <summary>
    /// Parent view model, read for ClassNo and IsWritable and used to open a student or move to the
    /// next one.
    /// </summary>
    private readonly MainViewModel _owner;
    private int _sid;                                                              // 0 = 학생 없음
    /// <summary>
    /// Check rules, read once in the constructor and passed to DocService.RunRules on every Recalc;
    /// they are not read again later.
    /// </summary>
    private List<CheckRule> _rules = new();
    [ObservableProperty] private BundleInfo? selectedBundle;
    [ObservableProperty] private string body = "";
    [ObservableProperty] private string bytesText = "";
    [ObservableProperty] private string bytesColor = "#52514e";
    [ObservableProperty] private double meterValue;
    /// <summary>
    /// Set to the selected item's byte limit on each selection; 1500 covers the time before any
    /// item is chosen.
    /// </summary>
    [ObservableProperty] private double meterMax = 1500;
    [ObservableProperty] private string meterColor = "#2a78d6";
    [ObservableProperty] private string progressText = "";
    [ObservableProperty] private string savedMsg = "";
    [ObservableProperty] private string refCareer = "";
    [ObservableProperty] private string refGradesTitle = "성적";
    /// <summary>
    /// Set only by UploadNeisTemplate; while it is null, SuggestedOutName is null too.
    /// </summary>
    private string? _neisTemplatePath;
    public ObservableCollection<string> ExportLines { get; } = [];
    public ObservableCollection<MissVM> NeisMissing { get; } = [];
    [ObservableProperty] private bool hasExportReport;
    [ObservableProperty] private bool hasNeisTemplate;
    [ObservableProperty] private string exportSummary = "";
    [ObservableProperty] private string exportSummaryColor = "#006300";
    [ObservableProperty] private string newBundleName = "";
    [ObservableProperty] private string newBundleLimit = "1500";
    [ObservableProperty] private string newBundleKind = "세특(과목)";
    [ObservableProperty] private string editBundleKind = "세특(과목)";
    public static string[] KindOptions { get; } = ["세특(과목)", "행특", "창체-자율", "창체-동아리", "창체-진로", "기타"];
    [ObservableProperty] private string studentStatusTitle = "이 항목의 학생 현황";
    [ObservableProperty] private string exchangePass = "";
    [ObservableProperty] private string editBundleName = "";
    [ObservableProperty] private string editBundleLimit = "";
    [ObservableProperty] private string bundleMsg = "";
    public ObservableCollection<BundleInfo> Bundles { get; } = [];
    public ObservableCollection<BundleStudentVM> BundleStudents { get; } = [];
    public ObservableCollection<WarnVM> Warnings { get; } = [];
    public ObservableCollection<FieldVM> Fields { get; } = [];
    public ObservableCollection<RefChip> RefGrades { get; } = [];
    public ObservableCollection<string> RefActs { get; } = [];

    public SetukViewModel(MainViewModel owner)
    {
        // Stored before the first selection below, because that selection runs RefreshStudents,
        // which reads _owner.ClassNo.
        _owner = owner;
        using var db = Program.OpenDb();
        var docs = new DocService(db);
        foreach (var b in docs.GetBundlesAsync().GetAwaiter().GetResult()) Bundles.Add(b);
        _rules = docs.GetRulesAsync().GetAwaiter().GetResult();
        // Picks the first item so the edit boxes and status list are filled at start; _sid is
        // still 0 here, so no document is loaded.
        if (Bundles.Count > 0) SelectedBundle = Bundles[0];
    }

    /// <summary>학생이 바뀌면 참고 칩을 갱신하고 본문을 불러온다(아직 없으면 빈 본문).</summary>
    public void LoadFor(int sid, StudentOverview overview)
    {
        // Set before LoadDoc, which reads the document and the class progress from this id.
        _sid = sid;
        SavedMsg = "";
        RefGrades.Clear();
        // Only the last exam result becomes chips; with no result the title says so and the list
        // stays empty.
        var latest = overview.Jipil.LastOrDefault();
        RefGradesTitle = latest is null ? "성적 (아직 없음)" : $"{latest.Exam} 등급 — 5등급제, 낮을수록 상위";
        if (latest is not null)
            foreach (var c in latest.Cells)
            {
                var (bg, fg) = GradePalette.Badge(c.Grade5);
                RefGrades.Add(new RefChip($"{Short(c.Subject)} {c.Grade5}", bg, fg));
            }
        RefActs.Clear();
        foreach (var k in overview.Activities) RefActs.Add(k.Name);
        // Falls back to "-" when no career entry has that key.
        RefCareer = overview.Career.FirstOrDefault(c => c.Key == "진로희망 6월")?.Value ?? "-";
        LoadDoc();
    }

    /// <summary>
    /// Copies a preset into the new-item boxes only; nothing is saved until AddBundle runs.
    /// </summary>
    [RelayCommand]
    private void ApplyPreset(BundlePreset p)
    {
        NewBundleName = p.Name;
        NewBundleKind = p.Kind;
        NewBundleLimit = p.Limit;
    }

    [RelayCommand] private void OpenStudent(int sid) => _owner.OpenStudent(sid);                  // 학생 칩 → 학생 문서
    /// <summary>
    /// A new box starts with a blank title, which Save skips until a title is typed.
    /// </summary>
    [RelayCommand] private void AddField() => Fields.Add(new FieldVM("", ""));
    [RelayCommand] private void RemoveField(FieldVM f) => Fields.Remove(f);

    /// <summary>선택한 항목의 본문을 .hkex(비밀번호 암호화)로 내보낸다.</summary>
    public void RunExportBundle(string path)
    {
        if (SelectedBundle is null) { BundleMsg = "항목을 먼저 선택하세요"; return; }
        // Export needs at least six characters after trimming, and the trimmed text is also what
        // is passed on as the password.
        if (ExchangePass.Trim().Length < 6) { BundleMsg = "교환 암호는 6자 이상 (받는 선생님과 공유) — 파일에 학생 실명이 담기니 넉넉하게"; return; }
        try
        {
            using var db = Program.OpenDb();
            var r = DocExchangeService.ExportAsync(db, SelectedBundle.Id, path, ExchangePass.Trim()).GetAwaiter().GetResult();
            BundleMsg = $"✓ '{r.BundleName}' {r.Docs}명 내보냄 — 파일과 암호를 담당 선생님께 따로따로 전달하세요";
        }
        catch (Exception ex) { BundleMsg = "내보내기 실패: " + ex.Message; }
    }

    /// <summary>받은 .hkex를 같은 항목·학번에 본문으로 반영한다(항목 자동 생성).</summary>
    public void RunImportBundle(string path)
    {
        // Import accepts any non-empty password, trimmed the same way as on export so the same
        // typed text matches.
        if (ExchangePass.Trim().Length == 0) { BundleMsg = "보낸 선생님과 공유한 암호를 입력하세요"; return; }
        try
        {
            ExchangeResult r;
            using (var db = Program.OpenDb())
                r = DocExchangeService.ImportAsync(db, path, ExchangePass.Trim()).GetAwaiter().GetResult();
            BundleMsg = $"✓ '{r.BundleName}' 반영 {r.Matched}명"
                      + (r.NameMismatch > 0 ? $" · 이름 불일치 제외 {r.NameMismatch}" : "")
                      + (r.NoStudent > 0 ? $" · 학번 없음 제외 {r.NoStudent}" : "");
            ReloadBundles(SelectedBundle?.Id);   // 새로 만들어진 항목도 목록에 잡히게
            // Imported bodies change which students count as written, so the status list is
            // rebuilt.
            RefreshStudents();
        }
        catch (InvalidOperationException ex) { BundleMsg = "가져오기 실패: " + ex.Message; }  // 암호 틀림·변조
        catch (Exception ex) { BundleMsg = "가져오기 실패: " + ex.Message; }
    }

    /// <summary>이 항목을 현재 반 학생들이 작성했는지 — 반 전체 숫자와 섞이지 않게 반을 맞춰 센다.</summary>
    private void RefreshStudents()
    {
        BundleStudents.Clear();
        if (SelectedBundle is null) return;
        using var db = Program.OpenDb();
        var students = new DocService(db).StudentStatusAsync(SelectedBundle.Id).GetAwaiter().GetResult();
        var cls = _owner.ClassNo;
        // A student id is grade*10000 + class*100 + number, so Sid/100%100 gives the class:
        // 10125/100 = 101, 101%100 = 1, so this student is listed when ClassNo is 1.
        foreach (var s in students.Where(x => x.Sid / 100 % 100 == cls))
            BundleStudents.Add(new BundleStudentVM(s.Sid, s.Label,
                s.Done ? $"✓ 작성 {s.Bytes}B" : "미작성",
                s.Done ? "#006300" : "#898781"));
        // The done count and the total in the title cover every student returned, not just the
        // listed class.
        var done = students.Count(x => x.Done);
        StudentStatusTitle = $"이 항목의 학생 현황 — {cls}반 (전체 {done}/{students.Count})";
    }

    [RelayCommand]
    private void AddBundle()
    {
        if (!_owner.IsWritable) return;                     // 선생님 모드
        var name = NewBundleName.Trim();
        if (name.Length == 0) { BundleMsg = "항목 이름을 입력하세요"; return; }
        // Rejects non-numbers and limits outside 100 to 5000, for example "80" or "6000".
        if (!int.TryParse(NewBundleLimit.Trim(), out var limit) || limit < 100 || limit > 5000)
        { BundleMsg = "바이트 제한은 100~5000 사이 숫자로"; return; }
        // Any failure while adding is reported as a duplicate name.
        try
        {
            int id;
            using (var db = Program.OpenDb()) id = new DocService(db).AddBundleAsync(name, limit, NewBundleKind).GetAwaiter().GetResult();
            NewBundleName = ""; BundleMsg = $"✓ '{name}' 추가됨";
            // Reselects the new item by the id the service returned.
            ReloadBundles(id);
        }
        catch (Exception) { BundleMsg = "추가 실패 — 같은 이름의 항목이 이미 있어요"; }   // UNIQUE
    }

    [RelayCommand]
    private void UpdateBundle()
    {
        // Returns silently, with no message, when the owner is read-only or nothing is selected.
        if (!_owner.IsWritable || SelectedBundle is null) return;
        var name = EditBundleName.Trim();
        if (name.Length == 0) { BundleMsg = "항목 이름을 입력하세요"; return; }
        if (!int.TryParse(EditBundleLimit.Trim(), out var limit) || limit < 100 || limit > 5000)
        { BundleMsg = "바이트 제한은 100~5000 사이 숫자로"; return; }
        try
        {
            using (var db = Program.OpenDb()) new DocService(db).UpdateBundleAsync(SelectedBundle.Id, name, limit, EditBundleKind).GetAwaiter().GetResult();
            BundleMsg = "✓ 수정됨"; ReloadBundles(SelectedBundle.Id);
        }
        catch (Exception) { BundleMsg = "수정 실패 — 같은 이름의 항목이 이미 있어요"; }      // 이름 중복
    }

    [RelayCommand]
    private void DeleteBundle()
    {
        if (!_owner.IsWritable || SelectedBundle is null) return;
        bool ok;
        using (var db = Program.OpenDb()) ok = new DocService(db).DeleteBundleAsync(SelectedBundle.Id).GetAwaiter().GetResult();
        // A false result means the item still has written bodies; the list is left unchanged.
        if (!ok) { BundleMsg = "⚠ 본문이 작성된 항목은 삭제할 수 없어요 (본문을 먼저 비우세요)"; return; }
        // With no id, ReloadBundles falls back to the first remaining item.
        BundleMsg = "✓ 삭제됨"; ReloadBundles();
    }

    /// <summary>추가·수정·삭제 뒤 목록을 다시 읽고, 지정한 항목(없으면 첫 칸)을 고른다.</summary>
    private void ReloadBundles(int? selectId = null)
    {
        using var db = Program.OpenDb();
        var bundles = new DocService(db).GetBundlesAsync().GetAwaiter().GetResult();
        Bundles.Clear();
        foreach (var b in bundles) Bundles.Add(b);
        // If selectId is null or no longer present, the first item is chosen. An empty list leaves
        // SelectedBundle null, and OnSelectedBundleChanged then returns early.
        // The re-selection clears BundleMsg as a user's pick does, so the caller's result is put back.
        var msg = BundleMsg;
        SelectedBundle = bundles.FirstOrDefault(b => b.Id == selectId) ?? bundles.FirstOrDefault();
        BundleMsg = msg;
    }

    /// <summary>항목이 바뀌면 그 칸 수·제한을 반영하고 본문을 다시 불러온다.</summary>
    partial void OnSelectedBundleChanged(BundleInfo? value)
    {
        // A null selection (empty list) leaves every field as it was.
        if (value is null) return;
        MeterMax = value.ByteLimit;
        EditBundleName = value.Name;                        // 선택한 항목을 편집란에 채워 수정·삭제가 바로
        EditBundleLimit = value.ByteLimit.ToString();
        EditBundleKind = value.Kind;
        RefreshStudents();
        BundleMsg = "";
        if (_sid != 0) LoadDoc();                           // 학생이 없으면 현황만 새로
        RefreshNeisPreview();
    }

    /// <summary>
    /// Loads the current student's body and fields for the selected item; when no document exists,
    /// the body and all field values are empty.
    /// </summary>
    private void LoadDoc()
    {
        if (SelectedBundle is null) return;
        using var db = Program.OpenDb();
        var docs = new DocService(db);
        var doc = docs.GetDocAsync(_sid, SelectedBundle.Id).GetAwaiter().GetResult();
        Body = doc?.Body ?? "";
        Fields.Clear();
        // Field boxes follow the order of the item's FieldTitles; a title with no saved value gets
        // an empty one.
        foreach (var t in SelectedBundle.FieldTitles) Fields.Add(new FieldVM(t, doc?.Fields.GetValueOrDefault(t) ?? ""));
        // Progress is counted for the class taken from the student id, not from ClassNo as
        // RefreshStudents does.
        var (done, total) = docs.ProgressAsync(SelectedBundle.Id, _sid / 100 % 100).GetAwaiter().GetResult();
        ProgressText = $"이 항목 진행률(현재 반) {done}/{total}명";
        RefreshStudents();
        // Still needed after setting Body, because an unchanged Body raises no change event and so
        // does not rerun Recalc.
        Recalc();
    }

    /// <summary>
    /// Worked numbers with a limit of 1500: 900 bytes shows 600B left, about 200 characters, since
    /// left/3 is integer division. 1600 bytes gives left = -100, shown as 100B over, with the meter
    /// held at 1500 and both colours switched to red.
    /// </summary>
    private void Recalc()
    {
        var limit = SelectedBundle?.ByteLimit ?? 1500;
        var n = DocService.NBytes(Body);
        var left = limit - n;
        MeterValue = Math.Min(n, limit);
        var over = n > limit;
        BytesText = over ? $"{n} / {limit} 바이트 — {-left}B 초과!" : $"{n} / {limit} 바이트 · {left}B 남음 (약 {left / 3}자)";
        BytesColor = over ? "#d03b3b" : "#52514e";
        MeterColor = over ? "#d03b3b" : "#2a78d6";
        Warnings.Clear();
        // Rules run only on a non-blank body, so an empty body shows neither warnings nor the
        // all-clear line.
        if (Body.Trim().Length > 0)
        {
            var ws = DocService.RunRules(Body, _rules);
            if (ws.Count == 0) Warnings.Add(new WarnVM("✓ 이상 없음 — 금지 표현이 없습니다", "#EAF2FC", "#006300"));
            else foreach (var w in ws) Warnings.Add(new WarnVM($"⚠ {w.Name} — {w.Why}", "#F8D7D7", "#d03b3b"));
        }
    }

    /// <summary>
    /// Every body edit reruns the byte count and the rule check.
    /// </summary>
    partial void OnBodyChanged(string value) => Recalc();

    [RelayCommand] private void SaveClear() => Save(next: false);
    [RelayCommand] private void SaveNext() => Save(next: true);

    /// <summary>
    /// Returns without a message when there is no item, no student or a read-only owner.
    /// </summary>
    private void Save(bool next)
    {
        if (SelectedBundle is null || _sid == 0 || !_owner.IsWritable) return;
        using var db = Program.OpenDb();
        // Blank titles are dropped before the dictionary is built, and values are keyed by the
        // trimmed title, as the item's titles are. Of two fields with the same title only the
        // first is kept, as the dictionary holds one value per title.
        var fields = Fields.Where(f => f.Title.Trim().Length > 0).DistinctBy(f => f.Title.Trim()).ToDictionary(f => f.Title.Trim(), f => f.Value);
        var docs = new DocService(db);
        docs.SaveDocAsync(_sid, SelectedBundle.Id, Body, fields).GetAwaiter().GetResult();
        // Titles keep box order, so reordering, renaming, adding or removing boxes all differ from
        // FieldTitles and trigger the rename step.
        var titles = Fields.Select(f => f.Title.Trim()).Where(t => t.Length > 0).ToList();
        if (!titles.SequenceEqual(SelectedBundle.FieldTitles))
        {
            docs.RenameFieldTitlesAsync(SelectedBundle.Id, titles).GetAwaiter().GetResult();
            // Reloads the item list so SelectedBundle carries the titles just saved.
            ReloadBundles(SelectedBundle.Id);
        }
        SavedMsg = $"💾 저장됨 ({DateTime.Now:HH:mm:ss}) — 이 학생 본문은 그대로 유지됩니다";
        RefreshStudents();
        RefreshNeisPreview();                                           // 저장하면 NEIS 판정도 그 자리에서
        // With next, the owner's move command runs with "next"; otherwise the saved document is
        // read back into the boxes.
        if (next) _owner.MoveCommand.Execute("next"); else LoadDoc();   // 저장하면 다음 학생
    }

    /// <summary>NEIS 양식 경로를 기억하고 미리보기를 갱신한다.</summary>
    public void UploadNeisTemplate(string templatePath)
    {
        // Kept for the preview and for SuggestedOutName.
        _neisTemplatePath = templatePath;
        RefreshNeisPreview();
    }

    /// <summary>출력 줄의 참조 "1학년 · 1/25"를 학번으로 풀어낸다(기입 때와 같은 약속).</summary>
    private static int? ParseSid(int? grade, string refText)
    {
        // Needs a known grade and exactly two integer parts around a single slash. Grade 2 with
        // "3/7" gives 2*10000 + 3*100 + 7 = 20307, the same layout the class filter decodes.
        var p = refText.Split('/');
        return grade is int g && p.Length == 2 && int.TryParse(p[0], out var c) && int.TryParse(p[1], out var n)
            ? g * 10000 + c * 100 + n : null;
    }

    /// <summary>저장할 파일명 제안 — NEIS 양식은 "원본(작성완료).xlsx", 셋톡은 대화상자가 정함(null).</summary>
    public string? SuggestedOutName =>
        _neisTemplatePath is not null ? Path.GetFileNameWithoutExtension(_neisTemplatePath) + "(작성완료).xlsx" : null;

    /// <summary>
    /// Any verdict without a case here is shown by its enum name.
    /// </summary>
    private static string VerdictLabel(ExportVerdict v) => v switch
    {
        ExportVerdict.Empty => "📝 미작성",
        ExportVerdict.TooLong => "📏 바이트 초과",
        ExportVerdict.Risk => "🚫 금지 표현",
        ExportVerdict.NoStudent => "❓ 학생 매칭 실패",
        ExportVerdict.NameMismatch => "⚠ 성명 불일치(기입됨·확인 필요)",
        _ => v.ToString(),
    };

    /// <summary>
    /// The replacements run in order over the whole name, and each one applies wherever its text
    /// appears.
    /// </summary>
    private static string Short(string subject) =>            // 칩에 자리가 모자라 이름만 줄인다
        subject.Replace("공통", "").Replace("통합", "통").Replace("한국사1", "한국사");
}
