// Stand-in for UnityWebBrowser's WebBrowserClient together with the SyraNo build of its CEF engine. No engine
// process is started and no page is loaded, rendered or scripted. Init checks the settings as the client does,
// then, on the next frame (the engine connects asynchronously), connects, navigates to the initial URL (the part
// before the engine flags the game smuggles in after a closing quote) and reports the title a browser gives a
// page that sets none: its URL. The SyraNo engine build shares each painted frame through shared memory named by
// --syrano-frame=NAME (64-byte header: magic "UWBF", width, height, and at 16 a sequence that is odd while
// writing; then BGRA32 pixels): the stand-in paints the blank page once, at the requested resolution in the
// background colour, into the POSIX shared-memory object /NAME, which the kernel32 stand-in's OpenFileMappingW
// opens. Script sent with ExecuteJs has no page to run in.
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using VoltstroStudios.UnityWebBrowser.Communication;
using VoltstroStudios.UnityWebBrowser.Core.Engines;
using VoltstroStudios.UnityWebBrowser.Events;
using VoltstroStudios.UnityWebBrowser.Shared;
using VoltstroStudios.UnityWebBrowser.Shared.Popups;

namespace VoltstroStudios.UnityWebBrowser.Core
{
    public class WebBrowserClient : IDisposable
    {
        const int FrameHeader = 64;
        const int FrameMagic = 0x46425755; // "UWBF"
        const string SharedMemoryFolder = "/dev/shm";

        public Engine engine;
        public TCPCommunicationLayer communicationLayer;
        public string initialUrl = "https://voltstro.dev";
        public Color32 backgroundColor = new Color32(255, 255, 255, 255);
        public int windowlessFrameRate = 30;
        public PopupAction popupAction;
        public int engineStartupTimeout = 7000;
        public LogSeverity logSeverity = LogSeverity.Info;

        // set by the game through reflection, as the package keeps it private
        Resolution resolution = new Resolution(1920, 1080);

        bool initialized;
        string frameFile;
        MemoryMappedFile frameMap;

        public WebBrowserClient(bool headless)
        {
        }

        public FileInfo CachePath { get; set; }
        public FileInfo LogPath { get; set; }

        public event OnTitleChange OnTitleChange;

        public bool HasDisposed { get; private set; }
        public bool IsConnected { get; private set; }

        /// <summary>
        /// The frame rate, popup action, startup timeout and log settings are never read here,
        /// whereas the real client hands them to the engine process it starts.
        /// </summary>
        public void Init()
        {
            if (HasDisposed) throw new ObjectDisposedException(nameof(WebBrowserClient));
            if (initialized) throw new InvalidOperationException("The browser client is already initialized.");
            if (engine == null) throw new NullReferenceException("The engine is null! Set an engine configuration.");
            if (communicationLayer == null) throw new NullReferenceException("The communication layer is null!");
            if (resolution.Width == 0 || resolution.Height == 0) throw new ArgumentException("The resolution is empty.");
            initialized = true;

            var context = SynchronizationContext.Current;
            if (context != null) context.Post(_ => Connect(), null);
            else Connect();
        }

        /// <summary>
        /// Only the checks remain: the script goes nowhere, whereas the real client forwards it to
        /// its engine.
        /// </summary>
        public void ExecuteJs(string js)
        {
            if (HasDisposed) throw new ObjectDisposedException(nameof(WebBrowserClient));
            if (!IsConnected) throw new InvalidOperationException("The browser engine is not connected.");
        }

        public void Dispose()
        {
            if (HasDisposed) return;
            HasDisposed = true;
            IsConnected = false;
            frameMap?.Dispose();
            frameMap = null;
            if (frameFile != null)
            {
                try { File.Delete(frameFile); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                frameFile = null;
            }
        }

        void Connect()
        {
            if (HasDisposed) return;
            IsConnected = true;

            string url = initialUrl ?? "";
            int quote = url.IndexOf('"');
            if (quote >= 0) url = url.Substring(0, quote);
            var frameName = Regex.Match(initialUrl ?? "", @"--syrano-frame=([^\s""]+)");
            if (frameName.Success) PaintBlankPage(frameName.Groups[1].Value);

            OnTitleChange?.Invoke(url);
        }

        void PaintBlankPage(string name)
        {
            if (!Directory.Exists(SharedMemoryFolder) || name.IndexOfAny(new[] { '/', '\\' }) >= 0) return;
            int width = (int)resolution.Width, height = (int)resolution.Height;
            long size = FrameHeader + (long)width * height * 4;
            frameFile = Path.Combine(SharedMemoryFolder, name);
            frameMap = MemoryMappedFile.CreateFromFile(frameFile, FileMode.Create, null, size, MemoryMappedFileAccess.ReadWrite);
            using var view = frameMap.CreateViewAccessor(0, size);
            view.Write(16, 1L); // writing
            view.Write(0, FrameMagic);
            view.Write(4, width);
            view.Write(8, height);
            var row = new byte[width * 4];
            for (int x = 0; x < width; x++)
            {
                row[x * 4] = backgroundColor.b;
                row[x * 4 + 1] = backgroundColor.g;
                row[x * 4 + 2] = backgroundColor.r;
                row[x * 4 + 3] = backgroundColor.a;
            }
            for (int y = 0; y < height; y++) view.WriteArray(FrameHeader + (long)y * row.Length, row, 0, row.Length);
            view.Write(16, 2L); // one frame painted
            view.Flush();
        }
    }
}
