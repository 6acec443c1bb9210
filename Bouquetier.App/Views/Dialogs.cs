/*
 * Builds small modal dialogs entirely in code, each shown over an owner window. NewDialog supplies
 * the shared window settings and Buttons builds the right-aligned button row. Each public method
 * creates its controls, wires each button's Click to Close, passing a result where the dialog
 * returns one. It then sets the window content and returns the ShowDialog task, which completes
 * once the window closes. Enter and Esc are routed through IsDefault and IsCancel on the buttons.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Bouquetier.Core;

namespace Bouquetier.App.Views;

/// Kleine, selbst gebaute Dialoge für Ja/Nein-Fragen und Hinweise.
public static class Dialogs
{
    /// <summary>
    /// The width stays fixed while SizeToContent.Height lets the height grow to fit wrapped text.
    /// CenterOwner only has an effect because every caller passes an owner to ShowDialog.
    /// </summary>
    private static Window NewDialog(string title, double width) => new()
    {
        Title = title, Width = width,
        SizeToContent = SizeToContent.Height,
        CanResize = false,
        WindowStartupLocation = WindowStartupLocation.CenterOwner
    };

    /// <summary>
    /// Buttons appear left to right in argument order, so callers pass cancel first and the
    /// accent/default button last.
    /// </summary>
    private static StackPanel Buttons(params Control[] buttons)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
        };
        panel.Children.AddRange(buttons);
        return panel;
    }

    /// true, wenn die Frage mit „Ja" bestätigt wurde.
    public static Task<bool> Confirm(Window owner, string title, string text,
                                     string confirm)
    {
        var dialog = NewDialog(title, 420);
        var confirmButton = new Button { Content = confirm, Classes = { "accent" }, IsDefault = true };
        var cancelButton = new Button { Content = Loc.T("Abbrechen"), IsCancel = true };
        // Enter reaches the confirm button through IsDefault and Esc reaches cancel through
        // IsCancel, so the keyboard yields true and false the same way clicks do.
        confirmButton.Click += (_, _) => dialog.Close(true);
        cancelButton.Click += (_, _) => dialog.Close(false);

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 16,
            Children =
            {
                new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, FontSize = 15 },
                new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                Buttons(cancelButton, confirmButton)
            }
        };
        // The returned task completes with the bool handed to Close.
        return dialog.ShowDialog<bool>(owner);
    }

    /// Ein einfacher Hinweis mit OK.
    public static Task Message(Window owner, string title, string text)
    {
        var dialog = NewDialog(title, 420);
        var okButton = new Button
        {
            Content = Loc.T("OK"), Classes = { "accent" },
            IsDefault = true, IsCancel = true    // Enter und Esc schließen
        };
        // Close is called without a value because Message only reports that the window was
        // dismissed.
        okButton.Click += (_, _) => dialog.Close();

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 16,
            Children =
            {
                new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, FontSize = 15 },
                new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                Buttons(okButton)
            }
        };
        return dialog.ShowDialog(owner);
    }

    public static Task About(Window owner, string version)
    {
        // This dialog is narrower (340) than the others because its content is centred and short.
        var dialog = NewDialog(Loc.T("Über Bouquetier"), 340);
        var okButton = new Button
        {
            Content = Loc.T("OK"), Classes = { "accent" },
            IsDefault = true, IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        okButton.Click += (_, _) => dialog.Close();

        // The image is loaded from the app's embedded assets via the avares scheme. The stream is
        // disposed when the method returns, after the Bitmap has been built from it.
        var uri = new Uri("avares://Bouquetier.App/Assets/bouquetier-256.png");
        using var asset = AssetLoader.Open(uri);
        var icon = new Bitmap(asset);

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(24), Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new Image { Source = icon, Width = 96, Height = 96,
                            HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock { Text = Loc.T("Bouquetier für Windows"), FontWeight = FontWeight.SemiBold,
                                FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock { Text = Loc.F("Version %@", version), HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock { Text = Loc.T("Editor für Enigma2-Senderlisten"),
                                Opacity = 0.7, HorizontalAlignment = HorizontalAlignment.Center,
                                Margin = new Thickness(0, 0, 0, 12) },
                okButton
            }
        };
        return dialog.ShowDialog(owner);
    }

    /// Eine Frage mit mehreren Antworten. `buttons` sind die Beschriftungen von links nach
    /// rechts; der rückgegebene Wert ist deren Index.
    public static async Task<int> Choose(Window owner, string title, string text,
                                   params string[] buttons)
    {
        var dialog = NewDialog(title, 460);
        var controls = new Control[buttons.Length];
        for (int i = 0; i < buttons.Length; i++)
        {
            // A per-iteration copy is required because the for variable i is shared across
            // iterations; capturing it directly would make every handler see buttons.Length.
            // Example with "Nein", "Später", "Ja": Esc gives 0, Enter gives 2, and clicking
            // "Später" gives 1.
            int choice = i;
            var button = new Button
            {
                Content = buttons[i],
                IsCancel = i == 0,                      // Esc → ganz links
                IsDefault = i == buttons.Length - 1,    // Enter → ganz rechts
            };
            // With a single label, index 0 is at once the cancel button, the default button and
            // the accent button.
            if (i == buttons.Length - 1) button.Classes.Add("accent");
            button.Click += (_, _) => dialog.Close(choice);
            controls[i] = button;
        }

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 16,
            Children =
            {
                new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, FontSize = 15 },
                new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                Buttons(controls)
            }
        };
        return await dialog.ShowDialog<int>(owner);
    }

    /// Die Vorlage unter einem Namen festhalten; null, wenn abgebrochen wurde.
    public static Task<string?> AskTemplateName(Window owner, string command,
                                       Bouquetier.Box.CommandTemplateStore templates)
    {
        var dialog = NewDialog(Loc.T("Befehl als Vorlage speichern"), 460);

        // Text can be null, hence the ?? "" wherever it is read.
        var name = new TextBox { PlaceholderText = Loc.T("z. B. Aufnahmen auflisten") };
        var replaceHint = new TextBlock
        {
            Text = Loc.T("Eine Vorlage mit diesem Namen wird ersetzt."),
            Opacity = 0.65, IsVisible = false,
        };
        // The hint is re-evaluated on every edit and is visible whenever templates.Contains
        // reports the current text.
        name.TextChanged += (_, _) => replaceHint.IsVisible = templates.Contains(name.Text ?? "");

        var save = new Button { Content = Loc.T("Speichern"), Classes = { "accent" }, IsDefault = true };
        var cancel = new Button { Content = Loc.T("Abbrechen"), IsCancel = true };
        // Save returns the text even when it is empty; only Cancel returns null, so callers must
        // handle an empty name themselves.
        save.Click += (_, _) => dialog.Close(name.Text ?? "");
        cancel.Click += (_, _) => dialog.Close(null);

        // A two-by-two grid, with children added in the order: name label, name box, command
        // label, command text. Their cells are assigned afterwards by index.
        var fields = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("Auto,*"),
            RowDefinitions = RowDefinitions.Parse("Auto,Auto"),
            RowSpacing = 10, ColumnSpacing = 12,
            Children =
            {
                new TextBlock { Text = Loc.T("Name"), VerticalAlignment = VerticalAlignment.Center },
                name,
                new TextBlock { Text = Loc.T("Befehl") },
                new SelectableTextBlock
                {
                    Text = command, FontFamily = new FontFamily("Menlo, Consolas, monospace"),
                    TextWrapping = TextWrapping.Wrap, MaxLines = 3,
                },
            },
        };
        // These indexes depend on the Children order above. Afterwards the box sits in column 1 of
        // row 0, and the command label and text fill row 1. Reordering the children would misplace
        // them.
        fields.Children[1].SetValue(Grid.ColumnProperty, 1);
        fields.Children[2].SetValue(Grid.RowProperty, 1);
        fields.Children[3].SetValue(Grid.RowProperty, 1);
        fields.Children[3].SetValue(Grid.ColumnProperty, 1);

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 12,
            Children =
            {
                new TextBlock { Text = Loc.T("Befehl als Vorlage speichern"),
                                FontWeight = FontWeight.SemiBold, FontSize = 15 },
                fields, replaceHint, Buttons(cancel, save)
            }
        };
        // Focusing on Opened lets the user type immediately, and Enter then triggers Save through
        // IsDefault.
        dialog.Opened += (_, _) => name.Focus();
        return dialog.ShowDialog<string?>(owner);
    }
}
