// The stand-in engine's render step (not a Unity API): at the end of each frame, after LateUpdate, it does
// what the player's rendering does that scripts can see, and draws nothing. It completes GPU readbacks
// asked for in earlier frames, runs work deferred to the end of the frame, and renders every enabled camera
// in depth order as URP (the project's pipeline) does, by raising RenderPipelineManager's context and camera
// callbacks.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.StandIn
{
    internal static class RenderLoop
    {
        static bool hooked;
        static readonly List<Action> atFrameEnd = new List<Action>();

        /// <summary>Starts rendering with the frame loop; called by whatever needs the render step.</summary>
        internal static void Hook()
        {
            if (hooked) return;
            hooked = true;
            Engine.FrameEnded += Frame;
        }

        internal static void AtFrameEnd(Action action)
        {
            Hook();
            atFrameEnd.Add(action);
        }

        static void Frame()
        {
            AsyncGPUReadback.CompleteDue();
            var due = atFrameEnd.ToArray();
            atFrameEnd.Clear();
            foreach (var action in due) Engine.Run(action);

            if (!RenderPipelineManager.HasListeners) return;
            var cameras = Camera.Enabled();
            cameras.Sort((a, b) => a.depth.CompareTo(b.depth));
            RenderPipelineManager.BeginContext(cameras);
            foreach (var cam in cameras) if (cam) RenderPipelineManager.BeginCamera(cam);
        }

        /// <summary>Camera.Render: one camera, now.</summary>
        internal static void RenderCamera(Camera cam)
        {
            RenderPipelineManager.BeginContext(new List<Camera> { cam });
            RenderPipelineManager.BeginCamera(cam);
        }

        /// <summary>A fresh process's state, for Engine.Reset: no readbacks in flight, no deferred work, the cursor free.</summary>
        internal static void Reset()
        {
            atFrameEnd.Clear();
            AsyncGPUReadback.Reset();
            Cursor.Reset();
            RenderTexture.active = null;
        }
    }
}
