/*
 * Headless UI tests that build real windows. The first saves an active box profile and writes a
 * picon file for the first favourite. It then starts the main window on the sample folder and
 * reads bouquets, entries, picons and services back from the named list controls. The second opens
 * every secondary window on its view model, checks the titles taken from the profile name, and
 * closes them all.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Bouquetier.App;
using Bouquetier.App.ViewModels;
using Bouquetier.App.Views;
using Bouquetier.Box;
using Bouquetier.Core;

namespace Bouquetier.Tests;

public class WindowTests
{
    /// <summary>
    /// This is the service reference of the sample's first favourite, and Picon.FileNames turns it
    /// into the picon file name that is written below.
    /// </summary>
    private const string Erste = "1:0:19:2B66:437:1:C00000:0:0:0:";
    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    [AvaloniaFact]
    public void TheMainWindowStartedWithAFolderListsBouquetsEntriesWithPiconsAndServices()
    {
        var profile = new BoxProfile { Host = "picon-box" };
        // The profile is saved as the active one, and its picon folder gets the Png bytes under
        // the first service's picon name.
        ProfileStore.Default.Save(new ProfileStore.Data { Profiles = [profile], Active = profile.Id });
        Directory.CreateDirectory(AppPaths.Picons(profile));
        File.WriteAllBytes(Path.Combine(AppPaths.Picons(profile), Picon.FileNames(Erste)[0]), Png);
        try
        {
            var window = App.App.StartMainWindow(Temp.Sample());
            window.Show();

            var bouquets = window.FindControl<ListBox>("BouquetList")!;
            Assert.Equal(["Favoriten", "Sport"], bouquets.Items.Cast<BouquetRow>().Select(r => r.Name));
            var entries = window.FindControl<ListBox>("EntryList")!;
            Assert.Equal(["— Öffentlich —", "Das Erste HD", "Zweites"], entries.Items.Cast<EntryRow>().Select(r => r.Name));
            var picons = entries.GetRealizedContainers().Select(c => c.GetVisualDescendants().OfType<Image>().Single().Source).ToList();
            // Only the entry "Das Erste HD" has a picon file, so the marker and "Zweites" realize
            // an Image with no source.
            Assert.Equal([false, true, false], picons.Select(p => p is not null));
            Assert.Equal(5, window.FindControl<ListBox>("ServiceList")!.ItemCount);
            Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Astra 1KR/1L/1M/1N (19.2E)");
            window.Close();
        }
        finally
        {
            // Cleanup removes the saved profiles file and resets PiconCache.Folder, which is set
            // through the type name, so later tests start without this profile's picon folder.
            File.Delete(Path.Combine(AppPaths.DataRoot, "profiles.json"));
            PiconCache.Folder = null;
        }
    }

    [AvaloniaFact]
    public async Task EveryOtherWindowOpensWithItsViewModel()
    {
        var main = App.App.StartMainWindow(null);
        main.Show();
        // The windows take their titles from the profile name "Testbox", as the asserts below
        // show.
        var connection = new BoxConnection(new BoxProfile { Name = "Testbox", Host = "127.0.0.1", HttpPort = 1 }, "");
        var package = PiconPackage.Open(Temp.Dir(), Temp.Dir());
        Window[] windows =
        [
            new SettingsWindow(new SettingsViewModel(new ProfileStore(Path.Combine(Temp.Dir(), "p.json")), new MemoryCredentialStore())),
            new BoxControlWindow(new BoxControlViewModel(connection)),
            new TerminalWindow(new TerminalViewModel(connection, _ => { }, new CommandTemplateStore(Path.Combine(Temp.Dir(), "t.json")))),
            new PiconUploadWindow(new PiconUploadViewModel(PiconUploadPlan.Make(package, "/picon/", [], []))),
        ];
        foreach (var window in windows) window.Show(main);
        Assert.Equal("Box-Steuerung – Testbox", windows[1].Title);
        Assert.Equal("Terminal – Testbox", windows[2].Title);
        // The command-template and log windows are opened through ShowSingle and closed through
        // CloseIfOpen, and IsOpen reports on both.
        CommandTemplatesWindow.ShowSingle(main);
        BoxLogWindow.ShowSingle(main);
        Assert.True(CommandTemplatesWindow.IsOpen && BoxLogWindow.IsOpen);
        // The About dialog's task is discarded, so the test checks only that opening it does not
        // throw.
        _ = Dialogs.About(main, MainWindow.AppVersion);
        CommandTemplatesWindow.CloseIfOpen();
        BoxLogWindow.CloseIfOpen();
        foreach (var window in windows) window.Close();
        main.Close();
        await Task.CompletedTask;
    }
}
