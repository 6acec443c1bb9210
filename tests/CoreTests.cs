/*
 * Tests for the channel-list core. ChannelList loads a folder holding lamedb or lamedb5 plus
 * bouquet files, applies renames, deletions and bouquet changes, and writes them back, and a
 * snapshot can undo those changes. The other classes check bouquet text round trips, the bouquet
 * index and service reference comparison. They also cover name search and its description, the
 * service filter flags, mojibake repair, satellites parsing, picon names and Loc's placeholder
 * formatting.
 */
using Bouquetier.Core;

namespace Bouquetier.Tests;

public class ChannelListTests
{
    /// <summary>
    /// These are the keys of the two sample services that Favoriten lists after its marker.
    /// </summary>
    private static readonly ServiceKey Erste = new(0x2b66, 0x437, 1, 0xc00000);
    private static readonly ServiceKey Zdf = new(0x2b7a, 0x437, 1, 0xc00000);

    [Fact]
    public void LoadsALamedb4FolderAndSavesItBackUnchanged()
    {
        var dir = Temp.Sample(withLamedb5: false);
        // Every file's bytes are recorded first, so the later save can be compared with them byte
        // for byte.
        var before = Directory.GetFiles(dir).ToDictionary(f => f, File.ReadAllBytes);

        var list = ChannelList.Load(dir);

        Assert.Equal("lamedb", list.LameDbFileName);
        Assert.Equal(7, list.Db.Services.Count);
        Assert.Equal(["Favoriten", "Sport"], list.TvBouquets.Select(b => b.Name));
        Assert.Equal("Radio", Assert.Single(list.RadioBouquets).Name);
        var favourites = list.TvBouquets[0].Entries;
        Assert.True(favourites[0].IsMarker);
        Assert.Equal("Öffentlich", favourites[0].Description);
        Assert.Equal([null, Erste, Zdf], favourites.Select(e => e.ServiceKey));
        Assert.Contains(list.Services, s => s.Name == "München TV" && s.Position == "13.0E");

        // Saving an unchanged list into its own folder must reproduce every file exactly.
        list.Save(dir);
        foreach (var (file, bytes) in before)
            Assert.Equal(bytes, File.ReadAllBytes(file));
    }

    [Fact]
    public void LoadsLamedb5AndSaveAsWritesBothDatabasesAndSatellites()
    {
        var list = ChannelList.Load(Temp.Sample());
        Assert.Equal("lamedb5", list.LameDbFileName);
        // When lamedb5 is present, both databases are kept as text, and Save writes both of them
        // plus satellites.xml.
        Assert.Equal(["lamedb", "lamedb5"], list.LameDbTexts.Keys.Order());

        var target = Temp.Dir();
        var written = list.Save(target);

        Assert.Contains("lamedb", written);
        Assert.Contains("lamedb5", written);
        Assert.True(File.Exists(Path.Combine(target, "satellites.xml")));
        Assert.Equal(7, ChannelList.Load(target).Db.Services.Count);
    }

    [Fact]
    public void UnknownDatabaseFormatIsRefused()
    {
        var dir = Temp.Dir();
        // An unrecognised database header is refused with LameDbFormatException, and a folder with
        // no database gives FileNotFoundException.
        File.WriteAllText(Path.Combine(dir, "lamedb"), "eDVB services /9/\n");
        Assert.Throws<LameDbFormatException>(() => ChannelList.Load(dir));
        Assert.Throws<FileNotFoundException>(() => ChannelList.Load(Temp.Dir()));
    }

    [Fact]
    public void RenamedAndDeletedServicesReachBothDatabasesAndBouquets()
    {
        var dir = Temp.Sample();
        var list = ChannelList.Load(dir);

        // A blank name is rejected with false, and double quotes in a name are stored as single
        // quotes, as the later asserts show.
        Assert.False(list.RenameService(Zdf, "   "));
        Assert.True(list.RenameService(Zdf, "ZDF \"Neu\""));
        // BouquetUses counts one use of Erste. After DeleteServices the service is gone from
        // Services, and the reload shows its favourite entry gone as well.
        Assert.Equal(1, list.BouquetUses([Erste]));
        Assert.Equal(1, list.DeleteServices([Erste]));
        Assert.DoesNotContain(list.Services, s => s.Key == Erste);
        Assert.Contains(list.Services, s => s.Name == "ZDF 'Neu'");
        list.Save(dir);

        // Both database files receive the rename and the deletion.
        foreach (var name in new[] { "lamedb", "lamedb5" })
        {
            var text = File.ReadAllText(Path.Combine(dir, name));
            Assert.Contains("ZDF 'Neu'", text);
            Assert.DoesNotContain("Das Erste", text);
        }
        var reloaded = ChannelList.Load(dir);
        // Seven services minus the deleted one leaves six, and Favoriten keeps only the marker and
        // Zdf.
        Assert.Equal(6, reloaded.Db.Services.Count);
        Assert.Equal([null, Zdf], reloaded.TvBouquets[0].Entries.Select(e => e.ServiceKey));
    }

