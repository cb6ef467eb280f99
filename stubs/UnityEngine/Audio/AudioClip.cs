// Stand-in for UnityEngine.AudioClip: a clip's samples (interleaved floats), channels and frequency, read from
// a PCM WAV file (Resources' .wav, or a download) or made by AudioClip.Create/SetData; no sound is played.
using System;
using System.IO;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data;
        int frames;
        int channelCount;
        int rate;

        AudioClip() { }

        /// <summary>Length in sample frames (samples per channel).</summary>
        public int samples => frames;

        public int channels => channelCount;

        public int frequency => rate;

        /// <summary>Length in seconds.</summary>
        public float length => rate > 0 ? (float)frames / rate : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0) { Debug.LogError("Number of channels in created clip must be greater than 0"); return null; }
            if (lengthSamples <= 0) { Debug.LogError("Length of created clip must be larger than 0"); return null; }
            if (frequency <= 0) { Debug.LogError("Frequency in created clip must be greater than 0"); return null; }
            return new AudioClip
            {
                name = name,
                frames = lengthSamples,
                channelCount = channels,
                rate = frequency,
                data = new float[(long)lengthSamples * channels],
            };
        }

        /// <summary>Writes interleaved samples from the frame <paramref name="offsetSamples"/> on, wrapping
        /// round to the start when they run past the end.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new NullReferenceException("The data array is null");
            if (offsetSamples < 0 || offsetSamples >= frames) { Debug.LogError("AudioClip.SetData failed; invalid offsetSamples"); return false; }
            if (this.data.Length == 0) return false;
            int at = offsetSamples * channelCount;
            for (int i = 0; i < data.Length; i++) this.data[(at + i) % this.data.Length] = data[i];
            return true;
        }

        /// <summary>Reads interleaved samples from the frame <paramref name="offsetSamples"/> on, wrapping
        /// round to the start when they run past the end.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new NullReferenceException("The data array is null");
            if (offsetSamples < 0 || offsetSamples >= frames) { Debug.LogError("AudioClip.GetData failed; invalid offsetSamples"); return false; }
            if (this.data.Length == 0) return false;
            int at = offsetSamples * channelCount;
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(at + i) % this.data.Length];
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
        /// (plain or WAVE_FORMAT_EXTENSIBLE). Null, with the reason, when the bytes are not such a file.</summary>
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
                    var samples = new float[(long)frameCount * channels];
                    for (int f = 0; f < frameCount; f++)
                        for (int c = 0; c < channels; c++)
                            samples[f * channels + c] = Sample(bytes, body + f * blockAlign + c * width, width, format == 3);
                    return new AudioClip { frames = frameCount, channelCount = channels, rate = rate, data = samples };
                }
                long next = body + size + (size & 1);
                if (next > bytes.Length) break;
                pos = (int)next;
            }
            failure = haveFormat ? "no data chunk" : "no fmt chunk";
            return null;
        }

        static float Sample(byte[] b, int at, int width, bool ieee)
        {
            if (ieee) return width == 4 ? BitConverter.ToSingle(b, at) : (float)BitConverter.ToDouble(b, at);
            switch (width)
            {
                case 1: return (b[at] - 128) / 128f;
                case 2: return BitConverter.ToInt16(b, at) / 32768f;
                case 3: return ((b[at] | b[at + 1] << 8 | (sbyte)b[at + 2] << 16)) / 8388608f;
                default: return BitConverter.ToInt32(b, at) / 2147483648f;
            }
        }

        static bool Tag(byte[] b, int at, string tag) =>
            at + 4 <= b.Length && b[at] == tag[0] && b[at + 1] == tag[1] && b[at + 2] == tag[2] && b[at + 3] == tag[3];
    }
}
