/*
 * Each test arranges chips and media JSON through one MonitorRun, reads state lines and checks the
 * fields the monitor derives. Session fields are renamed (repeat to autorepeatmode, type to
 * playbackType). Temperatures in millidegrees become degrees, frequencies in Hz become MHz and
 * VRAM bytes become MiB.
 */
using System.Text.Json.Nodes;

namespace Monitor.Tests;

public class MonitorTests
{
    /// <summary>
    /// Gives null for a missing node, so callers either assert on null or cast the value with !.
    /// </summary>
    static double? Num(JsonNode? n) => n?.GetValue<double>();

    [Fact]
    public void PrintsOneStateLineWithMediaHardwareAndBattery()
    {
        using var run = new MonitorRun();
        run.Chip("hwmon0", "coretemp", ("temp1_input", "45000"));
        run.Media("""{"title":"Song","artist":"Band","album":"LP","status":"playing","position":10,"duration":200,"appId":"Spotify.exe","shuffle":true,"repeat":"List","type":"Music"}""");
        var line = run.Next();
        Assert.Equal("state", line["type"]!.GetValue<string>());
        var media = line["media"]!;
        Assert.Equal(("Song", "Band", "LP", "playing", "List", "Music"),
            (media["title"]!.GetValue<string>(), media["artist"]!.GetValue<string>(), media["album"]!.GetValue<string>(),
             media["status"]!.GetValue<string>(), media["autorepeatmode"]!.GetValue<string>(), media["playbackType"]!.GetValue<string>()));
        Assert.True(media["isShuffleActive"]!.GetValue<bool>());
        // 45000 millidegrees read from coretemp comes out as 45.
        Assert.Equal(45, Num(line["hardware"]!["cpu"]));
        // Mono's Windows Forms has no PowerStatus here; the code's own catch gives null.
        Assert.Null(line["hardware"]!["battery"]);
    }

    [Fact]
    public void ChipsMapToCpuGpuMotherboardClocksAndFans_LastSensorOfAKindWins()
    {
        using var run = new MonitorRun();
        // temp1 at 40000 and temp2 at 52000 give cpu 52, because the later sensor of a kind
        // overwrites the earlier one; 3400000000 Hz gives cpuClock 3400.
        run.Chip("hwmon0", "k10temp", ("temp1_input", "40000"), ("temp2_input", "52000"), ("freq1_input", "3400000000"), ("fan1_input", "900"));
        run.Chip("hwmon1", "amdgpu", ("temp1_input", "61000"), ("freq1_input", "1800000000"), ("fan1_input", "1200"),
            ("device/gpu_busy_percent", "37"), ("device/mem_info_vram_used", "1073741824"));
        // A chip with this name feeds the motherboard temperature.
        run.Chip("hwmon2", "nct6775", ("temp1_input", "33000"));
        var hw = run.Next()["hardware"]!;
        Assert.Equal((52, 61, 33, 3400, 1800, 37, 1024),
            ((double)Num(hw["cpu"])!, (double)Num(hw["gpu"])!, (double)Num(hw["motherboard"])!, (double)Num(hw["cpuClock"])!,
             (double)Num(hw["gpuClock"])!, (double)Num(hw["gpuLoad"])!, (double)Num(hw["gpuVram"])!));
        // Fans from every chip are collected into one list, in folder order.
        Assert.Equal([900.0, 1200.0], hw["fans"]!.AsArray().Select(f => f!.GetValue<double>()));

        // Rewriting only temp2 changes the next line to 70, so the monitor rereads the files for
        // each line it prints.
        run.Chip("hwmon0", "k10temp", ("temp2_input", "70000"));
        Assert.Equal(70, Num(run.Next()["hardware"]!["cpu"]));
    }

    [Fact]
    public void MediaRules_NoSessionStopped_ProgressWithZeroDuration_SourceNames()
    {
        using var run = new MonitorRun();
        // With no session file, media holds only status "stopped".
        Assert.Equal("""{"status":"stopped"}""", run.Next()["media"]!.ToJsonString());

        run.Media("""{"title":"t","status":"paused","position":5,"duration":0,"appId":"MSEdge"}""");
        var media = run.Next()["media"]!;
        // A duration of 0 yields progress 0 rather than a division by zero, and appId "MSEdge" is
        // reported as "edge".
        Assert.Equal((0.0, "edge"), ((double)Num(media["progress"])!, media["source"]!.GetValue<string>()));

        run.Media("""{"title":"t","status":"paused","position":5,"duration":10,"appId":"Some.Player"}""");
        media = run.Next()["media"]!;
        // A position of 5 out of 10 gives 50; any other appId is just lowercased.
        Assert.Equal((50.0, "some.player"), ((double)Num(media["progress"])!, media["source"]!.GetValue<string>()));
    }

    [Fact]
    public void PositionInterpolatesWhilePlayingAndNotWhilePaused()
    {
        using var run = new MonitorRun();
        run.Media("""{"status":"paused","position":30,"duration":100}""");
        double a = (double)Num(run.Next()["media"]!["position"])!;
        double b = (double)Num(run.Next()["media"]!["position"])!;
        // While paused, the reported position stays at 30 across consecutive lines.
        Assert.Equal((30.0, 30.0), (a, b));

        run.Media("""{"status":"playing","position":30,"duration":100}""");
        a = (double)Num(run.Next()["media"]!["position"])!;
        b = (double)Num(run.Next()["media"]!["position"])!;
        // While playing, two consecutive lines differ by roughly one second of position, which the
        // test expects from interpolation between session reads.
        Assert.InRange(b - a, 0.8, 1.6);
    }

    [Fact]
    public void ThumbnailBytesComeAsBase64()
    {
        using var run = new MonitorRun();
        var art = Path.Combine(run.Hwmon, "art.png");
        File.WriteAllBytes(art, [1, 2, 3, 250]);
        // With the $$ raw string, single braces stay literal JSON and {{art}} inserts the path;
        // the monitor reads the file at that thumbnail path and puts its bytes into albumArt as
        // base64.
        run.Media($$"""{"status":"playing","position":1,"duration":9,"thumbnail":"{{art}}"}""");
        Assert.Equal(Convert.ToBase64String([1, 2, 3, 250]), run.Next()["media"]!["albumArt"]!.GetValue<string>());
    }
}
