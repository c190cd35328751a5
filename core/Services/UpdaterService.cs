/*
 * Turns an update manifest into the installer for the running OS, downloads it while hashing it
 * with SHA-256, and launches it. ParseArtifact picks the OS entry and resolves its url against the
 * server base. DownloadAsync streams that url into a directory and compares the digest with the
 * manifest value, deleting the file on mismatch. Install then hands the verified file to the
 * Windows shell or to `open` on macOS.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace Lime.Core.Services;

/// <summary>이 운영체제용 설치 파일 — Url은 서버 주소 기준으로 풀린 절대 주소, Sha256은 16진수.</summary>
public sealed record UpdateArtifact(Version Version, string Url, string FileName, string Sha256);

/// <summary>
/// 자동 업데이트 — 매니페스트 {"version":"x.y.z","windows"|"mac"|"linux":{"url":…,"sha256":…}}에서 이 OS 파일을 골라
/// 내려받고(SHA-256 확인) 설치 프로그램을 띄운다.
/// </summary>
public static class UpdaterService
{
    /// <summary>설치 경로가 있는 곳(Windows, macOS)만. Linux는 다운로드 페이지로.</summary>
    public static bool Supported => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

    /// <summary>이 OS 항목이 없거나 매니페스트가 잘못됐으면 null.</summary>
    public static UpdateArtifact? ParseArtifact(string manifest, bool isMac)
    {
        // isMac comes from the caller, but Windows is detected here, and any other system falls
        // through to the "linux" key.
        string os = isMac ? "mac" : OperatingSystem.IsWindows() ? "windows" : "linux";
        try
        {
            using var doc = JsonDocument.Parse(manifest);
            var root = doc.RootElement;
            if (!root.TryGetProperty(os, out var a) || a.ValueKind != JsonValueKind.Object) return null;
            // A relative url such as "files/x.msi" is resolved against LimeServer.Base, while an
            // absolute url replaces the base entirely.
            var url = new Uri(LimeServer.Base, a.GetProperty("url").GetString()!);
            // The name comes from the url path, so a url ending in '/' gives an empty name and the
            // artifact is rejected below.
            string name = Path.GetFileName(url.LocalPath);
            string? sha = a.GetProperty("sha256").GetString();
            return name.Length == 0 || string.IsNullOrEmpty(sha) ? null
                : new UpdateArtifact(Version.Parse(root.GetProperty("version").GetString()!), url.AbsoluteUri, name, sha);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or ArgumentException or OverflowException)
        { return null; }
    }

    /// <summary>dir에 내려받아 경로를 돌려준다. 진행률은 0..1. 해시가 다르면 파일을 지우고 InvalidOperationException.</summary>
    public static async Task<string> DownloadAsync(UpdateArtifact artifact, string dir, IProgress<double>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, artifact.FileName);
        using var r = await LimeServer.Http.GetAsync(artifact.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        r.EnsureSuccessStatusCode();
        // Without a Content-Length the total stays 0, so no per-chunk progress is reported and
        // only the final Report(1) fires.
        long total = r.Content.Headers.ContentLength ?? 0, done = 0;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using (var src = await r.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        using (var dst = File.Create(path))
        {
            var buf = new byte[81920];
            for (int n; (n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0;)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                // The hash is fed exactly the bytes written to disk, so the file never has to be
                // read back to verify it.
                hash.AppendData(buf, 0, n);
                done += n;
                if (total > 0) progress?.Report((double)done / total);
            }
        }
        // ToHexString yields upper-case hex, so the comparison ignores case and trims whitespace
        // around the manifest value.
        if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(artifact.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidOperationException("내려받은 파일이 손상됐습니다 (검증값 불일치)");
        }
        progress?.Report(1);
        return path;
    }

    /// <summary>설치 프로그램을 띄우고 바로 돌아온다 — 앱은 그 뒤 스스로 닫힌다.</summary>
    public static void Install(string file)
    {
        // UseShellExecute lets Windows open the file by its type instead of requiring an
        // executable.
        if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        else if (OperatingSystem.IsMacOS()) Process.Start("open", [file]);
        else throw new PlatformNotSupportedException("이 운영체제에서는 자동 설치를 할 수 없습니다");
    }
}
