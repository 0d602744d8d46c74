/*
 * Starts fresh copies of the built folder through Launcher and checks the exit code, the output
 * and any dialog title. Each test changes only its own copy.
 */
using System.IO;
using System.Linq;
using Xunit;

public class LaunchTests
{
    [Fact]
    public void CheckLayoutHashesTheAppWithoutAWindow()
    {
        string root = Launcher.Root();
        Assert.Equal(0, Launcher.Run(root, args: "--check-layout").Code);
        string entry = Path.Combine(root, "app", "audioagent_unified_desktop.py");
        var bytes = File.ReadAllBytes(entry);
        // Flipping the lowest bit of the first byte keeps the file length, so only a content check
        // sees it: code 6 is expected, then code 3 once the file is deleted.
        bytes[0] ^= 1;
        File.WriteAllBytes(entry, bytes);
        Assert.Equal(6, Launcher.Run(root, args: "--check-layout").Code);
        File.Delete(entry);
        Assert.Equal(3, Launcher.Run(root, args: "--check-layout").Code);
    }

    [Fact]
    public void StartRunsTheAppInItsFolder()
    {
        string root = Launcher.Root();
        var result = Launcher.Run(root);
        Assert.Equal(0, result.Code);
        Assert.Contains("AudioArk desktop app in " + Path.Combine(root, "app") + " PYTHONDONTWRITEBYTECODE=1", result.Output);
    }

    [Fact]
    public void IconRefreshesOncePerVersion()
    {
        string root = Launcher.Root();
        var first = Launcher.Run(root);
        Assert.Equal(3, first.Output.Split('\n').Count(line => line.StartsWith("SHChangeNotify ")));
        Assert.Equal("1.3.23.0", File.ReadAllText(Path.Combine(root, "app", ".runtime", "branding", "explorer-icon-version.txt")));
        Assert.DoesNotContain("SHChangeNotify", Launcher.Run(root).Output);
    }

    [Fact]
    public void MissingVisualCRuntimeShowsADialog()
    {
        // SystemRoot points at the temp folder instead of the stub Windows folder; a dialog and
        // code 5 are expected.
        var result = Launcher.Run(Launcher.Root(), true, Path.GetTempPath());
        Assert.Equal("AudioArk 1.3.23", result.Title);
        Assert.Equal(5, result.Code);
    }

    [Fact]
    public void MissingEntryScriptShowsADialog()
    {
        string root = Launcher.Root();
        File.Delete(Path.Combine(root, "app", "audioagent_unified_desktop.py"));
        var result = Launcher.Run(root, true);
        Assert.Equal("AudioArk 1.3.23", result.Title);
        Assert.Equal(3, result.Code);
    }
}
