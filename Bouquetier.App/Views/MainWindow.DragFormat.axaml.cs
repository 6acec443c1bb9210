/*
 * Declares a custom application string data format for the main window.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace Bouquetier.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Static, so every window instance shares this one format object.
    /// </summary>
    private static readonly DataFormat<string> DragFormat = DataFormat.CreateStringApplicationFormat("bouquetier-drag");
}
