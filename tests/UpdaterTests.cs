/*
 * Runs the built AppUpdater as a separate dotnet process with a process id, zip path, install
 * folder and program name, then checks the files it leaves and the log it writes. Zip archives are
 * built in each test, and a sleeping or already finished process supplies the id to wait on. The
 * success test checks waiting, overwriting, skipping an entry that climbs out of the install
 * folder, deleting the zip and starting the program. The error test checks three logged failures.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

// One class, so xunit runs these one at a time: they share updater_log.txt.
public class UpdaterTests
{
    /// <summary>
    /// The updater writes this log next to its dll, and each run's log is read only after the
    /// process has exited.
    /// </summary>
    static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "updater_log.txt");

    // Starts the built updater the way the main app does and returns its log.
    static string RunUpdater(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "AppUpdater.dll") } };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using (Process updater = Process.Start(start))
        {
            // Fails the test if the updater runs longer than 60 seconds, for example if it keeps
            // waiting on the given process id.
            Assert.True(updater.WaitForExit(60000), "updater did not exit");
        }
        return File.ReadAllText(LogPath);
    }

    static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid());
        Directory.CreateDirectory(folder);
        return folder;
    }

    static void AddEntry(ZipArchive zip, string name, string text, bool executable = false)
    {
        ZipArchiveEntry entry = zip.CreateEntry(name);
        // Octal 100755 is a regular file with mode rwxr-xr-x; zip stores the Unix mode in the
        // upper 16 bits of the external attributes.
        if (executable) entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
        using var writer = new StreamWriter(entry.Open());
        writer.Write(text);
    }

    /// <summary>
    /// Returns the id of a process that has already finished, so the updater has nothing to wait
    /// for.
    /// </summary>
    static int ExitedPid()
    {
        using Process done = Process.Start("true");
        done.WaitForExit();
        return done.Id;
    }

    [Fact]
    public void WaitsUnpacksDeletesZipAndRestartsApp()
    {
        string folder = NewFolder();
        string install = Path.Combine(folder, "install");
        Directory.CreateDirectory(install);
        File.WriteAllText(Path.Combine(install, "old.txt"), "old");
        string zipPath = Path.Combine(folder, "update.zip");
        using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            AddEntry(zip, "data/new.txt", "new");
            AddEntry(zip, "old.txt", "replaced");
            // This relative entry points outside the install folder, so it must be skipped and
            // logged.
            AddEntry(zip, "../escape.txt", "outside");
            AddEntry(zip, "app.sh", "#!/bin/sh\ntouch started\n", executable: true);
        }
        using Process app = Process.Start("sleep", "1");

        string log = RunUpdater(app.Id.ToString(), zipPath, install, "app.sh");

        Assert.True(app.HasExited);
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "data", "new.txt")));
        Assert.Equal("replaced", File.ReadAllText(Path.Combine(install, "old.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "escape.txt")));
        Assert.Contains("Skipping entry outside install folder: ../escape.txt", log);
        Assert.False(File.Exists(zipPath));
        string marker = Path.Combine(install, "started");
        // The program is started without waiting for it, so the test polls up to 50 × 100 ms = 5
        // s. The script creates started in its working directory, which must be the install
        // folder.
        for (int i = 0; i < 50 && !File.Exists(marker); i++) Thread.Sleep(100);
        Assert.True(File.Exists(marker), "the app was not started in the install folder");
    }

    [Fact]
    public void ErrorPathsAreLogged()
    {
        // Three arguments, one fewer than the four used in the other runs.
        Assert.Contains("Error: Not enough arguments.", RunUpdater("1", "a.zip", "folder"));

        string folder = NewFolder();
        string missingZip = Path.Combine(folder, "missing.zip");
        string log = RunUpdater(ExitedPid().ToString(), missingZip, folder, "app.sh");
        Assert.Contains("Error: ZIP not found at " + missingZip, log);
        // A missing zip must stop the run before any program is launched.
        Assert.DoesNotContain("Launching", log);

        string zipPath = Path.Combine(folder, "update.zip");
        using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create)) AddEntry(zip, "readme.txt", "text");
        Assert.Contains("Error: Could not find main EXE to restart", RunUpdater(ExitedPid().ToString(), zipPath, folder, "missing.sh"));
    }
}
