using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Lime.Core.Models;

namespace Lime.Core.Services;

/// <summary>계정·업데이트 서버 주소(LIME_SERVER, 호출할 때마다 읽음)와 함께 쓰는 HttpClient.</summary>
internal static class LimeServer
{
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static Uri Base => new((Environment.GetEnvironmentVariable("LIME_SERVER") is { Length: > 0 } s ? s : "https://app.example").TrimEnd('/') + "/");

    public static Uri Url(string path) => new(Base, path);
}

/// <summary>
/// 계정 — 가입·연결·해제·비밀번호 변경. 서버 답은 보관함 옆 &lt;db&gt;.account 에 두어 잠금 해제 전·오프라인에도 읽힌다.
/// 비밀번호는 저장하지 않는다.
/// </summary>
public static class LicenseService
{
    /// <summary>마지막 서버 확인 뒤 인터넷 없이 요금제를 쓸 수 있는 날수.</summary>
    const int GraceDays = 30;
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    sealed record Saved(string Email, string Tier, bool EarlyAccess, DateTime CheckedAt);

    public static LicenseStatus Current { get; set; } = LicenseStatus.Free;

    static string SidePath(string dbPath) => dbPath + ".account";

    public static async Task RegisterAsync(string email, string password) =>
        (await PostAsync("api/account/register", new { email, password },
            "이미 가입된 이메일입니다 — '이미 계정이 있어요'를 눌러 로그인해주세요").ConfigureAwait(false)).Dispose();

    /// <summary>서버에서 계정을 확인하고 그 답을 보관함 옆에 저장한 뒤 Current로 삼는다.</summary>
    public static async Task<LicenseStatus> ConnectAsync(string dbPath, string email, string password)
    {
        using var r = await PostAsync("api/account/login", new { email, password },
            "이메일 또는 비밀번호가 맞지 않습니다").ConfigureAwait(false);
        var s = await r.Content.ReadFromJsonAsync<Saved>(Json).ConfigureAwait(false)
            ?? throw new HttpRequestException("서버 응답을 읽을 수 없습니다");
        s = s with { Email = s.Email ?? email, Tier = s.Tier ?? "free", CheckedAt = DateTime.UtcNow };
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dbPath))!); // 첫 실행: 보관함 폴더가 아직 없을 수 있다
        File.WriteAllText(SidePath(dbPath), JsonSerializer.Serialize(s, Json));
        return Current = ToStatus(s);
    }

    public static async Task ChangeAccountPasswordAsync(string email, string currentPassword, string newPassword) =>
        (await PostAsync("api/account/password", new { email, currentPassword, newPassword },
            "계정 비밀번호가 맞지 않습니다").ConfigureAwait(false)).Dispose();

    /// <summary>저장된 연결을 서버 없이 읽는다 — 없거나 읽을 수 없으면 무료.</summary>
    public static LicenseStatus LoadSaved(string dbPath) => Read(dbPath) is { } s ? ToStatus(s) : LicenseStatus.Free;

    public static string SavedEmail(string dbPath) => Read(dbPath)?.Email ?? "";

    public static void Disconnect(string dbPath)
    {
        File.Delete(SidePath(dbPath));
        Current = LicenseStatus.Free;
    }

    static Saved? Read(string dbPath)
    {
        try { return File.Exists(SidePath(dbPath)) ? JsonSerializer.Deserialize<Saved>(File.ReadAllText(SidePath(dbPath)), Json) : null; }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>유예 기간이 지나면 요금제는 무료로 돌아간다(이메일은 남는다).</summary>
    static LicenseStatus ToStatus(Saved s)
    {
        int left = Math.Max(0, GraceDays - (int)(DateTime.UtcNow - s.CheckedAt).TotalDays);
        return left > 0 ? new(s.Email, s.Tier, s.EarlyAccess, left) : new(s.Email, "free", false, 0);
    }

    /// <summary>409/401 = 서버의 거절(InvalidOperationException), 그 밖의 실패 코드 = HttpRequestException.</summary>
    static async Task<HttpResponseMessage> PostAsync(string path, object body, string refusal)
    {
        var r = await LimeServer.Http.PostAsJsonAsync(LimeServer.Url(path), body).ConfigureAwait(false);
        if (r.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.Unauthorized) { r.Dispose(); throw new InvalidOperationException(refusal); }
        try { return r.EnsureSuccessStatusCode(); }
        catch { r.Dispose(); throw; }
    }
}
