// Stand-in for UnityEngine.Resources: loads the game's data from the Resources folder copied beside the
// build (002_Assets/src/Assets/Resources): a ScriptableObject from <path>.json, an InputActionAsset from
// <path>.inputactions, a texture from .png (missing art: a blank placeholder), an AudioClip from .wav, a
// VisualTreeAsset from .uxml, a StyleSheet from .uss, a TextAsset from any text file, a prefab from the
// Player's table, a VideoClip as a blank placeholder. Each asset is loaded once and the same object is returned.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] data;

        public TextAsset() : this("") { }

        public TextAsset(string text) { data = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }

        internal TextAsset(byte[] bytes) { data = bytes; }

        public string text => System.Text.Encoding.UTF8.GetString(data);

        public override string ToString() => text;
    }

    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();

        /// <summary>Where the data lives: a Resources folder beside the running assembly.</summary>
        internal static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        internal static void ClearCache() => cache.Clear();

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (cache.TryGetValue((path, systemTypeInstance), out var hit) && hit) return hit;
            Object asset = LoadUncached(path, systemTypeInstance);
            if (asset != null)
            {
                if (string.IsNullOrEmpty(asset.name)) asset.name = Path.GetFileName(path);
                cache[(path, systemTypeInstance)] = asset;
            }
            return asset;
        }

        static Object LoadUncached(string path, Type type)
        {
            if (type == typeof(GameObject)) return Engine.Prefab(path);
            if (type == typeof(InputSystem.InputActionAsset))
            {
                string file = FileFor(path, ".inputactions");
                return file == null ? null : InputSystem.InputActionAsset.FromJson(File.ReadAllText(file));
            }
            if (type == typeof(Texture2D) || type == typeof(Texture)) return Texture2D.LoadFromFile(FileFor(path, ".png"), path);
            if (type == typeof(Material)) return Material.Placeholder(Path.GetFileName(path));
            if (type == typeof(Shader)) return Shader.LoadFromFile(FileFor(path, ".shader"), path);
            if (type == typeof(ComputeShader)) return ComputeShader.LoadFromFile(FileFor(path, ".compute"), path);
            if (type == typeof(Video.VideoClip)) return new Video.VideoClip();
            if (type == typeof(AudioClip)) return AudioClip.LoadFromFile(FileFor(path, ".wav"));
            if (type == typeof(UIElements.VisualTreeAsset)) return UIElements.VisualTreeAsset.LoadFromFile(FileFor(path, ".uxml"));
            if (type == typeof(UIElements.ThemeStyleSheet)) return UIElements.ThemeStyleSheet.LoadFromFile(FileFor(path, ".tss"));
            if (type == typeof(UIElements.StyleSheet)) return UIElements.StyleSheet.LoadFromFile(FileFor(path, ".uss"));
            if (AnimationAssets.Handles(type)) return AnimationAssets.Load(path, type);
            if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
            {
                string file = FileFor(path, ".json");
                if (file == null) return null;
                return ScriptableObject.CreateInstance(type, so => JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so));
            }
            if (type == typeof(TextAsset) || type == typeof(Object))
            {
                string file = FileFor(path, null);
                if (file != null) return new TextAsset(File.ReadAllBytes(file));
                return type == typeof(Object) ? Engine.Prefab(path) : null;
            }
            return null;
        }

        /// <summary>The file for a Resources path: with the given extension, or any extension when null.</summary>
        internal static string FileFor(string path, string extension)
        {
            string full = Path.Combine(Root, path.Replace('/', Path.DirectorySeparatorChar));
            if (extension != null) return File.Exists(full + extension) ? full + extension : null;
            string dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) return null;
            return Directory.GetFiles(dir, Path.GetFileName(full) + ".*").Where(f => !f.EndsWith(".meta")).OrderBy(f => f).FirstOrDefault();
        }
    }
}