    [Fact]
    public void RenamingBackToTheLoadedNameDropsTheEdit()
    {
        var list = ChannelList.Load(Temp.Sample());
        // Renaming back to the loaded name "ZDF HD" cancels the pending rename instead of
        // recording a second one.
        list.RenameService(Zdf, "Anders");
        list.RenameService(Zdf, "ZDF HD");
        Assert.Empty(list.Edits);
    }

    [Fact]
    public void UnusedServicesAreThoseInNoBouquet()
    {
        var list = ChannelList.Load(Temp.Sample());
        // Three of the sample's services are in no bouquet, and Erste, used by Favoriten, is not
        // among them.
        var unused = list.UnusedServiceKeys();
        Assert.Equal(3, unused.Count);
        Assert.DoesNotContain(Erste, unused);
    }

    [Fact]
    public void AddedRenamedAndRemovedBouquetsAreSaved()
    {
        var dir = Temp.Sample();
        var list = ChannelList.Load(dir);

        list.RemoveBouquet(list.TvBouquets[1]);
        var again = list.AddBouquet("Sport", MediaKind.Tv);
        var radio = list.AddBouquet("Klassik & Jazz", MediaKind.Radio);
        list.TvBouquets[0].Name = "Meine Favoriten";

        // The name of a pending deletion is never handed out again.
        Assert.Equal("userbouquet.sport_2.tv", again.FileName);
        // The name is lower-cased and the spaces and '&' each become an underscore, so "Klassik &
        // Jazz" gives klassik___jazz.
        Assert.Equal("userbouquet.klassik___jazz.radio", radio.FileName);
        list.Save(dir);

        // The removed bouquet's file is deleted on save, while the new Sport lands in its suffixed
        // file.
        Assert.False(File.Exists(Path.Combine(dir, "userbouquet.sport.tv")));
        var reloaded = ChannelList.Load(dir);
        Assert.Equal(["Meine Favoriten", "Sport"], reloaded.TvBouquets.Select(b => b.Name));
        Assert.Equal(["Radio", "Klassik & Jazz"], reloaded.RadioBouquets.Select(b => b.Name));
    }

    [Fact]
    public void RestoringASnapshotBringsBackBouquetsDeletionsAndEdits()
    {
        var list = ChannelList.Load(Temp.Sample());
        // A single Restore has to undo a removed bouquet, a deleted service and an added marker
        // together.
        var snapshot = list.TakeSnapshot();

        list.RemoveBouquet(list.TvBouquets[1]);
        list.DeleteServices([Erste]);
        list.TvBouquets[0].Entries.Add(BouquetEntry.Marker("Neu"));
        list.Restore(snapshot);

        Assert.Equal(["Favoriten", "Sport"], list.TvBouquets.Select(b => b.Name));
        // There are three entries again: the marker, Erste and the entry described as "Zweites",
        // without the added "Neu" marker.
        Assert.Equal(3, list.TvBouquets[0].Entries.Count);
        Assert.Equal("Zweites", list.TvBouquets[0].Entries[2].Description);
        Assert.Empty(list.DeletedFiles);
        Assert.Empty(list.Edits);
    }
}

public class BouquetTests
{
    [Theory]
    [InlineData("#NAME A\n#SERVICE 1:0:1:1:2:3:4:0:0:0:\n#SERVICE 1:64:0:0:0:0:0:0:0:0::Nachrichten\n#DESCRIPTION Nachrichten\n")]
    [InlineData("#NAME B\r\n#SERVICE 1:0:19:2B66:437:1:C00000:0:0:0:\r\n#DESCRIPTION Eigener Name\r\n")]
    public void AnUnchangedBouquetSerializesToItsText(string text)
        => Assert.Equal(text, Bouquet.Parse("userbouquet.a.tv", MediaKind.Tv, text).Serialize());

