/*
 * Drives MainViewModel the way the main window would, on a fresh copy of the sample folder with an
 * in-memory credential store and no box. Each test changes selections, filters or commands and
 * checks the bound collections and status texts. Prompts and the save-folder picker are replaced
 * by delegates that return queued or fixed answers.
 */
using Bouquetier.App.ViewModels;
using Bouquetier.Box;
using Bouquetier.Core;

namespace Bouquetier.Tests;

/// <summary>The main window's jobs on the view model, with a copy of the sample list and no box.</summary>
public class MainViewModelTests
{
    private readonly string _folder = Temp.Sample();
    /// <summary>
    /// The view model gets its own empty profile file and in-memory credentials.
    /// </summary>
    private readonly MainViewModel _vm = new(new ProfileStore(Path.Combine(Temp.Dir(), "profiles.json")), new MemoryCredentialStore());

    public MainViewModelTests()
    {
        // As the window does: the entries the view model selects become the list's selection.
        _vm.EntrySelectionRequested += rows => _vm.SelectedEntries = [.. rows];
        // The handler is attached before LoadFolder, so any selection requested while loading is
        // also applied.
        _vm.LoadFolder(_folder);
    }

    private string[] EntryNames => [.. _vm.Entries.Select(e => e.Name)];
    private Service Service(string name) => _vm.Services.Single(s => s.Name == name);
    private void SelectBouquet(string name) => _vm.SelectedBouquet = _vm.Bouquets.Single(b => b.Name == name);
    private void SelectEntries(params int[] rows) => _vm.SelectedEntries = [.. rows.Select(i => _vm.Entries[i])];

    [Fact]
    public void OpeningAFolderFillsTheThreePanes()
    {
        Assert.Equal(["Favoriten", "Sport"], _vm.Bouquets.Select(b => b.Name));
        Assert.Equal(["— Öffentlich —", "Das Erste HD", "Zweites"], EntryNames);
        Assert.Equal(["Alle Positionen", "13.0E", "19.2E"], _vm.Positions);
        // The footer shows the number of services shown out of all TV services, 5 of 6 here, so
        // one is filtered out by default.
        Assert.Equal("5 von 6 Sendern", _vm.ServicesFooter);
        Assert.Equal("Keine ungespeicherten Änderungen", _vm.ChangesText);
    }

    [Fact]
    public void FiltersNarrowTheServicesAndSayHow()
    {
        // Services follow NameQuery at once, and ActiveSearch is the text that
        // ServiceFilter.Describe gives for the query.
        _vm.NameQuery = "*hd";
        Assert.Equal(["Das Erste HD", "ZDF HD"], _vm.Services.Select(s => s.Name));
        Assert.Equal("Name endet auf „hd“", _vm.ActiveSearch);
        _vm.ClearSearchCommand.Execute(null);
        _vm.SelectedPosition = "13.0E";
        _vm.HideNameless = true;
        Assert.Equal(["München TV"], _vm.Services.Select(s => s.Name));
        _vm.SelectedPosition = _vm.Positions[0];
        _vm.OnlyUnused = true;
        _vm.OnlyFreeToAir = true;
        Assert.Equal(["München TV"], _vm.Services.Select(s => s.Name));
        // Switching to radio swaps the bouquets, and the active filters leave no radio service.
        _vm.ShowRadio = true;
        Assert.Equal(["Radio"], _vm.Bouquets.Select(b => b.Name));
        Assert.Empty(_vm.Services);
    }

    [Fact]
    public void EntriesAreAddedMovedCopiedAndRemovedWithUndoAndRedo()
    {
        SelectBouquet("Sport");
        _vm.SelectedServices = [Service("ZDF HD"), Service("Das Erste HD")];
        _vm.AddServiceCommand.Execute(null);
        // Added services go to the end, but not in the order they were selected: Das Erste HD
        // comes before ZDF HD.
        Assert.Equal(["Sky Sport", "Das Erste HD", "ZDF HD"], EntryNames);

        SelectEntries(2);
        _vm.MoveEntryCommand.Execute("up");
        Assert.Equal(["Sky Sport", "ZDF HD", "Das Erste HD"], EntryNames);
        // Moving entry 0 to index 3 puts it after the other two entries, so it ends up last.
        _vm.MoveEntriesTo([_vm.Entries[0].Entry], 3);
        Assert.Equal(["ZDF HD", "Das Erste HD", "Sky Sport"], EntryNames);

        _vm.CopyToBouquet(_vm.Bouquets[0].Bouquet, [_vm.Entries[2].Reference]);
        SelectEntries(0, 1);
        _vm.RemoveEntryCommand.Execute(null);
        Assert.Equal(["Sky Sport"], EntryNames);
        // There are five steps so far: add, move up, move, copy and remove.
        Assert.Equal("5 Änderungen nicht gespeichert", _vm.ChangesText);

        _vm.SelectedService = Service("ZDF HD");
        _vm.AddProviderServicesCommand.Execute(null);
        // AddProviderServices adds ZDF HD back to Sport, as the assert shows.
        Assert.Equal(["Sky Sport", "ZDF HD"], EntryNames);

        _vm.UndoCommand.Execute(null);
        _vm.UndoCommand.Execute(null);
        // Two undos take back the provider add and the removal, which restores the order after the
        // copy.
        Assert.Equal(["ZDF HD", "Das Erste HD", "Sky Sport"], EntryNames);
        Assert.Equal("Wiederholen: 2 Einträge entfernen", _vm.RedoText);
        _vm.RedoCommand.Execute(null);
        Assert.Equal(["Sky Sport"], EntryNames);
        // Redo brings the count back to five, because the undone provider add is not redone.
        Assert.Equal(5, _vm.UnsentChanges);
        SelectBouquet("Favoriten");
        // The earlier copy put Sky Sport at the end of Favoriten.
        Assert.Equal("Sky Sport", _vm.Entries[^1].Name);

        _vm.SaveCommand.Execute(null);
        _vm.UndoCommand.Execute(null);
        SelectEntries(0);
        _vm.RemoveEntryCommand.Execute(null);
        // After a save, an undo followed by a new removal still counts as a change.
        Assert.True(_vm.HasChanges);
    }

