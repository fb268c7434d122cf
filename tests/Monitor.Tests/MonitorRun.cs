/*
 * Builds a throwaway sysfs-style hwmon tree and a media session file in a temp folder, then starts
 * the monitor on the first Next call with environment variables pointing at both. Each Next call
 * reads one JSON line from the monitor's output. Chip and Media calls made before the first Next
 * shape the first line, and files rewritten later show up in later lines. Dispose stops the
 * process and removes the folder.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Monitor.Tests;

// Starts the built Monitor.exe under mono on a hwmon folder and a session file of the test's own.
sealed class MonitorRun : IDisposable
{
    /// <summary>
    /// Each run gets its own temp folder, and Session sits inside it, so one recursive delete in
    /// Dispose removes both.
    /// </summary>
    public string Hwmon { get; } = Directory.CreateTempSubdirectory("hwmon").FullName;
    public string Session { get; }
    Process? process;

    public MonitorRun() => Session = Path.Combine(Hwmon, "session.json");

    /// <summary>
    /// Writes the chip's name file and each sensor file with a trailing newline, as sysfs does; the
    /// device subfolder is created so paths like "device/gpu_busy_percent" can be written; calling
    /// again for the same folder overwrites only the listed files.
    /// </summary>
    public void Chip(string folder, string name, params (string File, string Value)[] files)
    {
        var dir = Path.Combine(Hwmon, "class", folder);
        Directory.CreateDirectory(Path.Combine(dir, "device"));
        File.WriteAllText(Path.Combine(dir, "name"), name + "\n");
        foreach (var (file, value) in files) File.WriteAllText(Path.Combine(dir, file), value + "\n");
    }

    public void Media(string json) => File.WriteAllText(Session, json);

    public JsonNode Next()
    {
        if (process == null)
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Bridge.slnx"))) root = Path.GetDirectoryName(root)!;
            var info = new ProcessStartInfo("mono", Path.Combine(root, "src/bin/Debug/net48/Monitor.exe")) { RedirectStandardOutput = true };
            info.Environment["HWMON_ROOT"] = Path.Combine(Hwmon, "class");
            info.Environment["MEDIA_SESSION"] = Session;
            // Created even when no Chip was added, so the monitor always finds the class folder,
            // possibly empty.
            Directory.CreateDirectory(info.Environment["HWMON_ROOT"]!);
            process = Process.Start(info)!;
        }
        var line = process.StandardOutput.ReadLineAsync();
        // The 15-second wait makes a silent or crashed monitor fail the test instead of blocking
        // it forever.
        Assert.True(line.Wait(15000), "no line from the monitor");
        return JsonNode.Parse(line.Result!)!;
    }

    public void Dispose()
    {
        // Kill can throw if the process has already exited; the directory delete is also best
        // effort.
        try { process?.Kill(); } catch { }
        process?.Dispose();
        try { Directory.Delete(Hwmon, true); } catch { }
    }
}
