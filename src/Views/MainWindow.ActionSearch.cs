/*
 * Connects the main window to its MainViewModel. Whenever the data context becomes that view
 * model, the window starts a time-limited icon load. It also saves the view model's window state
 * when the window closes. Key presses in the action list are watched for Alt+Shift chords that
 * move the selection between visible actions sharing a title.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Lime.App.ViewModels;
using Lime.Core.Domain;
using Lime.Core.Services;

namespace Lime.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Each change to a MainViewModel starts a fire-and-forget load. The task is discarded, so
        // LoadIconsAsync must absorb its own failures.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainViewModel mainViewModel)
                _ = LoadIconsAsync(mainViewModel);
        };
        // Tunnel routing lets this handler see key presses before ActionList's own handling does.
        ActionList.AddHandler(KeyDownEvent, ActionList_OnKeyDown, RoutingStrategies.Tunnel);
    }

    public void FocusQuery(MainViewModel vm)
    {
        Activate();
        QueryBox.Focus();
        vm.SelectQueryText();
    }

    private void OnSearchScopeLinkClick(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
            return;

        vm.ToggleSearchScopeEditor();
        e.Handled = true;

        if (vm.IsSearchScopeEditorVisible)
            Avalonia.Threading.Dispatcher.UIThread.Post(() => SearchScopeQueryBox.Focus());
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (DataContext is MainViewModel mainViewModel)
            Settings.SaveWindowState(mainViewModel.Window);

        base.OnClosing(e);
    }

    private async Task LoadIconsAsync(MainViewModel vm)
    {
        try
        {
            // The token cancels after 600 ms. The empty catch ignores that cancellation and any
            // other exception, so icons not loaded in time are simply skipped.
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(600));
            await vm.EnsureVisibleIconsAsync(cts.Token);
        }
        catch (Exception)
        {
        }
    }

    private void ActionList_OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyModifiers != (KeyModifiers.Alt | KeyModifiers.Shift))
            return;

        if (DataContext is not MainViewModel vm)
            return;

        // W or Down steps forward (1), and E or Up steps back (-1). Only when the view model
        // reports a move is status shown and the key marked handled; otherwise the key continues
        // on.
        if (e.Key is Key.W or Key.Down &&
            vm.SelectNextVisibleActionWithSameTitle(1))
        {
            OnStatus($"Selected '{vm.SelectedAction?.Title}'");
            e.Handled = true;
            return;
        }

        if (e.Key is Key.E or Key.Up &&
            vm.SelectNextVisibleActionWithSameTitle(-1))
        {
            OnStatus($"Selected '{vm.SelectedAction?.Title}'");
            e.Handled = true;
        }
    }

    private void Button_OnClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
