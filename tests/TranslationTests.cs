/*
 * Checks the embedded translation table, whose keys are German texts and whose values map language
 * codes to translations. One test checks placeholders, one checks coverage, and one runs a live
 * language switch. Coverage is found by scanning the sources with regular expressions for
 * Loc.T/Loc.F literals and T markup extensions in the axaml files.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Bouquetier.App.ViewModels;
using Bouquetier.App.Views;
using Bouquetier.Box;
using Bouquetier.Core;

namespace Bouquetier.Tests;

public class TranslationTests
{
    private static Dictionary<string, Dictionary<string, string>> Table()
    {
        using var stream = Loc.EmbeddedTranslations()!;
        // Keys starting with '_' are left out of the table and are not checked as texts.
        return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(stream)!
            .Where(e => !e.Key.StartsWith('_'))
            .ToDictionary(e => e.Key, e => e.Value.Deserialize<Dictionary<string, string>>()!);
    }

    [Fact]
    public void EveryTranslationKeepsThePlaceholdersOfItsGermanText()
    {
        foreach (var (german, translations) in Table())
        {
            Assert.Equal(["en", "es", "fr"], translations.Keys.Order());
            // Each translation must have as many placeholders as its German key, so Loc.F fills
            // every one of them.
            Assert.All(translations.Values, t => Assert.Equal(Loc.PlaceholderCount(german), Loc.PlaceholderCount(t)));
        }
    }

    [Fact]
    public void EveryTextTheSourcesTranslateHasAnEntry()
    {
        var root = Temp.RepoRoot();
        var literal = "\"(?:[^\"\\\\]|\\\\.)*\"";
        var texts = new List<string>(RemoteCommand.Presets.Select(p => p.Title));
        var sources = Directory.GetDirectories(root, "Bouquetier.*");
        foreach (var file in sources.SelectMany(src => Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories)))
            foreach (Match m in Regex.Matches(File.ReadAllText(file), @"Loc\.[TF]\(\s*((?:" + literal + @"\s*\+?\s*)+)"))
                texts.Add(string.Concat(Regex.Matches(m.Groups[1].Value, literal).Select(l => JsonSerializer.Deserialize<string>(l.Value))));
        foreach (var file in Directory.GetFiles(Path.Combine(root, "Bouquetier.App"), "*.axaml", SearchOption.AllDirectories))
            foreach (Match m in Regex.Matches(File.ReadAllText(file), @"\{(?:v|local):T\s+(?:'([^']*)'|([^}']*))\}"))
                texts.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value.Trim());

        var table = Table();
        // The lower bound makes sure the scans found something, so a regex that matches nothing
        // cannot pass the test.
        Assert.True(texts.Count > 300);
        Assert.Empty(texts.Distinct().Where(t => !table.ContainsKey(t)));
    }

    [AvaloniaFact]
    public void ChoosingEnglishReopensTheWindowsTranslated()
    {
        var window = App.App.StartMainWindow(Temp.Sample());
        window.Show();
        var vm = (MainViewModel)window.DataContext!;
        try
        {
            var english = window.FindControl<MenuItem>("LanguageMenu")!.Items.Cast<MenuItem>().Single(i => (string?)i.Header == "English");
            english.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

            Assert.Equal("en", Loc.Language);
            // Switching language closes this window and opens a translated one.
            Assert.False(window.IsVisible);
            Assert.Equal("Language: English", vm.Status);
            Assert.Equal("All positions", vm.SelectedPosition);
            Assert.Equal("3 of 5 services", Loc.F("%@ von %@ Sendern", 3, 5));
            Assert.Equal("Uptime and load", Loc.T(RemoteCommand.Presets[0].Title));
        }
        finally
        {
            // German is restored even on failure, because the other tests compare against German
            // texts.
            LanguageSetting.Save("de");
            Loc.Load("de");
        }
    }
}
