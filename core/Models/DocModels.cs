namespace Lime.Core.Models;

/// <summary>세특·창체 항목 하나 — FieldTitles는 작성란 제목(순서대로).</summary>
public record BundleInfo(int Id, string Name, int ByteLimit, string Kind, List<string> FieldTitles);

/// <summary>항목별 학생 현황 한 줄 — Bytes는 본문의 NEIS 바이트 수.</summary>
public record StatusRow(int Sid, string Label, bool Done, int Bytes);

/// <summary>한 학생의 본문과 작성란 값(제목→값).</summary>
public record DocRecord(string Body, Dictionary<string, string> Fields);

/// <summary>검사 규칙에 걸린 것 하나.</summary>
public record RuleHit(string Name, string Why);

public record BundleExportResult(string BundleName, int Docs);

/// <summary>교환 파일 가져오기 결과 — 반영한 수와 제외한 수.</summary>
public record ExchangeResult(string BundleName, int Matched, int NameMismatch, int NoStudent);

/// <summary>NEIS 양식 한 줄의 판정 — 앞선 것이 먼저 적용된다.</summary>
public enum ExportVerdict { Ok, Empty, TooLong, Risk, NoStudent, NameMismatch }

/// <summary>NEIS 양식의 한 줄(Row는 시트의 행 번호)과 그 판정.</summary>
public record NeisRowVerdict(int Row, int? Grade, string Ref, string Name, ExportVerdict Verdict);
