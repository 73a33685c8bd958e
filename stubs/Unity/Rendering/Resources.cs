// Stand-in for Unity's engine: Resources reads the build's Resources folder (UXML views, USS style sheets, PNG textures); missing art comes back as a blank placeholder.
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public static class Resources
    {
        /// <summary>One object per asset, as Unity hands back the same asset on every load.</summary>
        static readonly Dictionary<(Type, string), Object> loaded = new Dictionary<(Type, string), Object>();

        public static T Load<T>(string path) where T : Object
        {
            if (loaded.TryGetValue((typeof(T), path), out Object cached) && cached != null) return (T)cached;
            Object asset = Read(typeof(T), path);
            if (asset != null) loaded[(typeof(T), path)] = asset;
            return (T)asset;
        }

        /// <summary>The assets at a path: here, the one asset Load finds there (or its placeholder).</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            T asset = Load<T>(path);
            return asset == null ? Array.Empty<T>() : new[] { asset };
        }

        static Object Read(Type type, string path)
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            string name = Path.GetFileName(path);
            if (type == typeof(VisualTreeAsset))
            {
                if (!File.Exists(file + ".uxml")) return null;
                VisualTreeAsset view = VisualTreeAsset.FromUxml(File.ReadAllText(file + ".uxml"));
                view.name = name;
                return view;
            }
            if (type == typeof(StyleSheet)) return File.Exists(file + ".uss") ? new StyleSheet { name = name } : null;
            if (type == typeof(Texture2D))
            {
                var texture = new Texture2D(4, 4) { name = name };
                if (File.Exists(file + ".png") && texture.LoadImage(File.ReadAllBytes(file + ".png"))) return texture;
                texture.Fill(0, 0, 4, 4, Color.white);
                return texture;
            }
            // The build carries no models, materials, sounds, clips or fonts: each comes back as a blank stand-in.
            if (type == typeof(GameObject))
            {
                GameObject model = GameObject.CreatePrimitive(PrimitiveType.Cube);
                model.name = name;
                model.isAsset = true;
                return model;
            }
            if (type == typeof(Material)) return new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
            if (type == typeof(AudioClip)) return AudioClip.Silence(name);
            if (type == typeof(AnimationClip)) return AnimationClip.Blank(name);
            if (type == typeof(TMP_FontAsset)) return TMP_FontAsset.Blank(name);
            // Views and settings (UXML, USS, panel settings) that are not there are null, as in Unity.
            return null;
        }
    }
}
