using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Bouquetier.Box;

namespace Bouquetier.App;

/// <summary>Die geladenen Picons der aktiven Box, je Referenz nur einmal von der Platte gelesen.</summary>
public static class PiconCache
{
    private static readonly Dictionary<string, Bitmap?> Images = [];

    /// <summary>Der Picon-Ordner der aktiven Box; ohne Box keiner.</summary>
    public static string? Folder { get; set; }

    /// <summary>Vergisst die gelesenen Bilder, damit neu geladene Picons erscheinen.</summary>
    public static void Clear() => Images.Clear();

    public static Bitmap? Get(string reference)
    {
        if (Folder is null) return null;
        if (!Images.TryGetValue(reference, out var image))
            Images[reference] = image = PiconSync.LocalFile(Folder, reference) is { } file ? new Bitmap(file) : null;
        return image;
    }
}

/// <summary>Referenz → Picon aus dem Cache; nichts, wenn es keins gibt.</summary>
public sealed class PiconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string reference ? PiconCache.Get(reference) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Die Namen der Positionen aus der satellites.xml der geladenen Liste.</summary>
public static class PositionLabels
{
    public static IReadOnlyDictionary<string, string> Names { get; private set; } = new Dictionary<string, string>();

    public static void Set(IReadOnlyDictionary<string, string> names) => Names = names;
}

/// <summary>Position → ihr Name aus der satellites.xml, sonst die Position selbst.</summary>
public sealed class PositionLabelConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string position ? PositionLabels.Names.GetValueOrDefault(position, position) : value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
