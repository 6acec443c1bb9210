using Bouquetier.App.ViewModels;
using Bouquetier.Box;
using Bouquetier.Core;

namespace Bouquetier.Tests;

/// <summary>Box jobs against the stand-in box (stubs/box/start), each from its pristine tree.</summary>
public class StandInTests
{
    /// <summary>
    /// Service reference used both to zap the box and to look up picons; the box reports the name
    /// "Das Erste HD" for it.
    /// </summary>
    private const string Erste = "1:0:19:2B66:437:1:C00000:0:0:0:";

    /// <summary>
    /// xUnit creates a new instance for every test, so this puts the box tree back, empties the web
    /// log and removes local copies before each test runs.
    /// </summary>
    public StandInTests() => StandIn.Reset();

    [Fact]
    public async Task TestConnectionReportsFtpListAndWebInterface()
    {
        var lines = await BoxSync.TestConnection(StandIn.Connection());
        // The message text is passed to the assertion, so a failing line shows its own text.
        Assert.All(lines, l => Assert.True(l.Ok, l.Text));
        Assert.Contains(lines, l => l.Text.Contains("lamedb5 und 3 Bouquet-Dateien"));
        Assert.Contains(lines, l => l.Text.Contains("Stand-in box"));

        // The same connection with a wrong password must fail on every line, not just on the first
        // one.
        var refused = await BoxSync.TestConnection(StandIn.Connection() with { Password = "falsch" });
        Assert.All(refused, l => Assert.False(l.Ok));
        Assert.Contains(refused, l => l.Text.Contains("Anmeldung abgelehnt"));
    }

    [Fact]
    public async Task DownloadFillsTheBoxCopy()
    {
        var sync = new BoxSync(StandIn.Connection());
        var list = await sync.Download();

        Assert.Equal(["Favoriten", "Sport"], list.TvBouquets.Select(b => b.Name));
        // The downloaded lamedb must match the box's file byte for byte.
        Assert.Equal(StandIn.OnBox("etc/enigma2/lamedb"), File.ReadAllText(Path.Combine(sync.WorkDir, "lamedb")));
        Assert.True(File.Exists(Path.Combine(sync.WorkDir, "satellites.xml")));
    }

    [Fact]
    public async Task UploadBacksUpSendsDeletesAndReloads()
    {
        var sync = new BoxSync(StandIn.Connection());
        var list = await sync.Download();
        // Removes the second TV bouquet ("Sport") so that the upload has a file to delete on the
        // box.
        list.RemoveBouquet(list.TvBouquets[1]);
        list.RenameService(new ServiceKey(0x2b7a, 0x437, 1, 0xc00000), "ZDF Neu");

        var result = await sync.Upload(list);

        Assert.True(result.Reloaded, result.ReloadError);
        // The backup is taken before sending, so it still holds the bouquet file that the upload
        // deletes.
        Assert.True(File.Exists(Path.Combine(result.BackupPath!, "userbouquet.sport.tv")));
        Assert.Equal(result.BackupPath, Assert.Single(sync.ListBackups()).Path);
        Assert.False(File.Exists(Path.Combine(StandIn.Root, "etc/enigma2/userbouquet.sport.tv")));
        Assert.DoesNotContain("sport", StandIn.OnBox("etc/enigma2/bouquets.tv"));
        Assert.Contains("ZDF Neu", StandIn.OnBox("etc/enigma2/lamedb5"));
        Assert.Contains("servicelistreload mode=0", StandIn.WebLog);
        // The upload empties the list's record of deleted files, so a second upload will not try
        // to delete them again.
        Assert.Empty(list.DeletedFiles);

        // A second upload with RestartAfterUpload set is checked through the restart entry it adds
        // to the web log.
        var restart = await new BoxSync(StandIn.Connection() with { Profile = StandIn.Profile with { RestartAfterUpload = true } }).Upload(list);
        Assert.True(restart.Restarted);
        Assert.Contains("powerstate newstate=3", StandIn.WebLog);
    }

    [Fact]
    public async Task ZapSwitchesTheBoxAndTheChangedRunningBouquetIsNamed()
    {
        var sync = new BoxSync(StandIn.Connection());
        var list = await sync.Download();
        // Right after a download nothing has changed, so no running bouquet can count as changed.
        Assert.Null(await sync.ActiveChangedBouquet(list));

        await new WebIf(StandIn.Connection()).Zap(Erste);
        Assert.Equal(Erste, await new WebIf(StandIn.Connection()).CurrentServiceReference());
        // Emptying the second bouquet does not matter here, because the entry the box now runs on
        // sits in the first bouquet.
        list.TvBouquets[1].Entries.Clear();
        Assert.Null(await sync.ActiveChangedBouquet(list));
        list.TvBouquets[0].Entries.RemoveAt(0);
        // Removing the first entry of "Favoriten" touches the bouquet holding the running service,
        // so its name is returned.
        Assert.Equal("Favoriten", await sync.ActiveChangedBouquet(list));
    }

