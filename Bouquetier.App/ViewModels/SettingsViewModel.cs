using System.Collections.ObjectModel;
using Bouquetier.Box;
using Bouquetier.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bouquetier.App.ViewModels;

/// <summary>
/// Editing the receivers. Profiles are loaded from <see cref="ProfileStore"/> when the
/// window opens, edited on a copy and only written back by <see cref="Save"/>, so
/// <em>Cancel</em> really does cancel. The password is kept in the credential store
/// (<see cref="ICredentialStore"/>), not in the profiles file.
/// </summary>
public partial class SettingsViewModel : ViewModelBase
{
    private readonly ProfileStore _store;
    private readonly ICredentialStore _credentials;

    public ObservableCollection<ProfileItem> Profiles { get; } = new();

    [ObservableProperty] private ProfileItem? selected;
    [ObservableProperty] private string error = "";

    public ObservableCollection<BoxSync.TestLine> TestResults { get; } = new();

    public SettingsViewModel(ProfileStore store, ICredentialStore credentials)
    {
        _store = store;
        _credentials = credentials;
        // HasTestResults is derived from the count, so it has to be raised on every collection
        // change.
        TestResults.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasTestResults));

        var data = store.Load();
        foreach (var p in data.Profiles)
            Profiles.Add(new ProfileItem(p, credentials.Read(p.CredentialAccount) ?? ""));
        // The list is never empty. An empty or missing store yields one blank profile.
        if (Profiles.Count == 0)
            Profiles.Add(new ProfileItem(new BoxProfile(), ""));
        // If the stored active id matches no profile, the first one is selected.
        Selected = Profiles.FirstOrDefault(p => p.Id == data.Active) ?? Profiles[0];
    }

    [RelayCommand]
    private void AddProfile()
    {
        var p = new ProfileItem(new BoxProfile(), "");
        Profiles.Add(p);
        Selected = p;
    }

    [RelayCommand]
    private void DeleteProfile()
    {
        var current = Selected;
        if (current is null || Profiles.Count <= 1) return;   // keep at least one entry

        int index = Profiles.IndexOf(current);
        Profiles.Remove(current);
        // The selection moves to the same position, clamped to the end. Deleting index 2 of 3
        // leaves 2 entries and selects index 1.
        Selected = Profiles[Math.Min(index, Profiles.Count - 1)];
    }

    public bool HasTestResults => TestResults.Count > 0;

    [ObservableProperty] private bool isTesting;
    public bool IsNotTesting => !IsTesting;

    [RelayCommand]
    private async Task TestConnection()
    {
        var p = Selected;
        // The IsTesting check stops a second click from starting a parallel test.
        if (p is null || IsTesting) return;
        TestResults.Clear();

        // The same validation as on Save: a host is required, and a port cannot be 70000.
        if (string.IsNullOrWhiteSpace(p.Host))
        {
            Error = Loc.T("Bitte die IP-Adresse oder den Hostnamen der Box eintragen.");
            return;
        }
        if (p.InvalidPort)
        {
            Error = Loc.T("Ports müssen zwischen 1 und 65535 liegen.");
            return;
        }
        Error = "";
        IsTesting = true;
        TestResults.Add(new BoxSync.TestLine(true, Loc.F("Teste %@…", p.Host.Trim())));
        try
        {
            // ConfigureAwait(true) resumes on the UI context, because TestResults is a bound
            // collection and is changed afterwards.
            var lines = await BoxSync.TestConnection(new BoxConnection(p.ToProfile(), p.Password)).ConfigureAwait(true);
            // This removes the "Teste…" placeholder line before the real results are added.
            TestResults.Clear();
            foreach (var line in lines) TestResults.Add(line);
        }
        finally
        {
            // IsTesting is reset even when the test throws, so the button becomes usable again.
            IsTesting = false;
        }
    }

    [RelayCommand]
    private void Save()
    {
        // A profile without a host can never connect; saving it silently would be useless.
        var empty = Profiles.FirstOrDefault(p => string.IsNullOrWhiteSpace(p.Host));
        if (empty is not null)
        {
            Selected = empty;
            Error = Loc.T("Bitte die IP-Adresse oder den Hostnamen der Box eintragen.");
            return;
        }
        var bad = Profiles.FirstOrDefault(p => p.InvalidPort);
        if (bad is not null)
        {
            Selected = bad;
            Error = Loc.T("Ports müssen zwischen 1 und 65535 liegen.");
            return;
        }
        try
        {
            // These are the profiles as stored on disk. Removals are found by comparing against
            // them, not against the edited list.
            var previous = _store.Load().Profiles;
            // int.Parse inside ToProfile cannot fail here, because ports were validated just
            // above.
            var profiles = Profiles.Select(p => p.ToProfile()).ToList();

            // Credentials first, and only for profiles that still exist; everything else
            // is removed from the keychain once the profiles file is saved. If saving fails, the
            // keychain is at worst too full – never a profile without its password.
            // Every remaining profile's password is written, changed or not.
            foreach (var item in Profiles)
                _credentials.Write(item.ToProfile().CredentialAccount, item.Password);

            _store.Save(new ProfileStore.Data { Profiles = profiles, Active = Selected?.Id });
            foreach (var removed in previous.Where(o => profiles.All(p => p.CredentialAccount != o.CredentialAccount)))
                _credentials.Delete(removed.CredentialAccount);
            Error = "";
            Saved?.Invoke();
        }
        catch (Exception ex)
        {
            // A failure in the keychain or the file lands here. Saved is not raised, so the window
            // stays open with the edits intact.
            Error = Loc.F("Speichern fehlgeschlagen: %@", ex.Message);
        }
    }

    public bool PasswordIsPersistent => _credentials.IsPersistent;

    /// <summary>Raised after a successful save, so the window goes away.</summary>
    public event Action? Saved;

    /// <summary>
    /// Test results belong to the previously selected profile.
    /// </summary>
    partial void OnSelectedChanged(ProfileItem? value) => TestResults.Clear();

    /// <summary>
    /// IsNotTesting is derived from IsTesting, so it has to be raised with it.
    /// </summary>
    partial void OnIsTestingChanged(bool value) => OnPropertyChanged(nameof(IsNotTesting));
}

