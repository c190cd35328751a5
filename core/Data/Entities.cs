/*
 * Plain entity classes that LimeDbContext maps to tables, with no behaviour of their own. Most
 * rows point at a student or exam by an integer id, and only a few carry navigation properties.
 * The unique indexes and cascade deletes that tie these rows together are declared in
 * LimeDbContext.OnModelCreating, not by attributes here, so a new entity needs its rules added
 * there.
 */
using System.ComponentModel.DataAnnotations;

namespace Lime.Core.Data;

public class AppSetting
{
    /// <summary>
    /// Primary key through [Key]; SeedData looks rows up by a string key such as "seed.demo".
    /// </summary>
    [Key] public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}

/// <summary>학생 — Sid = 학년*10000 + 반*100 + 번호.</summary>
public class Student
{
    public int Id { get; set; }
    /// <summary>
    /// Unique per database through the index on Sid. Worked value: grade 1, class 2, number 3 gives
    /// 10203.
    /// </summary>
    public int Sid { get; set; }
    public int Grade { get; set; }
    public int ClassNo { get; set; }
    public int Num { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// New rows default to "재학" unless the writer sets another status.
    /// </summary>
    public string Status { get; set; } = "재학";
    /// <summary>
    /// Held as text, not a number; the seed writes strings such as "18%".
    /// </summary>
    public string? MidRank { get; set; }
    public string? Club { get; set; }
}

/// <summary>사진은 학생 행과 따로 둬서 명단을 읽을 때 바이트를 끌고 오지 않는다.</summary>
public class StudentPhoto
{
    /// <summary>
    /// Serves as both primary key and foreign key to Student, so a student has at most one photo,
    /// and deleting the student deletes it.
    /// </summary>
    [Key] public int StudentId { get; set; }
    public byte[] Data { get; set; } = [];
}

/// <summary>시험 회차 — 학년 단위. Type은 "지필" 또는 "모의", Semester는 지필의 학기(모의는 0).</summary>
public class Exam
{
    /// <summary>
    /// Exam names are unique within a grade, through the index on (Grade, Name).
    /// </summary>
    public int Id { get; set; }
    public int Grade { get; set; }
    public string Name { get; set; } = "";
    public string Type { get; set; } = "지필";
    public int Semester { get; set; }
    public DateTime Date { get; set; }
}

/// <summary>학생 × 시험 × 과목 하나의 성적.</summary>
public class Score
{
    public int Id { get; set; }
    public int StudentId { get; set; }
    public int ExamId { get; set; }
    public string Subject { get; set; } = "";
    /// <summary>
    /// Every measure is nullable because fill depends on exam type: the seed gives 지필 rows Value,
    /// Grade5, Grade9 and Rank, and 모의 rows Value, Grade9 and Percentile.
    /// </summary>
    public double? Value { get; set; }
    public int? Grade5 { get; set; }
    public int? Grade9 { get; set; }
    public int? Rank { get; set; }
    public double? Percentile { get; set; }
}

public class CounselingLog
{
    public int Id { get; set; }
    public int StudentId { get; set; }
    /// <summary>
    /// The null! default only satisfies the compiler; EF sets it when loading or querying through
    /// the navigation.
    /// </summary>
    public Student Student { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
    public string Content { get; set; } = "";
}

/// <summary>세특·창체 항목 — 이름은 겹칠 수 없다.</summary>
public class Bundle
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Default NEIS byte limit for a new item.
    /// </summary>
    public int ByteLimit { get; set; } = 1500;
    public string Kind { get; set; } = "세특(과목)";
    /// <summary>
    /// Titles of the input fields in order; Document.FieldsJson keys its values by these same
    /// titles.
    /// </summary>
    public List<string> FieldTitles { get; set; } = [];
}

/// <summary>한 학생의 한 항목 본문 — 학생·항목마다 하나. FieldsJson은 제목→값 JSON 객체.</summary>
public class Document
{
    public int Id { get; set; }
    public int StudentId { get; set; }
    public Student Student { get; set; } = null!;
    public int BundleId { get; set; }
    public Bundle Bundle { get; set; } = null!;
    public string Body { get; set; } = "";
    /// <summary>
    /// Starts as an empty JSON object, so reading fields from a new document yields no entries
    /// instead of a parse failure.
    /// </summary>
    public string FieldsJson { get; set; } = "{}";
    /// <summary>
    /// Free-form status text; the seed writes "완료" for finished documents.
    /// </summary>
    public string Status { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}

/// <summary>편제표의 한 칸 — 학년·학기에 개설된 과목.</summary>
public class CurriculumSubject
{
    public int Id { get; set; }
    public int Grade { get; set; }
    public int Semester { get; set; }
    public string Subject { get; set; } = "";
    public string SubjectGroup { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Section { get; set; } = "";
    /// <summary>
    /// Whole credits; the curriculum import truncates fractional values.
    /// </summary>
    public int Credit { get; set; }
    public string? Choose { get; set; }
}

/// <summary>수강신청 — 학생이 그 학년·학기에 듣는 과목.</summary>
public class Enrollment
{
    public int Id { get; set; }
    public int StudentId { get; set; }
    public int Grade { get; set; }
    public int Semester { get; set; }
    public string Subject { get; set; } = "";
}

/// <summary>진로 조사 — Label은 "4월", "6월", "MIT검사".</summary>
public class CareerRecord
{
    public int Id { get; set; }
    public int StudentId { get; set; }
    public string Label { get; set; } = "";
    public string? Hope { get; set; }
    public string? Field { get; set; }
    public string? Detail { get; set; }
}

public class LifeRecord
{
    public int Id { get; set; }
    public int StudentId { get; set; }
    /// <summary>
    /// One value per key per student, through the unique index on (StudentId, Key).
    /// </summary>
    public string Key { get; set; } = "";
    public string? Value { get; set; }
}

public class Activity
{
    public int Id { get; set; }
    /// <summary>
    /// Unique, so the seed and other lookups can find an activity by name alone.
    /// </summary>
    public string Name { get; set; } = "";
    public DateTime? Date { get; set; }
}

public class Participation
{
    public int Id { get; set; }
    public int StudentId { get; set; }
    public int ActivityId { get; set; }
    /// <summary>
    /// Navigation that DataExportService uses to read the activity's name and date inside its
    /// query.
    /// </summary>
    public Activity Activity { get; set; } = null!;
}

/// <summary>생기부 표현 검사 규칙 — Pattern은 Regex가 참이면 정규식, 아니면 그대로 찾는 글자.</summary>
public class CheckRule
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Pattern { get; set; } = "";
    /// <summary>
    /// When false, Pattern is matched as literal text.
    /// </summary>
    public bool Regex { get; set; }
    public string Why { get; set; } = "";
}

public class AuditLog
{
    public int Id { get; set; }
    public DateTime At { get; set; }
    public string Action { get; set; } = "";
    public string? Detail { get; set; }
}

/// <summary>작년 입시 결과 한 줄 (대학·모집단위·전형).</summary>
public class UnivResult
{
    public int Id { get; set; }
    public string Univ { get; set; } = "";
    public string? Campus { get; set; }
    public string Unit { get; set; } = "";
    public string? Track { get; set; }
    /// <summary>
    /// Every figure is nullable, since a result line may lack any of them.
    /// </summary>
    public double? Ratio { get; set; }
    public double? GAvg { get; set; }
    public double? G70 { get; set; }
    public double? G50 { get; set; }
}

public class UnivMajor
{
    public int Id { get; set; }
    public string University { get; set; } = "";
    public string Sido { get; set; } = "";
    public string Major { get; set; } = "";
    public string Field { get; set; } = "";
    public string Jobs { get; set; } = "";
    /// <summary>
    /// Whole-number admission quota.
    /// </summary>
    public int Quota { get; set; }
}

/// <summary>학과별 권장 과목 안내.</summary>
public class MajorGuide
{
    public int Id { get; set; }
    public string University { get; set; } = "";
    public string Unit { get; set; } = "";
    public string Major { get; set; } = "";
    public string Core { get; set; } = "";
    public string Rec { get; set; } = "";
    public string Note { get; set; } = "";
}
