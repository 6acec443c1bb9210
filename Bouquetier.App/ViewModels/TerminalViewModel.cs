/*
 * Drives a terminal window for one box. A TerminalController does the session work and raises
 * Changed, which goes through Post onto the UI thread. There, Refresh copies the controller's text
 * and state into observable properties, and those properties drive status text, colour, password
 * masking and which commands can run. Submitting a line may first ask Confirm for risky commands,
 * then sends it and records non-secret lines in a capped, persisted history that StepHistory
 * browses. Toggling ViaSsh replaces the connection with an updated profile and hands that profile
 * to the save callback.
 */
using Avalonia.Media;
using Avalonia.Threading;
using Bouquetier.Box;
using Bouquetier.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bouquetier.App.ViewModels;

/// <summary>Befehlszeile zur Box.</summary>
public partial class TerminalViewModel : ObservableObject
{
    /// <summary>
    /// Not readonly because OnViaSshChanged replaces it with a copy carrying the changed profile.
    /// </summary>
    private BoxConnection _connection;
    private readonly Action<BoxProfile> _saveProfile;
    private readonly TerminalHistory _historyStore;
    private readonly List<string> _history;
    /// <summary>
    /// Null means the user is not browsing the history; otherwise it is the index of the entry now
    /// shown in Input.
    /// </summary>
    private int? _historyIndex;

    /// <summary>
    /// Defaults to queuing the callback on the Avalonia UI thread; init lets a creator substitute
    /// another scheduler.
    /// </summary>
    public Action<Action> Post { get; init; } = a => Dispatcher.UIThread.Post(a);

    public TerminalViewModel(BoxConnection connection, Action<BoxProfile> saveProfile,
        CommandTemplateStore? templates = null, TerminalHistory? history = null,
        TerminalController? controller = null)
    {
        _connection = connection;
        _saveProfile = saveProfile;
        Templates = templates ?? CommandTemplateStore.Default;
        _historyStore = history ?? TerminalHistory.Default;
        _history = _historyStore.Load();
        Controller = controller ?? new TerminalController();
        // Going through the generated setter calls OnViaSshChanged, which returns early because
        // the value already matches the profile, so construction never saves.
        ViaSsh = connection.Profile.CommandViaSsh;

        // Refresh always runs through Post, so the controller may raise Changed from any thread.
        Controller.Changed += () => Post(() => Refresh());
    }

    public TerminalController Controller { get; }

    /// <summary>Fragt nach, bevor gefährliche Befehle laufen.</summary>
    public Func<string, string, string, Task<bool>>? Confirm { get; set; }

    public Func<string, string, Task>? ShowError { get; set; }

    public string BoxName => _connection.Profile.DisplayName;

    public string WindowTitle => Loc.F("Terminal – %@", BoxName);

    public CommandTemplateStore Templates { get; }

    public IReadOnlyList<string> History => _history;

    public IReadOnlyList<PresetItem> Presets { get; } =
        RemoteCommand.Presets.Select(p => new PresetItem(Loc.T(p.Title), p.Command)).ToList();

    // ------------------------------------------------------------- Daten
    [ObservableProperty] private string _output = "";
    [ObservableProperty] private string _input = "";

    [ObservableProperty]
    private bool _viaSsh;
    partial void OnViaSshChanged(bool value)
    {
        // Equal values are ignored so that re-setting the same flag causes no save.
        if (_connection.Profile.CommandViaSsh == value) return;
        var profile = _connection.Profile with { CommandViaSsh = value };
        _connection = _connection with { Profile = profile };
        _saveProfile(profile);
    }

