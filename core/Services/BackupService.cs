using Lime.Core.Data;
using Lime.Core.Models;
using Microsoft.Data.Sqlite;

namespace Lime.Core.Services;

/// <summary>전체 백업·복원 — 보관함 파일이 이미 암호로 싸여 있으니 그대로 복사한다.</summary>
public static class BackupService
{
    public static string DefaultBackupName() => $"lime-백업-{DateTime.Now:yyyyMMdd-HHmm}.limebackup";

    public static void Export(string dbPath, string password, string outPath)
    {
        // Closing pooled connections lets SQLite finish its journal into the main file.
        SqliteConnection.ClearAllPools();
        File.Copy(dbPath, outPath, overwrite: true);
    }

    /// <summary>백업 파일을 그 암호로 열어 학생·상담·세특 수를 센다 — 암호가 틀리면 InvalidOperationException.</summary>
    public static BackupInfo Inspect(string path, string password)
    {
        if (!VaultService.TryOpen(path, password)) throw new InvalidOperationException("백업 파일의 암호가 맞지 않습니다");
        try
        {
            using var db = LimeDbContext.Open(path, password);
            return new BackupInfo(db.Students.Count(), db.CounselingLogs.Count(), db.Documents.Count());
        }
        finally { SqliteConnection.ClearAllPools(); }
    }

    /// <summary>백업으로 보관함을 덮어쓴다 — 지금 파일은 &lt;db&gt;.before-restore로 남긴다.</summary>
    public static BackupInfo Restore(string backupPath, string dbPath, string password)
    {
        var info = Inspect(backupPath, password);
        SqliteConnection.ClearAllPools();
        if (File.Exists(dbPath)) File.Copy(dbPath, dbPath + ".before-restore", overwrite: true);
        File.Copy(backupPath, dbPath, overwrite: true);
        SqliteConnection.ClearAllPools();
        return info;
    }
}
