/*
 * Works out from a clock source whether now falls inside one of seven 50-minute periods, in the
 * gap before the next one, or outside school hours. It keeps a short status line for the header.
 * The constructor computes it once, then a timer recomputes it every second, and listeners hear
 * only about changes.
 */
using System.ComponentModel;

namespace Lime.App.Services;

public enum LessonPhase { Idle, Lesson, Break }

/// <summary>
/// 헤더 수업 시계 — 하루 일과(1~7교시)에 맞춰 "3교시 · 12분 남음" / "쉬는 시간 · 4교시까지 5분"을 보여 준다.
/// 수업 시간 밖(주말·방과 후)은 Idle로 지금 시각만. 값이 바뀔 때만 PropertyChanged를 낸다(타이머 스레드에서).
/// </summary>
public sealed class LessonClock : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Each start gets a 50-minute end, e.g. 08:40 → 09:30, so the break before period 2 runs
    /// 09:30–09:40 and the lunch gap before period 5 runs 12:30–13:30.
    /// </summary>
    static readonly (TimeSpan Start, TimeSpan End)[] Periods =
        new[] { "08:40", "09:40", "10:40", "11:40", "13:30", "14:30", "15:30" }
            .Select(s => TimeSpan.Parse(s)).Select(t => (t, t + TimeSpan.FromMinutes(50))).ToArray();

    readonly Timer _timer;
    readonly Func<DateTime> _now;

    public string Display { get; private set; } = "";
    public LessonPhase Phase { get; private set; }
    public event PropertyChangedEventHandler? PropertyChanged;

    public LessonClock(Func<DateTime>? now = null)
    {
        // A supplied function replaces the local clock.
        _now = now ?? (() => DateTime.Now);
        Tick();
        _timer = new Timer(_ => Tick(), null, 1000, 1000);
    }

    public void Tick()
    {
        var now = _now();
        var t = now.TimeOfDay;
        var (phase, text) = (LessonPhase.Idle, now.ToString("HH:mm"));
        if (now.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday))
            for (int i = 0; i < Periods.Length; i++)
            {
                var (start, end) = Periods[i];
                // Remaining minutes round up, so at 09:18:30 in period 1 (ends 09:30) the display
                // shows 12분 남음.
                if (t >= start && t < end) { (phase, text) = (LessonPhase.Lesson, $"{i + 1}교시 · {Minutes(end - t)}분 남음"); break; }
                // Breaks are checked only from period 2 on, so times before 08:40 and after 16:20
                // stay Idle.
                if (i > 0 && t >= Periods[i - 1].End && t < start) { (phase, text) = (LessonPhase.Break, $"쉬는 시간 · {i + 1}교시까지 {Minutes(start - t)}분"); break; }
            }
        if (phase == Phase && text == Display) return;
        (Phase, Display) = (phase, text);
        // A null property name tells bindings that every property may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    static int Minutes(TimeSpan left) => (int)Math.Ceiling(left.TotalMinutes);

    public void Dispose() => _timer.Dispose();
}
