/*
 * Tests for the settings, command template, log and view parts of the program. Each test drives a
 * view model or a headless window and then checks what was saved to its store or file. The two
 * window tests need the Avalonia UI thread and use AvaloniaFact.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Themes.Fluent;
using Bouquetier.App.ViewModels;
using Bouquetier.App.Views;
using Bouquetier.Box;

namespace Bouquetier.Tests;

/// <summary>The jobs of the settings, templates, log and view parts.</summary>
public class WindowJobTests
{
    [Fact]
    public void SettingsKeepSeveralProfilesAndPutPasswordsIntoTheCredentialStore()
    {
        var store = new ProfileStore(Path.Combine(Temp.Dir(), "profiles.json"));
        var credentials = new MemoryCredentialStore();
        var vm = new SettingsViewModel(store, credentials);
        vm.Selected!.Host = "box1";
        vm.Selected.Password = "geheim";
        vm.AddProfileCommand.Execute(null);
        vm.Selected.Host = "box2";
        vm.Selected.FtpPort = "70000";
        vm.SaveCommand.Execute(null);
        // A port outside 1 to 65535 blocks saving and shows the error instead.
        Assert.Equal("Ports müssen zwischen 1 und 65535 liegen.", vm.Error);

        vm.Selected.FtpPort = "2121";
        vm.AddProfileCommand.Execute(null);
        // Deletes the profile just added, so box1 and box2 remain and box2 stays selected.
        vm.DeleteProfileCommand.Execute(null);
        var saved = false;
        vm.Saved += () => saved = true;
        vm.SaveCommand.Execute(null);

        Assert.True(saved);
        var data = store.Load();
        Assert.Equal(["box1", "box2"], data.Profiles.Select(p => p.Host));
        // The profile selected when saving becomes the active one.
        Assert.Equal(data.Profiles[1].Id, data.Active);
        // The password is kept in the credential store under the "root@box1" account and not in
        // the profile file.
        Assert.Equal("geheim", credentials.Read("root@box1"));
        Assert.Equal(["box1", "box2"], new SettingsViewModel(store, credentials).Profiles.Select(p => p.Title));
    }

    [Fact]
    public void TemplatesAreEditedReorderedAndDeleted()
    {
        var store = new CommandTemplateStore(Path.Combine(Temp.Dir(), "t.json"));
        store.Add("Eins", "uptime");
        store.Add("Zwei", "rm -f /tmp/x");
        var vm = new CommandTemplatesViewModel(store);
        // The "rm -f" command is flagged as risky.
        Assert.True(vm.Items[1].IsRisky);

        vm.Items[0].Command = "df -h";
        vm.Selected = vm.Items[1];
        vm.MoveCommand.Execute("up");
        // Edits and moves are written to the store at once, without a separate save.
        Assert.Equal([("Zwei", "rm -f /tmp/x"), ("Eins", "df -h")], store.Load().Select(t => (t.Name, t.Command)));
        vm.DeleteCommand.Execute(null);
        Assert.Equal("Eins", Assert.Single(store.Load()).Name);
        // After deleting, the remaining template becomes the selection.
        Assert.Equal("Eins", vm.Selected!.Name);
    }

    [AvaloniaFact]
    public void TheLogWindowShowsOnlyErrorsOnRequestAndClears()
    {
        BoxLog.Shared.Clear();
        BoxLog.Shared.Info("FTP", "alles gut");
        BoxLog.Shared.Error("HTTP", "kaputt");
        var window = new BoxLogWindow();
        window.Show();
        var text = window.FindControl<SelectableTextBlock>("LogText")!;
        Assert.Contains("alles gut", text.Text);

        window.FindControl<CheckBox>("OnlyErrorsBox")!.IsChecked = true;
        // The text is filtered again as soon as the box is ticked, without reopening the window.
        Assert.DoesNotContain("alles gut", text.Text);
        Assert.Contains("kaputt", text.Text);
        BoxLog.Shared.Clear();
        window.FindControl<CheckBox>("OnlyErrorsBox")!.IsChecked = false;
        // With the log cleared, the placeholder text is shown.
        Assert.Equal("Noch keine Einträge.", text.Text);
        window.Close();
    }

    [AvaloniaFact]
    public void ViewSettingsChangeTheWindowAndAreRemembered()
    {
        // Both files are sent to temporary paths, so this test does not change the view settings
        // of other runs.
        PaneLayout.File = Path.Combine(Temp.Dir(), "ansicht.json");
        ListFont.File = Path.Combine(Temp.Dir(), "darstellung.json");
        var window = App.App.StartMainWindow(null);
        window.Show();
        void Click(string name) => window.FindControl<MenuItem>(name)!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

        Click("BouquetsRightItem");
        window.UpdateLayout();
        var width = PaneLayout.Load().BouquetWidth;
        Click("BouquetsRightItem");
        // Moving the pane to the right and back keeps its saved width.
        Assert.Equal(width, PaneLayout.Load().BouquetWidth);
        Assert.Equal(4, Grid.GetColumn(window.FindControl<Control>("BouquetPane")!));
        Click("ThemeDarkItem");
        Assert.Equal(Avalonia.Styling.ThemeVariant.Dark, Avalonia.Application.Current!.RequestedThemeVariant);
        var theme = Avalonia.Application.Current.Styles.OfType<FluentTheme>().Single();
        window.FindControl<MenuItem>("SchemeMenu")!.Items.Cast<MenuItem>().Last().RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // Choosing a colour scheme replaces the FluentTheme instance instead of changing it.
        Assert.NotSame(theme, Avalonia.Application.Current.Styles.OfType<FluentTheme>().Single());
        // The widths depend on layout, so they are set to fixed values before the compare.
        Assert.Equal(new PaneLayout(BouquetsRight: true, Theme: "dunkel", Scheme: "gruen"), PaneLayout.Load() with { BouquetWidth = 240, EntriesWidth = 1, ServicesWidth = 1.3 });

        ListFont.Bigger.Execute(null);
        // One step from the default size gives 15.
        Assert.Equal(15.0, Avalonia.Application.Current.Resources["ListFontSize"]);
        Assert.Equal(15.0, ListFont.Load());
        for (var i = 0; i < 20; i++) ListFont.Bigger.Execute(null);
        // Twenty more steps stop at ListFont.Max.
        Assert.Equal(ListFont.Max, ListFont.Size);
        ListFont.Reset.Execute(null);
        // Reset deletes the font file instead of saving the default size.
        Assert.False(File.Exists(ListFont.File));

        Click("ThemeAutoItem");
        Click("BouquetsLeftItem");
        var placements = WindowMemory.Store;
        // The window placement saved on close goes to a temporary store, and the old store is put
        // back afterwards.
        WindowMemory.Store = new WindowPlacementStore(Temp.Dir());
        window.Close();
        WindowMemory.Store = placements;
        Assert.False(window.IsVisible);
    }
}
