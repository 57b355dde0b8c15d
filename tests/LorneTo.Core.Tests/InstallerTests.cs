using System.IO.Compression;

namespace LorneTo.Core.Tests;

public sealed class InstallerTests : SiteTests
{
    static readonly string Hash = new('a', 64);
    /// <summary>
    /// A package whose URL is on games.example and whose hash fields hold a well-formed 64-digit
    /// value, so each case below can break exactly one rule with a `with` copy.
    /// </summary>
    static readonly ClientPackage Package = new("http://games.example/UnsecuredContent/QUAVILIA/2017M.zip", Hash, 1, Hash);

    [Fact]
    public void ValidateManifestRefusesBadManifests()
    {
        static DownloadManifest Manifest(int schema, params (string Version, ClientPackage Package)[] clients) =>
            new(schema, clients.ToDictionary(client => client.Version, client => client.Package));

        // Schema 1 listing both 2017M and 2018M is the accepted baseline; each later case changes
        // one thing from it.
        Installer.ValidateManifest(Manifest(1, ("2017M", Package), ("2018M", Package)));
        Assert.Throws<InvalidDataException>(() => Installer.ValidateManifest(Manifest(2, ("2017M", Package), ("2018M", Package))));
        // Dropping 2018M is refused, so the test expects both of these versions to be present.
        Assert.Throws<InvalidDataException>(() => Installer.ValidateManifest(Manifest(1, ("2017M", Package))));
        // A bad hash is refused even on an extra client, so every listed package is checked, not
        // only the required ones.
        Assert.Throws<InvalidDataException>(() => Installer.ValidateManifest(
            Manifest(1, ("2017M", Package), ("2018M", Package), ("Studio2019", Package with { Sha256 = "not a hash" }))));
        Assert.Throws<InvalidDataException>(() => Installer.ValidateManifest(
            Manifest(1, ("2017M", Package), ("2018M", Package with { Url = "http://other.example/2018M.zip" }))));
    }

    [Fact]
    public async Task ExtractAsyncExtractsAGoodZipAndRefusesUnsafeEntries()
    {
        // Each entry's text is its own name, which lets the assertion below match file content to
        // the path it was extracted to.
        string Zip(string name, params string[] entries)
        {
            string archive = Path.Combine(Temp, name + ".zip");
            using ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create);
            foreach (string entry in entries)
            {
                using StreamWriter writer = new(zip.CreateEntry(entry).Open());
                writer.Write(entry);
            }
            return archive;
        }

        string good = Path.Combine(Temp, "good");
        await Installer.ExtractAsync(Zip("good", "AppSettings.xml", "content/a.txt"), good);
        Assert.Equal("content/a.txt", File.ReadAllText(Path.Combine(good, "content", "a.txt")));
        Assert.True(File.Exists(Path.Combine(good, "AppSettings.xml")));

