using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

// One dialog at a time, so that xdotool closes the one this test opened.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Launcher
{
    private static readonly string Repository = typeof(Launcher).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Root").Value;

    private static readonly string Windows = Path.Combine(Repository, "stubs", "Windows");

    /// <summary>A fresh copy of the built folder, as the user unpacked it.</summary>
    public static string Root()
    {
        string build = Path.Combine(Repository, "build");
        string root = Path.Combine(Path.GetTempPath(), "audioark-" + Guid.NewGuid().ToString("N"));
        foreach (var file in Directory.GetFiles(build, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(root, Path.GetRelativePath(build, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        // A start of the build folder itself leaves its icon marker there.
        string branding = Path.Combine(root, "app", ".runtime", "branding");
        if (Directory.Exists(branding)) Directory.Delete(branding, true);
        return root;
    }

    /// <summary>
    /// Runs mono AudioArk.exe in root. With dialog, waits for its MessageBox, reads the title and
    /// presses Return; without, a window would hang the launcher into the timeout.
    /// </summary>
    public static (int Code, string Output, string Title) Run(string root, bool dialog = false,
        string systemRoot = null, params string[] args)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(root, "AudioArk.exe"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["SystemRoot"] = systemRoot ?? Windows;
        using var launcher = Process.Start(start);
        var output = launcher.StandardOutput.ReadToEndAsync();
        var error = launcher.StandardError.ReadToEndAsync();
        string title = null;
        if (dialog)
        {
            using var xdotool = Process.Start(new ProcessStartInfo("timeout",
                "30 xdotool search --sync --name ^AudioArk getwindowname %1 key --window %1 Return")
                { RedirectStandardOutput = true, RedirectStandardError = true });
            title = xdotool.StandardOutput.ReadToEnd().Trim();
            xdotool.WaitForExit();
        }
        if (!launcher.WaitForExit(60000))
        {
            launcher.Kill(true);
            throw new TimeoutException("AudioArk.exe did not exit");
        }
        // The stand-in app inherits the pipes, so these end when it has run too.
        return (launcher.ExitCode, output.Result + error.Result, title);
    }
}