    [Fact]
    public async Task BouquetsAreCreatedRenamedMovedAndDeleted()
    {
        var answers = new Queue<string?>(["Filme", "Kino"]);
        // The queue answers the prompts in order: first the new bouquet's name, then the rename.
        _vm.Prompt = (_, _, _) => Task.FromResult(answers.Dequeue());
        await _vm.NewBouquetCommand.ExecuteAsync(null);
        Assert.Equal("Filme", _vm.SelectedBouquet!.Name);
        await _vm.RenameBouquetCommand.ExecuteAsync(null);
        _vm.MoveBouquet(_vm.SelectedBouquet!.Bouquet, 0);
        Assert.Equal(["Kino", "Favoriten", "Sport"], _vm.Bouquets.Select(b => b.Name));

        SelectBouquet("Sport");
        // ActiveList picks the pane that RemoveSelected acts on.
        _vm.ActiveList = "bouquets";
        await _vm.RemoveSelectedCommand.ExecuteAsync(null);
        Assert.Equal(["Kino", "Favoriten"], _vm.Bouquets.Select(b => b.Name));
        _vm.SaveCommand.Execute(null);

        Assert.False(File.Exists(Path.Combine(_folder, "userbouquet.sport.tv")));
        // The save writes the new order into the loaded folder and drops Sport's file.
        Assert.Equal(["Kino", "Favoriten"], ChannelList.Load(_folder).TvBouquets.Select(b => b.Name));
        Assert.Equal(0, _vm.UnsentChanges);
    }

    [Fact]
    public async Task MarkersAndEntryNamesAreSetInTheBouquet()
    {
        // The answers are the marker text, a new entry name, and then an empty name that sets the
        // entry back to its service name.
        var answers = new Queue<string?>(["Sport", "Erstes", ""]);
        _vm.Prompt = (_, _, _) => Task.FromResult(answers.Dequeue());
        await _vm.AddMarkerCommand.ExecuteAsync(null);
        Assert.Equal("— Sport —", EntryNames[^1]);

        _vm.SelectedEntry = _vm.Entries[1];
        await _vm.RenameEntryCommand.ExecuteAsync(null);
        Assert.Equal("Erstes", EntryNames[1]);
        _vm.SelectedEntry = _vm.Entries[2];
        await _vm.RenameEntryCommand.ExecuteAsync(null);
        Assert.Equal("ZDF HD", EntryNames[2]);
    }

    [Fact]
    public async Task ServicesAreRenamedAndDeletedInTheLamedbAndSavedAs()
    {
        // Double quotes typed in a service name are stored as single quotes, and the bouquet entry
        // shows the new name.
        _vm.Prompt = (_, _, _) => Task.FromResult<string?>("Erstes \"HD\"");
        _vm.SelectedService = Service("Das Erste HD");
        await _vm.RenameServiceCommand.ExecuteAsync(null);
        Assert.Equal("Erstes 'HD'", EntryNames[1]);

        _vm.SelectedServices = [Service("ZDF HD")];
        _vm.ActiveList = "services";
        await _vm.RemoveSelectedCommand.ExecuteAsync(null);
        Assert.DoesNotContain("ZDF HD", _vm.Services.Select(s => s.Name));
        Assert.Equal(["— Öffentlich —", "Erstes 'HD'"], EntryNames);
        // Deleting the three unused services sets a status saying they reach the box only through
        // sending.
        await _vm.DeleteUnusedServicesCommand.ExecuteAsync(null);
        Assert.Equal("3 Sender gelöscht – auf die Box kommt das mit „Senden“.", _vm.Status);

        var target = Temp.Dir();
        // PickSaveFolder returns the target directly. Save As writes lamedb and satellites.xml
        // there, and the title switches to the new folder.
        _vm.PickSaveFolder = () => Task.FromResult<string?>(target);
        await _vm.SaveAsCommand.ExecuteAsync(null);
        var saved = ChannelList.Load(target);
        // Seven services, less ZDF HD and the three unused ones, leave these three names.
        Assert.Equal(["Bayern 3", "Erstes 'HD'", "Sky Sport"], saved.Db.Services.Select(s => s.Name).Order());
        Assert.Contains("Erstes 'HD'", File.ReadAllText(Path.Combine(target, "lamedb")));
        Assert.True(File.Exists(Path.Combine(target, "satellites.xml")));
        Assert.Equal("Bouquetier – " + Path.GetFileName(target), _vm.Title);
    }
}
