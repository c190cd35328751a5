#pragma warning disable 169, 219, 414
#nullable enable annotations
#nullable disable warnings

namespace Lime.App.Views
{
    public partial class MainWindow : global::Avalonia.Controls.Window
    {
		private partial class XamlClosure_4
		{
			/// <summary>
			/// Builds one tag chip: a button whose label and parameter come from the item it shows,
			/// while its command comes from the surrounding list's view model.
			/// </summary>
			public static object Build_41(global::System.IServiceProvider _)
			{
				var parent = CreateContext(_);
				parent.IntermediateRoot = new global::Avalonia.Controls.Button();
				var rootNs = parent.IntermediateRoot;
				((global::System.ComponentModel.ISupportInitialize)rootNs).BeginInit();
				var pool = (global::Avalonia.Controls.Button)rootNs;
				// The button is pushed as the current parent so that the lookups below start from
				// it. Every PushParent here is matched by a PopParent before EndInit, and that
				// balance must hold.
				parent.PushParent(pool);
				var obj = rootNs;
				var unnamed = pool;
				var unnamed1 = pool;
				var bindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.bvp(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor ).Build());
				var parent1 = parent;
				// The extension reads the target property from the context while ProvideValue
				// runs. Clearing it right after keeps the next extension from seeing a stale
				// target.
				parent.ProvideTargetProperty = global::Avalonia.Controls.ContentControl.ContentProperty;
				var value = bindingExtension.ProvideValue(parent1);
				parent.ProvideTargetProperty = null;
				global::CompiledAvaloniaXaml.XamlDynamicSetters.cjp(unnamed1, value);
				unnamed.FontSize = 11;
				unnamed.Padding = new global::Avalonia.Thickness(8, 2, 8, 2);
				// Margin is right and bottom only, so chips placed side by side get a 4 px gap
				// between them and between rows, with no extra space on the first row or column.
				unnamed.Margin = new global::Avalonia.Thickness(0, 0, 4, 4);
				unnamed.CornerRadius = new global::Avalonia.CornerRadius(10, 10, 10, 10);
				var unnamed2 = unnamed;
				// A static resource is looked up once, here, so a later change to the brush under
				// this key does not reach chips that already exist.
				var staticResourceExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((global::System.Object)"Wash");
				var parent2 = parent;
				parent.ProvideTargetProperty = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
				var value1 = staticResourceExtension.ProvideValue(parent2);
				parent.ProvideTargetProperty = null;
				global::CompiledAvaloniaXaml.XamlDynamicSetters.cjx(unnamed2, value1);
				var unnamed3 = unnamed;
				// Level 0 selects the nearest ItemsControl above the chip. Its DataContext is cast
				// to SetukViewModel, so the command follows that list's view model and not the
				// chip's item.
				var bindingExtension1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Ancestor(typeof(global::Avalonia.Controls.ItemsControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)global::Avalonia.StyledElement.DataContextProperty, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor ).TypeCast<global::Lime.App.ViewModels.SetukViewModel>().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.bvr(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor ).Build());
				var parent3 = parent;
				parent.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
				var value2 = bindingExtension1.ProvideValue(parent3);
				parent.ProvideTargetProperty = null;
				// Bound rather than assigned, so the command is picked up again if the ancestor's
				// DataContext changes after the chip is built.
				unnamed3.Bind(global::Avalonia.Controls.Button.CommandProperty, value2);
				// A binding with no path resolves to the DataContext itself, so the command
				// receives the whole item the chip represents.
				var bindingExtension2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
				var parent4 = parent;
				parent.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandParameterProperty;
				var value3 = bindingExtension2.ProvideValue(parent4);
				parent.ProvideTargetProperty = null;
				global::CompiledAvaloniaXaml.XamlDynamicSetters.cjv(unnamed1, value3);
				parent.PopParent();
				((global::System.ComponentModel.ISupportInitialize)obj).EndInit();
				return rootNs;
			}
			/// <summary>
			/// Returns a bare WrapPanel with nothing set on it. Children placed in it flow into
			/// rows and wrap at the available width.
			/// </summary>
			public static object Build_42(global::System.IServiceProvider _)
			{
				var parent = CreateContext(_);
				parent.IntermediateRoot = new global::Avalonia.Controls.WrapPanel();
				var rootNs = parent.IntermediateRoot;
				((global::System.ComponentModel.ISupportInitialize)rootNs).BeginInit();
				((global::System.ComponentModel.ISupportInitialize)rootNs).EndInit();
				return rootNs;
			}
			/// <summary>
			/// Builds a card button: a horizontal row with a label and a bold badge, running the
			/// list view model's command with one property of the item as its parameter.
			/// </summary>
			public static object Build_43(global::System.IServiceProvider _)
			{
				var parent = CreateContext(_);
				parent.IntermediateRoot = new global::Avalonia.Controls.Button();
				var rootNs = parent.IntermediateRoot;
				((global::System.ComponentModel.ISupportInitialize)rootNs).BeginInit();
				var pool = (global::Avalonia.Controls.Button)rootNs;
				parent.PushParent(pool);
				pool.Padding = new global::Avalonia.Thickness(8, 3, 8, 3);
				pool.Margin = new global::Avalonia.Thickness(0, 0, 6, 6);
				pool.CornerRadius = new global::Avalonia.CornerRadius(8, 8, 8, 8);
				var obj = rootNs;
				var unnamed = pool;
				var unnamed1 = pool;
				var staticResourceExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((global::System.Object)"CardBg");
				var parent1 = parent;
				// The target is set to BackgroundProperty for the "CardBg" lookup and to
				// BorderBrushProperty for the "Line" lookup, so each resource resolves against the
				// property it fills.
				parent.ProvideTargetProperty = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
				var value = staticResourceExtension.ProvideValue(parent1);
				parent.ProvideTargetProperty = null;
				global::CompiledAvaloniaXaml.XamlDynamicSetters.cjx(unnamed1, value);
				var unnamed2 = unnamed;
				var staticResourceExtension1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((global::System.Object)"Line");
				var parent2 = parent;
				parent.ProvideTargetProperty = global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty;
				var value1 = staticResourceExtension1.ProvideValue(parent2);
				parent.ProvideTargetProperty = null;
				global::CompiledAvaloniaXaml.XamlDynamicSetters.cjt(unnamed2, value1);
				// A 1 px border on every side, drawn with the "Line" brush.
				unnamed.BorderThickness = new global::Avalonia.Thickness(1, 1, 1, 1);
				var unnamed3 = unnamed;
				// This uses the same nearest-ItemsControl and SetukViewModel path as the tag chip,
				// but reads a different command from it.
				var bindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Ancestor(typeof(global::Avalonia.Controls.ItemsControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)global::Avalonia.StyledElement.DataContextProperty, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor ).TypeCast<global::Lime.App.ViewModels.SetukViewModel>().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.bwx(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor ).Build());
				var parent3 = parent;
				parent.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
				var value2 = bindingExtension.ProvideValue(parent3);
				parent.ProvideTargetProperty = null;
				unnamed3.Bind(global::Avalonia.Controls.Button.CommandProperty, value2);
				var unnamed4 = unnamed;
				var bindingExtension1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.bxa(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor ).Build());
				var parent4 = parent;
				parent.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandParameterProperty;
				var value3 = bindingExtension1.ProvideValue(parent4);
				parent.ProvideTargetProperty = null;
				global::CompiledAvaloniaXaml.XamlDynamicSetters.cjv(unnamed4, value3);
				var unnamed5 = unnamed;
				// The panel is set as the button's content before it is pushed and filled, so it
				// already sits under the button when its children resolve their bindings.
				var stackPanel = new global::Avalonia.Controls.StackPanel();
				var ns = stackPanel;
				((global::System.ComponentModel.ISupportInitialize)stackPanel).BeginInit();
				unnamed5.Content = (global::System.Object)stackPanel;
				var service = ns;
				parent.PushParent(service);
				service.Orientation = global::Avalonia.Layout.Orientation.Horizontal;
				// With Horizontal orientation, Spacing puts 6 px between the label and the badge,
				// and none before the first or after the last.
				service.Spacing = 6;
				var pool1 = service;
				var unnamed6 = service;
				var unnamed7 = service.Children;
				var textBlock = new global::Avalonia.Controls.TextBlock();
				var startupTask = textBlock;
				((global::System.ComponentModel.ISupportInitialize)textBlock).BeginInit();
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)unnamed7).Add(textBlock);
				var unnamed8 = startupTask;
				parent.PushParent(unnamed8);
				var syncRoot = unnamed8;
				var unnamed9 = unnamed8;
				var bindingExtension2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.bxd(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor ).Build());
				var parent5 = parent;
				parent.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
				var value4 = bindingExtension2.ProvideValue(parent5);
				parent.ProvideTargetProperty = null;
				unnamed9.Bind(global::Avalonia.Controls.TextBlock.TextProperty, value4);
				unnamed8.FontSize = 12;
				parent.PopParent();
				((global::System.ComponentModel.ISupportInitialize)syncRoot).EndInit();
				var samplesParser = pool1.Children;
				var container = new global::Avalonia.Controls.TextBlock();
				var service1 = container;
				((global::System.ComponentModel.ISupportInitialize)container).BeginInit();
				((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)samplesParser).Add(container);
				var textBlock1 = service1;
				service1 = textBlock1;
				parent.PushParent(service1);
				var unnamed10 = service1;
				var unnamed11 = service1;
				var bindingExtension3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.bxg(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor ).Build());
				var parent6 = parent;
				parent.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
				var value5 = bindingExtension3.ProvideValue(parent6);
				parent.ProvideTargetProperty = null;
				unnamed11.Bind(global::Avalonia.Controls.TextBlock.TextProperty, value5);
				unnamed10.FontSize = 11;
				// The badge is smaller (11) and bold next to the 12 pt label. Its colour is bound
				// from the item, so each item can show a different badge colour.
				unnamed10.FontWeight = global::Avalonia.Media.FontWeight.Bold;
				var unnamed12 = unnamed10;
				var bindingExtension4 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.bxj(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor ).Build());
				var parent7 = parent;
				parent.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
				var value6 = bindingExtension4.ProvideValue(parent7);
				parent.ProvideTargetProperty = null;
				unnamed12.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, value6);
				// These pops unwind in reverse order: the badge, then the panel, then the button.
				// This brings the parent stack back to where it was on entry.
				parent.PopParent();
				((global::System.ComponentModel.ISupportInitialize)service1).EndInit();
				parent.PopParent();
				((global::System.ComponentModel.ISupportInitialize)service).EndInit();
				parent.PopParent();
				((global::System.ComponentModel.ISupportInitialize)obj).EndInit();
				return rootNs;
			}
			/// <summary>
			/// Builds one plain text line. It has no path, so Text binds to the item itself and
			/// shows whatever text conversion that item produces.
			/// </summary>
			public static object Build_44(global::System.IServiceProvider _)
			{
				var parent = CreateContext(_);
				parent.IntermediateRoot = new global::Avalonia.Controls.TextBlock();
				var rootNs = parent.IntermediateRoot;
				((global::System.ComponentModel.ISupportInitialize)rootNs).BeginInit();
				var pool = (global::Avalonia.Controls.TextBlock)rootNs;
				parent.PushParent(pool);
				var obj = rootNs;
				var unnamed = pool;
				var unnamed1 = pool;
				var bindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
				var parent1 = parent;
				parent.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
				var value = bindingExtension.ProvideValue(parent1);
				parent.ProvideTargetProperty = null;
				unnamed1.Bind(global::Avalonia.Controls.TextBlock.TextProperty, value);
				unnamed.FontSize = 13;
				// 1 px above and 1 px below, so two neighbouring lines sit 2 px apart.
				unnamed.Margin = new global::Avalonia.Thickness(0, 1, 0, 1);
				// Wrap lets a long line break across several rows instead of being clipped at the
				// panel's width.
				unnamed.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
				parent.PopParent();
				((global::System.ComponentModel.ISupportInitialize)obj).EndInit();
				return rootNs;
			}
			/// <summary>
			/// Returns a bare WrapPanel with nothing set on it, in the same way as Build_42.
			/// </summary>
			public static object Build_45(global::System.IServiceProvider _)
			{
				var parent = CreateContext(_);
				parent.IntermediateRoot = new global::Avalonia.Controls.WrapPanel();
				var rootNs = parent.IntermediateRoot;
				((global::System.ComponentModel.ISupportInitialize)rootNs).BeginInit();
				((global::System.ComponentModel.ISupportInitialize)rootNs).EndInit();
				return rootNs;
			}
			/// <summary>
			/// Builds a suggestion chip. Its colours are fixed here, and its command comes from the
			/// window's MainViewModel, not from any list.
			/// </summary>
			public static object Build_46(global::System.IServiceProvider _)
			{
				var parent = CreateContext(_);
				parent.IntermediateRoot = new global::Avalonia.Controls.Button();
				var rootNs = parent.IntermediateRoot;
				((global::System.ComponentModel.ISupportInitialize)rootNs).BeginInit();
				var pool = (global::Avalonia.Controls.Button)rootNs;
				parent.PushParent(pool);
				// The colour values are in 0xAARRGGBB form. The leading ff makes the background
				// and border fully opaque.
				pool.Background = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(global::Avalonia.Media.Color.FromUInt32(0xfffbe3d2u));
				pool.BorderBrush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(global::Avalonia.Media.Color.FromUInt32(0xffe8b48eu));
				pool.BorderThickness = new global::Avalonia.Thickness(1, 1, 1, 1);
				pool.CornerRadius = new global::Avalonia.CornerRadius(12, 12, 12, 12);
				pool.Padding = new global::Avalonia.Thickness(9, 3, 9, 3);
				pool.Margin = new global::Avalonia.Thickness(0, 0, 6, 4);
				var obj = rootNs;
				var unnamed = pool;
				var unnamed1 = pool;
				// Level 0 selects the nearest Window above the chip. Its DataContext is cast to
				// MainViewModel, so every suggestion chip shares one command, whichever list it
				// sits in.
				var bindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Ancestor(typeof(global::Avalonia.Controls.Window), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)global::Avalonia.StyledElement.DataContextProperty, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor ).TypeCast<global::Lime.App.ViewModels.MainViewModel>().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.bya(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor ).Build());
				var parent1 = parent;
				parent.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
				var value = bindingExtension.ProvideValue(parent1);
				parent.ProvideTargetProperty = null;
				unnamed1.Bind(global::Avalonia.Controls.Button.CommandProperty, value);
				var unnamed2 = unnamed;
				var bindingExtension1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.byd(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor ).Build());
				var parent2 = parent;
				parent.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandParameterProperty;
				var value1 = bindingExtension1.ProvideValue(parent2);
				parent.ProvideTargetProperty = null;
				// The parameter is one property of the chip's own item, so the shared command can
				// tell which suggestion was chosen.
				global::CompiledAvaloniaXaml.XamlDynamicSetters.cjv(unnamed2, value1);
				var unnamed3 = unnamed;
				var textBlock = new global::Avalonia.Controls.TextBlock();
				var service = textBlock;
				((global::System.ComponentModel.ISupportInitialize)textBlock).BeginInit();
				// A TextBlock is used as content, not plain text, so font size, weight and a fixed
				// text colour can be set on it.
				unnamed3.Content = (global::System.Object)textBlock;
				var unnamed4 = service;
				service = unnamed4;
				parent.PushParent(service);
				var textBlock1 = service;
				var unnamed5 = service;
				var bindingExtension2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.byg(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor ).Build());
				var parent4 = parent;
				parent.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
				var value2 = bindingExtension2.ProvideValue(parent4);
				parent.ProvideTargetProperty = null;
				unnamed5.Bind(global::Avalonia.Controls.TextBlock.TextProperty, value2);
				textBlock1.FontSize = 12;
				textBlock1.FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
				textBlock1.Foreground = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(global::Avalonia.Media.Color.FromUInt32(0xff7a3b1du));
				parent.PopParent();
				((global::System.ComponentModel.ISupportInitialize)service).EndInit();
				parent.PopParent();
				((global::System.ComponentModel.ISupportInitialize)obj).EndInit();
				return rootNs;
			}
			/// <summary>
			/// Builds a message bubble. Its background, text and text colour are all bound to the
			/// item, so every bubble can look different.
			/// </summary>
			public static object Build_47(global::System.IServiceProvider _)
			{
				var parent = CreateContext(_);
				parent.IntermediateRoot = new global::Avalonia.Controls.Border();
				var rootNs = parent.IntermediateRoot;
				((global::System.ComponentModel.ISupportInitialize)rootNs).BeginInit();
				var pool = (global::Avalonia.Controls.Border)rootNs;
				parent.PushParent(pool);
				var obj = rootNs;
				var unnamed = pool;
				var unnamed1 = pool;
				var bindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.bzg(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor ).Build());
				var parent1 = parent;
				parent.ProvideTargetProperty = global::Avalonia.Controls.Border.BackgroundProperty;
				var value = bindingExtension.ProvideValue(parent1);
				parent.ProvideTargetProperty = null;
				// Bound rather than fixed, unlike the other builders, so a bubble's fill changes
				// when the item raises a change for that property.
				unnamed1.Bind(global::Avalonia.Controls.Border.BackgroundProperty, value);
				unnamed.CornerRadius = new global::Avalonia.CornerRadius(8, 8, 8, 8);
				unnamed.Padding = new global::Avalonia.Thickness(10, 6, 10, 6);
				// Vertical margin only: neighbouring bubbles sit 4 px apart (2 + 2), and each
				// bubble fills the width it is given.
				unnamed.Margin = new global::Avalonia.Thickness(0, 2, 0, 2);
				var unnamed2 = unnamed;
				var textBlock = new global::Avalonia.Controls.TextBlock();
				var service = textBlock;
				((global::System.ComponentModel.ISupportInitialize)textBlock).BeginInit();
				// Border takes a single Child. The TextBlock is attached before its bindings are
				// set, so it already has its parent when they resolve.
				unnamed2.Child = textBlock;
				var unnamed3 = service;
				service = unnamed3;
				parent.PushParent(service);
				var textBlock1 = service;
				var unnamed4 = service;
				var bindingExtension1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.bzj(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor ).Build());
				var parent3 = parent;
				parent.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
				var value1 = bindingExtension1.ProvideValue(parent3);
				parent.ProvideTargetProperty = null;
				unnamed4.Bind(global::Avalonia.Controls.TextBlock.TextProperty, value1);
				var unnamed5 = textBlock1;
				var bindingExtension2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.bzm(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor ).Build());
				var parent4 = parent;
				parent.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
				var value2 = bindingExtension2.ProvideValue(parent4);
				parent.ProvideTargetProperty = null;
				// Both the text colour and the background come from the item. Keeping them
				// readable against each other is left to that data.
				unnamed5.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, value2);
				textBlock1.FontSize = 13;
				parent.PopParent();
				((global::System.ComponentModel.ISupportInitialize)service).EndInit();
				parent.PopParent();
				((global::System.ComponentModel.ISupportInitialize)obj).EndInit();
				return rootNs;
			}
		}
    }
}