        await Assert.ThrowsAsync<InvalidDataException>(() => Installer.ExtractAsync(Zip("escape", "../a.txt"), Path.Combine(Temp, "escape")));
        // The two names differ only in case and would collide on a case-insensitive file system.
        await Assert.ThrowsAsync<InvalidDataException>(() => Installer.ExtractAsync(Zip("repeat", "a.txt", "A.txt"), Path.Combine(Temp, "repeat")));
    }

    [Fact]
    public async Task InstallAsyncInstallsEveryPublishedClient()
    {
        using Installer installer = NewInstaller();

        Dictionary<string, string> clients = await installer.InstallAsync(CancellationToken.None);

        Assert.Equal(["2017M", "2018M", "Studio2019"], clients.Keys.Order());
        foreach ((string version, string executable) in clients)
        {
            string folder = Path.GetDirectoryName(executable)!;
            // Each client folder must sit directly under Root/Clients, named "<version>-" plus a
            // suffix.
            Assert.Equal(Path.Combine(Root, "Clients"), Path.GetDirectoryName(folder));
            Assert.StartsWith(version + "-", Path.GetFileName(folder));
            Assert.True(File.Exists(executable));
            // The marker file `.quavilia-package` must begin with the folder name's last 12
            // characters, which ties the folder to its package.
            Assert.StartsWith(Path.GetFileName(folder)[^12..], File.ReadAllText(Path.Combine(folder, ".quavilia-package")));
        }
    }

    [Fact]
    public async Task InstallAsyncRefusesAnUnpublishedVersionBeforeDownloading()
    {
        using Installer installer = NewInstaller();

        await Assert.ThrowsAsync<InvalidDataException>(() => installer.InstallAsync(CancellationToken.None, "2019M"));
        // No Downloads folder proves the unpublished version was refused before any download
        // began.
        Assert.False(Directory.Exists(Path.Combine(Root, "Downloads")));
    }

    [Fact]
    public async Task InstallAsyncReusesAVerifiedInstall()
    {
        string site = CopySite();
        using Installer first = NewInstaller(site);
        string executable = (await first.InstallAsync(CancellationToken.None, "2017M"))["2017M"];
        // Deleting the package from the copied site means the second Installer can only succeed by
        // reusing the first install.
        File.Delete(Path.Combine(site, Published, "2017M.zip"));

        using Installer second = NewInstaller(site);
        Assert.Equal(executable, (await second.InstallAsync(CancellationToken.None, "2017M"))["2017M"]);
    }

    [Fact]
    public async Task InstallAsyncRemovesOnlyOlderFoldersItOwns()
    {
        // The owned folder has a marker file and the foreign one does not; only the owned one
        // should be removed.
        string owned = Path.Combine(Root, "Clients", "2017M-000000000000");
        string foreign = Path.Combine(Root, "Clients", "2017M-111111111111");
        Directory.CreateDirectory(owned);
        Directory.CreateDirectory(foreign);
        File.WriteAllText(Path.Combine(owned, ".quavilia-package"), Hash);
        using Installer installer = NewInstaller();

        await installer.InstallAsync(CancellationToken.None, "2017M");

        Assert.False(Directory.Exists(owned));
        Assert.True(Directory.Exists(foreign));
    }

    [Fact]
    public async Task InstallAsyncRefusesAPackageThatFailsItsHash()
    {
        string site = CopySite();
        string package = Path.Combine(site, Published, "2017M.zip");
        byte[] bytes = File.ReadAllBytes(package);
        // Flipping one bit of the last byte must fail the hash check; the test then expects no
        // `.part` file and no Clients folder left behind.
        bytes[^1] ^= 1;
        File.WriteAllBytes(package, bytes);
        using Installer installer = NewInstaller(site);

        await Assert.ThrowsAsync<InvalidDataException>(() => installer.InstallAsync(CancellationToken.None, "2017M"));
        Assert.Empty(Directory.EnumerateFiles(Root, "*.part", SearchOption.AllDirectories));
        Assert.False(Directory.Exists(Path.Combine(Root, "Clients")));
    }

    [Fact]
    public async Task InstallStudiosAsyncInstallsOnlyStudios()
    {
        using Installer installer = NewInstaller();

        Dictionary<string, string> studios = await installer.InstallStudiosAsync(CancellationToken.None);

        Assert.Equal(["Studio2019"], studios.Keys);
        Assert.Single(Directory.GetDirectories(Path.Combine(Root, "Clients")));
    }

    [Fact]
    public async Task PrepareLauncherUpdateAsyncPreparesOnlyANewerOrRepairedLauncher()
    {
        using Installer installer = NewInstaller();
        string published = Path.Combine(Site, Published, "QUAVILIA.exe");
        string hash = await Installer.HashFileAsync(published);

        string? update = await installer.PrepareLauncherUpdateAsync(new Version(1, 3, 0), CancellationToken.None);

        // The update file is named from the first 16 hex digits of the published launcher's hash.
        Assert.Equal(Path.Combine(Root, "Updates", "QUAVILIA-" + hash[..16] + ".exe"), update);
        Assert.Equal(File.ReadAllBytes(published), File.ReadAllBytes(update!));
        // At 1.4.0 with a current file matching the published bytes, nothing is prepared; at 1.5.0
        // nothing is prepared either.
        Assert.Null(await installer.PrepareLauncherUpdateAsync(new Version(1, 4, 0), CancellationToken.None, published));
        Assert.Null(await installer.PrepareLauncherUpdateAsync(new Version(1, 5, 0), CancellationToken.None));
        // At 1.4.0 with a current file whose bytes differ, the same update path comes back, so a
        // mismatched launcher is repaired.
        Assert.Equal(update, await installer.PrepareLauncherUpdateAsync(new Version(1, 4, 0), CancellationToken.None, Path.Combine(Site, Published, "2017M.zip")));
    }
}
