/*
 * Starts the Avalonia desktop app and normally opens the login window. When a screenshot path is
 * set, it seeds a teacher-name setting, picks a window by tab name, renders one frame, saves it to
 * that path and exits. The capture is posted to the UI dispatcher, so it runs after this method
 * returns.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using Lime.App.ViewModels;
using Lime.App.Views;
using Lime.Core.Data;
using Lime.Core.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Lime.App;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            if (Program.ScreenshotPath != null)
            {
                // The database context is disposed before any window is built, so views open their
                // own data access.
                using (var db = Program.OpenDb())
                {
                    // The name is seeded only when the key is missing, so repeated runs never add
                    // duplicate rows.
                    if (db.AppSettings.FirstOrDefault(x => x.Key == "teacher.name") == null)
                    {
                        db.AppSettings.Add(new AppSetting { Key = "teacher.name", Value = "박지우" });
                        db.SaveChanges();
                    }
                }

                if (Program.ScreenshotTab == "lock")
                {
                    desktop.MainWindow = new LoginWindow();
                }
                else if (Program.ScreenshotTab == "student")
                {
                    desktop.MainWindow = new StudentEditWindow(new StudentEditViewModel(editSid: 10101));
                }
                else
                {
                    var vm = new MainViewModel();
                    if (Program.ScreenshotNeis is { } neisPath)
                    {
                        vm.Setuk.UploadNeisTemplate(neisPath);
                    }
                    // The tall fixed height lets one capture hold more of the main window's
                    // content.
                    desktop.MainWindow = new MainWindow { DataContext = vm, Height = 1700 };
                }

                Dispatcher.UIThread.Post(async () =>
                {
                    // 해당 탭으로 전환 후 레이아웃 완료를 기다린다.
                    if (desktop.MainWindow?.DataContext is MainViewModel mvm)
                    {
                        // Unknown tab names fall back to index 0. For example, "setuk" gives 2.
                        mvm.SelectedTabIndex = Program.ScreenshotTab switch { "dash" => 1, "setuk" => 2, "univ" => 3, _ => 0 };
                        if (Program.ScreenshotTab == "univ") mvm.UnivSearch.PickCommand.Execute("물리치료");
                    }
                    // The delay lets layout settle, and the forced timer tick makes a frame.
                    // Without a frame, the capture result is null.
                    await Task.Delay(400);
                    AvaloniaHeadlessPlatform.ForceRenderTimerTick(1);
                    var bmp = desktop.MainWindow?.CaptureRenderedFrame();
                    if (bmp != null) { bmp.Save(Program.ScreenshotPath!); Console.WriteLine("screenshot → " + Program.ScreenshotPath); }
                    else Console.WriteLine("screenshot 실패: 프레임 없음");
                    // Shutdown runs whether or not a frame was saved.
                    desktop.Shutdown();
                }, DispatcherPriority.Background);
            }
            else
            {
                // Without a screenshot path, the app starts normally at the login window.
                desktop.MainWindow = new LoginWindow();
            }
        }

        base.OnFrameworkInitializationCompleted();
    }
}
