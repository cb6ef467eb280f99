// Stand-in for the render pipeline's volume framework (UnityEngine.Rendering: Volume, VolumeProfile,
// VolumeComponent, VolumeParameter) and the URP post-processing overrides the game sets (DepthOfField):
// profiles, overrides and their values are kept as set, with Unity's clamping; nothing is post-processed.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>A post-processing profile applied where the volume is (everywhere when global), blended by weight.</summary>
    public class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; } = true;

        public float priority { get; set; }

        public float weight { get; set; } = 1f;

        public VolumeProfile sharedProfile { get; set; }

        /// <summary>This volume's own profile, kept as assigned.</summary>
        public VolumeProfile profile { get; set; }
    }

    /// <summary>An asset holding volume overrides, one of each type.</summary>
    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>Adds an override of type <typeparamref name="T"/>; with <paramref name="overrides"/>, every one of its parameters is switched on.</summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
            var component = ScriptableObject.CreateInstance<T>();
            component.SetAllOverridesTo(overrides);
            components.Add(component);
            return component;
        }

        public bool Has<T>() where T : VolumeComponent => components.Exists(c => c is T);
    }

    /// <summary>One override in a profile: a set of parameters, each applied only when switched on.</summary>
    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        /// <summary>The component's parameters: its VolumeParameter fields, in declaration order.</summary>
        public IReadOnlyList<VolumeParameter> parameters
        {
            get
            {
                var list = new List<VolumeParameter>();
                foreach (var f in GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                    if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType) && f.GetValue(this) is VolumeParameter p) list.Add(p);
                return list;
            }
        }

        public void SetAllOverridesTo(bool state)
        {
            foreach (var p in parameters) p.overrideState = state;
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter(T value = default, bool overrideState = false)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value { get => m_Value; set => m_Value = value; }

        /// <summary>Switches the parameter on with this value.</summary>
        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        public override string ToString() => $"{value} ({(overrideState ? "override" : "default")})";
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    /// <summary>A float kept at or above a minimum.</summary>
    public class MinFloatParameter : FloatParameter
    {
        public float min;

        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }

        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }

    /// <summary>A float kept within [min, max].</summary>
    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum DepthOfFieldMode { Off, Gaussian, Bokeh }

    public sealed class DepthOfFieldModeParameter : VolumeParameter<DepthOfFieldMode>
    {
        public DepthOfFieldModeParameter(DepthOfFieldMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    /// <summary>URP's depth-of-field override, with its defaults and ranges.</summary>
    public sealed class DepthOfField : VolumeComponent
    {
        public DepthOfFieldModeParameter mode = new DepthOfFieldModeParameter(DepthOfFieldMode.Off);
        public MinFloatParameter gaussianStart = new MinFloatParameter(10f, 0f);
        public MinFloatParameter gaussianEnd = new MinFloatParameter(30f, 0f);
        public ClampedFloatParameter gaussianMaxRadius = new ClampedFloatParameter(1f, 0.5f, 1.5f);
        public BoolParameter highQualitySampling = new BoolParameter(false);
    }
}
