/*
 * Drives a VideoContent found by integer resource id through a set of static calls. StartVideo
 * reuses the video the id resolves to, or constructs a new one, then loads a URL and relays the
 * video's callbacks to the caller. The play, pause and volume calls do nothing when the id
 * resolves to null, and release reports that case as a failure. Each StartVideo takes a request id
 * from the video and wraps the caller's callbacks so that only events tagged with that id are
 * forwarded. VideoBridge and SimpleVideoBridge share this flow but differ in how looping is passed
 * and in the shape of the size callback.
 */
using GarveBex.Support;
using System;

namespace GarveBex.Support
{
    public class VideoBridge
    {
        public static void StartVideo(int resourceId, int width, int height, int reserved, string url, bool loop, int playbackOption, Action<bool, bool, double, double> onPlayback, Action<int, int, bool> onSize, Action<string> onMessage, Action<string, int> onError)
        {
            // The cast yields null when nothing is registered under the id, and throws
            // InvalidCastException if the id resolves to a MediaResource that is not a
            // VideoContent.
            VideoContent video = (VideoContent)MediaResource.Instances.Get(resourceId);
            if (video == null)
            {
                video = new VideoContent(resourceId, width, height);
            }
            else if (video.width != width || video.height != height)
            {
                // A reused video keeps the dimensions it was created with. For example, asking for
                // 1280x720 on a video created at 1920x1080 fails here, before anything is loaded
                // or any callback is wrapped.
                throw new Exception($"Requesting a video size different from the initial call for the same resource id: {resourceId}");
            }

            // Each lambda below captures this value and compares it with the id the video reports.
            // Events tagged with any other request id, such as one taken by another StartVideo
            // call on the same video, are silently dropped.
            int requestId = video.NextRequestId();
            video.playbackOption = playbackOption;
            // Looping is handed over through the field while Load receives false;
            // SimpleVideoBridge instead passes loop straight to Load.
            video.loop = loop;
            video.Load(url, false, (int id, bool isPlaying, bool isBuffering, double position, double duration) =>
            {
                if (id == requestId)
                {
                    onPlayback(isPlaying, isBuffering, position, duration);
                }
            }, (int id, int sizeWidth, int sizeHeight, bool ready) =>
            {
                if (id == requestId)
                {
                    // The ready flag reported with the size is forwarded as is, unlike the simple
                    // bridge, which drops it.
                    onSize(sizeWidth, sizeHeight, ready);
                }
            }, (int id, string message) =>
            {
                if (id == requestId)
                {
                    onMessage(message);
                }
            }, (int id, string error, int errorCode) =>
            {
                if (id == requestId)
                {
                    onError(error, errorCode);
                }
            });
        }

        public static void PlayVideo(int resourceId)
        {
            VideoContent video = (VideoContent)MediaResource.Instances.Get(resourceId);
            if (video != null)
            {
                // Missing resources are ignored here and in the pause and volume calls, so these
                // calls are harmless before StartVideo or after release.
                video.Play();
            }
        }

        public static void PauseVideo(int resourceId)
        {
            VideoContent video = (VideoContent)MediaResource.Instances.Get(resourceId);
            if (video != null)
            {
                video.Pause();
            }
        }

        public static void SetVideoVolume(int resourceId, double volume, double fadeDuration)
        {
            VideoContent video = (VideoContent)MediaResource.Instances.Get(resourceId);
            if (video != null)
            {
                video.SetVolume(volume, 0);
            }
        }

        public static void ReleaseVideo(int resourceId, Action<bool, string> onReleased)
        {
            VideoContent video = (VideoContent)MediaResource.Instances.Get(resourceId);
            if (video != null)
            {
                try
                {
                    video.Destroy();
                    // The success callback runs inside the try. An exception thrown by onReleased
                    // itself is therefore also caught, and is reported through a second call with
                    // false.
                    onReleased(true, null);
                }
                catch (Exception ex)
                {
                    onReleased(false, "Failed to release video resource #" + resourceId + ": " + ex);
                }
            }
            else
            {
                // An id that resolves to null is reported as a failure through the callback rather
                // than thrown.
                onReleased(false, "No video resource to release associated with resource id #" + resourceId);
            }
        }
    }
}
namespace GarveBex.Support
{
    /// <summary>
    /// Same lookup, size check and request-id filtering as VideoBridge; here loop goes to Load
    /// directly and the size callback receives only width and height.
    /// </summary>
    public class SimpleVideoBridge
    {
        public static void StartVideo(int resourceId, int width, int height, int reserved, string url, bool loop, int playbackOption, Action<bool, bool, double, double> onPlayback, Action<int, int> onSize, Action<string> onMessage, Action<string, int> onError)
        {
            VideoContent video = (VideoContent)MediaResource.Instances.Get(resourceId);
            if (video == null)
            {
                video = new VideoContent(resourceId, width, height);
            }
            else if (video.width != width || video.height != height)
            {
                throw new Exception($"Requesting a video size different from the initial call for the same resource id: {resourceId}");
            }

            int requestId = video.NextRequestId();
            video.playbackOption = playbackOption;
            // Unlike VideoBridge, the loop flag is passed as Load's argument and the loop field is
            // left untouched.
            video.Load(url, loop, (int id, bool isPlaying, bool isBuffering, double position, double duration) =>
            {
                if (id == requestId)
                {
                    onPlayback(isPlaying, isBuffering, position, duration);
                }
            }, (int id, int sizeWidth, int sizeHeight, bool ready) =>
            {
                if (id == requestId)
                {
                    // The ready flag that comes with the size is discarded.
                    onSize(sizeWidth, sizeHeight);
                }
            }, (int id, string message) =>
            {
                if (id == requestId)
                {
                    onMessage(message);
                }
            }, (int id, string error, int errorCode) =>
            {
                if (id == requestId)
                {
                    onError(error, errorCode);
                }
            });
        }

        public static void PlayVideo(int resourceId)
        {
            VideoContent video = (VideoContent)MediaResource.Instances.Get(resourceId);
            if (video != null)
            {
                video.Play();
            }
        }

        public static void PauseVideo(int resourceId)
        {
            VideoContent video = (VideoContent)MediaResource.Instances.Get(resourceId);
            if (video != null)
            {
                video.Pause();
            }
        }

        public static void SetVideoVolume(int resourceId, double volume, double fadeDuration)
        {
            VideoContent video = (VideoContent)MediaResource.Instances.Get(resourceId);
            if (video != null)
            {
                video.SetVolume(volume, fadeDuration);
            }
        }

        public static void ReleaseVideo(int resourceId, Action<bool, string> onReleased)
        {
            VideoContent video = (VideoContent)MediaResource.Instances.Get(resourceId);
            if (video != null)
            {
                try
                {
                    // Release follows the same rule as VideoBridge: a throw from Destroy or from
                    // the success callback ends in onReleased(false, message) with the exception
                    // text appended.
                    video.Destroy();
                    onReleased(true, null);
                }
                catch (Exception ex)
                {
                    onReleased(false, "Failed to release video resource #" + resourceId + ": " + ex);
                }
            }
            else
            {
                onReleased(false, "No video resource to release associated with resource id #" + resourceId);
            }
        }
    }
}
