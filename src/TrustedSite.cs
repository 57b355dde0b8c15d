/*
 * Accepts an absolute http or https URL only when its host matches, its port is the scheme
 * default, and it has no user info or fragment; any other URL throws.
 */
using System;
using System.IO;

namespace LorneTo.Core;

public static class TrustedSite
{
    public const string Origin = "http://games.example";
    public const string DownloadRoot = Origin + "/UnsecuredContent/QUAVILIA/";

    public static void Validate(Uri uri)
    {
        if (!uri.IsAbsoluteUri ||
            !uri.Host.Equals("games.example", StringComparison.OrdinalIgnoreCase) ||
            uri.UserInfo.Length != 0 ||
            uri.Fragment.Length != 0 ||
            uri.Scheme is not ("http" or "https") ||
            !uri.IsDefaultPort)
        {
            throw new InvalidDataException(
                "QUAVILIA only accepts downloads and game URLs from games.example.");
        }
    }
}
