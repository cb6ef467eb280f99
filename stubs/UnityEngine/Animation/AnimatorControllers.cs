// Stand-in for UnityEngine.RuntimeAnimatorController and AnimatorOverrideController. A controller is data:
// parameters, layers of states (each playing one clip) and the transitions between them, read from
// Resources/<path>.json (format in AnimationAssets.cs). An override controller plays its base controller
// with some clips replaced, by the name of the clip they replace.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        readonly ControllerDef definition;

        /// <summary>An empty controller: no parameters, no layers.</summary>
        protected RuntimeAnimatorController() : this(ControllerDef.Build(new AnimatorControllerData(), "")) { }

        internal RuntimeAnimatorController(ControllerDef definition) { this.definition = definition; }

        internal virtual ControllerDef Definition => definition;

        /// <summary>The clip a state plays with this controller.</summary>
        internal virtual AnimationClip ClipFor(StateDef state) => state.clip;
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        RuntimeAnimatorController baseController;
        Dictionary<string, AnimationClip> overrides = new Dictionary<string, AnimationClip>();

        public AnimatorOverrideController(RuntimeAnimatorController controller) { baseController = controller; }

        /// <summary>Sets the clip that plays in place of the base controller's clip of that name; null removes
        /// the override.</summary>
        public AnimationClip this[string name]
        {
            set
            {
                if (name == null) return;
                if (value == null) overrides.Remove(name);
                else overrides[name] = value;
            }
        }

        internal override ControllerDef Definition => baseController != null ? baseController.Definition : base.Definition;

        internal override AnimationClip ClipFor(StateDef state)
        {
            if (state.clip != null && overrides.TryGetValue(state.clip.name, out var clip) && clip != null) return clip;
            return baseController != null ? baseController.ClipFor(state) : state.clip;
        }

        internal override void AfterClone() => overrides = new Dictionary<string, AnimationClip>(overrides);
    }
}
