/*
 * Lets the user attach students to an activity with checkboxes, for the whole school or for one
 * grade and class. Each database step opens its own connection through Program.OpenDb, wraps it in
 * a StudentService and waits on the async call. Changing SelectedActivity or SelectedScope calls
 * LoadStudents, which rebuilds Students and the header. Save sends every listed row's (Sid,
 * Joined) pair, then refreshes the activity counts and reloads. Adding or deleting an activity
 * rebuilds Activities and picks a new selection, and that selection reloads the students.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lime.Core.Services;

namespace Lime.App.ViewModels;

/// <summary>
/// 활동별 학생 참여.
///
/// 선택한 활동에 이 범위 학생을 체크박스로 묶는다.
/// 전체 교체가 아니라 체크 변경분만 바꾼다 — 목록에 없던 학생의 행을 지워 버리면 안 되니까.
/// </summary>
public partial class ActivityManageViewModel : ViewModelBase
{
    public ObservableCollection<ActivityItemVM> Activities { get; } = [];
    public ObservableCollection<ParticipantVM> Students { get; } = [];

    /// <summary>전체 → 학년·반별. 너무 많으면 체크할 때 끝없이 스크롤하게 돼서 쪼갠다.</summary>
    public ObservableCollection<string> Scopes { get; } = [];

    [ObservableProperty] private ActivityItemVM? selectedActivity;
    [ObservableProperty] private string selectedScope = "전체";
    [ObservableProperty] private string newActivityName = "";
    [ObservableProperty] private string msg = "";
    [ObservableProperty] private string studentHeader = "";

    public ActivityManageViewModel()
    {
        using var db = Program.OpenDb();
        var svc = new StudentService(db);

        Scopes.Add("전체");
        // Each distinct grade and class pair becomes a scope string in the "n학년 m반" form that
        // ParseScope reads back.
        foreach (var x in db.Students
            .Select(s => new { s.Grade, s.ClassNo })
            .Distinct().OrderBy(x => x.Grade).ThenBy(x => x.ClassNo).ToList())
            Scopes.Add($"{x.Grade}학년 {x.ClassNo}반");

        foreach (var a in svc.GetActivitiesAsync().GetAwaiter().GetResult())
            Activities.Add(new ActivityItemVM(a));
        // Setting the property fires OnSelectedActivityChanged, so the first activity's students
        // load here. With no activities it stays null and LoadStudents only clears the header.
        SelectedActivity = Activities.FirstOrDefault();
        if (Activities.Count == 0)
            Msg = "등록된 활동이 없습니다 — 아래에서 추가하세요";
    }

    /// <summary>"전체"면 (null,null), "2학년 6반"이면 (2,6). 알아볼 수 없으면 (null,null).</summary>
    private (int? grade, int? cls) ParseScope()
    {
        if (SelectedScope == "전체") return (null, null);
        // For "2학년 6반" the replacements give "2  6 ", and the split gives ["2","6"], so the result
        // is (2,6). Anything that does not give exactly two integers falls back to (null,null),
        // the same as the whole school.
        var t = SelectedScope.Replace("학년", " ").Replace("반", " ")
            .Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        return t.Length == 2 && int.TryParse(t[0], out var g) && int.TryParse(t[1], out var c)
            ? (g, c) : (null, null);
    }

    /// <summary>활동 또는 범위가 바뀌면 그 조합의 학생 목록을 다시 그린다.</summary>
    private void LoadStudents()
    {
        // The list is cleared before the null check, so no rows from the last activity stay on
        // screen.
        Students.Clear();
        if (SelectedActivity == null) { StudentHeader = ""; return; }

        var (g, c) = ParseScope();
        using var db = Program.OpenDb();
        var rows = new StudentService(db)
            .GetParticipantsAsync(SelectedActivity.Id, g, c).GetAwaiter().GetResult();
        foreach (var r in rows) Students.Add(new ParticipantVM(r));
        // The joined count is taken from the rows as loaded, before any checkbox is toggled.
        StudentHeader = $"{SelectedActivity.Name} — {SelectedScope} " +
                        $"{Students.Count}명 중 {Students.Count(s => s.Joined)}명 참여";
    }

    /// <summary>
    /// Scope and activity changes both go through LoadStudents, so the list always matches the
    /// current pair.
    /// </summary>
    partial void OnSelectedActivityChanged(ActivityItemVM? value) => LoadStudents();
    partial void OnSelectedScopeChanged(string value) => LoadStudents();

    /// <summary>현재 목록과 체크 상태를 비교해 바뀐 만큼만 반영 — 전체 교체 아님.</summary>
    [RelayCommand]
    private void Save()
    {
        if (SelectedActivity == null) return;
        try
        {
            using var db = Program.OpenDb();
            var svc = new StudentService(db);
            // Every visible row is sent with its current Joined value, whether or not it differs
            // from Origin. The service returns the pair shown as added (a) and removed (d).
            var (a, d) = svc.SetParticipationAsync(SelectedActivity.Id,
                Students.Select(s => (s.Sid, s.Joined)).ToList()).GetAwaiter().GetResult();

            Msg = a == 0 && d == 0 ? "바뀐 내용이 없습니다" : $"✓ 참여 추가 {a}명 · 해제 {d}명";

            // 목록의 학생 수도 갱신 — 저장 전에는 예전 숫자였다
            var counts = svc.GetActivitiesAsync().GetAwaiter().GetResult()
                .ToDictionary(x => x.Id, x => x.Participants);
            // Only activities that appear in the fresh list are updated. Setting Participants also
            // refreshes Label through OnParticipantsChanged.
            foreach (var x in Activities)
                if (counts.TryGetValue(x.Id, out var n)) x.Participants = n;
            // Reloading sets each row's Origin to the saved state and recomputes the header.
            LoadStudents();
        }
        catch (System.Exception ex) { Msg = "⚠ " + ex.Message; }
    }

    [RelayCommand]
    private void AddActivity()
    {
        try
        {
            int id;
            using (var db = Program.OpenDb())
            {
                var svc = new StudentService(db);
                // The returned id is used after the rebuild to reselect the new activity.
                id = svc.AddActivityAsync(NewActivityName).GetAwaiter().GetResult();
                NewActivityName = "";
                Activities.Clear();
                foreach (var a in svc.GetActivitiesAsync().GetAwaiter().GetResult())
                    Activities.Add(new ActivityItemVM(a));
                // Selecting the new activity loads its students. If the id is not found, the
                // selection is null and the list is emptied.
                SelectedActivity = Activities.FirstOrDefault(a => a.Id == id);
                Msg = "✓ 활동을 추가했습니다 — 아래에서 참여 학생을 고르세요";
            }
        }
        catch (System.Exception ex) { Msg = "⚠ " + ex.Message; }
    }

    [RelayCommand]
    private void DeleteActivity()
    {
        if (SelectedActivity == null) return;
        try
        {
            // The name is read first because the selection is replaced before the message is
            // built.
            var name = SelectedActivity.Name;
            using var db = Program.OpenDb();
            var svc = new StudentService(db);
            var n = svc.DeleteActivityAsync(SelectedActivity.Id).GetAwaiter().GetResult();
            Activities.Clear();
            foreach (var a in svc.GetActivitiesAsync().GetAwaiter().GetResult())
                Activities.Add(new ActivityItemVM(a));
            SelectedActivity = Activities.FirstOrDefault();
            Msg = $"✓ '{name}'을(를) 지웠습니다 — 참여 기록 {n}건도 함께";
        }
        catch (System.Exception ex) { Msg = "⚠ " + ex.Message; }
    }

    /// <summary>목록에 있는 학생을 전부 참여/해제한다. 실제 반영은 저장을 눌러야 한다.</summary>
    [RelayCommand]
    private void CheckAll()
    {
        // If any row is unchecked, all rows are checked, otherwise all are unchecked. For example,
        // 3 of 5 checked gives 5 checked, and 5 of 5 gives none. An empty list takes the release
        // branch.
        var on = Students.Any(s => !s.Joined);
        foreach (var s in Students) s.Joined = on;
        Msg = on ? $"{Students.Count}명 참여로 표시 — 저장해야 반영됩니다"
                 : "전원 참여 해제로 표시 — 저장해야 반영됩니다";
    }
}

/// <summary>활동 목록의 한 줄. 학생 수가 바뀌면 표시 문구도 따라간다.</summary>
public partial class ActivityItemVM : ObservableObject
{
    public ActivityItemVM(StudentService.ActivityRow r)
    {
        Id = r.Id;
        Name = r.Name;
        Participants = r.Participants;
    }

    public int Id { get; }
    public string Name { get; }

    [ObservableProperty] private int participants;

    /// <summary>
    /// For example, 12 participants give "Name  (12명)", and zero shows the bare name.
    /// </summary>
    public string Label => Participants > 0 ? $"{Name}  ({Participants}명)" : Name;

    /// <summary>
    /// Label is computed, so it needs its own notification when Participants changes.
    /// </summary>
    partial void OnParticipantsChanged(int value) => OnPropertyChanged(nameof(Label));
}

/// <summary>
/// 활동 참여 화면의 학생 행.
/// Origin은 불러왔을 때의 참여 상태다.
/// </summary>
public partial class ParticipantVM : ObservableObject
{
    public ParticipantVM(StudentService.ParticipantRow r)
    {
        Sid = r.Sid;
        // Grade, class and number joined with dashes, for example "2-6-14".
        Where = $"{r.Grade}-{r.ClassNo}-{r.Num}";
        Name = r.Name;
        Origin = r.Joined;
        // The backing field is set directly, so no change notification is raised while the row is
        // being built.
        joined = r.Joined;
    }

    /// <summary>체크박스가 Mode=TwoWay라 토글과 동시에 값이 들어온다. 저장은 각 행의 현재 값을 그대로 보낸다.</summary>
    [ObservableProperty] private bool joined;

    public int Sid { get; }
    public string Where { get; }
    public string Name { get; }

    /// <summary>불러왔을 때의 상태.</summary>
    public bool Origin { get; }
}
