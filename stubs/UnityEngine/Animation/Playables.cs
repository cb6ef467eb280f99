// Stand-in for UnityEngine.Playables (PlayableGraph, AnimationPlayableUtilities) and
// UnityEngine.Animations.AnimationClipPlayable: a graph that plays one clip on an Animator outside its
// controller. While such a graph lives, the Animator's state machine holds still (its parameters can still be
// set); the clip's time advances by Time.deltaTime, looping or holding its end, and its animation events are
// sent to the Animator's GameObject. Destroying the graph hands the Animator back to its controller.
using System;
using System.Collections.Generic;
using UnityEngine.Animations;
using UnityEngine.StandIn;

namespace UnityEngine.Playables
{
    public struct PlayableGraph
    {
        readonly int id;

        internal PlayableGraph(int id) { this.id = id; }

        /// <summary>False for a graph never made (the default value) or destroyed.</summary>
        public bool IsValid() => id != 0 && GraphRegistry.IsLive(id);

        public void Destroy()
        {
            if (!IsValid()) throw new InvalidOperationException("The PlayableGraph is invalid. It has either been destroyed or was never created.");
            GraphRegistry.Remove(id);
        }
    }

    public static class AnimationPlayableUtilities
    {
        /// <summary>Makes a graph playing <paramref name="clip"/> on <paramref name="animator"/>, and plays it.</summary>
        public static AnimationClipPlayable PlayClip(Animator animator, AnimationClip clip, out PlayableGraph graph)
        {
            if (ReferenceEquals(animator, null)) throw new ArgumentNullException(nameof(animator));
            graph = new PlayableGraph(GraphRegistry.Add(animator, clip));
            return new AnimationClipPlayable(clip);
        }
    }
}

namespace UnityEngine.Animations
{
    /// <summary>The clip node of a graph made by AnimationPlayableUtilities.PlayClip.</summary>
    public struct AnimationClipPlayable
    {
        readonly AnimationClip clip;

        internal AnimationClipPlayable(AnimationClip clip) { this.clip = clip; }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>The live graphs and the clip each plays on its Animator.</summary>
    internal static class GraphRegistry
    {
        sealed class Graph
        {
            internal int id;
            internal Animator animator;
            internal AnimationClip clip;
            internal float seconds;
            internal bool started;
        }

        static readonly List<Graph> live = new List<Graph>();
        static int nextId;

        internal static int Add(Animator animator, AnimationClip clip)
        {
            var g = new Graph { id = ++nextId, animator = animator, clip = clip };
            live.Add(g);
            return g.id;
        }

        internal static bool IsLive(int id) => live.Exists(g => g.id == id);

        internal static void Remove(int id) => live.RemoveAll(g => g.id == id);

        /// <summary>Whether a graph plays on the Animator (the last one made wins).</summary>
        internal static bool Drives(Animator animator)
        {
            foreach (var g in live) if (ReferenceEquals(g.animator, animator)) return true;
            return false;
        }

        internal static void Tick(float deltaTime)
        {
            foreach (var g in live.ToArray())
            {
                var a = g.animator;
                if (a == null || !a.enabled || !a.gameObject.activeInHierarchy || a.gameObject.isAsset) continue;
                if (LastOn(a) != g) continue;
                float length = AnimatorStateMachine.ClipLength(g.clip);
                float from = g.seconds / length;
                g.seconds += deltaTime;
                float to = g.seconds / length;
                bool first = !g.started;
                g.started = true;
                if (g.clip == null) continue;
                foreach (var (_, evt) in AnimatorStateMachine.Crossed(g.clip, from, to, first))
                {
                    if (!IsLive(g.id) || a == null) break;
                    AnimatorStateMachine.SendEvent(a, g.clip, evt);
                }
            }
        }

        static Graph LastOn(Animator a)
        {
            Graph last = null;
            foreach (var g in live) if (ReferenceEquals(g.animator, a)) last = g;
            return last;
        }
    }
}
