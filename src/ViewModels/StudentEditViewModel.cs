/*
 * Backs a form that either registers a new student or edits an existing one, depending on whether
 * the constructor receives a student number. In edit mode the constructor loads the student, plus
 * their career, life and activity records, into bindable text properties through one database
 * context; new mode only seeds grade and class. Changing grade, class or number refreshes the
 * computed student-number preview. Save validates the text, then uses a fresh context to add or
 * update the student and rewrite the related records under the resulting number, raising Succeeded
 * afterwards.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lime.Core.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lime.App.ViewModels;

public partial class StudentEditViewModel : ViewModelBase
{
    /// <summary>
    /// Zero selects the add path in Save; any other value is the number handed to
    /// UpdateStudentAsync.
    /// </summary>
    private readonly int _originalSid;            // 0=등록 신규, 아니면 수정 중인 학번
    /// <summary>
    /// Stays null until SetPickedPhoto runs; Save calls SetPhotoAsync only when it holds a path.
    /// </summary>
    private string? _pickedPhoto;      // 사진 파일 선택 시(등록·수정 공용)

    public static string[] StatusOptions { get; } = ["재학", "자퇴", "전출"];

    [ObservableProperty] private string grade = "1";   // 입력값(텍스트) → 학년·반·번호·SID 로

    [ObservableProperty] private string cls = "";       // 반 (1~99) — 예전 'class'는 C# 예약어라 못 씀

    [ObservableProperty] private string num = "";       // 번호 (1~99)

    [ObservableProperty] private string name = "";

    [ObservableProperty] private string status = "재학";

    [ObservableProperty] private string midRank = "";

    [ObservableProperty] private string club = "";

    [ObservableProperty] private string hope4 = "";   // 보고서 4월 — 희망진로

    [ObservableProperty] private string hope = "";    // 보고서 6월 — 희망진로

    [ObservableProperty] private string hopeField = "";// 보고서 6월 — 희망직업

    [ObservableProperty] private string mit = "";

    [ObservableProperty] private string lifeYaja = "";

    [ObservableProperty] private string lifeAfter = ""; // 방과후

    [ObservableProperty] private string lifeMeal = "";  // 석식

    [ObservableProperty] private string lifeRole = "";

    [ObservableProperty] private string activities = ""; // ", "로 구분해 참여활동

    [ObservableProperty] private string photoText = "사진 없음";

    [ObservableProperty] private string msg = "";

    [ObservableProperty] private string sidPreview = "학번 —";  // 학년·반·번호 로 자동 계산된 학번

    [ObservableProperty] private string title = "학생 등록";

    public event Action<int>? Succeeded;               // 저장 성공(새 학번)

    /// <summary>editSid를 주면(수정) 그 학생 정보를 미리 채움.
    /// 신규 등록일 때 학년·반만 기본값으로 미리 넣을 수 있음.</summary>
    public StudentEditViewModel(int? editSid = null, int? defaultCls = null, int? defaultGrade = null)
    {
        if (editSid is int sid)
        {
            _originalSid = sid;
            Title = "학생 정보 수정";
            using var db = Program.OpenDb();
            // First throws if no student has this number, and that exception leaves the
            // constructor, since it is outside Save's catch blocks.
            var st = db.Students.AsNoTracking().First(x => x.Sid == sid);
            Grade = st.Grade.ToString(); Cls = st.ClassNo.ToString(); Num = st.Num.ToString();
            Name = st.Name; Status = st.Status; MidRank = st.MidRank ?? ""; Club = st.Club ?? "";
            PhotoText = new StudentService(db).HasPhotoAsync(sid).GetAwaiter().GetResult() ? "등록됨 (바꾸려면 선택)" : "사진 없음";

            var careers = db.CareerRecords.AsNoTracking().Where(c => c.StudentId == st.Id).ToList();
            // Career rows are matched by label: the 6월 row supplies both Hope and HopeField, and a
            // missing label yields an empty string.
            Hope = careers.FirstOrDefault(c => c.Label == "6월")?.Hope ?? "";
            HopeField = careers.FirstOrDefault(c => c.Label == "6월")?.Field ?? "";
            Hope4 = careers.FirstOrDefault(c => c.Label == "4월")?.Hope ?? "";
            // For MIT the Detail value wins, falling back to Hope only when Detail is null or the
            // row is absent.
            Mit = careers.FirstOrDefault(c => c.Label == "MIT검사")?.Detail ?? careers.FirstOrDefault(c => c.Label == "MIT검사")?.Hope ?? "";

            var life = db.LifeRecords.AsNoTracking().Where(l => l.StudentId == st.Id)
                                     .ToDictionary(l => l.Key, l => l.Value ?? "");
            LifeYaja = life.GetValueOrDefault("야자 참여", "");
            LifeAfter = life.GetValueOrDefault("방과후", "");
            LifeMeal = life.GetValueOrDefault("석식(2분기)", "");
            LifeRole = life.GetValueOrDefault("1인 1역", "");

            // Joined with ", " so that Save's comma split turns the text back into the same names.
            Activities = string.Join(", ", db.Participations.AsNoTracking()
                .Where(p => p.StudentId == st.Id).Select(p => p.Activity.Name));
        }
        else
        {
            // Out-of-range defaults are ignored, leaving grade "1" and class empty.
            if (defaultGrade is int g && g >= 1 && g <= 3) Grade = g.ToString();
            if (defaultCls is int c && c > 0) Cls = c.ToString();
        }
        // Runs after every field is set so the preview matches the loaded or default values.
        RecalcSid();
    }

    private void RecalcSid()
    {
        // Example: grade 2, class 5, number 17 gives 2*10000 + 5*100 + 17 = 20517; any unparsable
        // or out-of-range part shows the placeholder instead.
        SidPreview = int.TryParse(Grade, out var g) && int.TryParse(Cls, out var c) && int.TryParse(Num, out var n)
                     && g is >= 1 and <= 3 && c is >= 1 and <= 99 && n is >= 1 and <= 99
            ? $"학번 {g * 10000 + c * 100 + n} (자동 계산)" : "학번 — (학년·반·번호를 채우면 자동 계산)";
    }

    partial void OnGradeChanged(string value) => RecalcSid();
    partial void OnClsChanged(string value) => RecalcSid();
    partial void OnNumChanged(string value) => RecalcSid();

    // 학년·반·번호 검증 → 신규 등록 또는 수정 후 진로·생활·활동·사진 저장
    [RelayCommand]
    private void Save()
    {
        // Uses the same ranges as RecalcSid, so a shown number means these three checks pass.
        if (!int.TryParse(Grade, out var g) || g < 1 || g > 3) { Msg = "⚠ 학년은 1~3"; return; }
        if (!int.TryParse(Cls, out var c) || c < 1 || c > 99) { Msg = "⚠ 반은 1~99"; return; }
        if (!int.TryParse(Num, out var n) || n < 1 || n > 99) { Msg = "⚠ 번호는 1~99"; return; }
        if (Name.Trim().Length == 0) { Msg = "⚠ 이름을 입력하세요"; return; }
        try
        {
            int sid;
            using (var db = Program.OpenDb())
            {
                var svc = new StudentService(db);
                // The later career, life, activity and photo calls use this returned number, not
                // _originalSid.
                sid = _originalSid == 0
                    ? svc.AddStudentAsync(g, c, n, Name, Status, Nul(MidRank), Nul(Club)).GetAwaiter().GetResult()
                    : svc.UpdateStudentAsync(_originalSid, g, c, n, Name, Status, Nul(MidRank), Nul(Club)).GetAwaiter().GetResult();

                svc.UpsertCareersAsync(sid, [
                    ("4월", Nul(Hope4), null, null),
                    ("6월", Nul(Hope), null, Nul(HopeField)),
                    ("MIT검사", null, Nul(Mit), null)
                ]).GetAwaiter().GetResult();

                svc.UpsertLifeAsync(sid, new Dictionary<string, string?> {
                    ["야자 참여"] = Nul(LifeYaja), ["방과후"] = Nul(LifeAfter),
                    ["석식(2분기)"] = Nul(LifeMeal), ["1인 1역"] = Nul(LifeRole) }).GetAwaiter().GetResult();

                // Pieces are trimmed and empty ones dropped, so "a, , b" becomes a and b.
                svc.SetActivitiesAsync(sid, Activities.Split(',')
                    .Select(a => a.Trim()).Where(a => a.Length > 0).ToList()).GetAwaiter().GetResult();

                if (_pickedPhoto is { } photo) svc.SetPhotoAsync(sid, photo).GetAwaiter().GetResult();
            }
            // Raised only after every write has returned and the context is disposed.
            Succeeded?.Invoke(sid);
        }
        catch (InvalidOperationException ex) { Msg = "⚠ " + ex.Message; }   // 중복 학번
        catch (IOException ex) { Msg = "⚠ 사진 파일을 읽을 수 없어요: " + ex.Message; }
    }

    /// <summary>
    /// Example: "  x " becomes "x" and "   " becomes null, so blank inputs are stored as null.
    /// </summary>
    private static string? Nul(string s) => s.Trim().Length == 0 ? null : s.Trim();

    /// <summary>창(View)에서 사진 파일 선택 후 호출 — 저장할 때 DB에 반영.</summary>
    public void SetPickedPhoto(string path)
    {
        // Nothing is read here; the path reaches SetPhotoAsync only on the next Save.
        _pickedPhoto = path;
        PhotoText = Path.GetFileName(path);
    }
}
