/*
 * Downloads, verifies and installs client packages described by a remote JSON manifest, and stages
 * launcher self-updates. Every network request goes through GetAsync, which follows redirects one
 * at a time and checks each hop with TrustedSite.Validate. The manifest is read once per instance,
 * validated, and then cached in loadedManifest for later calls. A package is streamed to a .part
 * file under a byte cap, checked against its SHA-256, extracted into a staging folder, and checked
 * again. It is then moved into a folder named after the version and a hash prefix, and older
 * folders for that version are deleted.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace LorneTo.Core;

public sealed class Installer : IDisposable
{
    /// <summary>
    /// Order matters: InstallStudiosAsync installs in this order, and InstallAsync lists these
    /// after the player versions.
    /// </summary>
    public static readonly IReadOnlyList<string> StudioVersions = Array.AsReadOnly(new[] { "Studio2016", "Studio2017", "Studio2018", "Studio2019" });
    /// <summary>
    /// One client is shared by every request. When no handler is passed, automatic redirects are
    /// off so that GetAsync can check each redirect target itself.
    /// </summary>
    private readonly HttpClient http;
    private readonly string root;
    private readonly IProgress<InstallProgress> progress;
    /// <summary>
    /// Set only after a manifest has been fetched and passed ValidateManifest. A failed read leaves
    /// it null, so the next call fetches again. Once set, it is never refreshed for the life of the
    /// instance.
    /// </summary>
    private DownloadManifest? loadedManifest;

    public Installer(string root, IProgress<InstallProgress> progress, HttpMessageHandler? handler = null)
    {
        // Resolved once, so every later path under root is absolute; RemoveSupersededClients
        // compares full paths.
        this.root = Path.GetFullPath(root);
        this.progress = progress;
        // A handler passed by the caller is used as given, so its own redirect setting decides
        // whether GetAsync ever sees 3xx responses.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false };
        http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(15) };
    }

    public void Dispose()
    {
        // The HttpClient was built with the handler constructor, so disposing it also disposes the
        // handler, including one passed by the caller.
        http.Dispose();
    }

    public static bool IsStudio(string version)
    {
        // Exact ordinal match, so "studio2016" returns false.
        return StudioVersions.Contains(version);
    }

    public async Task<Dictionary<string, string>> InstallStudiosAsync(CancellationToken cancellation)
    {
        DownloadManifest manifest = await ReadManifestAsync(cancellation);
        Dictionary<string, string> result = new();
        // Only versions the manifest publishes are installed. Each InstallAsync call returns a
        // map, and a later map overwrites an earlier one for the same key.
        foreach (string version in StudioVersions.Where(manifest.Clients.ContainsKey))
        {
            foreach (KeyValuePair<string, string> installedVersion in await InstallAsync(cancellation, version))
                result[installedVersion.Key] = installedVersion.Value;
        }
        return result;
    }

    private async Task<DownloadManifest> ReadManifestAsync(CancellationToken cancellation)
    {
        if (loadedManifest is not null)
            return loadedManifest;
        // The builder forces the HTTPS scheme, and Port -1 drops any explicit port so the scheme's
        // default port is used. The manifest is therefore never fetched over plain HTTP, whatever
        // DownloadRoot says.
        UriBuilder manifestUri = new(TrustedSite.DownloadRoot + "manifest.json") { Scheme = Uri.UriSchemeHttps, Port = -1 };
        using HttpResponseMessage response = await GetAsync(manifestUri.Uri, cancellation, requireHttps: true);
        // A declared length over 1 MiB is rejected before any body is read. A missing
        // Content-Length gives null, the comparison is false, and the read loop below enforces the
        // same cap.
        if (response.Content.Headers.ContentLength > 1024 * 1024)
            throw new InvalidDataException("The client manifest is too large.");
        await using Stream manifestStream = await response.Content.ReadAsStreamAsync(cancellation);
        await using MemoryStream manifestBuffer = new();
        byte[] manifestBytes = new byte[8192];
        int manifestRead;
        while ((manifestRead = await manifestStream.ReadAsync(manifestBytes, cancellation)) > 0)
        {
            // Example: with 1,048,000 bytes buffered, a read of 8,192 would pass 1,048,576, so it
            // throws before writing.
            if (manifestBuffer.Length + manifestRead > 1024 * 1024)
                throw new InvalidDataException("The client manifest is too large.");
            manifestBuffer.Write(manifestBytes, 0, manifestRead);
        }
        // A JSON body of null deserializes to null and is reported as an empty manifest.
        DownloadManifest manifest = JsonSerializer.Deserialize<DownloadManifest>(
            manifestBuffer.ToArray(),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
        ) ?? throw new InvalidDataException("The client manifest is empty.");
        ValidateManifest(manifest);
        // Caching happens only after validation, so a rejected manifest is never reused.
        loadedManifest = manifest;
        return manifest;
    }

    // We only hand off to a manifest-pinned package. Equal versions may
    // repair a damaged launcher because SHA-256 is the integrity authority.
    public async Task<string?> PrepareLauncherUpdateAsync(
        Version currentVersion, CancellationToken cancellation,
        string? currentExecutable = null)
    {
        DownloadManifest manifest = await ReadManifestAsync(cancellation);
        LauncherPackage? update = manifest.Launcher;
        // A missing or unparsable version throws instead of skipping the update.
        if (update?.Version is null || !Version.TryParse(update.Version, out Version? remoteVersion))
            throw new InvalidDataException("Launcher update metadata is missing. Please retry later.");
        // Version gives an unset Build or Revision the value -1, so 1.2 would sort below 1.2.0.0.
        // Normalizing both sides makes them compare equal.
        int comparison = Normalize(remoteVersion).CompareTo(Normalize(currentVersion));
        if (comparison < 0)
            return null;
        // For an equal version there is nothing to do when no executable path was given or its
        // hash matches. Otherwise the same version is downloaded again to repair the launcher.
        if (comparison == 0 && (currentExecutable is null || (await HashFileAsync(currentExecutable, cancellation)).Equals(update.Sha256, StringComparison.OrdinalIgnoreCase)))
            return null;
        Uri uri = new(update.Url, UriKind.Absolute);
        TrustedSite.Validate(uri);
        // These checks come before update.Sha256 is sliced for the file name and before
        // update.Bytes is used as a divisor. Passing them means a 64-character hex hash and a size
        // from 1 byte to 200 MiB.
        if (uri.Scheme != Uri.UriSchemeHttps || !IsHash(update.Sha256) || update.Bytes is < 1 or > 200 * 1024 * 1024)
            throw new InvalidDataException("Invalid launcher update metadata.");
        string updates = Path.Combine(root, "Updates");
        Directory.CreateDirectory(updates);
        // The name uses the first 16 lowercase hex characters of the hash, so the same package
        // always maps to the same file.
        string target = Path.Combine(updates, "QUAVILIA-" + update.Sha256[..16].ToLowerInvariant() + ".exe");
        // An intact earlier download is returned without any network request.
        if (File.Exists(target) && (await HashFileAsync(target, cancellation)).Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
            return target;
        string partial = target + ".part";
        try
        {
            progress.Report(new InstallProgress("Updating QUAVILIA ...", 0));
            using HttpResponseMessage response = await GetAsync(uri, cancellation, requireHttps: true);
            await using (Stream input = await response.Content.ReadAsStreamAsync(cancellation))
            await using (FileStream output = File.Create(partial))
            {
                byte[] buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, cancellation)) > 0)
                {
                    total += read;
                    // Reading stops as soon as the body passes the declared size, so an oversized
                    // response never fills the disk.
                    if (total > update.Bytes)
                        throw new InvalidDataException("Launcher update is too large.");
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
                    // Example: 50 MiB received of 200 MiB reports 25.
                    progress.Report(new InstallProgress("Updating QUAVILIA ...", (int)(total * 100 / update.Bytes)));
                }
                // A body shorter than declared counts as interrupted.
                if (total != update.Bytes)
                    throw new InvalidDataException("Launcher update was interrupted.");
            }
            if (!(await HashFileAsync(partial, cancellation)).Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Launcher update checksum mismatch.");
            // Only a file whose hash matched replaces the target, overwriting any older copy.
            File.Move(partial, target, true);
            return target;
        }
        finally
        {
            // After a successful move the partial file no longer exists, so this only removes
            // leftovers from a failure or cancellation.
            if (File.Exists(partial))
                File.Delete(partial);
        }
    }

    /// <summary>
    /// Returns a map from version to executable path. A null version means every supported version
    /// the manifest publishes.
    /// </summary>
    public async Task<Dictionary<string, string>> InstallAsync(CancellationToken cancellation, string? requestedVersion = null)
    {
        Directory.CreateDirectory(root);
        progress.Report(new InstallProgress("Loading QUAVILIA ...", 0));
        DownloadManifest manifest = await ReadManifestAsync(cancellation);
        Dictionary<string, string> clients = new();

        // 2016E is treated as 2016M; RemoveSupersededClients also removes old 2016E folders.
        if (requestedVersion == "2016E")
            requestedVersion = "2016M";
        string[] supportedVersions = ["2016M", "2017M", "2018M", "2019M", .. StudioVersions];
        string[] versions = requestedVersion is null
            ? supportedVersions.Where(manifest.Clients.ContainsKey).ToArray()
            : [requestedVersion];
        // A requested version must be both supported and published. With no request this never
        // throws, because the list was already filtered.
        if (versions.Any(version => !supportedVersions.Contains(version) || !manifest.Clients.ContainsKey(version)))
            throw new InvalidDataException("The selected client is not published on this server.");
        for (int index = 0; index < versions.Length; index++)
        {
            string version = versions[index];
            ClientPackage package = manifest.Clients[version];
            // The folder name is the version plus the first 12 hex characters of the package hash,
            // so a new package gets a new folder. RemoveSupersededClients matches exactly this
            // shape.
            string destination = Path.Combine(root, "Clients", version + "-" + package.Sha256[..12].ToLowerInvariant());
            string executableName = IsStudio(version) ? "RobloxStudioBeta.exe" : "RobloxPlayerBeta.exe";
            string executable = Path.Combine(destination, executableName);
            string packageMarker = Path.Combine(destination, ".quavilia-package");
            // Fast path: the marker holds this package's hash, the required files exist, and the
            // executable hash matches, so no download is needed.
            if (File.Exists(packageMarker) && await File.ReadAllTextAsync(packageMarker, cancellation) == package.Sha256 &&
                File.Exists(executable) && File.Exists(Path.Combine(destination, "AppSettings.xml")) &&
                Directory.Exists(Path.Combine(destination, "content")) &&
                (await HashFileAsync(executable, cancellation)).Equals(package.ExecutableSha256, StringComparison.OrdinalIgnoreCase))
            {
                // Cleanup still runs so that a removal left unfinished by an earlier run can
                // complete.
                RemoveSupersededClients(version, destination);
                clients[version] = executable;
                continue;
            }
            string downloads = Path.Combine(root, "Downloads");
            Directory.CreateDirectory(downloads);
            string archive = Path.Combine(downloads, version + ".zip.part");
            try
            {
                // Each version gets a 90/N share of 0–90. Example: with two versions, the second
                // starts at 45.
                progress.Report(new InstallProgress("Downloading QUAVILIA " + version + " ...", index * 90 / versions.Length));
                using (HttpResponseMessage download = await GetAsync(new Uri(package.Url), cancellation))
                {
                    // A mismatched declared length fails before any data is written. If the header
                    // is absent, the loop's checks apply instead.
                    if (download.Content.Headers.ContentLength is long length && length != package.Bytes)
                        throw new InvalidDataException("The client package size does not match its manifest.");
                    await using Stream source = await download.Content.ReadAsStreamAsync(cancellation);
                    await using (FileStream output = new(archive, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                    {
                        byte[] buffer = new byte[81920];
                        long bytes = 0;
                        int count;
                        while ((count = await source.ReadAsync(buffer, cancellation)) > 0)
                        {
                            bytes += count;
                            if (bytes > package.Bytes)
                                throw new InvalidDataException("The download exceeds its declared size.");
                            await output.WriteAsync(buffer.AsMemory(0, count), cancellation);
                            // Downloading fills 70 units of the share. Example: the first of two
                            // versions, half downloaded, gives (0 + 35) / 2 = 17.
                            progress.Report(new InstallProgress("Downloading QUAVILIA " + version + " ...", (index * 90 + (int)(bytes * 70 / package.Bytes)) / versions.Length));
                        }
                        if (bytes != package.Bytes)
                            throw new InvalidDataException("The client download was interrupted.");
                    }
                }
                progress.Report(new InstallProgress("Verifying QUAVILIA " + version + " ...", (index * 90 + 70) / versions.Length));
                if (!(await HashFileAsync(archive, cancellation)).Equals(package.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The client package checksum does not match. Please try again.");
                // The staging folder sits beside destination under a random suffix, so the final
                // Directory.Move stays on the same volume and parallel attempts do not collide.
                string staging = destination + ".install-" + Guid.NewGuid().ToString("N")[..8];
                Directory.CreateDirectory(staging);
                try
                {
                    progress.Report(new InstallProgress("Installing QUAVILIA " + version + " ...", (index * 90 + 80) / versions.Length));
                    await ExtractAsync(archive, staging, cancellation);
                    string extractedExecutable = Path.Combine(staging, executableName);
                    // The extracted executable is hashed separately, because the archive hash
                    // alone does not prove which file sits under the expected name.
                    if (!File.Exists(extractedExecutable) || !(await HashFileAsync(extractedExecutable, cancellation)).Equals(
                            package.ExecutableSha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("The client executable did not pass verification.");
                    if (!File.Exists(Path.Combine(staging, "AppSettings.xml")) || !Directory.Exists(Path.Combine(staging, "content")))
                        throw new InvalidDataException("The client package is incomplete.");
                    // The marker is written last, so a folder carries it only after every check
                    // has passed.
                    await File.WriteAllTextAsync(Path.Combine(staging, ".quavilia-package"), package.Sha256, cancellation);
                    // A destination that failed the fast-path check is deleted first, because
                    // Directory.Move needs the target to be absent.
                    if (Directory.Exists(destination))
                        Directory.Delete(destination, true);
                    Directory.Move(staging, destination);
                }
                finally
                {
                    // After a successful move the staging folder no longer exists, so only a
                    // failed attempt is removed here.
                    if (Directory.Exists(staging))
                        Directory.Delete(staging, true);
                }
                RemoveSupersededClients(version, destination);
                clients[version] = executable;
            }
            finally
            {
                // The downloaded archive is always deleted, whether installation succeeded or
                // failed.
                if (File.Exists(archive))
                    File.Delete(archive);
            }
        }
        // 90 is the top of the range used by the per-version shares.
        progress.Report(new InstallProgress("Loading QUAVILIA ...", 90));
        return clients;
    }

    // Updated clients live in immutable version folders. Removing superseded
    // owned folders after replacement keeps disk use bounded without deleting
    // user-owned files or unrelated content from a shared client version.
    private void RemoveSupersededClients(string version, string keep)
    {
        string clients = Path.Combine(root, "Clients");
        // Installing 2016M also removes folders left under the 2016E name.
        string[] versionAliases = version == "2016M" ? ["2016M", "2016E"] : [version];
        foreach (string candidate in Directory.EnumerateDirectories(clients))
        {
            // The folder just installed or verified is kept; full paths are compared
            // case-insensitively.
            if (Path.GetFullPath(candidate).Equals(Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase))
                continue;
            string candidateName = Path.GetFileName(candidate);
            // Only names of the form alias, a dash, then 12 hex digits qualify. Example:
            // "2017M-0123456789ab" has length 5 + 13 = 18 and matches, while "2017M-backup" is
            // skipped.
            if (!versionAliases.Any(alias => candidateName.StartsWith(alias + "-", StringComparison.OrdinalIgnoreCase) &&
                candidateName.Length == alias.Length + 13 && candidateName[(alias.Length + 1)..].All(Uri.IsHexDigit)))
                continue;
            // The pending marker lets a later run finish a deletion that stopped partway, even
            // after the folder's own .quavilia-package has already been deleted.
            string cleanupMarker = Path.Combine(clients, ".quavilia-cleanup-" + candidateName + ".pending");
            // Links and junctions are skipped before any marker is written or anything is deleted.
            if ((File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0)
                continue;
            // A folder qualifies only if it holds an install marker or has a cleanup already
            // pending.
            if (!File.Exists(Path.Combine(candidate, ".quavilia-package")) && !File.Exists(cleanupMarker))
                continue;
            // The pending marker is written before deleting, so it survives if the delete stops
            // partway.
            File.WriteAllText(cleanupMarker, candidateName);
            progress.Report(new InstallProgress("Removing old QUAVILIA " + version + " ...", 89));
            try
            {
                Directory.Delete(candidate, true);
                File.Delete(cleanupMarker);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The exception leaves InstallAsync, so the caller gets no client map even though
                // the new folder is already in place.
                throw new IOException("The new QUAVILIA version is installed, but Windows could not remove the old version. Close old QUAVILIA game or Studio windows and run QUAVILIA again to finish updating.", exception);
            }
        }
    }

    private async Task<HttpResponseMessage> GetAsync(Uri uri, CancellationToken cancellation, bool requireHttps = false)
    {
        const int maxRedirects = 5;
        // At most six requests are sent; a redirect from the sixth ends the loop and throws.
        for (int redirect = 0; redirect <= maxRedirects; redirect++)
        {
            // Every hop is checked, including the first URI.
            TrustedSite.Validate(uri);
            if (requireHttps && uri.Scheme != Uri.UriSchemeHttps)
                throw new InvalidDataException("Launcher metadata and updates require HTTPS.");
            using HttpRequestMessage request = new(HttpMethod.Get, uri);
            if (requireHttps)
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            // Only headers are awaited, so callers stream the body. The caller owns the returned
            // response and must dispose it.
            HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
            if (response.StatusCode is System.Net.HttpStatusCode.MovedPermanently or System.Net.HttpStatusCode.Redirect or System.Net.HttpStatusCode.SeeOther or System.Net.HttpStatusCode.TemporaryRedirect or System.Net.HttpStatusCode.PermanentRedirect)
            {
                Uri? location = response.Headers.Location;
                response.Dispose();
                if (location is null)
                    throw new HttpRequestException("The server returned an invalid redirect.");
                // A relative Location is resolved against the current URI.
                uri = new Uri(uri, location);
                continue;
            }
            try
            {
                response.EnsureSuccessStatusCode();
                return response;
            }
            catch
            {
                // A response with an error status is disposed before the exception is rethrown.
                response.Dispose();
                throw;
            }
        }
        throw new HttpRequestException("Too many download redirects.");
    }

    // Apply the release policy before any package is downloaded or executed.
    public static void ValidateManifest(DownloadManifest manifest)
    {
        if (manifest.SchemaVersion != 1 || manifest.Clients is null)
            throw new InvalidDataException("Unsupported QUAVILIA manifest.");
        // 2017M and 2018M must both be present and non-null.
        foreach (string requiredVersion in new[] { "2017M", "2018M" })
        {
            if (!manifest.Clients.TryGetValue(requiredVersion, out ClientPackage? requiredPackage) || requiredPackage is null)
                throw new InvalidDataException("Both 2017M and 2018M are required.");
            // A relative or malformed URL throws UriFormatException from the Uri constructor.
            TrustedSite.Validate(new Uri(requiredPackage.Url, UriKind.Absolute));
            // Allowed size is 1 byte to 1 GiB, and both hashes must be 64 hex characters.
            if (requiredPackage.Bytes is < 1 or > 1024L * 1024 * 1024 || !IsHash(requiredPackage.Sha256) || !IsHash(requiredPackage.ExecutableSha256))
                throw new InvalidDataException("Invalid package metadata.");
        }
        foreach (ClientPackage package in manifest.Clients.Values)
        {
            TrustedSite.Validate(new Uri(package.Url, UriKind.Absolute));
            if (package.Bytes is < 1 or > 1024L * 1024 * 1024 || !IsHash(package.Sha256) || !IsHash(package.ExecutableSha256))
                throw new InvalidDataException("Invalid package metadata.");
        }
    }

    private static bool IsHash(string value)
    {
        // A null value gives false; both letter cases are accepted.
        return value?.Length == 64 && value.All(Uri.IsHexDigit);
    }

    internal static Version Normalize(Version v)
    {
        // Example: 1.2 becomes 1.2.0.0.
        return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
    }

    public static async Task<string> HashFileAsync(string file, CancellationToken cancellation = default)
    {
        await using FileStream stream = File.OpenRead(file);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellation);
        // Returns lowercase hex; callers compare it case-insensitively.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static async Task ExtractAsync(string archive, string destination, CancellationToken cancellation = default)
    {
        // The trailing separator stops a sibling such as "client2" from passing the prefix check
        // for "client".
        string prefix = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using ZipArchive zip = ZipFile.OpenRead(archive);
        long total = 0;
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        if (zip.Entries.Count > 100000)
            throw new InvalidDataException("Too many files in the client archive.");
        foreach (ZipArchiveEntry entry in zip.Entries)
        {
            cancellation.ThrowIfCancellationRequested();
            string relative = entry.FullName.Replace('\\', '/');
            // Rejects rooted paths, colons, ".." segments, entries whose Unix mode in the high 16
            // bits marks a symbolic link, and duplicate names ignoring case.
            if (relative.StartsWith('/') || relative.Contains(':') ||
                relative.Split('/').Any(part => part == "..") ||
                ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 || !names.Add(relative)) // symbolic link
                throw new InvalidDataException("Unsafe client archive entry.");
            string target = Path.GetFullPath(Path.Combine(prefix, relative));
            // Checked again after normalization, in case a name resolves outside the folder by
            // other means.
            if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Archive path escapes the client folder.");
            // The total uses each entry's declared uncompressed length, capped at 2 GiB.
            total += entry.Length;
            if (total > 2L * 1024 * 1024 * 1024)
                throw new InvalidDataException("The extracted client is too large.");
            // A name ending in a slash is a directory entry.
            if (relative.EndsWith('/'))
            {
                Directory.CreateDirectory(target);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using Stream source = entry.Open();
            // CreateNew throws if the file already exists, so no entry can overwrite another.
            await using FileStream output = new(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
            await source.CopyToAsync(output, cancellation);
        }
    }
}
