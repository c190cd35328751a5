/*
 * Opens a modal score-edit dialog for the ScoreEditTarget carried by the clicked button, and after
 * a save reloads the class whose id is held in ScoreSelectedLabel's Tag.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Lime.App.Core;
using Lime.App.ViewModels;
using Lime.App.Views.Dialogs;

namespace Lime.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Because this is an async void handler, every exception is caught below and written to debug
    /// output instead of propagating.
    /// </summary>
    private async void OnScoreEditClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Debug.WriteLine($"ScoreEditClick: fired");
            if (sender is not Button btn || btn.CommandParameter is not ScoreEditTarget t) { System.Diagnostics.Debug.WriteLine($"ScoreEditClick: bad sender or param"); return; }
            var dlg = new Views.Dialogs.ScoreEditWindow(t.Period, t.Level, t.Category, t.LecName, Services, t.Status);
            // Subject takes precedence, so BaseScore is prefilled only when Subject is null.
            if (t.Subject != null) dlg.PrefillSubject(t.Subject);
            else if (t.BaseScore != null) dlg.PrefillScore(t.BaseScore.Value);
            var saved = await dlg.ShowDialog<bool>(this);
            System.Diagnostics.Debug.WriteLine($"ScoreEditClick: dialog closed saved={saved}");
            if (saved)
            {
                // The reload is skipped when the label or its Tag is missing, or when the id is
                // empty.
                var jvid = ScoreSelectedLabel?.Tag?.ToString();
                if (!string.IsNullOrEmpty(jvid)) await Vm.SelectClassAsync(jvid);
            }
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"ScoreEditClick: THREW {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}"); }
    }
}
