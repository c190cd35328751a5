/*
 * Builds, in code, the controls for list rows and a version line, and the panel that hosts the
 * rows. Each builder takes an IServiceProvider that it ignores. Bindings without a source resolve
 * against the built control's DataContext, which is the item being shown. The entry row's buttons
 * reach beyond that item to the list's own DataContext, where the edit and delete commands live.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.Input;
using Lime.App.ViewModels;

namespace Lime.App.Views;

public partial class MainWindow : Window
{
    private partial class RowBuilders
    {
        /// <summary>
        /// Builds one log-entry row. The border is 3 units thick on the left edge only, so it draws
        /// a colored bar beside the entry. Inside, a DockPanel puts the button strip on the right,
        /// and the text stack fills the remaining width.
        /// </summary>
        public static Control BuildLogEntry(IServiceProvider _)
        {
            // Each call returns a new control tree, so every row gets its own instances.
            return new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(4287018735U),
                BorderThickness = new Thickness(3.0, 0.0, 0.0, 0.0),
                Padding = new Thickness(10.0, 1.0, 10.0, 1.0),
                Margin = new Thickness(0.0, 2.0, 0.0, 2.0),
                Child =
                new DockPanel
                {
                    Children =
                    {
                        new StackPanel
                        {
                            // Docking the strip to the right keeps the buttons pinned to the row's
                            // edge. The text stack is the DockPanel's last child, so it takes the
                            // space that is left.
                            [DockPanel.DockProperty] = Dock.Right,
                            Orientation = Orientation.Horizontal,
                            Spacing = 2.0,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new Button
                                {
                                    // The row's DataContext is the log item, which has no commands
                                    // of its own. The Command binding therefore climbs to the
                                    // nearest ItemsControl and reads EditLogCommand from that
                                    // control's DataContext. The empty Binding() passes the item
                                    // itself as the parameter, so the command knows which entry
                                    // was clicked. The second button follows the same pattern with
                                    // DeleteLogCommand.
                                    Content = "수정",
                                    FontSize = 11.0,
                                    Padding = new Thickness(6.0, 1.0, 6.0, 1.0),
                                    Background = new ImmutableSolidColorBrush(16777215U),
                                    Foreground = new ImmutableSolidColorBrush(4280973526U),
                                    [!Button.CommandProperty] = new Binding("DataContext.EditLogCommand")
                                    {
                                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                                        {
                                            AncestorType = typeof(ItemsControl),
                                        },
                                    },
                                    [!Button.CommandParameterProperty] = new Binding(),
                                },
                                new Button
                                {
                                    Content = "삭제",
                                    FontSize = 11.0,
                                    Padding = new Thickness(6.0, 1.0, 6.0, 1.0),
                                    Background = new ImmutableSolidColorBrush(16777215U),
                                    Foreground = new ImmutableSolidColorBrush(4291836731U),
                                    [!Button.CommandProperty] = new Binding("DataContext.DeleteLogCommand")
                                    {
                                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                                        {
                                            AncestorType = typeof(ItemsControl),
                                        },
                                    },
                                    [!Button.CommandParameterProperty] = new Binding(),
                                },
                            },
                        },
                        new StackPanel
                        {
                            Spacing = 1.0,
                            Children =
                            {
                                new TextBlock
                                {
                                    // The entry's Date appears as a small header above the Content
                                    // body. The body wraps, so long text grows the entry's height
                                    // instead of its width.
                                    [!TextBlock.TextProperty] = new Binding("Date"),
                                    Classes = { "sub", },
                                },
                                new TextBlock
                                {
                                    FontSize = 14.0,
                                    [!TextBlock.TextProperty] = new Binding("Content"),
                                    TextWrapping = TextWrapping.Wrap,
                                },
                            },
                        },
                    },
                },
            };
        }
        /// <summary>
        /// Builds a single TextBlock from inline Runs, mixing fixed punctuation with bound values.
        /// With the bound values written as their names, it reads "[AppVersion] CommitDate
        /// (CommitHashB) SourceLabel/LocalLabel". Only SourceLabel gets its own foreground color.
        /// </summary>
        public static Control BuildVersionLine(IServiceProvider _)
        {
            // Using Runs in one TextBlock keeps the whole line flowing as one piece of text. When
            // a bound property changes, only its own Run updates.
            return new TextBlock
            {
                Inlines =
                {
                    new Run
                    {
                        // The literal Runs have fixed text, and the bound Runs sit between them.
                        // The "B) " Run follows the hash with no space, so the B and the closing
                        // parenthesis attach directly to the hash value.
                        Text = "[",
                    },
                    new Run
                    {
                        [!Run.TextProperty] = new Binding("AppVersion"),
                    },
                    new Run
                    {
                        Text = "] ",
                    },
                    new Run
                    {
                        [!Run.TextProperty] = new Binding("CommitDate"),
                    },
                    new Run
                    {
                        Text = " (",
                    },
                    new Run
                    {
                        [!Run.TextProperty] = new Binding("CommitHash"),
                    },
                    new Run
                    {
                        Text = "B) ",
                    },
                    new Run
                    {
                        [!Run.TextProperty] = new Binding("SourceLabel"),
                        Foreground = new ImmutableSolidColorBrush(4280973526U),
                    },
                    new Run
                    {
                        Text = "/",
                    },
                    new Run
                    {
                        [!Run.TextProperty] = new Binding("LocalLabel"),
                    },
                },
            };
        }
        /// <summary>
        /// Supplies the items panel for a list, so its items flow left to right and wrap onto new
        /// lines.
        /// </summary>
        public static Panel BuildWrapPanel(IServiceProvider _)
        {
            // A fresh WrapPanel is returned on every call because a control can have only one
            // parent, so one panel instance cannot be shared between lists.
            return new WrapPanel();
        }
    }
}
