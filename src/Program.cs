/*
 * Polls hardware sensors and the current system media session about once a second and writes each
 * combined snapshot to standard output as one line of JSON tagged with type "state". InitHardware
 * and InitMedia must run first, because GetHardware and GetMedia read the static computer and
 * mediaManager fields they set. GetMedia keeps interpolation state in static fields between calls,
 * so each iteration builds on the anchor left by the one before. Errors while reading media or
 * battery are caught and become a stopped status or a null battery, so the loop keeps running.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using LibreHardwareMonitor.Hardware;
using System.Windows.Forms;

// Media Control
using Windows.Media.Control;
using Windows.Storage.Streams;

class Program
{
    static Computer computer;
    static GlobalSystemMediaTransportControlsSessionManager mediaManager;

    static async Task Main(string[] args)
    {
        InitHardware();
        await InitMedia();

        // The loop never exits, and the delay follows the output, so each cycle lasts one second
        // plus the time spent reading sensors and media.
        while (true) {
            object media = await GetMedia();
            object hardware = GetHardware();

            var payload = new {
                type = "state",
                media = media,
                hardware = hardware
            };

            // Each snapshot is serialized as a single JSON object on its own line, so a reader can
            // split the output stream by newline.
            Console.WriteLine(JsonSerializer.Serialize(payload));

            await Task.Delay(1000);
        }
    }

    // ─────────────────────────────
    // Hardware
    // ─────────────────────────────

    static void InitHardware()
    {
        computer = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMotherboardEnabled = true,
            IsMemoryEnabled = true,
            IsControllerEnabled = true,
            IsStorageEnabled = true
        };

        // The computer must be opened before its Hardware collection is enumerated in GetHardware.
        computer.Open();
    }

    static async Task InitMedia()
    {
        mediaManager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
    }

    static async Task<object> GetMedia()
    {
        try {
            // The null check covers the case where no app currently exposes a media session.
            var session = mediaManager.GetCurrentSession();
            if (session == null) return new { status = "stopped" };

            var props = await session.TryGetMediaPropertiesAsync();
            var playback = session.GetPlaybackInfo();
            var timeline = session.GetTimelineProperties();
            
            // Any status other than Playing or Paused, such as Changing or Closed, is reported as
            // "stopped".
            string mediaState =
                playback.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing ? "playing" :
                playback.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused ? "paused" :
                "stopped";

            string albumArtBase64 = null;
            if (props.Thumbnail != null) {
                try {
                    using IRandomAccessStreamWithContentType stream = await props.Thumbnail.OpenReadAsync();
                    using DataReader reader = new DataReader(stream);
                    // LoadAsync has to fill the reader before ReadBytes can copy the bytes out. If
                    // anything fails, the catch leaves albumArtBase64 null and the rest of the
                    // payload is still returned.
                    await reader.LoadAsync((uint)stream.Size);
                    byte[] buffer = new byte[stream.Size];
                    reader.ReadBytes(buffer);
                    albumArtBase64 = Convert.ToBase64String(buffer);
                } catch { }
            }

            double position = timeline.Position.TotalSeconds;
            double duration = timeline.EndTime.TotalSeconds;

            // ── PLAYBACK TIME INTERPOLATION ──
            // Many players (like Spotify) freeze the timeline position for 1-2 seconds.
            // We detect when the position changes and use local time to interpolate between updates.
            // While not playing the anchor follows the reported position, so paused time is never added.
            if (Math.Abs(position - lastPosition) > 0.3 || mediaState != "playing") {
                // The anchor moves only when the reported position jumps by more than 0.3 s or
                // playback is not running. For example, with an anchor of 10.0 s and a player
                // still reporting 10.0 s one second later, effectivePosition becomes 11.0. A later
                // report of 12.1 s resets the anchor to 12.1.
                lastPosition = position;
                lastPositionTimestamp = DateTime.Now;
            }
            
            // Most sources don't report playback rate (seek speed), default to 1.0
            playbackRate = playback.PlaybackRate ?? 1.0;

            // When not playing, the anchor was just set to the reported position, so that position
            // is returned unchanged.
            double effectivePosition = lastPosition;
            // The MinValue check covers a first call that starts playing near 0 s. In that case
            // the anchor is not reset, and subtracting MinValue would otherwise add a huge elapsed
            // time.
            if (mediaState == "playing" && lastPositionTimestamp != DateTime.MinValue) {
                // Add elapsed time since the anchor was set
                TimeSpan elapsed = DateTime.Now - lastPositionTimestamp;
                effectivePosition += elapsed.TotalSeconds * playbackRate;
            }

            // Example: 30 s into a 120 s track gives 25.0. A zero or negative duration yields 0.
            double progress = duration > 0 ? (effectivePosition / duration) * 100.0 : 0;

            return new {
                title = props.Title,
                artist = props.Artist,
                album = props.AlbumTitle,
                albumArtist = props.AlbumArtist,
                trackNumber = props.TrackNumber,
                status = mediaState,
                position = effectivePosition,
                duration = duration,
                progress = progress,
                playbackRate = playbackRate,
                isShuffleActive = playback.IsShuffleActive,
                autorepeatmode = playback.AutoRepeatMode.ToString(),
                playbackType = playback.PlaybackType.ToString(),
                source = ResolveSource(session.SourceAppUserModelId),
                sourceAppId = session.SourceAppUserModelId,
                albumArt = albumArtBase64
            };
        } catch {
            // Any exception produces the same shape as having no session.
            return new { status = "stopped" };
        }
    }

    static object GetHardware()
    {
        // Each value stays null when no matching sensor exists. When several sensors match, such
        // as one per core, the last one iterated wins.
        float? cpu = null, gpu = null, motherboard = null, cpuClock = null, gpuClock = null, gpuLoad = null, gpuVram = null;
        var fans = new List<float>();

        foreach (var hw in computer.Hardware)
        {
            // Update refreshes sensor readings, so each poll reports current values.
            hw.Update();

            foreach (var sensor in hw.Sensors)
            {
                if (sensor.SensorType == SensorType.Frequency) continue;

                switch (sensor.SensorType)
                {
                    case SensorType.Temperature:
                        if (hw.HardwareType == HardwareType.Cpu) cpu = sensor.Value;
                        else if (hw.HardwareType == HardwareType.GpuNvidia || hw.HardwareType == HardwareType.GpuAmd) gpu = sensor.Value;
                        else if (hw.HardwareType == HardwareType.Motherboard) motherboard = sensor.Value; 
                        break;

                    case SensorType.Fan:
                        // Fan speeds from every piece of hardware are collected into one list.
                        // Sensors with no value are skipped.
                        if (sensor.Value.HasValue) fans.Add(sensor.Value.Value);
                        break;

                    case SensorType.Clock:
                        if (hw.HardwareType == HardwareType.Cpu) cpuClock = sensor.Value;
                        else if (hw.HardwareType == HardwareType.GpuNvidia || hw.HardwareType == HardwareType.GpuAmd) gpuClock = sensor.Value;
                        break;

                    case SensorType.Load:
                        if (hw.HardwareType == HardwareType.GpuNvidia || hw.HardwareType == HardwareType.GpuAmd) gpuLoad = sensor.Value;
                        break;

                    case SensorType.SmallData:
                        if (hw.HardwareType == HardwareType.GpuNvidia || hw.HardwareType == HardwareType.GpuAmd) gpuVram = sensor.Value;
                        break;
                }
            }
        }

        var battery = GetBattery();

        return new {
            cpu = cpu,
            gpu = gpu,
            motherboard = motherboard,
            cpuClock = cpuClock,
            gpuClock = gpuClock,
            gpuLoad = gpuLoad,
            gpuVram = gpuVram,
            fans = fans,
            battery = battery
        };
    }

    static object GetBattery()
    {
        try {
            // BatteryLifePercent is a fraction from 0 to 1, so 0.85 becomes 85. isCharging
            // reflects only whether AC power is online.
            PowerStatus status = SystemInformation.PowerStatus;
            return new {
                percent = status.BatteryLifePercent * 100.0f,
                isCharging = status.PowerLineStatus == PowerLineStatus.Online
            };
        } catch {
            return null;
        }
    }
    
    /// <summary>
    /// These fields carry the interpolation anchor and rate from one GetMedia call to the next.
    /// </summary>
    static double lastPosition = 0;
    static DateTime lastPositionTimestamp = DateTime.MinValue;
    static double playbackRate = 1.0;
    
    static string ResolveSource(string appId) {
        if (string.IsNullOrEmpty(appId)) return "unknown";
        
        // Matching is case-insensitive and uses substrings, and the first match in this order
        // wins. An unrecognized ID is returned in lowercase.
        appId = appId.ToLower();
        if (appId.Contains("spotify")) return "spotify";
        if (appId.Contains("vlc")) return "vlc";
        if (appId.Contains("chrome")) return "chrome";
        if (appId.Contains("firefox")) return "firefox";
        if (appId.Contains("msedge")) return "edge";
        if (appId.Contains("brave")) return "brave";
        
        return appId; // fallback to the raw ID if we don't recognize it
    }
}
