// Stand-in for UnityEngine.Object: the engine's object model, with its "fake null" (a destroyed object
// compares equal to null), Destroy, DontDestroyOnLoad, Instantiate and the Find* queries.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsInactive { Exclude, Include }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int nextId;
        int instanceId = ++nextId;
        string objectName = "";

        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value ?? ""; }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => instanceId;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        /// <summary>Destroyed at the end of the frame (or after <paramref name="t"/> seconds of game time).</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            Engine.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            Engine.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.SetScene(SceneManagement.Scene.DontDestroyOnLoadScene);
        }

        internal virtual void OnDestroyed() { }

        internal void NewIdentity() { instanceId = ++nextId; destroyed = false; }

        /// <summary>After Instantiate's copy of an engine asset or component: copy what must not be shared.</summary>
        internal virtual void AfterClone() { }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Instantiate(original, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Engine.Instantiate(original, null, position, rotation);
        }

        public static T[] FindObjectsByType<T>() where T : Object
            => Engine.FindAll<T>(false).ToArray();

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode = FindObjectsSortMode.None) where T : Object
            => Engine.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive = FindObjectsInactive.Exclude) where T : Object
        {
            List<T> all = Engine.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include);
            return all.Count > 0 ? all[0] : null;
        }

        /// <summary>
        /// Here this returns the same object as FindAnyObjectByType, the first in Engine.FindAll's
        /// order, whereas Unity sorts the matches by instance ID and returns the first of that
        /// order.
        /// </summary>
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive = FindObjectsInactive.Exclude) where T : Object
            => FindAnyObjectByType<T>(findObjectsInactive);
    }
}
