/*
 * Drives the app's view models and windows on the Avalonia headless platform over temporary
 * vaults, sharing the server collection. Demo points the static Program.DbPath and
 * Program.SessionPassword at a new vault, prepares it and seeds demo data, so every test starts
 * from the same roster. UI tests show a MainWindow and call Dispatcher.UIThread.RunJobs before
 * reading controls, so that queued binding and layout work has run. Two plain Facts run outside
 * the UI thread: the lesson clock test, and a test that starts the built app as a separate process
 * to render a screenshot.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ClosedXML.Excel;
using Lime.App;
using Lime.App.Controls;
using Lime.App.Services;
using Lime.App.ViewModels;
using Lime.App.Views;
using Lime.Core.Data;
using Lime.Core.Services;

[assembly: AvaloniaTestApplication(typeof(Lime.Tests.TestApp))]

namespace Lime.Tests;

public static class TestApp
{
    /// <summary>
    /// The app is built on the headless platform, so windows can be shown and laid out without a
    /// display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Lime.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The app's own view models and windows over a temp vault, as a session after unlock.</summary>
[Collection("server")]
public class AppTests
{
    /// <summary>
    /// LIME_SERVER is reset for every test, because Program and LicenseService read it and tests in
    /// the shared collection change it.
    /// </summary>
    public AppTests(StandInServer srv) { _srv = srv; Environment.SetEnvironmentVariable("LIME_SERVER", srv.Url); }

    readonly StandInServer _srv;

    static TestVault Demo()
    {
        var v = new TestVault();
        // Program.DbPath and Program.SessionPassword are static and shared by every test, so each
        // Demo call overwrites them before opening the database.
        Program.DbPath = v.DbPath;
        Program.SessionPassword = TestVault.Password;
        using var db = Program.OpenDb();
        Program.PrepareDb(db);
        SeedData.SeedAsync(db).GetAwaiter().GetResult();
        return v;
    }

    static string Temp(TestVault v, string name) => Path.Combine(v.Dir, name);

    [AvaloniaFact]
    public async Task First_run_setup_then_unlock_counts_a_wrong_password_and_change_rekeys_vault_and_account()
    {
        using var v = new TestVault();
        // The database path is inside a folder that does not exist yet, so setup has to create it.
        Program.DbPath = Temp(v, Path.Combine("new", "lime.db")); // a data folder that does not exist yet
        // With no session password the LoginViewModel is in setup mode, as IsSetup confirms.
        Program.SessionPassword = null;
        string email = $"{Guid.NewGuid():N}@school.kr";
        var setup = new LoginViewModel { Email = email, Password = "password-1", Confirm = "password-1", SeedDemo = false, Name = "이수진" };
        int done = 0;
        setup.Succeeded += () => done++;
        Assert.True(setup.IsSetup);
        await setup.SubmitCommand.ExecuteAsync(null);
        Assert.Equal(1, done);
        Assert.True(VaultService.TryOpen(Program.DbPath, "password-1"));
        using (var db = Program.OpenDb())
            Assert.Equal(("1", "이수진", false), (db.AppSettings.Single(a => a.Key == "seed.disabled").Value, db.AppSettings.Single(a => a.Key == "teacher.name").Value, db.Students.Any()));

        var unlock = new LoginViewModel { Password = "wrong-pass" };
        unlock.Succeeded += () => done++;
        Assert.Equal((true, email), (unlock.IsUnlock, unlock.AccountEmail));
        await unlock.SubmitCommand.ExecuteAsync(null);
        // The wrong unlock password is counted, and the status reports the first consecutive
        // failure.
        Assert.Contains("연속 1회", unlock.Status);
        unlock.Password = "password-1";
        await unlock.SubmitCommand.ExecuteAsync(null);
        // The correct password raises Succeeded a second time and resets the failure count to 0.
        Assert.Equal((2, 0), (done, VaultService.FailCount(Program.DbPath)));

        var change = new LoginViewModel();
        change.ToggleChangeCommand.Execute(null);
        (change.Current, change.Password, change.Confirm) = ("wrong-pass", "password-2", "password-2");
        change.Succeeded += () => done++;
        await change.SubmitCommand.ExecuteAsync(null);
        // A wrong current password does not raise Succeeded, but it adds one to the vault's
        // failure count.
        Assert.Equal((2, 1), (done, VaultService.FailCount(Program.DbPath))); // a wrong current password counts as an unlock failure
        change.Current = "password-1";
        await change.SubmitCommand.ExecuteAsync(null);
        Assert.Equal((3, 0), (done, VaultService.FailCount(Program.DbPath)));
        Assert.False(VaultService.TryOpen(Program.DbPath, "password-1"));
        Assert.True(VaultService.TryOpen(Program.DbPath, "password-2"));
        // This connect succeeds only because the password change also updated the server account
        // to password-2.
        await LicenseService.ConnectAsync(Program.DbPath, email, "password-2");
    }

    [AvaloniaFact]
    public void Student_detail_fills_for_a_demo_student_and_clears_for_an_unknown_one()
    {
        using var v = Demo();
        var vm = new MainViewModel();
        // The view opens on the first demo student, 10101.
        Assert.Equal(10101, vm.CurrentSid);
        Assert.NotEmpty(vm.SName);
        Assert.All(vm.JipilRows, r => Assert.Equal(vm.JipilHeader.Count, r.Cells.Count));
        Assert.NotEmpty(vm.MockRows);
        Assert.True(vm.HasNaesin);
        Assert.Contains(vm.Career, c => c.K == "진로희망 6월" && c.V == "물리치료사");
        Assert.True(vm.HasUnivMatch);
        Assert.NotEmpty(vm.Guide);
        Assert.NotEmpty(vm.Enroll1);
        Assert.NotEqual("", vm.KpiAvg);

        vm.OpenStudent(99999);
        // An unknown sid clears the name, the exam rows and the logs and sets CurrentSid to 0.
        Assert.Equal((0, "", 0, 0), (vm.CurrentSid, vm.SName, vm.JipilRows.Count, vm.Logs.Count));
    }

    [AvaloniaFact]
    public void Grade_class_and_prev_next_walk_the_roster()
    {
        using var v = Demo();
        var vm = new MainViewModel { ClassNo = 2 };
        // The class is the middle two digits of the sid. For example, 10201 / 100 is 102, and 102
        // % 100 is 2.
        Assert.All(vm.Roster, r => Assert.Equal(2, r.Sid / 100 % 100));
        Assert.Equal(10201, vm.CurrentSid);
        vm.MoveCommand.Execute("next");
        Assert.Equal(10202, vm.CurrentSid);
        vm.MoveCommand.Execute("prev");
        vm.MoveCommand.Execute("prev");
        // Two prev steps from 10202 go to 10201 and then wrap to the last student on the roster.
        Assert.Equal(vm.Roster[^1].Sid, vm.CurrentSid);
        Assert.StartsWith("상담 ", vm.Progress);

        // A new grade rebuilds the grade list, and a grade with other classes the class list: the pickers show the current values again.
        var w = new MainWindow { DataContext = vm };
        w.Show();
        new StudentEditViewModel(null, 1, 2) { Num = "1", Name = "새학생" }.SaveCommand.Execute(null);
        vm.RefreshStudent(vm.CurrentSid);
        var pickers = w.GetVisualDescendants().OfType<ComboBox>().Take(2).ToList();
        // RunJobs runs queued binding work first, so the pickers' SelectedItem reflects the view
        // model's current values.
        int?[] Shown() { Dispatcher.UIThread.RunJobs(); return [.. pickers.Select(c => (int?)c.SelectedItem)]; }
        Assert.Equal([1, 2], Shown());
        vm.ClassNo = 1;
        vm.GradeNo = 2;
        Assert.Equal([2, 1], Shown());
        // After the lists are rebuilt, neither picker is left showing a validation error.
        Assert.DoesNotContain(pickers, DataValidationErrors.GetHasErrors);
        w.Close();
    }

    [AvaloniaFact]
    public void Counseling_note_is_added_edited_and_deleted_and_the_roster_flag_follows()
    {
        using var v = Demo();
        var vm = new MainViewModel();
        // The chosen student is uncounseled and not in the drop list.
        int sid = vm.HomeUncounseled.First(h => vm.HomeDrops.All(d => d.Sid != h.Sid)).Sid;
        vm.GoStudentCommand.Execute(sid);
        vm.NewLog = "진로 상담 — 희망 학과 확인";
        vm.SaveLogCommand.Execute(null);
        Assert.Equal("진로 상담 — 희망 학과 확인", Assert.Single(vm.Logs).Content);
        // Saving the first note changes the roster flag to counseled. Deleting the only note below
        // turns it back to "· 미상담".
        Assert.Equal("✓ 상담", vm.Roster.Single(r => r.Sid == sid).Flag);

        vm.EditLogCommand.Execute(vm.Logs[0]);
        vm.NewLog = "고친 내용";
        vm.SaveLogCommand.Execute(null);
        Assert.Equal("고친 내용", Assert.Single(vm.Logs).Content);
        vm.DeleteLogCommand.Execute(vm.Logs[0]);
        Assert.Empty(vm.Logs);
        Assert.Equal("· 미상담", vm.Roster.Single(r => r.Sid == sid).Flag);
    }

    [AvaloniaFact]
    public void A_new_exam_gets_a_free_name_and_its_scores_show_in_the_table()
    {
        using var v = Demo();
        var vm = new MainViewModel();
        var (id, name, err) = vm.AddExamForCurrent("지필");
        // The first new exam gets the name "새 지필 1". Adding another while it exists gives "새 지필
        // 2".
        Assert.Equal(("새 지필 1", null), (name, err));
        Assert.Equal("새 지필 2", vm.AddExamForCurrent("지필").Item2);
        var edit = new ScoreEditViewModel(vm.CurrentSid, id, name, false);
        (edit.Cells[0].Subject, edit.Cells[0].Value, edit.Cells[0].Grade) = ("공통국어1", "91", "1");
        edit.SaveCommand.Execute(null);
        Assert.StartsWith("✓ 저장 1과목", edit.Msg);
        vm.RefreshStudent(vm.CurrentSid);
        // The saved score shows in the table only after RefreshStudent reloads the student.
        Assert.Equal("91", vm.JipilRows.Single(r => r.Exam == name).Cells.Single(c => c.Subject == "공통국어1").Big);
    }

    [AvaloniaFact]
    public void Student_is_added_refused_on_a_taken_number_and_edited_with_a_photo()
    {
        using var v = Demo();
        var add = new StudentEditViewModel(null, 1, 1) { Num = "20", Name = " 새학생 " };
        int saved = 0;
        add.Succeeded += s => saved = s;
        add.SaveCommand.Execute(null);
        // Grade 1, class 1, number 20 gives sid 10120.
        Assert.Equal(10120, saved);
        var dup = new StudentEditViewModel(null, 1, 1) { Num = "20", Name = "또학생" };
        dup.SaveCommand.Execute(null);
        // A second student with the same number is refused with a warning message.
        Assert.StartsWith("⚠", dup.Msg);

        string png = Temp(v, "p.png");
        File.WriteAllBytes(png, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
        var edit = new StudentEditViewModel(10120) { Num = "21", Hope = "간호사" };
        edit.SetPickedPhoto(png);
        edit.Succeeded += s => saved = s;
        edit.SaveCommand.Execute(null);
        // Changing the number to 21 moves the student to sid 10121. The name saved with
        // surrounding spaces reads back trimmed.
        Assert.Equal(10121, saved);
        var vm = new MainViewModel();
        vm.RefreshStudent(10121);
        Assert.Equal(("새학생", true), (vm.SName, vm.HasPhoto));

        // Through the main window's button and dialog, the main window shows the new student at once.
        var w = new MainWindow { DataContext = vm };
        w.Show();
        // RaiseEvent clicks the button without pointer input. RunJobs then lets the dialog open as
        // a window owned by the main window.
        w.GetVisualDescendants().OfType<Button>().First(b => b.Content is "+ 학생 등록").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        var dialog = (StudentEditViewModel)w.OwnedWindows.Single().DataContext!;
        (dialog.Num, dialog.Name) = ("22", "창학생");
        dialog.SaveCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        // Saving in the dialog makes the main view model select the new student at once.
        Assert.Equal((10122, "창학생"), (vm.CurrentSid, vm.SName));
        Assert.Contains(vm.Roster, r => r.Sid == 10122);
        w.Close();
    }

    [AvaloniaFact]
    public void Roster_table_bulk_set_and_find_replace_save_only_changed_rows()
    {
        using var v = Demo();
        var r = new RosterEditViewModel(1, 1);
        bool saved = false;
        r.Saved += () => saved = true;
        r.Rows[0].Picked = r.Rows[1].Picked = true;
        (r.ApplyField, r.ApplyValue) = ("동아리", "연극부");
        r.ApplyToPickedCommand.Execute(null);
        r.SaveCommand.Execute(null);
        // Only the two picked rows changed, so the save reports two students.
        Assert.Equal(("✓ 2명 저장했습니다", true), (r.Msg, saved));
        (r.FindField, r.FindText, r.ReplaceText) = ("동아리", "연극", "방송");
        r.ReplaceAllCommand.Execute(null);
        r.SaveCommand.Execute(null);
        // Replacing "연극" with "방송" turns "연극부" into "방송부". A fresh view model reads this back from
        // the database.
        Assert.Equal("방송부", new RosterEditViewModel(1, 1).Rows[1].Club);
    }

    [AvaloniaFact]
    public void Activity_is_added_and_its_participants_saved()
    {
        using var v = Demo();
        var a = new ActivityManageViewModel { NewActivityName = "수학 골든벨" };
        a.AddActivityCommand.Execute(null);
        Assert.Equal("수학 골든벨", a.SelectedActivity!.Name);
        a.SelectedScope = "1학년 2반";
        a.Students[0].Joined = a.Students[1].Joined = true;
        a.SaveCommand.Execute(null);
        // Two students joined and none were removed, and the activity label shows the new count.
        Assert.Equal("✓ 참여 추가 2명 · 해제 0명", a.Msg);
        Assert.Equal("수학 골든벨  (2명)", a.SelectedActivity!.Label);
    }

    [AvaloniaFact]
    public void Curriculum_is_edited_imported_and_an_enrolment_saved()
    {
        using var v = Demo();
        var c = new CurriculumViewModel { Grade = 2, NewSubject = "물리학", NewGroup = "과학", NewCredit = "4" };
        c.AddCommand.Execute(null);
        Assert.Equal("물리학", Assert.Single(c.Subjects).Subject);
        c.DeleteCommand.Execute(c.Subjects[0]);
        Assert.Empty(c.Subjects);

        string path = Temp(v, "편제표.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("편제");
            // The header row lists the columns the import reads: subject group, kind, subject,
            // category, credits and the two second-year semesters.
            string[] head = ["교과(군)", "과목구분", "과목", "구분", "학점", "2-1", "2-2"];
            for (int i = 0; i < head.Length; i++) ws.Cell(1, i + 1).Value = head[i];
            ws.Cell(2, 1).Value = "과학"; ws.Cell(2, 2).Value = "일반"; ws.Cell(2, 3).Value = "화학"; ws.Cell(2, 4).Value = "선택"; ws.Cell(2, 5).Value = 4; ws.Cell(2, 6).Value = 4;
            wb.SaveAs(path);
        }
        var vm = new MainViewModel();
        vm.RunCurriculumImport(path);
        Assert.StartsWith("✓ 편제표 가져오기 완료", vm.ImportResultText);

        var e = new EnrollEditViewModel(10101, "김서윤");
        bool ok = false;
        e.Succeeded += () => ok = true;
        e.Sem1[0].Picked = false;
        e.SaveCommand.Execute(null);
        // Enroll1 is read only after RefreshStudent has reloaded the saved enrolment.
        vm.RefreshStudent(10101);
        Assert.True(ok);
        Assert.Contains(vm.Enroll1, chip => chip.Text.StartsWith(e.Sem1[0].Subject.Subject + " · "));
    }

    [AvaloniaFact]
    public void Upload_template_round_trips_through_import_and_the_exports_write_files()
    {
        using var v = Demo();
        var vm = new MainViewModel();
        string tpl = Temp(v, "양식.xlsx");
        vm.SaveUploadTemplate(tpl);
        using (var wb = new XLWorkbook(tpl))
        {
            var ws = wb.Worksheet("학생");
            // One student row is written into the template's "학생" sheet: sid 20105 in grade 2.
            ws.Cell(2, 1).Value = 20105;
            ws.Cell(2, 2).Value = "전학생";
            wb.Save();
        }
        vm.RunImport(tpl);
        Assert.StartsWith("✓ 가져오기 완료 — 학생 1명", vm.ImportResultText);
        // Importing a grade 2 student adds 2 to the grade list.
        Assert.Contains(2, vm.Grades);
        vm.ShowImportHelp();
        Assert.Contains("10307", vm.ImportResultText);

        vm.RunScoreExport(Temp(v, "s.xlsx"));
        Assert.StartsWith("✓ 1반 8명", vm.ScoreExportResultText); // 2학년 1반's student is not in 1학년 1반's files
        vm.RunStudentExport(Temp(v, "st.xlsx"));
        Assert.StartsWith("✓ ", vm.ScoreExportResultText);
        vm.RunClassExport(Temp(v, "c.xlsx"));
        Assert.StartsWith("✓ 1반 전체 8명", vm.ScoreExportResultText);
        Assert.True(File.Exists(Temp(v, "s.xlsx")) && File.Exists(Temp(v, "st.xlsx")) && File.Exists(Temp(v, "c.xlsx")));
    }

    [AvaloniaFact]
    public void Backup_then_wipe_then_restore_brings_the_students_back_and_demo_can_be_put_back()
    {
        using var v = Demo();
        var vm = new MainViewModel();
        vm.RunBackup(Temp(v, "b.limebackup"));
        // The demo vault holds 24 students in all.
        Assert.StartsWith("✓ 백업 완료 — 학생 24명", vm.BackupResultText);

        vm.WipeConfirmText = "지우기";
        vm.WipeAllCommand.Execute(null);
        // Any confirm text other than "비우기" is refused; the version with surrounding spaces is
        // accepted.
        Assert.StartsWith("⚠", vm.WipeMsg);
        vm.WipeConfirmText = " 비우기 ";
        vm.WipeAllCommand.Execute(null);
        Assert.Equal((false, true, 0), (vm.HasStudents, vm.CanRestoreDemo, vm.Roster.Count));

        vm.RunRestore(Temp(v, "b.limebackup"));
        Assert.StartsWith("✓ 복원 완료 — 학생 24명", vm.BackupResultText);
        // Restoring first keeps a copy of the current vault with the ".before-restore" suffix.
        Assert.True(File.Exists(v.DbPath + ".before-restore"));
        Assert.Equal((true, 1, 3), (vm.HasStudents, vm.GradeNo, vm.Classes.Count)); // the pickers follow the restored vault
        vm.RestoreDemoCommand.Execute(null);
        // Demo data cannot be put back while students remain, so the vault is wiped again first.
        Assert.StartsWith("⚠ 학생 자료가 남아 있어", vm.WipeMsg);
        vm.WipeConfirmText = "비우기";
        vm.WipeAllCommand.Execute(null);
        vm.RestoreDemoCommand.Execute(null);
        Assert.Equal((true, 8), (vm.IsDemoData, vm.Roster.Count));

        Program.SessionPassword = null; // no unlocked session: no backup under a built-in password
        vm.RunBackup(Temp(v, "n.limebackup"));
        Assert.False(File.Exists(Temp(v, "n.limebackup")));
    }

    [AvaloniaFact]
    public void Setuk_text_is_checked_saved_and_items_managed()
    {
        using var v = Demo();
        var vm = new MainViewModel();
        var s = vm.Setuk;
        s.Body = "“따옴표”가 들어간  본문";
        // The curly quotes and the double space in the body produce two warnings.
        Assert.Equal(2, s.Warnings.Count);
        s.AddFieldCommand.Execute(null);
        s.Fields[0].Title = " 주제 ";
        s.Fields[0].Value = "독서";
        s.SaveClearCommand.Execute(null);
        Assert.Equal(["주제"], s.SelectedBundle!.FieldTitles);
        // The field title is saved trimmed, and the value is still shown under it.
        Assert.Equal("독서", s.Fields[0].Value); // kept under the trimmed title
        Assert.StartsWith("✓ 작성", s.BundleStudents.Single(b => b.Sid == 10101).StatusText);

        // A student opened from the status list is selected, so save-next moves on from them; two fields titled alike still save.
        s.OpenStudentCommand.Execute(10203);
        // Opening 10203 from the status list switches the class picker to 2 and selects that
        // student.
        Assert.Equal((2, 10203, 10203), (vm.ClassNo, vm.SelectedRoster!.Sid, vm.CurrentSid));
        s.AddFieldCommand.Execute(null);
        (s.Fields[^1].Title, s.Fields[^1].Value) = ("주제", "과학");
        s.SaveNextCommand.Execute(null);
        Assert.Equal(10204, vm.CurrentSid);
        s.DeleteBundleCommand.Execute(null);
        // A bundle that already has written text is not deleted.
        Assert.StartsWith("⚠ 본문이 작성된", s.BundleMsg);

        s.ApplyPresetCommand.Execute(SetukViewModel.Presets[2]);
        s.AddBundleCommand.Execute(null);
        Assert.Equal(("진로연구", 750), (s.SelectedBundle!.Name, s.SelectedBundle.ByteLimit));
        s.ApplyPresetCommand.Execute(SetukViewModel.Presets[2]);
        s.AddBundleCommand.Execute(null);
        // Adding the same preset bundle a second time fails, and the delete then removes the one
        // added.
        Assert.StartsWith("추가 실패", s.BundleMsg);
        s.DeleteBundleCommand.Execute(null);
        Assert.Equal("✓ 삭제됨", s.BundleMsg);
    }

    [AvaloniaFact]
    public void Neis_form_preview_lists_each_row_and_download_fills_the_texts()
    {
        using var v = Demo();
        var vm = new MainViewModel();
        string[] names;
        using (var db = Program.OpenDb()) names = [.. new[] { 10101, 10104 }.Select(sid => db.Students.Single(x => x.Sid == sid).Name)];
        string form = Temp(v, "나이스.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("양식");
            // The form has a header and three rows: two real demo students and a "9/9" row with a
            // made-up name.
            object[][] rows = [["학년", "반/번호", "성명", "세부능력 및 특기사항"], [1, "1/1", names[0], ""], [1, "1/4", names[1], ""], [1, "9/9", "없는학생", ""]];
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < 4; c++) ws.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
            wb.SaveAs(form);
        }
        vm.Setuk.UploadNeisTemplate(form);
        Assert.True(vm.Setuk.HasNeisTemplate);
        Assert.Equal(3, vm.Setuk.ExportLines.Count);
        // Only 10104 is listed as missing, and the summary shows the failure colour.
        Assert.Equal(10104, Assert.Single(vm.Setuk.NeisMissing).Sid);
        Assert.Equal("#d03b3b", vm.Setuk.ExportSummaryColor);

        string outPath = Temp(v, vm.Setuk.SuggestedOutName!);
        vm.Setuk.DownloadNeisResult(outPath);
        using var done = new XLWorkbook(outPath);
        // Row 2 (10101) gets its text filled; row 3 (10104) stays empty.
        Assert.NotEmpty(done.Worksheet(1).Cell(2, 4).GetString());
        Assert.Empty(done.Worksheet(1).Cell(3, 4).GetString());
    }

    [AvaloniaFact]
    public void Bundle_texts_exchange_through_a_password_file()
    {
        using var v = Demo();
        var s = new MainViewModel().Setuk;
        string file = Temp(v, "x.limedoc");
        s.ExchangePass = "short";
        s.RunExportBundle(file);
        // An exchange password shorter than six characters is rejected before anything is written.
        Assert.StartsWith("교환 암호는 6자 이상", s.BundleMsg);
        s.ExchangePass = "secret-123";
        s.RunExportBundle(file);
        Assert.StartsWith("✓ '공통국어1 세특' 3명 내보냄", s.BundleMsg);
        s.RunImportBundle(file);
        Assert.Equal("✓ '공통국어1 세특' 반영 3명", s.BundleMsg);
        s.ExchangePass = "wrong-pass";
        s.RunImportBundle(file);
        // The wrong password makes the import fail, and the message carries the error.
        Assert.StartsWith("가져오기 실패: ", s.BundleMsg);
    }

    [AvaloniaFact]
    public async Task University_search_and_admission_match_fill_their_lists()
    {
        using var v = Demo();
        var vm = new MainViewModel();
        await vm.UnivSearch.PickCommand.ExecuteAsync("물리치료");
        Assert.NotEmpty(vm.UnivSearch.Results);
        Assert.NotEmpty(vm.UnivSearch.Related);
        Assert.True(vm.UnivSearch.HasRefs && vm.UnivSearch.HasMajors);
        Assert.StartsWith("'물리치료' ", vm.UnivSearch.Summary);

        vm.UnivMatchQuery = "간호";
        vm.SearchUnivMatchCommand.Execute(null);
        // Every match carries one of the three verdict labels.
        Assert.All(vm.UnivMatches, m => Assert.Contains(m.Verdict, new[] { "지원권", "근접", "도전" }));
        Assert.StartsWith("'간호' 검색", vm.UnivMatchLabel);
    }

    [AvaloniaFact]
    public async Task Account_connects_and_disconnects_from_the_manage_screen()
    {
        using var v = Demo();
        string email = $"{Guid.NewGuid():N}@school.kr";
        await LicenseService.RegisterAsync(email, "password-9");
        var vm = new MainViewModel { AccEmail = email, AccPass = "wrong-pass" };
        await vm.ConnectAccountCommand.ExecuteAsync(null);
        Assert.StartsWith("⚠ ", vm.AccMsg);
        vm.AccPass = "password-9";
        await vm.ConnectAccountCommand.ExecuteAsync(null);
        // A successful connect reports the free plan and clears the password field.
        Assert.Equal(("✓ 연결됐어요 — 무료 요금제", ""), (vm.AccMsg, vm.AccPass));
        Assert.Equal(email, LicenseService.SavedEmail(Program.DbPath));
        vm.DisconnectAccountCommand.Execute(null);
        Assert.Equal("", LicenseService.SavedEmail(Program.DbPath));
    }

    [AvaloniaFact]
    public async Task Update_check_on_demand_offers_the_download_page_here()
    {
        using var v = Demo();
        string latest = Path.Combine(_srv.Data, "latest.json");
        // The only artifact is for linux, and CanSelfUpdate is false, so the message points to the
        // download page instead.
        File.WriteAllText(latest, """{"version":"99.0.0","manifest":{"version":"99.0.0","linux":{"url":"/files/lime.tar.gz","sha256":"00"}}}""");
        try
        {
            var vm = new MainViewModel();
            await vm.CheckUpdateNowCommand.ExecuteAsync(null);
            Assert.StartsWith("새 버전 99.0.0", vm.UpdateNowMsg);
            Assert.False(vm.CanSelfUpdate);
            Assert.Contains("다운로드 페이지", vm.UpdateText);
        }
        finally { File.Delete(latest); }
    }

    [AvaloniaFact]
    public void Cat_setting_is_kept_and_raised()
    {
        using var v = Demo();
        var vm = new MainViewModel();
        bool? seen = null;
        vm.CatChanged += on => seen = on;
        vm.CatEnabled = true;
        Assert.True(seen);
        var again = new MainViewModel();
        // A new view model reads the saved setting back through LoadUiSettings.
        again.LoadUiSettings();
        Assert.True(again.CatEnabled);
    }

    [AvaloniaFact]
    public async Task Tabs_reach_their_pages_and_each_page_shows_its_rows()
    {
        using var v = Demo();
        var vm = new MainViewModel();
        var w = new MainWindow { DataContext = vm };
        w.Show();
        var pages = w.FindControl<Carousel>("Pages")!;
        // Shows runs queued jobs and layout, then checks whether the list has realised a container
        // for its first item.
        bool Shows(string list)
        {
            Dispatcher.UIThread.RunJobs();
            w.UpdateLayout();
            return w.FindControl<ItemsControl>(list)!.ContainerFromIndex(0) != null;
        }
        Assert.True(Shows("HomeUncounseledList"));
        vm.GoStudentCommand.Execute(10101);
        // Going to a student switches both the view model's tab index and the carousel page.
        Assert.Equal((1, 1), (vm.SelectedTabIndex, pages.SelectedIndex));
        Assert.True(Shows("JipilRowsList") && Shows("LogsList"));
        vm.ContinueSetukCommand.Execute(null);
        Assert.Equal(2, pages.SelectedIndex);
        Assert.True(Shows("BundleStudentsList"));
        vm.SelectedTabIndex = 3;
        await vm.UnivSearch.PickCommand.ExecuteAsync("간호");
        Assert.True(Shows("ResultsList") && Shows("MajorsList"));
        w.Close();
    }

    [AvaloniaFact]
    public void Hangul_typed_into_a_password_box_becomes_qwerty()
    {
        var box = new TextBox();
        PasswordIme.SetFix(box, true);
        box.Text = "ㅔㅁㄴㄴ한글1";
        Dispatcher.UIThread.RunJobs();
        // Each Hangul jamo and syllable typed is replaced by the qwerty keys that produce it,
        // leaving the digit as is.
        Assert.Equal("passgksrmf1", box.Text);
    }

    [Fact]
    public void Lesson_clock_follows_the_school_day()
    {
        var now = new DateTime(2026, 12, 14, 9, 0, 0);
        // The clock reads the time through the injected function, so the test moves time by
        // changing now.
        using var clock = new LessonClock(() => now);
        Assert.Equal((LessonPhase.Lesson, "1교시 · 30분 남음"), (clock.Phase, clock.Display));
        int changes = 0;
        clock.PropertyChanged += (_, _) => changes++;
        now = now.AddMinutes(35);
        clock.Tick();
        // At 9:35 the first lesson is over and a break runs until the second lesson in five
        // minutes. The tick raises exactly one PropertyChanged.
        Assert.Equal((LessonPhase.Break, "쉬는 시간 · 2교시까지 5분", 1), (clock.Phase, clock.Display, changes));
        now = new DateTime(2026, 12, 19, 10, 0, 0);
        clock.Tick();
        // At 10:00 on a later day the clock is Idle and shows the plain time.
        Assert.Equal((LessonPhase.Idle, "10:00"), (clock.Phase, clock.Display));
    }

    [Fact]
    public void Screenshot_start_renders_a_page_of_a_fresh_data_folder()
    {
        using var v = new TestVault();
        string dir = Temp(v, "shot"), png = Temp(v, "setuk.png");
        // The built app runs as a separate process with the screenshot options. LIME_DATA_DIR
        // points it at a data folder that does not exist yet.
        var psi = new ProcessStartInfo("dotnet", [typeof(Program).Assembly.Location, "--screenshot", png, "--tab", "setuk"])
        { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["LIME_DATA_DIR"] = dir;
        using var p = Process.Start(psi)!;
        string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.Contains("screenshot → ", output);
        // A PNG over 10,000 bytes is taken as a rendered page. The process output is included in
        // the failure message.
        Assert.True(new FileInfo(png).Length > 10_000, output);
    }
}
