/*
 * Drives a box control window. A poll loop repeatedly fetches the current service name and signal
 * readings through a fresh WebIf on each refresh, maps each percent reading to a bar value, label
 * and brush, and reports failures through StatusError. Power commands use the same WebIf path, can
 * be gated by a Confirm callback supplied by the view, and report progress and errors through
 * ActionMessage. Poll runs until its token is cancelled, and ShowTerminal and Confirm stay null
 * until the view assigns them.
 */
using Avalonia.Media;
using Bouquetier.Box;
using Bouquetier.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bouquetier.App.ViewModels;

/// <summary>
/// ViewModel of the box control window: shows the current title,
/// the reception quality as level meters (SNR, AGC, BER) and offers the
/// remote actions standby, reboot and GUI restart. A slow poll keeps the
/// meters live.
/// </summary>
public partial class BoxControlViewModel : ObservableObject
{
    private readonly BoxConnection _connection;
    private readonly HttpMessageHandler? _handler;

    /// <summary>
    /// Null while the last refresh succeeded; set to the localized error text when a refresh
    /// throws, and HasStatusError follows it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusError))]
    private string? statusError;

    /// <summary>
    /// Holds the progress or outcome of the last power command; null until one has run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActionMessage))]
    private string? actionMessage;

    public BoxControlViewModel(BoxConnection connection, HttpMessageHandler? handler = null)
    {
        _connection = connection;
        _handler = handler;
    }

    public string BoxName => _connection.Profile.DisplayName;
    public string WindowTitle => Loc.F("Box-Steuerung – %@", BoxName);

    /// <summary>
    /// Pause between refreshes in Poll; init-only, so it is fixed once the object is created.
    /// </summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>Shows (or hides) the embedded terminal; wired by the view.</summary>
    public Action? ShowTerminal { get; set; }

    /// <summary>Asks for a yes/no confirmation before a disruptive action; wired by the view.</summary>
    public Func<string, string, string, Task<bool>>? Confirm { get; set; }

    public bool HasStatusError => StatusError is not null;
    public bool HasActionMessage => ActionMessage is not null;

    // ---- observable state ----

    [ObservableProperty] private string serviceName = "–";

    /// <summary>Signal-to-noise, 0–100 % (bar value).</summary>
    [ObservableProperty] private double snrPercent;
    [ObservableProperty] private string snrText = "–";
    [ObservableProperty] private string snrDb = "";
    [ObservableProperty] private IBrush snrBrush = Brushes.Gray;

    /// <summary>Automatic gain control, 0–100 %.</summary>
    [ObservableProperty] private double agcPercent;
    [ObservableProperty] private string agcText = "–";
    [ObservableProperty] private IBrush agcBrush = Brushes.Gray;

    /// <summary>Bit error rate, raw value from the box.</summary>
    [ObservableProperty] private string berText = "–";

    // ---- terminal ----

    [RelayCommand]
    private void OpenTerminal() => ShowTerminal?.Invoke();

    // ---- refresh ----

    private WebIf Web() => new(_connection, _handler);

    /// <summary>
    /// Refreshes, then waits PollInterval, until ct is cancelled. Cancellation during the delay
    /// ends the loop instead of propagating. RefreshStatus swallows its own failures, so an
    /// unreachable box does not stop the loop.
    /// </summary>
    public async Task Poll(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await RefreshStatus(ct);
            try { await Task.Delay(PollInterval, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    public async Task RefreshStatus(CancellationToken ct = default)
    {
        try
        {
            // A new WebIf is built for each refresh, and both requests start before either is
            // awaited, so they run concurrently.
            var web = Web();
            var name = web.CurrentServiceName(ct);
            var signal = web.Signal(ct);
            // WhenAll surfaces a failure from either request; the awaits that follow only read
            // results that have already completed.
            await Task.WhenAll(name, signal);
            ShowSignal(await name, await signal);
            StatusError = null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (BoxException e) { StatusError = Loc.F("Box nicht erreichbar: %@", e.Message); }
        catch (Exception e) { StatusError = Loc.F("Box nicht erreichbar: %@", e.Message); }
    }

    private void ShowSignal(string? name, SignalInfo s)
    {
        ServiceName = name ?? "–";
        (SnrPercent, SnrText, SnrBrush) = Meter(s.Snr);
        SnrDb = s.SnrDb ?? "";
        (AgcPercent, AgcText, AgcBrush) = Meter(s.Agc);
        BerText = s.Ber?.ToString() ?? "–";
    }

    /// <summary>A raw percent (0–100) mapped to bar value, label and colour.</summary>
    private static (double Bar, string Text, IBrush Brush) Meter(int? percent)
    {
        // A null reading counts as 0 for the bar but shows "–" in gray. For example, 72 gives bar
        // 72, text "72 %" and SeaGreen, 40 gives Orange, 20 gives IndianRed, and 130 clamps to
        // 100.
        var v = Math.Clamp(percent ?? 0, 0, 100);
        var brush = percent is null ? Brushes.Gray
            : v >= 60 ? Brushes.SeaGreen
            : v >= 35 ? Brushes.Orange
            : Brushes.IndianRed;
        return (v, percent is null ? "–" : $"{v} %", brush);
    }

    // ---- remote actions ----

    [RelayCommand]
    private async Task RestartGui()
    {
        // With no Confirm callback wired, the restart runs without asking; a false answer returns
        // before any request is sent.
        if (Confirm is { } c && !await c(Loc.T("Enigma2 wirklich neu starten?"),
            Loc.T("Laufende Aufnahmen werden unterbrochen, nicht gespeicherte Timer und der EPG-Cache können verloren gehen."),
            Loc.T("Enigma2 neu starten")))
            return;
        await Power(WebIf.PowerState.RestartGui, Loc.T("Enigma2 startet neu – das dauert etwa 30 Sekunden."));
    }

    [RelayCommand]
    private async Task Reboot()
    {
        if (Confirm is { } c && !await c(Loc.T("Box wirklich neu starten?"),
            Loc.T("Laufende Aufnahmen werden unterbrochen, nicht gespeicherte Timer und der EPG-Cache können verloren gehen."),
            Loc.T("Box neu starten")))
            return;
        await Power(WebIf.PowerState.Reboot, Loc.T("Die Box startet neu – das dauert etwa eine Minute."));
    }

    [RelayCommand]
    private Task ToggleStandby() => Power(WebIf.PowerState.ToggleStandby, Loc.T("Standby umgeschaltet."));

    /// <summary>
    /// Shows a sending message first, then replaces it with done on success or with the exception
    /// text on any failure, so callers never receive an exception.
    /// </summary>
    private async Task Power(WebIf.PowerState state, string done)
    {
        ActionMessage = Loc.T("Sende Befehl…");
        try { await Web().SetPowerState(state); ActionMessage = done; }
        catch (Exception e) { ActionMessage = Loc.F("Fehler: %@", e.Message); }
    }
}
