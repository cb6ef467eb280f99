// Stand-in for Netcode's universal RPCs: RpcAttribute and SendTo, and the routing that Unity's IL
// post-processor would weave into each [Rpc] method. Game code calls its [Rpc] methods as plain methods; here
// Lib.Harmony puts a prefix on each of them (when the first instance of the NetworkBehaviour type is
// created) that sends the call where it goes (NetworkManager.RouteRpc: a client sends through the server,
// the arguments as their raw bytes) and runs the body only where it is sent to:
//   Server   - on the server;
//   Owner    - on the owner's client (on the server for a server-owned object);
//   NotOwner - everywhere the object is seen but the owner's client: the server (a dedicated server's body
//              returns early, as the game's does) and the other clients.
// Calling an RPC while the NetworkManager is not listening, or on an object that is not spawned, logs an
// error and runs nothing. An exception in an RPC body is logged, not thrown at the caller (it ran "remotely").
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;

namespace Unity.Netcode
{
    public enum SendTo { Owner, NotOwner, Server }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcAttribute(SendTo target) => Target = target;

        /// <summary>Who the RPC is sent to.</summary>
        public SendTo Target { get; }
    }
}

namespace UnityEngine.StandIn
{
    internal static class RpcRouting
    {
        static readonly object gate = new object();
        static readonly HashSet<Type> preparedTypes = new HashSet<Type>();
        static readonly Dictionary<MethodBase, SendTo> targets = new Dictionary<MethodBase, SendTo>();
        static Harmony harmony;
        static bool unavailable;

        /// <summary>Routes the [Rpc] methods declared on <paramref name="type"/> and its bases (once per method).</summary>
        internal static void Prepare(Type type)
        {
            lock (gate)
            {
                if (!preparedTypes.Add(type)) return;
                for (Type t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
                {
                    if (t != type && !preparedTypes.Add(t)) break;   // a prepared base had its own and its bases' methods routed
                    foreach (var method in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var rpc = method.GetCustomAttribute<RpcAttribute>();
                        if (rpc == null || targets.ContainsKey(method)) continue;
                        if (method.IsAbstract || method.ContainsGenericParameters)
                        {
                            Debug.LogError($"[Netcode] {t.Name}.{method.Name}: an [Rpc] method must have a body and no type parameters.");
                            continue;
                        }
                        targets[method] = rpc.Target;
                        Patch(method);
                    }
                }
            }
        }

        static void Patch(MethodInfo method)
        {
            if (unavailable) return;
            try
            {
                harmony ??= new Harmony("UnityEngine.StandIn.Netcode.Rpc");
                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(RpcRouting).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic)),
                    finalizer: new HarmonyMethod(typeof(RpcRouting).GetMethod(nameof(Finalizer), BindingFlags.Static | BindingFlags.NonPublic)));
            }
            catch (Exception e)
            {
                unavailable = true;
                Debug.LogError($"[Netcode] Harmony cannot patch methods on this runtime ({e.GetType().Name}: {e.Message}); " +
                               "[Rpc] methods will run where they are called.");
            }
        }

        /// <summary>The client an RPC that arrived came from, while its method is called (null: called here).</summary>
        [ThreadStatic] static ulong? from;

        /// <summary>Calls an RPC that arrived from <paramref name="sender"/>; the prefix decides where it runs on.</summary>
        internal static void Deliver(NetworkBehaviour behaviour, MethodBase method, object[] args, ulong sender)
        {
            from = sender;
            try { method.Invoke(behaviour, args); }
            finally { from = null; }
        }

        /// <summary>Harmony prefix: false skips the body.</summary>
        static bool Prefix(object __instance, MethodBase __originalMethod, object[] __args)
        {
            ulong? sender = from;
            from = null;
            if (!(__instance is NetworkBehaviour behaviour)) return true;
            SendTo target;
            lock (gate) if (!targets.TryGetValue(__originalMethod, out target)) return true;

            var manager = behaviour.NetworkManager;
            if (manager == null || !manager.IsListening)
            {
                Debug.LogError($"[Netcode] Rpc methods can only be invoked after starting the NetworkManager! ({behaviour.GetType().Name}.{__originalMethod.Name})");
                return false;
            }
            if (!behaviour.IsSpawned)
            {
                Debug.LogError($"[Netcode] {behaviour.GetType().Name}.{__originalMethod.Name} was called on an object that is not spawned.");
                return false;
            }
            return manager.RouteRpc(behaviour, __originalMethod, target, __args, sender);
        }

        /// <summary>Harmony finalizer: an exception in the body is logged, not rethrown.</summary>
        static Exception Finalizer(Exception __exception)
        {
            if (__exception != null) Debug.LogException(__exception);
            return null;
        }
    }
}
