/*
 * Starts a bundled Python desktop program after a chain of checks, each failure ending with its
 * own exit code: 64-bit Windows, the runtime and entry script present, any interrupted update
 * recovered, the packaged files matching their recorded hashes, and the C++ runtime loadable. Main
 * runs these checks in that order, then starts pythonw.exe without waiting for it. Update recovery
 * and the Explorer icon refresh run only on a normal launch. The "--check-layout" mode shows no
 * dialogs and returns 0 once the hashes match.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

internal static class AudioAgentLauncher
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadLibraryEx(string name, IntPtr reserved, uint flags);

    [DllImport("kernel32.dll")]
    private static extern bool FreeLibrary(IntPtr module);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(uint events, uint flags, string item1, IntPtr item2);

    /// <summary>
    /// Reads the embedded manifest, whose lines have the form "relative/path|sha256hex", and checks
    /// that each listed file lies inside app and hashes to its value. A missing resource, a blank
    /// or malformed line, an escaping path or any mismatch returns false. An empty manifest returns
    /// true. IO errors propagate, and Main maps them to exit code 6.
    /// </summary>
    private static bool Integrity(string app)
    {
        using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("AudioAgent.Integrity"))
        {
            if (resource == null) return false;
            using (var reader = new StreamReader(resource))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var parts = line.Split('|');
                    // A blank line splits into one part, and a line with two '|' splits into
                    // three, so both fail here.
                    if (parts.Length != 2) return false;
                    string target = Path.GetFullPath(Path.Combine(app, parts[0].Replace('/', Path.DirectorySeparatorChar)));
                    // Appending the separator keeps a sibling folder such as "app2" from passing
                    // as inside "app", and it also rejects a path that resolves to app itself.
                    if (!target.StartsWith(Path.GetFullPath(app) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(target))
                        return false;
                    using (var sha = SHA256.Create())
                    using (var stream = File.OpenRead(target))
                    {
                        string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                        // The computed hex is lowercase and the comparison is exact, so manifest
                        // hashes must be lowercase with no trailing spaces.
                        if (actual != parts[1]) return false;
                    }
                }
            }
        }
        return true;
    }

    private static void RefreshIcon(string root, string app)
    {
        try
        {
            string cache = Path.Combine(app, ".runtime", "branding");
            Directory.CreateDirectory(cache);
            string marker = Path.Combine(cache, "explorer-icon-version.txt");
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // The marker holds the assembly version, so Explorer is notified once per version. A
            // version change or a deleted marker triggers it again.
            if (File.Exists(marker) && File.ReadAllText(marker) == version) return;
            // Notifies the shell that the executable's own item and the root folder changed
            // (SHCNE_UPDATEITEM and SHCNE_UPDATEDIR with SHCNF_PATHW paths), then sends a general
            // association change.
            SHChangeNotify(0x2000, 0x5, Assembly.GetExecutingAssembly().Location, IntPtr.Zero);
            SHChangeNotify(0x1000, 0x5, root, IntPtr.Zero);
            SHChangeNotify(0x08000000, 0, null, IntPtr.Zero);
            // The marker is written only after all three notifications, so an exception before
            // this point, which the catch swallows, leads to a retry on the next launch.
            File.WriteAllText(marker, version);
        }
        catch { }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string app = Path.Combine(root, "app");
        string runtime = Path.Combine(app, ".runtime", "python312", "pythonw.exe");
        string entry = Path.Combine(app, "audioagent_unified_desktop.py");
        // Only the exact single argument "--check-layout" selects this mode. Any other arguments
        // start a normal launch.
        bool layoutCheck = args.Length == 1 && args[0] == "--check-layout";

        if (!Environment.Is64BitOperatingSystem)
        {
            if (!layoutCheck) MessageBox.Show("AudioArk 需要 64 位 Windows。", "AudioArk 1.3.23");
            return 2;
        }
        if (!File.Exists(runtime) || !File.Exists(entry))
        {
            if (!layoutCheck) MessageBox.Show("请先完整解压 AudioArk 文件夹，再双击 AudioArk.exe。请勿只复制启动程序。", "AudioArk 1.3.23");
            return 3;
        }
        // Recovery runs before the integrity check, so files rolled back from an interrupted
        // update are the ones that get hashed. A false result means the updater still looks
        // active.
        if (!layoutCheck)
        {
            try
            {
                if (!UpdateRecovery.BeforeLaunch(root))
                {
                    MessageBox.Show("更新正在进行，请稍后重新打开。安装完成后会自动启动 AudioArk。",
                        "AudioArk 更新");
                    return 7;
                }
                RefreshIcon(root, app);
            }
            catch (Exception ex)
            {
                MessageBox.Show("上次更新未完成，恢复暂时失败：\n" + ex.Message + "\n请保留当前文件夹及更新缓存后重试。",
                    "AudioArk 更新恢复");
                return 8;
            }
        }
        try
        {
            if (!Integrity(app))
            {
                if (!layoutCheck) MessageBox.Show("程序文件缺失或已被修改，请重新解压官方用户包。您的素材和工程不会被删除。", "AudioArk 1.3.23");
                return 6;
            }
        }
        catch { return 6; }
        if (layoutCheck) return 0;

        // Loading msvcp140.dll with flag 0x800 (LOAD_LIBRARY_SEARCH_SYSTEM32) only probes whether
        // the runtime is installed system-wide, and the handle is freed at once.
        IntPtr vcRuntime = LoadLibraryEx("msvcp140.dll", IntPtr.Zero, 0x00000800);
        if (vcRuntime == IntPtr.Zero)
        {
            MessageBox.Show("这台电脑缺少 Microsoft Visual C++ x64 运行组件。\n请打开同目录的“使用说明.txt”，通过其中的微软官方链接安装，然后重新启动 AudioArk。",
                "AudioArk 1.3.23");
            return 5;
        }
        FreeLibrary(vcRuntime);

        try
        {
            // The entry path is quoted so spaces in the install folder survive. The variable stops
            // Python from writing bytecode caches into the app tree, and the launcher exits with 0
            // right after the start.
            var startInfo = new ProcessStartInfo(runtime, "\"" + entry + "\"");
            startInfo.WorkingDirectory = app;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"] = "1";
            Process.Start(startInfo);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("无法启动 AudioArk：\n" + ex.Message, "AudioArk 1.3.23");
            return 4;
        }
    }
}
