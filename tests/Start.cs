using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ForsakenRunes.Tests
{
    // Runs the example's start as a user would, each run a process of its own since the module keeps
    // static state per process, with a status folder of its own.
    static class Start
    {
        // Frames holds what the start printed for each input line, and last what it printed after
        // Unload(); Status is the status log.
        public static (string[] Frames, string Status) Run(string input, string darkness = "", string folder = null)
        {
            string data = Directory.CreateTempSubdirectory("forsakenrunes").FullName;
            ProcessStartInfo start = new ProcessStartInfo("dotnet",
                "\"" + Path.Combine(folder ?? AppContext.BaseDirectory, "ForsakenRunes.Example.dll") + "\" " + darkness)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.Environment["XDG_DATA_HOME"] = data;
            start.Environment["ALSOFT_DRIVERS"] = "null";
            string output;
            using (Process process = Process.Start(start))
            {
                process.BeginErrorReadLine();
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
            string status = Path.Combine(data, "Celeste", "ForsakenRunes", "status.txt");
            return (Regex.Split(output.Trim(), "\n(?! )"), File.Exists(status) ? File.ReadAllText(status) : "");
        }

        // The input that opens the menu, moves right that many times and picks that character, then
        // skips and dismisses its quote: six lines, and two more for each move.
        public static string Choose(int moves)
        {
            return "\n" + Repeat("right\n20\n", moves) + "jump\n\njump\n\njump\n";
        }

        public static string Repeat(string line, int count)
        {
            return string.Concat(Enumerable.Repeat(line, count));
        }

        // A copy of the start's folder without one of the mod's files. The platforms' native
        // libraries are linked, not copied.
        public static string FolderWithout(string file)
        {
            string folder = Directory.CreateTempSubdirectory("forsakenrunes").FullName;
            foreach (string path in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(AppContext.BaseDirectory, path);
                if (relative.StartsWith("runtimes") || Path.GetFileName(path) == file) continue;
                string copy = Path.Combine(folder, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(path, copy);
            }
            Directory.CreateSymbolicLink(Path.Combine(folder, "runtimes"), Path.Combine(AppContext.BaseDirectory, "runtimes"));
            return folder;
        }

        // The name that the menu shows in yellow.
        public static string Chosen(string frame)
        {
            return Regex.Match(frame, "text \"(\\w+)\" at \\S+ scale 0.9 color 255,255,0,").Groups[1].Value;
        }
    }
}
