/*
 * Notice record whose ActionLabel defaults to null, so HasAction is false unless a non-empty label
 * is given.
 */
namespace Lime.App.ViewModels;

public record NoticeVM(string Title, string Detail, string? ActionLabel = null)
    { public bool HasAction => !string.IsNullOrEmpty(ActionLabel); }
