/*
 * Code-behind for the main window. Its click handlers open file pickers or modal editor windows
 * and pass the chosen path or result to the MainViewModel in DataContext. Most handlers first
 * check that DataContext is a MainViewModel and, where a student is needed, that CurrentSid is
 * nonzero. Dialog handlers record a Succeeded or Saved event in a local flag and refresh the view
 * model only after the dialog closes. Clock changes are posted to the UI thread, and a cat
 * companion is created once a view model is attached and disposed when the window closes.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Lime.App.Services;
using Lime.App.ViewModels;

namespace Lime.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared .xlsx filter used by every Excel open and save picker here. Because it is static, one
    /// instance serves all MainWindow instances.
    /// </summary>
    private static readonly FilePickerFileType XlsxType = new FilePickerFileType("엑셀 파일")
    {
        Patterns = ["*.xlsx"],
    };

    /// <summary>
    /// Created on the first view-model attach and set back to null on close. Calls go through ?.,
    /// so they do nothing while it is absent.
    /// </summary>
    private CatCompanion? _cat;

    public MainWindow()
    {
        InitializeComponent();

        _clock = new LessonClock();
        _clockText = this.FindControl<TextBlock>("ClockText")!;
        _clockLabel = this.FindControl<TextBlock>("ClockLabel")!;

        // Posting through Dispatcher.UIThread runs UpdateClock on the UI thread whichever thread
        // raises PropertyChanged, since the text controls may only be touched there.
        _clock.PropertyChanged += (_, _) => Dispatcher.UIThread.Post(UpdateClock);
        // Fills the clock text once right away instead of waiting for the first change
        // notification.
        UpdateClock();
        SetupTemplates();
        // DataContextChanged can fire again. The ??= keeps a single companion, and removing the
        // handler before adding it keeps exactly one OnCatChanged subscription on the new view
        // model.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not MainViewModel vm) return;
            _cat ??= new CatCompanion(this);
            vm.CatChanged -= OnCatChanged;
            vm.CatChanged += OnCatChanged;
            // Settings load after the subscription, so a CatChanged raised while loading already
            // reaches the companion.
            vm.LoadUiSettings();
        };
        // 창을 닫으면 마스코트도 함께 정리한다.
        Closed += (_, _) => { _cat?.Dispose(); _cat = null; };
    }

    private void OnCatChanged(bool on) => _cat?.SetEnabled(on);

    private async void OnImportClick(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "엑셀 가져오기 (시트 사본·나이스 성적일람표)",
            FileTypeFilter = [XlsxType],
        });
        // Only the first chosen file is used, and a cancelled picker returns an empty list.
        // DataContext is checked after the await, so the path goes to whichever view model is
        // current when the picker closes.
        if (files.Count > 0 && DataContext is MainViewModel vm)
            vm.RunImport(files[0].Path.LocalPath);
    }

    private async void OnScoreEditClick(object? sender, RoutedEventArgs e)
    {
        // A CurrentSid of 0 is treated as no student selected, so no editor opens.
        if (DataContext is not MainViewModel vm || vm.CurrentSid == 0) return;
        if (sender is not Button b) return;

        int examId;
        string title;
        bool mock;
        // CommandParameter carries the clicked row. A JipilRowVM opens the editor with mock false,
        // a MockRowVM with mock true, and any other value does nothing.
        if (b.CommandParameter is JipilRowVM j) { examId = j.ExamId; title = j.Exam; mock = false; }
        else if (b.CommandParameter is MockRowVM m) { examId = m.ExamId; title = m.Exam; mock = true; }
        else return;

        var vmEdit = new ScoreEditViewModel(vm.CurrentSid, examId, title, mock);
        var changed = false;
        // The flag flips only when the dialog raises Succeeded, so a cancelled edit skips the
        // student reload.
        vmEdit.Succeeded += () => changed = true;
        await new ScoreEditWindow(vmEdit).ShowDialog(this);
        if (changed) vm.RefreshStudent(vm.CurrentSid);
    }

    private async void OnAddExamClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.CurrentSid == 0) return;
        if (sender is not Button b) return;
        // Only the exact Tag "모의" selects that kind. Any other value, including null or a
        // non-string (as string gives null), falls back to "지필".
        var kind = b.Tag as string == "모의" ? "모의" : "지필";

        // A non-null err means no exam was added. The message goes to the score export status line
        // with a warning sign, and the editor is not opened.
        var (examId, title, err) = vm.AddExamForCurrent(kind);
        if (err is not null)
        {
            vm.ScoreExportResultText = "⚠ " + err;
            return;
        }

        var vmEdit = new ScoreEditViewModel(vm.CurrentSid, examId, title, kind == "모의");
        var changed = false;
        vmEdit.Succeeded += () => changed = true;
        await new ScoreEditWindow(vmEdit).ShowDialog(this);
        // 단원고사는 추가 직후에 점수를 안 넣어도 탭에 회차를 남긴다 — 바로 입력 창을 여니까
        vm.RefreshStudent(vm.CurrentSid);
    }

    private async void OnAddStudentClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        int? savedSid = null;
        // Null as the first argument makes this a new-student form. Class and grade are prefilled
        // from the current view only when students exist, and are otherwise left null.
        var vmEdit = new StudentEditViewModel(
            null,
            vm.HasStudents ? vm.ClassNo : null,
            vm.HasStudents ? vm.GradeNo : null);
        // Succeeded hands back the saved id, so the refresh targets the newly saved student rather
        // than CurrentSid.
        vmEdit.Succeeded += s => savedSid = s;
        var win = new StudentEditWindow(vmEdit);
        await win.ShowDialog(this);
        if (savedSid is { } id) vm.RefreshStudent(id);
    }

    private async void OnEditStudentClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.CurrentSid == 0) return;
        int? savedSid = null;
        // Edits the selected student by id, with no class or grade prefill.
        var vmEdit = new StudentEditViewModel(vm.CurrentSid, null, null);
        vmEdit.Succeeded += s => savedSid = s;
        var win = new StudentEditWindow(vmEdit);
        await win.ShowDialog(this);
        if (savedSid is { } id) vm.RefreshStudent(id);
    }

    // --- 관리(명부·교육과정·학적) ---
    private async void OnCurriculumClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // This window gives no success signal, so the selected student, if any, is refreshed after
        // every close.
        await new CurriculumWindow(new CurriculumViewModel()).ShowDialog(this);
        if (vm.CurrentSid != 0) vm.RefreshStudent(vm.CurrentSid);
    }

    private async void OnActivityManageClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        await new ActivityManageWindow(new ActivityManageViewModel()).ShowDialog(this);
        if (vm.CurrentSid != 0) vm.RefreshStudent(vm.CurrentSid);
    }

    private async void OnRosterEditClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        var vmEdit = new RosterEditViewModel(vm.GradeNo, vm.ClassNo);
        var saved = false;
        vmEdit.Saved += () => saved = true;
        await new RosterEditWindow(vmEdit).ShowDialog(this);
        // After a saved roster edit, the grade/class lists are reloaded before the roster is read,
        // and only then is the selected student refreshed.
        if (saved) { vm.ReloadGradeClasses(); vm.LoadRoster(); if (vm.CurrentSid != 0) vm.RefreshStudent(vm.CurrentSid); }
    }

    private async void OnEnrollEditClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.CurrentSid == 0) return;
        // The header joins name and id, e.g. name X and id 10203 give "X (10203)".
        var vmEdit = new EnrollEditViewModel(vm.CurrentSid, $"{vm.SName} ({vm.CurrentSid})");
        var changed = false;
        vmEdit.Succeeded += () => changed = true;
        await new EnrollEditWindow(vmEdit).ShowDialog(this);
        if (changed) vm.RefreshStudent(vm.CurrentSid);
    }

    private async void OnPhotoClick(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "학생 사진 선택",
            FileTypeFilter = [new FilePickerFileType("이미지") { Patterns = ["*.jpg", "*.jpeg", "*.png", "*.webp"] }],
        });
        if (files.Count > 0 && DataContext is MainViewModel vm) vm.RunSetPhoto(files[0].Path.LocalPath);
    }

    private async void OnTemplateSaveClick(object? sender, RoutedEventArgs e)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "lime 업로드 양식 저장",
            SuggestedFileName = "lime-업로드양식.xlsx",
            FileTypeChoices = [XlsxType],
        });
        // A cancelled save picker returns null, and nothing is written.
        if (file is null || DataContext is not MainViewModel vm) return;
        vm.SaveUploadTemplate(file.Path.LocalPath);
    }

    private async void OnCurriculumImportClick(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "학교 교육과정 편제표 (편제·편성표 .xlsx)",
            FileTypeFilter = [XlsxType],
        });
        if (files.Count > 0 && DataContext is MainViewModel vm)
            vm.RunCurriculumImport(files[0].Path.LocalPath);
    }

    // --- 엑셀 가져오기 형식 파악 도움 ---
    private void OnImportHelpClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.ShowImportHelp();
    }

    // --- 백업·복원 ---
    private async void OnBackupClick(object? sender, RoutedEventArgs e)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "백업 파일 저장",
            SuggestedFileName = Lime.Core.Services.BackupService.DefaultBackupName(),
            FileTypeChoices = [new FilePickerFileType("lime 백업") { Patterns = ["*.limebackup"] }],
        });
        if (file is null || DataContext is not MainViewModel vm) return;
        vm.RunBackup(file.Path.LocalPath);
    }

    private async void OnRestoreClick(object? sender, RoutedEventArgs e)
    {
        // Restore takes only the first chosen file, and a cancelled picker leaves the data
        // untouched.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "백업 파일에서 복원 (현재 데이터는 .before-restore로 보존됩니다)",
            FileTypeFilter = [new FilePickerFileType("lime 백업") { Patterns = ["*.limebackup"] }],
        });
        if (files.Count > 0 && DataContext is MainViewModel vm)
            vm.RunRestore(files[0].Path.LocalPath);
    }

    // 행을 누르면 바로 입력으로 — [성적 입력] 버튼을 따로 찾지 않게
    private void OnRosterTapped(object? sender, TappedEventArgs e)
    {
        // Only moves from tab 0 to tab 1. A tap while any other tab is selected keeps that tab.
        if (DataContext is MainViewModel vm && vm.SelectedTabIndex == 0)
            vm.SelectedTabIndex = 1;
    }

    /// <summary>내보내기 공통 — 저장 창을 띄워 경로를 정한 뒤 ViewModel에 넘긴다.</summary>
    private async Task SaveExportAsync(string title, string suggestedName, Action<MainViewModel, string> run)
    {
        // The try covers both the picker and the export call, so a failure in either becomes a
        // status message instead of escaping the async void callers.
        try
        {
            if (DataContext is not MainViewModel vm) return;
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = title,
                SuggestedFileName = suggestedName,
                FileTypeChoices = [XlsxType],
            });
            if (file is not null) run(vm, file.Path.LocalPath);
        }
        catch (Exception ex)   // 창이 열리면서 실패하던 것을 드러낸다 — 진단용
        {
            // DataContext is checked again here because the failure may come before vm was bound.
            // The message always lands in ScoreExportResultText, even for student or class
            // exports.
            if (DataContext is MainViewModel vm)
                vm.ScoreExportResultText = "내려받기 실패: " + ex.Message;
        }
    }

    private async void OnStudentExportClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            await SaveExportAsync("이 학생 데이터 저장", vm.StudentExportFileName, (v, p) => v.RunStudentExport(p));
    }

    private async void OnClassExportClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            await SaveExportAsync("반 전체 데이터 저장", vm.ClassExportFileName, (v, p) => v.RunClassExport(p));
    }

    private async void OnScoreExportClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            await SaveExportAsync("반 성적 엑셀 저장", vm.ScoreExportFileName, (v, p) => v.RunScoreExport(p));
    }

    private async void OnNeisUploadClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "나이스 내려받기 양식 업로드",
                FileTypeFilter = [XlsxType],
            });
            if (files.Count > 0 && DataContext is MainViewModel vm)
                vm.Setuk.UploadNeisTemplate(files[0].Path.LocalPath);
        }
        catch (Exception ex) { ShowNeisError(ex); }
    }

    private async void OnNeisDownloadClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // When SuggestedOutName is null, no save picker opens. Otherwise it becomes the
            // default file name.
            if (DataContext is not MainViewModel vm || vm.Setuk.SuggestedOutName is not { } suggested) return;
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "작성완료 엑셀 저장",
                SuggestedFileName = suggested,
                FileTypeChoices = [XlsxType],
            });
            // Only a confirmed save location reaches DownloadNeisResult. Exceptions from it go to
            // ShowNeisError like those from the picker.
            if (file is not null) vm.Setuk.DownloadNeisResult(file.Path.LocalPath);
        }
        catch (Exception ex) { ShowNeisError(ex); }
    }

    private async void OnBundleExportClick(object? sender, RoutedEventArgs e)
    {
        // A selected bundle is required, because its Name plus ".limedoc" forms the suggested file
        // name.
        if (DataContext is not MainViewModel vm || vm.Setuk.SelectedBundle is null) return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "항목 파일로 내보내기 (다른 선생님께 전달)",
            SuggestedFileName = vm.Setuk.SelectedBundle.Name + ".limedoc",
            FileTypeChoices = [new FilePickerFileType("lime 생기부 항목") { Patterns = ["*.limedoc"] }],
        });
        if (file is not null) vm.Setuk.RunExportBundle(file.Path.LocalPath);
    }

    private async void OnBundleImportClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "받은 항목 파일 가져오기",
            FileTypeFilter = [new FilePickerFileType("lime 생기부 항목") { Patterns = ["*.limedoc"] }],
        });
        // Only the first picked .limedoc file is imported.
        if (files.Count > 0) vm.Setuk.RunImportBundle(files[0].Path.LocalPath);
    }

    /// <summary>
    /// Writes the exception message into the Setuk export summary in red and sets HasExportReport,
    /// so failures from both NEIS handlers use the same summary fields.
    /// </summary>
    private void ShowNeisError(Exception ex)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.Setuk.ExportSummary = "실패: " + ex.Message;
            vm.Setuk.ExportSummaryColor = "#d03b3b";
            vm.Setuk.HasExportReport = true;
        }
    }
}
