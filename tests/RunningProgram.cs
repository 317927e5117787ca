using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The built rongyou.exe with its stand-ins, started as a user starts it, in a program folder and a
// data folder of its own. The test plays the page on its console.
sealed class RunningProgram : IDisposable
{
    public readonly string Folder, DataFolder, Cache;
    readonly Process process;
    readonly List<string> output = new List<string>(), errors = new List<string>();

    public RunningProgram() {
        string root = Path.Combine(Path.GetTempPath(), "rongyou-test-" + Guid.NewGuid().ToString("N"));
        Folder = Path.Combine(root, "app");
        DataFolder = Path.Combine(root, "data");
        Cache = Path.Combine(Folder, "缓存");
        Directory.CreateDirectory(Folder);
        Directory.CreateDirectory(Path.Combine(DataFolder, "Syralio"));
        foreach (string name in new[] { "rongyou.exe", "Microsoft.Web.WebView2.WinForms.dll", "libdwmapi.so", "libuser32.so" })
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(Folder, name));
        var start = new ProcessStartInfo("mono", Path.Combine(Folder, "rongyou.exe")) {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        start.EnvironmentVariables["XDG_DATA_HOME"] = DataFolder;
        start.EnvironmentVariables["HOME"] = root;
        start.EnvironmentVariables["LANG"] = "C.UTF-8";
        process = Process.Start(start);
        process.OutputDataReceived += (sender, args) => { lock (output) { if (args.Data != null) output.Add(args.Data); Monitor.PulseAll(output); } };
        process.ErrorDataReceived += (sender, args) => { lock (output) { if (args.Data != null) errors.Add(args.Data); Monitor.PulseAll(output); } };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The first document is loaded before the test plays the page; its lines stay to be read.
        WaitFor(line => line.StartsWith("script "));
        taken = 0;
        // X maps the window a moment after it is shown; the test's hand waits for it.
        Thread.Sleep(1000);
    }

    public string SizeFile => Path.Combine(DataFolder, "Syralio", "window-size.txt");

    public bool Exited(int milliseconds = 10000) => process.WaitForExit(milliseconds);

    public void Send(string line) {
        process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
    }

    // Waits for a line, on standard output or (for the Windows stand-in) standard error, that
    // comes after the lines already taken.
    int taken, takenErrors;
    public string WaitFor(Func<string, bool> match, bool error = false, int milliseconds = 20000) {
        DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
        lock (output) {
            while (true) {
                var lines = error ? errors : output;
                for (int index = error ? takenErrors : taken; index < lines.Count; index++) {
                    if (!match(lines[index])) continue;
                    if (error) takenErrors = index + 1; else taken = index + 1;
                    return lines[index];
                }
                TimeSpan left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) throw new TimeoutException("no such line in:\n" + string.Join("\n", output.Concat(errors)));
                Monitor.Wait(output, left);
            }
        }
    }

    // The window manager answers a resize a moment later, and Mono passes its answer on: wait
    // until the window has been quiet for half a second.
    public void Settle() {
        for (int count = -1; count != output.Count; Thread.Sleep(500)) lock (output) count = output.Count;
    }

    public string Answer(string requestId) => WaitFor(line => line.StartsWith("{\"requestId\":\"" + requestId + "\""));

    // Every line after the last one taken, up to the answer to a marker request: what a request
    // sent just before the marker produced.
    public List<string> LinesBefore(string markerId) {
        int from = taken;
        Send("{\"operation\":\"loginRead\",\"requestId\":\"" + markerId + "\"}");
        Answer(markerId);
        lock (output) return output.GetRange(from, taken - 1 - from);
    }

    public static void Xdotool(string arguments) {
        using (var tool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false })) tool.WaitForExit();
        Thread.Sleep(300);
    }

    public void Dispose() {
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
        Directory.Delete(Path.GetDirectoryName(Folder), true);
    }
}
