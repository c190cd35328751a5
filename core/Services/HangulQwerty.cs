using System.Text;

namespace Lime.Core.Services;

/// <summary>
/// 한글 자판(두벌식)으로 친 글자를 그때 누른 영문 키로 되돌린다 — "한" → "gks".
/// 음절은 자모로 나누고, 겹모음·겹받침은 두 키로 푼다. 한글이 아닌 글자는 그대로 둔다.
/// </summary>
public static class HangulQwerty
{
    static readonly string[] Initials = ["r", "R", "s", "e", "E", "f", "a", "q", "Q", "t", "T", "d", "w", "W", "c", "z", "x", "v", "g"];
    static readonly string[] Vowels = ["k", "o", "i", "O", "j", "p", "u", "P", "h", "hk", "ho", "hl", "y", "n", "nj", "np", "nl", "b", "m", "ml", "l"];
    static readonly string[] Finals = ["", "r", "R", "rt", "s", "sw", "sg", "e", "f", "fr", "fa", "fq", "ft", "fx", "fv", "fg", "a", "q", "qt", "t", "T", "d", "w", "c", "z", "x", "v", "g"];

    // 호환 자모 ㄱ(U+3131)…ㅎ(U+314E), ㅏ(U+314F)…ㅣ(U+3163)의 키
    static readonly string[] Compat =
    [
        "r", "R", "rt", "s", "sw", "sg", "e", "E", "f", "fr", "fa", "fq", "ft", "fx", "fv", "fg",
        "a", "q", "Q", "qt", "t", "T", "d", "w", "W", "c", "z", "x", "v", "g",
        .. Vowels,
    ];

    static bool IsSyllable(char c) => c >= '\uAC00' && c <= '\uD7A3';
    static bool IsJamo(char c) => c >= '\u3131' && c <= '\u318E';

    public static bool ContainsHangul(string s) => s.Any(c => IsSyllable(c) || IsJamo(c));

    public static string Convert(string s)
    {
        var sb = new StringBuilder(s.Length * 3);
        foreach (var c in s)
        {
            if (IsSyllable(c))
            {
                int i = c - 0xAC00;
                sb.Append(Initials[i / (21 * 28)]).Append(Vowels[i / 28 % 21]).Append(Finals[i % 28]);
            }
            // Old jamo past ㅣ have no key on the layout and are dropped, so no Hangul is left.
            else if (IsJamo(c)) { if (c - 0x3131 < Compat.Length) sb.Append(Compat[c - 0x3131]); }
            else sb.Append(c);
        }
        return sb.ToString();
    }
}
