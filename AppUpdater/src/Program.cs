/*
 * Waits for a given process to exit, unpacks a ZIP archive over a target folder, deletes the
 * archive and then starts an executable from that folder. Arguments are positional: process id,
 * ZIP path, target folder and executable name. Progress and errors go to a log file beside the
 * updater. Any exception that escapes the inner handlers is logged as fatal and ends the run.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Diagnostics;

namespace AppUpdater
{
    class Program
    {
        static void Main(string[] args)
        {
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updater_log.txt");

            try
            {
                // WriteAllText truncates the log, so each run keeps only its own entries, and the
                // later lines append to it.
                File.WriteAllText(logPath, $"Updater started at {DateTime.Now}\n");
                File.AppendAllText(logPath, $"Args: {string.Join(" | ", args)}\n");

                // Fewer than four arguments stops before anything is touched, and extra arguments
                // are ignored; a non-numeric id makes int.Parse throw, which the outer catch logs.
                if (args.Length < 4)
                {
                    File.AppendAllText(logPath, "Error: Not enough arguments.\n");
                    return;
                }

                int pid = int.Parse(args[0]);
                string zipPath = args[1];
                string extractPath = args[2];
                string exeName = args[3];

                File.AppendAllText(logPath, $"Waiting for PID {pid} to exit...\n");
                try
                {
                    Process p = Process.GetProcessById(pid);
                    // If the process is still running after 15000 ms, the update is abandoned with
                    // no files changed; GetProcessById throws ArgumentException when no such id
                    // exists, which counts as already exited.
                    if (!p.WaitForExit(15000))
                    {
                        File.AppendAllText(logPath, "Error: Main app failed to close in time.\n");
                        return;
                    }
                }
                catch (ArgumentException)
                {
                    // Process already gone, continue
                }

                Thread.Sleep(1000); 

                if (!File.Exists(zipPath))
                {
                    File.AppendAllText(logPath, $"Error: ZIP not found at {zipPath}\n");
                    return;
                }

                File.AppendAllText(logPath, "Starting extraction...\n");

                string extractRoot = Path.GetFullPath(extractPath);
                // The trailing separator keeps the prefix check exact: without it, C:\App would
                // also accept C:\App2\x.dll.
                if (!Path.EndsInDirectorySeparator(extractRoot)) extractRoot += Path.DirectorySeparatorChar;

                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // Entries with an empty Name are directory entries, whose FullName ends in
                        // a slash, so they are skipped; folders are created on demand before each
                        // file is written.
                        if (!string.IsNullOrEmpty(entry.Name))
                        {
                            // GetFullPath collapses ".." segments, so an entry named ../x.dll
                            // resolves above extractRoot and fails the prefix check.
                            string destinationPath = Path.GetFullPath(Path.Combine(extractRoot, entry.FullName));

                            // Skip entries that would land outside the install folder
                            if (!destinationPath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                            {
                                File.AppendAllText(logPath, $"Skipping entry outside install folder: {entry.FullName}\n");
                                continue;
                            }
                            
                            // Skip the updater itself
                            if (destinationPath.Equals(Process.GetCurrentProcess().MainModule.FileName, StringComparison.OrdinalIgnoreCase)) continue;

                            bool success = false;
                            int attempts = 0;
                            // Each file gets up to five tries one second apart, but only
                            // IOException is retried. After five failures the file is left as it
                            // was and extraction moves on. Other exceptions end the whole run
                            // through the outer catch.
                            while (!success && attempts < 5)
                            {
                                try 
                                { 
                                    // Ensure directory exists
                                    string? dirName = Path.GetDirectoryName(destinationPath);
                                    if (!Directory.Exists(dirName))
                                    {
                                        if (dirName != null) Directory.CreateDirectory(dirName);
                                    }

                                    entry.ExtractToFile(destinationPath, true);
                                    success = true;
                                }
                                catch (IOException) 
                                { 
                                    attempts++;
                                    File.AppendAllText(logPath, $"Retrying {entry.Name} (Attempt {attempts})...\n");
                                    Thread.Sleep(1000);
                                }
                            }
                        }
                    }
                }

                File.AppendAllText(logPath, "Extraction finished. Cleaning up...\n");
                // The archive is deleted even when some entries were never written.
                File.Delete(zipPath);

                string finalExePath = Path.Combine(extractPath, exeName);
                if (File.Exists(finalExePath))
                {
                    File.AppendAllText(logPath, $"Launching: {finalExePath}\n");
                    // UseShellExecute lets the shell open the path, and WorkingDirectory starts
                    // the relaunched program in the install folder.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = finalExePath,
                        UseShellExecute = true,
                        WorkingDirectory = extractPath
                    });
                }
                else
                {
                    File.AppendAllText(logPath, $"Error: Could not find main EXE to restart: {finalExePath}\n");
                }
            }
            catch (Exception ex)
            {
                // ex.ToString() records the exception type, message and stack trace.
                File.AppendAllText(logPath, $"FATAL ERROR: {ex}\n");
            }
        }
    }
}
