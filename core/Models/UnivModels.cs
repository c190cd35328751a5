namespace Lime.Core.Models;

/// <summary>입결 한 줄 — 컷은 G70(합격자 하위 70%), 없으면 G50.</summary>
public record UnivResultRow(string Univ, string? Campus, string Unit, string? Track, double? Ratio, double? GAvg, double? G70, double? G50);

public record MajorRow(string University, string Sido, string Major, string Field, string Jobs, int Quota);

/// <summary>진로희망 학과 매칭 한 줄 — 표에 그대로 넣을 문자열, Verdict는 지원권/근접/도전 또는 "".</summary>
public record HopeMatch(string Univ, string Unit, string Track, string Ratio, string Avg, string Cut, string Verdict);

/// <summary>학과별 핵심·권장 과목 안내 한 줄.</summary>
public record GuideRow(string University, string Unit, string Major, string Core, string Rec, string Note);
