/*
 * Result records returned by the spreadsheet import, curriculum import, score and data export, and
 * backup inspection services.
 */
namespace Lime.Core.Models;

/// <summary>업로드(.xlsx) 가져오기 결과 — Skipped는 "'시트' n행 — 이유", Notes는 시트 단위 안내.</summary>
public record ImportSummary(int StudentsUpserted, int ScoresUpserted, int ParticipationsUpserted, int CounselingImported,
    int EnrollmentsUpserted, int CareerImported, List<string> Skipped, List<string> Notes);

/// <summary>
/// Sheets read, distinct subject names, and term cells placed.
/// </summary>
public record CurriculumImportResult(int Sheets, int Subjects, int Placements, List<string> Notes);

public record ScoreExportResult(int Students, int Sheets, string OutPath);

public record DataExportResult(int Students, int Sheets, string OutPath);

public record BackupInfo(int Students, int Counseling, int Documents);
