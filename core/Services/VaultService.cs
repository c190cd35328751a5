using Microsoft.Data.Sqlite;

namespace Lime.Core.Services;

/// <summary>
/// 암호화 보관함 파일 — SQLite3 Multiple Ciphers의 SQLCipher(v4) 방식으로 통째로 암호화한다.
/// 잠금 해제 실패 횟수는 보관함 밖(&lt;db&gt;.fails)에 두어 열기 전에도 읽힌다.
/// </summary>
public static class VaultService
{
    static VaultService() => SQLitePCL.Batteries_V2.Init();

    /// <summary>SQLCipher 방식을 고르는 URI 파일명 + 비밀번호(PRAGMA key).</summary>
    public static string ConnectionString(string dbPath, string password, bool pooling = true) =>
        new SqliteConnectionStringBuilder
        {
            DataSource = new Uri(Path.GetFullPath(dbPath)).AbsoluteUri + "?cipher=sqlcipher&legacy=4",
            Password = password,
            Pooling = pooling,
        }.ToString();

    public static bool DbExists(string dbPath) => File.Exists(dbPath) && new FileInfo(dbPath).Length > 0;

    /// <summary>비밀번호가 맞는지 — 틀리거나 파일이 상했으면 예외 없이 false.</summary>
    public static bool TryOpen(string dbPath, string password)
    {
        if (!DbExists(dbPath)) return false;
        try
        {
            using var c = new SqliteConnection(ConnectionString(dbPath, password, pooling: false));
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT count(*) FROM sqlite_master";
            cmd.ExecuteScalar();
            return true;
        }
        catch (SqliteException) { return false; }
    }

    /// <summary>보관함 전체를 새 비밀번호로 재암호화한다.</summary>
    public static void ChangePassword(string dbPath, string oldPassword, string newPassword)
    {
        SqliteConnection.ClearAllPools();
        using (var c = new SqliteConnection(ConnectionString(dbPath, oldPassword, pooling: false)))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT quote($pw)";
            cmd.Parameters.AddWithValue("$pw", newPassword);
            var quoted = (string)cmd.ExecuteScalar()!;
            cmd.Parameters.Clear();
            cmd.CommandText = "PRAGMA rekey = " + quoted;
            cmd.ExecuteNonQuery();
        }
        SqliteConnection.ClearAllPools();
    }

    // 잠금 해제 실패 기록: "횟수 마지막실패UTC틱"
    static string FailPath(string dbPath) => dbPath + ".fails";

    static (int Count, DateTime Last) ReadFails(string dbPath)
    {
        try
        {
            var p = File.ReadAllText(FailPath(dbPath)).Split(' ');
            return (int.Parse(p[0]), new DateTime(long.Parse(p[1]), DateTimeKind.Utc));
        }
        catch (Exception) { return (0, DateTime.MinValue); }
    }

    public static int FailCount(string dbPath) => ReadFails(dbPath).Count;

    public static void RecordFail(string dbPath) =>
        File.WriteAllText(FailPath(dbPath), $"{FailCount(dbPath) + 1} {DateTime.UtcNow.Ticks}");

    public static void ResetFails(string dbPath) => File.Delete(FailPath(dbPath));

    /// <summary>다음 시도까지 남은 초 — 연속 3회까지는 0, 그 뒤로 5·10·20…초(최대 10분)를 마지막 실패부터 센다.</summary>
    public static int NextDelaySeconds(string dbPath)
    {
        var (count, last) = ReadFails(dbPath);
        if (count < 3) return 0;
        int wait = (int)Math.Min(600, 5 * Math.Pow(2, count - 3));
        return Math.Max(0, (int)Math.Ceiling(wait - (DateTime.UtcNow - last).TotalSeconds));
    }
}
