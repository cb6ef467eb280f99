/*
 * Static entry points that look up an AudioPlayer by integer resource id in the shared
 * MediaResource.Instances registry and forward load, play, pause, volume and release requests to
 * it. LoadAudio reuses the registered player or constructs a new one with that id, sets looping,
 * and starts a load whose events it filters by request id before calling the caller's callbacks.
 * PlayAudio, PauseAudio and SetVolume silently do nothing when no player is found, while
 * ReleaseAudio always reports its outcome through its callback.
 */
using System;

namespace GarveBex.Support {
    public class AudioFacade {
        public static void LoadAudio(int resourceId, string url, bool loop, Action<bool, bool, double, double> onStateChanged, Action<string> onMessage, Action<string, int> onError) {
            AudioPlayer player = (AudioPlayer) MediaResource.Instances.Get(resourceId);

            if (player == null) {
                player = new AudioPlayer(resourceId);
            }

            // The three callbacks below capture this id and forward an event only when its id
            // matches, so events tagged with any other request id on the same player are dropped.
            int requestId = player.NextRequestId();
            
            player.loop = loop;
            player.Load(url, false, 
                (int id, bool playing, bool ended, double position, double duration) => {
                    if (id == requestId) {
                        onStateChanged(playing, ended, position, duration);
                    }

                    return;
                }, 
                (int id, string message) => {
                    if (id == requestId) {
                        onMessage(message);
                    }

                    return;
                },
                (int id, string error, int errorCode) => {
                    if (id == requestId) {
                        onError(error, errorCode);
                    }

                    return;
                }
            );
        }

        public static void PlayAudio(int resourceId) {
            AudioPlayer player = (AudioPlayer) MediaResource.Instances.Get(resourceId);
            
            if (player != null) {
                player.Play();
            }
        }

        public static void PauseAudio(int resourceId) {
            AudioPlayer player = (AudioPlayer) MediaResource.Instances.Get(resourceId);
            
            if (player != null) {
                player.Pause();
            }
        }

        public static void SetVolume(int resourceId, double volume, double duration) {
            AudioPlayer player = (AudioPlayer) MediaResource.Instances.Get(resourceId);
            
            if (player != null) {
                // The player receives the volume with 0 as its second setting; the duration
                // parameter is not passed on.
                player.SetSettings(volume, 0);
            }
        }

        public static void ReleaseAudio(int resourceId, Action<bool, string> callback) {
            AudioPlayer player = (AudioPlayer) MediaResource.Instances.Get(resourceId);
            
            if (player != null) {
                // An exception from Destroy is caught and turned into a false result carrying the
                // resource id and exception text, so the callback runs exactly once whether or not
                // release succeeds.
                try {
                    player.Destroy();
                    callback(true, null);
                } catch (Exception e) {
                    callback(false, "Failed to release audio resource #" + resourceId + ": " + e);
                }
            } else {
                // A missing player counts as a failed release rather than a no-op.
                callback(false, "No audio resource to release associated with resource id #" + resourceId);
            }
        }
    }
}
