using System;
using System.IO;
using System.Text;
using Xunit;

public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// Sixty-four lowercase hex characters, the shape of a published sha256 value. The 'ABC' case
    /// below shows that a shorter value is refused.
    /// </summary>
    const string Hash = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
    const string Client = "<File path='Raiderz_mc.exe' sha256='" + Hash + "' bytes='1'/>";
    const string Index = "<File path='fileindex.msf' sha256='" + Hash + "' bytes='1'/>";
    /// <summary>
    /// The trailing space lets Preload and Open append their mode attribute directly.
    /// </summary>
    const string Public = "channel='origins-public' build='40672' sequence='1' ";
    const string Preload = Public + "mode='preload'";
    const string Open = Public + "mode='open'";
    /// <summary>
    /// The GUID gives each instance a distinct folder, so tests never see each other's root, feed
    /// or game files.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
    readonly Installation installation;

    public LauncherTests() { Directory.CreateDirectory(dir); installation = new Installation(Path.Combine(dir, "root"), Path.Combine(dir, "feed")); }
    public void Dispose() { Directory.Delete(dir, true); }

    // Each file is "path=content".
    static void Write(string folder, string[] files)
    {
        foreach (string file in files)
        {
            // Splits at the first '=', so "data/a.dat=a" yields the relative path data/a.dat and
            // the content "a"; any later '=' stays in the content.
            string path = Path.Combine(folder, file.Substring(0, file.IndexOf('=')));
            // Needed for nested entries such as data/a.dat, since WriteAllText does not create
            // folders.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, file.Substring(file.IndexOf('=') + 1));
        }
    }

    void Publish(int sequence, params string[] files)
    {
        string game = Path.Combine(dir, "game");
        // Clearing the previous game folder makes each publish list only the files given now.
        // Files dropped from a later release are then absent from its manifest.
        if (Directory.Exists(game)) Directory.Delete(game, true);
        Write(game, files);
        // Always publishes in open mode with this server and port 7404, the values the first test
        // reads back as RealmOpen and Port.
        Publisher.Publish(game, installation.Feed, sequence, "open", "realm.game-service.example", "7404");
    }

    // As the form does it: Latest, then Missing, then Update with what is missing.
    void Install(int sequence, params string[] files)
    {
        Publish(sequence, files);
        Release release = installation.Latest();
        // Update gets only what Missing returned, so files that already match are not fetched
        // again.
        installation.Update(release, installation.Missing(release, delegate { }), delegate { });
    }

    string Installed(string name) { return File.ReadAllText(Path.Combine(installation.Game, name)); }

    [Fact]
    public void CheckFindsEveryFileMissingUntilAllAreInPlace()
    {
        string[] files = { "Raiderz_mc.exe=client", "fileindex.msf=index", "data/a.dat=a" };
        Publish(1, files);
        Release release = installation.Latest();
        Assert.True(release.RealmOpen);
        Assert.Equal(7404, release.Port);
        // Before anything is written, all three files count as missing. Once the same contents sit
        // under Game, none do.
        Assert.Equal(3, installation.Missing(release, delegate { }).Count);
        Write(installation.Game, files);
        Assert.Empty(installation.Missing(release, delegate { }));
    }

    [Theory]
    [InlineData("channel='origins-beta' build='40672' sequence='1' mode='preload'", Client + Index, "A public Windows release is required.")]
    [InlineData("channel='origins-public' build='40673' sequence='1' mode='preload'", Client + Index, "Invalid public realm configuration.")]
    [InlineData(Open + " server='realm.elsewhere.example' port='7404'", Client + Index, "Invalid public realm configuration.")]
    [InlineData(Open + " server='realm.game-service.example' port='0'", Client + Index, "Invalid public realm configuration.")]
    [InlineData(Preload + " server='realm.game-service.example' port='7404'", Client + Index, "Invalid public realm configuration.")]
    [InlineData(Preload, Client + Index + "<File path='data/../x' sha256='" + Hash + "' bytes='1'/>", "Invalid package entry.")]
    [InlineData(Preload, Client + Index + "<File path='RAIDERZ_MC.EXE' sha256='" + Hash + "' bytes='1'/>", "Invalid package entry.")]
    [InlineData(Preload, Client + Index + "<File path='x' sha256='ABC' bytes='1'/>", "Invalid package entry.")]
    [InlineData(Preload, Client, "Incomplete release.")]
    [InlineData(Preload, Index, "Incomplete release.")]
    public void ParseRefusesReleasesOutsideTheRules(string attributes, string files, string message)
    {
        byte[] manifest = Encoding.UTF8.GetBytes("<Release " + attributes + ">" + files + "</Release>");
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Release.Parse(Publisher.Sign(manifest))).Message);
    }

    [Fact]
    public void ParseRefusesAManifestChangedAfterSigning()
    {
        byte[] signed = Encoding.UTF8.GetBytes("<Release " + Preload + ">" + Client + Index + "</Release>");
        // Swaps the signed Base64 data for a manifest whose sequence '1' became '9' but keeps the
        // old signature. The build '40672' has no quoted '1', so only the sequence changes.
        string envelope = Encoding.UTF8.GetString(Publisher.Sign(signed)).Replace(Convert.ToBase64String(signed),
            Convert.ToBase64String(Encoding.UTF8.GetBytes("<Release " + Preload.Replace("'1'", "'9'") + ">" + Client + Index + "</Release>")));
        Assert.Equal("This release has an invalid signature.",
            Assert.Throws<InvalidDataException>(() => Release.Parse(Encoding.UTF8.GetBytes(envelope))).Message);
    }

    [Fact]
    public void LatestRefusesPlainHttpElsewhereAndAnEmptyFeed()
    {
        Assert.Equal("The update address must use HTTPS.",
            Assert.Throws<InvalidDataException>(() => new Installation(dir, "http://downloads.example/feed").Latest()).Message);
        // An empty feed address is refused with its own message, separate from the HTTP one.
        Assert.Equal("Choose the update folder.", Assert.Throws<DirectoryNotFoundException>(() => new Installation(dir, "").Latest()).Message);
    }

    [Fact]
    public void InstallPutsEveryFileUnderClientAndRecordsTheRelease()
    {
        Install(1, "Raiderz_mc.exe=client", "fileindex.msf=index", "data/a.dat=a");
        Assert.Equal("client", Installed("Raiderz_mc.exe"));
        Assert.Equal("index", Installed("fileindex.msf"));
        Assert.Equal("a", Installed(Path.Combine("data", "a.dat")));
        // The installed record keeps the exact envelope bytes read from the feed.
        Assert.Equal(File.ReadAllBytes(Path.Combine(installation.Feed, "release.xml")), installation.Installed().Envelope);
    }

    [Fact]
    public void UpdateReplacesChangedFilesDropsUntouchedObsoleteOnesAndRefusesAnOlderRelease()
    {
        Install(1, "Raiderz_mc.exe=client", "fileindex.msf=index", "old.dat=old", "edited.dat=edited");
        // Release 2 leaves out both old.dat and edited.dat. The untouched old.dat is deleted,
        // while the edit the user made to edited.dat survives.
        File.WriteAllText(Path.Combine(installation.Game, "edited.dat"), "mine");
        Install(2, "Raiderz_mc.exe=client 2", "fileindex.msf=index");
        Assert.Equal("client 2", Installed("Raiderz_mc.exe"));
        Assert.False(File.Exists(Path.Combine(installation.Game, "old.dat")));
        Assert.Equal("mine", Installed("edited.dat"));
        // Sequence 1 is refused once sequence 2 is installed.
        Assert.Equal("This update source contains an older release.",
            Assert.Throws<InvalidDataException>(() => Install(1, "Raiderz_mc.exe=client", "fileindex.msf=index")).Message);
    }

    [Fact]
    public void UpdateRefusesAnObjectLongerThanSignedOrWithAnotherHash()
    {
        Install(1, "Raiderz_mc.exe=client", "fileindex.msf=index");
        Publish(2, "Raiderz_mc.exe=client 2", "fileindex.msf=index");
        Release release = installation.Latest();
        var missing = installation.Missing(release, delegate { });
        string dest = Path.Combine(installation.Game, "Raiderz_mc.exe");
        foreach (var bad in new[] { Tuple.Create("client 2 and more", "File exceeds its signed size: Raiderz_mc.exe"),
            Tuple.Create("client 3", "File verification failed: Raiderz_mc.exe") })
        {
            // Only the client changed in release 2, so missing[0] is the client's object, "client
            // 2", 8 bytes. It is overwritten first with 17 bytes, more than signed, then with 8
            // bytes of other content. After each refusal the old client is intact and no
            // .origins-part file remains.
            File.WriteAllText(Path.Combine(installation.Feed, "objects", missing[0].Hash), bad.Item1);
            Assert.Equal(bad.Item2, Assert.Throws<InvalidDataException>(() => installation.Update(release, missing, delegate { })).Message);
            Assert.Equal("client", File.ReadAllText(dest));
            Assert.False(File.Exists(dest + ".origins-part"));
        }
    }
}
