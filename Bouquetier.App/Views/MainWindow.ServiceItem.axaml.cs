/*
 * Builds in code the row control for one service, as a dock panel whose children bind to the row's
 * data context: position, picon image from the reference, then name and provider.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace Bouquetier.App.Views;

public partial class MainWindow : Window {
    private Control BuildServiceItem() {
        var panel = new DockPanel();

        var position = new TextBlock();
        // The right-docked position is added first so that the picon docks left and the last
        // child, the title, fills the remaining width.
        DockPanel.SetDock(position, Dock.Right);
        // Without a converter resource named PositionLabel, the cast yields null and the raw
        // position is shown.
        position.Bind(TextBlock.TextProperty, new Binding("Position") {
            Converter = this.FindResource("PositionLabel") as IValueConverter
        });
        position.Classes.Add("header");
        position.Margin = new Thickness(8, 0, 0, 0);
        panel.Children.Add(position);

        var picon = new Border();
        picon.Classes.Add("picon");
        var image = new Image();
        image.Bind(Image.SourceProperty, new Binding("Reference") {
            Converter = this.FindResource("Picon") as IValueConverter
        });
        image.Stretch = Stretch.Uniform;
        picon.Child = image;
        panel.Children.Add(picon);

        var title = new TextBlock {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var name = new Run();
        name.Bind(Run.TextProperty, new Binding("Name") { Mode = BindingMode.OneWay });
        title.Inlines!.Add(name);
        title.Inlines.Add(" ");
        var detail = new Run();
        // With provider X, the title reads the name, a space, then "  · X".
        detail.Bind(Run.TextProperty, new Binding("Provider") {
            Mode = BindingMode.OneWay,
            StringFormat = "  · {0}"
        });
        title.Inlines.Add(detail);
        panel.Children.Add(title);

        return panel;
    }
}
