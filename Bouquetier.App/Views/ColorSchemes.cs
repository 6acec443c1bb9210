/*
 * Replaces the app's Fluent theme with a fresh one built from the chosen color scheme. Apply first
 * normalizes the key and picks an accent pair: a darker shade for the dark variant and a lighter
 * one for the light variant. It then fills the dark palette's surfaces through Surfaces and swaps
 * the new theme in where the old one sat. The light palette only ever receives an accent, never
 * surface colors.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Bouquetier.App.Views;

/// <summary>Die von der UI verwalteten einstellbaren Farben sind bewusst die "Accents" (nicht primäre
/// Rollen-) und die flächigen Hintergrund-/Rahmen-Paletten unten.</summary>
public static class ColorSchemes
{
    public static readonly string[] Keys =
        ["grau", "teal", "blau", "gruen"];

    /// <summary>
    /// Any unknown key, such as "rot" or an empty string, falls back to "grau".
    /// </summary>
    public static string Normalize(string key) => Keys.Contains(key) ? key : "grau";

    public static void Apply(string key)
    {
        // Without a FluentTheme among the application styles there is nothing to swap, so the call
        // changes nothing.
        if (Application.Current?.Styles.OfType<FluentTheme>().FirstOrDefault() is not { } theme) return;
        key = Normalize(key);
        (Color Dunkel, Color Hell)? accent = key switch
        {
            "teal" => (C("#14A89D"), C("#0F8F86")),
            "blau" => (C("#2E9BE6"), C("#1D7FC4")),
            "gruen" => (C("#2FA878"), C("#23885F")),
            _ => null,//Grau: die Theme-Standard-Akzentfarben
        };

        var newTheme = new FluentTheme();
        var darkPalette = new ColorPaletteResources();
        var lightPalette = new ColorPaletteResources();
        // For "grau" the accent is null, so both palettes keep the theme's default accent colors.
        if (accent is { } a) { darkPalette.Accent = a.Dunkel; lightPalette.Accent = a.Hell; }

        // The three colored schemes share one bluish dark surface set, while "grau" gets neutral
        // grays.
        if (key is "teal" or "blau" or "gruen")
            Surfaces(darkPalette,
                "#1A2030", //dunkle Hintergründe mit blaustichiger Akzentfarbe
                "#151A28",
                "#232A3D", //die Texteingabefelder leuchten sonst
                "#262E42", //das Menü muss sich abheben
                "#2C3550", //der Trenner sonst deckt Menü und Hintergrund
                "#3A4560",
                "#232B40",
                "#2C3550",
                "#E8ECF4");
        else
            Surfaces(darkPalette, "#202020", "#202020", "#2B2B2B", "#2E2E2E", "#3A3A3A", "#4A4A4A", "#2D2D2D", "#3A3A3A", "#ECECEC");

        newTheme.Palettes[ThemeVariant.Dark] = darkPalette;
        newTheme.Palettes[ThemeVariant.Light] = lightPalette;

        // Writing to the same index keeps the theme at its position among the other application
        // styles.
        var i = Application.Current!.Styles.IndexOf(theme);
        Application.Current!.Styles[i] = newTheme;
    }

    private static void Surfaces(ColorPaletteResources p, string region, string alt,
                                 string chromeLow, string chromeMediumLow, string chromeMedium, string chromeHigh, string listLow,
                                 string listMedium, string text)
    {
        p.RegionColor = C(region);
        // All five Alt shades receive the one alt color.
        p.AltMediumHigh = p.AltMedium = p.AltMediumLow = p.AltLow = p.AltHigh = C(alt);
        p.ChromeLow = C(chromeLow);
        p.ChromeMediumLow = C(chromeMediumLow);
        p.ChromeMedium = C(chromeMedium);
        p.ChromeHigh = C(chromeHigh);
        // The disabled chrome color reuses chromeHigh rather than taking its own parameter.
        p.ChromeDisabledHigh = C(chromeHigh);
        p.ListLow = C(listLow);
        p.ListMedium = C(listMedium);
        p.BaseHigh = C(text);
    }

    private static Color C(string hex) => Color.Parse(hex);
}
