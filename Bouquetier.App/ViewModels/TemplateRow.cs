using Bouquetier.Box;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Bouquetier.App.ViewModels;

/// <summary>One command template shown in the app. Edits to its name or command
/// are reported to the owner.</summary>
public partial class TemplateRow : ObservableObject
{
    private readonly Action changed;

    public TemplateRow(CommandTemplate t, Action changed)
    {
        Id = t.Id;
        Name = t.Name;
        Command = t.Command;
        // Assigned after Name and Command, so the initial values do not notify the owner; the
        // null-conditional invoke covers those first sets.
        this.changed = changed;
    }
    public Guid Id { get; }
    [ObservableProperty] private string name;
    /// <summary>
    /// Changing Command also raises a change for IsRisky, so the risk flag updates as the user
    /// types.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRisky))]
    private string command;
    public bool IsRisky => RiskyCommand.Check(Command);
    /// <summary>
    /// The row keeps untrimmed text while editing; only the saved template is trimmed.
    /// </summary>
    public CommandTemplate ToTemplate() => new()
    { Id = Id, Name = Name.Trim(), Command = Command.Trim() };
    partial void OnNameChanged(string value) => changed?.Invoke();
    partial void OnCommandChanged(string value) => changed?.Invoke();
}
