// Stand-in for UnityEngine.Video (VideoPlayer, VideoClip and their enums): no frame is decoded or drawn. A player
// keeps its settings, prepares on the next frame (a URL is not fetched; its picture is taken as 1280×720),
// counts its time while playing and raises its events as Unity does: prepareCompleted, started, loopPointReached
// at the end of a clip of known length, frameReady when asked for.
using System;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }

    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }

    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }

    public enum VideoAspectRatio { NoScaling, FitVertically, FitHorizontally, FitInside, FitOutside, Stretch }

    public enum VideoTimeUpdateMode { DSPTime, GameTime, UnscaledGameTime }

    public class VideoClip : Object
    {
        public double length { get; set; }
        public uint width { get; set; } = 1280;
        public uint height { get; set; } = 720;
        public ushort audioTrackCount { get; set; }
    }

    public sealed class VideoPlayer : MonoBehaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        public event EventHandler prepareCompleted;
        public event EventHandler started;
        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;
        public event FrameReadyEventHandler frameReady;

        bool preparing;
        bool playWhenPrepared;
        long frame;

        public VideoSource source { get; set; }
        string urlValue = "";
        VideoClip clipValue;

        /// <summary>Setting the URL (or the clip) also makes it the source, as in Unity.</summary>
        public string url { get => urlValue; set { urlValue = value; source = VideoSource.Url; } }
        public VideoClip clip { get => clipValue; set { clipValue = value; source = VideoSource.VideoClip; } }
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public bool waitForFirstFrame { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public bool sendFrameReadyEvents { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public VideoAspectRatio aspectRatio { get; set; }
        public VideoTimeUpdateMode timeUpdateMode { get; set; }
        public ushort controlledAudioTrackCount { get; set; }

        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public bool canSetTime => isPrepared;
        public double time { get; set; }
        public double length => source == VideoSource.VideoClip && clip != null ? clip.length : 0d;
        public uint width => !isPrepared ? 0u : source == VideoSource.VideoClip && clip != null ? clip.width : 1280u;
        public uint height => !isPrepared ? 0u : source == VideoSource.VideoClip && clip != null ? clip.height : 720u;

        /// <summary>
        /// The audio routing calls do nothing in this stub, while Unity sends each track to the
        /// given AudioSource or mutes it.
        /// </summary>
        public void SetTargetAudioSource(ushort trackIndex, AudioSource audioSource) { }

        public void EnableAudioTrack(ushort trackIndex, bool enabled) { }

        public void SetDirectAudioMute(ushort trackIndex, bool mute) { }

        public void Prepare()
        {
            if (isPrepared || preparing) return;
            preparing = true;
        }

        public void Play()
        {
            if (!isPrepared)
            {
                playWhenPrepared = true;
                Prepare();
                return;
            }
            if (isPlaying) return;
            isPlaying = true;
            started?.Invoke(this);
        }

        public void Pause() => isPlaying = false;

        public void Stop()
        {
            isPlaying = playWhenPrepared = preparing = isPrepared = false;
            time = 0d;
        }

        void Update()
        {
            if (preparing)
            {
                preparing = false;
                bool missing = source == VideoSource.Url ? string.IsNullOrWhiteSpace(url) : clip == null;
                if (missing)
                {
                    playWhenPrepared = false;
                    errorReceived?.Invoke(this, "No video to play.");
                    return;
                }
                isPrepared = true;
                prepareCompleted?.Invoke(this);
                if (playWhenPrepared)
                {
                    playWhenPrepared = false;
                    Play();
                }
                return;
            }
            if (!isPlaying) return;
            // DSPTime is counted with unscaled frame time here, while Unity follows the audio DSP
            // clock for that mode.
            time += timeUpdateMode == VideoTimeUpdateMode.GameTime ? Time.deltaTime : Time.unscaledDeltaTime;
            if (sendFrameReadyEvents) frameReady?.Invoke(this, frame++);
            if (length > 0d && time >= length)
            {
                loopPointReached?.Invoke(this);
                if (isLooping) time -= length;
                else
                {
                    isPlaying = false;
                    time = length;
                }
            }
        }
    }
}
