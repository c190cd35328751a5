/*
 * Lists the subjects offered for the chosen grade and semester, and adds or removes them through
 * StudentService. Each change to Grade or Semester, and each completed add or delete, reloads the
 * list from a fresh database context. The status line then reports either the count or the empty
 * case.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lime.Core.Services;

namespace Lime.App.ViewModels;

/// <summary>학교 교육과정 편제 — 학년·학기별 개설 과목을 보고 더하고 뺀다.</summary>
public partial class CurriculumViewModel : ViewModelBase
{
    public static int[] GradeOptions { get; } = [1, 2, 3];
    public static int[] SemesterOptions { get; } = [1, 2];
    public static string[] SectionOptions { get; } = ["학교지정", "선택"];

    public ObservableCollection<OfferedSubjectVM> Subjects { get; } = [];
    [ObservableProperty] private int grade = 1;
    [ObservableProperty] private int semester = 1;
    [ObservableProperty] private string newSubject = "";
    [ObservableProperty] private string newGroup = "";
    [ObservableProperty] private string newKind = "일반";
    [ObservableProperty] private string newSection = "선택";
    [ObservableProperty] private string newCredit = "4";
    [ObservableProperty] private string msg = "";

    public CurriculumViewModel() => Load();

    /// <summary>
    /// The generated setters call these after the value has changed, so Load reads the new Grade
    /// and Semester.
    /// </summary>
    partial void OnGradeChanged(int value) => Load();
    partial void OnSemesterChanged(int value) => Load();

    private void Load()
    {
        Subjects.Clear();
        using var db = Program.OpenDb();
        foreach (var o in new StudentService(db).GetOfferedAsync(Grade, Semester).GetAwaiter().GetResult())
            Subjects.Add(new OfferedSubjectVM(o));
        Msg = Subjects.Count == 0 ? $"{Grade}학년 {Semester}학기 개설 과목이 없습니다" : $"{Grade}학년 {Semester}학기 {Subjects.Count}과목";
    }

    [RelayCommand]
    private void Add()
    {
        // Credit is checked before any database work: " 4 " passes, while "0", "11" or "4.5" stop
        // with a warning.
        if (!int.TryParse(NewCredit.Trim(), out var credit) || credit < 1 || credit > 10) { Msg = "⚠ 학점은 1~10"; return; }
        try
        {
            // An InvalidOperationException from the service becomes the status message; other
            // exceptions propagate.
            using (var db = Program.OpenDb())
                new StudentService(db).AddOfferedAsync(Grade, Semester, NewSubject, NewGroup, NewKind, NewSection, credit).GetAwaiter().GetResult();
            // Only the subject name is cleared, so group, kind, section and credit carry over to
            // the next entry.
            NewSubject = "";
            Load();
        }
        catch (InvalidOperationException ex) { Msg = "⚠ " + ex.Message; }
    }

    [RelayCommand]
    private void Delete(OfferedSubjectVM s)
    {
        using (var db = Program.OpenDb()) new StudentService(db).DeleteOfferedAsync(s.Id).GetAwaiter().GetResult();
        Load();
    }
}
