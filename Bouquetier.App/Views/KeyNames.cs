using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.VisualTree;
using Bouquetier.Core;

namespace Bouquetier.App.Views;

/// <summary>
/// Avalonia beschriftet Tastenkürzel in Menüs mit eigenen, englischen Tastennamen, auch wenn
/// der Rest der App umgestellt ist. Hier wird das Kürzel selbst gerendert: die Modifier
/// übersetzt, einige Tasten aus einer fest gepflegten Tabelle.
/// </summary>
public static class KeyNames
{
    /// Tasten, die übersetzt oder als Zeichen beschriftet werden.
    private static IReadOnlyDictionary<Key, string> Overrides() => new Dictionary<Key, string>
    {
        [Key.Delete] = Loc.T("Entf"), [Key.Enter] = Loc.T("Eingabe"), [Key.Space] = Loc.T("Leertaste"),
        [Key.Up] = "↑", [Key.Down] = "↓", [Key.Left] = "←", [Key.Right] = "→",
        [Key.D0] = "0", [Key.OemPlus] = "+", [Key.OemMinus] = "-", [Key.OemComma] = ",",
    };

    /// <summary>
    /// The cached format is tied to the language it was built for. A language switch rebuilds it,
    /// so modifier names and overrides follow the switch.
    /// </summary>
    private static (string Sprache, KeyGestureFormatInfo Format)? _format;

    private static KeyGestureFormatInfo Format
    {
        get
        {
            if (_format is not { } cached || cached.Sprache != Loc.Language)
                _format = (Loc.Language, new KeyGestureFormatInfo(
                    Overrides(), "Win", Loc.T("Strg"),
                    "Alt", Loc.T("Umschalt")));
            return _format.Value.Format;
        }
    }

    /// Das Kürzel in der Schreibweise der Plattform, mit den Tastennamen von oben.
    public static string Text(KeyGesture gesture) => gesture.ToString("p", Format);

    /// <summary>
    /// Schreibt den Kürzeltext eines Menüeintrags neu, sobald dessen Vorlage angewendet ist
    /// oder sich sein Kürzel ändert.
    /// </summary>
    public static void Register()
    {
        // After the template is applied, its name scope finds the gesture text directly by part
        // name.
        MenuItem.TemplateAppliedEvent.AddClassHandler<MenuItem>(
            (item, e) => Apply(item, e.NameScope));

        // A later gesture change brings no name scope, so the text block is found by searching
        // instead.
        MenuItem.InputGestureProperty.Changed.AddClassHandler<MenuItem>(
            (item, _) => Apply(item));
    }

    private static void Apply(MenuItem item, INameScope? scope = null)
    {
        // Items without a gesture have no shortcut text to rewrite.
        if (item.InputGesture is not { } gesture) return;

        TextBlock? control = scope?.Find<TextBlock>("PART_InputGestureText")
            ?? FindByDefaultText(item, gesture);
        if (control is not null)
            control.Text = Text(gesture);
    }

    /// <summary>
    /// Looks for the text block that still shows Avalonia's own rendering. TemplatedParent limits
    /// the search to this item's template and excludes the text of nested submenu items.
    /// </summary>
    private static TextBlock? FindByDefaultText(MenuItem item, KeyGesture gesture)
    {
        string defaultText = PlatformKeyGestureConverter.ToPlatformString(gesture);
        return item.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(
            t => t.Text == defaultText && ReferenceEquals(t.TemplatedParent, item));
    }
}
