using Avalonia;
using Avalonia.Headless;
using Lime.Core.Data;
using Lime.Core.Services;

namespace Lime.App;

public static class Program
{
    /// <summary>The old developer vault's fixed key; only the screenshot start opens with it.</summary>
    const string DevKey = "dev-pilot";

    public static string DbPath { get; set; } = LimeDbContext.DefaultDbPath();
    public static string? SessionPassword { get; set; }
    public static string? ScreenshotPath { get; private set; }
    public static string? ScreenshotTab { get; private set; }
    public static string? ScreenshotNeis { get; private set; }

    /// <summary>A new short-lived context on the vault, opened with this session's password.</summary>
    public static LimeDbContext OpenDb() => LimeDbContext.Open(DbPath, SessionPassword ?? DevKey);

    /// <summary>Schema and reference data (check rules, university data) — never demo students.</summary>
    public static void PrepareDb(LimeDbContext db)
    {
        db.Database.EnsureCreated();
        DocService.InstallDefaultRules(db);
        UnivDataService.InstallReferenceData(db);
    }

    [STAThread]
    public static int Main(string[] args)
    {
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--screenshot") ScreenshotPath = Path.GetFullPath(args[++i]);
            else if (args[i] == "--tab") ScreenshotTab = args[++i];
            else if (args[i] == "--neis") ScreenshotNeis = Path.GetFullPath(args[++i]);
        }
        if (ScreenshotPath == null) return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

        // The screenshot start has no login: it prepares the vault itself and seeds the demo once.
        using (var db = OpenDb())
        {
            PrepareDb(db);
            if (!db.Students.Any() && !db.AppSettings.Any(a => a.Key == "seed.disabled"))
                SeedData.SeedAsync(db).GetAwaiter().GetResult();
        }
        return BuildAvaloniaApp()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
