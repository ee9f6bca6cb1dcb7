// Stand-in for the Python interpreter bundled in the installer's payload (runtime/python/python.exe, and built
// window-less as pythonw.exe). It is no interpreter: it hands the script and its arguments on to a Python
// interpreter found on this machine's PATH (its own name first, then python3, then python; never one from its own
// folder), waits for it and returns its exit code. The interpreter shares this process's console and output.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

static class PythonStandIn
{
    static int Main(string[] args)
    {
        string self = Path.GetFullPath(typeof(PythonStandIn).Assembly.Location), name = Path.GetFileNameWithoutExtension(self);
        foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            foreach (string candidate in new[] { name, "python3", "python" }.SelectMany(n => new[] { n + ".exe", n }))
            {
                string path;
                try { path = Path.GetFullPath(Path.Combine(folder, candidate)); } catch (ArgumentException) { continue; }
                if (!File.Exists(path) || string.Equals(Path.GetDirectoryName(path), Path.GetDirectoryName(self), StringComparison.OrdinalIgnoreCase)) continue;
                using (Process python = Process.Start(new ProcessStartInfo(path, string.Join(" ", args.Select(Quote))) { UseShellExecute = false }))
                {
                    python.WaitForExit();
                    return python.ExitCode;
                }
            }
        Console.Error.WriteLine("No Python interpreter found on PATH.");
        return 9009;
    }

    static string Quote(string argument)
    {
        return argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 ? argument : "\"" + argument.Replace("\"", "\\\"") + "\"";
    }
}
