// Stand-in for TextCore's FontAsset (UnityEngine.TextCore.Text) and UI Toolkit's FontDefinition and
// StyleFontDefinition (UnityEngine.UIElements), which a label's style.unityFontDefinition takes: the font
// is kept as set; no glyphs are drawn.
namespace UnityEngine.TextCore.Text
{
    /// <summary>A signed-distance-field font asset (a placeholder: its glyphs are not loaded).</summary>
    public class FontAsset : ScriptableObject
    {
    }
}

namespace UnityEngine.UIElements
{
    using UnityEngine.TextCore.Text;

    /// <summary>The font a text element uses: here always an SDF font asset.</summary>
    public struct FontDefinition
    {
        public FontAsset fontAsset { get; set; }

        public static FontDefinition FromSDFFont(FontAsset f) => new FontDefinition { fontAsset = f };
    }

    /// <summary>A font-definition style value or a keyword, as style.unityFontDefinition holds.</summary>
    public struct StyleFontDefinition
    {
        public StyleFontDefinition(FontDefinition f)
        {
            value = f;
            keyword = StyleKeyword.Undefined;
        }

        public StyleFontDefinition(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public FontDefinition value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleFontDefinition(StyleKeyword keyword) => new StyleFontDefinition(keyword);
        public static implicit operator StyleFontDefinition(FontDefinition f) => new StyleFontDefinition(f);
    }
}
