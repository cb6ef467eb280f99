using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Eltedor.Theater
{
    // One download of each Theater film per device, as a plain file on disk, fetched one at a
    // time from a queue.
    public static class TheaterFilmCache
    {
        public const string ResourcePath = "Theater/TheaterConfig";

        static UnityWebRequest active;
        static string activeUrl;
        static bool hooked;

        public static string Folder => Path.Combine(Application.temporaryCachePath, "Theater");

        public static string PathFor(string url)
        {
            string extension = Path.GetExtension(new Uri(url).AbsolutePath);
            string name = UnityEngine.Hash128.Compute(url).ToString()
                          + (string.IsNullOrEmpty(extension) ? ".mp4" : extension);
            return Path.Combine(Folder, name);
        }

        public static bool IsCached(string url) => File.Exists(PathFor(url));

        // the download ended unsuccessfully this session - stop re-fetching it
        public static bool HasFailed(string url) => failed.Contains(url);

        public static bool IsDownloading(string url) => activeUrl == url;

        public static event Action<string, bool> Finished;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // a request still in flight from a previous play session is aborted here
            Shutdown();
            Finished = null;
            failed.Clear();
            hooked = false;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            Application.quitting -= Shutdown;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Hook()
        {
            if (hooked || Application.isBatchMode) return;
            hooked = true;
            SceneManager.sceneLoaded += OnSceneLoaded;
            Application.quitting += Shutdown;
            PrefetchFrom(SceneManager.GetActiveScene());
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode) => PrefetchFrom(scene);

        // No downloads start from the main menu, so they don't take the bandwidth it needs.
        static void PrefetchFrom(Scene scene)
        {
            if (scene.name == "MainMenuScene") return;
            var config = Resources.Load<TheaterConfig>(ResourcePath);
            if (config != null) Prefetch(config);
        }

        // Queues the whole programme, starting from the film playing now.
        public static void Prefetch(TheaterConfig config)
        {
            var urls = config.Urls();
            if (urls.Count == 0) return;
            int current = Math.Max(0, config.HasPlaylist ? config.Locate(DateTime.UtcNow).index : 0);
            queue.Clear();
            for (int step = 0; step < urls.Count; step++)
            {
                string url = urls[(current + step) % urls.Count];
                if (url == activeUrl || IsCached(url) || queue.Contains(url)) continue;
                failed.Remove(url);
                queue.Add(url);
            }
            Pump();
        }

        // Fetch specific films first, ahead of the programme prefetch above; still one download
        // at a time.
        public static void Prefetch(IReadOnlyList<string> urls)
        {
            if (Application.isBatchMode || urls == null) return;
            // back to front, so the caller's order survives at the front
            for (int i = urls.Count - 1; i >= 0; i--)
            {
                string url = urls[i];
                if (string.IsNullOrEmpty(url) || url == activeUrl || IsCached(url)) continue;
                queue.Remove(url);
                failed.Remove(url);
                queue.Insert(0, url);
            }
            Pump();
        }

        // A cached copy suspected to be truncated or corrupt: drop it and fetch it again.
        public static void Discard(string url)
        {
            TryDelete(PathFor(url));
            failed.Remove(url);
            if (url != activeUrl && !queue.Contains(url)) queue.Insert(0, url);
            Pump();
        }

        // Empties the queue and aborts the download in flight.
        static void Shutdown()
        {
            queue.Clear();
            if (active != null)
            {
                // clear the static first, so Complete's guard already sees no active download
                var dying = active;
                active = null;
                activeUrl = null;
                dying.Abort();
                dying.Dispose();
            }
        }

        static void Pump()
        {
            while (active == null && queue.Count > 0)
            {
                string url = queue[0];
                queue.RemoveAt(0);
                if (IsCached(url)) continue;

                string file = PathFor(url);
                string part = file + ".part";
                try
                {
                    Directory.CreateDirectory(Folder);
                    TryDelete(part);
                }
                catch (Exception exception)
                {
                    Debug.LogWarning($"[Theater] Cache folder unusable ({Folder}): {exception.Message}");
                    failed.Add(url);
                    Finished?.Invoke(url, false);
                    continue;
                }

                var request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbGET,
                    new DownloadHandlerFile(part) { removeFileOnAbort = true }, null);
                active = request;
                activeUrl = url;
                float started = Time.realtimeSinceStartup;
                request.SendWebRequest().completed += _ => Complete(request, url, file, part, started);
            }
        }

        static void Complete(UnityWebRequest request, string url, string file, string part, float started)
        {
            // a newer request took over active - don't touch its file or the queue
            if (request != active) return;
            active = null;
            activeUrl = null;
            bool ok = request.result == UnityWebRequest.Result.Success;
            if (ok)
            {
                try
                {
                    TryDelete(file);
                    File.Move(part, file);
                    Debug.Log($"[Theater] Cached {request.downloadedBytes / 1048576.0:F1} MB in "
                              + $"{Time.realtimeSinceStartup - started:F1} s: {url}");
                }
                catch (Exception exception)
                {
                    ok = false;
                    Debug.LogWarning($"[Theater] Could not store {url} at {file}: {exception.Message}");
                }
            }
            else
            {
                Debug.LogWarning($"[Theater] Film download failed: {request.error} "
                                 + $"(HTTP {request.responseCode}, {url}).");
                TryDelete(part);
            }
            if (!ok) failed.Add(url);
            request.Dispose();
            // before Pump: listeners see the result before the next download begins
            Finished?.Invoke(url, ok);
            Pump();
        }

        static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        static readonly List<string> queue = new List<string>();
        static readonly HashSet<string> failed = new HashSet<string>();
    }
}
