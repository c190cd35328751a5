/*
 * Builds an EF Core context over a SQLite vault file whose connection string comes from
 * VaultService. DefaultDbPath chooses the file, and Open makes sure its folder exists before
 * configuring the provider. OnModelCreating declares the unique keys that imports and the seed
 * rely on for upserts, plus cascade deletes from students and exams. Each Open call returns a new
 * context that the caller must dispose.
 */
using Lime.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace Lime.Core.Data;

/// <summary>암호화 보관함(lime.db) 위의 EF 컨텍스트 — 작업마다 새로 열고 바로 닫는다.</summary>
public class LimeDbContext(DbContextOptions<LimeDbContext> options) : DbContext(options)
{
    /// <summary>LIME_DATA_DIR이 있으면 그 폴더, 없으면 사용자별 데이터 폴더의 lime.db.</summary>
    public static string DefaultDbPath()
    {
        // An environment override comes first; a blank or whitespace value falls back to the
        // per-user folder.
        var dir = Environment.GetEnvironmentVariable("LIME_DATA_DIR");
        if (string.IsNullOrWhiteSpace(dir))
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "lime");
        // GetFullPath resolves a relative override against the current directory, so
        // LIME_DATA_DIR="data" becomes <cwd>/data/lime.db.
        return Path.Combine(Path.GetFullPath(dir), "lime.db");
    }

    /// <summary>보관함 파일을 비밀번호로 연다(없으면 만든다).</summary>
    public static LimeDbContext Open(string dbPath, string password)
    {
        // Creates the parent folder first, because SQLite creates the file but not missing
        // directories.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dbPath))!);
        return new LimeDbContext(new DbContextOptionsBuilder<LimeDbContext>()
            .UseSqlite(VaultService.ConnectionString(dbPath, password)).Options);
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on access, so the sets need no fields or initialisation.
    /// </summary>
    public DbSet<AppSetting> AppSettings => Set<AppSetting>();
    public DbSet<Student> Students => Set<Student>();
    public DbSet<StudentPhoto> StudentPhotos => Set<StudentPhoto>();
    public DbSet<Exam> Exams => Set<Exam>();
    public DbSet<Score> Scores => Set<Score>();
    public DbSet<CounselingLog> CounselingLogs => Set<CounselingLog>();
    public DbSet<Bundle> Bundles => Set<Bundle>();
    public DbSet<Document> Documents => Set<Document>();
    public DbSet<CurriculumSubject> CurriculumSubjects => Set<CurriculumSubject>();
    public DbSet<Enrollment> Enrollments => Set<Enrollment>();
    public DbSet<CareerRecord> CareerRecords => Set<CareerRecord>();
    public DbSet<LifeRecord> LifeRecords => Set<LifeRecord>();
    public DbSet<Activity> Activities => Set<Activity>();
    public DbSet<Participation> Participations => Set<Participation>();
    public DbSet<CheckRule> CheckRules => Set<CheckRule>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<UnivResult> UnivResults => Set<UnivResult>();
    public DbSet<UnivMajor> UnivMajors => Set<UnivMajor>();
    public DbSet<MajorGuide> MajorGuides => Set<MajorGuide>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        // Sid is the student's external key; import and exchange code match students by it.
        b.Entity<Student>().HasIndex(x => x.Sid).IsUnique();
        b.Entity<Bundle>().HasIndex(x => x.Name).IsUnique();
        b.Entity<Activity>().HasIndex(x => x.Name).IsUnique();
        // Lets the seed and imports reuse an exam by grade and name instead of adding a duplicate.
        b.Entity<Exam>().HasIndex(x => new { x.Grade, x.Name }).IsUnique();
        // One score per student, exam and subject, so re-importing a score updates it instead of
        // adding a row.
        b.Entity<Score>().HasIndex(x => new { x.StudentId, x.ExamId, x.Subject }).IsUnique();
        // One document per student and item, which DocService.Upsert depends on.
        b.Entity<Document>().HasIndex(x => new { x.StudentId, x.BundleId }).IsUnique();
        b.Entity<LifeRecord>().HasIndex(x => new { x.StudentId, x.Key }).IsUnique();
        b.Entity<CareerRecord>().HasIndex(x => new { x.StudentId, x.Label }).IsUnique();
        b.Entity<Participation>().HasIndex(x => new { x.StudentId, x.ActivityId }).IsUnique();
        b.Entity<Enrollment>().HasIndex(x => new { x.StudentId, x.Grade, x.Semester, x.Subject }).IsUnique();
        b.Entity<CurriculumSubject>().HasIndex(x => new { x.Grade, x.Semester, x.Subject }).IsUnique();

        // Deleting a student takes every row that belongs to them along.
        b.Entity<StudentPhoto>().HasOne<Student>().WithOne().HasForeignKey<StudentPhoto>(x => x.StudentId).OnDelete(DeleteBehavior.Cascade);
        b.Entity<Score>().HasOne<Student>().WithMany().HasForeignKey(x => x.StudentId).OnDelete(DeleteBehavior.Cascade);
        // Deleting an exam also removes every score recorded for it.
        b.Entity<Score>().HasOne<Exam>().WithMany().HasForeignKey(x => x.ExamId).OnDelete(DeleteBehavior.Cascade);
        b.Entity<Enrollment>().HasOne<Student>().WithMany().HasForeignKey(x => x.StudentId).OnDelete(DeleteBehavior.Cascade);
        b.Entity<CareerRecord>().HasOne<Student>().WithMany().HasForeignKey(x => x.StudentId).OnDelete(DeleteBehavior.Cascade);
        b.Entity<LifeRecord>().HasOne<Student>().WithMany().HasForeignKey(x => x.StudentId).OnDelete(DeleteBehavior.Cascade);
        // CounselingLog, Document and Participation-to-Activity links are not set up here; EF
        // derives them from the navigation properties on those entities.
        b.Entity<Participation>().HasOne<Student>().WithMany().HasForeignKey(x => x.StudentId).OnDelete(DeleteBehavior.Cascade);
    }
}
