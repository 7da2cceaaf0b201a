/*
 * Runs as a helper process in one of two modes. With "--cleanup-mods" and a game folder, it waits
 * for that folder's gta_sa process to start and exit, then deletes leftover ETSOMP_TEMP_* folders
 * under modloader. Otherwise it takes a zip package, a target folder and a launcher process id,
 * waits for the launcher to exit, extracts the package over the target and restarts the launcher.
 * An access error during install relaunches it through runas once. All other failures are
 * swallowed, so it exits silently.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;

internal static class Updater
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Cleanup mode is checked first because it needs only two arguments, while update mode
        // needs three.
        if (args.Length >= 2 && string.Equals(args[0], "--cleanup-mods", StringComparison.OrdinalIgnoreCase))
        {
            CleanupModsAfterGame(args[1]);
            return;
        }

        if (args.Length < 3)
            return;

        string package = Path.GetFullPath(args[0]);
        string target = Path.GetFullPath(args[1]);
        int launcherPid;
        if (!int.TryParse(args[2], out launcherPid) || !File.Exists(package) || !Directory.Exists(target))
            return;

        try
        {
            // Waits at most 30 seconds for the launcher to exit so its files are no longer in use;
            // a process that is already gone throws, and that is ignored.
            try { Process.GetProcessById(launcherPid).WaitForExit(30000); } catch { }
            Thread.Sleep(600);
            InstallPackage(package, target);
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = Path.Combine(target, "ETSOMP-launcher.exe");
            info.WorkingDirectory = target;
            info.UseShellExecute = true;
            Process.Start(info);
        }
        catch (UnauthorizedAccessException)
        {
            // The "--elevated" flag stops an elevated copy that fails again from relaunching
            // itself endlessly.
            if (args.Length > 3 && args[3] == "--elevated")
                return;
            try
            {
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = Process.GetCurrentProcess().MainModule.FileName;
                // The elevated copy gets 0 as the pid because the launcher has already been waited
                // for, and any error from waiting on it is caught on its own.
                info.Arguments = Quote(package) + " " + Quote(target) + " 0 --elevated";
                info.Verb = "runas";
                info.UseShellExecute = true;
                Process.Start(info);
            }
            catch { }
        }
        catch { }
    }

    private static void CleanupModsAfterGame(string gamePathArgument)
    {
        string gamePath;
        try { gamePath = Path.GetFullPath(gamePathArgument); } catch { return; }
        if (!Directory.Exists(gamePath))
            return;
        Process game = null;
        // The game must appear within 3 minutes; the loop polls every 500 ms until then.
        DateTime startDeadline = DateTime.UtcNow.AddMinutes(3);
        while (DateTime.UtcNow < startDeadline && game == null)
        {
            foreach (Process process in Process.GetProcessesByName("gta_sa"))
            {
                try
                {
                    // Matching on the executable's folder limits this to the game in gamePath.
                    // Processes whose MainModule can't be read throw and are skipped.
                    if (string.Equals(Path.GetDirectoryName(process.MainModule.FileName), gamePath, StringComparison.OrdinalIgnoreCase))
                    {
                        game = process;
                        break;
                    }
                }
                catch { }
            }
            if (game == null)
                Thread.Sleep(500);
        }
        try
        {
            // If no game was found, cleanup starts after the pause without waiting.
            if (game != null)
                game.WaitForExit();
        }
        catch { }
        Thread.Sleep(1200);
        string modloaderPath = Path.Combine(gamePath, "modloader");
        // Makes up to 30 passes, one second apart. A pass where any delete fails, such as on a
        // locked folder, sets waiting and retries. A pass with no failures returns.
        for (int attempt = 0; attempt < 30; attempt++)
        {
            bool waiting = false;
            try
            {
                if (Directory.Exists(modloaderPath))
                {
                    foreach (string directory in Directory.GetDirectories(modloaderPath, "ETSOMP_TEMP_*"))
                    {
                        try { Directory.Delete(directory, true); }
                        catch { waiting = true; }
                    }
                }
            }
            catch { waiting = true; }
            if (!waiting)
                return;
            Thread.Sleep(1000);
        }
    }

    private static void InstallPackage(string package, string target)
    {
        // The trailing separator stops a target like C:\Game from also accepting paths under
        // C:\GameX.
        string prefix = target.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using (ZipArchive archive = ZipFile.OpenRead(package))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string destination = Path.GetFullPath(Path.Combine(prefix, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                // An entry that resolves outside the target, for example through "..", aborts the
                // whole install; files already extracted stay in place.
                if (!destination.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Unsafe update path.");
                // An entry with an empty Name is a directory entry.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(destination);
                    continue;
                }
                // The updater's own executable is skipped because it is the running process.
                if (string.Equals(Path.GetFileName(destination), "ETSOMP-Updater.exe", StringComparison.OrdinalIgnoreCase))
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                entry.ExtractToFile(destination, true);
            }
        }
        // The package is deleted only after every entry has been extracted.
        try { File.Delete(package); } catch { }
    }

    private static string Quote(string value)
    {
        // Drops embedded quotes and doubles trailing backslashes so the closing quote is not
        // escaped, e.g. C:\Game\ becomes "C:\Game\\".
        string text = value.Replace("\"", "");
        return "\"" + text + new string('\\', text.Length - text.TrimEnd('\\').Length) + "\"";
    }
}
