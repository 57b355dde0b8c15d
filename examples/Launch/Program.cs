using LorneTo.Core;
using LorneTo.Stubs;

// Run from the repo root: the stand-in site is served from stubs/site.
if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: Launch <launch link> [root folder]");
    return 2;
}
string root = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "LorneTo.Launch");
try
{
    LaunchLink link = await LaunchLink.Parse(args[0]).PrepareGuestAsync(CancellationToken.None, new GamesSite("stubs/site"));
    using Installer installer = new(root, new ConsoleProgress(), new GamesSite("stubs/site"));
    string executable = (await installer.InstallAsync(CancellationToken.None, link.Version))[link.Version];
    // The client is a Windows program, so its command line is printed instead of started.
    var start = link.CreateStartInfo(executable);
    Console.WriteLine(start.FileName);
    foreach (string argument in start.ArgumentList)
        Console.WriteLine("  " + argument);
    return 0;
}
catch (InvalidDataException exception)
{
    Console.Error.WriteLine(exception.Message);
    return 1;
}

// Reports on the caller's thread, so each report prints as it comes, in order.
sealed class ConsoleProgress : IProgress<InstallProgress>
{
    public void Report(InstallProgress value)
    {
        Console.WriteLine($"{value.Percent,3}% {value.Status}");
    }
}
