/*
 * Backs a grid editor for one class's roster. The constructor loads rows through StudentService,
 * and each row view model keeps its loaded record so it can tell whether it was edited. Commands
 * change cells only in memory, and bulk apply and find-and-replace reach a cell through the
 * Get/Set pair keyed by the Fields captions. Save sends only rows whose values differ from what
 * was loaded, then reloads so those values become the new baseline. Each database call opens its
 * own connection and blocks on the async service method.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lime.Core.Data;
using Lime.Core.Services;

namespace Lime.App.ViewModels
{
    /// <summary>명렬 표 편집 화면의 한 행. 원본을 기억해 '바꾼 행'만 골라낼 수 있다.</summary>
    public partial class RosterEditRowVM : ObservableObject
    {
        /// <summary>
        /// The loaded record is kept unchanged as the baseline for Dirty, and edits go only to the
        /// observable properties.
        /// </summary>
        private readonly StudentService.RosterEditRow _origin;

        public RosterEditRowVM(StudentService.RosterEditRow r)
        {
            _origin = r;
            Sid = r.Sid;
            // Last two digits of Sid, e.g. Sid 10315 gives 15.
            Num = r.Sid % 100;
            Name = r.Name;
            // Null optional fields become "" here, and Dirty compares against the same ""
            // substitution, so a loaded null does not count as a change.
            Status = r.Status ?? "";
            MidRank = r.MidRank ?? "";
            Club = r.Club ?? "";
            Hope = r.Hope ?? "";
            HopeField = r.HopeField ?? "";
        }

        public int Sid { get; }
        public int Num { get; }

        /// <summary>한 칸 고치기 — 이 행을 체크해서 '선택한 학생에 적용'으로 일괄 반영.</summary>
        [ObservableProperty] private bool picked;

        [ObservableProperty] private string name = "";
        [ObservableProperty] private string status = "";
        [ObservableProperty] private string midRank = "";
        [ObservableProperty] private string club = "";
        [ObservableProperty] private string hope = "";
        [ObservableProperty] private string hopeField = "";

        /// <summary>처음 값과 달라졌는가 — 바뀐 행만 저장한다.</summary>
        public bool Dirty =>
            Name != _origin.Name
            || Status != (_origin.Status ?? "")
            || MidRank != (_origin.MidRank ?? "")
            || Club != (_origin.Club ?? "")
            || Hope != (_origin.Hope ?? "")
            || HopeField != (_origin.HopeField ?? "");

        /// <summary>
        /// Sends the edited values, with "" where the loaded record had null.
        /// </summary>
        public StudentService.RosterEditRow ToRow() =>
            new(Sid, Name, Status, MidRank, Club, Hope, HopeField);
    }

    /// <summary>
    /// 명렬 표 편집 — 그리드에 바로 고치고 '저장'하면 한 번에 반영한다.
    /// 일괄 바꾸기·찾아 바꾸기까지 한 화면에서 돌아간다.
    /// </summary>
    public partial class RosterEditViewModel : ViewModelBase
    {
        /// <summary>일괄 바꾸기·찾아 바꾸기에 쓰는 칸.</summary>
        public static IReadOnlyList<string> Fields { get; } = new[]
        { "이름", "학적", "중학교 내신", "동아리", "진로희망", "계열" };

        /// <summary>
        /// Loads the roster synchronously by blocking on the async service call, and disposes the
        /// connection before returning; the message reports the row count or an empty class.
        /// </summary>
        public RosterEditViewModel(int grade, int classNo)
        {
            Grade = grade;
            ClassNo = classNo;
            Title = $"명렬 표 편집 — {grade}학년 {classNo}반";
            using var db = Program.OpenDb();
            var svc = new StudentService(db);
            foreach (var r in svc.GetRosterForEditAsync(grade, classNo).GetAwaiter().GetResult())
                Rows.Add(new RosterEditRowVM(r));
            Msg = Rows.Count == 0 ? "이 반에 학생이 없습니다" : $"{Rows.Count}명 — 칸을 고친 뒤 저장을 누르면 한 번에 반영됩니다";
        }

        public int Grade { get; }
        public int ClassNo { get; }

        /// <summary>
        /// Raised after a successful save, before the rows are reloaded.
        /// </summary>
        public event Action? Saved;

        public System.Collections.ObjectModel.ObservableCollection<RosterEditRowVM> Rows { get; } = new();

        [ObservableProperty] private string title = "";
        [ObservableProperty] private string msg = "";

        /// <summary>일괄 바꾸기 — 체크한 학생의 한 칸을 같은 값으로.</summary>
        [ObservableProperty] private string applyField = "동아리";
        /// <summary>
        /// The target field defaults to the club column, and the value is trimmed before it is
        /// applied.
        /// </summary>
        [ObservableProperty] private string applyValue = "";

        /// <summary>찾아 바꾸기.</summary>
        [ObservableProperty] private string findField = "동아리";
        [ObservableProperty] private string findText = "";
        /// <summary>
        /// FindText must be non-empty, but ReplaceText may be empty, which deletes the matches.
        /// </summary>
        [ObservableProperty] private string replaceText = "";

        /// <summary>
        /// Maps a Fields caption to the row's property; an unknown caption reads as "", so
        /// ReplaceAll skips every row for it.
        /// </summary>
        private static string Get(RosterEditRowVM r, string field) => field switch
        {
            "이름" => r.Name,
            "학적" => r.Status,
            "중학교 내신" => r.MidRank,
            "동아리" => r.Club,
            "진로희망" => r.Hope,
            "계열" => r.HopeField,
            _ => "",
        };

        /// <summary>
        /// Counterpart of Get; an unknown caption changes nothing.
        /// </summary>
        private static void Set(RosterEditRowVM r, string field, string v)
        {
            switch (field)
            {
                case "이름": r.Name = v; break;
                case "학적": r.Status = v; break;
                case "중학교 내신": r.MidRank = v; break;
                case "동아리": r.Club = v; break;
                case "진로희망": r.Hope = v; break;
                case "계열": r.HopeField = v; break;
            }
        }

        /// <summary>모두 선택·모두 해제.</summary>
        [RelayCommand]
        private void PickAll()
        {
            // Toggles the selection: if any row is unchecked, all rows get checked, otherwise all
            // get unchecked; with no rows this reports deselection.
            var pickAll = Rows.Any(r => !r.Picked);
            foreach (var r in Rows) r.Picked = pickAll;
            Msg = pickAll ? $"{Rows.Count}명 선택" : "선택 해제";
        }

        /// <summary>체크한 학생의 <see cref="ApplyField"/>을 <see cref="ApplyValue"/>로.</summary>
        [RelayCommand]
        private void ApplyToPicked()
        {
            var picked = Rows.Where(r => r.Picked).ToList();
            if (picked.Count == 0) { Msg = "⚠ 먼저 왼쪽 칸에서 학생을 고르세요"; return; }
            // Name is refused, so bulk apply never gives several students one name.
            if (ApplyField == "이름") { Msg = "⚠ 이름은 한 번에 같은 값으로 바꿀 수 없습니다"; return; }
            // The value is trimmed first; if the result is empty, the field is cleared on every
            // picked row.
            var v = ApplyValue.Trim();
            foreach (var r in picked)
                Set(r, ApplyField, v);
            Msg = v.Length == 0
                ? $"✓ {picked.Count}명의 {ApplyField}을(를) 비웠습니다 — 저장해야 반영됩니다"
                : $"✓ {picked.Count}명의 {ApplyField}을(를) '{v}'(으)로 바꿨습니다 — 저장해야 반영됩니다";
        }

        /// <summary>전체 행에서 찾아 바꾸기.</summary>
        [RelayCommand]
        private void ReplaceAll()
        {
            if (FindText.Length == 0) { Msg = "⚠ 찾을 값을 입력하세요"; return; }
            int n = 0;
            foreach (var r in Rows)
            {
                var cur = Get(r, FindField);
                // Empty cells are skipped without counting.
                if (cur.Length == 0) continue;
                if (!cur.Contains(FindText, StringComparison.Ordinal)) continue;
                // Ordinal, case-sensitive replace of every occurrence in the cell, while n counts
                // rows: a club of "A-A" with find "A" and replace "B" becomes "B-B" and adds 1.
                Set(r, FindField, cur.Replace(FindText, ReplaceText, StringComparison.Ordinal));
                n++;
            }
            Msg = n == 0 ? $"'{FindText}'을(를) {FindField}에서 찾지 못했습니다"
                         : $"✓ {FindField} {n}줄을 바꿨습니다 — 저장해야 반영됩니다";
        }

        /// <summary>처음 상태로 되돌리기 — 고친 것을 버린다.</summary>
        [RelayCommand]
        private void Reload()
        {
            // Clearing and rebuilding the row view models makes freshly loaded records the new
            // baseline, discarding both edits and checks.
            Rows.Clear();
            using var db = Program.OpenDb();
            var svc = new StudentService(db);
            foreach (var r in svc.GetRosterForEditAsync(Grade, ClassNo).GetAwaiter().GetResult())
                Rows.Add(new RosterEditRowVM(r));
            Msg = "처음 상태로 되돌렸습니다";
        }

        /// <summary>바뀐 행만 한 번에 저장한다.</summary>
        [RelayCommand]
        private void Save()
        {
            // If the save fails, the edits stay in the grid and the exception message is shown.
            try
            {
                // Only rows that differ from their loaded record are sent.
                var dirty = Rows.Where(r => r.Dirty).ToList();
                if (dirty.Count == 0) { Msg = "바뀐 내용이 없습니다"; return; }
                using var db = Program.OpenDb();
                var svc = new StudentService(db);
                // The saved count shown comes from the service result, not from dirty.Count.
                var r = svc.BulkUpdateRosterAsync(dirty.Select(x => x.ToRow()).ToList()).GetAwaiter().GetResult();
                Msg = $"✓ {r.Changed}명 저장했습니다";
                Saved?.Invoke();
                // Reload resets the baselines so saved rows are no longer dirty, but it overwrites
                // Msg, so the message is set again after it.
                Reload();
                Msg = $"✓ {r.Changed}명 저장했습니다";
            }
            catch (Exception ex) { Msg = "⚠ " + ex.Message; }
        }
    }
}