    [Fact]
    public async Task PiconsComeFromTheBoxAndAPackageGoesToIt()
    {
        var connection = StandIn.Connection();
        var sync = new PiconSync(connection);
        var result = await sync.Download([Erste, "1:0:19:2B98:437:1:C00000:0:0:0:"]);
        // Of the two references asked for, only one has a picon on the box, so the result is 2
        // wanted, 1 available and 1 downloaded.
        Assert.Equal(("/usr/share/enigma2/picon/", 2, 1, 1), (result.Directory, result.Wanted, result.Available, result.Downloaded));
        Assert.NotNull(PiconSync.LocalFile(sync.CacheDir, Erste));

        var folder = Temp.Dir("pack");
        // The picon file name is the reference with colons replaced by underscores and the
        // trailing colon dropped.
        File.WriteAllText(Path.Combine(folder, "1_0_19_2B98_437_1_C00000_0_0_0.png"), "3sat");
        var plan = await sync.PrepareUpload(PiconPackage.Open(folder, Temp.Dir()), ["1:0:19:2B98:437:1:C00000:0:0:0:"]);
        Assert.Equal(1, await sync.Upload(plan));
        Assert.Equal("3sat", StandIn.OnBox("usr/share/enigma2/picon/1_0_19_2B98_437_1_C00000_0_0_0.png"));
        // An uploaded picon is also put into the local cache, so it can be found without
        // downloading it again.
        Assert.NotNull(PiconSync.LocalFile(sync.CacheDir, "1:0:19:2B98:437:1:C00000:0:0:0:"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task RemoteCommandRunsOverTelnetAndSsh(bool ssh)
    {
        // The command runs in a shell on the box, so the pipe works, and the lines come back
        // joined with "\n".
        var output = await RemoteCommand.Run(StandIn.Connection(ssh), "ls etc/enigma2 | grep radio");
        Assert.Equal("bouquets.radio\nuserbouquet.radio.radio", output);

        var refused = StandIn.Connection(ssh) with { Password = "falsch" };
        var error = await Assert.ThrowsAsync<BoxException>(() => RemoteCommand.Run(refused, "true"));
        Assert.Contains("Anmeldung fehlgeschlagen", error.Message);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task TheTerminalConnectsSendsCompletesAndDisconnects(bool ssh)
    {
        var terminal = new TerminalController();
        await terminal.Connect(StandIn.Connection(ssh));
        Assert.Equal(TerminalController.Status.Connected, terminal.State);
        // Input is only sent once the shell prompt has appeared.
        await Until(() => TabCompletion.EndsWithPrompt(terminal.Text));

        // The arithmetic shows that a shell evaluated the line, not that the text was echoed back;
        // "cd etc" sets the folder that the completions below work in.
        terminal.SendLine("cd etc; echo fertig-$((40+2))");
        await Until(() => terminal.Text.Contains("fertig-42") && TabCompletion.EndsWithPrompt(terminal.Text));
        var completed = await terminal.Complete("ls enig");
        // A single directory match completes to the full name followed by a slash.
        Assert.Equal("ls enigma2/", completed!.Line);
        var listed = await terminal.Complete("ls i");
        // A single file match completes with a trailing space.
        Assert.Equal("ls image-version ", listed!.Line);

        terminal.Disconnect();
        Assert.Equal(TerminalController.Status.Disconnected, terminal.State);
        Assert.Contains("\n――― Verbindung beendet.\n", terminal.Text);
    }

    [Fact]
    public async Task TheProgramDownloadsZapsSendsRestoresAndLoadsPicons()
    {
        var (store, credentials) = ProgramSettings();
        var settings = new SettingsViewModel(store, credentials);
        await settings.TestConnectionCommand.ExecuteAsync(null);
        // All three lines of the connection test must be successful for the stored profile and
        // password.
        Assert.Equal(3, settings.TestResults.Count(l => l.Ok));
        var vm = new MainViewModel(store, credentials);
        vm.Start(null);

        await vm.DownloadFromBoxCommand.ExecuteAsync(null);
        Assert.StartsWith("Von Stand-in geladen", vm.Status);
        // A new view model on the same store opens the list downloaded last, as its status line
        // shows.
        var restarted = new MainViewModel(store, credentials);
        restarted.Start(null);
        Assert.StartsWith("Zuletzt von Stand-in geladene Liste geöffnet", restarted.Status);
        // The second entry of the list is the one the box is zapped to.
        vm.SelectedEntry = vm.Entries[1];
        await vm.ZapCommand.ExecuteAsync("entry");
        Assert.Equal("Box auf „Das Erste HD“ umgeschaltet.", vm.Status);

        vm.SelectedEntry = vm.Entries[0];
        // Removing the first entry changes the running bouquet, so the upload asks through
        // AskActiveBouquet; the handler answers SendAnyway.
        vm.RemoveEntryCommand.Execute(null);
        string? asked = null;
        vm.AskActiveBouquet = name => { asked = name; return Task.FromResult(MainViewModel.ActiveBouquetChoice.SendAnyway); };
        await vm.UploadToBoxCommand.ExecuteAsync(null);
        Assert.Equal("Favoriten", asked);
        Assert.Equal("5 Dateien an Stand-in gesendet, Senderliste auf der Box neu geladen.", vm.Status);
        Assert.DoesNotContain("Öffentlich", StandIn.OnBox("etc/enigma2/userbouquet.favourites.tv"));

        // Restoring the only backup brings back the removed entry and counts as one unsent change,
        // which the next upload clears.
        await vm.RestoreBackupCommand.ExecuteAsync(Assert.Single(vm.Backups));
        Assert.Equal("— Öffentlich-Rechtliche —", vm.Entries[0].Name);
        Assert.Equal(1, vm.UnsentChanges);
        // The handler is removed before the second upload.
        vm.AskActiveBouquet = null;
        await vm.UploadToBoxCommand.ExecuteAsync(null);
        Assert.Contains("Öffentlich", StandIn.OnBox("etc/enigma2/userbouquet.favourites.tv"));
        Assert.Equal(0, vm.UnsentChanges);

        await vm.DownloadPiconsCommand.ExecuteAsync(null);
        // Picons are fetched for the whole list: 3 are loaded new, 0 were already there, and 2
        // services have no logo on the box.
        Assert.Equal("Picons aus /usr/share/enigma2/picon/: 3 neu geladen, 0 schon vorhanden, für 2 Sender gibt es auf der Box kein Logo.", vm.Status);
    }

    [Fact]
    public async Task BoxControlShowsTheRunningServiceAndSendsPowerActions()
    {
        await new WebIf(StandIn.Connection()).Zap(Erste);
        var vm = new BoxControlViewModel(StandIn.Connection());
        await vm.RefreshStatus();
        // Signal values for the running service as the box reports them after the zap.
        Assert.Equal(("Das Erste HD", 78.0, "12.40 dB", "91 %", "0"), (vm.ServiceName, vm.SnrPercent, vm.SnrDb, vm.AgcText, vm.BerText));

        await vm.ToggleStandbyCommand.ExecuteAsync(null);
        await vm.RefreshStatus();
        // In standby there is no running service, so both fields show a dash.
        Assert.Equal(("–", "–"), (vm.ServiceName, vm.SnrText));
        await vm.ToggleStandbyCommand.ExecuteAsync(null);
        await vm.RebootCommand.ExecuteAsync(null);
        await vm.RestartGuiCommand.ExecuteAsync(null);
        Assert.Equal("Enigma2 startet neu – das dauert etwa 30 Sekunden.", vm.ActionMessage);
        // The log records one line for each command in call order: the two standby toggles, then
        // reboot, then GUI restart.
        Assert.EndsWith("powerstate newstate=0\npowerstate newstate=0\npowerstate newstate=2\npowerstate newstate=3\n", StandIn.WebLog);

        var refused = new BoxControlViewModel(StandIn.Connection() with { Password = "falsch" });
        await refused.RefreshStatus();
        // A refused login is reported in StatusError and is not thrown.
        Assert.Equal("Box nicht erreichbar: OpenWebif hat die Anmeldung abgelehnt – Benutzer und Passwort prüfen.", refused.StatusError);
    }

    /// <summary>The program's settings with the stand-in box as the active profile and its password stored.</summary>
    private static (ProfileStore, ICredentialStore) ProgramSettings()
    {
        // Every call gets its own temporary profile file, so tests do not share saved settings.
        var store = new ProfileStore(Path.Combine(Temp.Dir(), "profiles.json"));
        store.Save(new ProfileStore.Data { Profiles = [StandIn.Profile] });
        var credentials = new MemoryCredentialStore();
        credentials.Write(StandIn.Profile.CredentialAccount, StandIn.Password);
        return (store, credentials);
    }

    [Fact]
    public async Task APiconPackageIsUploadedThroughTheSelectionDialog()
    {
        var (store, credentials) = ProgramSettings();
        var vm = new MainViewModel(store, credentials);
        vm.Start(Temp.Sample());
        var package = Temp.Dir("pack");
        // The first file matches a service whose picon is already on the box, the second matches a
        // service without one, and the third matches no service in the sample list.
        foreach (var name in new[] { "1_0_19_2B7A_437_1_C00000_0_0_0.png", "1_0_2_2F1C_437_1_C00000_0_0_0.png", "1_0_1_AAAA_1_1_0_0_0_0.png" })
            File.WriteAllText(Path.Combine(package, name), "neu");
        PiconUploadViewModel? dialog = null;
        // The dialog handler sets OnlyMissing and confirms, so only the picon that is not on the
        // box yet is sent.
        vm.ShowPiconUpload = upload => { dialog = upload; upload.OnlyMissing = true; return Task.FromResult(true); };

        await vm.UploadPicons(package);

        Assert.Equal("2 – davon 1 neu, 1 schon auf der Box", dialog!.MatchingText);
        Assert.StartsWith("1 Picons nach /usr/share/enigma2/picon/ hochgeladen.", vm.Status);
        Assert.Equal("neu", StandIn.OnBox("usr/share/enigma2/picon/1_0_2_2F1C_437_1_C00000_0_0_0.png"));
        // With OnlyMissing set, the picon already on the box keeps its old content.
        Assert.NotEqual("neu", StandIn.OnBox("usr/share/enigma2/picon/1_0_19_2B7A_437_1_C00000_0_0_0.png"));
    }

    [Fact]
    public async Task TheTerminalKeepsHistoryMasksPasswordsSavesTemplatesAndInterrupts()
    {
        var dir = Temp.Dir();
        var templates = new CommandTemplateStore(Path.Combine(dir, "t.json"));
        var history = new TerminalHistory(Path.Combine(dir, "h.json"));
        BoxProfile? saved = null;
        // Post runs posted actions right away, so output and state change on the test thread
        // without a UI loop.
        var vm = new TerminalViewModel(StandIn.Connection(), p => saved = p, templates, history) { Post = a => a() };
        vm.ViaSsh = true;
        // Setting ViaSsh saves the profile straight away through the callback.
        Assert.True(saved!.CommandViaSsh);
        await vm.ConnectCommand.ExecuteAsync(null);
        await Until(() => vm.IsConnected && TabCompletion.EndsWithPrompt(vm.Output));
        Assert.Contains("(SSH)", vm.StatusText);

        vm.Input = "echo eins";
        await vm.SubmitCommand.ExecuteAsync(null);
        // The first preset runs "uptime"; it is saved as a template and then submitted.
        vm.UsePreset(vm.Presets[0].Command);
        vm.SaveTemplate("Laufzeit");
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.Equal(["echo eins", "uptime"], history.Load());
        Assert.Equal(("Laufzeit", "uptime"), templates.Load().Select(t => (t.Name, t.Command)).Single());
        vm.StepHistory(-1);
        // The first step shows the newest entry and the second the older one, "echo eins".
        vm.StepHistory(-1);
        Assert.Equal("echo eins", vm.Input);
        // Stepping past the newest entry leaves the input empty.
        vm.StepHistory(2);
        Assert.Equal("", vm.Input);

        vm.Input = "printf 'Password: '; read -r x; echo got-$x";
        await vm.SubmitCommand.ExecuteAsync(null);
        // The prompt text ending in "Password:" switches the input to masked mode.
        await Until(() => vm.IsPasswordPrompt);
        Assert.Equal('•', vm.PasswordChar);
        vm.Input = "s3cret";
        await vm.SubmitCommand.ExecuteAsync(null);
        await Until(() => vm.Output.Contains("got-s3cret") && TabCompletion.EndsWithPrompt(vm.Output));
        // Text typed at a password prompt is sent to the box but not added to the history.
        Assert.DoesNotContain("s3cret", history.Load());

        vm.Input = "sleep 30";
        await vm.SubmitCommand.ExecuteAsync(null);
        // Interrupt is sent only once the command has been echoed, so it reaches the running
        // sleep.
        await Until(() => vm.Output.EndsWith("sleep 30\n"));
        vm.InterruptCommand.Execute(null);
        await Until(() => TabCompletion.EndsWithPrompt(vm.Output));
        vm.DisconnectCommand.Execute(null);
        Assert.True(vm.IsDisconnected);
    }

    internal static async Task Until(Func<bool> condition)
    {
        // Polls up to 100 times, 50 ms apart, for about five seconds in all, and then asserts once
        // more so that a timeout fails with an assertion.
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }
}
