using Avalonia;
using Avalonia.Controls;
using Lime.Core.Services;

namespace Lime.App.Controls;

/// <summary>
/// 비밀번호 TextBox에서도 Hangul → qwerty 변환이 동작하도록
/// 텍스트가 변경될 때 한글이 섞여있으면 qwerty로 강제 치환하는 첨부 속성.
/// </summary>
public static class PasswordIme
{
    public static readonly AttachedProperty<bool> FixProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>("Fix", typeof(PasswordIme), default, false);

    public static bool GetFix(TextBox tb) => tb.GetValue(FixProperty);
    public static void SetFix(TextBox tb, bool value) => tb.SetValue(FixProperty, value);

    static PasswordIme()
    {
        FixProperty.Changed.AddClassHandler<TextBox>((tb, e) =>
        {
            // Removing the handler when the value turns false keeps the handler from staying on
            // the box; the -= on a box that never had it does nothing.
            if (e.NewValue is bool v && v)
                tb.TextChanged += OnTextChanged;
            else
                tb.TextChanged -= OnTextChanged;
        });
    }

    private static void OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        // A null Text has nothing to convert.
        if (sender is not TextBox tb || tb.Text is not { } t) return;
        if (!HangulQwerty.ContainsHangul(t)) return;

        // 한글이 섞여있으면 전체를 qwerty로 강제 치환
        var converted = HangulQwerty.Convert(t);
        // Setting Text raises TextChanged again; the re-entry returns at the ContainsHangul check,
        // assuming Convert leaves no Hangul behind.
        tb.Text = converted;
        // 캐럿 위치 끝으로
        tb.CaretIndex = converted.Length;
    }
}
