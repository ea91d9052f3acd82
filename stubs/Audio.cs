/*
 * Stand-in for the Unity engine's audio, web request, image conversion and video surface: OGG
 * files decoded for real with NVorbis, JPEG with StbImageSharp, audio sources whose playback
 * advances with the frame loop. Video is not decoded: a player reports a first frame or an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN, ACC, AIFF, MOD = 12, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public sealed class AudioClip : Object
    {
        internal float[] data;
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public int samples { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        internal static AudioClip Of(string name, float[] data, int channels, int frequency) =>
            new() { name = name, data = data, channels = channels, frequency = frequency, samples = data.Length / Math.Max(1, channels) };
    }
    public static class AudioListener { public static bool pause { get; set; } }
    /// <summary>Playback is a position that advances with each frame, stopping or looping at the clip's end.</summary>
    public sealed class AudioSource : MonoBehaviour
    {
        readonly List<(AudioClip clip, float volume, float left)> shots = new();
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float time { get; set; }
        public bool isPlaying { get; private set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        /// <summary>
        /// OneShots has no counterpart in Unity's AudioSource; it exposes pending one-shots so the
        /// host can list them.
        /// </summary>
        public IReadOnlyList<(AudioClip clip, float volume, float left)> OneShots => shots;
        public void Play() { if (!clip) return; isPlaying = true; if (time >= clip.length) time = 0f; }
        public void Stop() { isPlaying = false; time = 0f; }
        public void PlayOneShot(AudioClip one, float volumeScale = 1f) { if (one) shots.Add((one, volume * volumeScale, one.length)); }
        private void Update()
        {
            if (AudioListener.pause) return;
            float step = Time.deltaTime * pitch;
            for (int i = shots.Count - 1; i >= 0; i--) { var s = shots[i]; s.left -= Time.deltaTime; if (s.left <= 0f) shots.RemoveAt(i); else shots[i] = s; }
            if (!isPlaying || !clip) { if (!clip) isPlaying = false; return; }
            time += step;
            if (time < clip.length) return;
            if (loop && clip.length > 0f) time %= clip.length; else { isPlaying = false; time = 0f; }
        }
    }
    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPEG into the texture; false when the bytes are not an image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            try
            {
                var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                // Only the decoded image's size is used and its pixels are dropped, while Unity
                // fills the texture with the decoded pixels.
                tex.Resize(image.Width, image.Height);
                tex.isReadable = !markNonReadable;
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler { }
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioClip clip;
        public bool compressed { get; set; }
        public bool streamAudio { get; set; }
        public static AudioClip GetContent(UnityWebRequest request) => request.result == UnityWebRequest.Result.Success ? ((DownloadHandlerAudioClip)request.downloadHandler).clip : null;
    }
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Func<bool> done;
        public override bool isDone { get => done(); internal set { } }
    }
    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        internal string uri;
        Task<(float[] data, int channels, int rate)> load;
        bool aborted;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; internal set; }
        /// <summary>Reads and decodes the file on a worker; the result shows on a later frame.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Only local file URIs can be read here, while Unity's request also fetches over HTTP.
            string path = new Uri(uri).LocalPath;
            load = Task.Run(() =>
            {
                using var reader = new NVorbis.VorbisReader(path);
                var all = new List<float>(); var buffer = new float[4096 * Math.Max(1, reader.Channels)]; int n;
                while ((n = reader.ReadSamples(buffer, 0, buffer.Length)) > 0) all.AddRange(new ArraySegment<float>(buffer, 0, n));
                return (all.ToArray(), reader.Channels, reader.SampleRate);
            });
            int frame = Time.frameCount;
            return new UnityWebRequestAsyncOperation { done = () => { if (result == Result.InProgress && Time.frameCount > frame && load.IsCompleted) Finish(); return result != Result.InProgress; } };
        }
        void Finish()
        {
            if (aborted) return;
            if (load.IsCompletedSuccessfully) { var (data, channels, rate) = load.Result; ((DownloadHandlerAudioClip)downloadHandler).clip = AudioClip.Of(Path.GetFileNameWithoutExtension(new Uri(uri).LocalPath), data, channels, rate); result = Result.Success; }
            else { var e = load.Exception?.InnerException; error = e?.Message; result = e is FileNotFoundException or DirectoryNotFoundException ? Result.ConnectionError : Result.DataProcessingError; }
        }
        public void Abort() { if (result != Result.InProgress) return; aborted = true; error = "Request aborted"; result = Result.ConnectionError; }
        public void Dispose() { }
    }
    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audio type is ignored, and every file is decoded as Ogg Vorbis, while Unity chooses
        /// the decoder by audioType.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new() { uri = uri, downloadHandler = new DownloadHandlerAudioClip() };
    }
}

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }
    /// <summary>Plays nothing: an existing file reports frame 0 once on a later frame, a missing one an error.</summary>
    public sealed class VideoPlayer : MonoBehaviour
    {
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public event FrameReadyEventHandler frameReady;
        public event ErrorEventHandler errorReceived;
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public VideoSource source { get; set; }
        public string url { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public bool sendFrameReadyEvents { get; set; }
        public bool isPlaying { get; private set; }
        int pending = -1;
        public void Play() { isPlaying = true; pending = Time.frameCount; }
        public void Stop() { isPlaying = false; pending = -1; }
        private void Update()
        {
            if (pending < 0 || Time.frameCount <= pending) return;
            pending = -1;
            if (!File.Exists(url)) { isPlaying = false; errorReceived?.Invoke(this, "Cannot read file " + url); }
            else if (sendFrameReadyEvents) frameReady?.Invoke(this, 0);
        }
    }
}
