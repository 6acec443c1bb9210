/*
 * Main window view model for editing an Enigma2 channel list. It holds one loaded ChannelList and
 * mirrors it into three bound columns: the bouquets, the entries of the selected bouquet, and the
 * filtered services. The commands change the list through Edit, which stores a snapshot taken
 * before the change, moves the history counters and then calls Rebuild to refill the columns and
 * restore the selection. Save points are kept as positions in that history, so UnsentChanges
 * counts the steps between the current state and the last save or send. Most box tasks run through
 * RunBusy, and dialogs are delegates set by the view.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Bouquetier.Box;
using Bouquetier.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bouquetier.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// The parameterless constructor uses the default profile store and the credential store chosen
    /// for the running OS. The second constructor takes both, so either can be substituted.
    /// </summary>
    public MainViewModel() : this(ProfileStore.Default, CredentialStores.ForCurrentOs()) { }
    public MainViewModel(ProfileStore profiles, ICredentialStore credentials)
    {
        _profiles = profiles;
        _credentials = credentials;
    }

    // Die geöffnete Liste (nur eine gleichzeitig), ihr Ordner und ihr Name dort.
    private ChannelList? _list;
    /// <summary>
    /// Folder that Save writes to. Loading sets it to the loaded folder and sending sets it to the
    /// box work directory. Opening a backup points it at the box copy instead of the backup folder.
    /// </summary>
    private string? _folder;
    private readonly ProfileStore _profiles;
    private readonly ICredentialStore _credentials;
    /// <summary>
    /// Active box profile, or null when no profile exists. Connection refuses every box task while
    /// it is null or has a blank host.
    /// </summary>
    private BoxProfile? _profile;

    /// <summary>
    /// Undo depth. Edit drops the oldest snapshot beyond this count, while _position keeps counting
    /// past it.
    /// </summary>
    private const int MaxUndo = 200;

    // Wo der Verlauf steht: jeder Eintrag hat die Liste VOR der Änderung am selben Index,
    // also rückgängig = den Eintrag am Ende wiederherstellen, wiederholen = den darüber.
    private readonly List<(ChannelList.Snapshot State, string Label)> _undo = [];
    /// <summary>
    /// Each redo entry holds the state after a change. Undo pushes it and Redo pops it. Any new
    /// Edit clears the whole list.
    /// </summary>
    private readonly List<(ChannelList.Snapshot State, string Label)> _redo = [];
    /// <summary>
    /// Number of changes applied since the last load. Edit and Redo add one and Undo subtracts one.
    /// It is a counter, not an index into _undo, so it can exceed MaxUndo.
    /// </summary>
    private int _position;
    /// <summary>
    /// Value of _position at the last save or send. Null means that point can no longer be reached,
    /// either because a new edit replaced the redo branch holding it or because a backup was
    /// opened. HistoryChanged then reports at least one change.
    /// </summary>
    private int? _savedAt = 0;

    // --- Links: Bouquets ---

    public ObservableCollection<BouquetRow> Bouquets { get; } = [];

    /// <summary>
    /// Switches the bouquet column and the services filter between TV and radio through
    /// OnShowRadioChanged.
    /// </summary>
    [ObservableProperty]
    public partial bool ShowRadio { get; set; }

    /// <summary>
    /// Every change refills Entries through OnSelectedBouquetChanged.
    /// </summary>
    [ObservableProperty]
    public partial BouquetRow? SelectedBouquet { get; set; }

    // --- Mitte: Einträge im Bouquet ---

    public ObservableCollection<EntryRow> Entries { get; } = [];
    /// <summary>
    /// Multi-selection written by the view. When it is empty, CurrentEntries falls back to
    /// SelectedEntry.
    /// </summary>
    public IList<EntryRow> SelectedEntries { get; set; } = [];

    [ObservableProperty]
    public partial EntryRow? SelectedEntry { get; set; }

    // --- Rechts: alle Sender der Liste ---

    public ObservableCollection<Service> Services { get; } = [];
    /// <summary>
    /// Multi-selection of the services column. When it is empty, CurrentServices falls back to
    /// SelectedService.
    /// </summary>
    public IList<Service> SelectedServices { get; set; } = [];

    [ObservableProperty]
    public partial Service? SelectedService { get; set; }

    /// <summary>
    /// Each filter property here and below calls RefreshServices from its change hook, so typing
    /// re-filters at once.
    /// </summary>
    [ObservableProperty]
    public partial string NameQuery { get; set; } = "";

    [ObservableProperty]
    public partial string ProviderQuery { get; set; } = "";

    /// <summary>
    /// The first item is the localized "all" text and works as a sentinel. LoadFolder appends the
    /// positions found in the list, and RefreshLanguage swaps the sentinel text.
    /// </summary>
    public ObservableCollection<string> Positions { get; } = [AllPositions];

    [ObservableProperty]
    public partial string SelectedPosition { get; set; } = AllPositions;

    /// <summary>
    /// Data services start hidden.
    /// </summary>
    [ObservableProperty]
    public partial bool HideData { get; set; } = true;

    [ObservableProperty]
    public partial bool HideNameless { get; set; }

    [ObservableProperty]
    public partial bool OnlyFreeToAir { get; set; }

    [ObservableProperty]
    public partial bool OnlyUnused { get; set; }

    // Die satellites.xml der geladenen Liste gibt jeder Satellitenposition ihren Namen
    // statt der nackten Kennung.
    public static string AllPositions => Loc.T("Alle Positionen");

    /// <summary>
    /// Falls back to the raw position text when satellites.xml has no name for it or could not be
    /// read.
    /// </summary>
    public string PositionLabel(string position) =>
        _satelliteNames.GetValueOrDefault(position, position);

    /// <summary>
    /// A missing satellites.xml gives an empty name map. An IOException also gives an empty map, so
    /// the list still loads; other exceptions reach the catch in LoadFolder. The resulting map is
    /// also handed to PositionLabels.Set.
    /// </summary>
    private void LoadSatelliteNames(string folder)
    {
        var file = Path.Combine(folder, "satellites.xml");
        try
        {
            _satelliteNames = File.Exists(file)
                ? Satellites.Parse(File.ReadAllText(file))
                : new();
        }
        catch (IOException)
        {
            _satelliteNames = new();
        }

        PositionLabels.Set(_satelliteNames);
    }

    /// <summary>
    /// Lookup from service key to lamedb service. RefreshServiceIndex rebuilds it after every load
    /// and every edit.
    /// </summary>
    private Dictionary<ServiceKey, Service> _byKey = new();
    private Dictionary<string, string> _satelliteNames = new();

    // Vom UI an den Dialog "Ordner öffnen" gebunden, liefert den gewählten Ordner (null bei Abbruch).
    public Func<Task<string?>>? PickFolder { get; set; }

    // Vom UI an den Bearbeiten-Dialog gebunden; liefert true bei "Übernehmen".
    public Func<SettingsViewModel, Task<bool>>? ShowSettings { get; set; }

    // Vom UI an das Box-Steuerungs-Fenster gebunden.
    public Action<BoxControlViewModel>? ShowBoxControl { get; set; }

    // Vom UI an das Terminal-Fenster gebunden.
    public Action<TerminalViewModel>? ShowTerminal { get; set; }

    // Vom UI an einen Ja/Nein-Dialog gebunden. Unbelegt (z. B. im Test) = "ja".
    public Func<string, string, string, Task<bool>>? Confirm { get; set; }

    // Vom UI an das Standardfenster "neues Bouquet … Name:" gebunden,
    // gibt den eingegebenen Namen zurück (null bei Abbruch).
    public Func<string, string, string, Task<string?>>? Prompt { get; set; }

    // Ein geändertes Bouquet läuft gerade auf der Box: Rückfrage, ob trotzdem gesendet wird
    // (auf Wunsch mit Neustart). Ohne Bindung wird ohne Rückfrage gesendet.
    public enum ActiveBouquetChoice { Cancel, SendWithRestart, SendAnyway }
    public Func<string, Task<ActiveBouquetChoice>>? AskActiveBouquet { get; set; }

    // --- Box ---

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    /// <summary>
    /// Inverse of IsBusy for bindings. OnIsBusyChanged raises its change notification.
    /// </summary>
    public bool IsIdle => !IsBusy;

    /// <summary>
    /// Shows the active profile's display name, or a hint when no profile exists.
    /// </summary>
    public string BoxText => _profile is { } profile
        ? Loc.F("Box: %@", profile.DisplayName)
        : Loc.T("Keine Box eingerichtet");

    // Beim Start: ein übergebener Ordner, sonst die zuletzt von der Box geladene Liste.
    public void Start(string? folderArgument)
    {
        // The profile must be loaded first, because the fallback below needs its box-copy folder.
        LoadActiveProfile();
        if (folderArgument != null)
        {
            LoadFolder(folderArgument);
            return;
        }
        // The box copy only counts as a list when its bouquets.tv exists. Otherwise the window
        // starts empty with its initial status.
        if (_profile is { } profile && File.Exists(Path.Combine(AppPaths.BoxCopy(profile), "bouquets.tv")))
        {
            LoadFolder(AppPaths.BoxCopy(profile));
            // LoadFolder has already written its summary into Status, and that summary is kept
            // behind the prefix.
            Status = Loc.F("Zuletzt von %@ geladene Liste geöffnet · %@", profile.DisplayName, Status);
        }
    }

    /// <summary>
    /// Picks the profile whose Id matches the stored active id, else the first profile, else null.
    /// It then points PiconCache at that profile's picon folder, or at none, re-announces BoxText
    /// and reloads the backup list.
    /// </summary>
    private void LoadActiveProfile()
    {
        var data = _profiles.Load();
        _profile = data.Profiles.FirstOrDefault(p => p.Id == data.Active) ?? data.Profiles.FirstOrDefault();
        PiconCache.Folder = _profile != null ? AppPaths.Picons(_profile) : null;
        OnPropertyChanged(nameof(BoxText));
        RefreshBackups();
    }

    /// <summary>
    /// Returns null and writes a hint into Status when there is no profile or the host is blank. A
    /// password missing from the credential store becomes an empty string.
    /// </summary>
    private BoxConnection? Connection()
    {
        if (_profile is not { } profile || string.IsNullOrWhiteSpace(profile.Host))
        {
            Status = Loc.T("Noch keine Box eingerichtet · Box → Einstellungen…");
            return null;
        }
        return new BoxConnection(profile, _credentials.Read(profile.CredentialAccount) ?? "");
    }

    // Führt eine Box-Aufgabe aus, zeigt ihren Fortschritt in der Statuszeile und protokolliert sie.
    private async Task RunBusy(string task, string start, Func<IProgress<string>, Task> work)
    {
        // Re-entry guard: while a task runs, another call returns at once without running its
        // work. Callers that read variables set inside work then find them unchanged.
        if (IsBusy) return;
        IsBusy = true;
        Status = start;
        var log = BoxLog.Shared;
        log.Start("Aufgabe", task + " – Box " + _profile?.Host.Trim());
        var watch = Stopwatch.StartNew();
        var failed = false;
        // Each progress report becomes the status text through this callback.
        var progress = new DirectProgress(s => Status = s);
        // Errors are not rethrown. A BoxException shows its own message and any other exception
        // gets a prefix, so callers learn of a failure only through state set inside work.
        try
        {
            await work(progress);
        }
        catch (BoxException ex)
        {
            Status = ex.Message;
            failed = true;
        }
        catch (Exception ex)
        {
            Status = Loc.F("Fehler: %@", ex.Message);
            failed = true;
        }
        finally
        {
            // Cleared in finally, so a failed task leaves the commands usable again.
            IsBusy = false;
        }

        // Written after IsBusy is cleared, with the elapsed seconds and the final status text.
        if (failed)
            log.Error("Aufgabe", $"{task}: abgebrochen nach {BoxLog.Seconds(watch)} – {Status}");
        else
            log.Ok("Aufgabe", $"{task}: fertig in {BoxLog.Seconds(watch)} – {Status}");
    }

    /// <summary>
    /// The profile is reloaded only when the dialog returns true, since saved settings may have
    /// changed the active box.
    /// </summary>
    [RelayCommand]
    private async Task OpenSettings()
    {
        if (ShowSettings == null) return;
        if (await ShowSettings(new SettingsViewModel(_profiles, _credentials)))
        {
            LoadActiveProfile();
            Status = Loc.F("Einstellungen gespeichert · %@", BoxText);
        }
    }

    [RelayCommand]
    private async Task DownloadFromBox()
    {
        var conn = Connection();
        if (conn == null) return;
        // Asks only when there are unsaved changes and a dialog is bound. Declining leaves the
        // open list and its history untouched.
        if (UnsentChanges > 0 && Confirm != null &&
            !await Confirm(Loc.T("Liste von der Box laden?"),
                Loc.F("%@. Beim Laden von der Box gehen diese Änderungen verloren.", ChangesText),
                Loc.T("Laden")))
            return;

        await RunBusy("Von Box laden", Loc.T("Verbinde mit der Box…"), async progress =>
        {
            var sync = new BoxSync(conn) { Progress = progress };
            await sync.Download();
            // The downloaded work directory becomes the open list, and LoadFolder resets the undo
            // history for it.
            LoadFolder(sync.WorkDir);
            Status = Loc.F("Von %@ geladen · %@", conn.Profile.DisplayName, Status);
        });
    }

    [RelayCommand]
    private async Task UploadToBox()
    {
        if (_list == null)
        {
            Status = Loc.T("Erst eine Liste laden (von der Box oder aus einem Ordner).");
            return;
        }
        var conn = Connection();
        if (conn == null) return;

        bool? restart = null;
        // The active-bouquet check is skipped when the profile already restarts after every upload
        // or no dialog is bound. In that case restart stays null.
        if (!conn.Profile.RestartAfterUpload && AskActiveBouquet != null)
        {
            string? active = null;
            await RunBusy("Aktives Bouquet prüfen", Loc.T("Prüfe, welches Bouquet auf der Box läuft…"),
                async _ =>
                {
                    // Yields the text of a changed bouquet that is currently active on the box, or
                    // null. The status line is cleared when there is none.
                    active = await new BoxSync(conn).ActiveChangedBouquet(_list);
                    Status = active == null ? "" :
                        Loc.F("Nichts gesendet: „%@“ ist auf der Box gerade aktiv.", active);
                });
            if (active != null)
            {
                // Cancel ends before anything is sent. SendWithRestart forces a restart, and any
                // other answer sends without one.
                switch (await AskActiveBouquet(active))
                {
                    case ActiveBouquetChoice.Cancel:
                        return;
                    case ActiveBouquetChoice.SendWithRestart:
                        restart = true;
                        break;
                    default:
                        restart = false;
                        break;
                }
            }
        }

        await RunBusy("An Box senden", Loc.T("Sichere die Liste auf der Box…"), async progress =>
        {
            var sync = new BoxSync(conn) { Progress = progress };
            // Passes the user's answer, or null when no question was asked.
            var result = await sync.Upload(_list, restart: restart);
            // After a successful send, the box work directory becomes the list's folder and the
            // save point, so UnsentChanges drops to 0.
            _list.Rebase(sync.WorkDir);
            _folder = sync.WorkDir;
            MarkSaved();
            RefreshBackups();
            // Picks the message in this order: restarted, then reloaded, then a failure text. The
            // failure text names a restart when restart, or the profile setting if restart is
            // null, asked for one, and otherwise names the OpenWebif reload. Example: restart
            // null, RestartAfterUpload false and Reloaded false give the reload failure.
            Status = result is { Restarted: true }
                ? Loc.F("%@ Dateien gesendet, Enigma2 wird neu gestartet – das dauert etwa 30 Sekunden.", result.Written.Count)
                : result is { Reloaded: true }
                    ? Loc.F("%@ Dateien an %@ gesendet, Senderliste auf der Box neu geladen.",
                        result.Written.Count, conn.Profile.DisplayName)
                    : (restart ?? conn.Profile.RestartAfterUpload)
                        ? Loc.F("%@ Dateien gesendet. Enigma2-Neustart fehlgeschlagen: %@", result.Written.Count, result.ReloadError!)
                        : Loc.F("%@ Dateien gesendet. Neuladen per OpenWebif fehlgeschlagen: %@", result.Written.Count, result.ReloadError!);
            // Deletion errors are appended to whichever message was chosen above.
            if (result.DeleteErrors is { Count: > 0 } deleteErrors)
                Status += Loc.F(" Nicht gelöscht: %@", string.Join("; ", deleteErrors));
        });
    }

    // --- Fernbedienung ---

    // "entry" oder "service" wählt, worauf eine Taste der Fernbedienung passt –
    // ohne Angabe zuerst der Eintrag im Bouquet, sonst die Liste rechts.
    [RelayCommand]
    private async Task Zap(string? source)
    {
        string? reference = null;
        string? name = null;
        // With source null, the selected entry wins unless it is a marker; otherwise the selected
        // service is used. "service" skips the entry check, and "entry" skips the fallback to the
        // services column.
        if (source != "service" && SelectedEntry is { IsMarker: false } entry)
        { (reference, name) = (entry.Entry.Reference, entry.Name); }
        else if (source != "entry" && SelectedService is { } service)
        { (reference, name) = (service.Reference, service.Name); }
        if (reference == null)
        {
            Status = Loc.T("Erst einen Sender markieren.");
            return;
        }
        var conn = Connection();
        if (conn == null) return;

        // Only BoxException is caught here. Zapping bypasses RunBusy, so neither the busy flag nor
        // the task log is involved.
        try
        {
            await new WebIf(conn).Zap(reference);
            Status = Loc.F("Box auf „%@“ umgeschaltet.", name);
        }
        catch (BoxException ex)
        {
            Status = Loc.F("Umschalten fehlgeschlagen: %@", ex.Message);
        }
    }

    // --- Picons ---

    [RelayCommand]
    private async Task DownloadPicons()
    {
        if (_list == null)
        {
            Status = Loc.T("Erst eine Liste laden (von der Box oder aus einem Ordner).");
            return;
        }
        var conn = Connection();
        if (conn == null) return;

        // Every service reference of the list is collected before the busy task starts.
        var references = _list.Db.Services.Select(s => s.Reference).ToList();
        await RunBusy("Picons laden", Loc.T("Verbinde mit der Box…"), async progress =>
        {
            var result = await new PiconSync(conn) { Progress = progress }.Download(references);
            PiconCache.Clear();          // neu geladene Logos müssen über die bisherigen siegen
            RefreshEntries();
            RefreshServices();
            // Services for which the box has no logo. For example, Wanted 120 and Available 100
            // add a note about 20 services.
            var without = result.Wanted - result.Available;
            Status = Loc.F("Picons aus %@: %@ neu geladen, %@ schon vorhanden",
                result.Directory, result.Downloaded, result.AlreadyCached)
                + (without > 0 ? Loc.F(", für %@ Sender gibt es auf der Box kein Logo.", without) : ".");
        });
    }

    public ObservableCollection<BackupItem> Backups { get; } = [];

    [RelayCommand]
    private async Task RestoreBackup(BackupItem? item)
    {
        if (item == null) return;
        if (UnsentChanges > 0 && Confirm != null &&
            !await Confirm(Loc.T("Sicherung öffnen?"),
                Loc.F("%@. Beim Öffnen der Sicherung gehen diese Änderungen verloren.", ChangesText),
                Loc.T("Öffnen")))
            return;
        // LoadFolder reports failures only through Status, so comparing this reference afterwards
        // is how a failed load is detected.
        var before = _list;
        LoadFolder(item.Path);
        // Laden fehlgeschlagen: der Fehler bleibt im Status, die bisherige Liste unverändert.
        if (_list == before) return;
        // Die nächste "Senden" lädt diese Sicherung zurück – also gilt sie ab hier als
        // die auf der Box liegende.
        _folder = _profile != null ? AppPaths.BoxCopy(_profile) : item.Path;
        // LoadFolder reset the history to position 0. MarkUnsaved then makes UnsentChanges 1, so
        // the backup counts as unsent until it is sent.
        MarkUnsaved();
        Status = Loc.F("Sicherung vom %@ geöffnet · zum Wiederherstellen „Senden“.", item.Label);
    }

    /// <summary>
    /// Lists the active profile's backups through BoxSync, using a connection built with an empty
    /// password. Each backup is labelled with its time as day.month.year, hours:minutes:seconds.
    /// With no profile the collection stays empty.
    /// </summary>
    private void RefreshBackups()
    {
        Backups.Clear();
        if (_profile == null) return;
        foreach (var (path, time) in new BoxSync(new BoxConnection(_profile, "")).ListBackups())
            Backups.Add(new BackupItem(path, time.ToString("dd.MM.yyyy, HH:mm:ss")));
    }

    [RelayCommand]
    private async Task OpenFolder()
    {
        // A missing picker and a cancelled dialog both end the command silently.
        if (PickFolder is not { } pick || await pick() is not { } path) return;
        LoadFolder(path);
    }

    // Lädt eine Senderliste (lamedb und Bouquets) aus einem Ordner.
    public void LoadFolder(string folder)
    {
        try
        {
            // _list changes only when ChannelList.Load succeeds. If a later step throws, the new
            // list stays open and the catch writes the error into Status.
            _list = ChannelList.Load(folder);
            _folder = folder;
            LoadSatelliteNames(folder);
            // The index must exist before RefreshBouquets, whose entry rows look up their services
            // in it.
            RefreshServiceIndex();

            Positions.Clear();
            Positions.Add(AllPositions);
            // Empty positions are left out, duplicates are merged and the rest are sorted.
            foreach (var position in _list.Db.Services.Select(s => s.Position)
                         .Where(p => p != "").Distinct().Order())
                Positions.Add(position);
            // The generated setter raises the change only when the value differs, so the explicit
            // RefreshServices below still covers the case where "all" was already selected.
            SelectedPosition = AllPositions;

            // A freshly loaded list starts with empty stacks and a save point at position 0.
            ResetHistory();
            Title = "Bouquetier – " + Path.GetFileName(folder);
            RefreshBouquets();
            RefreshServices();
            Status = Loc.F("Geladen · %@ · %@ Sender · %@ TV- und %@ Radio-Bouquets",
                _list.LameDbFileName, _list.Db.Services.Count,
                _list.TvBouquets.Count, _list.RadioBouquets.Count);
        }
        catch (Exception ex)
        {
            Status = Loc.F("Laden fehlgeschlagen: %@", ex.Message);
        }
    }

    [RelayCommand]
    private async Task SaveAs()
    {
        if (_list == null)
        {
            Status = Loc.T("Erst eine Liste laden (von der Box oder aus einem Ordner).");
            return;
        }
        if (PickSaveFolder is not { } pick || await pick() is not { } target) return;
        try
        {
            // The list is marked saved and then reloaded from the target, so the target becomes
            // the open folder. Reloading resets the history, and the status is replaced
            // afterwards.
            _list.Save(target);
            MarkSaved();
            LoadFolder(target);
            Status = Loc.F("Gespeichert in %@.", target);
        }
        catch (Exception ex)
        {
            Status = Loc.F("Speichern fehlgeschlagen: %@", ex.Message);
        }
    }

    // Schreibt in die zuletzt geladene oder gespeicherte Liste zurück; die Box kommt
    // erst mit "Box → An Box senden" dran.
    [RelayCommand]
    private void Save()
    {
        // Nothing is written before a list has been loaded or saved somewhere.
        if (_list == null || _folder == null) return;
        try
        {
            _list.Save(_folder);
            MarkSaved();
            Status = Loc.F("Gespeichert in %@", _folder);
        }
        catch (Exception ex)
        {
            Status = Loc.F("Speichern fehlgeschlagen: %@", ex.Message);
        }
    }

    // --- Box-Steuerung ---

    [RelayCommand]
    private void OpenBoxControl()
    {
        if (ShowBoxControl is not { } show || Connection() is not { } conn) return;
        // The box-control window gets the same confirmation dialog and opens the terminal through
        // this view model's command.
        show(new BoxControlViewModel(conn) { Confirm = Confirm, ShowTerminal = OpenTerminal });
    }

    [RelayCommand]
    private void OpenTerminal()
    {
        if (ShowTerminal is not { } show || Connection() is not { } conn) return;
        // SaveProfile is handed over so the terminal can store profile changes.
        show(new TerminalViewModel(conn, SaveProfile));
    }

    // Das Terminal speichert Änderungen am Profil; ersetzt wird nur ein schon bekanntes Profil.
    private void SaveProfile(BoxProfile profile)
    {
        // Reloads the store so that the other profiles are written back as stored. The profile is
        // replaced by Id, unknown ids change nothing, and the in-memory active profile is swapped
        // when the ids match.
        var data = _profiles.Load();
        var index = data.Profiles.FindIndex(p => p.Id == profile.Id);
        if (index < 0) return;
        data.Profiles[index] = profile;
        _profiles.Save(data);
        if (_profile?.Id == profile.Id) _profile = profile;
    }

    // --- Box-Picon-Pakete (Archiv oder Ordner) vorbereiten und hochladen ---
    public Func<Task<string?>>? PickPiconPackage { get; set; }
    public Func<Task<string?>>? PickPiconFolder { get; set; }

    // Vom UI an den Auswahldialog gebunden – zeigt, was hochgeladen würde.
    // true: hochladen, sonst Abbruch.
    public Func<PiconUploadViewModel, Task<bool>>? ShowPiconUpload { get; set; }

    [RelayCommand]
    private async Task UploadPiconPackage()
    {
        // Both pickers lead to UploadPicons. A missing picker or a cancelled dialog does nothing.
        if (PickPiconPackage is { } pick && await pick() is { } path)
            await UploadPicons(path);
    }

    [RelayCommand]
    private async Task UploadPiconFolder()
    {
        if (PickPiconFolder is { } pick && await pick() is { } path)
            await UploadPicons(path);
    }

    public async Task UploadPicons(string path)
    {
        // Picons are matched against the list's service references, so an empty or missing list
        // stops the upload here.
        if (_list == null || _list.Db.Services.Count == 0)
        {
            Status = Loc.T("Bitte zuerst eine Senderliste laden – hochgeladen werden die Picons passend zu den Sendern.");
            return;
        }
        var conn = Connection();
        if (conn == null) return;

        var references = _list.Db.Services.Select(s => s.Reference).ToList();
        // Set only when the opening task succeeds. It stays null when RunBusy caught an error or
        // was already busy.
        PiconUploadPlan? plan = null;
        await RunBusy("Picon-Paket öffnen", Loc.T("Öffne Picon-Paket…"), async progress =>
        {
            if (PiconPackage.IsArchive(path))
                progress.Report(Loc.F("Entpacke %@…", Path.GetFileName(path)));
            // Opening, including any unpacking under AppPaths.DataRoot, runs on a worker thread.
            var package = await Task.Run(() => PiconPackage.Open(path, AppPaths.DataRoot));
            // An empty package is discarded and reported through a BoxException, which RunBusy
            // turns into the status text.
            if (package.Files.Count == 0)
            {
                package.DiscardExtracted();
                throw new BoxException(
                    Loc.F("In „%@“ wurden keine Picons mit Service-Referenz-Namen (1_0_…png) gefunden.", package.Name));
            }
            // If preparing fails, the extracted files are discarded before the error reaches
            // RunBusy.
            try { plan = await new PiconSync(conn) { Progress = progress }.PrepareUpload(package, references); }
            catch { package.DiscardExtracted(); throw; }
            Status = Loc.F("Picon-Paket geöffnet: %@ Picons.", package.Files.Count);
        });
        if (plan == null) return;                 // nicht gefunden / Fehler
        // Every exit from here on discards the extracted package: an unbound or declined dialog,
        // an empty selection, or the end of the upload in finally.
        if (ShowPiconUpload is not { } show || !await show(new PiconUploadViewModel(plan)))
        { plan.Package.DiscardExtracted(); return; }
        if (plan.Selection.Count == 0)
        {
            plan.Package.DiscardExtracted();
            Status = Loc.T("Keine Picons zum Hochladen ausgewählt.");
            return;
        }

        await RunBusy("Picons hochladen", Loc.T("Lade Picons hoch…"), async progress =>
        {
            try
            {
                var count = await new PiconSync(conn) { Progress = progress }.Upload(plan);
                // The cache is cleared so that both columns pick up the uploaded logos.
                PiconCache.Clear();
                RefreshEntries();
                RefreshServices();
                Status = Loc.F("%@ Picons nach %@ hochgeladen. ", count, plan.Directory.Trim())
                         + Loc.T("Sie erscheinen auf der Box beim nächsten Umschalten (ggf. Enigma2 neu starten).");
            }
            finally
            {
                plan.Package.DiscardExtracted();
            }
        });
    }

    // --- Daten-Aufbereitung ---

    private void RefreshBouquets()
    {
        // Selecting the first row refills Entries through OnSelectedBouquetChanged. Without a
        // list, both columns stay empty.
        Bouquets.Clear();
        if (_list != null)
            foreach (var bouquet in _list.Bouquets(CurrentKind))
                Bouquets.Add(new BouquetRow(bouquet));

        SelectedBouquet = Bouquets.FirstOrDefault();
        OnPropertyChanged(nameof(BouquetHeader));
    }

    private void RefreshEntries()
    {
        Entries.Clear();
        // Each row gets its lamedb service by key. Markers and entries whose key is not in the
        // index get null.
        if (SelectedBouquet != null)
            foreach (var entry in SelectedBouquet.Bouquet.Entries)
                Entries.Add(new EntryRow(entry,
                    entry.ServiceKey is { } key && _byKey.TryGetValue(key, out var s) ? s : null));
        OnPropertyChanged(nameof(EntriesHeader));
    }

    // Einträge und Liste greifen über SID-TID-NID auf dieselben Senderdaten zu, ohne jeden
    // Eintrag neu zu durchsuchen.
    private void RefreshServiceIndex()
    {
        // Duplicate keys keep the first service of their group, so ToDictionary does not throw on
        // them.
        _byKey = _list is null
            ? new Dictionary<ServiceKey, Service>()
            : _list.Services.GroupBy(s => s.Key).ToDictionary(g => g.Key, g => g.First());
    }

    private void RefreshServices()
    {
        Services.Clear();
        if (_list == null) return;

        // Sender, die in irgendeinem TV- oder Radio-Bouquet stehen.
        var used = _list.TvBouquets.Concat(_list.RadioBouquets)
            .SelectMany(b => b.Entries)
            .Select(e => e.ServiceKey)
            .OfType<ServiceKey>()
            .ToHashSet();

        // The "all" sentinel is passed as null, which sets no position filter. The result is
        // sorted by name, ignoring case under the current culture.
        foreach (var service in new ServiceFilter(
                     NameQuery, ProviderQuery,
                     SelectedPosition == AllPositions ? null : SelectedPosition,
                     CurrentKind, HideData, HideNameless,
                     OnlyFreeToAir, OnlyUnused).Apply(_list.Services, used)
                     .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase))
            Services.Add(service);

        // The footer and the search summary depend on the filtered result, so they are
        // re-announced here.
        OnPropertyChanged(nameof(ServicesFooter));
        OnPropertyChanged(nameof(ActiveSearch));
    }

    /// <summary>
    /// OfType drops every null that Describe returns, and the rest are joined with " · ". The ?? ""
    /// covers a query set to null.
    /// </summary>
    public string ActiveSearch => string.Join(" · ", new[]
    {
        ServiceFilter.Describe(NameQuery ?? "", Loc.T("Name")),
        ServiceFilter.Describe(ProviderQuery ?? "", Loc.T("Anbieter")),
    }.OfType<string>());

    // Beide Suchfelder leeren.
    [RelayCommand]
    private void ClearSearch() { NameQuery = ""; ProviderQuery = ""; }

    /// <summary>
    /// The menu texts below use the label of the newest entry on each stack.
    /// </summary>
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string UndoText => _undo.Count > 0 ? Loc.F("Rückgängig: %@", _undo[^1].Label) : Loc.T("Rückgängig");
    public string RedoText => _redo.Count > 0 ? Loc.F("Wiederholen: %@", _redo[^1].Label) : Loc.T("Wiederholen");

    // Die Anzahl der Änderungen seit dem letzten Speichern.
    public bool HasChanges => UnsentChanges > 0;
    /// <summary>
    /// Example: UnsentChanges 3 shows the plural text with 3.
    /// </summary>
    public string ChangesText => UnsentChanges switch
    {
        0 => Loc.T("Keine ungespeicherten Änderungen"),
        1 => Loc.T("1 Änderung nicht gespeichert"),
        _ => Loc.F("%@ Änderungen nicht gespeichert", UnsentChanges),
    };

    /// <summary>
    /// Set only by HistoryChanged. OnUnsentChangesChanged re-announces HasChanges and ChangesText.
    /// </summary>
    [ObservableProperty]
    public partial int UnsentChanges { get; set; }

    /// <summary>
    /// Raised by Rebuild with the rows to select, so the view can apply a multi-selection that one
    /// property cannot express.
    /// </summary>
    public event Action<IReadOnlyList<EntryRow>>? EntrySelectionRequested;

    /// <summary>
    /// Rows are sorted by their position in Entries rather than by the order in which they were
    /// selected. A row missing from Entries gets index -1 and sorts first.
    /// </summary>
    private List<EntryRow> CurrentEntries() =>
        SelectedEntries.Count > 0
            ? SelectedEntries.OrderBy(e => Entries.IndexOf(e)).ToList()
            : SelectedEntry is { } e ? [e] : [];

    private List<Service> CurrentServices() =>
        SelectedServices.Count > 0
            ? SelectedServices.OrderBy(s => Services.IndexOf(s)).ToList()
            : SelectedService is { } s ? [s] : [];

    /// <summary>
    /// Both stacks empty, with the save point at position 0, so UnsentChanges becomes 0.
    /// </summary>
    private void ResetHistory()
    {
        _undo.Clear();
        _redo.Clear();
        _position = 0;
        _savedAt = 0;
        HistoryChanged();
    }

    private void MarkSaved()
    {
        // Ties the save point to the current position. Undoing past it or redoing back to it is
        // counted as distance from it.
        _savedAt = _position;
        HistoryChanged();
    }

    private void MarkUnsaved()
    {
        _savedAt = null;
        HistoryChanged();
    }

    /// <summary>
    /// Example: saved at 3, then two undos give position 1 and UnsentChanges 2. With no save point
    /// and position 0, as right after opening a backup, the count is still 1.
    /// </summary>
    private void HistoryChanged()
    {
        // Abstand zum letzten Speicherpunkt; ohne Speicherpunkt mindestens eine Änderung.
        UnsentChanges = _savedAt is { } saved ? Math.Abs(_position - saved) : Math.Max(1, _position);
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        OnPropertyChanged(nameof(UndoText));
        OnPropertyChanged(nameof(RedoText));
    }

    /// <summary>
    /// The change runs on the live list after the snapshot and returns the entries to select, or
    /// null. The target bouquet is read before the change, so a bouquet about to be deleted can be
    /// replaced by the select argument. Rebuild then switches to that bouquet's kind and reselects
    /// it by file name.
    /// </summary>
    private void Edit(string label, Func<IReadOnlyList<BouquetEntry>?> change, Bouquet? select = null)
    {
        if (_list == null) return;

        var before = _list.TakeSnapshot();        // der Stand, auf den Strg+Z zurückfällt
        var bouquet = select ?? SelectedBouquet?.Bouquet;
        var selected = change();

        _undo.Add((before, label));
        // Drops the oldest snapshot beyond MaxUndo. _position is not adjusted for it.
        if (_undo.Count > MaxUndo) _undo.RemoveAt(0);
        // A new edit discards the redo branch; what was undone before it can no longer be redone,
        // and a save point in it can no longer be reached.
        _redo.Clear();
        // Example: saved at 3, then two undos to position 1, then this edit. Since 3 > 1 the save
        // point is cleared, and position 2 gives UnsentChanges 2.
        if (_savedAt > _position) _savedAt = null;
        _position++;
        HistoryChanged();
        Rebuild(bouquet?.FileName, bouquet?.Kind, selected);
    }

    [RelayCommand]
    private void Undo()
    {
        if (_list == null || _undo.Count == 0) return;
        // The current state is pushed to redo under the same label, so Redo can return to it.
        var (state, label) = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        _redo.Add((_list.TakeSnapshot(), label));

        _list.Restore(state);
        _position--;
        HistoryChanged();
        // kind null keeps the TV/radio view as it is. The bouquet is reselected by file name, with
        // the first row as fallback.
        Rebuild(SelectedBouquet?.Bouquet.FileName, null);
        Status = Loc.F("Rückgängig: %@", label);
    }

    [RelayCommand]
    private void Redo()
    {
        if (_list == null || _redo.Count == 0) return;
        var (state, label) = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        // Mirror of Undo: the current state goes back onto the undo stack under the same label.
        _undo.Add((_list.TakeSnapshot(), label));

        _list.Restore(state);
        _position++;
        HistoryChanged();
        Rebuild(SelectedBouquet?.Bouquet.FileName, null);
        Status = Loc.F("Wiederholt: %@", label);
    }

    // Baut alle Spalten nach einer Änderung neu auf und markiert das betroffene Bouquet
    // und seine Einträge.
    private void Rebuild(string? bouquetFile, MediaKind? kind, IReadOnlyList<BouquetEntry>? selectEntries = null)
    {
        if (_list == null) return;

        // Das Bouquet, das den neuen Eintrag enthält, liegt womöglich in der anderen
        // Kategorie. Sonst verschwände es gerade da, wo ein Einfügen eben noch sichtbar war.
        if (kind is { } k && k != CurrentKind)
            ShowRadio = k == MediaKind.Radio;

        // A kind switch above already refreshed the columns through OnShowRadioChanged. They are
        // rebuilt here regardless, so they always reflect the change.
        RefreshServiceIndex();
        Bouquets.Clear();
        foreach (var bouquet in _list.Bouquets(CurrentKind))
            Bouquets.Add(new BouquetRow(bouquet));

        // The rows are new objects, so the bouquet is found again by file name. If it is gone, for
        // example after a deletion without a neighbour, the first row is chosen.
        SelectedBouquet = Bouquets.FirstOrDefault(r => r.Bouquet.FileName == bouquetFile) ?? Bouquets.FirstOrDefault();
        OnPropertyChanged(nameof(BouquetHeader));
        RefreshServices();

        if (selectEntries is { Count: > 0 })
        {
            // Matches the returned entries against the new rows with Contains. The first match
            // becomes SelectedEntry, and the view gets the whole set through the event.
            var selected = Entries.Where(r => selectEntries.Contains(r.Entry)).ToList();
            SelectedEntry = selected.FirstOrDefault();
            EntrySelectionRequested?.Invoke(selected);
        }
    }

    // Hängt geholte Sender ans gewählte Bouquet an (nicht gesendet, erst mit dem Speichern).
    [RelayCommand]
    private void AddService() => InsertServices(CurrentServices(), null);

    /// <summary>
    /// Empty when the selected service has no provider. OnSelectedServiceChanged re-announces this
    /// text and HasProvider.
    /// </summary>
    public string AddProviderText =>
        SelectedService?.Provider is { Length: > 0 } p ? Loc.F("Alle Sender von „%@“ hinzufügen", p) : "";

    public bool HasProvider => SelectedService?.Provider is { Length: > 0 };

    [RelayCommand]
    private void AddProviderServices()
    {
        if (SelectedBouquet is not { } bouquet) { Status = Loc.T("Erst ein Bouquet wählen."); return; }
        if (SelectedService?.Provider is not { Length: > 0 } provider) return;

        // Keys already in the bouquet. Markers have no key and are dropped by OfType.
        var present = bouquet.Bouquet.Entries
            .Select(e => e.ServiceKey)
            .OfType<ServiceKey>()
            .ToHashSet();

        // Only services shown in the filtered column count. For example, 10 shown for the provider
        // with 3 already present adds 7 and reports 3.
        var inProvider = Services.Where(s => s.Provider == provider).ToList();
        var services = inProvider.Where(s => !present.Contains(s.Key)).ToList();

        // With nothing to add, no Edit runs, so no undo step is created, but the status is still
        // reported.
        if (services.Count > 0) InsertServices(services, null);

        Status = Loc.F("%@ Sender von „%@“ hinzugefügt, %@ standen schon im Bouquet.",
            services.Count, provider, inProvider.Count - services.Count);
    }

    // Referenzen in ein Bouquet an einen gewünschten Index einfügen. Ohne Index kommen sie
    // hinter den zuletzt markierten Eintrag, ohne Markierung ans Ende.
    public void InsertServices(IReadOnlyList<Service> services, int? index)
    {
        if (SelectedBouquet is not { } bouquet || services.Count == 0) return;
        var entries = bouquet.Bouquet.Entries;
        // Without an index, inserts after the last selected row in list order. For example, rows
        // at 1 and 3 give 4, and no selection appends. The clamp keeps explicit indexes within
        // 0..Count.
        var at = index ?? (CurrentEntries() is [.., { } last] ? entries.IndexOf(last.Entry) + 1 : entries.Count);
        at = Math.Clamp(at, 0, entries.Count);

        Edit(
            services.Count == 1
                ? Loc.F("„%@“ hinzufügen", services[0].Name)
                : Loc.F("%@ Sender hinzufügen", services.Count),
            () =>
            {
                // One new entry per service, built from its reference. They are returned so that
                // Rebuild selects them.
                var added = services.Select(s => new BouquetEntry(s.Reference)).ToList();
                entries.InsertRange(at, added);
                return added;
            });

        Status = services.Count == 1
            ? Loc.F("„%@“ hinzugefügt.", services[0].Name)
            : Loc.F("%@ Sender hinzugefügt.", services.Count);
    }

    // Eintrag aus dem Bouquet entfernen (nicht aus der Senderliste selbst).
    [RelayCommand]
    private void RemoveEntry()
    {
        if (SelectedBouquet is not { } bouquet || CurrentEntries() is not { Count: > 0 } selected)
            return;
        var entries = bouquet.Bouquet.Entries;
        // Taken before removal. Afterwards the entry now at that index, or the last one, is
        // selected. Example: 6 entries, remove 2 and 3; 4 remain and index 2 selects the former
        // index 4. The result is null once the bouquet is empty.
        var firstIndex = entries.IndexOf(selected[0].Entry);

        Edit(
            selected.Count == 1
                ? Loc.F("„%@“ entfernen", selected[0].Name)
                : Loc.F("%@ Einträge entfernen", selected.Count),
            () =>
            {
                foreach (var row in selected)
                    entries.Remove(row.Entry);
                return entries.Count == 0 ? null : [entries[Math.Min(firstIndex, entries.Count - 1)]];
            });
    }

    // Markierte Einträge in ihrem Block um eine Zeile nach oben/unten rücken. Der Block bleibt
    // zusammen, die Markierung bleibt daran haften.
    [RelayCommand]
    private void MoveEntry(string direction)
    {
        if (SelectedBouquet is not { } bouquet || CurrentEntries() is not { Count: > 0 } selected) return;
        var entries = bouquet.Bouquet.Entries;
        // Positions of the selected rows. One row at the edge blocks the whole move.
        var indices = selected.Select(e => entries.IndexOf(e.Entry)).ToList();
        var blocked = direction == "up"
            ? indices.Min() == 0
            : indices.Max() == entries.Count - 1;
        if (blocked) return;

        // Up targets one before the topmost row, and down targets two past the bottom-most,
        // because MoveEntriesTo counts in pre-removal positions. Example: 6 entries, rows 2 and 3
        // down gives insertIndex 5, two rows lie before it, so at is 3 and the order becomes
        // 0,1,4,2,3,5.
        MoveEntriesTo(selected.Select(e => e.Entry).ToList(),
                      direction == "up" ? indices.Min() - 1 : indices.Max() + 2);
    }

    // Markierte Einträge als geordneten Block an eine Position im Bouquet ziehen.
    // Einträge vor der Zielstelle fallen beim Herausnehmen weg, daher wird der Index um sie verringert.
    public void MoveEntriesTo(IReadOnlyList<BouquetEntry> moving, int insertIndex)
    {
        if (SelectedBouquet is not { } bouquet || moving.Count == 0) return;
        var entries = bouquet.Bouquet.Entries;
        // Drops entries not in this bouquet and sorts the rest by their current position.
        var ordered = moving.Where(entries.Contains).OrderBy(e => entries.IndexOf(e)).ToList();
        if (ordered.Count == 0) return;

        var before = ordered.Count(e => entries.IndexOf(e) < insertIndex);
        // The clamp keeps the block inside the list. Example: rows 1 and 3 with insertIndex 5 give
        // before 2 and at 3, so the order becomes 0,2,4,1,3,5 and a scattered selection is
        // gathered into one block.
        var at = Math.Clamp(insertIndex - before, 0, entries.Count - ordered.Count);
        // The no-op test needs both contiguity and the same start. For example, a block at 2,3
        // with insertIndex 2 or 4 gives at 2, and nothing changes.
        var first = entries.IndexOf(ordered[0]);
        // Steht der Block schon zusammenhängend an der Zielstelle, gibt es nichts zu tun.
        if (ordered.Select(e => entries.IndexOf(e)).SequenceEqual(Enumerable.Range(first, ordered.Count))
            && first == at) return;

        Edit(
            ordered.Count == 1 ? Loc.T("Eintrag verschieben") : Loc.F("%@ Einträge verschieben", ordered.Count),
            () =>
            {
                foreach (var entry in ordered)
                    entries.Remove(entry);
                entries.InsertRange(at, ordered);
                return ordered;
            });
    }

    // Hängt Referenzen unverändert an ein anderes Bouquet an.
    public void CopyToBouquet(Bouquet target, IReadOnlyList<string> references)
    {
        if (references.Count == 0) return;
        // Compared by reference with the selected bouquet, so another bouquet with the same name
        // still counts as a target.
        if (ReferenceEquals(target, SelectedBouquet?.Bouquet))
        {
            Status = Loc.T("Die Einträge sind schon in diesem Bouquet.");
            return;
        }
        Edit(
            references.Count == 1
                ? Loc.F("1 Eintrag nach „%@“ kopieren", target.Name)
                : Loc.F("%@ Einträge nach „%@“ kopieren", references.Count, target.Name),
            () =>
            {
                // Appended at the end of the target, one new entry per reference. Edit then keeps
                // the source bouquet selected.
                target.Entries.AddRange(references.Select(r => new BouquetEntry(r)));
                return null;     // im Quellbouquet bleibt alles, wo es ist
            });
        Status = references.Count == 1
            ? Loc.F("1 Eintrag nach „%@“ kopiert.", target.Name)
            : Loc.F("%@ Einträge nach „%@“ kopiert.", references.Count, target.Name);
    }

    /// <summary>
    /// insertIndex is a gap counted before removal, and a gap after the bouquet loses one. Example:
    /// A,B,C,D,E with B moved to gap 4 gives at 3, so the order becomes A,C,D,B,E. Staying in place
    /// makes no edit, and passing the bouquet to Edit keeps it selected.
    /// </summary>
    public void MoveBouquet(Bouquet bouquet, int insertIndex)
    {
        if (_list is null) return;
        var list = _list.Bouquets(bouquet.Kind);
        var from = list.IndexOf(bouquet);
        if (from < 0) return;
        var at = Math.Clamp(insertIndex > from ? insertIndex - 1 : insertIndex, 0, list.Count - 1);
        if (at == from) return;
        Edit(Loc.F("„%@“ verschieben", bouquet.Name), () =>
        {
            list.RemoveAt(from); list.Insert(at, bouquet); return null;
        }, bouquet);
    }

    // --- Bouquets anlegen, umbenennen, löschen, Marker einfügen ---

    [RelayCommand]
    private async Task NewBouquet()
    {
        if (_list == null)
        {
            Status = Loc.T("Erst eine Liste laden (von der Box oder aus einem Ordner).");
            return;
        }
        // A cancelled prompt returns null, which the blank check below ends on.
        var name = Prompt == null
            ? Loc.T("Neues Bouquet")      // unbelegt (Tests) = Standardname
            : await Prompt(Loc.F("Neues %@-Bouquet", ShowRadio ? "Radio" : "TV"),
                Loc.T("Name des Bouquets:"), Loc.T("Neues Bouquet"));
        if (string.IsNullOrWhiteSpace(name)) return;

        Bouquet? created = null;
        // Captured before Edit, so the new bouquet gets the kind shown when the command started.
        var kind = CurrentKind;
        Edit(Loc.F("Bouquet „%@“ anlegen", name.Trim()), () =>
        {
            created = _list.AddBouquet(name.Trim(), kind);
            return null;
        });
        // Edit's Rebuild reselected the previously selected bouquet, so the new bouquet is
        // selected here by reference. If it is not found, the old selection is kept.
        SelectedBouquet = Bouquets.FirstOrDefault(r => ReferenceEquals(r.Bouquet, created))
                          ?? SelectedBouquet;
        Status = Loc.F("Bouquet „%@“ angelegt.", name.Trim());
    }

    [RelayCommand]
    private async Task RenameBouquet()
    {
        // Renaming needs a bound prompt. A blank or unchanged name ends without an undo step.
        if (SelectedBouquet is not { } row || Prompt == null) return;
        var bouquet = row.Bouquet;      // das markierte Bouquet, nicht die derzeit aktive Liste
        var name = await Prompt(Loc.T("Bouquet umbenennen"), Loc.T("Neuer Name:"), bouquet.Name);
        if (string.IsNullOrWhiteSpace(name) || name.Trim() == bouquet.Name) return;

        Edit(Loc.F("„%@“ umbenennen", bouquet.Name), () => { bouquet.Name = name.Trim(); return null; },
             bouquet);
    }

    [RelayCommand]
    private async Task DeleteBouquet()
    {
        if (_list == null || SelectedBouquet is not { } row) return;
        var bouquet = row.Bouquet;
        // Markers are not counted as services in the question.
        var entryCount = bouquet.Entries.Count(e => !e.IsMarker);

        if (Confirm != null && !await Confirm(
                Loc.F("Bouquet „%@“ löschen?", bouquet.Name),
                (entryCount == 0
                    ? Loc.T("Das Bouquet ist leer.")
                    : Loc.F("Das Bouquet enthält %@ Sender. Die Sender selbst bleiben in der Senderliste.", entryCount))
                + Loc.T(" Rückgängig mit Strg+Z."),
                Loc.T("Löschen")))
            return;

        // The neighbour is the next bouquet of the same kind, else the previous one. Rebuild
        // selects it after the deletion, or the first row when there is none.
        var index = Bouquets.IndexOf(row);
        var neighbour = _list.Bouquets(bouquet.Kind).ElementAtOrDefault(index + 1)
                        ?? _list.Bouquets(bouquet.Kind).ElementAtOrDefault(index - 1);

        Edit(Loc.F("Bouquet „%@“ löschen", bouquet.Name), () =>
        {
            _list.RemoveBouquet(bouquet);
            return null;
        }, neighbour);
        Status = Loc.F("Bouquet „%@“ gelöscht – auf der Box wird es beim nächsten Senden entfernt.", bouquet.Name);
    }

    [RelayCommand]
    private async Task AddMarker()
    {
        if (_list == null || SelectedBouquet is not { } row)
        {
            Status = Loc.T("Erst ein Bouquet wählen.");
            return;
        }
        string? text = null;
        // Without a bound prompt the text stays null, so nothing is inserted.
        if (Prompt != null)
            text = await Prompt(Loc.T("Marker einfügen"), Loc.T("Text"), "");
        if (text == null || text.Trim().Length == 0) return;
        var line = text.Trim();
        var marker = BouquetEntry.Marker(line);

        Edit(Loc.F("Marker „%@“ einfügen", line), () =>
        {
            // Appended at the end and returned, so Rebuild selects the new marker.
            row.Bouquet.Entries.Add(marker);
            return [marker];
        }, row.Bouquet);
        Status = Loc.F("Marker „%@“ eingefügt – mit Alt+↑ an die gewünschte Stelle schieben.", line);
    }

    // --- Sender in der Liste ---

    [RelayCommand]
    private async Task RenameEntry()
    {
        if (_list == null || Prompt == null || SelectedBouquet is not { } bouquetRow
            || SelectedEntry is not { } row)
        {
            Status = Loc.T("Erst einen Eintrag im Bouquet markieren.");
            return;
        }

        var entry = row.Entry;
        // Markers edit their text. Service entries are told that an empty name restores the lamedb
        // name.
        var label = entry.IsMarker ? Loc.T("Text") : Loc.T("Name (leer = Name aus der lamedb)");
        var name = await Prompt(Loc.T("Eintrag umbenennen"), label, entry.Description ?? row.Name);
        if (name == null) return;                  // abgebrochen

        var trimmed = name.Trim();
        if (entry.IsMarker && trimmed.Length == 0) return;   // ein Marker ohne Text ist sinnlos
        // Blank input turns into a null description. Example: clearing a custom name leaves null,
        // which differs from the old description, so an edit runs.
        var description = trimmed.Length == 0 ? null : trimmed;
        if (description == entry.Description) return;        // unverändert

        var old = row.Name;
        Edit(Loc.F("„%@“ umbenennen", old), () =>
        {
            entry.Description = description;
            return [entry];
        }, bouquetRow.Bouquet);
        Status = description == null
            ? Loc.F("„%@“ zeigt wieder den Namen aus der lamedb.", row.ServiceName ?? entry.Reference)
            : Loc.F("„%@“ heißt in diesem Bouquet jetzt „%@“.", old, description);
    }

    [RelayCommand]
    private async Task RenameService()
    {
        // Only the first selected service in list order is renamed.
        if (_list == null || Prompt == null || CurrentServices() is not [var service, ..])
        { Status = Loc.T("Erst einen Sender markieren."); return; }

        var name = await Prompt(Loc.T("Sender umbenennen"), Loc.T("Name"), service.Name);
        if (name == null || name.Trim().Length == 0 || name.Trim() == service.Name) return;
        var newName = name.Trim().Replace('"', '\'');      // die lamedb verträgt die Anführungszeichen nicht

        Edit(Loc.F("„%@“ umbenennen", service.Name), () =>
        {
            // The lamedb name changes for the key, and no entries are returned for selection.
            _list.RenameService(service.Key, newName);
            return null;          // keine Einträge zu markieren
        });
        Status = Loc.F("Sender in „%@“ umbenannt – auf die Box kommt das mit „Senden“.", newName);
    }

    [RelayCommand]
    private async Task DeleteServices()
    {
        if (_list == null || CurrentServices() is not { Count: > 0 } selected)
        { Status = Loc.T("Erst einen Sender markieren."); return; }
        // Keys as a set. The first service's name labels a deletion of one service.
        await DeleteServiceKeys(selected.Select(s => s.Key).ToHashSet(), selected[0].Name);
    }

    [RelayCommand]
    private async Task DeleteUnusedServices()
    {
        if (_list == null)
        {
            Status = Loc.T("Erst eine Liste laden (von der Box oder aus einem Ordner).");
            return;
        }
        // Each key here belongs to a service that stands in no bouquet, according to the list.
        var keys = _list.UnusedServiceKeys();
        if (keys.Count == 0)
        {
            Status = Loc.T("Keine ungenutzten Sender – jeder Sender steht in mindestens einem Bouquet.");
            return;
        }
        // The first service in list order whose key is in the set names a single-key deletion.
        await DeleteServiceKeys(keys, _list.Services.First(s => keys.Contains(s.Key)).Name);
    }

    // Gemeinsame Löschung für "markierter Sender" und "alle ungenutzten".
    private async Task DeleteServiceKeys(HashSet<ServiceKey> keys, string firstName)
    {
        // uses counts the bouquet entries removed along with the services, and it is mentioned
        // only when positive.
        if (_list == null) return;
        var uses = _list.BouquetUses(keys);
        var text = (uses > 0
            ? Loc.F("%@ Einträge in Bouquets werden dabei mit entfernt. ", uses)
            : "")
            + Loc.T("Die Sender werden dauerhaft aus der Senderliste (lamedb) entfernt. "
            + "Mit Rückgängig (Strg+Z) lässt sich das bis zum Senden zurücknehmen; "
            + "auf die Box kommt die Änderung erst mit „Senden“.");

        if (Confirm != null && !await Confirm(
                keys.Count == 1 ? Loc.T("Sender aus der lamedb löschen?")
                                : Loc.F("%@ Sender aus der lamedb löschen?", keys.Count),
                text, Loc.T("Löschen")))
            return;

        Edit(keys.Count == 1 ? Loc.F("„%@“ löschen", firstName) : Loc.F("%@ Sender löschen", keys.Count),
             () => { _list.DeleteServices(keys); return null; });
        // Clears the stale multi-selection, so CurrentServices cannot return deleted services
        // before the view writes a new one.
        SelectedServices = [];
        Status = Loc.F("%@ Sender gelöscht – auf die Box kommt das mit „Senden“.", keys.Count);
    }

    // --- Entfernen (Entf-Taste / Trash) ---

    [ObservableProperty]
    public partial string ActiveList { get; set; } = "entries";

    /// <summary>
    /// Tooltip for the remove button, following whichever column is active.
    /// </summary>
    public string RemoveTip => ActiveList switch
    {
        "bouquets" => Loc.T("Markiertes Bouquet löschen (Entf)"),
        "services" => Loc.T("Markierte Sender aus der lamedb löschen (Entf)"),
        _ => Loc.T("Markierte Einträge aus dem Bouquet entfernen (Entf)"),
    };

    // Je nachdem, welche Liste gerade aktiv ist.
    [RelayCommand]
    private async Task RemoveSelected()
    {
        // Any value other than "bouquets" and "services", including the default "entries", removes
        // bouquet entries.
        if (ActiveList == "bouquets") await DeleteBouquet();
        else if (ActiveList == "services") await DeleteServices();
        else RemoveEntry();
    }

    /// <summary>
    /// Both columns depend on the kind: the bouquet list directly, and the services through the
    /// filter's kind.
    /// </summary>
    partial void OnShowRadioChanged(bool value)
    {
        RefreshBouquets();
        RefreshServices();
    }

    partial void OnSelectedBouquetChanged(BouquetRow? value) => RefreshEntries();

    partial void OnSelectedServiceChanged(Service? value)
    {
        OnPropertyChanged(nameof(AddProviderText));
        OnPropertyChanged(nameof(HasProvider));
    }

    /// <summary>
    /// Each filter change re-runs the filter over the whole list.
    /// </summary>
    partial void OnNameQueryChanged(string value) => RefreshServices();
    partial void OnProviderQueryChanged(string value) => RefreshServices();
    partial void OnSelectedPositionChanged(string value) => RefreshServices();
    partial void OnHideDataChanged(bool value) => RefreshServices();
    partial void OnHideNamelessChanged(bool value) => RefreshServices();
    partial void OnOnlyFreeToAirChanged(bool value) => RefreshServices();
    partial void OnOnlyUnusedChanged(bool value) => RefreshServices();
    /// <summary>
    /// HasChanges and ChangesText are computed from UnsentChanges, so they are re-announced with
    /// it.
    /// </summary>
    partial void OnUnsentChangesChanged(int value)
    {
        OnPropertyChanged(nameof(HasChanges));
        OnPropertyChanged(nameof(ChangesText));
    }

    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(IsIdle));

    partial void OnActiveListChanged(string value) => OnPropertyChanged(nameof(RemoveTip));

    [ObservableProperty]
    public partial string Status { get; set; } = Loc.T("Keine Liste geladen · Datei → Ordner öffnen (Strg+O)");

    [ObservableProperty]
    public partial string Title { get; set; } = "Bouquetier";

    // Nach einem Sprachwechsel: Positionsliste und Spalten neu aufbauen, alle Bindungen neu lesen.
    public void RefreshLanguage(string oldAllPositions)
    {
        // The sentinel is compared by its text. A selection of the old text is carried over to the
        // new text; otherwise it would be passed to the filter as a position.
        var wasAll = SelectedPosition == oldAllPositions;
        if (Positions.Count > 0 && Positions[0] == oldAllPositions) Positions[0] = AllPositions;
        if (wasAll) SelectedPosition = AllPositions;
        RefreshBouquets();
        RefreshServices();
        // Any language code not listed is shown as German.
        var languageName = Loc.Language switch
        {
            "en" => "English",
            "fr" => "Français",
            "es" => "Español",
            _ => "Deutsch",
        };
        Status = Loc.F("Sprache: %@", languageName);
        // An empty name is the INotifyPropertyChanged convention for "all properties changed", so
        // every binding re-reads its localized text.
        OnPropertyChanged(string.Empty);
    }

    public string BouquetHeader => Loc.F("Bouquets · %@", ShowRadio ? "Radio" : "TV");

    /// <summary>
    /// Counts only non-marker rows of the current column.
    /// </summary>
    public string EntriesHeader => SelectedBouquet is not { } row
        ? Loc.T("Kein Bouquet gewählt")
        : Loc.F("%@ · %@ Sender", row.Name, Entries.Count(e => !e.IsMarker));

    /// <summary>
    /// Example: "12 of 340" compares the filtered count with all services of the current kind.
    /// </summary>
    public string ServicesFooter => _list == null
        ? ""
        : Loc.F("%@ von %@ Sendern", Services.Count, _list.Services.Count(s => s.Kind == CurrentKind));

    private MediaKind CurrentKind => ShowRadio ? MediaKind.Radio : MediaKind.Tv;

    /// <summary>
    /// Bound by the view for SaveAs. Leaving it unset or cancelling ends SaveAs without writing.
    /// </summary>
    public Func<Task<string?>>? PickSaveFolder { get; set; }
}
