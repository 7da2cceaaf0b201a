using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

public class UpdaterTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary directory, which Dispose removes recursively so
    /// packages and targets never carry over between tests.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("etsomp").FullName;

    public void Dispose()
    {
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Returns as soon as the process is started and does not wait for it; the working directory
    /// decides where relative writes such as launched.txt land.
    /// </summary>
    private static Process Start(string file, string directory, params string[] arguments)
    {
        ProcessStartInfo info = new ProcessStartInfo(file, arguments);
        info.WorkingDirectory = directory;
        return Process.Start(info);
    }

    private static void RunUpdater(params string[] arguments)
    {
        // The updater binary is expected beside the test assemblies, and the test fails if it has
        // not exited within 60 seconds.
        Process updater = Start(Path.Combine(AppContext.BaseDirectory, "ETSOMP-Updater"), AppContext.BaseDirectory, arguments);
        Assert.True(updater.WaitForExit(60000));
    }

    private string MakePackage(params string[] names)
    {
        string package = Path.Combine(root, "package.zip");
        using (ZipArchive archive = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            foreach (string name in names)
            {
                ZipArchiveEntry entry = archive.CreateEntry(name);
                // The upper 16 bits of a zip entry's external attributes carry Unix mode bits, so
                // the extracted launcher script can be executed.
                if (name == "ETSOMP-launcher.exe")
                    entry.ExternalAttributes = 0x1ED << 16;
                using (StreamWriter writer = new StreamWriter(entry.Open()))
                {
                    // The launcher is a shell script that writes launched.txt into its working
                    // directory; every other entry holds "new" so replaced files differ from
                    // "old".
                    writer.Write(name == "ETSOMP-launcher.exe" ? "#!/bin/sh\necho ran > launched.txt\n" : "new");
                }
            }
        }
        return package;
    }

    private string MakeTarget()
    {
        string target = Path.Combine(root, "target");
        Directory.CreateDirectory(Path.Combine(target, "data"));
        return target;
    }

    [Fact]
    public void InstallWaitsForLauncherExtractsDeletesPackageAndStartsLauncher()
    {
        string target = MakeTarget();
        File.WriteAllText(Path.Combine(target, "data", "file.txt"), "old");
        string package = MakePackage("data/file.txt", "ETSOMP-Updater.exe", "ETSOMP-launcher.exe");
        // A two-second sleep acts as the running launcher whose PID is passed in; HasExited
        // afterwards shows the updater waited for it.
        Process launcher = Start("sleep", root, "2");

        RunUpdater(package, target, launcher.Id.ToString());

        Assert.True(launcher.HasExited);
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "data", "file.txt")));
        Assert.False(File.Exists(Path.Combine(target, "ETSOMP-Updater.exe")));
        Assert.False(File.Exists(package));
        string launched = Path.Combine(target, "launched.txt");
        // The launcher is started without being awaited, so poll up to 50 times at 100 ms, five
        // seconds in all, for its marker file.
        for (int i = 0; i < 50 && !File.Exists(launched); i++)
            Thread.Sleep(100);
        Assert.True(File.Exists(launched));
    }

    [Fact]
    public void InstallRefusesEscapingEntryAndPidThatIsNotANumber()
    {
        string target = MakeTarget();
        string package = MakePackage("ETSOMP-launcher.exe", "../outside.txt");

        // With a non-numeric PID, nothing may be written to the target.
        RunUpdater(package, target, "launcher");
        Assert.Empty(Directory.GetFiles(target));

        // An already exited PID is valid, so here only the escaping entry "../outside.txt" can
        // stop the install: nothing outside, no launch, package kept.
        Process exited = Start("true", root);
        exited.WaitForExit();
        RunUpdater(package, target, exited.Id.ToString());
        // Gives a wrongly started launcher time to write its marker before the checks.
        Thread.Sleep(1000);
        Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
        Assert.False(File.Exists(Path.Combine(target, "launched.txt")));
        Assert.True(File.Exists(package));
    }

    [Fact]
    public void CleanupWaitsForGameThenDeletesTempMods()
    {
        string game = Path.Combine(root, "game");
        string temp = Path.Combine(game, "modloader", "ETSOMP_TEMP_x");
        Directory.CreateDirectory(temp);
        Directory.CreateDirectory(Path.Combine(game, "modloader", "other"));
        File.WriteAllText(Path.Combine(temp, "mod.txt"), "mod");
        // A copy of sleep named gta_sa runs from the game directory for two seconds; the
        // assertions require the updater to have outlasted it.
        File.Copy("/bin/sleep", Path.Combine(game, "gta_sa"));
        Process gta = Start(Path.Combine(game, "gta_sa"), game, "2");

        RunUpdater("--cleanup-mods", game);

        Assert.True(gta.HasExited);
        Assert.False(Directory.Exists(temp));
        // Only the temporary mod folder is removed; sibling folders under modloader stay.
        Assert.True(Directory.Exists(Path.Combine(game, "modloader", "other")));
    }
}
