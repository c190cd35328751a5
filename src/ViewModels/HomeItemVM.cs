/*
 * Immutable record pairing an integer Sid with a name and detail string; equality compares all
 * three values.
 */
namespace Lime.App.ViewModels;

public record HomeItemVM(int Sid, string Name, string Detail);
