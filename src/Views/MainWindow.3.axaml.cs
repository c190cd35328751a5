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
        // Runs on every change of DataContext, so each new MainViewModel starts its own icon load.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainViewModel mainViewModel)
                _ = LoadIconsAsync(mainViewModel);
        };
        // Registered for the tunnel phase so this runs before the list's own key handling, which
        // would otherwise take Up and Down to move the selection.
        ActionList.AddHandler(KeyDownEvent, ActionList_OnKeyDown, RoutingStrategies.Tunnel);
    }

    public void FocusQuery(MainViewModel vm)
    {
        Activate();
        QueryBox.Focus();
        // Selecting the existing query means the next keystroke replaces it.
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
            // Visible icons get a 600 ms budget, after which the token cancels the load.
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(600));
            await vm.EnsureVisibleIconsAsync(cts.Token);
        }
        catch (Exception)
        {
        }
    }

    private void ActionList_OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Requires exactly Alt+Shift; adding Ctrl or any other modifier lets the key through
        // untouched.
        if (e.KeyModifiers != (KeyModifiers.Alt | KeyModifiers.Shift))
            return;

        if (DataContext is not MainViewModel vm)
            return;

        // When no other visible action shares the title, the key stays unhandled and the list
        // treats it normally.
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

    private Control BuildWarningItem()
    {
        var button = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 3)
        };
        // A warning item's DataContext is the item itself, so the command is fetched from the
        // window's view model.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenWarningCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        button.Bind(Button.CommandParameterProperty, new Binding("Target"));

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        button.Content = panel;

        var icon = new TextBlock
        {
            Text = "⚠",
            Foreground = this.FindResource("Bad") as IBrush,
            FontSize = 13
        };
        panel.Children.Add(icon);

        var title = new TextBlock
        {
            FontSize = 13.5,
            FontWeight = FontWeight.SemiBold,
            Foreground = this.FindResource("Ink") as IBrush
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        panel.Children.Add(title);

        var detail = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Classes.Add("sub");
        panel.Children.Add(detail);

        return button;
    }

    private Control BuildUsageRow()
    {
        var row = new DockPanel
        {
            Margin = new Thickness(0, 3)
        };

        var name = new TextBlock
        {
            Width = 200,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(ToolTip.TipProperty, new Binding("Name"));
        row.Children.Add(name);

        var amount = new TextBlock
        {
            Width = 64,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        amount.Bind(TextBlock.TextProperty, new Binding("AmountText"));
        // DockPanel fills the last child, so the bar takes the width left between the 200-wide
        // name and the 64-wide amount, less its 10 right margin.
        DockPanel.SetDock(amount, Dock.Right);
        amount.Classes.Add("muted");
        row.Children.Add(amount);

        var bar = new ProgressBar
        {
            Height = 8,
            CornerRadius = new CornerRadius(4),
            Foreground = this.FindResource("Accent") as IBrush,
            Margin = new Thickness(0, 0, 10, 0)
        };
        bar.Bind(ProgressBar.ValueProperty, new Binding("Value"));
        bar.Bind(ProgressBar.MaximumProperty, new Binding("Maximum"));
        row.Children.Add(bar);

        return row;
    }

    private static Control BuildDetailRow()
    {
        var row = new DockPanel
        {
            Margin = new Thickness(0, 3)
        };

        var label = new TextBlock
        {
            Width = 86,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Classes.Add("muted");
        row.Children.Add(label);

        var value = new TextBlock
        {
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        // The value fills whatever width remains after the 86-wide label.
        row.Children.Add(value);

        return row;
    }
}
