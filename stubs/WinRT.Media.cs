// Stand-in for WinRT's media session API (Windows.Media.Control). The player is the JSON file
// named by the environment variable TIPPDECK_PLAYER:
//   {"tracks":[{"title":"…","artist":"…","app":"…","length":200,"cover":"cover.png"}, …]}
// (a cover path is taken relative to that file). Without the file there is no current session.
// Play/pause, next and previous change the player's state; the position runs while it plays.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Media.Control
{
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Playing = 4, Paused = 5 }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; internal set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties
    {
        public TimeSpan Position { get; internal set; }
        public TimeSpan EndTime { get; internal set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        public string Title { get; internal set; }
        public string Artist { get; internal set; }
        public IRandomAccessStreamReference Thumbnail { get; internal set; }
    }

    sealed class CoverFile : IRandomAccessStreamReference
    {
        readonly string path;
        public CoverFile(string path) { this.path = path; }
        public IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync()
        {
            return AsyncOp<IRandomAccessStreamWithContentType>.Done(new ByteStream(File.ReadAllBytes(path)));
        }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        static GlobalSystemMediaTransportControlsSession player;

        public static IAsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
        {
            return AsyncOp<GlobalSystemMediaTransportControlsSessionManager>.Done(new GlobalSystemMediaTransportControlsSessionManager());
        }

        public GlobalSystemMediaTransportControlsSession GetCurrentSession()
        {
            string file = Environment.GetEnvironmentVariable("TIPPDECK_PLAYER");
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
            // The first file loaded is kept for the whole process, so later edits to it or a
            // changed TIPPDECK_PLAYER never reach the session. WinRT reports whichever session is
            // current.
            if (player == null) player = GlobalSystemMediaTransportControlsSession.Load(file);
            return player;
        }
    }

    public sealed class GlobalSystemMediaTransportControlsSession
    {
        sealed class Track { public string Title, Artist, App, Cover; public double Length; }

        readonly object gate = new object();
        readonly List<Track> tracks = new List<Track>();
        int index;
        bool playing = true;
        TimeSpan played;
        DateTime since = DateTime.UtcNow;

        internal static GlobalSystemMediaTransportControlsSession Load(string file)
        {
            var session = new GlobalSystemMediaTransportControlsSession();
            var root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
            var list = root != null && root.ContainsKey("tracks") ? root["tracks"] as ArrayList : null;
            if (list != null) foreach (object entry in list)
            {
                var body = entry as Dictionary<string, object>;
                if (body == null) continue;
                Func<string, string> text = key => body.ContainsKey(key) ? Convert.ToString(body[key]) ?? "" : "";
                string cover = text("cover");
                if (cover.Length > 0) cover = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), cover);
                double length;
                double.TryParse(text("length"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out length);
                session.tracks.Add(new Track { Title = text("title"), Artist = text("artist"), App = text("app"), Cover = cover, Length = length });
            }
            return session;
        }

        Track Current { get { return tracks.Count == 0 ? new Track { Title = "", Artist = "", App = "", Cover = "" } : tracks[index]; } }

        public string SourceAppUserModelId { get { lock (gate) return Current.App; } }

        public IAsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
        {
            lock (gate)
            {
                Track track = Current;
                return AsyncOp<GlobalSystemMediaTransportControlsSessionMediaProperties>.Done(new GlobalSystemMediaTransportControlsSessionMediaProperties
                {
                    Title = track.Title, Artist = track.Artist,
                    Thumbnail = track.Cover.Length > 0 && File.Exists(track.Cover) ? new CoverFile(track.Cover) : null
                });
            }
        }

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo()
        {
            lock (gate) return new GlobalSystemMediaTransportControlsSessionPlaybackInfo { PlaybackStatus = playing ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused };
        }

        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties()
        {
            lock (gate)
            {
                TimeSpan end = TimeSpan.FromSeconds(Current.Length);
                TimeSpan at = Position();
                // Position here advances with the clock on every call, capped at the track length.
                // WinRT returns the position the app last reported, which does not move between
                // the app's updates.
                return new GlobalSystemMediaTransportControlsSessionTimelineProperties { Position = at > end ? end : at, EndTime = end };
            }
        }

        TimeSpan Position() { return playing ? played + (DateTime.UtcNow - since) : played; }

        public IAsyncOperation<bool> TryTogglePlayPauseAsync()
        {
            lock (gate) { played = Position(); since = DateTime.UtcNow; playing = !playing; }
            return AsyncOp<bool>.Done(true);
        }

        public IAsyncOperation<bool> TrySkipNextAsync() { return Skip(1); }

        public IAsyncOperation<bool> TrySkipPreviousAsync() { return Skip(-1); }

        IAsyncOperation<bool> Skip(int step)
        {
            lock (gate)
            {
                if (tracks.Count == 0) return AsyncOp<bool>.Done(false);
                index = (index + step + tracks.Count) % tracks.Count;
                played = TimeSpan.Zero;
                since = DateTime.UtcNow;
            }
            return AsyncOp<bool>.Done(true);
        }
    }
}
