// Stand-in for UnityEngine.ComputeShader, ComputeBuffer and UnityEngine.Rendering.AsyncGPUReadback: no GPU
// code runs. A compute shader loads from a .compute file in Resources and knows its kernels (the `#pragma
// kernel` lines) and their thread-group sizes (`[numthreads(x,y,z)]`); a missing file loads as a blank
// placeholder with no kernels. Parameters and buffers set on it are not kept (no kernel runs). A compute buffer keeps the bytes
// written to it. A readback completes on a later frame (or at WaitAllRequests) and calls its callback: a
// buffer's readback holds the bytes the buffer holds (nothing on the GPU changed them); a texture's is zeroed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Unity.Collections;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class ComputeShader : Object
    {
        readonly List<(string name, uint x, uint y, uint z)> kernels = new List<(string, uint, uint, uint)>();

        ComputeShader() { }

        /// <summary>Resources.Load&lt;ComputeShader&gt;: the kernels of the .compute file, or none for a missing file.</summary>
        internal static ComputeShader LoadFromFile(string file, string resourcesPath)
        {
            var shader = new ComputeShader { name = Path.GetFileName(resourcesPath) };
            if (file == null) return shader;
            string source = File.ReadAllText(file);
            foreach (Match m in Regex.Matches(source, @"^\s*#pragma\s+kernel\s+(\w+)", RegexOptions.Multiline))
            {
                string kernel = m.Groups[1].Value;
                var threads = Regex.Match(source, @"\[\s*numthreads\s*\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*\)\s*\]\s*void\s+" + kernel + @"\s*\(");
                shader.kernels.Add(threads.Success
                    ? (kernel, uint.Parse(threads.Groups[1].Value), uint.Parse(threads.Groups[2].Value), uint.Parse(threads.Groups[3].Value))
                    : (kernel, 1u, 1u, 1u));
            }
            return shader;
        }

        public bool HasKernel(string name) => kernels.Exists(k => k.name == name);

        public int FindKernel(string name)
        {
            int index = kernels.FindIndex(k => k.name == name);
            if (index < 0) throw new ArgumentException($"Kernel '{name}' not found.", nameof(name));
            return index;
        }

        public void GetKernelThreadGroupSizes(int kernelIndex, out uint x, out uint y, out uint z)
        {
            if (kernelIndex < 0 || kernelIndex >= kernels.Count) throw new ArgumentException("Kernel index is out of range.", nameof(kernelIndex));
            (_, x, y, z) = kernels[kernelIndex];
        }

        public void SetInt(string name, int val) { }

        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) { }
    }

    public sealed class ComputeBuffer : IDisposable
    {
        byte[] data;

        public ComputeBuffer(int count, int stride)
        {
            if (count <= 0) throw new ArgumentException("Attempting to create a zero length compute buffer", nameof(count));
            if (stride <= 0 || stride % 4 != 0) throw new ArgumentException("Stride must be a multiple of 4", nameof(stride));
            this.count = count;
            this.stride = stride;
            data = new byte[count * stride];
        }

        public int count { get; }

        public int stride { get; }

        public void SetData(Array data) => SetData(data, 0, 0, data?.Length ?? 0);

        /// <summary>Copies <paramref name="count"/> elements of <paramref name="data"/> from <paramref name="managedBufferStartIndex"/>
        /// into the buffer from element <paramref name="computeBufferStartIndex"/>.</summary>
        public void SetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            byte[] target = Live();
            int elementSize = Marshal.SizeOf(data.GetType().GetElementType());
            int bytes = count * elementSize, from = managedBufferStartIndex * elementSize, to = computeBufferStartIndex * stride;
            if (managedBufferStartIndex < 0 || managedBufferStartIndex + count > data.Length || to < 0 || to + bytes > target.Length)
                throw new ArgumentException("Bad indices/count arguments (managedBufferStartIndex/computeBufferStartIndex/count)");
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { Marshal.Copy(handle.AddrOfPinnedObject() + from, target, to, bytes); }
            finally { handle.Free(); }
        }

        public void Release() => data = null;

        public void Dispose() => Release();

        /// <summary>What a GPU read of the buffer now returns: its bytes.</summary>
        internal byte[] Snapshot() => (byte[])Live().Clone();

        byte[] Live() => data ?? throw new ObjectDisposedException("ComputeBuffer", "The compute buffer has been released.");
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>A readback in flight or done: its state, and its data while its callback runs.</summary>
    public struct AsyncGPUReadbackRequest
    {
        internal AsyncGPUReadback.Job job;

        internal AsyncGPUReadbackRequest(AsyncGPUReadback.Job job) { this.job = job; }

        public bool hasError => job == null;

        /// <summary>The data read back, as <typeparamref name="T"/>s; only while the request is done and not in error.</summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (job == null || !job.done || job.bytes == null)
                throw new InvalidOperationException("Cannot access the data as it is not available");
            return new NativeArray<T>(MemoryMarshal.Cast<byte, T>(job.bytes).ToArray(), Allocator.Temp);
        }
    }

    public static class AsyncGPUReadback
    {
        internal sealed class Job
        {
            internal int frame;
            internal bool done;
            internal byte[] bytes;
            internal Action<AsyncGPUReadbackRequest> callback;
            internal Action<byte[]> deliver;
        }

        static readonly List<Job> pending = new List<Job>();

        /// <summary>Reads the buffer back: its bytes, on a later frame.</summary>
        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback = null)
        {
            if (src == null) throw new ArgumentNullException(nameof(src));
            return Start(new Job { bytes = src.Snapshot(), callback = callback });
        }

        /// <summary>Reads a mip level of the texture back: zeroed pixels (nothing is drawn), on a later frame.</summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
        {
            if (src == null) throw new ArgumentNullException(nameof(src));
            int w = Math.Max(1, src.width >> mipIndex), h = Math.Max(1, src.height >> mipIndex);
            return Start(new Job { bytes = new byte[w * h * 4], callback = callback });   // every format the game reads is 4 bytes a pixel
        }

        /// <summary>Reads the buffer back into <paramref name="output"/> (which must stay alive until the callback), on a later frame.</summary>
        public static AsyncGPUReadbackRequest RequestIntoNativeArray<T>(ref NativeArray<T> output, ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback = null)
            where T : struct
        {
            if (src == null) throw new ArgumentNullException(nameof(src));
            if (!output.IsCreated) throw new ArgumentException("The NativeArray is not created", nameof(output));
            NativeArray<T> target = output;   // a copy that shares the caller's storage
            return Start(new Job
            {
                bytes = src.Snapshot(),
                callback = callback,
                deliver = bytes =>
                {
                    if (!target.IsCreated) return;
                    ReadOnlySpan<T> values = MemoryMarshal.Cast<byte, T>(bytes);
                    for (int i = 0; i < values.Length && i < target.Length; i++) target[i] = values[i];
                },
            });
        }

        /// <summary>Completes every readback in flight now, calling their callbacks.</summary>
        public static void WaitAllRequests()
        {
            foreach (var job in pending.ToArray()) Complete(job);
        }

        static AsyncGPUReadbackRequest Start(Job job)
        {
            RenderLoop.Hook();
            job.frame = Time.frameCount;
            pending.Add(job);
            return new AsyncGPUReadbackRequest(job);
        }

        internal static void Complete(Job job)
        {
            if (job == null || job.done) return;
            pending.Remove(job);
            job.done = true;
            job.deliver?.Invoke(job.bytes);
            if (job.callback == null) return;
            Engine.Run(() => job.callback(new AsyncGPUReadbackRequest(job)));
        }

        /// <summary>At the end of each frame: completes the readbacks asked for in earlier frames.</summary>
        internal static void CompleteDue()
        {
            foreach (var job in pending.ToArray()) if (job.frame < Time.frameCount) Complete(job);
        }

        internal static void Reset() => pending.Clear();
    }
}
