/*
 * Tests for picon packages, the terminal text helpers and the local box stores. PiconPackage is
 * opened from a folder and from zip, tar.gz and ipk archives built here on the fly. The tests then
 * check its file map, its extraction flag and the upload plan made from it. TerminalBuffer,
 * TabCompletion, PasswordPrompt and RiskyCommand are fed literal strings. BoxLog, the JSON stores,
 * BoxProfile and SystemTerminal.SshArguments run against temporary files and profiles.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using Bouquetier.Box;

namespace Bouquetier.Tests;

public class PiconPackageTests
{
    /// <summary>
    /// These are canonical picon names with upper-case hex, and Pictures writes Erste in lower
    /// case, so Open has to map it back to this spelling.
    /// </summary>
    private const string Erste = "1_0_19_2B66_437_1_C00000_0_0_0.png";
    private const string Zdf = "1_0_19_2B7A_437_1_C00000_0_0_0.png";

    /// <summary>A folder with two picons under a subfolder and a file that is no picon.</summary>
    private static string Pictures()
    {
        var dir = Temp.Dir("picons");
        Directory.CreateDirectory(Path.Combine(dir, "picon"));
        File.WriteAllText(Path.Combine(dir, "picon", Erste.ToLowerInvariant()), "erste");
        File.WriteAllText(Path.Combine(dir, "picon", Zdf), "zdf");
        // readme.txt has no picon name and must not appear in Files.
        File.WriteAllText(Path.Combine(dir, "picon", "readme.txt"), "x");
        return dir;
    }

    private static byte[] TarGz(string dir)
    {
        // leaveOpen keeps the MemoryStream usable after the GZipStream is disposed, and disposing
        // the GZipStream first flushes the compressed data before ToArray reads it.
        using var buffer = new MemoryStream();
        using (var gz = new GZipStream(buffer, CompressionLevel.Fastest, leaveOpen: true))
            TarFile.CreateFromDirectory(dir, gz, includeBaseDirectory: false);
        return buffer.ToArray();
    }

    /// <summary>An ipk: an ar archive with debian-binary, control.tar.gz and data.tar.gz.</summary>
    private static void Ipk(string dir, string path)
    {
        using var ar = File.Create(path);
        // This is the ar global magic, and one fixed 60-byte header follows for each member.
        ar.Write("!<arch>\n"u8);
        // The members are debian-binary, control.tar.gz and data.tar.gz in that order;
        // control.tar.gz packs an empty folder and data.tar.gz packs the picons.
        foreach (var (name, data) in new[] { ("debian-binary", "2.0\n"u8.ToArray()), ("control.tar.gz", TarGz(Temp.Dir())), ("data.tar.gz", TarGz(dir)) })
        {
            // Every ar header field is fixed width: name with a trailing slash 16, mtime 12, owner
            // 6, group 6, mode 8, size 10, then the two-byte terminator, 60 bytes in all.
            ar.Write(Encoding.ASCII.GetBytes($"{name + "/",-16}{"0",-12}{"0",-6}{"0",-6}{"100644",-8}{data.Length,-10}`\n"));
            ar.Write(data);
            // ar members start on even offsets, so a body of odd length gets one newline of
            // padding.
            if (data.Length % 2 == 1) ar.WriteByte((byte)'\n');
        }
    }

    [Fact]
    public void OpensAFolderAZipATarGzAndAnIpk()
    {
        var source = Pictures();
        var packages = Temp.Dir();
        var zip = Path.Combine(packages, "picons.zip");
        ZipFile.CreateFromDirectory(source, zip);
        var tar = Path.Combine(packages, "picons.tar.gz");
        File.WriteAllBytes(tar, TarGz(source));
        var ipk = Path.Combine(packages, "enigma2-picons_1.0_all.ipk");
        Ipk(source, ipk);

        // The source folder is read in place, so IsExtracted is false for it and DiscardExtracted
        // leaves its Root alone. For each archive, DiscardExtracted removes the extracted Root.
        foreach (var path in new[] { source, zip, tar, ipk })
        {
            var package = PiconPackage.Open(path, Temp.Dir("work"));
            Assert.Equal([Erste, Zdf], package.Files.Keys.Order());
            Assert.Equal("erste", File.ReadAllText(package.Files[Erste]));
            Assert.Equal(path != source, package.IsExtracted);
            package.DiscardExtracted();
            Assert.Equal(path == source, Directory.Exists(package.Root));
        }
    }

    [Fact]
    public void ABrokenArchiveIsABoxException()
    {
        var path = Path.Combine(Temp.Dir(), "kaputt.zip");
        File.WriteAllText(path, "no zip");
        // A file that is not a valid archive must surface as exactly BoxException.
        Assert.Throws<BoxException>(() => PiconPackage.Open(path, Temp.Dir()));
    }

    [Fact]
    public void TheUploadPlanSelectsMatchingOrAllAndSkipsExistingOnRequest()
    {
        var package = PiconPackage.Open(Pictures(), Temp.Dir());
        // The HD reference falls back to the picon named with service type 1 only when that is all the package has.
        var plan = PiconUploadPlan.Make(package, "/picon/", [Erste.ToLowerInvariant()],
            ["1:0:19:2B66:437:1:C00000:0:0:0:", "1:0:19:2B66:437:1:C00000:0:0:0:", "1:64:0:0:0:0:0:0:0:0::Marker"]);

        // Overwrite is on by default, so the matching Erste is selected even though the box list
        // already has it in lower case. For that reason MatchingNew, the matching files not yet on
        // the box, is 0.
        Assert.Equal([Erste], plan.Selection.Select(f => f.Name));
        Assert.Equal(0, plan.MatchingNew);
        // Turning Overwrite off drops Erste, the only match, because the box already has it.
        plan.Overwrite = false;
        Assert.Empty(plan.Selection);
        // UploadAll widens the choice to every package file, but with Overwrite still off Zdf is
        // the only file left.
        plan.UploadAll = true;
        Assert.Equal([Zdf], plan.Selection.Select(f => f.Name));
    }
}

public class TerminalTextTests
{
    [Fact]
    public void TheBufferDecodesSplitUtf8AndDropsEscapes()
    {
        var buffer = new TerminalBuffer();
        var bytes = Encoding.UTF8.GetBytes("\x1b[1;32mgrün\x1b[0m\r\n\x1b]0;title\aabc\rX\n12\b\b3");
        // The first chunk ends inside the colour escape, so the buffer has to carry the unfinished
        // escape into the next Append.
        buffer.Append(bytes[..5]);
        buffer.Append(bytes[5..]);
        // Both escapes are dropped and \r\n becomes \n. In "abc\rX" the X overwrites the line
        // start, giving "Xbc". In "12\b\b3" two backspaces move back to the start of the line and
        // 3 overwrites 1, giving "32".
        Assert.Equal("grün\nXbc\n32", buffer.Text);

        // An escape split across two string Appends is held back as well. K erases from the cursor
        // to the line end, which removes the 2 after 3 before "# " is written.
        buffer.Append("\x1b[");
        buffer.Append("K# ");
        // AppendNote starts its text on a new line and ends it with a newline, as the expected
        // text shows.
        buffer.AppendNote("――― Ende");
        Assert.Equal("grün\nXbc\n3# \n――― Ende\n", buffer.Text);
        buffer.Clear();
        Assert.Equal("", buffer.Text);
    }

    [Fact]
    public void CompletionSplitsTheWordAndQueriesCommandsOrFiles()
    {
        // Word holds the text being completed and whether it is in command position, meaning the
        // first word or the first word after a ';'.
        Assert.Equal(new TabCompletion.Word("ls", true), TabCompletion.Split("ls"));
        Assert.Equal(new TabCompletion.Word("/etc/en", false), TabCompletion.Split("ls -l /etc/en"));
        Assert.True(TabCompletion.Split("cd /tmp; ma").IsCommand);
        // A command word is queried against $PATH, and a file word is shell-quoted, here as
        // 'it'\''s' with a trailing * glob.
        Assert.Contains("$PATH", TabCompletion.Query(TabCompletion.Split("ma")));
        Assert.Contains("'it'\\''s'*", TabCompletion.Query(TabCompletion.Split("cat it's")));
    }

    [Fact]
    public void CompletionCompletesExtendsOrLists()
    {
        // A single match completes the line; a directory match keeps its slash and a command gets
        // a trailing space.
        Assert.Equal("cat /etc/enigma2/", TabCompletion.Apply("cat /etc/en", ["/etc/enigma2/"]).Line);
        Assert.Equal("uptime ", TabCompletion.Apply("up", ["uptime", "df"]).Line);
        // Several matches extend the line to their common prefix, here "image-".
        Assert.Equal("ls /etc/image-", TabCompletion.Apply("ls /etc/i", ["/etc/image-version", "/etc/image-info"]).Line);
        // When no longer prefix is shared the line stays as it is, and List gives the matches
        // relative to the typed folder.
        var listed = TabCompletion.Apply("ls /etc/", ["/etc/hostname", "/etc/tuxbox/"]);
        Assert.Equal("ls /etc/", listed.Line);
        Assert.Equal(["hostname", "tuxbox/"], listed.List);
        Assert.Equal("a   bb  c", TabCompletion.Columns(["a", "bb", "c"]));
        // Items fill columns from top to bottom: the first column holds item00 to item03, so row 0
        // continues with item04. As "a   bb  c" shows, each column is padded to its widest item
        // plus two spaces.
        var rows = TabCompletion.Columns([.. Enumerable.Range(0, 30).Select(i => $"item{i:00}xx")]).Split('\n');
        Assert.Equal(4, rows.Length);
        Assert.StartsWith("item00xx  item04xx", rows[0]);
    }

    [Fact]
    public void PromptsAndPasswordQuestionsAreRecognized()
    {
        // A prompt counts only as the last thing in the text, so a "# " followed by more output
        // does not.
        Assert.True(TabCompletion.EndsWithPrompt("motd\nroot@box:~# "));
        Assert.False(TabCompletion.EndsWithPrompt("# \nfile.txt\n"));
        // A password question counts only when it ends the text; with an answer or a newline after
        // it, it does not.
        Assert.True(PasswordPrompt.Check("Changing password\nNew password: "));
        Assert.False(PasswordPrompt.Check("Password: ok"));
        Assert.False(PasswordPrompt.Check("Password:\n"));
    }

    [Theory]
    [InlineData("rm -rf /tmp/x", true)]
    [InlineData("ls; reboot", true)]
    [InlineData("mkfs.ext4 /dev/sda1", true)]
    [InlineData("opkg remove enigma2", true)]
    [InlineData("cat /etc/firmware", false)]
    [InlineData("opkg update", false)]
    public void RiskyCommandsAreThoseThatCannotBeUndone(string command, bool risky)
        => Assert.Equal(risky, RiskyCommand.Check(command));
}

public class BoxStoresTests
{
    [Fact]
    public void TheLogWritesOneHeadingADayRotatesAndFiltersErrors()
    {
        var file = Path.Combine(Temp.Dir(), "Box.log");
        var now = new DateTime(2026, 3, 2, 10, 0, 0);
        // Now and MaxSize are injected so that the day heading and the 300-byte rotation are
        // reached at fixed points.
        var log = new BoxLog(file) { Now = () => now, MaxSize = 300 };
        log.Info("FTP", "eins");
        log.Error("HTTP", "zwei");
        // A new instance reads the day from the file and writes no second heading.
        new BoxLog(file) { Now = () => now }.Ok("FTP", "drei");
        var text = File.ReadAllText(file);
        // Exactly one line carries the day heading, even though two instances wrote on the same
        // day.
        Assert.Single(text.Split('\n'), l => l.Contains("Montag, 02.03.2026"));
        // OnlyErrors keeps just the ERR lines, each made of the time, the level and the source
        // padded to a fixed width, then the message.
        Assert.Equal("10:00:00  ERR  HTTP       zwei", BoxLog.OnlyErrors(text));

        now = now.AddDays(1);
        // A day later, six more lines push the file past MaxSize, so it is rotated to Box.1.log
        // and the new file opens with the next day's heading.
        for (var i = 0; i < 6; i++) log.Info("FTP", "weiter " + i);
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(file)!, "Box.1.log")));
        Assert.StartsWith("\n――― Dienstag, 03.03.2026 ―――\n", File.ReadAllText(file));
    }

    [Fact]
    public void StoresSaveLoadAndReadABrokenFileAsEmpty()
    {
        var dir = Temp.Dir();
        var profiles = new ProfileStore(Path.Combine(dir, "profiles.json"));
        var box = new BoxProfile { Host = "box", Name = "Wohnzimmer" };
        profiles.Save(new ProfileStore.Data { Profiles = [box], Active = box.Id });
        Assert.Equal(box, profiles.Load().Profiles.Single());

        var templates = new CommandTemplateStore(Path.Combine(dir, "t.json"));
        // Names are trimmed, so " Liste " replaces the first template. An empty name takes the
        // command as its name, and the repeated pair is kept once.
        templates.Add("Liste", "ls");
        templates.Add(" Liste ", "ls -l");
        templates.Add("", "df -h");
        templates.Add("", "df -h");
        Assert.Equal([("Liste", "ls -l"), ("df -h", "df -h")], templates.Load().Select(t => (t.Name, t.Command)));

        var history = new TerminalHistory(Path.Combine(dir, "h.json"));
        // History keeps the newest 100 commands, so of cmd0 to cmd129 the first one kept is cmd30.
        history.Save([.. Enumerable.Range(0, 130).Select(i => "cmd" + i)]);
        Assert.Equal("cmd30", history.Load()[0]);

        // Unreadable JSON in any of the three stores loads as empty data instead of throwing.
        foreach (var file in new[] { "profiles.json", "t.json", "h.json" })
            File.WriteAllText(Path.Combine(dir, file), "{ kaputt");
        Assert.Empty(profiles.Load().Profiles);
        Assert.Empty(templates.Load());
        Assert.Empty(history.Load());
    }

    [Fact]
    public void ProfileNamesItsBoxDirectoryAndFolder()
    {
        // NormalizedDirectory trims the text and adds leading and trailing slashes, and an empty
        // directory becomes the root.
        Assert.Equal("/etc/enigma2/", new BoxProfile { Directory = " etc/enigma2" }.NormalizedDirectory);
        Assert.Equal("/", new BoxProfile { Directory = "" }.NormalizedDirectory);
        // FolderName trims and lower-cases the host and turns the port colon into an underscore;
        // with no host it falls back to a fixed name.
        Assert.Equal("box.local_8080", new BoxProfile { Host = " Box.local:8080 " }.FolderName);
        Assert.Equal("ohne-adresse", new BoxProfile().FolderName);
    }

    [Fact]
    public void SshArgumentsRefuseAMissingOrUnsafeAddress()
    {
        // A set host yields the port option, the two RSA algorithm options and user@host, with
        // root as the default user.
        Assert.Equal(["-p", "2222", "-o", "HostKeyAlgorithms=+ssh-rsa", "-o", "PubkeyAcceptedAlgorithms=+ssh-rsa", "root@box"],
            SystemTerminal.SshArguments(new BoxProfile { Host = "box", SshPort = 2222 }));
        // No host, a host containing shell characters, or an empty user all end in BoxException.
        Assert.Throws<BoxException>(() => SystemTerminal.SshArguments(new BoxProfile()));
        Assert.Throws<BoxException>(() => SystemTerminal.SshArguments(new BoxProfile { Host = "box; rm -rf /" }));
        Assert.Throws<BoxException>(() => SystemTerminal.SshArguments(new BoxProfile { Host = "box", User = "" }));
    }
}
