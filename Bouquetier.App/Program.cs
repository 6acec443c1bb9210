using Avalonia;

namespace Bouquetier.App;

public static class Program
{
    /// <summary>Optionales Argument: ein Ordner mit Senderliste, der gleich geöffnet wird.</summary>
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
