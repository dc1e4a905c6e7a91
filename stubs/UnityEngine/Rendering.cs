// Stand-in for Unity's UnityEngine assembly: textures, sprites, materials, meshes, renderers and asset bundles
// as plain holders; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public enum RuntimePlatform
    {
        OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16,
        WindowsServer = 38, LinuxServer = 39, OSXServer = 41,
    }

    public static class Application
    {
        /// <summary>
        /// This property is settable, unlike Unity's read-only platform. It defaults to the Player
        /// value for the host OS and never to an Editor or Server value.
        /// </summary>
        public static RuntimePlatform platform { get; set; } = DefaultPlatform();

        private static RuntimePlatform DefaultPlatform()
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                return RuntimePlatform.WindowsPlayer;
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                return RuntimePlatform.OSXPlayer;
            return RuntimePlatform.LinuxPlayer;
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        static Texture2D() => ImageConversion.MapModuleName();

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// textureFormat and mipChain are ignored, and no pixel storage is made. Only the width and
        /// height are kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        // The code looks this class up as "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", Unity's
        // module name; that name is resolved to this assembly.
        internal static void MapModuleName()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                new System.Reflection.AssemblyName(args.Name).Name == "UnityEngine.ImageConversionModule" ? typeof(ImageConversion).Assembly : null;
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        // Reads width and height from a PNG header; pixels are not decoded.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (tex == null || data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)
                || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.width = w;
            tex.height = h;
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// pivot and pixelsPerUnit are ignored. Only the texture and rect are kept on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect };
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        public int renderQueue { get; set; } = 2000;

        // Any name gives a shader of that name (one per name).
        public static Shader Find(string name)
        {
            // Unity's Shader.Find gives null for a shader that is not in the build. Here an
            // unknown name creates and caches a new shader.
            if (s_shaders.TryGetValue(name, out var shader) && shader != null) return shader;
            return s_shaders[name] = new Shader { name = name };
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();
        private int? m_renderQueue;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_renderQueue = source.m_renderQueue;
            foreach (var pair in source.m_properties) m_properties[pair.Key] = pair.Value;
            m_keywords.UnionWith(source.m_keywords);
        }

        public Shader shader { get; set; }

        public int renderQueue
        {
            get => m_renderQueue ?? (shader != null ? shader.renderQueue : 2000);
            set => m_renderQueue = value;
        }

        // A property exists once it has been set on this material (or the material it was copied from).
        public bool HasProperty(string name) => m_properties.ContainsKey(name);

        public void SetTexture(string name, Texture value) => m_properties[name] = value;
        public Texture GetTexture(string name) => m_properties.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetColor(string name, Color value) => m_properties[name] = value;
        public Color GetColor(string name) => m_properties.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => m_properties[name] = value;
        public float GetFloat(string name) => m_properties.TryGetValue(name, out var v) && v is float f ? f : 0f;

        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public Vector2 mainTextureScale
        {
            get => m_properties.TryGetValue("_MainTex_ST.scale", out var v) ? (Vector2)v : Vector2.one;
            set => m_properties["_MainTex_ST.scale"] = value;
        }

        public Vector2 mainTextureOffset
        {
            get => m_properties.TryGetValue("_MainTex_ST.offset", out var v) ? (Vector2)v : Vector2.zero;
            set => m_properties["_MainTex_ST.offset"] = value;
        }

        internal override Object CloneAsset() => new Material(this);
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];

        public bool enabled { get; set; } = true;

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set => m_materials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Behaviour
    {
        private LOD[] m_lods = new LOD[0];

        public LOD[] GetLODs() => (LOD[])m_lods.Clone();

        public void SetLODs(LOD[] lods) => m_lods = lods == null ? new LOD[0] : (LOD[])lods.Clone();
    }

    public class Camera : Behaviour { }

    // The bundle's bytes are kept opaque; LoadAsset hands out a plain asset of the asked type, named after the asset
    // (one per name and type). Nothing is read from the bytes.
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<(string, Type), Object> m_assets = new Dictionary<(string, Type), Object>();

        /// <summary>
        /// Any non-empty array yields a bundle. Unity gives null for data that is not a valid asset
        /// bundle.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
            => binary == null || binary.Length == 0 ? null : new AssetBundle();

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));

        public Object LoadAsset(string name, Type type)
        {
            if (m_destroyed || string.IsNullOrEmpty(name)) return null;
            // Unity gives null for a name that is not in the bundle. Here a missing name makes a
            // fresh asset and caches it under the pair of name and type.
            if (m_assets.TryGetValue((name, type), out var cached) && cached != null) return cached;
            Object asset;
            if (type == typeof(GameObject))
            {
                var go = new GameObject(name);
                go.SetActive(false);
                asset = go;
            }
            else if (type == typeof(Sprite))
            {
                var texture = new Texture2D(1, 1) { name = name };
                asset = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
            }
            else if (type == typeof(Material)) asset = new Material(Shader.Find("Standard"));
            else if (!type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null && !typeof(Component).IsAssignableFrom(type))
                asset = (Object)Activator.CreateInstance(type);
            else return null;
            asset.name = name;
            return m_assets[(name, type)] = asset;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (var asset in m_assets.Values) Destroy(asset);
            m_assets.Clear();
            Destroy(this);
        }
    }
}
