// Stand-in for Unity's web requests, as far as the plug-ins use them: loading an audio file from a
// file:// address. WAV is read from its header, OGG with NVorbis, MP3 with NLayer; what can't be
// read, or a type this loader doesn't take (AAC), sets error.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioClip clip;
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }
        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).clip;
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        internal string uri;
        internal AudioType type;
        public DownloadHandler downloadHandler { get; set; }
        public string error { get; private set; }

        /// <summary>
        /// Unlike Unity, which fetches in the background, this reads the file and builds the clip
        /// during the call. The returned operation therefore already has isDone true.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                string path = new Uri(uri).LocalPath;
                float length = Length(path, type);
                if (length > 0f) ((DownloadHandlerAudioClip)downloadHandler).clip = new AudioClip(Path.GetFileNameWithoutExtension(path), length);
                else error = "Cannot create FMOD::Sound instance for clip \"" + uri + "\" (no audio data)";
            }
            catch (NotSupportedException e) { error = e.Message; }
            catch (Exception e) { error = "Cannot create FMOD::Sound instance for clip \"" + uri + "\" (" + e.Message + ")"; }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        static float Length(string path, AudioType type)
        {
            switch (type)
            {
                case AudioType.WAV: return WavLength(path);
                case AudioType.OGGVORBIS: using (var r = new NVorbis.VorbisReader(path)) return (float)r.TotalTime.TotalSeconds;
                case AudioType.MPEG: using (var r = new NLayer.MpegFile(path)) return (float)r.Duration.TotalSeconds;
                default: throw new NotSupportedException("Audio type " + type + " is not supported on this platform");
            }
        }

        /// <summary>The data chunk's size over the format chunk's byte rate.</summary>
        static float WavLength(string path)
        {
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF") throw new InvalidDataException("not a RIFF file");
                r.ReadInt32();
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "WAVE") throw new InvalidDataException("not a WAVE file");
                int byteRate = 0;
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                {
                    string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                    int size = r.ReadInt32();
                    if (id == "fmt ") { r.ReadBytes(8); byteRate = r.ReadInt32(); r.ReadBytes(size - 12); }
                    else if (id == "data") return byteRate > 0 ? (float)size / byteRate : 0f;
                    else r.BaseStream.Seek(size + (size & 1), SeekOrigin.Current);
                }
                return 0f;
            }
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest { uri = uri, type = audioType, downloadHandler = new DownloadHandlerAudioClip() };
    }
}
