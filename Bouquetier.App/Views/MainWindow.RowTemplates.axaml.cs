/*
 * Builds in code the item templates for the main window's lists: bouquet rows, channel entry rows
 * and position labels. AddConverterResources puts two converters into the window's resources, and
 * the templates fetch them by key through LookupConverter each time they build a row, so
 * registration has to happen before any list shows an item. Each template creates new controls per
 * item and binds them to the item's properties by name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace Bouquetier.App.Views;

public partial class MainWindow : Window
{
    // Converters the row templates look up by key.
    private void AddConverterResources()
    {
        Resources["Picon"] = new PiconConverter();
        Resources["PositionLabel"] = new PositionLabelConverter();
    }

    /// <summary>
    /// The key is looked up when a row is built, so it has to match one registered in
    /// AddConverterResources.
    /// </summary>
    private IValueConverter LookupConverter(string key) => (IValueConverter)this.FindResource(key)!;

    // Name filling the row, with a header-styled count docked right.
    private FuncDataTemplate<object> BouquetTemplate() => new((_, _) =>
    {
        var count = new TextBlock { Classes = { "header" } };
        DockPanel.SetDock(count, Dock.Right);
        count.Bind(TextBlock.TextProperty, new Binding("Count"));

        var name = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        // The count goes in first so it takes the right edge; the name, as the last child, fills
        // the remaining width, which is where its ellipsis trimming applies.
        return new DockPanel { Children = { count, name } };
    });

    // Position docked right (label as tooltip), picon thumbnail, then the name;
    // markers hide the picon and show their name as a header.
    private FuncDataTemplate<object> EntryTemplate() => new((_, _) =>
    {
        var position = new TextBlock { Classes = { "header" } };
        DockPanel.SetDock(position, Dock.Right);
        position.Bind(TextBlock.TextProperty, new Binding("Position"));
        // The raw Position value is shown as text, and the same value passed through the label
        // converter becomes the tooltip.
        position.Bind(ToolTip.TipProperty, new Binding("Position") { Converter = LookupConverter("PositionLabel") });

        var logo = new Image { Stretch = Stretch.Uniform };
        logo.Bind(Image.SourceProperty, new Binding("Reference") { Converter = LookupConverter("Picon") });
        var picon = new Border { Classes = { "picon" }, Child = logo };
        // The leading ! negates the bound value, so the picon is visible only for entries that are
        // not markers.
        picon.Bind(Visual.IsVisibleProperty, new Binding("!IsMarker"));

        var name = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The header class is added while IsMarker is true and removed when it is false.
        name.BindClass("header", new Binding("IsMarker"), null!);

        return new DockPanel { Children = { position, picon, name } };
    });

    // The item itself shown through the position label converter.
    private FuncDataTemplate<object> PositionTemplate() => new((_, _) =>
    {
        var label = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        // A binding with no path binds to the whole item, so the converter gets the item itself.
        label.Bind(TextBlock.TextProperty, new Binding { Converter = LookupConverter("PositionLabel") });
        return label;
    });
}
