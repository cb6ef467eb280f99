// Stand-in for UI Toolkit's controls: TextElement and Label (text), Button (clicked, raised by the Player's
// click), the value fields (BaseField<T> raising ChangeEvent<T> when the value changes; TextField,
// DropdownField, Slider clamping to its range, Toggle flipped by a click), ScrollView (children go to its
// content container), Image and TemplateContainer (ListView is in ListView.cs). Text editing, popups,
// dragging and scrolling are not simulated: the Player's type command sets the value of a TextField, a
// Slider or a DropdownField (see UnityEngine.StandIn.Panels.Type).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() : this("") { }

        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            focusable = true;
            if (clickEvent != null) clicked += clickEvent;
        }

        public event Action clicked;

        /// <summary>What a click on the button does to its clicked listeners.</summary>
        internal void RaiseClicked()
        {
            try { clicked?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }

        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    /// <summary>A control with a value; setting a different value raises ChangeEvent.</summary>
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        TValueType current;

        protected BaseField(TValueType initial)
        {
            current = initial;
            focusable = true;
        }

        public TValueType value
        {
            get => current;
            set
            {
                var previous = current;
                SetValueWithoutNotify(value);
                if (!EqualityComparer<TValueType>.Default.Equals(previous, current))
                    SendEvent(new ChangeEvent<TValueType> { newValue = current });
            }
        }

        /// <summary>Sets the value (as the control keeps it: a slider clamps it) without raising ChangeEvent.</summary>
        public virtual void SetValueWithoutNotify(TValueType newValue) => current = newValue;
    }

    /// <summary>A float between lowValue and highValue (0 and 10 unless the UXML says otherwise): every value
    /// set is clamped into that range, whichever of the two is larger.</summary>
    public class Slider : BaseField<float>
    {
        float low, high = 10f;

        public Slider() : base(0f) { }

        /// <summary>The range ends, set from UXML (low-value, high-value); the value is clamped anew.</summary>
        internal float lowValue
        {
            get => low;
            set
            {
                low = value;
                SetValueWithoutNotify(this.value);
            }
        }

        internal float highValue
        {
            get => high;
            set
            {
                high = value;
                SetValueWithoutNotify(this.value);
            }
        }

        public override void SetValueWithoutNotify(float newValue)
            => base.SetValueWithoutNotify(Mathf.Clamp(newValue, Mathf.Min(low, high), Mathf.Max(low, high)));
    }

    /// <summary>A check box: a click on it (or on one of its parts) flips the value, raising ChangeEvent.</summary>
    public class Toggle : BaseField<bool>
    {
        public Toggle() : base(false)
        {
            RegisterCallback<ClickEvent>(_ => value = !value);
        }
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
        bool hidePlaceholderOnFocus { get; set; }
    }

    public interface ITextSelection
    {
        Color cursorColor { get; set; }
        Color selectionColor { get; set; }
    }

    public class TextField : BaseField<string>, ITextEdition, ITextSelection
    {
        public TextField() : base("") { }

        /// <summary>The most characters typing can enter; -1 for no limit.</summary>
        public int maxLength { get; set; } = -1;
        public bool multiline { get; set; }
        public bool selectAllOnFocus { get; set; } = true;
        public bool selectAllOnMouseUp { get; set; } = true;

        public ITextEdition textEdition => this;
        public ITextSelection textSelection => this;

        string ITextEdition.placeholder { get; set; } = "";
        bool ITextEdition.hidePlaceholderOnFocus { get; set; }
        Color ITextSelection.cursorColor { get; set; }
        Color ITextSelection.selectionColor { get; set; }

        public override void SetValueWithoutNotify(string newValue) => base.SetValueWithoutNotify(newValue ?? "");
    }

    /// <summary>A drop-down of text choices; its value is the chosen text, index its place in choices.</summary>
    public class DropdownField : BaseField<string>
    {
        public DropdownField() : base(null) { }

        public List<string> choices { get; set; } = new List<string>();

        public int index
        {
            get => choices == null ? -1 : choices.IndexOf(value);
            set => this.value = choices != null && value >= 0 && value < choices.Count ? choices[value] : null;
        }
    }

    public class ScrollView : VisualElement
    {
        readonly VisualElement content = new VisualElement { name = "unity-content-container" };

        public ScrollView() { HierarchyInsert(0, content); }

        public override VisualElement contentContainer => content;

        /// <summary>Brings a child into view: there is no viewport here, so nothing moves.</summary>
        public void ScrollTo(VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (!content.Contains(child)) throw new ArgumentException("Cannot scroll to a VisualElement that's not a child of the ScrollView content-container.");
        }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; }
    }

    /// <summary>The root of a cloned UXML tree (VisualTreeAsset.Instantiate, a UIDocument's root, a UXML Instance).</summary>
    public class TemplateContainer : VisualElement
    {
    }
}
