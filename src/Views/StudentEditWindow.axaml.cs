/*
 * Dialog that edits a student through StudentEditViewModel, closing with true when the view model
 * reports success and false on cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Lime.App.ViewModels;

namespace Lime.App.Views;

public partial class StudentEditWindow : Window
{
    public StudentEditWindow()
    {
        InitializeComponent();
    }

    public StudentEditWindow(StudentEditViewModel vm) : this()
    {
        DataContext = vm;
        // Close(true) lets whoever awaits the dialog tell success apart from cancel.
        vm.Succeeded += _ => Close(true);
    }

    private async void OnPhotoClick(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "학생 사진 선택",
            FileTypeFilter = new[]
            {
                new FilePickerFileType("이미지")
                {
                    Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.webp" }
                }
            }
        });
        // An empty list means the picker was dismissed; only the first file is used, as a local
        // path.
        if (files.Count > 0 && DataContext is StudentEditViewModel vm)
            vm.SetPickedPhoto(files[0].Path.LocalPath);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(false);
}
