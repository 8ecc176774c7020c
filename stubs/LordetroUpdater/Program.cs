// A stand-in for the maker's LordetroUpdater.exe, which QcAppUpdater.LaunchUpdater starts with
// "<pid> <version> <staging folder> <program folder> <program exe>": it waits for the program to close, copies the
// staged files over the program's folder (keeping the replaced ones to put back if a copy fails), then starts the
// program again with "Update|<version>", or with "UpdateFailed" and the reason in Update/result.txt.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

static class Program
{
    static void Main(string[] args)
    {
        string version = args[1], staging = Path.GetFullPath(args[2]), appDir = args[3], exe = args[4];
        try { Process.GetProcessById(int.Parse(args[0])).WaitForExit(); }
        catch (ArgumentException) { }

        string backup = Path.Combine(appDir, "Update", "backup");
        var replaced = new List<string>();
        string startArg = "Update|" + version;
        try
        {
            foreach (string file in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
            {
                string relative = file.Substring(staging.Length).TrimStart(Path.DirectorySeparatorChar);
                string target = Path.Combine(appDir, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (File.Exists(target))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(backup, relative)));
                    File.Copy(target, Path.Combine(backup, relative), true);
                    replaced.Add(relative);
                }
                File.Copy(file, target, true);
            }
        }
        catch (Exception ex)
        {
            foreach (string relative in replaced)
                File.Copy(Path.Combine(backup, relative), Path.Combine(appDir, relative), true);
            File.WriteAllText(Path.Combine(appDir, "Update", "result.txt"), "0|" + version + "|" + ex.Message, Encoding.UTF8);
            startArg = "UpdateFailed";
        }
        Process.Start(new ProcessStartInfo(Path.Combine(appDir, exe), startArg) { WorkingDirectory = appDir, UseShellExecute = true });
    }
}
