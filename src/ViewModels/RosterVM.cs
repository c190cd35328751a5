/*
 * Immutable record holding Sid, Num, a name, and a flag text with its colour string.
 */
namespace Lime.App.ViewModels;

public record RosterVM(int Sid, int Num, string Name, string Flag, string FlagColor);
