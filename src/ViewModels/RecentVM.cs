/*
 * Immutable record pairing a When string with a Text string, compared by value.
 */
namespace Lime.App.ViewModels;

public record RecentVM(string When, string Text);
