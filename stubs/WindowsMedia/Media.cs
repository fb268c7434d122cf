// Stand-in for the Windows media session API (Windows.Media.Control, Windows.Storage.Streams), a
// host service that is not here: the members the state monitor calls. The current session is read
// from the JSON file named by MEDIA_SESSION on each call (no file: no session); its thumbnail is
// a file path. Fields: title, artist, album, albumArtist, trackNumber, status (playing, paused,
// stopped, ...), position and duration (seconds), playbackRate, shuffle, repeat (None, Track,
// List), type (Music, Video, ...), appId, thumbnail.
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Media
{
    public enum MediaPlaybackAutoRepeatMode { None, Track, List }

    public enum MediaPlaybackType { Unknown, Music, Video, Image }
}

namespace Windows.Media.Control
{
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

    public class GlobalSystemMediaTransportControlsSessionManager
    {
        public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() =>
            Task.FromResult(new GlobalSystemMediaTransportControlsSessionManager());

        public GlobalSystemMediaTransportControlsSession GetCurrentSession()
        {
            string path = Environment.GetEnvironmentVariable("MEDIA_SESSION");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return new GlobalSystemMediaTransportControlsSession(doc.RootElement.Clone());
        }
    }

    public class GlobalSystemMediaTransportControlsSession
    {
        readonly JsonElement data;
        internal GlobalSystemMediaTransportControlsSession(JsonElement data) => this.data = data;

        string Text(string name) => data.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        double? Number(string name) => data.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : (double?)null;
        T Enum<T>(string name, T fallback) where T : struct => System.Enum.TryParse(Text(name), true, out T e) ? e : fallback;

        public string SourceAppUserModelId => Text("appId");

        public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync() =>
            Task.FromResult(new GlobalSystemMediaTransportControlsSessionMediaProperties
            {
                Title = Text("title") ?? "",
                Artist = Text("artist") ?? "",
                AlbumTitle = Text("album") ?? "",
                AlbumArtist = Text("albumArtist") ?? "",
                TrackNumber = (int)(Number("trackNumber") ?? 0),
                Thumbnail = Text("thumbnail") is string file ? new RandomAccessStreamReference(file) : null
            });

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() =>
            new GlobalSystemMediaTransportControlsSessionPlaybackInfo
            {
                PlaybackStatus = Enum("status", GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped),
                PlaybackRate = Number("playbackRate"),
                IsShuffleActive = data.TryGetProperty("shuffle", out var s) && (s.ValueKind == JsonValueKind.True || s.ValueKind == JsonValueKind.False) ? s.GetBoolean() : (bool?)null,
                AutoRepeatMode = Enum("repeat", MediaPlaybackAutoRepeatMode.None),
                PlaybackType = Enum("type", MediaPlaybackType.Unknown)
            };

        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() =>
            new GlobalSystemMediaTransportControlsSessionTimelineProperties
            {
                Position = TimeSpan.FromSeconds(Number("position") ?? 0),
                EndTime = TimeSpan.FromSeconds(Number("duration") ?? 0)
            };
    }

    public class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        public string Title { get; set; }
        public string Artist { get; set; }
        public string AlbumTitle { get; set; }
        public string AlbumArtist { get; set; }
        public int TrackNumber { get; set; }
        public IRandomAccessStreamReference Thumbnail { get; set; }
    }

    public class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; set; }
        public double? PlaybackRate { get; set; }
        public bool? IsShuffleActive { get; set; }
        public MediaPlaybackAutoRepeatMode? AutoRepeatMode { get; set; }
        public MediaPlaybackType? PlaybackType { get; set; }
    }

    public class GlobalSystemMediaTransportControlsSessionTimelineProperties
    {
        public TimeSpan Position { get; set; }
        public TimeSpan EndTime { get; set; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStreamReference
    {
        Task<IRandomAccessStreamWithContentType> OpenReadAsync();
    }

    public interface IRandomAccessStreamWithContentType : IDisposable
    {
        ulong Size { get; }
        Stream Stream { get; }
    }

    class RandomAccessStreamReference : IRandomAccessStreamReference
    {
        readonly string file;
        public RandomAccessStreamReference(string file) => this.file = file;
        public Task<IRandomAccessStreamWithContentType> OpenReadAsync() =>
            Task.FromResult<IRandomAccessStreamWithContentType>(new FileRandomAccessStream(File.OpenRead(file)));
    }

    class FileRandomAccessStream : IRandomAccessStreamWithContentType
    {
        public FileRandomAccessStream(Stream stream) => Stream = stream;
        public Stream Stream { get; }
        public ulong Size => (ulong)Stream.Length;
        public void Dispose() => Stream.Dispose();
    }

    public class DataReader : IDisposable
    {
        readonly Stream source;
        byte[] loaded = new byte[0];
        int read;

        public DataReader(IRandomAccessStreamWithContentType stream) => source = stream.Stream;

        /// <summary>
        /// LoadAsync here replaces the loaded bytes and restarts reading at their start, so bytes
        /// left unread from an earlier load are dropped; the Windows DataReader keeps unconsumed
        /// bytes in its buffer and adds the new ones after them.
        /// </summary>
        public async Task<uint> LoadAsync(uint count)
        {
            var buffer = new byte[count];
            int n = 0, got;
            while (n < count && (got = await source.ReadAsync(buffer, n, (int)count - n)) > 0) n += got;
            loaded = buffer;
            read = 0;
            return (uint)n;
        }

        public void ReadBytes(byte[] value)
        {
            Array.Copy(loaded, read, value, 0, value.Length);
            read += value.Length;
        }

        /// <summary>
        /// Disposing does nothing in this stub, so the underlying stream stays open; the Windows
        /// DataReader closes the stream it reads unless that stream was detached first.
        /// </summary>
        public void Dispose() { }
    }
}
