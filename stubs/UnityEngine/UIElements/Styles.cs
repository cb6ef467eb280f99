// Stand-in for UI Toolkit's styles: an element's inline style (IStyle, whose values are kept as set), the
// style value types (StyleLength, StyleFloat, StyleColor, StyleEnum<T>, StyleBackground, StyleList<T>,
// Length, Translate, Scale, Rotate, TimeValue, Background, TextShadow), the style enums, and the resolved
// style: display and visibility from the inline style or else the matching USS rules (see StyleSheet);
// width from the element's layout. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>Undefined: the value is set. Null: no inline value (the style sheets decide).</summary>
    public enum StyleKeyword { Undefined, Null }

    public enum DisplayStyle { Flex, None }

    public enum Visibility { Visible, Hidden }

    public enum Position { Relative, Absolute }

    public enum Overflow { Visible, Hidden }

    public enum WhiteSpace { Normal, NoWrap }

    public enum FlexDirection { Column, ColumnReverse, Row }

    /// <summary>
    /// Unity's Align also has FlexStart and Stretch, so the numbers differ: Center is 1 and FlexEnd
    /// 2 here, but 2 and 3 in Unity.
    /// </summary>
    public enum Align { Auto, Center, FlexEnd }

    /// <summary>
    /// Unity's Justify goes on past SpaceBetween with SpaceAround; only these four values exist
    /// here.
    /// </summary>
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween }

    public enum LengthUnit { Pixel, Percent }

    public struct Length
    {
        public Length(float value) : this(value, LengthUnit.Pixel) { }

        public Length(float value, LengthUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        public float value { get; set; }
        public LengthUnit unit { get; set; }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);

        public static implicit operator Length(float value) => new Length(value);
    }

    /// <summary>An angle in degrees.</summary>
    public struct Angle
    {
        public Angle(float value) { this.value = value; }

        public float value { get; set; }

        public static implicit operator Angle(float value) => new Angle(value);
    }

    /// <summary>A time in seconds.</summary>
    public struct TimeValue
    {
        public TimeValue(float value) { this.value = value; }

        public float value { get; set; }
    }

    public struct Translate
    {
        public Translate(Length x, Length y)
        {
            this.x = x;
            this.y = y;
        }

        public Length x { get; set; }
        public Length y { get; set; }
    }

    public struct Scale
    {
        public Scale(Vector3 scale) { value = scale; }

        public Vector3 value { get; set; }
    }

    public struct Rotate
    {
        public Rotate(Angle angle) { this.angle = angle; }

        public Angle angle { get; set; }
    }

    public struct TextShadow
    {
        public Vector2 offset;
        public float blurRadius;
        public Color color;
    }

    /// <summary>An element's background picture: a texture or a render texture.</summary>
    public struct Background
    {
        public Texture2D texture { get; set; }
        public RenderTexture renderTexture { get; set; }

        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };

        public static Background FromRenderTexture(RenderTexture rt) => new Background { renderTexture = rt };
    }

    // ---- style values: a value, or a keyword (Null when there is no inline value) ----

    public struct StyleLength
    {
        public StyleLength(float v) : this(new Length(v)) { }

        public StyleLength(Length v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleLength(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength(keyword);
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
    }

    public struct StyleFloat
    {
        public StyleFloat(float v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleFloat(StyleKeyword keyword)
        {
            value = 0f;
            this.keyword = keyword;
        }

        public float value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleFloat(StyleKeyword keyword) => new StyleFloat(keyword);
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    public struct StyleColor
    {
        public StyleColor(Color v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleColor(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleColor(StyleKeyword keyword) => new StyleColor(keyword);
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public StyleEnum(T v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleEnum(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public T value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleEnum<T>(StyleKeyword keyword) => new StyleEnum<T>(keyword);
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);

        public bool Equals(StyleEnum<T> other) => keyword == other.keyword && EqualityComparer<T>.Default.Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleEnum<T> other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
    }

    public struct StyleBackground
    {
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }

        public StyleBackground(Background v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleBackground(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleBackground(StyleKeyword keyword) => new StyleBackground(keyword);
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
    }

    public struct StyleList<T>
    {
        public StyleList(List<T> v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public StyleList(StyleKeyword keyword)
        {
            value = null;
            this.keyword = keyword;
        }

        public List<T> value { get; set; }
        public StyleKeyword keyword { get; set; }

        /// <summary>
        /// Unity also converts a List&lt;T&gt; to StyleList&lt;T&gt; implicitly, but this stub
        /// converts only a keyword, so a list must go through the constructor.
        /// </summary>
        public static implicit operator StyleList<T>(StyleKeyword keyword) => new StyleList<T>(keyword);
    }

    /// <summary>A style value of a struct (Translate, Scale, Rotate, TextShadow) or a keyword.</summary>
    public struct StyleTranslate
    {
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleTranslate(StyleKeyword keyword) => new StyleTranslate(keyword);
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
    }

    public struct StyleScale
    {
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleScale(StyleKeyword keyword) => new StyleScale(keyword);
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
    }

    public struct StyleRotate
    {
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleRotate(StyleKeyword keyword) => new StyleRotate(keyword);
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
    }

    public struct StyleTextShadow
    {
        public StyleTextShadow(TextShadow v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTextShadow(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public TextShadow value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleTextShadow(StyleKeyword keyword) => new StyleTextShadow(keyword);
        public static implicit operator StyleTextShadow(TextShadow v) => new StyleTextShadow(v);
    }

    /// <summary>The inline style: what code sets on an element. Unset properties read StyleKeyword.Null.</summary>
    public interface IStyle
    {
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleFloat opacity { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleLength flexBasis { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleColor color { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength letterSpacing { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleTextShadow textShadow { get; set; }
        StyleTranslate translate { get; set; }
        StyleScale scale { get; set; }
        StyleRotate rotate { get; set; }
        StyleList<TimeValue> transitionDelay { get; set; }
    }

    /// <summary>The values an element shows with: inline style, else its style sheets, else the defaults.</summary>
    public interface IResolvedStyle
    {
        /// <summary>
        /// Unity's resolved style has many more properties, such as height, opacity and colours;
        /// only these three can be read here.
        /// </summary>
        DisplayStyle display { get; }
        Visibility visibility { get; }
        float width { get; }
    }

    sealed class InlineStyle : IStyle
    {
        public StyleFontDefinition unityFontDefinition { get; set; } = StyleKeyword.Null;
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;
        public StyleEnum<Visibility> visibility { get; set; } = StyleKeyword.Null;
        public StyleFloat opacity { get; set; } = StyleKeyword.Null;
        public StyleEnum<Position> position { get; set; } = StyleKeyword.Null;
        public StyleEnum<Overflow> overflow { get; set; } = StyleKeyword.Null;
        public StyleEnum<WhiteSpace> whiteSpace { get; set; } = StyleKeyword.Null;
        public StyleEnum<FlexDirection> flexDirection { get; set; } = StyleKeyword.Null;
        public StyleEnum<Align> alignItems { get; set; } = StyleKeyword.Null;
        public StyleEnum<Align> alignSelf { get; set; } = StyleKeyword.Null;
        public StyleEnum<Justify> justifyContent { get; set; } = StyleKeyword.Null;
        public StyleFloat flexGrow { get; set; } = StyleKeyword.Null;
        public StyleFloat flexShrink { get; set; } = StyleKeyword.Null;
        public StyleLength flexBasis { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleLength minWidth { get; set; } = StyleKeyword.Null;
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleLength right { get; set; } = StyleKeyword.Null;
        public StyleLength bottom { get; set; } = StyleKeyword.Null;
        public StyleLength marginLeft { get; set; } = StyleKeyword.Null;
        public StyleLength marginTop { get; set; } = StyleKeyword.Null;
        public StyleLength marginRight { get; set; } = StyleKeyword.Null;
        public StyleLength marginBottom { get; set; } = StyleKeyword.Null;
        public StyleLength paddingLeft { get; set; } = StyleKeyword.Null;
        public StyleLength paddingTop { get; set; } = StyleKeyword.Null;
        public StyleLength paddingRight { get; set; } = StyleKeyword.Null;
        public StyleLength paddingBottom { get; set; } = StyleKeyword.Null;
        public StyleFloat borderLeftWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat borderTopWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat borderRightWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat borderBottomWidth { get; set; } = StyleKeyword.Null;
        public StyleColor borderLeftColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderTopColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderRightColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderBottomColor { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopRightRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomRightRadius { get; set; } = StyleKeyword.Null;
        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;
        public StyleBackground backgroundImage { get; set; } = StyleKeyword.Null;
        public StyleColor color { get; set; } = StyleKeyword.Null;
        public StyleLength fontSize { get; set; } = StyleKeyword.Null;
        public StyleLength letterSpacing { get; set; } = StyleKeyword.Null;
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; } = StyleKeyword.Null;
        public StyleEnum<TextAnchor> unityTextAlign { get; set; } = StyleKeyword.Null;
        public StyleTextShadow textShadow { get; set; } = StyleKeyword.Null;
        public StyleTranslate translate { get; set; } = StyleKeyword.Null;
        public StyleScale scale { get; set; } = StyleKeyword.Null;
        public StyleRotate rotate { get; set; } = StyleKeyword.Null;
        public StyleList<TimeValue> transitionDelay { get; set; } = StyleKeyword.Null;
    }

    sealed class ResolvedStyle : IResolvedStyle
    {
        readonly VisualElement element;

        internal ResolvedStyle(VisualElement element) { this.element = element; }

        public DisplayStyle display
        {
            get
            {
                var inline = element.style.display;
                // An inline value shows here as soon as it is set, while Unity's resolved style
                // shows a change only after its next style and layout update.
                if (inline.keyword == StyleKeyword.Undefined) return inline.value;
                return StyleSheet.Resolve(element, "display", out string v) && v == "none" ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        public Visibility visibility
        {
            get
            {
                var inline = element.style.visibility;
                // As with display, a new inline visibility is read back at once here, not after
                // Unity's next style update.
                if (inline.keyword == StyleKeyword.Undefined) return inline.value;
                return StyleSheet.Resolve(element, "visibility", out string v) && v == "hidden" ? Visibility.Hidden : Visibility.Visible;
            }
        }

        public float width => element.layout.width;
    }
}
