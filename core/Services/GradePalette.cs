namespace Lime.Core.Services;

/// <summary>등급 배지 색 — 5등급제(기본) 또는 9등급제, 낮을수록 상위. 등급이 없으면 회색.</summary>
public static class GradePalette
{
    static readonly (string Bg, string Fg)[] Steps =
    [
        ("#E7F4EA", "#1c7a35"),
        ("#EAF2FC", "#2a78d6"),
        ("#FFF6E0", "#946200"),
        ("#FBE3D2", "#7A3B1D"),
        ("#F8D7D7", "#d03b3b"),
    ];

    public static (string Bg, string Fg) Badge(int? grade, bool nine = false)
    {
        int max = nine ? 9 : 5;
        if (grade is not int g || g < 1 || g > max) return ("#F4F4F2", "#898781");
        // 9 levels fold onto the five colours two by two: 1-2, 3-4, 5-6, 7-8, 9.
        return Steps[nine ? (g - 1) / 2 : g - 1];
    }
}
