using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace Lime.App.Views;

// 👀 Easter egg: a tiny cat friend! Sits quietly in a corner; when you click
// the app it trots over to where you clicked and does a little bounce. Off by
// default. Purely decorative: hit-test off, detached on close so nothing keeps
// running.
public sealed class CatCompanion : IDisposable
{
    const double Size = 34; // FontSize in DIPs
    const double Speed = 900; // DIP/s walking speed
    const double IdleMargin = 28; // how close to the bottom-right corner it sits

    readonly Window _window;
    Canvas? _layer;
    TextBlock? _cat;
    DispatcherTimer? _timer;
    Point _pos, _target;
    DateTime _tapUntil, _lastTick;
    bool _running;
    bool _idle = true;

    public CatCompanion(Window window) => _window = window;

    public void SetEnabled(bool on)
    {
        // Repeated enable or disable calls are no-ops, so the handler and timer are never added
        // twice.
        if (on == _running) return;
        if (on) Attach(); else Detach();
    }

    void Attach()
    {
        // Without a Grid as window content nothing attaches and _running stays false.
        if (_window.Content is not Grid root) return;

        _cat = new TextBlock
        {
            Text = "🐈", FontSize = Size,
            IsHitTestVisible = false, RenderTransformOrigin = RelativePoint.Center,
        };
        _layer = new Canvas { IsHitTestVisible = false, Background = null };
        // Span the whole content grid (all columns) so it walks across the
        // full window.
        Grid.SetColumnSpan(_layer, Math.Max(1, root.ColumnDefinitions.Count));
        Grid.SetColumn(_layer, 0);
        _layer.Children.Add(_cat);
        root.Children.Add(_layer);

        _pos = _target = IdleSpot();
        Place();

        // Tunnel routing with handledEventsToo lets clicks that buttons or other controls consume
        // still steer the cat.
        _window.AddHandler(InputElement.PointerPressedEvent, OnPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        _lastTick = DateTime.UtcNow;
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Background, Tick);
        _timer.Start();
        _running = true;
    }

    void Detach()
    {
        _window.RemoveHandler(InputElement.PointerPressedEvent, OnPressed);
        _timer?.Stop();
        _timer = null;
        if (_layer is not null && _window.Content is Grid root) root.Children.Remove(_layer);
        _layer = null; _cat = null;
        _running = false;
    }

    // Resting spot: bottom-right corner.
    Point IdleSpot()
    {
        // Before first layout the layer has zero bounds, so this falls back to the window and then
        // to a fixed size instead of parking the cat at a negative spot.
        double w = _layer is { Bounds.Width: > 0 } ? _layer.Bounds.Width : _window.Bounds.Width > 0 ? _window.Bounds.Width : 1280;
        double h = _layer is { Bounds.Height: > 0 } ? _layer.Bounds.Height : _window.Bounds.Height > 0 ? _window.Bounds.Height : 880;
        return new Point(w - IdleMargin - Size / 2, h - IdleMargin - Size / 2);
    }

    void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_layer is null) return;
        Point p = e.GetPosition(_layer);
        if (double.IsNaN(p.X) || double.IsNaN(p.Y)) return;
        // Clearing _idle stops the corner tracking; nothing shown sets it back to true.
        _target = p; _idle = false; // dash to where the click happened
    }

    void Tick(object? sender, EventArgs e)
    {
        if (_cat is null || _layer is null) return;
        DateTime now = DateTime.UtcNow;
        // Capping the frame gap at 0.1 s stops a stalled timer or a resumed window from
        // teleporting the cat; at 900 DIP/s one tick moves at most 90 DIPs.
        double dt = Math.Min((now - _lastTick).TotalSeconds, 0.1);
        _lastTick = now;

        if (_idle) _target = IdleSpot(); // keep tracking the corner on resize

        double dx = _target.X - _pos.X, dy = _target.Y - _pos.Y;
        double dist = Math.Sqrt(dx * dx + dy * dy);
        if (dist > 1)
        {
            double step = Math.Min(dist, Speed * dt);
            _pos = new Point(_pos.X + dx / dist * step, _pos.Y + dy / dist * step);
            // The bounce is armed only on the tick that closes the gap, so a cat already within 1
            // DIP never re-bounces; the idle corner drifting on resize can retrigger it.
            if (dist - step <= 1) _tapUntil = now.AddMilliseconds(220); // arrived → little bounce
        }

        bool tapping = now < _tapUntil;
        _cat.Text = tapping ? "🐾" : "🐈";
        // Breathing scales by ±2% with a period of about 3.9 s (2π / 1.6).
        double s = tapping ? 1.25 : 1.0 + 0.02 * Math.Sin(now.Ticks / (double)TimeSpan.TicksPerSecond * 1.6);
        _cat.RenderTransform = new ScaleTransform(s, s);

        Place();
    }

    void Place()
    {
        if (_cat is null) return;
        Canvas.SetLeft(_cat, _pos.X - Size / 2);
        Canvas.SetTop(_cat, _pos.Y - Size / 2);
    }

    public void Dispose() => Detach();
}
