/*
 * Maps a view model to its view by replacing "ViewModel" with "View" throughout the full type
 * name, e.g. Lime.App.ViewModels.FooViewModel → Lime.App.Views.FooView, and creates it with its
 * parameterless constructor.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Lime.App.ViewModels;

namespace Lime.App;

/// <summary>Finds the view for a view model by name (FooViewModel → FooView).</summary>
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        if (data is null) return null;
        var name = data.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);
        return type != null ? (Control)Activator.CreateInstance(type)! : new TextBlock { Text = "화면을 찾을 수 없습니다: " + name };
    }

    public bool Match(object? data) => data is ViewModelBase;
}
