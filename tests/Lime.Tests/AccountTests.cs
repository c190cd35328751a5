/*
 * Tests account login, offline grace and update handling against StubServer, started in-process.
 * StandInServer starts the server on a free port over a temporary folder and deletes it on
 * dispose. The "server" collection shares one instance and runs its tests one at a time, because
 * each test writes LIME_SERVER and some write latest.json or files into the shared data folder.
 * Tests then call LicenseService, UpdateCheckService and UpdaterService and assert on the saved
 * ".account" file, the thrown exception types and the stamp file.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Lime.Core.Models;
using Lime.Core.Services;
using Lime.Stubs;
using Microsoft.AspNetCore.Builder;

namespace Lime.Tests;

/// <summary>stubs/LimeServer started in-process on a free port over a temp data folder.</summary>
public sealed class StandInServer : IDisposable
{
    readonly WebApplication _app;
    /// <summary>
    /// Each instance gets its own new temp folder under a "lime-server-" prefix.
    /// </summary>
    public string Data { get; } = Directory.CreateTempSubdirectory("lime-server-").FullName;
    public string Url { get; }

    /// <summary>
    /// Port 0 lets the server pick any free port. The real address is read back from the first
    /// entry of Urls.
    /// </summary>
    public StandInServer() { _app = StubServer.Start(0, Data); Url = _app.Urls.First(); }

    public void Dispose()
    {
        // The app is stopped before it is disposed. An IOException while deleting the folder is
        // swallowed, so dispose itself does not fail.
        _app.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)_app).Dispose();
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}

/// <summary>Tests that point LIME_SERVER at the one stand-in run one after another.</summary>
[CollectionDefinition("server", DisableParallelization = true)]
public class ServerCollection : ICollectionFixture<StandInServer> { }

/// <summary>
/// Every test in this collection shares one StandInServer, and the tests do not run in parallel.
/// </summary>
[Collection("server")]
public class AccountTests
{
    readonly StandInServer _srv;

    /// <summary>
    /// xUnit builds a new instance for every test, so this constructor resets LIME_SERVER even
    /// after a test that pointed it elsewhere.
    /// </summary>
    public AccountTests(StandInServer srv) { _srv = srv; Environment.SetEnvironmentVariable("LIME_SERVER", srv.Url); }

    /// <summary>
    /// A fresh address per call matters because the shared server refuses to register the same
    /// email twice.
    /// </summary>
    static string NewEmail() => $"{Guid.NewGuid():N}@school.kr";

    /// <summary>
    /// Steps records every progress value, so the tests can check the last value and the range.
    /// </summary>
    sealed class Steps : IProgress<double> { public List<double> Seen { get; } = []; public void Report(double v) => Seen.Add(v); }

    [Fact]
    public async Task Signup_then_connect_gives_the_free_plan_kept_beside_the_vault_until_disconnect()
    {
        using var v = new TestVault();
        string em = NewEmail();
        await LicenseService.RegisterAsync(em, "password-1");
        // Registering only creates the account; ConnectAsync is what writes the plan next to the
        // vault and sets Current.
        var st = await LicenseService.ConnectAsync(v.DbPath, em, "password-1");

        // The server grants only the free plan, so the plan label is "무료" and 30 offline days
        // remain.
        Assert.Equal((em, false, false, "무료", 30), (st.Email, st.IsEarlyAccess, st.IsStandardUp, st.TierLabel, st.DaysLeft));
        Assert.Same(st, LicenseService.Current);
        Assert.Equal(st, LicenseService.LoadSaved(v.DbPath));
        Assert.Equal(em, LicenseService.SavedEmail(v.DbPath));
        // The saved file must not contain the password in plain text.
        Assert.DoesNotContain("password-1", File.ReadAllText(v.DbPath + ".account"));

        LicenseService.Disconnect(v.DbPath);
        Assert.Equal("", LicenseService.SavedEmail(v.DbPath));
        Assert.Equal(LicenseStatus.Free, LicenseService.Current);
        // After disconnecting, both the live status and the reloaded status fall back to
        // LicenseStatus.Free.
        Assert.Equal(LicenseStatus.Free, LicenseService.LoadSaved(v.DbPath));
    }

    [Fact]
    public void Saved_plan_counts_down_offline_days_and_lapses_to_free_after_the_grace()
    {
        using var v = new TestVault();
        // Writes the ".account" file directly with a checkedAt set a number of days and one extra
        // hour in the past.
        void Save(int daysAgo) => File.WriteAllText(v.DbPath + ".account", JsonSerializer.Serialize(
            new { email = "t@school.kr", tier = "pro", earlyAccess = true, checkedAt = DateTime.UtcNow.AddDays(-daysAgo).AddHours(-1) }));

        Save(10);
        var st = LicenseService.LoadSaved(v.DbPath);
        // Ten days and an hour ago leaves 20 days, with the saved "pro" tier and early access
        // still in effect.
        Assert.Equal((20, true, true, "프로"), (st.DaysLeft, st.IsEarlyAccess, st.IsStandardUp, st.TierLabel));

        Save(31);
        st = LicenseService.LoadSaved(v.DbPath);
        // At 31 days the grace is over: days left is 0 and the paid flags are off, but the email
        // is kept.
        Assert.Equal((0, false, false, "t@school.kr"), (st.DaysLeft, st.IsEarlyAccess, st.IsStandardUp, st.Email));
    }

    [Fact]
    public async Task Server_refusals_are_InvalidOperationException_and_password_change_takes_effect()
    {
        using var v = new TestVault();
        string em = NewEmail();
        await LicenseService.RegisterAsync(em, "password-1");

        // A duplicate registration, a wrong password, an unknown email and a wrong current
        // password all surface as InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => LicenseService.RegisterAsync(em, "password-9"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => LicenseService.ConnectAsync(v.DbPath, em, "wrong-pass"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => LicenseService.ConnectAsync(v.DbPath, NewEmail(), "password-1"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => LicenseService.ChangeAccountPasswordAsync(em, "wrong-pass", "password-2"));
        // None of the failed connects saved an account next to the vault.
        Assert.Equal("", LicenseService.SavedEmail(v.DbPath));

        await LicenseService.ChangeAccountPasswordAsync(em, "password-1", "password-2");
        // After the change, the old password is refused and the new one connects.
        await Assert.ThrowsAsync<InvalidOperationException>(() => LicenseService.ConnectAsync(v.DbPath, em, "password-1"));
        Assert.Equal(em, (await LicenseService.ConnectAsync(v.DbPath, em, "password-2")).Email);
    }

    [Fact]
    public async Task No_server_is_HttpRequestException_and_only_the_manual_update_check_reports_it()
    {
        // Nothing is expected to listen on port 1, so every request fails at the connection.
        Environment.SetEnvironmentVariable("LIME_SERVER", "http://127.0.0.1:1");
        using var v = new TestVault();
        string stamp = Path.Combine(v.Dir, "update-check.stamp");

        await Assert.ThrowsAsync<HttpRequestException>(() => LicenseService.RegisterAsync(NewEmail(), "password-1"));
        await Assert.ThrowsAsync<HttpRequestException>(() => LicenseService.ConnectAsync(v.DbPath, NewEmail(), "password-1"));
        // The automatic check (last argument false) returns null on a network failure, while the
        // manual check (true) throws.
        Assert.Null(await UpdateCheckService.CheckAsync(new Version(1, 0, 0), stamp, null, false));
        await Assert.ThrowsAsync<HttpRequestException>(() => UpdateCheckService.CheckAsync(new Version(1, 0, 0), stamp, null, true));
    }

    [Fact]
    public async Task Update_check_returns_only_a_newer_version_and_the_stamp_throttles_the_automatic_check()
    {
        File.WriteAllText(Path.Combine(_srv.Data, "latest.json"),
            """{"version":"1.2.0","manifest":{"version":"1.2.0","mac":{"url":"/files/Lime.pkg","sha256":"00"}}}""");
        // The stamp sits in a "check" subfolder that does not exist yet.
        string stamp = Path.Combine(_srv.Data, "check", "update-check.stamp");

        var info = await UpdateCheckService.CheckAsync(new Version(1, 1, 0, 0), stamp, null, true);
        Assert.Equal(new Version(1, 2, 0), info!.Latest);
        Assert.Equal("/files/Lime.pkg", JsonDocument.Parse(info.Manifest!).RootElement.GetProperty("mac").GetProperty("url").GetString());
        Assert.Null(await UpdateCheckService.CheckAsync(new Version(1, 2, 0, 0), stamp, null, true));

        // The manual checks wrote the stamp, so the automatic one does not ask for a day.
        Assert.Null(await UpdateCheckService.CheckAsync(new Version(1, 1, 0), stamp, null, false));
        // Backdating the stamp 25 hours lets the automatic check ask again. That check rewrites
        // the stamp, so the next automatic call gets null.
        File.SetLastWriteTimeUtc(stamp, DateTime.UtcNow.AddHours(-25));
        Assert.Equal(new Version(1, 2, 0), (await UpdateCheckService.CheckAsync(new Version(1, 1, 0), stamp, null, false))!.Latest);
        Assert.Null(await UpdateCheckService.CheckAsync(new Version(1, 1, 0), stamp, null, false));
    }

    [Fact]
    public async Task Download_verifies_the_manifest_hash_and_refuses_a_mismatch()
    {
        byte[] bytes = RandomNumberGenerator.GetBytes(200_000);
        Directory.CreateDirectory(Path.Combine(_srv.Data, "files"));
        File.WriteAllBytes(Path.Combine(_srv.Data, "files", "Lime-1.2.0.pkg"), bytes);
        // The "good" hash is the lowercase hex SHA-256 of the file. The other platforms are given
        // 64 zeros, which cannot match.
        string good = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), bad = new('0', 64);
        string manifest = $$$"""
            {"version":"1.2.0","mac":{"url":"/files/Lime-1.2.0.pkg","sha256":"{{{good}}}"},
             "windows":{"url":"/files/Lime-1.2.0.pkg","sha256":"{{{bad}}}"},"linux":{"url":"/files/Lime-1.2.0.pkg","sha256":"{{{bad}}}"}}
            """;
        // A manifest with no platform entries gives no artifact.
        Assert.Null(UpdaterService.ParseArtifact("""{"version":"1.2.0"}""", true));

        var mac = UpdaterService.ParseArtifact(manifest, true)!;
        // The relative url is joined to the server's address, and the file name is taken from the
        // url.
        Assert.Equal((new Version(1, 2, 0), "Lime-1.2.0.pkg", _srv.Url + "/files/Lime-1.2.0.pkg"), (mac.Version, mac.FileName, mac.Url));
        var steps = new Steps();
        string file = await UpdaterService.DownloadAsync(mac, Path.Combine(_srv.Data, "ok"), steps, default);
        Assert.Equal(bytes, File.ReadAllBytes(file));
        // Progress ends at exactly 1 and never leaves the range 0 to 1.
        Assert.Equal(1d, steps.Seen[^1]);
        Assert.All(steps.Seen, p => Assert.InRange(p, 0d, 1d));

        var other = UpdaterService.ParseArtifact(manifest, false)!;
        string dir = Path.Combine(_srv.Data, "bad");
        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdaterService.DownloadAsync(other, dir, null, default));
        // On a hash mismatch the download throws and leaves no file in the target folder.
        Assert.False(File.Exists(Path.Combine(dir, other.FileName)));
    }
}
