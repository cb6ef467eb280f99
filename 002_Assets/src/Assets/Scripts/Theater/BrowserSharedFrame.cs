/*
 * Maps a named Windows file mapping read-only and copies the BGRA pixel block that follows its
 * 64-byte header into a Unity texture. TryUpdate opens the mapping lazily, so it can be polled
 * before the producer has created it. It reads the magic, width and height at offsets 0, 4 and 8,
 * and the sequence at offset 16. Dispose releases the view first, then the mapping handle, then
 * the texture.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Eltedor.Theater
{
    // Reader for the Theater browser's shared-memory frame buffer. Readers re-check the
    // sequence after reading and skip the frame on a change, so a frame is never torn.
    public sealed class BrowserSharedFrame : System.IDisposable
    {
        const int HeaderSize = 64;
        const int Magic = 0x46425755; // "UWBF"
        const uint FileMapRead = 0x0004;

        readonly string name;
        IntPtr mapping;
        IntPtr view;
        /// <summary>
        /// Starts at -1 so that any first even sequence, including 0, counts as new.
        /// </summary>
        long lastSequence = -1;

        public BrowserSharedFrame(string name)
        {
            this.name = name;
        }

        public string Name => name;
        public bool IsOpen => view != IntPtr.Zero;
        public Texture2D Texture { get; private set; }
        /// <summary>
        /// This is half the sequence stored at offset 16, so a sequence of 10 reads as 5.
        /// </summary>
        public long Painted => IsOpen ? Marshal.ReadInt64(view, 16) / 2 : 0;
        public long Frames { get; private set; }

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr OpenFileMapping(uint access, bool inherit, string name);

        [DllImport("kernel32", SetLastError = true)]
        static extern IntPtr MapViewOfFile(IntPtr mapping, uint access, uint offsetHigh, uint offsetLow, UIntPtr bytes);

        [DllImport("kernel32", SetLastError = true)]
        static extern bool UnmapViewOfFile(IntPtr view);

        [DllImport("kernel32", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);

        // Returns true once per new committed frame.
        public bool TryUpdate()
        {
            if (!IsOpen && !TryOpen()) return false;

            var sequence = Marshal.ReadInt64(view, 16);
            // An odd sequence is skipped as a frame still being written, and an unchanged one as
            // already shown.
            if ((sequence & 1) != 0 || sequence == lastSequence) return false;
            if (Marshal.ReadInt32(view, 0) != Magic) return false;

            int width = Marshal.ReadInt32(view, 4);
            int height = Marshal.ReadInt32(view, 8);
            // The cap keeps the copy to at most 4096 * 4096 * 4 = 67,108,864 bytes.
            if (width <= 0 || height <= 0 || width > 4096 || height > 4096) return false;

            // The texture is rebuilt only when the size changes; otherwise its memory is refilled
            // in place.
            if (Texture == null || Texture.width != width || Texture.height != height)
            {
                if (Texture != null) UnityEngine.Object.Destroy(Texture);
                Texture = new Texture2D(width, height, TextureFormat.BGRA32, false, false)
                {
                    name = "TheaterBrowserFrame",
                    wrapMode = TextureWrapMode.Clamp,
                };
            }

            Texture.LoadRawTextureData(IntPtr.Add(view, HeaderSize), width * height * 4);

            // the producer may have committed mid-read: keep the previous frame and retry
            if (Marshal.ReadInt64(view, 16) != sequence) return false;

            // The GPU upload happens only after the re-check, so a discarded read never reaches
            // the screen. The CPU-side copy it left behind is overwritten by the next attempt.
            Texture.Apply(updateMipmaps: false);
            lastSequence = sequence;
            Frames++;
            return true;
        }

        bool TryOpen()
        {
            mapping = OpenFileMapping(FileMapRead, false, name);
            if (mapping == IntPtr.Zero) return false;
            // A byte count of zero maps the whole mapping, header and pixels together.
            view = MapViewOfFile(mapping, FileMapRead, 0, 0, UIntPtr.Zero);
            if (view == IntPtr.Zero)
            {
                // The handle is closed and zeroed so that the next TryUpdate starts a fresh open.
                CloseHandle(mapping);
                mapping = IntPtr.Zero;
                return false;
            }
            return true;
        }

        public void Dispose()
        {
            if (view != IntPtr.Zero)
            {
                UnmapViewOfFile(view);
                // The fields are zeroed so that a second Dispose does nothing and IsOpen reads
                // false.
                view = IntPtr.Zero;
            }
            if (mapping != IntPtr.Zero)
            {
                CloseHandle(mapping);
                mapping = IntPtr.Zero;
            }
            if (Texture != null)
            {
                UnityEngine.Object.Destroy(Texture);
                Texture = null;
            }
        }
    }
}
