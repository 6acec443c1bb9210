/*
 * Keeps one list font size for the interface, stores it as JSON only when it differs from
 * Standard, and writes derived sizes into the application resources. Init loads the stored size
 * and applies it; Set clamps, saves or deletes the file, then applies; the three commands route
 * through Set.
 */
using System.Text.Json;
using System.Windows.Input;
using Avalonia;
using Bouquetier.Box;
using CommunityToolkit.Mvvm.Input;

namespace Bouquetier.App.Views;

/// <summary>Listenschriftgröße für alle Listen der Oberfläche.</summary>
public static class ListFont
{
    public static string File { get; set; } = Path.Combine(AppPaths.DataRoot, "darstellung.json");
    public const double Standard = 14;
    public const double Min = 10;
    public const double Max = 24;

    public static double Size { get; private set; } = Standard;

    /// <summary>Auf ganze Punkte gerundet.</summary>
    public static double Clamp(double v) => Math.Clamp(Math.Round(v), Min, Max);

    /// <summary>
    /// Returns the stored size clamped, or Standard if the file is missing, unreadable, malformed
    /// or null; it does not change Size.
    /// </summary>
    public static double Load()
    {
        try
        {
            if (System.IO.File.Exists(File))
            {
                var data = JsonSerializer.Deserialize<Data>(System.IO.File.ReadAllText(File));
                if (data != null)
                {
                    return Clamp(data.Schriftgroesse);
                }
            }
        }
        catch (JsonException) { }
        catch (IOException) { }
        return Standard;
    }

    public static void Set(double size)
    {
        Size = Clamp(size);
        try
        {
            // The default is kept by deleting the file, so Load falls back to Standard.
            if (Size == Standard)
            {
                if (System.IO.File.Exists(File)) { System.IO.File.Delete(File); }
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(File)!);
                System.IO.File.WriteAllText(File, JsonSerializer.Serialize(new Data(Size)));
            }
        }
        catch (IOException) { }

        // Runs even when writing failed, so the new size still shows in this session.
        Apply();
    }

    public static void Init()
    {
        Size = Load();
        Apply();
    }

    private static void Apply()
    {
        var app = Application.Current;
        if (app == null) { return; }
        // Icons never shrink below base size: at 21, icon is 1.5, giving 48 by 28.5.
        var icon = Math.Max(1, Size / Standard);
        app.Resources["ListFontSize"] = Size;
        app.Resources["ListSmallFontSize"] = Math.Round(Size * 0.86);
        // At 15: small font rounds 12.9 to 13, row height 30.
        app.Resources["ListRowMinHeight"] = Math.Ceiling(28 * Size / Standard);
        app.Resources["ListPiconWidth"] = 32 * icon;
        app.Resources["ListPiconHeight"] = 19 * icon;
    }

    /// <summary>
    /// Set clamps, so Bigger at 24 stays at 24.
    /// </summary>
    public static ICommand Bigger { get; } = new RelayCommand(() => Set(Size + 1));
    public static ICommand Smaller { get; } = new RelayCommand(() => Set(Size - 1));
    public static ICommand Reset { get; } = new RelayCommand(() => Set(Standard));

    /// <summary>
    /// The property name is the JSON key.
    /// </summary>
    private sealed record Data(double Schriftgroesse);
}
