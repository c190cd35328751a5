namespace Lime.App.ViewModels;

/// <summary>
/// One cell of a report grid: a big figure, a coloured badge, a sub line and a flag.
/// </summary>
public record CellVM(string Subject, string Big, string Badge, string BadgeBg, string BadgeFg, string Sub, bool Worse);
