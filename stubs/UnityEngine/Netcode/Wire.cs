// Not a Unity API: the stand-in transport's connection between a client and its server, one TCP stream.
// A message is a frame: its length and its bytes. A reader thread queues the
// frames that arrive, and a null when the stream ends; the NetworkManager takes them on the main thread at
// the start of a frame and sends what it wrote at the end of the frame. Values cross as their raw bytes:
// every value the game sends is an unmanaged struct (INetworkSerializeByMemcpy, fixed strings, vectors).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine.StandIn
{
    internal enum Msg : byte { Hello, Approved, Refused, Spawn, Despawn, Variable, Rpc }

    internal sealed class Wire
    {
        readonly TcpClient tcp;
        readonly MemoryStream outgoing = new MemoryStream();
        internal readonly ConcurrentQueue<byte[]> Incoming = new ConcurrentQueue<byte[]>();

        /// <summary>On a server: the client's id once approved (0 until then).</summary>
        internal ulong ClientId;

        internal Wire(TcpClient tcp)
        {
            this.tcp = tcp;
            tcp.NoDelay = true;
            new Thread(Read) { IsBackground = true }.Start();
        }

        void Read()
        {
            try
            {
                var reader = new BinaryReader(tcp.GetStream());
                while (true) Incoming.Enqueue(reader.ReadBytes(reader.ReadInt32()));
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { }
            Incoming.Enqueue(null);
        }

        internal void Send(byte[] frame)
        {
            outgoing.Write(BitConverter.GetBytes(frame.Length));
            outgoing.Write(frame);
        }

        internal void Flush()
        {
            if (outgoing.Length == 0) return;
            try { tcp.GetStream().Write(outgoing.GetBuffer(), 0, (int)outgoing.Length); }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { }
            outgoing.SetLength(0);
        }

        internal void Close()
        {
            Flush();
            tcp.Close();
        }

        internal static byte[] Frame(Msg type, Action<BinaryWriter> write)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write((byte)type);
            write(writer);
            return stream.ToArray();
        }

        internal static void Write<T>(BinaryWriter writer, T value)
        {
            var bytes = new byte[Unsafe.SizeOf<T>()];
            Unsafe.WriteUnaligned(ref bytes[0], value);
            writer.Write(bytes);
        }

        internal static T Read<T>(BinaryReader reader) => Unsafe.ReadUnaligned<T>(ref reader.ReadBytes(Unsafe.SizeOf<T>())[0]);

        // An RPC's arguments, by their parameter types.
        static readonly System.Reflection.MethodInfo writeOne = typeof(Wire).GetMethod(nameof(Write), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        static readonly System.Reflection.MethodInfo readOne = typeof(Wire).GetMethod(nameof(Read), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);

        internal static void WriteBoxed(BinaryWriter writer, Type type, object value) => writeOne.MakeGenericMethod(type).Invoke(null, new[] { writer, value });

        internal static object ReadBoxed(BinaryReader reader, Type type) => readOne.MakeGenericMethod(type).Invoke(null, new object[] { reader });
    }
}
