/*
 * Keeps an editable, ordered list of command templates in sync with a CommandTemplateStore. Reload
 * rebuilds the rows from the store, and each delete or move writes the whole list back in its
 * current order. Each row receives Save as a callback, and the current selection decides whether
 * Delete and Move can run.
 */
using System.Collections.ObjectModel;
using Bouquetier.Box;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bouquetier.App.ViewModels;

public sealed record PresetItem(string Title, string Command);

public partial class CommandTemplatesViewModel : ObservableObject
{
    private readonly CommandTemplateStore _store;

    public ObservableCollection<TemplateRow> Items { get; } = [];

    public CommandTemplatesViewModel(CommandTemplateStore? store = null)
    {
        _store = store ?? CommandTemplateStore.Default;
        Reload();
    }

    public bool IsEmpty => Items.Count == 0;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveCommand))]
    private TemplateRow? selected;

    public void Reload()
    {
        // The selection is remembered by Id so it survives the rebuild; if that row no longer
        // exists, the selection becomes null.
        var keep = Selected?.Id;
        Items.Clear();
        foreach (var t in _store.Load()) Items.Add(new TemplateRow(t, Save));
        Selected = Items.FirstOrDefault(r => r.Id == keep);
        OnPropertyChanged(nameof(IsEmpty));
    }

    private void Save() => _store.Save(Items.Select(r => r.ToTemplate()));

    private bool HasSelection() => Selected is not null;

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Delete()
    {
        if (Selected is not { } row) return;
        var index = Items.IndexOf(row);
        Items.Remove(row);
        Save();
        // Selects the row now at the removed position, or the new last row; for example, deleting
        // index 3 of 4 selects index 2.
        Selected = Items.Count == 0 ? null : Items[Math.Min(index, Items.Count - 1)];
        OnPropertyChanged(nameof(IsEmpty));
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Move(string direction)
    {
        if (Selected is not { } row) return;
        var index = Items.IndexOf(row);
        // Any value other than "up" moves the row down; a move past either end does nothing and
        // saves nothing.
        var target = direction == "up" ? index - 1 : index + 1;
        if (target < 0 || target >= Items.Count) return;
        Items.Move(index, target);
        Selected = row;
        Save();
    }
}
