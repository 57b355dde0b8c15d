/*
 * Turns a custom-scheme launch link into a record of client version, ticket and launcher URL, and
 * then into process start settings. The expected order is Parse, then PrepareGuestAsync, then
 * CreateStartInfo. PrepareGuestAsync swaps a guest placeholder ticket for one issued by the guest
 * session service. Parse and CreateStartInfo both check the launcher URL with
 * TrustedSite.Validate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LorneTo.Core;

public sealed record LaunchLink(string Version, string Ticket, Uri PlaceLauncher)
{
    /// <summary>
    /// Drawn once per process from 1 to 9999, since the upper bound is exclusive. Every guest
    /// session request in a run therefore sends the same number.
    /// </summary>
    static readonly int GuestNumber = RandomNumberGenerator.GetInt32(1, 10000);

    /// <summary>
    /// Only these two exact placeholder tickets count as guest; any other ticket is returned
    /// unchanged.
    /// </summary>
    public bool IsGuest => Ticket is "guest-Male" or "guest-Female";

    public async Task<LaunchLink> PrepareGuestAsync(CancellationToken cancellation, HttpMessageHandler? handler = null)
    {
        if (!IsGuest)
            return this;

        // Keeps only pairs named placeId, in any case; pairs without '=' are dropped. For
        // "?request=RequestGame&placeId=42" the result is one entry, {"placeId","42"}.
        var parts = PlaceLauncher.Query.TrimStart('?').Split('&')
            .Select(x => x.Split('=', 2))
            .Where(x => x.Length == 2)
            .Where(x => x[0].Equals("placeId", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // A missing or repeated placeId, a non-numeric value or an id of zero or less rejects the
        // link.
        if (parts.Length != 1 || !long.TryParse(parts[0][1], out var placeId) || placeId <= 0)
            throw new InvalidDataException("Guest game is missing.");

        using var http = handler is null
            ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            : new HttpClient(handler);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("LorneTo/1.3.0");
        // Ticket[6..] removes the six-character prefix, so the body carries "Male" or "Female".
        using var response = await http.PostAsJsonAsync("https://games.example/guest/session",
            new { PlaceId = placeId, Gender = Ticket[6..], Number = GuestNumber }, cancellation);
        if (!response.IsSuccessStatusCode)
            throw new IOException("Guest access is unavailable. Please check the game and GuestEnabled setting.");

        // A null body or a null Ticket gives null, which the shape check below rejects.
        var ticket = (await response.Content.ReadFromJsonAsync<GuestSession>(cancellation))?.Ticket;
        // The ticket must be exactly 70 characters: "GUEST_" followed by 64 uppercase hex digits.
        // Lowercase hex fails.
        if (ticket is not { Length: 70 } || !ticket.StartsWith("GUEST_", StringComparison.Ordinal) ||
            ticket.AsSpan(6).IndexOfAnyExcept("0123456789ABCDEF") >= 0)
            throw new InvalidDataException("Invalid guest session response.");

        // Port -1 removes any explicit port. The query is rebuilt from scratch, so only these
        // three parameters remain.
        var builder = new UriBuilder(PlaceLauncher) { Port = -1, Query = $"request=RequestGame&placeId={placeId}&guestTicket={ticket}" };
        // Returns a copy; the original record keeps the placeholder ticket.
        return this with { Ticket = ticket, PlaceLauncher = builder.Uri };
    }

    sealed record GuestSession(string Ticket);

    /// <summary>
    /// Expects a scheme, a colon, then '+'-separated name:value fields.
    /// </summary>
    public static LaunchLink Parse(string raw)
    {
        if (raw.Length > 16 * 1024 || raw.Any(char.IsControl))
            throw new InvalidDataException("Invalid QUAVILIA game link.");

        int colon = raw.IndexOf(':');
        // The scheme is compared case-insensitively. A link with no colon gets an empty scheme and
        // is rejected.
        string scheme = colon < 0 ? "" : raw[..colon].ToLowerInvariant();
        if (scheme is not ("quavilia-player" or "pekora-player"))
            throw new InvalidDataException("This is not a QUAVILIA game link.");

        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in raw[(colon + 1)..].Split('+', StringSplitOptions.RemoveEmptyEntries))
        {
            int split = pair.IndexOf(':');
            // Skips pairs with no name, where the colon is missing or comes first, and pairs named
            // "1". Names ignore case, so "LaunchMode" and "launchmode" count as duplicates.
            if (split <= 0 || pair[..split] == "1")
                continue;
            if (!fields.TryAdd(pair[..split], pair[(split + 1)..]))
                throw new InvalidDataException("Duplicate launch link field.");
        }

        if (!fields.TryGetValue("launchmode", out var mode) || !mode.Equals("play", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Only Play links are supported.");
        if (!fields.TryGetValue("clientversion", out var requested))
            throw new InvalidDataException("Client version is missing.");

        // Maps a requested client to the build that runs it; for example "2016e" becomes "2016E"
        // and runs 2016M.
        string version = requested.ToUpperInvariant() switch
        {
            "2016E" or "2016M" => "2016M",
            "2017L" or "2017M" => "2017M",
            "2018M" => "2018M",
            "2019M" => "2019M",
            _ => throw new InvalidDataException("Supported clients: 2016M, 2017M, 2018M and 2019M.")
        };
        if (!fields.TryGetValue("gameinfo", out var ticket) || string.IsNullOrWhiteSpace(ticket))
            throw new InvalidDataException("Game ticket is missing.");
        if (!fields.TryGetValue("placelauncherurl", out var rawUrl))
            throw new InvalidDataException("Place launcher URL is missing.");
        // Tries the raw value first, then the percent-decoded one, so an escaped
        // "http%3A%2F%2F..." still parses.
        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var launchUri) &&
            !Uri.TryCreate(Uri.UnescapeDataString(rawUrl), UriKind.Absolute, out launchUri))
            throw new InvalidDataException("Invalid game URL.");

        TrustedSite.Validate(launchUri);
        if (!launchUri.AbsolutePath.Equals("/Game/PlaceLauncher.ashx", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Unexpected game endpoint.");
        if (ticket.Length > 8192)
            throw new InvalidDataException("Game ticket is too long.");

        return new LaunchLink(version, ticket, launchUri);
    }

    public ProcessStartInfo CreateStartInfo(string executable)
    {
        // Checked again because the constructor or a with-expression can create a record that
        // never went through Parse.
        TrustedSite.Validate(PlaceLauncher);

        var start = new ProcessStartInfo(executable)
        {
            WorkingDirectory = Path.GetDirectoryName(executable)!,
            UseShellExecute = false
        };
        // Only the 2019M client gets the leading --play flag.
        if (Version == "2019M") start.ArgumentList.Add("--play");
        start.ArgumentList.Add("-a");
        // The absolute path replaces the launcher's path and query but keeps its scheme and host.
        start.ArgumentList.Add(new Uri(PlaceLauncher, "/Login/Negotiate.ashx").AbsoluteUri);
        start.ArgumentList.Add("-j");
        start.ArgumentList.Add(PlaceLauncher.AbsoluteUri);
        start.ArgumentList.Add("-t");
        start.ArgumentList.Add(Ticket);
        return start;
    }
}
