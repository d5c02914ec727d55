/*
 * Builds the app's dark-themed WPF controls in code. It starts from a bundled font and a set of
 * shared brushes, then makes buttons, tabs, chips, text boxes, switches, combo boxes and context
 * menus, each with a control template assembled from FrameworkElementFactory. The variants
 * IconButton, Tab and Chip first call Button and then overwrite its properties. This works because
 * the template binds its border and presenter back to the button's Background, BorderBrush and
 * Padding. Hover, press, focus, disabled and checked looks come from template triggers, except the
 * text box's focus border, which event handlers swap.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Notchbox.Windows;

static class Ui
{
    /// <summary>
    /// The folder URI gets a trailing separator so that the relative "./#Inter" resolves inside
    /// Resources/Fonts rather than its parent folder. "#Inter" then selects the family named Inter
    /// among the font files found there.
    /// </summary>
    public static readonly FontFamily AppFont = new(new Uri(System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Fonts")) + System.IO.Path.DirectorySeparatorChar), "./#Inter");
    /// <summary>
    /// The palette fields are mutable statics that the factories read at call time, so reassigning
    /// one affects only controls built afterwards. Brushes already captured in templates and
    /// setters keep the old value.
    /// </summary>
    public static Brush Background = Brush("#0E0F12");
    public static Brush Card = Brush("#191B20");
    public static Brush Hover = Brush("#23262D");
    public static Brush Foreground = Brushes.White;
    public static Brush Muted = Brush("#A4AAB7");
    public static Brush Subtle = Brush("#6C7689");
    public static Brush Accent = Brush("#8B70FF");
    public static Brush Green = Brush("#47A248");
    /// <summary>
    /// This is read from the system setting on every access and never cached, so a change in the
    /// Windows setting shows up on the next read.
    /// </summary>
    public static bool AnimationsEnabled => SystemParameters.ClientAreaAnimation;
    public const double PanelWidth = 673.2;

    /// <summary>
    /// Parses a "#RRGGBB" string through BrushConverter; a colour string yields a SolidColorBrush,
    /// which makes the cast hold. Freezing the brush makes it immutable, so the one instance can be
    /// shared by every control that uses the palette.
    /// </summary>
    public static SolidColorBrush Brush(string hex) { var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!; brush.Freeze(); return brush; }
    /// <summary>
    /// Clones first so the shared palette brush is never altered; the clone is unfrozen, which
    /// allows its Opacity to be set before it is frozen again. Each call returns a new brush; for
    /// example, Tint(Accent, 0.13) is the accent colour at 13% opacity.
    /// </summary>
    public static Brush Tint(Brush color, double opacity) { var brush = color.Clone(); brush.Opacity = opacity; brush.Freeze(); return brush; }

    /// <summary>
    /// A null color falls back to the palette Foreground. Wrapping is on, so long text grows the
    /// block's height rather than being clipped.
    /// </summary>
    public static TextBlock Text(string text, double size = 11, Brush? color = null) => new()
    {
        Text = text,
        FontFamily = AppFont,
        FontSize = size,
        Foreground = color ?? Foreground,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center
    };

    public static TextBlock Label(string text, Brush? color = null)
    {
        // Labels are 8-point semibold text, muted unless the caller passes a colour.
        var label = Text(text, 8, color ?? Muted);
        label.FontWeight = FontWeights.SemiBold;
        return label;
    }

    public static Button Button(string text, Action action, bool accent = false, double radius = 8)
    {
        // The brushes and padding set here are not drawn directly. The template below binds to
        // them, so callers can overwrite them afterwards and still change the look.
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(0),
            Background = accent ? Accent : Card,
            Foreground = accent ? Brushes.White : Foreground,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Height = 28,
            FontFamily = AppFont,
            FontSize = 11,
            FocusVisualStyle = null,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center
        };
        // The accessible name is taken from the text here, so it survives when IconButton later
        // replaces Content with an icon.
        System.Windows.Automation.AutomationProperties.SetName(button, text);
        // The triggers below target this element by the name "border": a setter on the button itself
        // would lose to the BorderBrush set on it here and by callers.
        var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border)) { Name = "border" };
        // The corner radius is fixed into this button's own template when it is built. Changing it
        // later means building a new button.
        border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(radius));
        // Binds the border's Background, BorderBrush and BorderThickness to the button through
        // TemplatedParent. Without these bindings, later assignments such as IconButton's
        // transparent background would have no visible effect.
        foreach (var item in new[] { Tuple.Create(System.Windows.Controls.Border.BackgroundProperty, "Background"), Tuple.Create(System.Windows.Controls.Border.BorderBrushProperty, "BorderBrush"), Tuple.Create(System.Windows.Controls.Border.BorderThicknessProperty, "BorderThickness") })
        {
            border.SetBinding(item.Item1, new Binding(item.Item2) { RelativeSource = RelativeSource.TemplatedParent });
        }
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        // The presenter's alignment follows the content-alignment properties, and its Margin
        // follows Padding. Padding therefore becomes the inner spacing, for example 10 on the left
        // and right for a plain button.
        presenter.SetBinding(System.Windows.FrameworkElement.HorizontalAlignmentProperty, new Binding("HorizontalContentAlignment") { RelativeSource = RelativeSource.TemplatedParent });
        presenter.SetBinding(System.Windows.FrameworkElement.VerticalAlignmentProperty, new Binding("VerticalContentAlignment") { RelativeSource = RelativeSource.TemplatedParent });
        presenter.SetBinding(System.Windows.FrameworkElement.MarginProperty, new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
        border.AppendChild(presenter);
        var template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button)) { VisualTree = border };
        // On hover, the named border's brush becomes white at 12% opacity.
        var hover = new System.Windows.Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BorderBrushProperty, Tint(Foreground, 0.12), "border"));
        template.Triggers.Add(hover);
        // Pressed and disabled setters have no target name, so they fade the whole button: to 55%
        // while pressed and to 30% while disabled.
        var pressed = new System.Windows.Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new System.Windows.Setter(System.Windows.UIElement.OpacityProperty, 0.55));
        template.Triggers.Add(pressed);
        var disabled = new System.Windows.Trigger { Property = System.Windows.UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new System.Windows.Setter(System.Windows.UIElement.OpacityProperty, 0.3));
        template.Triggers.Add(disabled);
        // This trigger is added after the hover trigger. When a focused button is also hovered,
        // the later trigger wins, so the accent focus border shows.
        var focused = new System.Windows.Trigger { Property = System.Windows.UIElement.IsKeyboardFocusedProperty, Value = true };
        focused.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BorderBrushProperty, Tint(Accent, 0.65), "border"));
        template.Triggers.Add(focused);
        button.Template = template;
        // The event arguments are discarded; the caller's action runs on every click, including
        // keyboard activation.
        button.Click += (_, _) => action();
        return button;
    }

    public static Button IconButton(string icon, string title, Action action, double size = 28, bool surface = false)
    {
        // The radius is half the size, so the square button becomes a circle; at the default size
        // of 28 the radius is 14. Content is replaced by a 14-point icon, while the title stays as
        // the accessible name and the tooltip.
        var button = Button(title, action, radius: size / 2);
        button.Content = Icon(icon, 14);
        button.Width = button.Height = size;
        button.Padding = new Thickness(0);
        button.ToolTip = title;
        button.Background = surface ? Card : Brushes.Transparent;
        return button;
    }

    public static Button Tab(string text, Action action, bool selected, string? icon = null)
    {
        // With a height of 30 and a radius of 15, the corners meet and the tab becomes a pill.
        // Selection is fixed at build time, so changing the selected tab means building new tabs.
        var button = Button(text, action, radius: 15);
        button.Height = 30;
        button.Padding = new Thickness(13, 0, 13, 0);
        button.Background = selected ? Card : Brushes.Transparent;
        button.Foreground = selected ? Foreground : Muted;
        button.FontWeight = FontWeights.SemiBold;
        button.FontSize = 11;
        // With an icon, Content becomes a row of glyph and text. The colour is passed explicitly
        // because the row's own TextBlock sets its Foreground, so the button's Foreground would
        // not reach it.
        if (icon is not null)
        {
            var glyph = Icon(icon, 11, selected ? Foreground : Muted);
            glyph.Margin = new Thickness(0, 0, 6, 0);
            button.Content = Row(glyph, SemiBold(text, 11, selected ? Foreground : Muted));
        }
        return button;
    }

    public static Button Chip(string text, Action action, bool selected)
    {
        // A selected chip shows accent text on a 13% accent background; an unselected chip shows
        // muted text on the card colour.
        var button = Button(text, action, radius: 8);
        button.Foreground = selected ? Accent : Muted;
        button.Background = selected ? Tint(Accent, 0.13) : Card;
        button.FontSize = 11;
        button.FontWeight = FontWeights.Medium;
        return button;
    }

    /// <summary>
    /// Called with no children, this returns an empty horizontal panel that callers can fill later,
    /// as MenuItem does.
    /// </summary>
    public static StackPanel Row(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// The default width of NaN means automatic sizing, so the box takes the width its layout slot
    /// gives it.
    /// </summary>
    public static TextBox Input(string text, double width = double.NaN)
    {
        var box = new TextBox
        {
            Text = text,
            Width = width,
            Background = Card,
            Foreground = Foreground,
            CaretBrush = Foreground,
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.Transparent,
            Padding = new Thickness(8, 0, 8, 0),
            FontFamily = AppFont,
            FontSize = 12,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            MinHeight = 28,
            SelectionBrush = Tint(Accent, 0.45)
        };
        // Background and BorderBrush are bound to the box, but the thickness is fixed at 1. The
        // focus handlers below therefore only ever change the border's colour.
        var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetBinding(System.Windows.Controls.Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1));
        // TextBox looks up a template element with the name "PART_ContentHost" to host its
        // editable text. Without it, the box would show no text.
        var host = new FrameworkElementFactory(typeof(System.Windows.Controls.ScrollViewer)) { Name = "PART_ContentHost" };
        border.AppendChild(host);
        box.Template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.TextBox)) { VisualTree = border };
        // Focus sets a new 50% accent brush as a local value, and losing focus resets it to
        // transparent. Any BorderBrush a caller sets is overwritten at the next focus change.
        box.GotKeyboardFocus += (_, _) => box.BorderBrush = Tint(Accent, 0.5);
        box.LostKeyboardFocus += (_, _) => box.BorderBrush = Brushes.Transparent;
        return box;
    }

    /// <summary>
    /// Wraps a child in a card with 10-pixel rounded corners; the padding defaults to 12 on every
    /// side.
    /// </summary>
    public static System.Windows.Controls.Border Surface(UIElement child, Thickness? padding = null) => new() { Child = child, Background = Card, CornerRadius = new CornerRadius(10), Padding = padding ?? new Thickness(12) };

    public static System.Windows.Controls.CheckBox Switch(bool value, Action<bool> changed)
    {
        // The initial IsChecked is set before the handlers are attached below, so building the
        // switch never calls changed.
        var toggle = new System.Windows.Controls.CheckBox { IsChecked = value, Width = 32, Height = 18, VerticalAlignment = System.Windows.VerticalAlignment.Center, Cursor = Cursors.Hand };
        var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border)) { Name = "track" };
        // A radius of 9 is half the 18-pixel height, so the track's ends are round. Inside the
        // 1-pixel border there are 16 pixels, which the 14-pixel knob with a 1-pixel margin on
        // each side fills exactly.
        border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(9));
        border.SetValue(System.Windows.Controls.Border.BackgroundProperty, Tint(Muted, 0.22));
        border.SetValue(System.Windows.Controls.Border.BorderBrushProperty, Tint(Foreground, 0.15));
        border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1));
        var knob = new FrameworkElementFactory(typeof(Ellipse)) { Name = "knob" };
        knob.SetValue(System.Windows.FrameworkElement.WidthProperty, 14d);
        knob.SetValue(System.Windows.FrameworkElement.HeightProperty, 14d);
        knob.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Left);
        knob.SetValue(System.Windows.FrameworkElement.MarginProperty, new Thickness(1));
        knob.SetValue(Shape.FillProperty, Foreground);
        border.AppendChild(knob);
        var template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.CheckBox)) { VisualTree = border };
        // When checked, the track turns to the accent colour and the knob's alignment flips to the
        // right. The knob jumps to the other end rather than sliding.
        var checkedTrigger = new System.Windows.Trigger { Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, Value = true };
        checkedTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BackgroundProperty, Accent, "track"));
        checkedTrigger.Setters.Add(new System.Windows.Setter(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Right, "knob"));
        template.Triggers.Add(checkedTrigger);
        var disabled = new System.Windows.Trigger { Property = System.Windows.UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new System.Windows.Setter(System.Windows.UIElement.OpacityProperty, 0.35));
        template.Triggers.Add(disabled);
        toggle.Template = template;
        // Checked and Unchecked each report the new state to the caller's single callback.
        toggle.Checked += (_, _) => changed(true);
        toggle.Unchecked += (_, _) => changed(false);
        return toggle;
    }

    public static System.Windows.Controls.ComboBox Choice()
    {
        // The right padding of 30 keeps room for the chevron. Items are added by the caller after
        // the combo is returned.
        var combo = new System.Windows.Controls.ComboBox
        {
            Background = Card,
            Foreground = Foreground,
            FontFamily = AppFont,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            FontSize = 11,
            MinHeight = 30,
            Padding = new Thickness(10, 0, 30, 0)
        };
        var grid = new FrameworkElementFactory(typeof(System.Windows.Controls.Grid));
        // The toggle fills the whole grid and cannot take focus. Its IsChecked is bound two-way to
        // IsDropDownOpen, so a click anywhere on the combo opens or closes the list.
        var toggle = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.ToggleButton));
        toggle.SetValue(UIElement.FocusableProperty, false);
        toggle.SetValue(Control.BackgroundProperty, Card);
        toggle.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding("IsDropDownOpen") { RelativeSource = RelativeSource.TemplatedParent, Mode = BindingMode.TwoWay });
        var toggleBorder = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        toggleBorder.SetValue(System.Windows.Controls.Border.BackgroundProperty, Card);
        toggleBorder.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(8));
        var chevron = new FrameworkElementFactory(typeof(Path));
        chevron.SetValue(Path.DataProperty, Geometry.Parse("M1 1L5 5L9 1"));
        chevron.SetValue(Path.StrokeProperty, Muted);
        chevron.SetValue(Path.StrokeThicknessProperty, 1.4);
        chevron.SetValue(System.Windows.FrameworkElement.WidthProperty, 10d);
        chevron.SetValue(System.Windows.FrameworkElement.HeightProperty, 6d);
        chevron.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Right);
        chevron.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        chevron.SetValue(System.Windows.FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));
        toggleBorder.AppendChild(chevron);
        toggle.SetValue(Control.TemplateProperty, new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Primitives.ToggleButton)) { VisualTree = toggleBorder });
        grid.AppendChild(toggle);
        // The selected item is shown here; hit-testing is off so that clicks pass through to the
        // toggle underneath. The right margin of 28 keeps the text clear of the 10-pixel chevron
        // and its 10-pixel margin.
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(UIElement.IsHitTestVisibleProperty, false);
        content.SetValue(System.Windows.FrameworkElement.MarginProperty, new Thickness(10, 0, 28, 0));
        content.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        content.SetBinding(ContentPresenter.ContentProperty, new Binding("SelectionBoxItem") { RelativeSource = RelativeSource.TemplatedParent });
        grid.AppendChild(content);
        // ComboBox looks up its drop-down by the name "PART_Popup". AllowsTransparency lets the
        // popup's rounded corners show against whatever lies behind it.
        var popup = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.Popup)) { Name = "PART_Popup" };
        popup.SetValue(System.Windows.Controls.Primitives.Popup.PlacementProperty, System.Windows.Controls.Primitives.PlacementMode.Bottom);
        popup.SetValue(System.Windows.Controls.Primitives.Popup.AllowsTransparencyProperty, true);
        popup.SetBinding(System.Windows.Controls.Primitives.Popup.IsOpenProperty, new Binding("IsDropDownOpen") { RelativeSource = RelativeSource.TemplatedParent });
        var popupBorder = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        popupBorder.SetValue(System.Windows.Controls.Border.BackgroundProperty, Card);
        popupBorder.SetValue(System.Windows.Controls.Border.BorderBrushProperty, Tint(Foreground, 0.1));
        popupBorder.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1));
        popupBorder.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(8));
        popupBorder.SetValue(System.Windows.FrameworkElement.MarginProperty, new Thickness(0, 4, 0, 0));
        popupBorder.SetValue(System.Windows.Controls.Border.PaddingProperty, new Thickness(4));
        // The list's minimum width follows the combo's rendered width, so the drop-down is never
        // narrower than the box.
        popupBorder.SetBinding(System.Windows.FrameworkElement.MinWidthProperty, new Binding("ActualWidth") { RelativeSource = RelativeSource.TemplatedParent });
        var scroll = new FrameworkElementFactory(typeof(System.Windows.Controls.ScrollViewer));
        // The list grows to at most 200 pixels and then scrolls. The ItemsPresenter inside marks
        // where the generated items go.
        scroll.SetValue(System.Windows.FrameworkElement.MaxHeightProperty, 200d);
        scroll.SetValue(System.Windows.Controls.ScrollViewer.VerticalScrollBarVisibilityProperty, System.Windows.Controls.ScrollBarVisibility.Auto);
        scroll.AppendChild(new FrameworkElementFactory(typeof(System.Windows.Controls.ItemsPresenter)));
        popupBorder.AppendChild(scroll);
        popup.AppendChild(popupBorder);
        grid.AppendChild(popup);
        combo.Template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.ComboBox)) { VisualTree = grid };
        // Every item container gets a rounded border bound to the item's Background. The highlight
        // trigger sets that Background on the item, and the binding carries it to the border.
        var item = new Style(typeof(System.Windows.Controls.ComboBoxItem));
        item.Setters.Add(new Setter(Control.ForegroundProperty, Foreground));
        var itemBorder = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        itemBorder.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(5));
        itemBorder.SetValue(System.Windows.Controls.Border.PaddingProperty, new Thickness(8, 6, 8, 6));
        itemBorder.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        itemBorder.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        item.Setters.Add(new Setter(Control.TemplateProperty, new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.ComboBoxItem)) { VisualTree = itemBorder }));
        var highlighted = new System.Windows.Trigger { Property = System.Windows.Controls.ComboBoxItem.IsHighlightedProperty, Value = true };
        highlighted.Setters.Add(new Setter(Control.BackgroundProperty, Hover));
        item.Triggers.Add(highlighted);
        combo.ItemContainerStyle = item;
        return combo;
    }

    /// <summary>
    /// Same as Text, but with a semibold weight and a required size and colour.
    /// </summary>
    public static TextBlock SemiBold(string text, double size, Brush color)
    {
        var block = Text(text, size, color);
        block.FontWeight = FontWeights.SemiBold;
        return block;
    }

    public static ContextMenu Menu()
    {
        // The default drop shadow is turned off, and the template below replaces the standard
        // chrome with a rounded dark border.
        var menu = new ContextMenu { Background = Background, Foreground = Foreground, FontFamily = AppFont, Padding = new Thickness(8), HasDropShadow = false };
        var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        border.SetValue(System.Windows.Controls.Border.BackgroundProperty, Background);
        border.SetValue(System.Windows.Controls.Border.BorderBrushProperty, Tint(Foreground, 0.08));
        border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(12));
        border.SetValue(System.Windows.Controls.Border.PaddingProperty, new Thickness(8));
        var panel = new FrameworkElementFactory(typeof(System.Windows.Controls.StackPanel));
        // Marking the StackPanel as the items host is what makes the menu's items appear inside
        // this template.
        panel.SetValue(System.Windows.Controls.Panel.IsItemsHostProperty, true);
        border.AppendChild(panel);
        menu.Template = new System.Windows.Controls.ControlTemplate(typeof(ContextMenu)) { VisualTree = border };
        return menu;
    }

    public static System.Windows.Controls.MenuItem MenuItem(string title, Action action, string? icon = null, bool selected = false)
    {
        // A selected entry shows its text and icon in the accent colour on a 12% accent
        // background.
        var text = Text(title, 12, selected ? Accent : Foreground);
        text.FontWeight = FontWeights.Medium;
        var content = Row();
        if (icon is not null)
        {
            var glyph = Icon(icon, 15, selected ? Accent : Foreground);
            glyph.Margin = new Thickness(0, 0, 9, 0);
            content.Children.Add(glyph);
        }
        content.Children.Add(text);
        // The header is the row built above, holding the optional icon and the text; every item is
        // 32 pixels tall and at least 190 wide.
        var item = new System.Windows.Controls.MenuItem { Header = content, Height = 32, MinWidth = 190, Padding = new Thickness(10, 0, 10, 0) };
        item.Background = selected ? Tint(Accent, 0.12) : Brushes.Transparent;
        // The highlight trigger targets this element by the name "border", so it outranks the
        // Background set on the item above.
        var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border)) { Name = "border" };
        border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(7));
        border.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        // ContentSource "Header" makes the presenter show the item's Header rather than its
        // Content.
        presenter.SetValue(ContentPresenter.ContentSourceProperty, "Header");
        presenter.SetValue(System.Windows.FrameworkElement.MarginProperty, new Thickness(10, 0, 10, 0));
        presenter.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        border.AppendChild(presenter);
        var template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.MenuItem)) { VisualTree = border };
        var highlighted = new System.Windows.Trigger { Property = System.Windows.Controls.MenuItem.IsHighlightedProperty, Value = true };
        highlighted.Setters.Add(new Setter(System.Windows.Controls.Border.BackgroundProperty, Hover, "border"));
        template.Triggers.Add(highlighted);
        item.Template = template;
        // As with buttons, the click arguments are discarded and the caller's action runs.
        item.Click += (_, _) => action();
        return item;
    }
    /// <summary>
    /// Passes the name, size and colour to Icons.Create; the colour defaults to the palette
    /// Foreground when null.
    /// </summary>
    public static FrameworkElement Icon(string name, double size = 16, Brush? color = null) => Icons.Create(name, size, color ?? Foreground);
}
