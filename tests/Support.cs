/*
 * Shared test setup: the headless Avalonia app, a module initializer that sends the program's
 * data, log and language settings to a temporary folder, temporary directory helpers, and StandIn,
 * which reads the box's ports and credentials from its box.env file. Tests are run one after
 * another because they share the box tree, web log and static settings such as AppPaths.DataRoot.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Bouquetier.App.Views;
using Bouquetier.Box;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(Bouquetier.Tests.TestApp))]

namespace Bouquetier.Tests;

/// <summary>The program's own App on Avalonia's headless platform.</summary>
public static class TestApp
{
    /// <summary>
    /// Headless test attributes build the program's real App on this builder, so windows and styles
    /// load as in the running program.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<Bouquetier.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

internal static class Setup
{
    /// <summary>Every test runs with the program's data folder, log and language in a temporary place.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        AppPaths.DataRoot = Temp.Dir("data");
        BoxLog.Shared = new BoxLog(Path.Combine(AppPaths.DataRoot, "Logs", "Box.log"));
        LanguageSetting.File = Path.Combine(AppPaths.DataRoot, "sprache.json");
        // German is saved as the language, because the tests compare against German texts.
        LanguageSetting.Save("de");
    }
}

internal static class Temp
{
    public static string Dir(string name = "t")
    {
        // The first eight hex characters of a new GUID keep folders apart between calls and runs.
        var dir = Path.Combine(Path.GetTempPath(), "bouquetier-tests", name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A copy of tests/data/list (lamedb and lamedb5, or lamedb alone).</summary>
    public static string Sample(bool withLamedb5 = true)
    {
        var dir = Dir("list");
        // The sample files are copied from the test output folder, so tests can change the copy
        // freely.
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data", "list")))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        if (!withLamedb5) File.Delete(Path.Combine(dir, "lamedb5"));
        return dir;
    }

    public static string RepoRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Bouquetier.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}

/// <summary>The stand-in box that stubs/box/start runs on 127.0.0.1.</summary>
internal static class StandIn
{
    public static string StateDir => Environment.GetEnvironmentVariable("BOUQUETIER_BOX") ?? "/tmp/bouquetier-box";

    /// <summary>
    /// Read from box.env on every access; each line is split at the first '=' only, so values may
    /// contain '='.
    /// </summary>
    private static Dictionary<string, string> Env => File.ReadAllLines(Path.Combine(StateDir, "box.env"))
        .Select(l => l.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);

    public static string Root => Env["BOX_ROOT"];
    public static string Password => Env["BOX_PASSWORD"];
    /// <summary>
    /// An empty string stands for a missing log, so Contains and EndsWith checks still work.
    /// </summary>
    public static string WebLog => File.Exists(Path.Combine(StateDir, "web.log")) ? File.ReadAllText(Path.Combine(StateDir, "web.log")) : "";

    public static BoxProfile Profile => new()
    {
        Name = "Stand-in", Host = "127.0.0.1", User = Env["BOX_USER"],
        FtpPort = int.Parse(Env["FTP_PORT"]), HttpPort = int.Parse(Env["HTTP_PORT"]),
        TelnetPort = int.Parse(Env["TELNET_PORT"]), SshPort = int.Parse(Env["SSH_PORT"]),
    };

    public static BoxConnection Connection(bool ssh = false) => new(Profile with { CommandViaSsh = ssh }, Password);

    /// <summary>The box tree as it was at start, no web log, no local copy, backups or picons of it.</summary>
    public static void Reset()
    {
        // Only etc and usr are replaced; any other content under Root is left alone.
        foreach (var dir in new[] { "etc", "usr" })
            if (Directory.Exists(Path.Combine(Root, dir))) Directory.Delete(Path.Combine(Root, dir), true);
        var tree = Path.Combine(Temp.RepoRoot(), "stubs", "box", "tree");
        foreach (var file in Directory.GetFiles(tree, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(Root, Path.GetRelativePath(tree, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        // File.Delete does nothing if the file is missing, so the first reset does not fail.
        File.Delete(Path.Combine(StateDir, "web.log"));
        // The local box copy, backups and picons of this profile are removed too, so downloads and
        // backups start empty.
        foreach (var dir in new[] { AppPaths.BoxCopy(Profile), AppPaths.Backups(Profile), AppPaths.Picons(Profile) })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>
    /// The leading slash is trimmed, because Path.Combine would otherwise drop Root for a rooted
    /// path.
    /// </summary>
    public static string OnBox(string path) => File.ReadAllText(Path.Combine(Root, path.TrimStart('/')));
}
