using LorneTo.Stubs;

namespace LorneTo.Core.Tests;

/// <summary>
/// Gives each test a temporary folder holding the launcher root, and the stand-in site over
/// stubs/site or over a copy of it that the test changes.
/// </summary>
public abstract class SiteTests : IDisposable
{
    protected static readonly string Site = Path.Combine(AppContext.BaseDirectory, "site");
    protected static readonly string Published = Path.Combine("UnsecuredContent", "QUAVILIA");
    protected readonly string Temp = Directory.CreateTempSubdirectory("lorneto-").FullName;
    protected string Root => Path.Combine(Temp, "root");

    protected Installer NewInstaller(string? site = null)
    {
        return new Installer(Root, new Progress<InstallProgress>(), new GamesSite(site ?? Site));
    }

    protected string CopySite()
    {
        string copy = Path.Combine(Temp, "site");
        foreach (string file in Directory.EnumerateFiles(Site, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(copy, Path.GetRelativePath(Site, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        return copy;
    }

    public void Dispose()
    {
        Directory.Delete(Temp, true);
    }
}
