using LorneTo.Stubs;

namespace LorneTo.Core.Tests;

public sealed class LaunchLinkTests : SiteTests
{
    const string PlaceLauncher = "http://games.example/Game/PlaceLauncher.ashx?request=RequestGame&placeId=1818";
    /// <summary>
    /// The guest form of the link: gameinfo carries "guest-Male" instead of a ticket, and the URL
    /// is left unescaped.
    /// </summary>
    const string GuestLink = "quavilia-player:1+launchmode:play+gameinfo:guest-Male+placelauncherurl:" + PlaceLauncher + "+clientversion:2017M";

    [Fact]
    public void ParseReadsAGoodLink()
    {
        // Parse must accept an escaped URL and "Play" in any case, and the test expects version
        // 2016E to read as 2016M.
        LaunchLink link = LaunchLink.Parse("quavilia-player:1+launchmode:Play+gameinfo:ticket-1+placelauncherurl:" +
            Uri.EscapeDataString(PlaceLauncher) + "+clientversion:2016E");

        Assert.Equal("2016M", link.Version);
        Assert.Equal("ticket-1", link.Ticket);
        Assert.Equal(PlaceLauncher, link.PlaceLauncher.AbsoluteUri);
    }

    [Theory]
    [InlineData("other-player:1+launchmode:play+gameinfo:t+placelauncherurl:" + PlaceLauncher + "+clientversion:2017M")]
    [InlineData("quavilia-player:1+launchmode:play+LaunchMode:play+gameinfo:t+placelauncherurl:" + PlaceLauncher + "+clientversion:2017M")]
    [InlineData("quavilia-player:1+launchmode:edit+gameinfo:t+placelauncherurl:" + PlaceLauncher + "+clientversion:2017M")]
    [InlineData("quavilia-player:1+launchmode:play+gameinfo:t+placelauncherurl:" + PlaceLauncher + "+clientversion:2015M")]
    [InlineData("quavilia-player:1+launchmode:play+gameinfo:t+placelauncherurl:http://other.example/Game/PlaceLauncher.ashx+clientversion:2017M")]
    [InlineData("quavilia-player:1+launchmode:play+gameinfo:t+placelauncherurl:http://games.example/Game/Join.ashx+clientversion:2017M")]
    [InlineData("quavilia-player:1+launchmode:play+gameinfo:t\n+placelauncherurl:" + PlaceLauncher + "+clientversion:2017M")]
    public void ParseRefusesBadLinks(string raw)
    {
        Assert.Throws<InvalidDataException>(() => LaunchLink.Parse(raw));
    }

    [Theory]
    [InlineData("2017M")]
    [InlineData("2019M")]
    public async Task CreateStartInfoBuildsTheClientCommandLine(string version)
    {
        using Installer installer = NewInstaller();
        // 2017M is installed even for the 2019M link, since CreateStartInfo only needs an
        // executable path.
        string executable = (await installer.InstallAsync(CancellationToken.None, "2017M"))["2017M"];
        LaunchLink link = LaunchLink.Parse(GuestLink.Replace("2017M", version));

        var start = link.CreateStartInfo(executable);

        string[] arguments = ["-a", "http://games.example/Login/Negotiate.ashx", "-j", PlaceLauncher, "-t", "guest-Male"];
        // A 2019M link gets "--play" in front of the same arguments.
        Assert.Equal(version == "2019M" ? ["--play", .. arguments] : arguments, start.ArgumentList);
        Assert.Equal(Path.GetDirectoryName(executable), start.WorkingDirectory);
        // The `with` copy skips Parse, so this shows CreateStartInfo checks the place launcher
        // host itself.
        Assert.Throws<InvalidDataException>(() => (link with { PlaceLauncher = new Uri("http://other.example/") }).CreateStartInfo(executable));
    }

    [Theory]
    [InlineData("http")]
    [InlineData("https")]
    public async Task PrepareGuestAsyncSwapsAGuestLinkForTheServersTicket(string scheme)
    {
        LaunchLink link = await LaunchLink.Parse(GuestLink.Replace("http:", scheme + ":")).PrepareGuestAsync(CancellationToken.None, new GamesSite(Site));

        Assert.Matches("^GUEST_[0-9A-F]{64}$", link.Ticket);
        Assert.Equal(scheme, link.PlaceLauncher.Scheme);
        // The guest ticket is added to the existing query as guestTicket.
        Assert.Equal("?request=RequestGame&placeId=1818&guestTicket=" + link.Ticket, link.PlaceLauncher.Query);
    }

    [Fact]
    public async Task PrepareGuestAsyncKeepsOtherLinksAndRefusesAGuestLinkWithoutAPlace()
    {
        LaunchLink member = LaunchLink.Parse(GuestLink.Replace("guest-Male", "ticket-1"));
        // A link that already has a member ticket comes back as the same instance.
        Assert.Same(member, await member.PrepareGuestAsync(CancellationToken.None, new GamesSite(Site)));

        LaunchLink noPlace = LaunchLink.Parse(GuestLink.Replace("&placeId=1818", ""));
        await Assert.ThrowsAsync<InvalidDataException>(() => noPlace.PrepareGuestAsync(CancellationToken.None, new GamesSite(Site)));
    }

    [Theory]
    [InlineData("http://other.example/x")]
    [InlineData("http://games.example:8080/x")]
    [InlineData("http://user@games.example/x")]
    [InlineData("http://games.example/x#part")]
    [InlineData("ftp://games.example/x")]
    public void TrustedSiteRefusesOtherAddresses(string uri)
    {
        Assert.Throws<InvalidDataException>(() => TrustedSite.Validate(new Uri(uri)));
    }
}
