/*
 * Stand-in for the Unity engine's audio, web request, image conversion and video surface: OGG is
 * decoded for real with NVorbis, JPEG/PNG with StbImageSharp; video is not decoded. Audio sources
 * and video players advance with the frame loop (Engine.Step); nothing is heard or shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

    public sealed class AudioClip : Object
    {
        internal float[] data = Array.Empty<float>();
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        /// <summary>Sample frames per channel.</summary>
        public int samples { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        internal static AudioClip Make(string name, float[] data, int channels, int frequency) =>
            new() { name = name, data = data, channels = Math.Max(1, channels), frequency = frequency, samples = data.Length / Math.Max(1, channels) };
        /// <summary>A silent clip of the given size, as the engine's AudioClip.Create.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            Make(name, new float[lengthSamples * Math.Max(1, channels)], channels, frequency);
    }

    public sealed class AudioListener : Behaviour
    {
        /// <summary>Pauses every audio source (their time stops advancing).</summary>
        public static bool pause { get; set; }
    }

    /// <summary>
    /// Plays a clip by advancing its time each frame by Time.deltaTime × pitch while not paused; at
    /// the clip's end it stops (time back to 0) or wraps when looping. One-shots run alongside.
    /// (A Behaviour in the engine; a MonoBehaviour here so the frame loop sends it Update.)
    /// </summary>
    public class AudioSource : MonoBehaviour
    {
        AudioClip clipValue;
        float timeValue, volumeValue = 1f, pitchValue = 1f;
        bool playing;
        readonly List<(AudioClip clip, float volume, float left)> shots = new();
        public AudioClip clip { get => clipValue; set { if (!ReferenceEquals(value, clipValue)) { clipValue = value; playing = false; timeValue = 0f; } } }
        public float volume { get => volumeValue; set => volumeValue = Mathf.Clamp01(value); }
        public float pitch { get => pitchValue; set => pitchValue = Mathf.Clamp(value, -3f, 3f); }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        /// <summary>Playback position in seconds; setting it seeks (clamped to the clip).</summary>
        public float time { get => clipValue ? timeValue : 0f; set => timeValue = clipValue ? Mathf.Clamp(value, 0f, clipValue.length) : 0f; }
        /// <summary>Whether the main clip is playing (one-shots are listed in OneShots).</summary>
        public bool isPlaying => playing && clipValue;
        /// <summary>The one-shots still sounding, with their volume scale.</summary>
        public IReadOnlyList<(AudioClip clip, float volume)> OneShots => shots.Where(s => s.clip).Select(s => (s.clip, s.volume)).ToList();
        public void Play()
        {
            if (!clipValue) { Debug.LogWarning("AudioSource " + name + " has no clip to play"); playing = false; return; }
            if (playing || timeValue >= clipValue.length) timeValue = 0f;
            playing = true;
        }
        public void Stop() { playing = false; timeValue = 0f; shots.Clear(); }
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (!clip) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            shots.Add((clip, volumeScale, clip.length));
        }
        private void Update()
        {
            if (AudioListener.pause) return;
            float step = Time.deltaTime * Mathf.Abs(pitchValue);
            for (int i = shots.Count - 1; i >= 0; i--)
            {
                var s = shots[i];
                s.left -= step;
                if (s.left <= 0f || !s.clip) shots.RemoveAt(i); else shots[i] = s;
            }
            if (!playing) return;
            if (!clipValue) { playing = false; return; }
            float length = clipValue.length;
            timeValue += step;
            if (timeValue < length) return;
            if (loop && length > 0f) timeValue %= length;
            else { playing = false; timeValue = 0f; }
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG/JPEG bytes into the texture, resizing it; false (texture untouched) on bad bytes.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (!tex || data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null || image.Width <= 0 || image.Height <= 0) return false;
            tex.Resize(image.Width, image.Height);
            tex.isReadable = !markNonReadable;
            return true;
        }
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal UnityWebRequest owner;
        public bool isDone => owner == null || owner.isDone;
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioClip clip;
        public bool compressed { get; set; }
        public bool streamAudio { get; set; }
        public DownloadHandlerAudioClip(string uri, AudioType audioType) { }
        public AudioClip audioClip => owner != null ? GetContent(owner) : clip;
        /// <summary>The decoded clip, or null when the request has not succeeded.</summary>
        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www == null) throw new ArgumentNullException(nameof(www));
            www.Poll();
            return www.result == UnityWebRequest.Result.Success ? (www.downloadHandler as DownloadHandlerAudioClip)?.clip : null;
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override bool isDone => webRequest.isDone;
    }

    /// <summary>
    /// A request for a file:// URI. SendWebRequest decodes the file on a background task; the
    /// request finishes on a later frame once that task is done (polled through isDone/result).
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        readonly AudioType type;
        Task<(float[] data, int channels, int rate)> work;
        int sentFrame;
        bool finished, disposed;
        Result resultValue = Result.InProgress;
        public string url { get; set; }
        public string method { get; set; } = "GET";
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; set; }
        internal UnityWebRequest(string uri, AudioType type, DownloadHandler handler) { url = uri; this.type = type; downloadHandler = handler; handler.owner = this; }
        public Result result { get { Poll(); return resultValue; } }
        public bool isDone { get { Poll(); return finished; } }
        public float downloadProgress => isDone ? 1f : 0f;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (work != null || finished) throw new InvalidOperationException("UnityWebRequest has already been sent; its state cannot be changed");
            sentFrame = Time.frameCount;
            string uri = url;
            work = Task.Run(() => Decode(uri));
            return new UnityWebRequestAsyncOperation { webRequest = this };
        }

        static (float[], int, int) Decode(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var u) || !u.IsFile) throw new IOException("Cannot connect to destination host: only file:// URIs are available here (" + uri + ")");
            string path = u.LocalPath;
            if (!File.Exists(path)) throw new FileNotFoundException("Cannot connect to destination host: no file at " + path, path);
            try
            {
                using var reader = new NVorbis.VorbisReader(path);
                int channels = reader.Channels, rate = reader.SampleRate;
                var all = new List<float>((int)Math.Clamp(reader.TotalSamples * channels, 0, int.MaxValue / 2));
                var buffer = new float[4096 * Math.Max(1, channels)];
                for (int n; (n = reader.ReadSamples(buffer, 0, buffer.Length)) > 0;) all.AddRange(new ArraySegment<float>(buffer, 0, n));
                if (channels <= 0 || rate <= 0) throw new InvalidDataException("no audio stream");
                return (all.ToArray(), channels, rate);
            }
            catch (Exception e) when (e is not FileNotFoundException) { throw new InvalidDataException("Error decoding audio file " + path + ": " + e.Message, e); }
        }

        /// <summary>Completes the request once its task has ended and at least one frame has passed.</summary>
        internal void Poll()
        {
            if (finished || work == null || !work.IsCompleted || Time.frameCount <= sentFrame) return;
            finished = true;
            if (work.IsCompletedSuccessfully)
            {
                var (data, channels, rate) = work.Result;
                if (downloadHandler is DownloadHandlerAudioClip h)
                    h.clip = AudioClip.Make(Path.GetFileNameWithoutExtension(new Uri(url).LocalPath), data, channels, rate);
                resultValue = Result.Success;
                return;
            }
            var e = work.Exception?.GetBaseException();
            resultValue = e is InvalidDataException ? Result.DataProcessingError : Result.ConnectionError;
            error = e?.Message ?? "Request failed";
        }

        /// <summary>Ends the request as failed; a late decode is discarded.</summary>
        public void Abort()
        {
            if (finished) return;
            finished = true; resultValue = Result.ConnectionError; error = "Request aborted";
        }
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (!finished) Abort();
            downloadHandler?.Dispose();
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri, audioType, new DownloadHandlerAudioClip(uri, audioType));
    }
}

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }

    /// <summary>
    /// No decoding: Play on an existing file raises frameReady (frame 0) once on the next frame
    /// when sendFrameReadyEvents is set; a missing file raises errorReceived on the next frame.
    /// (A Behaviour in the engine; a MonoBehaviour here so the frame loop reaches it.)
    /// </summary>
    public sealed class VideoPlayer : MonoBehaviour
    {
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void EventHandler(VideoPlayer source);
        public event FrameReadyEventHandler frameReady;
        public event ErrorEventHandler errorReceived;
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public VideoSource source { get; set; } = VideoSource.VideoClip;
        public string url { get; set; }
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.MaterialOverride;
        public RenderTexture targetTexture { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public bool sendFrameReadyEvents { get; set; }
        public bool isPlaying { get; private set; }
        public long frame { get; private set; } = -1;
        int plays;
        private void Start() { if (playOnAwake && !isPlaying) Play(); }
        public void Play()
        {
            if (isPlaying) return;
            isPlaying = true;
            int play = ++plays;
            string path = source == VideoSource.Url && !string.IsNullOrEmpty(url)
                ? (Uri.TryCreate(url, UriKind.Absolute, out var u) && u.IsFile ? u.LocalPath : url) : null;
            bool found = path != null && File.Exists(path);
            Engine.Later(() =>
            {
                if (!this || play != plays || !isPlaying) return;
                if (!found)
                {
                    isPlaying = false;
                    errorReceived?.Invoke(this, path == null ? "VideoPlayer has no source to play" : "Cannot read file " + path);
                    return;
                }
                frame = 0;
                if (sendFrameReadyEvents) frameReady?.Invoke(this, 0);
            });
        }
        public void Stop() { isPlaying = false; frame = -1; plays++; }
    }
}
