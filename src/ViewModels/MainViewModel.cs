/*
 * Drives the main window of a student-records desktop app: a home dashboard, a grade/class roster
 * with a selected student, counseling logs, imports, exports, backup and restore, account
 * licensing and app updates. Each data operation opens its own short-lived context through
 * Program.OpenDb and blocks on async service calls with GetAwaiter().GetResult(), so most methods
 * run synchronously on the calling thread. GradeNo and ClassNo are the hub of the shared state:
 * changing either resyncs the class picker and reloads Roster, and selecting a roster row loads
 * that student into the detail properties. After writes that change which students exist, callers
 * rebuild in the order ReloadGradeClasses, then LoadHome and LoadRoster, because LoadHome walks
 * the grade/class pairs the first call caches. The update check, the guide query, and the download
 * and install run on the thread pool, and their results are posted or awaited back onto the UI
 * thread.
 */
using System.Linq;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lime.Core.Data;
using Lime.Core.Models;
using Lime.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace Lime.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Key of the AppSettings row that stores the cat toggle as "1" or "0"; LoadUiSettings reads it
    /// and OnCatEnabledChanged writes it.
    /// </summary>
    public const string CatSettingKey = "ui.cat";

    /// <summary>
    /// Id of the counseling log being edited; 0 means SaveLog adds a new log instead of updating
    /// one.
    /// </summary>
    private int _editingLogId;
    /// <summary>
    /// Naesin average used for university matching; when null the match label prints "-" and
    /// MatchForHopeAsync receives null.
    /// </summary>
    private double? _naesinAverage;
    /// <summary>
    /// Set while LoadUiSettings assigns CatEnabled so OnCatEnabledChanged does not write the value
    /// just read back to the database or raise CatChanged a second time.
    /// </summary>
    private bool _loadingSettings;
    /// <summary>
    /// Token source of the pending guide search; each keystroke cancels the previous one, so only
    /// text left unchanged for 250 ms runs a query.
    /// </summary>
    private CancellationTokenSource? _guideDebounce;
    /// <summary>
    /// Student number (sid) shown in the detail pane; 0 means no student, which several commands
    /// check before writing.
    /// </summary>
    private int _currentSid;
    /// <summary>
    /// Download artifact from the last update check; null when no manifest came with the check or
    /// ParseArtifact returned null, which makes SelfUpdate return at once.
    /// </summary>
    private UpdateArtifact? _updateArtifact;

    [ObservableProperty] private string _progress = "";
    [ObservableProperty] private RosterVM? _selectedRoster;
    [ObservableProperty] private string _newLog = "";
    [ObservableProperty] private string _logButtonText = "저장";

    // 계정 연결
    [ObservableProperty] private string _accEmail = "";
    [ObservableProperty] private string _accPass = "";
    [ObservableProperty] private string _accMsg = "";
    [ObservableProperty] private bool _accBusy;

    // 학생 상세
    [ObservableProperty] private Bitmap? _sPhoto;
    [ObservableProperty] private bool _hasPhoto;
    [ObservableProperty] private string _sName = "";
    [ObservableProperty] private string _sSub = "";
    [ObservableProperty] private string _sMeta = "";
    [ObservableProperty] private string _kpiAvg = "";
    [ObservableProperty] private string _kpiAvgSub = "";
    [ObservableProperty] private string _kpiDelta = "";
    [ObservableProperty] private string _kpiDeltaColor = "#898781";
    [ObservableProperty] private string _kpiMock = "";
    [ObservableProperty] private string _kpiMockSub = "";
    [ObservableProperty] private string _kpiMockColor = "#898781";
    [ObservableProperty] private string _kpiAct = "";
    [ObservableProperty] private string _kpiActSub = "";
    [ObservableProperty] private string _kpiCounsel = "";
    [ObservableProperty] private string _kpiCounselSub = "";
    [ObservableProperty] private Points _sparkPoints = new();
    [ObservableProperty] private string _sparkFrom = "";
    [ObservableProperty] private string _sparkTo = "";
    [ObservableProperty] private string _guideField = "";
    [ObservableProperty] private string _guideSearch = "";
    /// <summary>
    /// When true, school exam cells use the 9-grade scale instead of the 5-grade one; see Cell and
    /// OnUseGrade9Changed.
    /// </summary>
    [ObservableProperty] private bool _useGrade9;
    [ObservableProperty] private string _jipilAvgHeader = "평균(5)";
    [ObservableProperty] private bool _hasNaesin;
    [ObservableProperty] private bool _hasUnivMatch;
    [ObservableProperty] private string _univMatchLabel = "";
    [ObservableProperty] private string _univMatchQuery = "";
    [ObservableProperty] private bool _catEnabled;
    [ObservableProperty] private int _selectedTabIndex;

    /// <summary>
    /// Raised with the toggle state after LoadUiSettings and after each change, even when saving
    /// the change failed.
    /// </summary>
    public event Action<bool>? CatChanged;

    public ObservableCollection<RosterVM> Roster { get; } = new();
    public ObservableCollection<ExamSumVM> JipilSummary { get; } = new();
    public ObservableCollection<string> JipilHeader { get; } = new();
    public ObservableCollection<JipilRowVM> JipilRows { get; } = new();
    public ObservableCollection<string> MockHeader { get; } = new();
    public ObservableCollection<MockRowVM> MockRows { get; } = new();
    public ObservableCollection<NaesinRowVM> NaesinRows { get; } = new();
    public ObservableCollection<string> NaesinSemHeader { get; } = new();
    public ObservableCollection<UnivMatchVM> UnivMatches { get; } = new();
    public ObservableCollection<KVVM> Career { get; } = new();
    public ObservableCollection<ActVM> Acts { get; } = new();
    public ObservableCollection<KVVM> Life { get; } = new();
    public ObservableCollection<ChipVM> Enroll1 { get; } = new();
    public ObservableCollection<ChipVM> Enroll2 { get; } = new();
    /// <summary>
    /// Guides for the student's career hope, kept aside so clearing the guide search box can
    /// restore them and their field label without a new query.
    /// </summary>
    private List<GuideVM> _hopeGuides = new();
    private string _hopeGuideField = "";

    /// <summary>오늘 한 줄 — 로컬 시각, 담당 학생 수</summary>
    [ObservableProperty] private string _todaySub = "";
    [ObservableProperty] private string _greeting = "";

    // 구독
    [ObservableProperty] private string _licenseText = "";
    [ObservableProperty] private string _licenseColor = "#006300";
    [ObservableProperty] private bool _isWritable = true;
    [ObservableProperty] private bool _isRestricted;
    /// <summary>
    /// Folder holding the database file; empty when the path has no directory part.
    /// </summary>
    public string DataDirText { get; } = Path.GetDirectoryName(LimeDbContext.DefaultDbPath()) ?? "";

    // 백업/복원
    [ObservableProperty] private string _backupResultText = "";

    [ObservableProperty] private string _uncounseledText = "";

    [ObservableProperty] private string _dropText = "";

    // 업데이트
    [ObservableProperty] private string _updateText = "";
    [ObservableProperty] private bool _canSelfUpdate;
    [ObservableProperty] private bool _updateBusy;
    [ObservableProperty] private string _updateNowMsg = "";

    /// <summary>과목 갭 띠에 넣을 한 줄 — 없으면 숨김</summary>
    [ObservableProperty] private string _subjectGapText = "";
    public ObservableCollection<GuideVM> Guide { get; } = new();
    public ObservableCollection<LogVM> Logs { get; } = new();
    /// <summary>홈 — 실제 있는 반 목록에서 고른다</summary>
    [ObservableProperty] private int _gradeNo = 1;
    [ObservableProperty] private int _classNo = 1;
    public ObservableCollection<int> Grades { get; } = new();
    public ObservableCollection<int> Classes { get; } = new();
    /// <summary>
    /// Every (grade, class) pair that has students, cached by ReloadGradeClasses; the pickers and
    /// LoadHome are built from it.
    /// </summary>
    private List<(int grade, int cls)> _gradeClasses = new();
    // 대학·학과 검색
    public UnivSearchViewModel UnivSearch { get; } = new();

    public ObservableCollection<HomeItemVM> HomeUncounseled { get; } = new();
    public ObservableCollection<HomeItemVM> HomeDrops { get; } = new();
    public ObservableCollection<BundleProgVM> HomeBundles { get; } = new();
    public ObservableCollection<RecentVM> HomeRecent { get; } = new();
    public ObservableCollection<NoticeVM> HomeNotices { get; } = new();

    public SetukViewModel Setuk { get; }

    public MainViewModel()
    {
        // Startup order matters: ReloadGradeClasses caches the pairs and fixes a valid GradeNo and
        // ClassNo before LoadRoster reads them and LoadHome walks every pair; the update check
        // starts last and runs in the background.
        Setuk = new SetukViewModel(this);
        ReloadGradeClasses();
        LoadRoster();
        // Selecting the first row loads that student's detail through OnSelectedRosterChanged;
        // with no students the detail stays empty.
        if (Roster.Count > 0) { SelectedRoster = Roster[0]; }
        LoadHome();
        StartUpdateCheck();
    }

    public void LoadUiSettings()
    {
        _loadingSettings = true;
        try
        {
            using var db = Program.OpenDb();
            // A missing row, any value other than "1", or a database error all leave the toggle
            // off.
            CatEnabled = db.AppSettings.FirstOrDefault(a => a.Key == CatSettingKey)?.Value == "1";
        }
        catch (Exception) { CatEnabled = false; }
        finally { _loadingSettings = false; }
        // Raised here once the flag is cleared, since the change handler returned early during
        // loading.
        CatChanged?.Invoke(CatEnabled);
    }

    [RelayCommand] private static void OpenDownloadPage() => OpenUrl("https://app.example/download");

    [RelayCommand]
    private async Task SelfUpdate()
    {
        // Ignores the command when no artifact is known or another update task is running.
        if (_updateArtifact == null || UpdateBusy) { return; }
        UpdateBusy = true;
        // Downloads go to an updates folder next to the database file.
        string dir = Path.Combine(Path.GetDirectoryName(Program.DbPath)!, "updates");
        try
        {
            try
            {
                // Progress values from 0 to 1 are posted to the UI thread; 0.42 shows as 42%.
                var pct = new Progress<double>(v => Dispatcher.UIThread.Post(() =>
                    UpdateText = $"새 버전 {_updateArtifact!.Version.ToString(3)} 내려받는 중… {v * 100d:F0}%"));
                // Download and install run on the thread pool so the window keeps repainting; each
                // await resumes here to update UpdateText.
                string file = await Task.Run(() => UpdaterService.DownloadAsync(_updateArtifact!, dir, pct, default));
                UpdateText = "설치하고 앱을 다시 시작합니다…";
                await Task.Run(() => UpdaterService.Install(file));
                // Exit code 0 ends the app so the installed version can start; outside a classic
                // desktop lifetime the app keeps running.
                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life) { life.Shutdown(0); }
            }
            catch (Exception ex)
            {
                // Any failure turns off self-update so the user falls back to the download page.
                CanSelfUpdate = false;
                UpdateText = "자동 설치를 못 했습니다: " + ex.Message + " — 다운로드 페이지에서 받아 주세요";
                // The audit entry records only the exception type name; a failure to log is
                // swallowed so it cannot replace the message above.
                try { using var db = Program.OpenDb(); AuditService.Log(db, "업데이트실패", ex.GetType().Name); }
                catch (Exception) { }
            }
        }
        finally { UpdateBusy = false; }
    }

    [RelayCommand] private static void OpenSupport() => OpenUrl("https://app.example/support");

    private static void OpenUrl(string url)
    {
        // UseShellExecute hands the URL to the OS default handler; any failure to start it is
        // ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { }
    }

    [RelayCommand]
    private async Task CheckUpdateNow()
    {
        if (UpdateBusy) { return; }
        UpdateBusy = true;
        // Falls back to 0.0.0 when the entry assembly has no version, so any published version
        // compares as newer.
        var current = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
        UpdateNowMsg = "확인 중…";
        try
        {
            string stamp = Path.Combine(Path.GetDirectoryName(Program.DbPath)!, "update-check.stamp");
            // This manual check passes true where the startup check passes false; a null result is
            // reported as being up to date.
            var info = await UpdateCheckService.CheckAsync(current, stamp, null, true);
            if (info == null) { UpdateNowMsg = "최신 버전입니다 (지금 " + current.ToString(3) + ")"; return; }
            // Sets the artifact and banner text the same way the startup check does, so the home
            // banner offers the new version.
            ApplyUpdateInfo(info, current);
            UpdateNowMsg = "새 버전 " + info.Latest.ToString(3) + "이 있습니다 — 홈 위쪽 파란 안내줄에서 받으세요";
        }
        catch (Exception ex) { UpdateNowMsg = "확인하지 못했습니다: " + ex.Message; }
        finally { UpdateBusy = false; }
    }

    private void ApplyUpdateInfo(UpdateCheckService.UpdateInfo info, Version current)
    {
        // The OS flag chooses which artifact ParseArtifact reads from the manifest; no manifest
        // means no self-update.
        _updateArtifact = info.Manifest == null ? null : UpdaterService.ParseArtifact(info.Manifest, OperatingSystem.IsMacOS());
        // Self-update is offered only when an artifact exists and the updater supports this
        // platform; otherwise the text points to the download page.
        CanSelfUpdate = _updateArtifact != null && UpdaterService.Supported;
        UpdateText = CanSelfUpdate
            ? "새 버전 " + info.Latest.ToString(3) + "이 나왔습니다 — 지금 버전 " + current.ToString(3)
            : $"새 버전 {info.Latest.ToString(3)}이 나왔습니다 — 지금 버전 {current.ToString(3)} · 다운로드 페이지에서 받아 주세요";
    }

    private void StartUpdateCheck()
    {
        var current = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
        string stamp = Path.Combine(Path.GetDirectoryName(Program.DbPath)!, "update-check.stamp");
        // Fire-and-forget on the thread pool so startup never waits on the network;
        // ApplyUpdateInfo is posted to the UI thread because it sets bound properties.
        _ = Task.Run(async () =>
        {
            var info = await UpdateCheckService.CheckAsync(current, stamp, null, false);
            if (info == null) { return; }
            Dispatcher.UIThread.Post(() => ApplyUpdateInfo(info, current));
        });
    }

    /// <summary>실제 학생이 있는 (학년,반) 목록으로 콤보를 채운다. 빈 반은 뺀다.</summary>
    public void ReloadGradeClasses()
    {
        // Blocks on the async query; the context is disposed as soon as the pairs are read.
        using (var db = Program.OpenDb()) _gradeClasses = new StudentService(db).GetGradeClassesAsync().GetAwaiter().GetResult();
        HasStudents = _gradeClasses.Count > 0;
        // Distinct grades in the order the service returned them, e.g. pairs (1,1),(1,2),(2,1)
        // give [1,2].
        var gs = _gradeClasses.Select(x => x.grade).Distinct().ToList();
        Sync(Grades, gs);
        // Keeps the chosen grade if it still has students, else takes the first; assigning GradeNo
        // also runs OnGradeNoChanged, which reloads the roster.
        if (gs.Count > 0 && !gs.Contains(GradeNo)) { GradeNo = gs[0]; }
        OnPropertyChanged(nameof(GradeNo)); // a rebuilt list left the picker blank: show the grade again
        SyncClassesForGrade();
    }

    private void SyncClassesForGrade()
    {
        // Classes of the current grade only; pairs (1,1),(1,3),(2,2) with GradeNo 1 give [1,3].
        var cs = _gradeClasses.Where(x => x.grade == GradeNo).Select(x => x.cls).ToList();
        Sync(Classes, cs);
        // A class missing from this grade is replaced by the first remaining one, which reloads
        // the roster through OnClassNoChanged.
        if (cs.Count > 0 && !cs.Contains(ClassNo)) { ClassNo = cs[0]; }
        OnPropertyChanged(nameof(ClassNo));
    }

    private static void Sync(ObservableCollection<int> target, List<int> values)
    {
        // An unchanged list is left alone, since clearing a bound collection also clears the
        // picker's selection.
        if (target.SequenceEqual(values)) { return; }
        target.Clear();
        foreach (var v in values) { target.Add(v); }
    }

    private void SelectBySid(int sid)
    {
        // A sid is grade*10000 + class*100 + number, so 10307 gives grade 1 and class 3.
        int g = sid / 10000, c = sid / 100 % 100;
        if (GradeNo != g) { GradeNo = g; }   // 반 목록이 따라오고 명단이 다시 채워진다
        if (ClassNo != c) { ClassNo = c; }
        // Null when the student is not in the reloaded roster, in which case
        // OnSelectedRosterChanged loads nothing.
        SelectedRoster = Roster.FirstOrDefault(r => r.Sid == sid);
    }

    /// <summary>
    /// Opens the student and switches to tab 1; GoStudentStay keeps the current tab.
    /// </summary>
    [RelayCommand] private void GoStudent(int sid) { SelectBySid(sid); SelectedTabIndex = 1; }
    [RelayCommand] private void GoStudentStay(int sid) => SelectBySid(sid);
    [ObservableProperty] private bool _hasStudents;

    [RelayCommand] private void StartCounseling()
    {
        // Starts with the first student on the home uncounseled list, otherwise only switches to
        // tab 1.
        if (HomeUncounseled.Count > 0) { GoStudent(HomeUncounseled[0].Sid); }
        else { SelectedTabIndex = 1; }
    }

    [RelayCommand] private void ContinueSetuk() => SelectedTabIndex = 2;

    [ObservableProperty] private string _importResultText = "";

    /// <summary>전체 백업 — 암호로 싸서 내보낸다</summary>
    public void RunBackup(string outPath)
    {
        try
        {
            // Backups are encrypted with the session password; without an unlocked session the
            // throw lands in the catch below and its message is shown.
            string pw = Program.SessionPassword ?? throw new InvalidOperationException("잠금 해제 후에 백업할 수 있습니다");
            BackupService.Export(Program.DbPath, pw, outPath);
            // Reads the written file back with the same password to get the counts for the result
            // line.
            var info = BackupService.Inspect(outPath, pw);
            using (var db = Program.OpenDb()) { AuditService.Log(db, "백업", Path.GetFileName(outPath)); }
            BackupResultText = $"✓ 백업 완료 — 학생 {info.Students}명 · 상담 {info.Counseling}건 · 세특 {info.Documents}건 → {Path.GetFileName(outPath)}";
        }
        catch (Exception ex) { BackupResultText = "백업 실패: " + ex.Message; }
    }

    /// <summary>복원 — 덮어쓰기 + 현재 파일은 .before-restore로 보존한다</summary>
    public void RunRestore(string backupPath)
    {
        try
        {
            // The restore replaces the database file, so the grade and class lists, home, roster
            // and selection are all rebuilt afterwards.
            var info = BackupService.Restore(backupPath, Program.DbPath, Program.SessionPassword ?? throw new InvalidOperationException("잠금 해제 후에 복원할 수 있습니다"));
            // The audit entry goes into the restored database, opened fresh after Restore returns.
            using (var db = Program.OpenDb()) { AuditService.Log(db, "복원", Path.GetFileName(backupPath)); }
            BackupResultText = $"✓ 복원 완료 — 학생 {info.Students}명 · 상담 {info.Counseling}건 · 세특 {info.Documents}건 (이전 데이터는 .before-restore로 보존)";
            ReloadGradeClasses(); LoadHome(); LoadRoster();
            if (Roster.Count > 0) { SelectedRoster = Roster[0]; }
        }
        catch (Exception ex) { BackupResultText = "복원 실패: " + ex.Message; }
    }

    [ObservableProperty] private string _scoreExportResultText = "";

    /// <summary>기본 파일명 — 학년이 바뀌면 새로 알려준다</summary>
    public string ScoreExportFileName => ScoreExportService.DefaultFileName(GradeNo, ClassNo);
    /// <summary>
    /// Built from _currentSid and SName, not from the pickers.
    /// </summary>
    public string StudentExportFileName => DataExportService.StudentFileName(_currentSid, SName);
    public string ClassExportFileName => DataExportService.ClassFileName(GradeNo, ClassNo);

    /// <summary>성적을 한 파일로 — 시트가 회차마다 따로</summary>
    public void RunScoreExport(string outPath)
    {
        try
        {
            using var db = Program.OpenDb();
            // Exports the class chosen in the pickers, not the selected student.
            var r = new ScoreExportService(db).ExportAsync(GradeNo, ClassNo, outPath).GetAwaiter().GetResult();
            ScoreExportResultText = $"✓ {ClassNo}반 {r.Students}명 · 회차 시트 {r.Sheets}개 → {r.OutPath}";
        }
        catch (Exception ex) { ScoreExportResultText = "성적 내려받기 실패: " + ex.Message; }
    }

    /// <summary>지금 보는 학생 한 명의 데이터</summary>
    public void RunStudentExport(string outPath)
    {
        try
        {
            using var db = Program.OpenDb();
            // Exports the student in the detail pane; _currentSid is 0 when none is loaded.
            var r = new DataExportService(db).ExportStudentAsync(_currentSid, outPath).GetAwaiter().GetResult();
            ScoreExportResultText = $"✓ {SName} 학생 데이터 (시트 {r.Sheets}개) → {r.OutPath}";
        }
        catch (Exception ex) { ScoreExportResultText = "학생 데이터 내려받기 실패: " + ex.Message; }
    }

    public void RunClassExport(string outPath)
    {
        try
        {
            using var db = Program.OpenDb();
            var r = new DataExportService(db).ExportClassAsync(GradeNo, ClassNo, outPath).GetAwaiter().GetResult();
            ScoreExportResultText = $"✓ {ClassNo}반 전체 {r.Students}명 (시트 {r.Sheets}개) → {r.OutPath}";
        }
        catch (Exception ex) { ScoreExportResultText = "반 전체 내려받기 실패: " + ex.Message; }
    }

    /// <summary>업로드 양식 — 시트에 붙여넣어 그대로 다시 올리는 표</summary>
    public void SaveUploadTemplate(string outPath)
    {
        try { UploadTemplateService.Save(outPath); ImportResultText = "✓ 양식을 저장했습니다 — " + Path.GetFileName(outPath) + " · 시트에 붙여넣고 그대로 다시 올리세요"; }
        catch (Exception ex) { ImportResultText = "양식 저장 실패: " + ex.Message; }
    }

    private void LoadSubjectGaps()
    {
        SubjectGapText = "";
        // Cleared first so a previous student's warning never stays on screen; no student, no gaps
        // or an error leave the strip hidden.
        if (_currentSid == 0) { return; }
        try
        {
            using var db = Program.OpenDb();
            var gaps = new StudentService(db).GetSubjectGapsAsync(_currentSid).GetAwaiter().GetResult();
            if (gaps.Count == 0) { return; }
            // At most four gaps are named as grade-semester and subject; the rest are only counted
            // in the suffix.
            var head = string.Join(" · ", gaps.Take(4).Select(g => $"{g.Grade}-{g.Semester} {g.Subject}"));
            // Gaps whose reason mentions missing grades are counted apart and all others count as
            // missing enrollment; with 6 gaps, 2 of them missing grades, the text shows both
            // counts, 2 and 4, and ends with the 2 beyond the first four.
            var noGrade = gaps.Count(g => g.Why.Contains("성적이 없"));
            var noEnrollment = gaps.Count - noGrade;
            string kind = noGrade > 0 && noEnrollment > 0
                ? $"성적 없음 {noGrade} · 수강 기록 없음 {noEnrollment}"
                : noGrade > 0 ? $"수강 신청했는데 성적이 없는 과목 {noGrade}개" : $"성적은 있는데 수강 기록이 없는 과목 {noEnrollment}개";
            SubjectGapText = $"⚠ {kind} — {head}{(gaps.Count > 4 ? $" 외 {gaps.Count - 4}" : "")}";
        }
        catch (Exception) { }
    }

    /// <summary>편제표 가져오기 — 학년·학기별 개설 과목을 넣는다</summary>
    public void RunCurriculumImport(string path)
    {
        // Imports are refused while IsWritable is false.
        if (!IsWritable) { ImportResultText = "구독 만료 상태에서는 가져오기를 사용할 수 없습니다"; return; }
        try
        {
            using var db = Program.OpenDb();
            var r = new CurriculumImportService(db).ImportAsync(path).GetAwaiter().GetResult();
            // Zero subjects means no sheet was recognized; the first two notes explain why.
            ImportResultText = r.Subjects == 0
                ? "편제표로 읽을 수 있는 시트가 없습니다 — " + string.Join(" / ", r.Notes.Take(2))
                : $"✓ 편제표 가져오기 완료 — 시트 {r.Sheets} · 과목 {r.Subjects} · 학년·학기 배정 {r.Placements}건{(r.Notes.Count > 0 ? "  ⚠ " + string.Join(" / ", r.Notes.Take(2)) : "")}";
        }
        catch (Exception ex) { ImportResultText = "편제표 가져오기 실패: " + ex.Message; }
    }

    public void ShowImportHelp()
    {
        ImportResultText = "올릴 수 있는 파일 — ① 나이스 성적일람표(내려받은 원본 그대로) ② 쓰시던 상담 시트·활동 시트 사본 ③ lime 업로드 양식(위 메뉴에서 내려받아 붙여넣기) ④ 학교 교육과정 편제·편성표(학년·학기별 개설 과목). 종류는 자동으로 알아챕니다. 학번은 학년(1)+반(2)+번호(2) 다섯 자리입니다 (1학년 3반 7번 = 10307).";
    }

    public void RunImport(string path)
    {
        if (!IsWritable) { ImportResultText = "구독 만료 상태에서는 가져오기를 사용할 수 없습니다"; return; }
        try
        {
            using var db = Program.OpenDb();
            // Counts come from the service result; skipped rows are only counted and all notes are
            // joined into the message.
            var s = new ImportService(db).ImportXlsxAsync(path).GetAwaiter().GetResult();
            ImportResultText =
                $"✓ 가져오기 완료 — 학생 {s.StudentsUpserted}명 · 성적 {s.ScoresUpserted}건 · " +
                $"활동 {s.ParticipationsUpserted}건 · 상담 {s.CounselingImported}건 · " +
                $"수강신청 {s.EnrollmentsUpserted}건 · 진로·생활 {s.CareerImported}명" +
                (s.Skipped.Count > 0 ? $" · 건너뜀 {s.Skipped.Count}" : "") +
                (s.Notes.Count > 0 ? "  ⚠ " + string.Join(" / ", s.Notes) : "");
            // Rebuild order matters: the pairs from ReloadGradeClasses feed LoadHome, and the
            // detail pane is reloaded only when a student was open.
            ReloadGradeClasses();
            LoadHome();
            LoadRoster();
            if (_currentSid != 0)
            {
                LoadStudent(_currentSid);
            }
        }
        catch (Exception ex) { ImportResultText = "가져오기 실패: " + ex.Message; }
    }

    private void LoadHome()
    {
        using var db = Program.OpenDb();
        var studentSvc = new StudentService(db);

        // Falls back to a generic title when no teacher name is stored.
        string teacher = db.AppSettings.FirstOrDefault(s => s.Key == "teacher.name")?.Value ?? "선생";
        Greeting = $"{teacher} 선생님, 안녕하세요 👋";
        var lic = LicenseService.Current;
        // Three cases: early access, a standard-or-higher tier with its offline days left, or the
        // free plan capped at 30 students.
        LicenseText = lic.IsEarlyAccess
            ? $"얼리액세스 — 전 기능을 무료로 쓰는 중 ({lic.Email}) · 인터넷 없이 {lic.DaysLeft}일 더 사용 가능"
            : lic.IsStandardUp
                ? $"{lic.TierLabel} 이용 중 ({lic.Email}) · 인터넷 없이 {lic.DaysLeft}일 더 사용 가능"
                : $"무료로 쓰는 중 — 학생 {30}명까지 · 계정을 연결하면 지금 적용 중인 요금제가 반영됩니다";
        LicenseColor = lic.IsStandardUp ? "#006300" : "#52514e";
        // Both flags are reset on every home load, so writes and imports stay enabled.
        IsWritable = true;
        IsDemoData = SeedData.IsDemoAsync(db).GetAwaiter().GetResult();
        // Demo data can be restored only into a database with no students.
        CanRestoreDemo = !db.Students.Any();
        IsRestricted = false;

        var all = new List<(Lime.Core.Services.RosterRow R, string Label)>();
        // Loads every class's roster, one query per pair, and labels each row with grade, class
        // and number.
        foreach (var gc in _gradeClasses)
            foreach (var r in studentSvc.GetRosterAsync(gc.grade, gc.cls).GetAwaiter().GetResult())
                all.Add((r, $"{gc.grade}학년 {gc.cls}반 {r.Num}번"));
        // Date formatted with Korean culture plus the student count across all classes.
        TodaySub = DateTime.Now.ToString("M월 d일 dddd", new System.Globalization.CultureInfo("ko-KR")) + $" · 담당 학생 {all.Count}명";

        var uncounseled = all.Where(x => !x.R.Counseled).ToList();
        Fill(HomeUncounseled, uncounseled.Take(14).Select(x => new HomeItemVM(x.R.Sid, x.R.Name, x.Label)));
        // The total is shown even when the list is cut, e.g. 20 uncounseled students list 14 and
        // the text names both 20 and 14.
        UncounseledText = uncounseled.Count > 14 ? $"{uncounseled.Count}명 · 앞 14명 표시" : $"{uncounseled.Count}명";

        var drops = all.Where(x => x.R.Drop).ToList();
        // Only the first 10 dropped students are listed; DropText carries the full count.
        Fill(HomeDrops, drops.Take(10).Select(x => new HomeItemVM(x.R.Sid, x.R.Name, x.Label + " · 직전 지필 대비 하락")));
        DropText = drops.Count > 10 ? $"{drops.Count}명 · 앞 10명 표시" : $"{drops.Count}명";

        var bundles = new Lime.Core.Services.DocService(db).GetBundlesAsync().GetAwaiter().GetResult();
        HomeBundles.Clear();
        // Each bundle compares its completed documents with all students across classes, e.g. 12
        // done of 30 shows 12/30.
        int studentCount = all.Count;
        foreach (var b in bundles)
        {
            int done = db.Documents.Count(d => d.BundleId == b.Id && d.Status == "완료");
            HomeBundles.Add(new BundleProgVM(b.Name, done, studentCount, $"{done}/{studentCount}명"));
        }
        var recent = new List<(DateTime At, RecentVM Item)>();
        // The four newest counseling logs and four newest completed documents are merged and the
        // five newest kept, so either kind can fill the list.
        foreach (var c in db.CounselingLogs.AsNoTracking().Include(l => l.Student).OrderByDescending(l => l.CreatedAt).Take(4))
            recent.Add((c.CreatedAt, new RecentVM(c.CreatedAt.ToString("M/d HH:mm"), $"상담 — {c.Student.Name}: {Truncate(c.Content, 30)}")));
        foreach (var d in db.Documents.AsNoTracking().Include(d => d.Student).Include(d => d.Bundle)
            .Where(d => d.Status == "완료").OrderByDescending(d => d.UpdatedAt).Take(4))
            recent.Add((d.UpdatedAt, new RecentVM(d.UpdatedAt.ToString("M/d HH:mm"), $"세특 [{d.Bundle.Name}] — {d.Student.Name} 저장")));
        Fill(HomeRecent, recent.OrderByDescending(x => x.At).Take(5).Select(x => x.Item));

        HomeNotices.Clear();
        // The curriculum notice appears only once students exist and no curriculum subjects are
        // stored.
        if (studentCount > 0 && !db.CurriculumSubjects.Any())
            HomeNotices.Add(new NoticeVM("학교 교육과정 편제표", "아직 넣지 않았습니다. 넣으면 학년·학기별 개설 과목으로 수강 학생을 정하고, 내신 산출의 단위수도 편제표 값으로 맞춰집니다.", "편제표 올리기…"));
        if (HomeBundles.Count > 0)
        {
            var b = HomeBundles[0];
            // Only the first bundle gets a deadline notice; the remaining count is total students
            // minus its done count.
            HomeNotices.Add(new NoticeVM("나이스 학기말 입력", $"'{b.Name}' 미작성 {studentCount - (int)b.Done}명 — 마감 전 완료 필요", null));
        }
        HomeNotices.Add(new NoticeVM("생기부 표현 검사", "둥근따옴표·이중 공백·플랫폼명은 작성 중 자동 검사됩니다", null));
        HomeNotices.Add(new NoticeVM("백업 권장", "암호화 백업 파일을 주기적으로 내보내 개인 드라이브에 보관하세요", null));
    }

    /// <summary>
    /// Cuts to len characters plus an ellipsis, e.g. 35 characters with len 30 keep 30; shorter
    /// text is returned unchanged.
    /// </summary>
    private static string Truncate(string s, int len) => s.Length > len ? s[..len] + "…" : s;

    /// <summary>홈 화면 카드 클릭 → 해당 학생 열기</summary>
    public void OpenStudent(int sid)
    {
        // SelectBySid usually loads the student through the roster selection; the explicit load
        // covers a student the roster did not match.
        SelectBySid(sid);
        if (_currentSid != sid) { LoadStudent(sid); }
    }

    /// <summary>지금 보는 학생 번호</summary>
    public int CurrentSid => _currentSid;

    // 전체 비우기·예시 데이터
    [ObservableProperty] private string _wipeConfirmText = "";
    [ObservableProperty] private string _wipeMsg = "";
    [ObservableProperty] private bool _isDemoData;
    [ObservableProperty] private bool _canRestoreDemo;

    [RelayCommand]
    private void RestoreDemo()
    {
        try
        {
            bool restored;
            // RestoreDemoAsync returns false and adds nothing while any student data remains.
            using (var db = Program.OpenDb()) { restored = SeedData.RestoreDemoAsync(db).GetAwaiter().GetResult(); }
            WipeMsg = restored ? "✓ 예시 데이터를 다시 넣었습니다 — 전원 가상 인물입니다" : "⚠ 학생 자료가 남아 있어 넣지 않았습니다 — 먼저 비운 뒤에 눌러 주세요";
            // Same rebuild order as after an import, then the first row is selected.
            ReloadGradeClasses();
            LoadHome();
            LoadRoster();
            if (Roster.Count > 0) { SelectedRoster = Roster[0]; }
        }
        catch (Exception ex) { WipeMsg = "⚠ 실패: " + ex.Message; }
    }

    [RelayCommand]
    private void WipeAll()
    {
        // The typed word must match exactly after trimming before anything is deleted.
        if (WipeConfirmText.Trim() != "비우기") { WipeMsg = "⚠ 확인 칸에 '비우기'라고 입력해야 실행됩니다"; return; }
        try
        {
            StudentService.WipeResult w;
            using (var db = Program.OpenDb()) { w = new StudentService(db).WipeAllAsync().GetAwaiter().GetResult(); }
            // The confirmation box is cleared so another wipe needs the word typed again.
            WipeConfirmText = "";
            ReloadGradeClasses();
            WipeMsg = $"✓ 비웠습니다 — 학생 {w.Students}·성적 {w.Scores}·상담 {w.Counseling}·생기부 {w.Documents}건 삭제. 이제 실제 자료를 넣으면 됩니다 (예시 데이터는 옆의 '예시 데이터 다시 넣기'로 언제든 되돌릴 수 있어요)";
            LoadHome();
            LoadRoster();
            // The header fields are blanked since no student remains to show.
            SName = "";
            SSub = "";
            SMeta = "";
        }
        catch (Exception ex) { WipeMsg = "⚠ 실패: " + ex.Message; }
    }

    public (int, string, string?) AddExamForCurrent(string type)
    {
        try
        {
            using var db = Program.OpenDb();
            // First() throws InvalidOperationException when the current sid has no student, which
            // the catch returns as an error message.
            int grade = db.Students.Where(x => x.Sid == _currentSid).Select(x => x.Grade).First();
            string baseName = type == "모의" ? "새 모의고사" : "새 지필";
            int n = 1;
            // Picks the lowest unused number within this grade: with numbers 1 and 2 taken, the
            // new exam gets 3.
            while (db.Exams.Any(e => e.Grade == grade && e.Name == $"{baseName} {n}")) { n++; }
            string name = $"{baseName} {n}";
            int id = new StudentService(db).AddExamAsync(grade, name, type).GetAwaiter().GetResult();
            // Returns (new id, name, null) on success or (0, "", message) on failure; other
            // exception types propagate to the caller.
            return (id, name, null);
        }
        catch (InvalidOperationException ex) { return (0, "", ex.Message); }
    }

    public void RefreshStudent(int sid)
    {
        // LoadRoster clears the list, so the row is selected again before the detail and home
        // reload.
        ReloadGradeClasses();
        SelectBySid(sid);
        LoadRoster();
        SelectedRoster = Roster.FirstOrDefault(r => r.Sid == sid);
        LoadStudent(sid);
        LoadHome();
    }

    [RelayCommand]
    private void Move(string dir)
    {
        if (Roster.Count == 0) { return; }
        // FindIndex gives -1 when the current student is not listed, so "next" starts at the first
        // row.
        int i = Roster.ToList().FindIndex(r => r.Sid == _currentSid);
        // Wraps in both directions: with 5 rows, previous from index 0 gives ((-1 % 5) + 5) % 5 =
        // 4, and next from 4 gives 0.
        i = ((i + (dir == "next" ? 1 : -1)) % Roster.Count + Roster.Count) % Roster.Count;
        SelectedRoster = Roster[i];
    }

    private string BuildMatchLabel(string kw, bool isHope)
    {
        string head = isHope ? "진로희망 '" + kw + "' 학과" : "'" + kw + "' 검색";
        // An unknown average prints "-" in the label.
        return head + " · 내 내신 " + (_naesinAverage?.ToString("0.00") ?? "-")
            + "등급 기준 · 컷 = 작년 합격자 하위 70% 지점의 등급 · 지원권=합격선 안 / 근접=0.3차 이내 / 도전=그 밖 — 참고용, 최종 확인은 대학 요강";
    }

    [RelayCommand]
    private void SearchUnivMatch()
    {
        string q = UnivMatchQuery.Trim();
        // An empty query does nothing and keeps the previous results.
        if (q.Length == 0) { return; }
        using var db = Program.OpenDb();
        // The service returns the keyword it matched together with the rows, and the label shows
        // that keyword.
        var (kw, rows) = new UnivDataService(db).MatchForHopeAsync(q, _naesinAverage).GetAwaiter().GetResult();
        UnivMatches.Clear();
        foreach (var m in rows)
        {
            // The verdict picks background and text colors; any other verdict gets a transparent
            // badge.
            var (bg, fg) = m.Verdict switch
            {
                "지원권" => ("#E7F4EA", "#1c7a35"),
                "근접" => ("#FFF6E0", "#946200"),
                "도전" => ("#FBE3D2", "#7A3B1D"),
                _ => ("Transparent", "#898781"),
            };
            UnivMatches.Add(new UnivMatchVM(m.Univ, m.Unit, m.Track, m.Ratio, m.Avg, m.Cut, m.Verdict, bg, fg));
        }
        // No rows means the query matched nothing in the admissions data, so a hint replaces the
        // label.
        UnivMatchLabel = rows.Count > 0 ? BuildMatchLabel(kw, false) : "'" + q + "' — 입결 자료에 없는 학과입니다. 다른 표기(예: 간호, 물리치료)로 검색해보세요.";
    }

    [RelayCommand]
    private async Task ConnectAccountAsync()
    {
        // Only a minimal check: the email must contain '@' and the password must be non-empty.
        if (!AccEmail.Contains('@')) { AccMsg = "이메일 형식을 확인하세요"; return; }
        if (AccPass.Length == 0) { AccMsg = "비밀번호를 입력하세요"; return; }
        AccBusy = true;
        try
        {
            var st = await LicenseService.ConnectAsync(Program.DbPath, AccEmail.Trim(), AccPass);
            // The password is cleared only after a successful connect; on failure it stays for
            // another try.
            AccPass = "";
            AccMsg = st.IsEarlyAccess ? "✓ 연결됐어요 — 얼리액세스라 전 기능을 무료로 쓸 수 있어요" : "✓ 연결됐어요 — " + st.TierLabel + " 요금제";
            using (var db = Program.OpenDb()) { AuditService.Log(db, "계정연결", st.Email); }
            // Reloads the home so the license line shows the new tier.
            LoadHome();
        }
        catch (InvalidOperationException ex) { AccMsg = "⚠ " + ex.Message; }
        catch (HttpRequestException) { AccMsg = "⚠ 서버에 연결할 수 없습니다 — 인터넷 확인"; }
        catch (TaskCanceledException) { AccMsg = "⚠ 서버 응답이 없습니다 — 잠시 후 다시"; }
        finally { AccBusy = false; }
    }

    [RelayCommand]
    private void DisconnectAccount()
    {
        // Reloads the home afterwards so the license line shows the free plan.
        LicenseService.Disconnect(Program.DbPath);
        AccMsg = "연결을 해제했어요 — 무료로 계속 쓸 수 있습니다";
        LoadHome();
    }

    /// <summary>
    /// Trims and returns null for blank input, e.g. "  " becomes null and " a " becomes "a".
    /// </summary>
    private static string? Nul(string s) => s.Trim().Length != 0 ? s.Trim() : null;

    [RelayCommand]
    private void EditLog(LogVM log)
    {
        // Keeping the log id makes the next SaveLog update this log instead of adding one.
        _editingLogId = log.Id;
        NewLog = log.Content;
        LogButtonText = "수정 저장";
    }

    [RelayCommand]
    private void DeleteLog(LogVM log)
    {
        if (!IsWritable) { return; }
        using (var db = Program.OpenDb()) { new StudentService(db).DeleteCounselingAsync(log.Id).GetAwaiter().GetResult(); }
        // If the deleted log was open in the editor, the editor resets so a save cannot target the
        // removed id.
        if (_editingLogId == log.Id)
        {
            _editingLogId = 0;
            NewLog = "";
            LogButtonText = "저장";
        }
        LoadStudent(_currentSid);
        LoadRoster();
    }

    public void RunSetPhoto(string path)
    {
        // Needs a loaded student and writable state; the detail reload shows the new photo.
        if (!IsWritable || _currentSid == 0) { return; }
        using (var db = Program.OpenDb()) { new StudentService(db).SetPhotoAsync(_currentSid, path).GetAwaiter().GetResult(); }
        LoadStudent(_currentSid);
    }

    [RelayCommand]
    private void SaveLog()
    {
        string text = NewLog.Trim();
        // Blank text, no student or read-only state make the save do nothing.
        if (text.Length == 0 || _currentSid == 0 || !IsWritable) { return; }
        using var db = Program.OpenDb();
        var svc = new StudentService(db);
        if (_editingLogId != 0) { svc.UpdateCounselingAsync(_editingLogId, text).GetAwaiter().GetResult(); }
        else { svc.AddCounselingAsync(_currentSid, text).GetAwaiter().GetResult(); }
        _editingLogId = 0;
        LogButtonText = "저장";
        NewLog = "";
        // The sid is kept in a local because LoadRoster clears and refills the list the selection
        // comes from; the student is then reselected, reloaded and the home counts refreshed.
        int sid = _currentSid;
        LoadRoster();
        SelectedRoster = Roster.FirstOrDefault(r => r.Sid == sid);
        LoadStudent(sid);
        LoadHome();
    }

    public void LoadRoster()
    {
        using var db = Program.OpenDb();
        var rows = new StudentService(db).GetRosterAsync(GradeNo, ClassNo).GetAwaiter().GetResult();
        Roster.Clear();
        foreach (var r in rows)
            Roster.Add(new RosterVM(r.Sid, r.Num, r.Name,
                r.Drop ? "⚠ 성적하락" : r.Counseled ? "✓ 상담" : "· 미상담",
                r.Drop ? "#d03b3b" : r.Counseled ? "#006300" : "#898781"));
        // Counseled over total in this class, e.g. 18 of 25 shows 18/25.
        Progress = $"상담 {rows.Count(r => r.Counseled)}/{rows.Count}";
    }

    private async Task GuideSearchLaterAsync(string kw, CancellationToken ct)
    {
        // Waits 250 ms; a newer keystroke cancels the wait and this call exits quietly.
        try { await Task.Delay(250, ct); }
        catch (TaskCanceledException) { return; }
        // Clearing the box restores the career-hope guides without a query.
        if (kw.Length == 0)
        {
            GuideField = _hopeGuideField;
            Fill(Guide, _hopeGuides);
            return;
        }
        // The query runs on the thread pool with its own context and returns at most 8 guides.
        var rows = await Task.Run(() =>
        {
            using var db = Program.OpenDb();
            return new StudentService(db).SearchGuidesAsync(kw, 8).GetAwaiter().GetResult();
        }, ct);
        // A newer search started while this one ran, so these results are dropped.
        if (ct.IsCancellationRequested) { return; }
        GuideField = rows.Count > 0 ? $"'{kw}' 검색 결과 {rows.Count}건" : "'" + kw + "' 검색 결과 없음";
        Fill(Guide, rows.Select(g => new GuideVM(g.University, g.Unit, g.Major, g.Core, g.Rec, g.Note)));
    }

    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        // Replaces the whole contents, so the view sees a clear followed by one add per item.
        target.Clear();
        foreach (var item in items) { target.Add(item); }
    }

    /// <summary>
    /// Picked subjects get a blue chip; others get a grey one with a dot separator.
    /// </summary>
    private static ChipVM Chip(EnrollChip e) => e.Picked
        ? new ChipVM(e.Subject + " " + e.Mark, "#EAF2FC", "#2a78d6", "#2a78d6")
        : new ChipVM(e.Subject + " · " + e.Mark, "#F4F4F2", "#52514e", "#E1E0D9");

    private static CellVM Cell(ScoreCell c, bool mock, bool useGrade9)
    {
        // Mock exams always use the 9-grade value; school exams use it only when UseGrade9 is on,
        // else the 5-grade value.
        int? grade = mock || useGrade9 ? c.Grade9 : c.Grade5;
        var (bg, fg) = GradePalette.Badge(grade, mock || useGrade9);
        // The sub-line shows the percentile for mock exams, or rank plus the grade on the other
        // scale for school exams.
        string sub = mock
            ? "백분위 " + (c.Percentile?.ToString("F0") ?? "-")
            : useGrade9
                ? (c.Rank?.ToString() ?? "-") + "등 · 5등급 " + (c.Grade5?.ToString() ?? "-")
                : (c.Rank?.ToString() ?? "-") + "등 · 9등급 " + (c.Grade9?.ToString() ?? "-");
        // Missing score or grade values display as "-".
        return new CellVM(c.Subject, c.Value?.ToString("F0") ?? "-", grade?.ToString() ?? "-", bg, fg, sub, c.Worse);
    }

    private void BuildSpark(List<double> avgs)
    {
        var pts = new Points();
        // At least two averages are needed to draw a line; fewer clear the points and both labels.
        if (avgs.Count >= 2)
        {
            for (int i = 0; i < avgs.Count; i++)
                pts.Add(new Point(10d + i * 540d / (avgs.Count - 1), 10d + (avgs[i] - 1d) / 4d * 90d));
            SparkFrom = avgs[0].ToString("F1");
            SparkTo = avgs[avgs.Count - 1].ToString("F1");
        }
        else { SparkFrom = SparkTo = ""; }
        // A new Points instance is assigned so the bound line redraws.
        SparkPoints = pts;
    }

    partial void OnSelectedRosterChanged(RosterVM? value)
    {
        // Reselecting the student already shown, or clearing the selection, skips the reload.
        if (value != null && value.Sid != _currentSid) { LoadStudent(value.Sid); }
    }

    partial void OnGuideSearchChanged(string value)
    {
        // Cancels the pending search before starting one for the new text.
        _guideDebounce?.Cancel();
        var cts = _guideDebounce = new CancellationTokenSource();
        _ = GuideSearchLaterAsync(value.Trim(), cts.Token);
    }

    partial void OnUseGrade9Changed(bool value)
    {
        // Reloads the detail so score cells switch scale.
        if (_currentSid != 0) { LoadStudent(_currentSid); }
    }

    partial void OnCatEnabledChanged(bool value)
    {
        // Skipped while LoadUiSettings assigns the stored value.
        if (_loadingSettings) { return; }
        try
        {
            using var db = Program.OpenDb();
            var setting = db.AppSettings.FirstOrDefault(a => a.Key == CatSettingKey);
            // Adds the row when missing, else updates it; save errors are ignored and the event
            // still fires so the UI follows the toggle.
            if (setting == null) { db.AppSettings.Add(new AppSetting { Key = CatSettingKey, Value = value ? "1" : "0" }); }
            else { setting.Value = value ? "1" : "0"; }
            db.SaveChanges();
        }
        catch (Exception) { }
        CatChanged?.Invoke(value);
    }

    partial void OnGradeNoChanged(int value)
    {
        // Classes must follow the grade before the roster loads; the export name properties are
        // re-announced since they depend on the pickers.
        SyncClassesForGrade();
        OnPropertyChanged(nameof(ScoreExportFileName));
        OnPropertyChanged(nameof(ClassExportFileName));
        LoadRoster();
        // If the open student is not in the new roster, the first row is selected, which loads
        // that student.
        if (Roster.Count > 0 && Roster.All(r => r.Sid != _currentSid)) { SelectedRoster = Roster[0]; }
    }

    partial void OnClassNoChanged(int value)
    {
        OnPropertyChanged(nameof(ScoreExportFileName));
        OnPropertyChanged(nameof(ClassExportFileName));
        LoadRoster();
        // Same rule as for a grade change: keep the open student if listed, else select the first
        // row.
        if (Roster.Count > 0 && Roster.All(r => r.Sid != _currentSid)) { SelectedRoster = Roster[0]; }
    }
}
