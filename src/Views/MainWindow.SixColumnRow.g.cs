using System;
using System.ComponentModel;
using CompiledAvaloniaXaml;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Lime.App.ViewModels;

namespace Lime.App.Views
{
    public partial class MainWindow : Window
    {
        private partial class XamlClosure_4
        {
            public static object Build_56(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                context.IntermediateRoot = new Grid();
                var root = context.IntermediateRoot;
                ((ISupportInitialize)root).BeginInit();
                var grid = (Grid)root;
                context.PushParent(grid);

                // Fixed widths total 150 + 220 + 3 × 70 = 580px, and the star column takes what is
                // left. In a 900px row it gets 320px. Below 580px it gets nothing, and the fixed
                // columns are clipped.
                var columns = new ColumnDefinitions();
                columns.Capacity = 6;
                columns.Add(new ColumnDefinition(new GridLength(150d, GridUnitType.Pixel)));
                columns.Add(new ColumnDefinition(new GridLength(220d, GridUnitType.Pixel)));
                columns.Add(new ColumnDefinition(new GridLength(1.0d, GridUnitType.Star)));
                columns.Add(new ColumnDefinition(new GridLength(70d, GridUnitType.Pixel)));
                columns.Add(new ColumnDefinition(new GridLength(70d, GridUnitType.Pixel)));
                columns.Add(new ColumnDefinition(new GridLength(70d, GridUnitType.Pixel)));
                grid.ColumnDefinitions = columns;
                // One pixel above and below, so two rows placed edge to edge sit 2px apart.
                grid.Margin = new Thickness(0d, 1d, 0d, 1d);

                var nameCell = BeginCell(context, grid, 0);
                nameCell.FontWeight = FontWeight.SemiBold;
                nameCell.Bind(TextBlock.TextProperty, ProvideBinding(context, CreateInpcBinding(XamlIlHelpers.cbw()), TextBlock.TextProperty));
                EndCell(context, nameCell);

                var secondCell = BeginCell(context, grid, 1);
                secondCell.Bind(TextBlock.TextProperty, ProvideBinding(context, CreateInpcBinding(XamlIlHelpers.cbz()), TextBlock.TextProperty));
                secondCell.TextTrimming = TextTrimming.CharacterEllipsis;
                EndCell(context, secondCell);

                var thirdCell = BeginCell(context, grid, 2);
                thirdCell.SetValue(TextBlock.ForegroundProperty, ProvideResource(context, "Ink2", TextBlock.ForegroundProperty));
                thirdCell.Bind(TextBlock.TextProperty, ProvideBinding(context, CreateInpcBinding(XamlIlHelpers.ccc()), TextBlock.TextProperty));
                thirdCell.TextTrimming = TextTrimming.CharacterEllipsis;
                EndCell(context, thirdCell);

                var fourthCell = BeginCell(context, grid, 3);
                fourthCell.Bind(TextBlock.TextProperty, ProvideBinding(context, CreateInpcBinding(XamlIlHelpers.ccf()), TextBlock.TextProperty));
                fourthCell.TextAlignment = TextAlignment.Center;
                EndCell(context, fourthCell);

                var fifthCell = BeginCell(context, grid, 4);
                fifthCell.Bind(TextBlock.TextProperty, ProvideBinding(context, CreateInpcBinding(XamlIlHelpers.cci()), TextBlock.TextProperty));
                fifthCell.TextAlignment = TextAlignment.Center;
                EndCell(context, fifthCell);

                var lastCell = BeginCell(context, grid, 5);
                lastCell.FontWeight = FontWeight.Bold;
                lastCell.SetValue(TextBlock.ForegroundProperty, ProvideResource(context, "Accent", TextBlock.ForegroundProperty));
                lastCell.Bind(TextBlock.TextProperty, ProvideBinding(context, CreateInpcBinding(XamlIlHelpers.ccl()), TextBlock.TextProperty));
                lastCell.TextAlignment = TextAlignment.Center;
                EndCell(context, lastCell);

                context.PopParent();
                ((ISupportInitialize)root).EndInit();
                return root;
            }

