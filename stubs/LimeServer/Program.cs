// Stand-in for the product's account and update server — a plain local server for runs and tests,
// not the real service. It answers every account with the free plan only (never early access or a paid plan).
// Start: dotnet run --project stubs/LimeServer -- --port 5080 --data /tmp/lime-server
// DATA: accounts.json (email → salted PBKDF2 hash), latest.json ({"version":"x.y.z","manifest":{…}}), files/ (artifacts).
using System.Security.Cryptography;
using System.Text.Json;

namespace Lime.Stubs;

public static class StubServer
{
    public static void Main(string[] args)
    {
        string Arg(string name, string def) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : def;
        var app = Start(int.Parse(Arg("--port", "5080")), Arg("--data", "lime-server-data"));
        Console.WriteLine($"LimeServer (stand-in) on {string.Join(", ", app.Urls)} — data {Path.GetFullPath(Arg("--data", "lime-server-data"))}");
        app.WaitForShutdown();
    }

    record Creds(string? Email, string? Password);
    record PasswordChange(string? Email, string? CurrentPassword, string? NewPassword);

    /// <summary>Builds and starts the server on 127.0.0.1:port (0 = any free port; read app.Urls) over dataDir.</summary>
    public static WebApplication Start(int port, string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        string accountsPath = Path.Combine(dataDir, "accounts.json");
        var accounts = File.Exists(accountsPath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(accountsPath)) ?? []
            : new Dictionary<string, string>();
        var gate = new object();

        string Key(string? email) => (email ?? "").Trim().ToLowerInvariant();
        void Save() => File.WriteAllText(accountsPath, JsonSerializer.Serialize(accounts));
        string Hash(string pw, byte[] salt) =>
            Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(pw, salt, 100_000, HashAlgorithmName.SHA256, 32));
        bool Check(string? email, string? pw)
        {
            lock (gate)
                return accounts.TryGetValue(Key(email), out var h)
                    && CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(Hash(pw ?? "", Convert.FromBase64String(h.Split(':')[0]))), System.Text.Encoding.ASCII.GetBytes(h));
        }

        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        app.MapPost("/api/account/register", (Creds c) =>
        {
            if (!Key(c.Email).Contains('@') || string.IsNullOrEmpty(c.Password)) return Results.BadRequest();
            lock (gate)
            {
                if (accounts.ContainsKey(Key(c.Email))) return Results.Conflict();
                accounts[Key(c.Email)] = Hash(c.Password, RandomNumberGenerator.GetBytes(16));
                Save();
            }
            return Results.Ok();
        });
        // Free plan for everyone: the stand-in never grants early access or a paid tier.
        app.MapPost("/api/account/login", (Creds c) => Check(c.Email, c.Password)
            ? Results.Ok(new { email = c.Email!.Trim(), tier = "free", earlyAccess = false })
            : Results.Unauthorized());
        app.MapPost("/api/account/password", (PasswordChange p) =>
        {
            if (string.IsNullOrEmpty(p.NewPassword)) return Results.BadRequest();
            if (!Check(p.Email, p.CurrentPassword)) return Results.Unauthorized();
            lock (gate) { accounts[Key(p.Email)] = Hash(p.NewPassword, RandomNumberGenerator.GetBytes(16)); Save(); }
            return Results.Ok();
        });
        app.MapGet("/api/update/latest", () => File.Exists(Path.Combine(dataDir, "latest.json"))
            ? Results.Text(File.ReadAllText(Path.Combine(dataDir, "latest.json")), "application/json")
            : Results.NotFound());
        app.MapGet("/files/{name}", (string name) => Path.GetFullPath(Path.Combine(dataDir, "files", Path.GetFileName(name))) is var f && File.Exists(f)
            ? Results.File(f, "application/octet-stream")
            : Results.NotFound());

        app.Start();
        return app;
    }
}