    [Fact]
    public void EntriesTellServicesFromMarkersAndOtherReferences()
    {
        // Hex fields are read regardless of case.
        Assert.Equal(new ServiceKey(0x2b66, 0x437, 1, 0xc00000), new BouquetEntry("1:0:19:2b66:437:1:c00000:0:0:0:").ServiceKey);
        var marker = BouquetEntry.Marker("Sport");
        Assert.True(marker.IsMarker);
        Assert.Null(marker.ServiceKey);
        // A marker serializes to a #SERVICE line ending in its text, followed by a #DESCRIPTION
        // with the same text.
        Assert.Equal("#NAME x\n#SERVICE 1:64:0:0:0:0:0:0:0:0::Sport\n#DESCRIPTION Sport\n",
            new Bouquet("f", "x", MediaKind.Tv) { Entries = { marker } }.Serialize());
        // A stream reference and a reference to another bouquet have no ServiceKey.
        Assert.Null(new BouquetEntry("4097:0:1:0:0:0:0:0:0:0:http%3a//x:Stream").ServiceKey);
        Assert.Null(new BouquetEntry("1:7:1:0:0:0:0:0:0:0:FROM BOUQUET \"x\"").ServiceKey);
    }

    [Fact]
    public void TheIndexListsItsBouquetFilesInOrder()
    {
        var bouquets = new[] { new Bouquet("userbouquet.b.radio", "B", MediaKind.Radio), new Bouquet("userbouquet.a.radio", "A", MediaKind.Radio) };
        var index = BouquetIndex.Serialize(MediaKind.Radio, bouquets);
        // The index lists the bouquets in the order given, not sorted by file name.
        Assert.StartsWith("#NAME User - Bouquets (Radio)\n#SERVICE 1:7:2:", index);
        Assert.Equal(["userbouquet.b.radio", "userbouquet.a.radio"], BouquetIndex.FileNames(index));
        // A name with no usable characters falls back to "bouquet" in the file name.
        Assert.Equal("userbouquet.bouquet.tv", BouquetIndex.NewFileName("!!", MediaKind.Tv, new HashSet<string>()));
    }

    [Fact]
    public void ServiceReferencesCompareWithoutCaseAndName()
    {
        // References match regardless of case and of any trailing name field, and two empty
        // strings do not match.
        Assert.True(ServiceRef.Same("1:0:19:2b66:437:1:c00000:0:0:0:", "1:0:19:2B66:437:1:C00000:0:0:0::Das Erste"));
        Assert.False(ServiceRef.Same("1:0:19:2B66:437:1:C00000:0:0:0:", "1:0:19:2B7A:437:1:C00000:0:0:0:"));
        Assert.False(ServiceRef.Same("", ""));
        // Normalized upper-cases the hex fields.
        Assert.Equal("1:0:19:2B66:437:1:C00000:0:0:0:", ServiceRef.Normalized("1:0:19:2b66:437:1:c00000:0:0:0:"));
    }
}

public class FilterAndTextTests
{
    /// <summary>
    /// A plain query matches anywhere, regardless of case. A leading * or % anchors the match at
    /// the end, * and % inside match any run of characters, and '.' is literal.
    /// </summary>
    [Theory]
    [InlineData("sport", "Sky Sport HD", true)]
    [InlineData("*sport", "Sky Sport HD", false)]
    [InlineData("%sport%", "Sky Sport HD", true)]
    [InlineData("sky*hd", "Sky Sport HD", true)]
    [InlineData("a.b", "aXb", false)]
    public void NameSearchTakesPercentAndStarAsWildcards(string query, string name, bool match)
        => Assert.Equal(match, ServiceFilter.Matcher(query)(name));

    /// <summary>
    /// Describe names the anchoring a query implies and returns null for a blank query.
    /// </summary>
    [Theory]
    [InlineData("sport", "Name enthält „sport“")]
    [InlineData("sport*", "Name beginnt mit „sport“")]
    [InlineData("%sport", "Name endet auf „sport“")]
    [InlineData("a*b", "Name passt auf Muster „a*b“")]
    [InlineData("  ", null)]
    public void DescribeSaysHowASearchIsRead(string query, string? text)
        => Assert.Equal(text, ServiceFilter.Describe(query, "Name"));

