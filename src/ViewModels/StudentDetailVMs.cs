/*
 * Immutable records holding display-ready strings for a student detail view, compared by value.
 */
namespace Lime.App.ViewModels
{
    public record ActVM(string Name, string When);

    /// <summary>
    /// Background, foreground and border colours travel as plain strings.
    /// </summary>
    public record ChipVM(
        string Text,
        string ChipBg,
        string ChipFg,
        string ChipBorder
    );

    public record LogVM(int Id, string Date, string Content);

    public record GuideVM(string U, string Unit, string Major, string Core, string Rec, string Note);
}