    /// <summary>
    /// A state change re-raises every dependent display property and re-evaluates CanExecute of the
    /// four connection-bound commands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConnected), nameof(IsDisconnected), nameof(StatusText),
        nameof(StatusBrush), nameof(Placeholder), nameof(IsPasswordPrompt), nameof(PasswordChar))]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand), nameof(InterruptCommand),
        nameof(ConnectCommand), nameof(DisconnectCommand))]
    private TerminalController.Status _state = TerminalController.Status.Disconnected;

    public bool IsConnected => State == TerminalController.Status.Connected;
    public bool IsDisconnected => State == TerminalController.Status.Disconnected;

    public string StatusText => State switch
    {
        TerminalController.Status.Connected => Loc.F("Verbunden: %@", Controller.ConnectedTo),
        TerminalController.Status.Connecting => Loc.T("Verbinde…"),
        _ => _connection.Profile.Host.Trim().Length == 0
            ? Loc.T("Keine Box eingestellt")
            : Loc.F("Nicht verbunden – Box %@", _connection.Profile.Host.Trim())
    };

    public IBrush StatusBrush => State switch
    {
        TerminalController.Status.Connected => Brushes.LimeGreen,
        TerminalController.Status.Connecting => Brushes.Orange,
        _ => Brushes.Gray
    };

    /// <summary>Die Box fragt nach einem Passwort.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Placeholder), nameof(PasswordChar))]
    private bool _isPasswordPrompt;

    /// <summary>
    /// Any text typed so far is dropped whenever the prompt appears or disappears, so no half-typed
    /// command is sent as a password and no typed password lingers unmasked.
    /// </summary>
    partial void OnIsPasswordPromptChanged(bool value) => Input = "";

    /// <summary>
    /// '\0' leaves the text box unmasked.
    /// </summary>
    public char PasswordChar => IsPasswordPrompt ? '•' : '\0';

    public string Placeholder => IsPasswordPrompt
        ? Loc.T("Passwort eingeben – wird nicht angezeigt und nicht gespeichert")
        : IsConnected
            ? Loc.T("Befehl eingeben, Enter sendet, Tab ergänzt, ↑/↓ blättert im Verlauf")
            : Loc.T("Erst verbinden (Strg+K)");

    /// <summary>
    /// Output and State are set first because the prompt check reads both; a prompt only counts
    /// while connected.
    /// </summary>
    private void Refresh()
    {
        Output = Controller.Text;
        State = Controller.State;
        IsPasswordPrompt = State == TerminalController.Status.Connected &&
            PasswordPrompt.Check(Output);
    }

    // ------------------------------------------------------------- Befehle
    [RelayCommand(CanExecute = nameof(IsDisconnected))]
    private Task Connect() => Controller.Connect(_connection);

    [RelayCommand(CanExecute = nameof(IsConnectedOrConnecting))]
    private void Disconnect() => Controller.Disconnect();

    private bool IsConnectedOrConnecting() => !IsDisconnected;

    [RelayCommand]
    private void Clear() => Controller.Clear();

    [RelayCommand(CanExecute = nameof(IsConnected))]
    private void Interrupt() => Controller.Interrupt();

    [RelayCommand(CanExecute = nameof(IsConnected))]
    private async Task Submit()
    {
        // Both are captured before awaiting the dialog, so the line and its secrecy are judged as
        // they were when submitted.
        var line = Input;
        var secret = IsPasswordPrompt;
        // Only non-secret lines flagged by RiskyCommand are confirmed; without a Confirm callback
        // they are sent unasked, and a refusal returns with Input left intact.
        if (!secret && RiskyCommand.Check(line) && Confirm is { } doConfirm &&
            !await doConfirm(Loc.T("Diesen Befehl wirklich ausführen?"),
                Loc.F("„%@“ kann Dateien löschen, Enigma2 beenden oder die Box neu starten.", line),
                Loc.T("Ausführen")))
            return;

        Controller.SendLine(line);

        var trimmed = line.Trim();
        if (!secret && trimmed.Length > 0)
        {
            // Consecutive repeats are stored once: sending "ls" twice adds a single entry.
            if (_history.Count == 0 || _history[^1] != trimmed)
            {
                _history.Add(trimmed);
                // The oldest entries are dropped first: with a limit of 3 and four entries, index
                // 0 is removed.
                if (_history.Count > TerminalHistory.Limit) _history.RemoveRange(0, _history.Count - TerminalHistory.Limit);
                _historyStore.Save(_history);
            }
        }
        _historyIndex = null;
        Input = "";
    }

    /// <summary>Blättert im Verlauf (negativ = zurück).</summary>
    public void StepHistory(int delta)
    {
        if (_history.Count == 0 || IsPasswordPrompt) return;
        // With three entries and no browsing, -1 gives index 2 (newest), then 1; +1 from 2 reaches
        // 3, which clears Input and ends browsing; stepping below 0 stays on the oldest entry.
        var next = (_historyIndex ?? _history.Count) + delta;
        if (next >= _history.Count) { _historyIndex = null; Input = ""; return; }
        next = Math.Max(0, next);
        _historyIndex = next;
        Input = _history[next];
    }

    /// <summary>Ergänzt per Tab. Zeigt die der Box bekannten Auswahlen.</summary>
    public async Task<bool> Complete()
    {
        var line = Input;
        var result = await Controller.Complete(line);
        // If the user typed while the controller was completing, the stale result is discarded.
        if (Input != line || result is null) return false;
        // True means the line was extended or choices were shown; false means nothing was done.
        if (result.Line != line) { Input = result.Line; return true; }
        if (result.List.Count > 0) { Controller.ShowCompletions(result.List); return true; }
        return false;
    }

    public void UsePreset(string command) => Input = command;

    /// <summary>
    /// Computed on each read and never raised as changed, so callers must query it when needed.
    /// </summary>
    public bool CanSaveTemplate => !IsPasswordPrompt && Input.Trim().Length > 0;

    public void SaveTemplate(string name)
    {
        if (!CanSaveTemplate) return;
        Templates.Add(name, Input);
    }

    /// <summary>Öffnet ein eigenes Terminal-Fenster mit der SSH-Sitzung der Box.</summary>
    [RelayCommand]
    private async Task OpenSystemTerminal()
    {
        // Only BoxException is caught and shown, and only when ShowError is set; other exceptions
        // propagate.
        try { SystemTerminal.OpenSsh(_connection.Profile); }
        catch (BoxException e)
        {
            if (ShowError is { } showError) await showError(Loc.T("System-Terminal"), e.Message);
        }
    }
}
