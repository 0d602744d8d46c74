/*
 * Rolls back an interrupted update before launch, driven by a handoff JSON in the install root. If
 * the recorded updater process is still alive, it reports that launch must wait. Otherwise it
 * loads the plan from one of three allowed update caches, confirms that the plan belongs to this
 * root, and reads the transaction journal. Any journal state except complete-with-success or
 * rolled_back has its changed files undone in reverse order from hash-checked backups. Every path
 * passes through Target and Inside, which allow only program files and reject user-data names,
 * escapes and reparse points. Errors propagate to the caller and leave the handoff in place.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class UpdateRecovery
{
    /// <summary>
    /// Deserializes a whole JSON file, up to 32 MiB, into a dictionary. With JavaScriptSerializer,
    /// nested objects arrive as dictionaries and arrays as ArrayList, which the journal's "changed"
    /// cast relies on.
    /// </summary>
    private static Dictionary<string, object> Read(string path)
    {
        var serializer = new JavaScriptSerializer();
        serializer.MaxJsonLength = 32 * 1024 * 1024;
        return serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
    }

    /// <summary>
    /// C:\A\b becomes \\?\C:\A\b and \\server\share\x becomes \\?\UNC\server\share\x. Already
    /// prefixed paths pass through unchanged, so calling this twice is harmless, and so does every
    /// path where the separator is not '\', since the prefix is Windows' own.
    /// </summary>
    private static string Extended(string path)
    {
        if (path.StartsWith(@"\\?\") || Path.DirectorySeparatorChar != '\\') return path;
        return path.StartsWith(@"\\") ? @"\\?\UNC\" + path.Substring(2) : @"\\?\" + path;
    }

    /// <summary>
    /// Resolves path and requires it to lie under root, comparing both in extended form with root
    /// forced to end in one separator. It then walks up from the path's directory to root itself,
    /// and the "- 1" lets the loop reach root without its trailing separator. Any existing
    /// directory on the way that is a reparse point, or an existing target file that is one, raises
    /// an IOException.
    /// </summary>
    private static string Inside(string root, string path)
    {
        root = Extended(Path.GetFullPath(root)).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        path = Extended(Path.GetFullPath(path));
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new IOException("更新恢复路径无效");
        for (var directory = new FileInfo(path).Directory;
             directory != null && directory.FullName.Length >= root.Length - 1;
             directory = directory.Parent)
        {
            if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("更新恢复路径不能经过链接目录");
        }
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("更新目标不能是链接");
        return path;
    }

    /// <summary>
    /// Maps a journal path such as "app/main.py" to an absolute path under root, and only for files
    /// the updater is allowed to manage. Names with a backslash, a colon, a leading '/' or a ".."
    /// segment are rejected. So is any segment that names user data, compared without regard to
    /// case.
    /// </summary>
    private static string Target(string root, string name)
    {
        string[] parts = name.Split('/');
        if (name.Contains(@"\") || name.Contains(":") || name.StartsWith("/") || Array.IndexOf(parts, "..") >= 0)
            throw new IOException("更新文件名无效");
        foreach (var part in parts)
        {
            if (Array.IndexOf(new[] { "data_v06", "projects_v06", "vst", "audioagent_output", "settings_v06.json",
                "account.dat", "account.bak", "presets", "logs", "audioagent_boot.json" }, part.ToLowerInvariant()) >= 0)
                throw new IOException("不能恢复或覆盖用户数据");
        }
        // Only the two launcher executables at the root and direct children of app with script or
        // extension suffixes count, so "app/main.py" passes but "app/ui/main.py" does not.
        bool managed = name == "AudioAgent.exe" || name == "AudioArk.exe"
            || (parts.Length == 2 && parts[0] == "app" && Array.IndexOf(new[]
                {".pyd",".py",".js",".css",".html",".lua"}, Path.GetExtension(name).ToLowerInvariant()) >= 0);
        // For "app/.venv/Lib/site-packages/torch/__init__.py" the parts are 6, parts[4] is
        // "torch", and the file is managed. A dist-info folder such as "torch-2.1.0.dist-info"
        // matches the regex. This assignment replaces the earlier result, and these prefix checks
        // are case-sensitive.
        if (name.StartsWith("app/.venv/Lib/site-packages/", StringComparison.Ordinal) && parts.Length > 5)
        {
            string packageName = parts[4];
            managed = Array.IndexOf(new[] { "torch", "torchaudio", "torchvision", "functorch", "torchgen", "nvidia" },
                    packageName) >= 0
                || Regex.IsMatch(packageName,
                    @"^(torch|torchaudio|torchvision)-[a-zA-Z0-9_.+\-]+\.dist-info$");
        }
        managed = managed || name.StartsWith("app/.runtime/model_cache/", StringComparison.Ordinal)
            || name.StartsWith("app/.runtime/models/opus-mt-", StringComparison.Ordinal);
        if (!managed) throw new IOException("不允许恢复此文件：" + name);
        return Inside(root, Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
    }

    /// <summary>
    /// Returns lowercase hex with no dashes, the same form the journal's backup_sha256 values are
    /// compared against.
    /// </summary>
    private static string Hash(string path)
    {
        using (var sha = SHA256.Create())
        using (var file = File.OpenRead(path))
        {
            return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Writes UTF-8 text to a sibling ".recover-part" file, flushes it to disk, then swaps it in
    /// with File.Replace, or with Move when no file exists yet. An interruption therefore leaves
    /// the old file whole, and a stale part file is overwritten next time.
    /// </summary>
    private static void Write(string path, string text)
    {
        string part = path + ".recover-part";
        byte[] data = Encoding.UTF8.GetBytes(text);
        using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            file.Write(data, 0, data.Length);
            file.Flush(true);
        }
        if (File.Exists(path)) File.Replace(part, path, null);
        else File.Move(part, path);
    }

    public static bool BeforeLaunch(string root)
    {
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        string handoff = Path.Combine(root, ".audioagent-update.json");
        // No handoff means no update was pending, so launch proceeds at once.
        if (!File.Exists(handoff)) return true;
        var info = Read(handoff);
        // A missing "pid" key throws here, and Main reports that as a failed recovery. A null pid
        // converts to 0 and takes the age check below.
        int pid = Convert.ToInt32(info["pid"]);
        // A live process with this pid, started within 10 seconds of the recorded Unix-seconds
        // "started", is taken as the updater still running. The time check stops a reused pid from
        // blocking launch. A vanished pid throws ArgumentException, one that exits before its start
        // time is read throws InvalidOperationException, and one that may not be opened (such as a
        // protected process) throws Win32Exception; none of these is the updater, so recovery proceeds.
        // Without a pid, a handoff written under 30 seconds ago counts as in progress.
        if (pid > 0)
        {
            try
            {
                var process = Process.GetProcessById(pid);
                double started = (process.StartTime.ToUniversalTime()
                    - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                if (!process.HasExited && Math.Abs(started - Convert.ToDouble(info["started"])) < 10)
                    return false;
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            catch (Win32Exception) { }
        }
        else if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(handoff)).TotalSeconds < 30) return false;

        // Validate handoff only against the known update cache layouts.
        string fallback = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "AudioAgent", "Updates");
        // The plan must sit under root\Updates, root\.audioagent-updates or the per-user
        // LocalAppData cache. A path outside all three falls to the last Inside call and throws.
        string plan = Path.GetFullPath(Convert.ToString(info["plan"]));
        string visible = Path.GetFullPath(Path.Combine(root, "Updates")) + Path.DirectorySeparatorChar;
        string hidden = Path.GetFullPath(Path.Combine(root, ".audioagent-updates")) + Path.DirectorySeparatorChar;
        string planPath = plan.StartsWith(visible, StringComparison.OrdinalIgnoreCase)
            ? Inside(Path.Combine(root, "Updates"), plan)
            : plan.StartsWith(hidden, StringComparison.OrdinalIgnoreCase)
                ? Inside(Path.Combine(root, ".audioagent-updates"), plan)
                : Inside(fallback, plan);
        var planInfo = Read(planPath);
        // Windows paths are case-insensitive.
        if (!string.Equals(Path.GetFullPath(Convert.ToString(planInfo["root"])).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new IOException("更新记录属于其他安装目录");
        string updateDir = Path.GetDirectoryName(planPath);
        string stateDir = Path.Combine(updateDir, "transaction");
        string journalPath = Path.Combine(stateDir, "journal.json");
        string resultPath = Path.Combine(updateDir, "result.json");
        // Without a journal nothing was recorded as changed, so only the handoff is removed.
        if (File.Exists(journalPath))
        {
            var journal = Read(journalPath);
            string state = Convert.ToString(journal["state"]);
            // A "complete" state whose result file is missing or not ok is still rolled back
            // below, because only "rolled_back" skips the undo.
            if (state == "complete" && File.Exists(resultPath) && Convert.ToBoolean(Read(resultPath)["ok"]))
            {
                File.Delete(handoff);
                return true;
            }
            if (state != "rolled_back")
            {
                var changed = (ArrayList)journal["changed"];
                // Walking backwards undoes later changes first. If a path appears twice, the
                // earliest entry's backup, which holds the pre-update file, is applied last.
                for (int i = changed.Count - 1; i >= 0; i--)
                {
                    var item = (Dictionary<string, object>)changed[i];
                    string relative = Convert.ToString(item["path"]);
                    string target = Target(root, relative);
                    if (Convert.ToBoolean(item["existed"]))
                    {
                        string backup = Inside(stateDir, Path.Combine(stateDir,
                            "backup", relative.Replace('/', Path.DirectorySeparatorChar)));
                        string expected = Convert.ToString(item["backup_sha256"]);
                        // When the backup is gone but the target already hashes to the expected
                        // value, the file counts as restored. This lets an interrupted rollback be
                        // run again.
                        if (File.Exists(backup))
                        {
                            if (Hash(backup) != expected) throw new IOException("恢复副本校验失败");
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            File.Copy(backup, target, true);
                        }
                        else if (!File.Exists(target) || Hash(target) != expected)
                            throw new IOException("恢复副本缺失");
                    }
                    else if (File.Exists(target))
                        File.Delete(target);
                }
                // The journal is marked rolled_back before the result is written. A crash between
                // the two leaves a journal that later runs skip, and then the handoff is deleted.
                journal["state"] = "rolled_back";
                Write(journalPath, new JavaScriptSerializer().Serialize(journal));
                Write(resultPath, "{\"ok\":false,\"error\":\"上次更新中断，已恢复更新前版本，可重新下载更新。\"}");
            }
        }
        File.Delete(handoff);
        return true;
    }
}
