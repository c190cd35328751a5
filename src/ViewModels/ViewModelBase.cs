/*
 * Common observable base shared by the application's view models.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lime.App.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
