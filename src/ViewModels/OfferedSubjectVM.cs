using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lime.App.ViewModels;

/// <summary>
/// 학사 편성표의 한 과목 — 체크박스가 달린 목록용.
/// 과목명·구분·교과군·과목구분·학점을 그대로 담아 표시가 자기 설명적이 된다.
/// </summary>
public partial class OfferedSubjectVM : ObservableObject
{
    public OfferedSubjectVM(Lime.Core.Services.StudentService.OfferedSubject o)
    {
        Id = o.Id;
        Subject = o.Subject;
        Section = o.Section;
        // For example, "수학 · 일반 · 4학점", with " · {Choose}" added only when Choose is non-empty.
        Meta = $"{o.SubjectGroup} · {o.Kind} · {o.Credit}학점" +
               (o.Choose is { Length: > 0 } ? $" · {o.Choose}" : "");
        takers = o.Takers;
    }

    public int Id { get; }
    public string Subject { get; }
    public string Section { get; }

    /// <summary>구분에 "학교지정"이 들어 있으면 필수 과목.</summary>
    public bool Required => Section.Contains("학교지정");

    /// <summary>"교과군 · 과목구분 · n학점", 선택 정보가 있으면 " · 선택 정보"가 붙는다.</summary>
    public string Meta { get; }

    /// <summary>바뀌면 표시 문구도 따라 갱신된다.</summary>
    [ObservableProperty] private int takers;

    /// <summary>체크박스 옆에 붙이는 표시 — 인원이 없으면 과목명만 보인다.</summary>
    public string Label => Takers > 0 ? $"{Subject}  ({Takers}명)" : Subject;

    /// <summary>
    /// Label is computed, so it must be re-announced here.
    /// </summary>
    partial void OnTakersChanged(int value) => OnPropertyChanged(nameof(Label));
}
