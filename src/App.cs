/*
 * Builds the app's look in code and runs its start and exit. InitializeComponent composes WPF
 * styles and control templates from the small helpers at the end (Make, Set, When, Template, Box,
 * Presenter, Tagged, Parent) and stores them in the application resources, keyed by control type
 * or by name. Their colours are dynamic resource references, so a theme change restyles controls
 * already on screen. OnStartup opens the data store, applies the theme, reads the arguments and
 * shows the window, then waits for idle to open the files or run a preset. OnExit closes the files
 * and then disposes the store.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Binder.Core;
using Binder.Ui;

namespace Binder;

/// <summary>The window's role: the styles the controls are drawn with, and what happens on start
/// and on exit.</summary>
public sealed class App : Application
{
    /// <summary>True while Windows high contrast imposes the colours; a theme chosen in Settings is
    /// then saved but not shown.</summary>
    public static bool ThemeForced => SystemParameters.HighContrast;

    /// <summary>Puts in the resources the code looks up: the sidebar's "Nav" style, and the styles
    /// of buttons, pills, text boxes and drop-down lists. Their colours name the theme's roles
    /// ("Accent", "Fg"…), which Kit.ApplyTheme puts in the resources, so they follow a theme change.</summary>
    public void InitializeComponent()
    {
        // The main action of a page is a plain Button: filled with the accent.
        var button = Make(typeof(Button), null,
            Set(Control.BackgroundProperty, Res("Accent")), Set(Control.BorderBrushProperty, Res("Accent")),
            Set(Control.ForegroundProperty, Brushes.White), Set(Control.BorderThicknessProperty, new Thickness(1)),
            Set(Control.PaddingProperty, new Thickness(14, 6, 14, 6)), Set(Control.FontSizeProperty, 13.0),
            Set(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left),
            Set(FrameworkElement.CursorProperty, Cursors.Hand),
            Set(Control.TemplateProperty, Template(typeof(Button), Box(6, Presenter(HorizontalAlignment.Center)))),
            When(UIElement.IsMouseOverProperty, true, Set(UIElement.OpacityProperty, 0.88)),
            When(ButtonBase.IsPressedProperty, true, Set(UIElement.OpacityProperty, 0.75)),
            When(UIElement.IsEnabledProperty, false, Set(UIElement.OpacityProperty, 0.45)));
        Resources[typeof(Button)] = button;
        var ghost = Make(typeof(Button), button,
            Set(Control.BackgroundProperty, Brushes.Transparent), Set(Control.BorderBrushProperty, Res("Line")),
            Set(Control.ForegroundProperty, Res("Fg")),
            When(UIElement.IsMouseOverProperty, true, Set(Control.BackgroundProperty, Res("Panel2"))));
        Resources["Ghost"] = ghost;
        Resources["Icon"] = Make(typeof(Button), ghost,
            Set(Control.BorderBrushProperty, Brushes.Transparent), Set(Control.ForegroundProperty, Res("Dim")),
            Set(Control.FontFamilyProperty, new FontFamily("Segoe MDL2 Assets")), Set(Control.FontSizeProperty, 12.0),
            Set(Control.PaddingProperty, new Thickness(8)));

        // One of a row of options (Kit.Pills).
        Resources["Pill"] = Make(typeof(RadioButton), null,
            Set(Control.BackgroundProperty, Brushes.Transparent), Set(Control.BorderBrushProperty, Res("Line")),
            Set(Control.ForegroundProperty, Res("Fg")), Set(Control.BorderThicknessProperty, new Thickness(1)),
            Set(Control.PaddingProperty, new Thickness(12, 5, 12, 5)), Set(Control.FontSizeProperty, 13.0),
            Set(FrameworkElement.CursorProperty, Cursors.Hand),
            Set(Control.TemplateProperty, Template(typeof(RadioButton), Box(14, Presenter(HorizontalAlignment.Center)))),
            When(UIElement.IsMouseOverProperty, true, Set(Control.BorderBrushProperty, Res("Accent"))),
            When(ToggleButton.IsCheckedProperty, true, Set(Control.BackgroundProperty, Res("Accent")),
                Set(Control.BorderBrushProperty, Res("Accent")), Set(Control.ForegroundProperty, Brushes.White)),
            When(UIElement.IsEnabledProperty, false, Set(UIElement.OpacityProperty, 0.45)));

        // A sidebar link: the Segoe MDL2 glyph in Tag beside the page title in Content.
        var line = new FrameworkElementFactory(typeof(StackPanel));
        line.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var glyph = Tagged(null);
        glyph.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe MDL2 Assets"));
        glyph.SetValue(TextBlock.FontSizeProperty, 15.0);
        glyph.SetValue(FrameworkElement.WidthProperty, 28.0);
        line.AppendChild(glyph);
        line.AppendChild(Presenter(HorizontalAlignment.Left));
        Resources["Nav"] = Make(typeof(RadioButton), null,
            Set(Control.BackgroundProperty, Brushes.Transparent), Set(Control.ForegroundProperty, Res("Dim")),
            Set(Control.BorderThicknessProperty, new Thickness(0)), Set(Control.PaddingProperty, new Thickness(12, 9, 12, 9)),
            Set(FrameworkElement.MarginProperty, new Thickness(10, 1, 10, 1)), Set(Control.FontSizeProperty, 13.5),
            Set(FrameworkElement.CursorProperty, Cursors.Hand),
            Set(Control.TemplateProperty, Template(typeof(RadioButton), Box(6, line))),
            When(UIElement.IsMouseOverProperty, true, Set(Control.ForegroundProperty, Res("Fg"))),
            When(ToggleButton.IsCheckedProperty, true, Set(Control.BackgroundProperty, Res("Selected")),
                Set(Control.ForegroundProperty, Res("Fg")), Set(Control.FontWeightProperty, FontWeights.SemiBold)));

        // A text box shows its Tag, faint, while it is empty.
        var field = new FrameworkElementFactory(typeof(Grid));
        var host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        host.SetValue(UIElement.FocusableProperty, false);
        host.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        host.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        field.AppendChild(host);
        var hint = Tagged("hint");
        hint.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 0, 0));
        field.AppendChild(hint);
        Resources[typeof(TextBox)] = Make(typeof(TextBox), null,
            Set(Control.BackgroundProperty, Res("Panel")), Set(Control.ForegroundProperty, Res("Fg")),
            Set(Control.BorderBrushProperty, Res("Line")), Set(TextBoxBase.CaretBrushProperty, Res("Fg")),
            Set(TextBoxBase.SelectionBrushProperty, Res("Accent")), Set(Control.BorderThicknessProperty, new Thickness(1)),
            Set(Control.PaddingProperty, new Thickness(6, 4, 6, 4)), Set(Control.FontSizeProperty, 13.0),
            Set(Control.TemplateProperty, Template(typeof(TextBox), Box(6, field),
                When(TextBox.TextProperty, "", Set(UIElement.VisibilityProperty, Visibility.Visible, "hint")))),
            When(UIElement.IsKeyboardFocusedProperty, true, Set(Control.BorderBrushProperty, Res("Accent"))),
            When(UIElement.IsEnabledProperty, false, Set(UIElement.OpacityProperty, 0.5)));

        // A drop-down list shows its Tag, faint, while nothing is chosen (DocChoice: "No documents
        // open"). The whole box is one toggle that opens the list; the chosen item is drawn over it.
        var arrow = new FrameworkElementFactory(typeof(TextBlock));
        arrow.SetValue(TextBlock.TextProperty, "\uE70D");
        arrow.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe MDL2 Assets"));
        arrow.SetValue(TextBlock.FontSizeProperty, 10.0);
        arrow.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
        arrow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        arrow.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));
        var toggle = new FrameworkElementFactory(typeof(ToggleButton));
        toggle.SetValue(UIElement.FocusableProperty, false);
        toggle.SetValue(ButtonBase.ClickModeProperty, ClickMode.Press);
        toggle.SetBinding(ToggleButton.IsCheckedProperty, Parent("IsDropDownOpen", BindingMode.TwoWay));
        foreach (var p in new[] { Control.BackgroundProperty, Control.BorderBrushProperty, Control.BorderThicknessProperty })
            toggle.SetValue(p, new TemplateBindingExtension(p));
        toggle.SetValue(Control.TemplateProperty, Template(typeof(ToggleButton), Box(6, arrow)));
        var chosen = Presenter(HorizontalAlignment.Left);
        chosen.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ComboBox.SelectionBoxItemProperty));
        chosen.SetValue(ContentPresenter.ContentTemplateProperty, new TemplateBindingExtension(ComboBox.SelectionBoxItemTemplateProperty));
        chosen.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
        chosen.SetValue(UIElement.IsHitTestVisibleProperty, false);
        var empty = Tagged("hint");
        empty.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var list = new FrameworkElementFactory(typeof(Border));
        list.SetResourceReference(Border.BackgroundProperty, "Panel");
        list.SetResourceReference(Border.BorderBrushProperty, "Line");
        list.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        list.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        list.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 0));
        list.SetBinding(FrameworkElement.MinWidthProperty, Parent("ActualWidth"));
        list.SetBinding(FrameworkElement.MaxHeightProperty, Parent("MaxDropDownHeight"));
        var scroll = new FrameworkElementFactory(typeof(ScrollViewer));
        scroll.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
        list.AppendChild(scroll);
        var popup = new FrameworkElementFactory(typeof(Popup), "PART_Popup");
        popup.SetBinding(Popup.IsOpenProperty, Parent("IsDropDownOpen"));
        popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
        popup.SetValue(Popup.AllowsTransparencyProperty, true);
        popup.SetValue(UIElement.FocusableProperty, false);
        popup.AppendChild(list);
        var combo = new FrameworkElementFactory(typeof(Grid));
        combo.AppendChild(toggle);
        combo.AppendChild(chosen);
        combo.AppendChild(empty);
        combo.AppendChild(popup);
        Resources[typeof(ComboBox)] = Make(typeof(ComboBox), null,
            Set(Control.BackgroundProperty, Res("Panel")), Set(Control.ForegroundProperty, Res("Fg")),
            Set(Control.BorderBrushProperty, Res("Line")), Set(Control.BorderThicknessProperty, new Thickness(1)),
            Set(Control.PaddingProperty, new Thickness(9, 5, 28, 5)), Set(Control.FontSizeProperty, 13.0),
            Set(Control.TemplateProperty, Template(typeof(ComboBox), combo,
                When(Selector.SelectedIndexProperty, -1, Set(UIElement.VisibilityProperty, Visibility.Visible, "hint")))),
            When(UIElement.IsEnabledProperty, false, Set(UIElement.OpacityProperty, 0.5)));
        Resources[typeof(ComboBoxItem)] = Make(typeof(ComboBoxItem), null,
            Set(Control.BackgroundProperty, Brushes.Transparent), Set(Control.ForegroundProperty, Res("Fg")),
            Set(Control.BorderThicknessProperty, new Thickness(0)), Set(Control.PaddingProperty, new Thickness(9, 5, 9, 5)),
            Set(Control.TemplateProperty, Template(typeof(ComboBoxItem), Box(0, Presenter(HorizontalAlignment.Left)))),
            When(ComboBoxItem.IsHighlightedProperty, true, Set(Control.BackgroundProperty, Res("Selected"))));
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Paths.EmptyTemp();
        // Session.Data must be set before the next line, which reads the saved theme through it.
        Session.Data = new Db();
        // The theme is applied before the window is built, so it opens in its colours.
        Kit.ApplyTheme(ThemeForced ? "contrast" : Session.Data.LoadSettings().Theme);

        // Once --data FOLDER and --preset NAME are taken out, the arguments are the files Explorer's
        // Send To hands over. Program.Main returns before the window for the other switches; a
        // stray one (--activate without its key) is skipped rather than taken for a file.
        string? preset = null;
        var files = new List<string>();
        // For example, "--data D a.pdf --preset P b.pdf" gives preset "P" and the files a.pdf and
        // b.pdf; a trailing "--preset" with no value fails the length test and is then skipped
        // because it starts with "--".
        for (var i = 0; i < e.Args.Length; i++)
        {
            if (e.Args[i] is "--data" or "--preset" && i + 1 < e.Args.Length)
            {
                if (e.Args[i] == "--preset") preset = e.Args[i + 1];
                // Steps past the switch's value so that value is not also taken as a file.
                i++;
            }
            else if (!e.Args[i].StartsWith("--")) files.Add(e.Args[i]);
        }

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        // Once the window is up and drawn, so its dialogs have an owner to sit over.
        Dispatcher.InvokeAsync(() =>
        {
            // With no preset, the files are opened in the workspace, even when the list is empty.
            if (preset is null)
            {
                window.AddFiles(files);
                return;
            }
            // A pinned preset (SendTo writes --preset "NAME") runs on the files without opening
            // them in the workspace.
            var found = Session.Data.FindPreset(preset);
            if (found is null)
                Dialog.Inform(window, "No such preset", $"Binder has no preset named \"{preset}\" any more. Pin it again from the Presets page.");
            else
                PresetRun.Run(window, found, files);
        }, DispatcherPriority.ApplicationIdle);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Work.CloseFiles();
        // The null check covers an exit before OnStartup has set Session.Data.
        Session.Data?.Dispose();
        base.OnExit(e);
    }

    // ---- building styles in code ------------------------------------------------------------

    static DynamicResourceExtension Res(string key) => new(key);

    /// <summary>
    /// With a part name, the setter targets the template element of that name; the template
    /// triggers use this to show the element named "hint".
    /// </summary>
    static Setter Set(DependencyProperty property, object value, string? part = null) =>
        part is null ? new Setter(property, value) : new Setter(property, value, part);

    static Trigger When(DependencyProperty property, object value, params Setter[] setters)
    {
        var trigger = new Trigger { Property = property, Value = value };
        foreach (var s in setters) trigger.Setters.Add(s);
        return trigger;
    }

    static Style Make(Type type, Style? basedOn, params object[] parts)
    {
        var style = new Style(type, basedOn);
        foreach (var part in parts)
        {
            // Anything that is not a setter is cast to a trigger, so passing any other kind of
            // object throws InvalidCastException.
            if (part is SetterBase setter) style.Setters.Add(setter);
            else style.Triggers.Add((TriggerBase)part);
        }
        return style;
    }

    static ControlTemplate Template(Type type, FrameworkElementFactory tree, params TriggerBase[] triggers)
    {
        var template = new ControlTemplate(type) { VisualTree = tree };
        foreach (var t in triggers) template.Triggers.Add(t);
        return template;
    }

    /// <summary>A rounded border drawn with the control's own background, border and padding,
    /// around the given content.</summary>
    static FrameworkElementFactory Box(double radius, FrameworkElementFactory content)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        // TemplateBinding makes the border use whatever the style sets, so a based-on style such
        // as Ghost changes the box by setting Background alone.
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        // The radius is 6 for buttons, 14 for pills (rounded ends at their height) and 0 for list
        // items.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        border.AppendChild(content);
        return border;
    }

    static FrameworkElementFactory Presenter(HorizontalAlignment across)
    {
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, across);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        return presenter;
    }

    /// <summary>A text showing the control's Tag. Named, it is a placeholder: faint, and hidden
    /// until a trigger shows it.</summary>
    static FrameworkElementFactory Tagged(string? name)
    {
        var text = new FrameworkElementFactory(typeof(TextBlock), name);
        // The text follows the Tag of the control being templated, so a control sets its glyph or
        // hint through Tag.
        text.SetBinding(TextBlock.TextProperty, Parent("Tag"));
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // Unnamed, as with the sidebar glyph, the text keeps the inherited colour and stays
        // visible.
        if (name is null) return text;
        text.SetResourceReference(TextBlock.ForegroundProperty, "Faint");
        text.SetValue(UIElement.IsHitTestVisibleProperty, false);
        // It starts collapsed; a template trigger (Text "" or SelectedIndex -1) shows it by its
        // name "hint".
        text.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        return text;
    }

    /// <summary>
    /// The binding's source is the control being templated. The drop-down toggle passes TwoWay, so
    /// pressing it also opens and closes the list.
    /// </summary>
    static Binding Parent(string path, BindingMode mode = BindingMode.Default) =>
        new(path) { RelativeSource = RelativeSource.TemplatedParent, Mode = mode };
}