    [Fact]
    public void FilterFlagsHideWhatTheySay()
    {
        var list = ChannelList.Load(Temp.Sample());
        // The used keys come from both TV and radio bouquets, and OnlyUnused checks against this
        // set.
        var used = list.TvBouquets.Concat(list.RadioBouquets).SelectMany(b => b.Entries)
            .Select(e => e.ServiceKey).OfType<ServiceKey>().ToHashSet();
        string[] Names(ServiceFilter f) => [.. f.Apply(list.Services, used).Select(s => s.Name).Order()];

        Assert.Equal(["10992V SID 0x1", "Das Erste HD", "EPG Data", "München TV", "Sky Sport", "ZDF HD"], Names(new(Kind: MediaKind.Tv)));
        Assert.Equal(["Bayern 3"], Names(new(Kind: MediaKind.Radio)));
        Assert.Equal(["10992V SID 0x1", "München TV"], Names(new(Kind: MediaKind.Tv, HideData: true, Position: "13.0E")));
        // The flags combine, and here HideData, HideNameless and OnlyUnused together leave only
        // München TV.
        Assert.Equal(["München TV"], Names(new(Kind: MediaKind.Tv, HideData: true, HideNameless: true, OnlyUnused: true)));
        Assert.DoesNotContain("Sky Sport", Names(new(OnlyFreeToAir: true)));
        // ProviderQuery uses the same wildcards but matches the provider instead of the service
        // name.
        Assert.Equal(["Bayern 3", "Das Erste HD", "ZDF HD"], Names(new(ProviderQuery: "*d*")));
    }

    [Fact]
    public void FixFileRepairsMojibakeLineByLineAndCountsTheLines()
    {
        // Only the two garbled lines are changed and counted, "Café" is left alone, and the CRLF
        // is kept.
        var (content, count) = TextRepair.FixFile("MÃ¼nchen\r\nCafé\nÃ\u0096sterreich\n");
        Assert.Equal("München\r\nCafé\nÖsterreich\n", content);
        Assert.Equal(2, count);
    }

    [Fact]
    public void SatellitesMapPositionsToBandNames()
    {
        // Positions are in tenths of a degree and negative for west: -8 gives 0.8W and 192 gives
        // 19.2E. Entities are unescaped, and tags with a non-numeric position or no name attribute
        // are skipped.
        var bands = Satellites.Parse("<sat flags='0' name='Thor &amp; Intelsat (0.8W)' position='-8'/><sat name=\"Astra\" position=\"192\"><sat name=\"x\" position=\"abc\"><sat xname=\"y\" position=\"130\">");
        Assert.Equal(new Dictionary<string, string> { ["0.8W"] = "Thor & Intelsat (0.8W)", ["19.2E"] = "Astra" }, bands);
    }

    [Fact]
    public void PiconNamesComeFromTheFirstTenReferenceFields()
    {
        // A second name with the service type field set to 1 is offered as a fallback, and the
        // 4097 reference yields no names.
        Assert.Equal(["1_0_19_2B66_437_1_C00000_0_0_0.png", "1_0_1_2B66_437_1_C00000_0_0_0.png"],
            Picon.FileNames("1:0:19:2b66:437:1:c00000:0:0:0::Das Erste"));
        Assert.Empty(Picon.FileNames("4097:0:1:0:0:0:0:0:0:0:"));
        // CanonicalName upper-cases the hex and the extension, and a name with only nine fields,
        // or one with no reference pattern, gives null.
        Assert.Equal("1_0_1_2B66_437_1_C00000_0_0_0.png", Picon.CanonicalName("1_0_1_2b66_437_1_c00000_0_0_0.PNG"));
        Assert.Null(Picon.CanonicalName("1_0_1_2B66_437_1_C00000_0_0.png"));
        Assert.Null(Picon.CanonicalName("logo.png"));
    }

    [Fact]
    public void FormatFillsPlaceholdersInOrderAndByPosition()
    {
        // Plain %@ and %d fill in argument order, and %n$@ picks an argument by position. A
        // placeholder with no argument stays as written, and PlaceholderCount counts all three
        // forms, including %lld.
        Assert.Equal("a 1 b 2", Loc.F("a %@ b %d", 1, 2));
        Assert.Equal("2 vor 1", Loc.F("%2$@ vor %1$@", 1, 2));
        Assert.Equal("x %@", Loc.F("x %@"));
        Assert.Equal(3, Loc.PlaceholderCount("%@ %1$@ %lld"));
    }
}
