// Stand-in for UnityEngine.AudioClip: a clip's length (its sample frames at its frequency), read from the
// header of a PCM WAV file (Resources' .wav, or a download) or given to AudioClip.Create. The samples (the
// file's, or SetData's) are not kept: no sound is played and nothing reads them.
using System;
using System.IO;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        int frames;
        int rate;

        AudioClip() { }

        /// <summary>Length in seconds.</summary>
        public float length => rate > 0 ? (float)frames / rate : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0) { Debug.LogError("Number of channels in created clip must be greater than 0"); return null; }
            if (lengthSamples <= 0) { Debug.LogError("Length of created clip must be larger than 0"); return null; }
            if (frequency <= 0) { Debug.LogError("Frequency in created clip must be greater than 0"); return null; }
            return new AudioClip { name = name, frames = lengthSamples, rate = frequency };
        }

        /// <summary>Takes interleaved samples from the frame <paramref name="offsetSamples"/> on (checked, not kept).</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new NullReferenceException("The data array is null");
            if (offsetSamples < 0 || offsetSamples >= frames) { Debug.LogError("AudioClip.SetData failed; invalid offsetSamples"); return false; }
            return true;
        }

        /// <summary>A clip read from a .wav file, or null when there is none or it is not PCM WAV.</summary>
        internal static AudioClip LoadFromFile(string file)
        {
            if (file == null) return null;
            var clip = FromWav(File.ReadAllBytes(file), out string failure);
            if (clip == null) Debug.LogError($"Could not load the audio clip {Path.GetFileName(file)}: {failure}");
            return clip;
        }

        /// <summary>A clip from the bytes of a RIFF/WAVE file: PCM 8, 16, 24 or 32 bit, or IEEE float 32 or 64 bit
        /// (plain or WAVE_FORMAT_EXTENSIBLE), as long as its whole sample frames. Null, with the reason, when the
        /// bytes are not such a file.</summary>
        internal static AudioClip FromWav(byte[] bytes, out string failure)
        {
            failure = null;
            if (bytes.Length < 12 || !Tag(bytes, 0, "RIFF") || !Tag(bytes, 8, "WAVE")) { failure = "not a RIFF/WAVE file"; return null; }
            int format = 0, channels = 0, rate = 0, bits = 0, blockAlign = 0;
            bool haveFormat = false;
            int pos = 12;
            while (pos + 8 <= bytes.Length)
            {
                long size = BitConverter.ToUInt32(bytes, pos + 4);
                int body = pos + 8;
                if (Tag(bytes, pos, "fmt "))
                {
                    if (size < 16 || body + 16 > bytes.Length) { failure = "fmt chunk too short"; return null; }
                    format = BitConverter.ToUInt16(bytes, body);
                    channels = BitConverter.ToUInt16(bytes, body + 2);
                    rate = BitConverter.ToInt32(bytes, body + 4);
                    blockAlign = BitConverter.ToUInt16(bytes, body + 12);
                    bits = BitConverter.ToUInt16(bytes, body + 14);
                    if (format == 0xFFFE && size >= 40 && body + 26 <= bytes.Length) format = BitConverter.ToUInt16(bytes, body + 24);
                    haveFormat = true;
                }
                else if (Tag(bytes, pos, "data"))
                {
                    if (!haveFormat) { failure = "data chunk before the fmt chunk"; return null; }
                    if (format != 1 && format != 3) { failure = $"compressed WAV (format {format}) is not supported"; return null; }
                    if (channels <= 0 || rate <= 0) { failure = "no channels or sample rate"; return null; }
                    int width = bits / 8;
                    bool ok = format == 1 ? width >= 1 && width <= 4 : width == 4 || width == 8;
                    if (!ok || bits % 8 != 0) { failure = $"{bits}-bit samples are not supported"; return null; }
                    if (blockAlign < width * channels) blockAlign = width * channels;
                    long available = Math.Min(size, bytes.Length - body);
                    int frameCount = (int)(available / blockAlign);
                    if (frameCount <= 0) { failure = "no samples"; return null; }
                    return new AudioClip { frames = frameCount, rate = rate };
                }
                long next = body + size + (size & 1);
                if (next > bytes.Length) break;
                pos = (int)next;
            }
            failure = haveFormat ? "no data chunk" : "no fmt chunk";
            return null;
        }

        static bool Tag(byte[] b, int at, string tag) =>
            at + 4 <= b.Length && b[at] == tag[0] && b[at + 1] == tag[1] && b[at + 2] == tag[2] && b[at + 3] == tag[3];
    }
}
