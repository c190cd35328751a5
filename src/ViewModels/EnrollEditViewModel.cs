/*
 * Loads the offered subjects for both semesters of one student's grade and pre-ticks those already
 * enrolled. On save, the enrollment is replaced with the ticked ids. Succeeded is raised only
 * after the service call returns; any exception becomes the message instead.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lime.Core.Services;

namespace Lime.App.ViewModels;

/// <summary>한 학생의 수강신청 — 학년의 1·2학기 개설 과목을 체크박스로.</summary>
public partial class EnrollEditViewModel : ViewModelBase
{
    private readonly int _sid;

    public string Title { get; }
    public ObservableCollection<EnrollPickVM> Sem1 { get; } = [];
    public ObservableCollection<EnrollPickVM> Sem2 { get; } = [];
    [ObservableProperty] private string msg = "";

    /// <summary>저장 성공 후 발생.</summary>
    public event Action? Succeeded;

    public EnrollEditViewModel(int sid, string title)
    {
        _sid = sid;
        Title = "수강신청 — " + title;
        using var db = Program.OpenDb();
        var svc = new StudentService(db);
        // A set turns the per-subject enrolled check into a lookup.
        var picked = svc.GetEnrolledIdsAsync(sid).GetAwaiter().GetResult().ToHashSet();
        // The grade is the student id divided by 10000, e.g. 20312 → 2.
        foreach (var (list, sem) in new[] { (Sem1, 1), (Sem2, 2) })
            foreach (var o in svc.GetOfferedAsync(sid / 10000, sem).GetAwaiter().GetResult())
                list.Add(new EnrollPickVM(new OfferedSubjectVM(o), picked.Contains(o.Id)));
        if (Sem1.Count + Sem2.Count == 0) Msg = "이 학년의 편제표가 없습니다 — 관리 탭에서 편제표를 먼저 넣으세요";
    }

    [RelayCommand]
    private void Save()
    {
        try
        {
            using var db = Program.OpenDb();
            // Both semesters are sent as one list, so unticking every box sends an empty list.
            new StudentService(db).SetEnrollmentAsync(_sid, Sem1.Concat(Sem2).Where(p => p.Picked).Select(p => p.Subject.Id).ToList()).GetAwaiter().GetResult();
            Succeeded?.Invoke();
        }
        catch (Exception ex) { Msg = "⚠ " + ex.Message; }
    }
}

/// <summary>체크박스 한 줄 — 개설 과목과 신청 여부.</summary>
public partial class EnrollPickVM : ObservableObject
{
    public EnrollPickVM(OfferedSubjectVM subject, bool picked)
    {
        Subject = subject;
        // Setting the backing field directly raises no change notification during construction.
        this.picked = picked;
    }

    public OfferedSubjectVM Subject { get; }
    [ObservableProperty] private bool picked;
}
