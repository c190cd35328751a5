using CommunityToolkit.Mvvm.ComponentModel;
using Lime.Core.Data;
using Lime.Core.Services;

namespace Lime.App.ViewModels;

/// <summary>제목/값 필드 행.</summary>
public class FieldVM
{
    /// <summary>
    /// Plain class with no change notification.
    /// </summary>
    public FieldVM(string title, string value)
    {
        Title = title;
        Value = value;
    }

    /// <summary>
    /// Setting Title or Value after the view binds does not refresh the view; build a new instance
    /// instead.
    /// </summary>
    public string Title { get; set; }
    public string Value { get; set; }
}

/// <summary>학생 추천 배지 (프리뷰 subInfo=[[text,bg,fg],…] 파싱용).</summary>
public record RefChip(string Text, string Bg, string Fg);

/// <summary>학생 경고 배지 (프리뷰 {text,bg,fg}).</summary>
public record WarnVM(string Text, string Bg, string Fg);

/// <summary>작업목록 미비 항목 (Text 팔레트 색, Sid 점프).</summary>
public record MissVM(string Text, int Sid);

/// <summary>묶음등록 학생 행 (체크 + 학생 + 모드/횟수 상태).</summary>
public record BundleStudentVM(int Sid, string Label, string StatusText, string StatusColor);

/// <summary>상·하반기 기본 묶음 프리셋 — 버튼 라벨/상태문.</summary>
public record BundlePreset(string Name, string Kind, string Limit);
