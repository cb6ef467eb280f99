// Stand-in for UI Toolkit's assets: a VisualTreeAsset read from Unity's UXML (elements VisualElement, Label,
// Button, TextField, DropdownField, Slider, Toggle, ListView, ScrollView, Image, TemplateContainer,
// Template/Instance, their common and own attributes, an inline style's display and visibility, and
// <Style src> sheets), cloned by CloneTree and Instantiate; a StyleSheet (and a panel's ThemeStyleSheet) read
// from USS: rules with type, class and name selectors, compound and descendant/child selectors and comma
// lists, relative @import; only display and visibility are read. Selectors with pseudo-classes
// (:hover, :focus ...) never match.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public class VisualTreeAsset : Object
    {
        /// <summary>An element of the UXML: its tag, attributes, style sheets and children.</summary>
        sealed class Node
        {
            internal string type;
            internal readonly Dictionary<string, string> attributes = new Dictionary<string, string>();
            internal readonly List<StyleSheet> sheets = new List<StyleSheet>();
            internal readonly List<Node> children = new List<Node>();
        }

        readonly List<Node> roots = new List<Node>();
        readonly List<StyleSheet> rootSheets = new List<StyleSheet>();
        readonly Dictionary<string, VisualTreeAsset> templates = new Dictionary<string, VisualTreeAsset>();

        internal static VisualTreeAsset LoadFromFile(string file)
        {
            if (file == null) return null;
            try { return Parse(file, new HashSet<string>()); }
            catch (Exception e) when (e is XmlException || e is IOException)
            {
                Debug.LogError($"Invalid UXML {file}: {e.Message}");
                return null;
            }
        }

        static VisualTreeAsset Parse(string file, HashSet<string> loading)
        {
            file = Path.GetFullPath(file);
            if (!loading.Add(file)) throw new XmlException("the template includes itself");
            var asset = new VisualTreeAsset { name = Path.GetFileNameWithoutExtension(file) };
            foreach (var x in XDocument.Load(file).Root.Elements())
            {
                switch (x.Name.LocalName)
                {
                    case "Style":
                        asset.AddSheet(asset.rootSheets, x, file);
                        break;
                    case "Template":
                        string src = AssetPaths.Resolve((string)x.Attribute("src") ?? (string)x.Attribute("path"), file);
                        asset.templates[(string)x.Attribute("name") ?? ""] = Parse(src, loading);
                        break;
                    default:
                        asset.roots.Add(asset.Read(x, file));
                        break;
                }
            }
            loading.Remove(file);
            return asset;
        }

        Node Read(XElement x, string file)
        {
            var node = new Node { type = x.Name.LocalName.Split('.').Last() };
            foreach (var a in x.Attributes()) if (!a.IsNamespaceDeclaration) node.attributes[a.Name.LocalName] = a.Value;
            foreach (var child in x.Elements())
            {
                // A Style child adds its sheet to this element. An AttributeOverrides child is
                // dropped in this stub, so its values never reach the template's elements; Unity
                // applies them to the instanced template.
                if (child.Name.LocalName == "Style") AddSheet(node.sheets, child, file);
                else if (child.Name.LocalName != "AttributeOverrides") node.children.Add(Read(child, file));
            }
            return node;
        }

        void AddSheet(List<StyleSheet> list, XElement style, string file)
        {
            string src = (string)style.Attribute("src") ?? (string)style.Attribute("path");
            var sheet = src == null ? null : StyleSheet.LoadFromFile(AssetPaths.Resolve(src, file));
            if (sheet != null) list.Add(sheet);
            else Debug.LogWarning($"UXML {file}: style sheet '{src}' not found");
        }

        /// <summary>Clones the tree into <paramref name="target"/>: its top elements become the target's
        /// children and the UXML's top-level style sheets are added to the target.</summary>
        public void CloneTree(VisualElement target)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            foreach (var sheet in rootSheets) target.styleSheets.Add(sheet);
            foreach (var node in roots) target.Add(Create(node));
        }

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer();
            CloneTree(container);
            return container;
        }

        VisualElement Create(Node node)
        {
            VisualElement e;
            switch (node.type)
            {
                case "Instance":
                    string template = node.attributes.TryGetValue("template", out var t) ? t : "";
                    if (templates.TryGetValue(template, out var asset)) e = asset.Instantiate();
                    else
                    {
                        Debug.LogWarning($"UXML {name}: no Template named '{template}'");
                        e = new TemplateContainer();
                    }
                    break;
                case "VisualElement": e = new VisualElement(); break;
                case "TemplateContainer": e = new TemplateContainer(); break;
                case "Label": e = new Label(); break;
                case "Button": e = new Button(); break;
                case "TextField": e = new TextField(); break;
                case "DropdownField": e = new DropdownField(); break;
                case "Slider": e = new Slider(); break;
                case "Toggle": e = new Toggle(); break;
                case "ListView": e = new ListView(); break;
                case "ScrollView": e = new ScrollView(); break;
                case "Image": e = new Image(); break;
                default:
                    Debug.LogWarning($"UXML {name}: unknown element <{node.type}>, made a VisualElement");
                    e = new VisualElement();
                    break;
            }
            // A value goes in after the range or choices it is checked against, a drop-down's index last.
            foreach (var pair in node.attributes.OrderBy(a => a.Key == "value" ? 1 : a.Key == "index" ? 2 : 0)) Apply(e, pair.Key, pair.Value);
            foreach (var sheet in node.sheets) e.styleSheets.Add(sheet);
            foreach (var child in node.children) e.Add(Create(child));
            return e;
        }

        static void Apply(VisualElement e, string attribute, string value)
        {
            // An attribute not listed here, such as a field's label, is ignored in this stub.
            // Unity reads it from the UXML.
            switch (attribute)
            {
                case "name": e.name = value; break;
                case "class":
                    foreach (var c in value.Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
                    break;
                case "tooltip": e.tooltip = value; break;
                case "focusable": e.focusable = Bool(value); break;
                case "tabindex": e.tabIndex = Int(value, 0); break;
                case "picking-mode": e.pickingMode = value.Equals("Ignore", StringComparison.OrdinalIgnoreCase) ? PickingMode.Ignore : PickingMode.Position; break;
                case "enabled": e.SetEnabled(Bool(value)); break;
                case "style": ApplyInlineStyle(e, value); break;
                case "text" when e is TextElement te: te.text = value; break;
                case "value" when e is BaseField<string> f: f.SetValueWithoutNotify(value); break;
                case "max-length" when e is TextField tf: tf.maxLength = Int(value, -1); break;
                case "multiline" when e is TextField tf: tf.multiline = Bool(value); break;
                case "choices" when e is DropdownField d: d.choices = value.Split(',').Select(s => s.Trim()).ToList(); break;
                case "low-value" when e is Slider s: s.lowValue = Float(value, 0f); break;
                case "high-value" when e is Slider s: s.highValue = Float(value, 10f); break;
                case "value" when e is Slider s: s.SetValueWithoutNotify(Float(value, 0f)); break;
                case "value" when e is Toggle g: g.SetValueWithoutNotify(Bool(value)); break;
                case "fixed-item-height" when e is ListView l: l.fixedItemHeight = Float(value, l.fixedItemHeight); break;
                case "selection-type" when e is ListView l && Enum.TryParse(value, true, out SelectionType type): l.selectionType = type; break;
                case "index" when e is DropdownField d:
                    int i = Int(value, -1);
                    d.SetValueWithoutNotify(i >= 0 && i < d.choices.Count ? d.choices[i] : null);
                    break;
            }
        }

        static int Int(string value, int otherwise) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : otherwise;

        static float Float(string value, float otherwise) => float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : otherwise;

        static bool Bool(string value) => value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);

        /// <summary>style="display: none; visibility: hidden": the properties the stand-in reads, as inline values.</summary>
        static void ApplyInlineStyle(VisualElement e, string text)
        {
            foreach (var (property, value) in StyleSheet.Declarations(text))
            {
                switch (property)
                {
                    case "display" when value == "none" || value == "flex":
                        e.style.display = value == "none" ? DisplayStyle.None : DisplayStyle.Flex;
                        break;
                    case "visibility" when value == "hidden" || value == "visible":
                        e.style.visibility = value == "hidden" ? Visibility.Hidden : Visibility.Visible;
                        break;
                }
            }
        }
    }

    public class StyleSheet : ScriptableObject
    {
        /// <summary>One selector of a rule: its compounds from left to right, each with the combinator that
        /// joins it to the one before (' ' descendant, '>' child).</summary>
        sealed class Selector
        {
            internal readonly List<(char combinator, string type, string id, List<string> classes, bool pseudo)> parts =
                new List<(char, string, string, List<string>, bool)>();
            internal int specificity;
        }

        sealed class Rule
        {
            internal readonly List<Selector> selectors = new List<Selector>();
            internal readonly Dictionary<string, string> properties = new Dictionary<string, string>();
        }

        readonly List<Rule> rules = new List<Rule>();

        internal static StyleSheet LoadFromFile(string file) => Load<StyleSheet>(file);

        internal static T Load<T>(string file) where T : StyleSheet
        {
            if (file == null) return null;
            var sheet = CreateInstance<T>();
            sheet.name = Path.GetFileNameWithoutExtension(file);
            sheet.Parse(File.ReadAllText(file), Path.GetFullPath(file), new HashSet<string>());
            return sheet;
        }

        void Parse(string text, string file, HashSet<string> loading)
        {
            loading.Add(file);
            text = Regex.Replace(text, @"/\*.*?\*/", "", RegexOptions.Singleline);
            int at = 0;
            while (at < text.Length)
            {
                int open = text.IndexOf('{', at), semicolon = text.IndexOf(';', at);
                if (text.Substring(at).TrimStart().StartsWith("@import") && semicolon >= 0 && (open < 0 || semicolon < open))
                {
                    Import(text.Substring(at, semicolon - at), file, loading);
                    at = semicolon + 1;
                    continue;
                }
                if (open < 0) break;
                int close = text.IndexOf('}', open);
                if (close < 0) close = text.Length;
                string head = text.Substring(at, open - at).Trim(), body = text.Substring(open + 1, close - open - 1);
                at = close + 1;
                if (head.StartsWith("@")) continue;
                var rule = new Rule();
                foreach (var s in head.Split(',')) if (s.Trim().Length > 0) rule.selectors.Add(ParseSelector(s));
                foreach (var (property, value) in Declarations(body)) rule.properties[property] = value;
                if (rule.selectors.Count > 0 && rule.properties.Count > 0) rules.Add(rule);
            }
        }

        /// <summary>@import url("other.uss"): the other sheet's rules come first. Unity's built-in themes
        /// (unity-theme://) add nothing here.</summary>
        void Import(string statement, string file, HashSet<string> loading)
        {
            var m = Regex.Match(statement, "@import\\s+(?:url\\()?\\s*[\"']?([^\"')]+)");
            if (!m.Success || m.Groups[1].Value.StartsWith("unity-theme:")) return;
            string path = AssetPaths.Resolve(m.Groups[1].Value.Trim(), file);
            if (!File.Exists(path))
            {
                Debug.LogWarning($"USS {file}: imported sheet '{m.Groups[1].Value}' not found");
                return;
            }
            if (loading.Contains(path)) return;
            Parse(File.ReadAllText(path), path, loading);
        }

        /// <summary>"a: b; c: d" as (a, b), (c, d), property names in lower case, !important dropped.</summary>
        internal static IEnumerable<(string property, string value)> Declarations(string text)
        {
            foreach (var declaration in text.Split(';'))
            {
                int colon = declaration.IndexOf(':');
                if (colon <= 0) continue;
                string value = declaration.Substring(colon + 1).Replace("!important", "").Trim();
                yield return (declaration.Substring(0, colon).Trim().ToLowerInvariant(), value);
            }
        }

        static Selector ParseSelector(string text)
        {
            var selector = new Selector();
            char combinator = ' ';
            foreach (var token in Regex.Matches(text.Trim(), @">|[^\s>]+").Select(m => m.Value))
            {
                if (token == ">") { combinator = '>'; continue; }
                string type = null, id = null;
                var classes = new List<string>();
                bool pseudo = false;
                foreach (Match m in Regex.Matches(token, @"([.#:]{1,2})?([-\w*]+)(\([^)]*\))?"))
                {
                    string prefix = m.Groups[1].Value, word = m.Groups[2].Value;
                    if (prefix == "") type = word;
                    else if (prefix == ".") classes.Add(word);
                    else if (prefix == "#") id = word;
                    else pseudo = true;
                }
                selector.parts.Add((combinator, type, id, classes, pseudo));
                selector.specificity += (id != null ? 10000 : 0) + 100 * (classes.Count + (pseudo ? 1 : 0)) + (type != null && type != "*" ? 1 : 0);
                combinator = ' ';
            }
            return selector;
        }

        static bool Matches(Selector selector, int index, VisualElement e)
        {
            var (combinator, type, id, classes, pseudo) = selector.parts[index];
            if (pseudo || (type != null && type != "*" && e.GetType().Name != type) || (id != null && e.name != id)) return false;
            foreach (var c in classes) if (!e.ClassListContains(c)) return false;
            if (index == 0) return true;
            if (combinator == '>') return e.parent != null && Matches(selector, index - 1, e.parent);
            for (var a = e.parent; a != null; a = a.parent) if (Matches(selector, index - 1, a)) return true;
            return false;
        }

        /// <summary>The value of a property for an element from the style sheets that apply to it: the panel's
        /// theme, then each ancestor's sheets from the root down, then its own. The matching rule with the
        /// highest specificity wins, and among equals the last one.</summary>
        internal static bool Resolve(VisualElement e, string property, out string value)
        {
            value = null;
            var sheets = new List<StyleSheet>();
            for (var a = e; a != null; a = a.parent) sheets.InsertRange(0, a.sheets);
            var theme = (e.panel as Panel)?.settings.themeStyleSheet;
            if (theme != null) sheets.Insert(0, theme);
            int best = -1;
            foreach (var sheet in sheets)
            foreach (var rule in sheet.rules)
            {
                if (!rule.properties.TryGetValue(property, out var v)) continue;
                foreach (var selector in rule.selectors)
                {
                    if (selector.specificity < best || !Matches(selector, selector.parts.Count - 1, e)) continue;
                    best = selector.specificity;
                    value = v;
                }
            }
            return value != null;
        }
    }

    /// <summary>A panel's theme: USS read from a .tss file (relative @imports followed).</summary>
    public class ThemeStyleSheet : StyleSheet
    {
        internal static new ThemeStyleSheet LoadFromFile(string file) => Load<ThemeStyleSheet>(file);
    }

    /// <summary>Asset paths in UXML and USS: relative to the file, or under the project
    /// ("project://database/Assets/...", "/Assets/..."), found in the Resources folder beside the build.</summary>
    static class AssetPaths
    {
        internal static string Resolve(string src, string fromFile)
        {
            src = Uri.UnescapeDataString(src.Split('?', '#')[0].Trim());
            const string project = "project://database/";
            if (src.StartsWith(project)) src = "/" + src.Substring(project.Length);
            if (src.StartsWith("/Assets/") || src.StartsWith("Assets/"))
            {
                int resources = src.IndexOf("/Resources/", StringComparison.Ordinal);
                if (resources >= 0) return Path.Combine(Resources.Root, src.Substring(resources + "/Resources/".Length));
            }
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(fromFile), src));
        }
    }
}
