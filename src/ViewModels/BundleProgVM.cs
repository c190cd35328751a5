/*
 * Immutable record holding a name, Done and Total amounts, and display text.
 */
namespace Lime.App.ViewModels;

public record BundleProgVM(string Name, double Done, double Total, string Text);
