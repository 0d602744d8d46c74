/*
 * Lays out what an interrupted update leaves behind in a fresh copy of the built folder, starts
 * the launcher over it and checks what it restores, keeps or refuses. Update writes the plan, the
 * journal with its changed entries and, in the root, the handoff naming the plan's absolute path.
 * Backup stores earlier content and returns the hash a journal entry carries. Snapshot lets the
 * blocking and refusal tests assert that not a single file changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

public class RecoveryTests
{
    /// <summary>
    /// Forward slashes serve both as a journal path and as a part for Path.Combine.
    /// </summary>
    private const string Entry = "app/audioagent_unified_desktop.py";

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Lowercase hex of the UTF-8 bytes, the form written to backup_sha256.
    /// </summary>
    private static string Sha(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private static string Read(string root, string path) => File.ReadAllText(Path.Combine(root, path));

    /// <summary>
    /// Always reads update folder 1 under Updates.
    /// </summary>
    private static string State(string root)
        => JsonDocument.Parse(Read(root, "Updates/1/transaction/journal.json")).RootElement.GetProperty("state").GetString();

    /// <summary>
    /// Returns the id of a process that has already ended, the default pid for the handoff.
    /// </summary>
    private static int Exited()
    {
        using var process = Process.Start("true");
        process.WaitForExit();
        return process.Id;
    }

    /// <summary>Lays out update 1 under root/folder as the updater leaves it, and the handoff naming it.</summary>
    private static void Update(string root, string state, object[] changed, string folder = "Updates",
        string planRoot = null, int? pid = null, double started = 0)
    {
        // The plan names this copy as its root unless planRoot says otherwise.
        string plan = Path.Combine(root, folder, "1", "plan.json");
        Write(plan, JsonSerializer.Serialize(new { root = planRoot ?? root }));
        Write(Path.Combine(root, folder, "1", "transaction", "journal.json"), JsonSerializer.Serialize(new { state, changed }));
        Write(Path.Combine(root, ".audioagent-update.json"), JsonSerializer.Serialize(new { pid = pid ?? Exited(), started, plan }));
    }

    /// <summary>
    /// The backup mirrors the journal path under transaction/backup.
    /// </summary>
    private static string Backup(string root, string path, string text)
    {
        Write(Path.Combine(root, "Updates", "1", "transaction", "backup", path), text);
        return Sha(text);
    }

    /// <summary>
    /// Path plus content hash, sorted, so two snapshots are equal only when no file was added,
    /// removed or changed.
    /// </summary>
    private static List<string> Snapshot(string root) => Directory.GetFiles(root, "*", SearchOption.AllDirectories)
        .Select(file => file + " " + Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)))).Order().ToList();

    [Fact]
    public void InterruptedUpdateRollsBackInReverseOrder()
    {
        string root = Launcher.Root();
        string old = Read(root, Entry);
        Write(Path.Combine(root, Entry), "changed");
        Write(Path.Combine(root, "app", "added.py"), "added");
        Write(Path.Combine(root, "app", "twice.py"), "twice");
        // twice.py is first recorded as new and then as existing with backup "before". Undoing the
        // fourth entry restores "before", then undoing the third deletes it, so the file is absent
        // only if rollback runs in reverse order.
        Update(root, "applying", new object[]
        {
            new { path = Entry, existed = true, backup_sha256 = Backup(root, Entry, old) },
            new { path = "app/added.py", existed = false },
            new { path = "app/twice.py", existed = false },
            new { path = "app/twice.py", existed = true, backup_sha256 = Backup(root, "app/twice.py", "before") },
        });

        // No dialog is expected, and one would hang the launcher into its timeout.
        var result = Launcher.Run(root);

        Assert.Equal(0, result.Code);
        Assert.Contains("AudioArk desktop app in", result.Output);
        Assert.Equal(old, Read(root, Entry));
        Assert.False(File.Exists(Path.Combine(root, "app", "added.py")));
        Assert.False(File.Exists(Path.Combine(root, "app", "twice.py")));
        Assert.Equal("rolled_back", State(root));
        Assert.False(JsonDocument.Parse(Read(root, "Updates/1/result.json")).RootElement.GetProperty("ok").GetBoolean());
        Assert.False(File.Exists(Path.Combine(root, ".audioagent-update.json")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void RunningUpdaterBlocksTheStart(bool live)
    {
        string root = Launcher.Root();
        Write(Path.Combine(root, "app", "added.py"), "added");
        using var updater = Process.Start("sleep", "60");
        // With live false the pid is 0, but the start time is still the sleep process's, in
        // seconds since the Unix epoch; both cases must block.
        Update(root, "applying", new object[] { new { path = "app/added.py", existed = false } },
            pid: live ? updater.Id : 0, started: (updater.StartTime.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds);
        var before = Snapshot(root);

        var result = Launcher.Run(root, true);
        // Killed only after the run, so it is alive while the launcher checks it.
        updater.Kill();

        Assert.Equal("AudioArk 更新", result.Title);
        Assert.Equal(7, result.Code);
        // An equal snapshot shows added.py was not removed and the handoff stays.
        Assert.Equal(before, Snapshot(root));
    }

    [Fact]
    public void CompletedUpdateOnlyDropsTheHandoff()
    {
        string root = Launcher.Root();
        Write(Path.Combine(root, "app", "added.py"), "added");
        Update(root, "complete", new object[] { new { path = "app/added.py", existed = false } });
        // A complete journal with an ok result makes the launcher drop only the handoff; added.py
        // and the journal state stay.
        Write(Path.Combine(root, "Updates", "1", "result.json"), "{\"ok\":true}");

        Assert.Equal(0, Launcher.Run(root).Code);
        Assert.False(File.Exists(Path.Combine(root, ".audioagent-update.json")));
        Assert.Equal("added", Read(root, "app/added.py"));
        Assert.Equal("complete", State(root));
    }

    [Theory]
    [InlineData("plan outside the update folders")]
    [InlineData("plan of another install")]
    [InlineData("user data")]
    [InlineData("unmanaged file")]
    [InlineData("backup hash")]
    [InlineData("missing backup")]
    [InlineData("linked folder")]
    public void RefusedRecoveryLeavesEverything(string refusal)
    {
        string root = Launcher.Root();
        Write(Path.Combine(root, "app", "added.py"), "added");
        var changed = new List<object> { new { path = "app/added.py", existed = false } };
        string folder = "Updates", planRoot = root;
        switch (refusal)
        {
            case "plan outside the update folders": folder = "Elsewhere"; break;
            case "plan of another install": planRoot = Path.GetTempPath(); break;
            case "user data":
            case "unmanaged file":
                string path = refusal == "user data" ? "app/.runtime/model_cache/Presets/x.bin" : "app/sub/x.txt";
                Write(Path.Combine(root, path), "x");
                changed.Add(new { path, existed = false });
                break;
            // Appending a character makes the hash 65 hex digits long, so it matches no backup.
            case "backup hash": changed.Add(new { path = Entry, existed = true, backup_sha256 = Backup(root, Entry, "old") + "0" }); break;
            // The hash is right, but no backup file is written.
            case "missing backup": changed.Add(new { path = Entry, existed = true, backup_sha256 = Sha("old") }); break;
            case "linked folder":
                string elsewhere = Directory.CreateTempSubdirectory().FullName;
                Write(Path.Combine(elsewhere, "x.bin"), "x");
                // model_cache becomes a link to a folder outside the copy, and the journal entry
                // reaches a file through it.
                Directory.CreateSymbolicLink(Path.Combine(root, "app", ".runtime", "model_cache"), elsewhere);
                changed.Add(new { path = "app/.runtime/model_cache/x.bin", existed = false });
                break;
        }
        Update(root, "applying", changed.ToArray(), folder, planRoot);
        var before = Snapshot(root);

        var result = Launcher.Run(root, true);

        Assert.Equal("AudioArk 更新恢复", result.Title);
        Assert.Equal(8, result.Code);
        Assert.Equal(before, Snapshot(root));
    }
}
