// Stand-in for Netcode's universal RPCs: RpcAttribute and SendTo, and the routing that Unity's IL
// post-processor would weave into each [Rpc] method. Game code calls its [Rpc] methods as plain methods; here
// Lib.Harmony puts a prefix on each of them (when the first instance of the NetworkBehaviour type is
// created) that decides where the body runs. There are two peers, both in this process: the loopback server
// and the local client. The body runs at most once, as the side it is sent to:
//   Server                  - as the server (IsServer reads true inside);
//   Owner                   - as the local client if it owns the object, as the server if the server does;
//   NotOwner                - as the local client if someone else (the server) owns the object; otherwise on
//                             no one: the other peer is the loopback server, a dedicated server with nothing
//                             to show;
//   NotServer, ClientsAndHost - as the local client;
//   NotMe                   - as the local client when the server sends it; on no one when the client does;
//   Me, Everyone            - here, as the side that called.
// Calling an RPC while the NetworkManager is not listening, or on an object that is not spawned, logs an
// error and runs nothing. An exception in an RPC body is logged, not thrown at the caller (it ran "remotely").
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;

namespace Unity.Netcode
{
    public enum SendTo { Owner, NotOwner, Server, NotServer, Me, NotMe, Everyone, ClientsAndHost }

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

        /// <summary>Harmony prefix: false skips the body. <paramref name="__state"/> keeps the caller's side
        /// (-1: unchanged) for the finalizer to restore.</summary>
        static bool Prefix(object __instance, MethodBase __originalMethod, out int __state)
        {
            __state = -1;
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
            if (!RunsHere(target, behaviour, manager, out bool asServer)) return false;

            __state = NetRole.IsServer ? 1 : 0;
            NetRole.Enter(asServer);
            return true;
        }

        /// <summary>Harmony finalizer: restores the caller's side; an exception in the body is logged, not rethrown.</summary>
        static Exception Finalizer(Exception __exception, int __state)
        {
            if (__state >= 0) NetRole.Restore(__state == 1);
            if (__exception != null) Debug.LogException(__exception);
            return null;
        }

        /// <summary>Whether an RPC sent to <paramref name="target"/> runs in this process, and as which side.</summary>
        internal static bool RunsHere(SendTo target, NetworkBehaviour behaviour, NetworkManager manager, out bool asServer)
        {
            ulong owner = behaviour.OwnerClientId;
            bool ownedByClient = owner == manager.LocalClientId;
            bool callerIsServer = NetRole.IsServer;
            asServer = false;
            switch (target)
            {
                case SendTo.Server:
                    asServer = true;
                    return true;
                case SendTo.Owner:
                    if (ownedByClient) return true;
                    asServer = owner == NetworkManager.ServerClientId;
                    return asServer;
                case SendTo.NotOwner:
                    return !ownedByClient;
                case SendTo.NotServer:
                case SendTo.ClientsAndHost:
                    return true;
                case SendTo.NotMe:
                    return callerIsServer;
                case SendTo.Me:
                case SendTo.Everyone:
                    asServer = callerIsServer;
                    return true;
                default:
                    return false;
            }
        }
    }
}
