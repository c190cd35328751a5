using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Lime.App.Services;
using Lime.App.ViewModels;

namespace Lime.App.Views;

public partial class MainWindow : Window
{
    private readonly LessonClock _clock;
    private readonly TextBlock _clockText;
    private readonly TextBlock _clockLabel;
    private DateTime? _lastIdleClockUpdate;

    private void UpdateClock()
    {
        _clockText.Text = _clock.Display;
        if (_clock.Phase == LessonPhase.Idle)
        {
            var now = DateTime.UtcNow;
            // The text is already set above; while idle, the muted styling is reapplied at most
            // once every 30 seconds. Null means not since the last active pass, so the first idle
            // pass always restyles.
            if (_lastIdleClockUpdate != null && (now - _lastIdleClockUpdate.Value).TotalSeconds < 30) return;
            _lastIdleClockUpdate = now;
            _clockText.Foreground = (IBrush)this.FindResource("Muted")!;
            _clockLabel.Foreground = (IBrush)this.FindResource("Muted")!;
            _clockText.FontWeight = FontWeight.Normal;
        }
        else
        {
            // Active class: bolder, accented.
            _lastIdleClockUpdate = null;
            _clockText.Foreground = (IBrush)this.FindResource("Ink")!;
            _clockLabel.Foreground = (IBrush)this.FindResource("Accent")!;
            _clockText.FontWeight = FontWeight.SemiBold;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // The window created this clock, so it releases it here.
        _clock.Dispose();
        base.OnClosed(e);
    }
}
