namespace Lime.Core.Models;

/// <summary>한 과목 성적 — Worse는 같은 종류의 직전 시험보다 등급이 나빠졌다는 뜻.</summary>
public record ScoreCell(string Subject, double? Value, int? Grade5, int? Grade9, int? Rank, double? Percentile, bool Worse);

/// <summary>한 시험 회차와 그 학생의 과목별 성적(성적이 없어도 회차는 나온다).</summary>
public record ExamScores(int ExamId, string Exam, int Semester, DateTime Date, List<ScoreCell> Cells);

public record KeyValue(string Key, string Value);

public record ActivityInfo(string Name, string When);

/// <summary>수강신청 칩 — Picked면 신청한 과목, 아니면 개설만 된 과목.</summary>
public record EnrollChip(bool Picked, string Subject, string Mark);

/// <summary>내신 한 줄 — Semesters는 NaesinSemesters와 같은 순서의 학기별 등급.</summary>
public record NaesinRow(string Group, List<double?> Semesters, double? Total);

public record CounselingNote(int Id, DateTime CreatedAt, string Content);

/// <summary>학생 상세 화면 한 번에 필요한 모든 것.</summary>
public class StudentOverview
{
    public int Sid { get; init; }
    public string Name { get; init; } = "";
    public int Grade { get; init; }
    public int ClassNo { get; init; }
    public int Num { get; init; }
    public string Status { get; init; } = "";
    public string? MidRank { get; init; }
    public string? Club { get; init; }
    public byte[]? Photo { get; init; }
    /// <summary>지필 — 날짜순, 마지막이 최신.</summary>
    public List<ExamScores> Jipil { get; init; } = [];
    /// <summary>모의고사 — 날짜순.</summary>
    public List<ExamScores> Mock { get; init; } = [];
    /// <summary>내신 학기 제목("1-1" …), 최대 4칸.</summary>
    public List<string> NaesinSemesters { get; init; } = [];
    public List<NaesinRow> Naesin { get; init; } = [];
    /// <summary>전 과목 학점 가중 평균 — 입결 대조의 기준. 성적이 없으면 null.</summary>
    public double? NaesinAverage { get; init; }
    /// <summary>"진로희망 6월" 같은 키로.</summary>
    public List<KeyValue> Career { get; init; } = [];
    public List<KeyValue> Life { get; init; } = [];
    public List<ActivityInfo> Activities { get; init; } = [];
    /// <summary>1학기·2학기 수강 칩.</summary>
    public List<EnrollChip> Enroll1 { get; init; } = [];
    public List<EnrollChip> Enroll2 { get; init; } = [];
    /// <summary>상담 기록, 최신 먼저.</summary>
    public List<CounselingNote> Logs { get; init; } = [];
}