/// <summary>One receiver profile as the dialog edits it. Ports are text, so a half-typed
/// "21/" does not jump back to the stored value while the user is still typing.</summary>
public partial class ProfileItem : ObservableObject
{
    /// <summary>
    /// The loaded profile is kept so that ToProfile's with-expression carries over any BoxProfile
    /// fields this dialog does not edit.
    /// </summary>
    private readonly BoxProfile _original;

    public Guid Id { get; }

    [ObservableProperty] private string name;
    [ObservableProperty] private string host;
    [ObservableProperty] private string user;
    [ObservableProperty] private string password;
    [ObservableProperty] private string directory;
    [ObservableProperty] private string ftpPort, httpPort, telnetPort, sshPort;
    [ObservableProperty] private bool commandViaSsh;
    [ObservableProperty] private string piconDirectory;
    [ObservableProperty] private bool restartAfterUpload;

    public string Title
    {
        get
        {
            // The title uses the name, then the host, then a placeholder when both are blank.
            var n = Name.Trim();
            if (n.Length > 0) return n;
            var h = Host.Trim();
            return h.Length > 0 ? h : Loc.T("Neue Box");
        }
    }

    public ProfileItem(BoxProfile p, string password)
    {
        _original = p;
        Id = p.Id;
        name = p.Name;
        host = p.Host;
        user = p.User;
        this.password = password;
        directory = p.Directory;
        ftpPort = p.FtpPort.ToString();
        httpPort = p.HttpPort.ToString();
        telnetPort = p.TelnetPort.ToString();
        sshPort = p.SshPort.ToString();
        commandViaSsh = p.CommandViaSsh;
        piconDirectory = p.PiconDirectory;
        restartAfterUpload = p.RestartAfterUpload;
    }

    /// <summary>
    /// The valid range is 1 to 65535. Empty or half-typed text such as "21/" fails TryParse.
    /// </summary>
    private static bool ValidPort(string s) => int.TryParse(s, out var n) && n is > 0 and < 65536;

    /// <summary>True while any port is not 1…65535 – they are plain text boxes, so
    /// "70000" would otherwise be stored and clamped silently later.</summary>
    public bool InvalidPort => !new[] { FtpPort, HttpPort, TelnetPort, SshPort }.All(ValidPort);

    /// <summary>
    /// Call this only when InvalidPort is false, because int.Parse throws on text that is not a
    /// number.
    /// </summary>
    public BoxProfile ToProfile() => _original with
    {
        Id = Id,
        Name = Name.Trim(),
        Host = Host.Trim(),
        User = string.IsNullOrWhiteSpace(User) ? "root" : User.Trim(),
        Directory = string.IsNullOrWhiteSpace(Directory) ? "/etc/enigma2/" : Directory.Trim(),
        FtpPort = int.Parse(FtpPort),
        HttpPort = int.Parse(HttpPort),
        TelnetPort = int.Parse(TelnetPort),
        SshPort = int.Parse(SshPort),
        CommandViaSsh = CommandViaSsh,
        PiconDirectory = PiconDirectory.Trim(),
        RestartAfterUpload = RestartAfterUpload,
    };

    /// <summary>
    /// Title depends on Name and Host, so changing either has to raise it.
    /// </summary>
    partial void OnNameChanged(string value) => OnPropertyChanged(nameof(Title));

    partial void OnHostChanged(string value) => OnPropertyChanged(nameof(Title));
}
