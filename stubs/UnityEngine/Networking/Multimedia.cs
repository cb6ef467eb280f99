// Stand-in for UnityEngine.Networking's media downloads: UnityWebRequestMultimedia.GetAudioClip with
// DownloadHandlerAudioClip (the body decoded as PCM WAV into an AudioClip), and UnityWebRequestTexture.GetTexture
// with DownloadHandlerTexture (a Texture2D of the PNG's or JPEG's size; pixels are not decoded). A body that
// cannot be decoded makes the request a DataProcessingError and the content null. GetContent throws as Unity's
// does: on an unfinished request, and with the server's error on a protocol error.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType type;

        public DownloadHandlerAudioClip(string url, AudioType audioType) { type = audioType; }

        /// <summary>The decoded clip, or null before the download finished or when it could not be decoded.</summary>
        public AudioClip audioClip { get; private set; }

        public static AudioClip GetContent(UnityWebRequest www) => Checked<DownloadHandlerAudioClip>(www).audioClip;

        protected override string GetText() => throw new NotSupportedException("String access is not supported for audio clips");

        internal override string Receive(byte[] bytes, Encoding bodyCharset, bool success)
        {
            if (!success) return null;
            if (type != AudioType.WAV && type != AudioType.UNKNOWN)
                return $"Unsupported audio type {type}: the stand-in decodes PCM WAV";
            audioClip = AudioClip.FromWav(bytes ?? Array.Empty<byte>(), out string failure);
            return audioClip == null ? failure : null;
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, false);

        public static UnityWebRequest GetTexture(string uri, bool nonReadable) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(!nonReadable), null);
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        public DownloadHandlerTexture(bool readable) { }

        /// <summary>The texture, or null before the download finished or when the image could not be read.</summary>
        public Texture2D texture { get; private set; }

        public static Texture2D GetContent(UnityWebRequest www) => Checked<DownloadHandlerTexture>(www).texture;

        internal override string Receive(byte[] bytes, Encoding bodyCharset, bool success)
        {
            base.Receive(bytes, bodyCharset, success);
            if (!success) return null;
            if (!ImageSize(bytes ?? Array.Empty<byte>(), out int width, out int height))
                return "Failed to decode texture: not a PNG or JPEG image";
            texture = new Texture2D(width, height);
            return null;
        }

        /// <summary>A PNG's size from its IHDR chunk, a JPEG's from its first SOF marker.</summary>
        static bool ImageSize(byte[] b, out int width, out int height)
        {
            width = height = 0;
            if (b.Length >= 24 && b[0] == 0x89 && b[1] == (byte)'P' && b[2] == (byte)'N' && b[3] == (byte)'G'
                && b[12] == (byte)'I' && b[13] == (byte)'H' && b[14] == (byte)'D' && b[15] == (byte)'R')
            {
                width = b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19];
                height = b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23];
                return width > 0 && height > 0;
            }
            if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8)
            {
                int i = 2;
                while (i + 3 < b.Length)
                {
                    if (b[i] != 0xFF) { i++; continue; }
                    byte marker = b[i + 1];
                    if (marker == 0xFF) { i++; continue; }
                    if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { i += 2; continue; }
                    int length = b[i + 2] << 8 | b[i + 3];
                    bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                    if (sof && i + 8 < b.Length)
                    {
                        height = b[i + 5] << 8 | b[i + 6];
                        width = b[i + 7] << 8 | b[i + 8];
                        return width > 0 && height > 0;
                    }
                    if (length < 2) return false;
                    i += 2 + length;
                }
            }
            return false;
        }
    }
}
