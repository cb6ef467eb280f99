// Stand-in for Netcode's NetworkVariable<T>, its base, read/write permissions and the
// INetworkSerializeByMemcpy marker. A variable keeps its value and raises OnValueChanged(previous, next) when
// a write changes it ("changed" is decided by T's Equals: IEquatable<T>.Equals where T has it, so a type's
// tolerant equality counts). Once its NetworkBehaviour is spawned, a write is refused, with an error in the
// log, unless the writer may: Server-written variables on the server, Owner-written ones on the owner's
// client. A write that goes is sent, as T's raw bytes, to the server and on to the object's other observers
// (Wire.cs), where the value changes the same way. Before spawn any write goes, as an initial value. Every
// client may read every variable here: the read permission is taken and not kept.
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.StandIn;

namespace Unity.Netcode
{
    /// <summary>Marks an unmanaged struct that is sent as its raw bytes.</summary>
    public interface INetworkSerializeByMemcpy { }

    public enum NetworkVariableReadPermission { Everyone, Owner }

    public enum NetworkVariableWritePermission { Server, Owner }

    public abstract class NetworkVariableBase
    {
        public const NetworkVariableReadPermission DefaultReadPerm = NetworkVariableReadPermission.Everyone;
        public const NetworkVariableWritePermission DefaultWritePerm = NetworkVariableWritePermission.Server;

        internal NetworkBehaviour Behaviour { get; private set; }

        /// <summary>The field's name on its NetworkBehaviour (set at spawn).</summary>
        public string Name { get; private set; }

        public NetworkVariableWritePermission WritePerm { get; }

        protected NetworkVariableBase(NetworkVariableWritePermission writePerm) => WritePerm = writePerm;

        internal void Initialize(NetworkBehaviour behaviour, string name)
        {
            Behaviour = behaviour;
            Name = name;
        }

        /// <summary>Whether the code running now may write this variable; logs the refusal if not.</summary>
        protected bool CheckWrite()
        {
            var b = Behaviour;
            if (ReferenceEquals(b, null) || !b.IsSpawned) return true;
            var manager = b.NetworkManager;
            if (manager == null || !manager.IsListening) return true;
            bool allowed = WritePerm == NetworkVariableWritePermission.Server ? manager.IsServer : b.IsOwner;
            if (allowed) return true;
            Debug.LogError($"[Netcode] Client-{manager.LocalClientId} may not write {b.GetType().Name}.{Name}: " +
                           $"its write permission is {WritePerm}.");
            return false;
        }

        /// <summary>After a write went through: sends the value on once the behaviour is spawned.</summary>
        protected void Send()
        {
            var b = Behaviour;
            if (!ReferenceEquals(b, null) && b.IsSpawned && b.NetworkManager != null && b.NetworkManager.IsListening)
                b.NetworkManager.VariableChanged(b, this);
        }

        internal abstract void WriteValue(BinaryWriter writer);

        /// <summary>Takes the value that arrived; <paramref name="notify"/> raises OnValueChanged if it changed.</summary>
        internal abstract void ReadValue(BinaryReader reader, bool notify);
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        /// <summary>Raised after a write that changed the value.</summary>
        public OnValueChangedDelegate OnValueChanged;

        T internalValue;

        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = DefaultReadPerm,
            NetworkVariableWritePermission writePerm = DefaultWritePerm)
            : base(writePerm)
        {
            internalValue = value;
        }

        public virtual T Value
        {
            get => internalValue;
            set
            {
                if (!CheckWrite()) return;
                if (EqualityComparer<T>.Default.Equals(internalValue, value)) return;
                T previous = internalValue;
                internalValue = value;
                OnValueChanged?.Invoke(previous, internalValue);
                Send();
            }
        }

        internal override void WriteValue(BinaryWriter writer) => Wire.Write(writer, internalValue);

        internal override void ReadValue(BinaryReader reader, bool notify)
        {
            T previous = internalValue;
            internalValue = Wire.Read<T>(reader);
            if (notify && !EqualityComparer<T>.Default.Equals(previous, internalValue)) OnValueChanged?.Invoke(previous, internalValue);
        }
    }
}