            public static object Build_57(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                // No children are added, so the panel is returned empty.
                context.IntermediateRoot = new WrapPanel();
                var root = context.IntermediateRoot;
                ((ISupportInitialize)root).BeginInit();
                ((ISupportInitialize)root).EndInit();
                return root;
            }

            public static object Build_58(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                context.IntermediateRoot = new Button();
                var root = context.IntermediateRoot;
                ((ISupportInitialize)root).BeginInit();
                var button = (Button)root;
                context.PushParent(button);

                button.Bind(ContentControl.ContentProperty, ProvideBinding(context, CreateInpcBinding(XamlIlHelpers.cct()), ContentControl.ContentProperty));
                button.FontSize = 11d;
                button.Padding = new Thickness(8d, 2d, 8d, 2d);
                // Only the right and bottom edges get a margin, giving 4px gaps between
                // neighbouring chips and between wrapped lines, with none on the leading edge.
                button.Margin = new Thickness(0d, 0d, 4d, 4d);
                button.CornerRadius = new CornerRadius(10d, 10d, 10d, 10d);
                button.Background = new ImmutableSolidColorBrush(16777215u);
                button.SetValue(TemplatedControl.ForegroundProperty, ProvideResource(context, "Accent", TemplatedControl.ForegroundProperty));
                button.SetValue(TemplatedControl.BorderBrushProperty, ProvideResource(context, "Line", TemplatedControl.BorderBrushProperty));
                button.BorderThickness = new Thickness(1d, 1d, 1d, 1d);

                // The item's own DataContext is the item, so the command is read from the nearest
                // ItemsControl ancestor's DataContext, cast to UnivSearchViewModel. If that
                // ancestor is missing or its DataContext is another type, the binding yields no
                // command and the chip does nothing.
                var commandBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Ancestor(typeof(ItemsControl), 0)
                    .Property((IPropertyInfo)(StyledProperty<object?>)StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<UnivSearchViewModel>()
                    .Property(XamlIlHelpers.ccv(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                button.Bind(Button.CommandProperty, ProvideBinding(context, commandBinding, Button.CommandProperty));
                // A binding with no path binds to the DataContext itself, so the command receives
                // the item the chip was built for.
                button.Bind(Button.CommandParameterProperty, ProvideBinding(context, new CompiledBindingExtension(), Button.CommandParameterProperty));

                context.PopParent();
                ((ISupportInitialize)root).EndInit();
                return root;
            }

            private static TextBlock BeginCell(XamlIlContext.Context<MainWindow> context, Grid grid, int column)
            {
                var cell = new TextBlock();
                ((ISupportInitialize)cell).BeginInit();
                // The cell is added to the grid and pushed before any binding or resource is
                // provided, so those lookups see it and its ancestors as the parent chain.
                grid.Children.Add(cell);
                context.PushParent(cell);
                Grid.SetColumn(cell, column);
                return cell;
            }

            private static void EndCell(XamlIlContext.Context<MainWindow> context, TextBlock cell)
            {
                // The pop mirrors the push in BeginCell and must come before EndInit so the parent
                // stack stays balanced for the next cell.
                context.PopParent();
                ((ISupportInitialize)cell).EndInit();
            }

            private static CompiledBindingExtension CreateInpcBinding(IPropertyInfo property)
            {
                return new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            }

            private static CompiledBinding ProvideBinding(XamlIlContext.Context<MainWindow> context, CompiledBindingExtension extension, AvaloniaProperty targetProperty)
            {
                // The target property is set only while the extension runs and is cleared
                // afterwards, so the next extension provided through this context never sees a
                // stale target.
                context.ProvideTargetProperty = targetProperty;
                var binding = extension.ProvideValue((IServiceProvider)context);
                context.ProvideTargetProperty = null;
                return binding;
            }

            private static object ProvideResource(XamlIlContext.Context<MainWindow> context, string key, AvaloniaProperty targetProperty)
            {
                context.ProvideTargetProperty = targetProperty;
                // A static resource is looked up once, while the template is built, through the
                // parents pushed so far. The cell or button must already be pushed, and a later
                // change to the resource is not picked up.
                var value = new StaticResourceExtension((object)key).ProvideValue((IServiceProvider)context);
                context.ProvideTargetProperty = null;
                return value;
            }
        }
    }
}
