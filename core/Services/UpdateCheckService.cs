using System.Text.Json;

namespace Lime.Core.Services;

/// <summary>새 버전 확인 — GET {LIME_SERVER}/api/update/latest → {"version":"x.y.z","manifest":{…}}.</summary>
public static class UpdateCheckService
{
    /// <summary>더 새 버전과 그 매니페스트 JSON 원문(없으면 null → 다운로드 페이지만).</summary>
    public sealed record UpdateInfo(Version Latest, string? Manifest);

    /// <summary>
    /// 새 버전이 없으면 null. 자동 확인(force=false)은 스탬프 파일로 하루 한 번만 묻고 네트워크·형식 오류를 삼킨다;
    /// 수동 확인(force=true)은 스탬프를 무시하고 오류를 그대로 던진다. http가 null이면 공용 클라이언트.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(Version current, string stampPath, HttpClient? http, bool force)
    {
        if (!force && File.Exists(stampPath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(stampPath) < TimeSpan.FromHours(24))
            return null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(stampPath))!);
            File.WriteAllText(stampPath, DateTime.UtcNow.ToString("O"));
            string body = await (http ?? LimeServer.Http).GetStringAsync(LimeServer.Url("api/update/latest")).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            var latest = Version.Parse(doc.RootElement.GetProperty("version").GetString()!);
            if (Full(latest) <= Full(current)) return null;
            string? manifest = doc.RootElement.TryGetProperty("manifest", out var m) && m.ValueKind == JsonValueKind.Object ? m.GetRawText() : null;
            return new UpdateInfo(latest, manifest);
        }
        catch (Exception) when (!force) { return null; }
    }

    /// <summary>빠진 자리를 0으로 — 1.2.0 과 1.2.0.0 이 같게 비교되도록.</summary>
    internal static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
