/*
 * Loads an asset bundle and JSON catalog embedded in the assembly and turns their models and icons
 * into objects that render with the game's own materials. Icon and Model load the bundle lazily on
 * first use. Through the catalog they map a requested prefab name, either an asset id or one of
 * its aliases, to a bundle asset. Model builds one hidden, persistent template per asset,
 * replacing each bundle material with a copy of a material taken from a native game item and
 * overlaid with the bundle's albedo, colour, gloss and emission. Instantiate clones that template
 * under a parent. Headless runs get null throughout, and Shutdown destroys everything created so
 * the next call reloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ZalraRia.Cyribex.Crucible;
using Newtonsoft.Json;
using UnityEngine;
namespace ZalraRia.Cyribex.OriginalArt;
internal static class OriginalItemArt
{
    /// <summary>
    /// The catalog lists assets with their alias prefab names, and bundle material names paired
    /// with the native prefab whose material supplies their shader base.
    /// </summary>
    [Serializable]
    private sealed class Catalog { public Entry[] assets; public Surface[] materials; }
    [Serializable]
    private sealed class Entry { public string id; public string[] prefabs; }
    [Serializable]
    private sealed class Surface { public string id; public string nativePrefab; }
    /// <summary>
    /// A non-null bundle is the loaded flag; Shutdown nulls it together with both lookup maps.
    /// </summary>
    private static AssetBundle bundle;
    /// <summary>
    /// Every dressed material created by ModelCore is recorded here so Shutdown can destroy it.
    /// </summary>
    private static readonly List<Material> ownedMaterials = new();
    /// <summary>
    /// Maps each asset id to itself and each alias prefab to its asset id.
    /// </summary>
    private static Dictionary<string, string> ids;
    private static Dictionary<string, string> nativeMaterials;
    /// <summary>
    /// Templates keyed by asset id, so aliases of one asset share a single template.
    /// </summary>
    private static readonly Dictionary<string, GameObject> models = new(StringComparer.Ordinal);

    private static void Load()
    {
        if (bundle != null)
        {
            return;
        }

        Assembly assembly = typeof(OriginalItemArt).Assembly;
        // Linux player and server builds load the linux bundle; every other platform loads the
        // windows one.
        string platform = Application.platform is RuntimePlatform.LinuxPlayer or RuntimePlatform.LinuxServer
            ? "linux"
            : "windows";
        // Single throws when no resource, or more than one, ends with the platform suffix.
        string resource = assembly.GetManifestResourceNames()
            .Single(name => name.EndsWith(".original-items." + platform, StringComparison.Ordinal));
        using (Stream stream = assembly.GetManifestResourceStream(resource))
        using (MemoryStream copy = new())
        {
            // The resource stream is copied to a byte array because LoadFromMemory takes bytes.
            stream!.CopyTo(copy);
            bundle = AssetBundle.LoadFromMemory(copy.ToArray());
        }

        // LoadFromMemory yields null when Unity cannot read the data.
        if (bundle == null)
        {
            throw new InvalidOperationException("Original item art bundle did not load: " + resource);
        }

        // A catalog that fails to parse releases the bundle again, so the next call reloads and
        // reports the same fault instead of finding half-built maps behind a loaded bundle.
        try
        {
            using Stream catalogStream = assembly.GetManifestResourceStream(
                "CyriBex.OriginalItems.catalog.json");
            using StreamReader reader = new(catalogStream!);
            // Created before parsing; on any failure the catch calls Shutdown, which nulls it
            // again.
            ids = new Dictionary<string, string>(StringComparer.Ordinal);
            Catalog catalog = JsonConvert.DeserializeObject<Catalog>(reader.ReadToEnd());
            // A missing or empty asset list is a load failure.
            if (catalog == null || catalog.assets == null || catalog.assets.Length == 0)
            {
                throw new InvalidDataException("Original item catalog contains no assets");
            }
            nativeMaterials = new Dictionary<string, string>(StringComparer.Ordinal);
            // The materials list is optional, and entries without a native prefab are skipped, so
            // those surfaces fall back to the model's default native material; a duplicate id
            // makes Add throw and undoes the load.
            foreach (Surface material in catalog.materials ?? Array.Empty<Surface>())
            {
                if (!string.IsNullOrEmpty(material.nativePrefab))
                {
                    nativeMaterials.Add(material.id, material.nativePrefab);
                }
            }
            // An entry with id A and prefabs [A, B] yields A→A and B→A; A is skipped as an alias
            // so it is not added twice, while any repeat across entries throws.
            foreach (Entry entry in catalog.assets)
            {
                ids.Add(entry.id, entry.id);
                foreach (string prefab in entry.prefabs ?? Array.Empty<string>())
                {
                    if (prefab != entry.id)
                    {
                        ids.Add(prefab, entry.id);
                    }
                }
            }
        }
        catch
        {
            Shutdown();
            throw;
        }
    }

    internal static Sprite Icon(string prefab)
    {
        if (CyribexHeadless.IsHeadless)
        {
            return null;
        }

        Load();
        // An unknown prefab throws instead of returning null.
        if (!ids.TryGetValue(prefab, out string asset))
        {
            throw new KeyNotFoundException("Original icon missing: " + prefab);
        }

        // The icon sprite is looked up under the asset id with an _icon suffix.
        return bundle.LoadAsset<Sprite>(asset + "_icon")
            ?? throw new InvalidDataException("Original icon sprite missing: " + asset);
    }

    internal static GameObject Model(ZNetScene scene, string prefab)
    {
        if (CyribexHeadless.IsHeadless)
        {
            return null;
        }

        // The default base material comes from SerpentScale, else TrollHide, with the scene tried
        // before ObjectDB.
        GameObject native = scene == null ? null
            : scene.GetPrefab("SerpentScale") ?? scene.GetPrefab("TrollHide");
        if (native == null && ObjectDB.instance != null)
        {
            native = ObjectDB.instance.GetItemPrefab("SerpentScale")
                ?? ObjectDB.instance.GetItemPrefab("TrollHide");
        }
        return ModelCore(native, prefab, scene);
    }

    internal static GameObject Model(GameObject native, string prefab)
    {
        if (CyribexHeadless.IsHeadless)
        {
            return null;
        }

        return ModelCore(native, prefab, ZNetScene.instance);
    }

    /// <summary>
    /// Walks from the renderer up to root, checking activeSelf on each object; root's own active
    /// state is not checked.
    /// </summary>
    private static bool ActiveBelowRoot(Renderer renderer, Transform root)
    {
        for (Transform current = renderer.transform; current != root; current = current.parent)
        {
            if (!current.gameObject.activeSelf)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the first shared material on an enabled mesh or skinned renderer, active up to
    /// source, whose shader name lacks Snow, whose render queue is at most 2500 (Unity's geometry
    /// and alpha-test range, below transparent at 3000), and whose _MainTex holds a texture. A null
    /// source or no match throws.
    /// </summary>
    internal static Material NativeBaseMaterial(GameObject source)
    {
        Material material = source == null ? null
            : source.GetComponentsInChildren<Renderer>(true)
                .Where(renderer => (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                    && renderer.enabled && ActiveBelowRoot(renderer, source.transform))
                .SelectMany(renderer => renderer.sharedMaterials)
                .FirstOrDefault(candidate => candidate != null
                    && candidate.shader != null
                    && candidate.shader.name.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) < 0
                    && candidate.renderQueue <= 2500
                    && candidate.HasProperty("_MainTex")
                    && candidate.GetTexture("_MainTex") != null);
        if (material == null)
        {
            throw new InvalidOperationException(
                "Native opaque base material with albedo unavailable: " + (source == null ? "<null>" : source.name));
        }
        return material;
    }

    private static GameObject ModelCore(GameObject native, string prefab, ZNetScene scene)
    {
        Load();
        if (!ids.TryGetValue(prefab, out string asset))
        {
            throw new KeyNotFoundException("Original model missing: " + prefab);
        }
        // A cached template destroyed elsewhere compares equal to null in Unity, so it is rebuilt.
        if (models.TryGetValue(asset, out GameObject existing) && existing != null)
        {
            return existing;
        }
        GameObject original = bundle.LoadAsset<GameObject>(asset);
        if (original == null)
        {
            throw new InvalidDataException("Original model prefab missing: " + asset);
        }

        // Resolved before instantiating, so a missing base material throws with no object left to
        // clean up.
        Material nativeMaterial = NativeBaseMaterial(native);
        GameObject model = UnityEngine.Object.Instantiate(original);
        model.name = asset;
        // The template is kept inactive so it never renders, and DontDestroyOnLoad keeps it across
        // scene loads for later clones.
        model.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(model);
        // Maps each bundle material to its dressed copy, so a material shared by several renderers
        // is dressed once.
        Dictionary<Material, Material> dress = new();
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            renderer.sharedMaterials = renderer.sharedMaterials.Select(bundleMaterial =>
            {
                if (dress.TryGetValue(bundleMaterial, out Material existingDress))
                {
                    return existingDress;
                }
                Material source = nativeMaterial;
                // The " (Instance)" suffix Unity adds to instanced material names is stripped
                // before the catalog lookup.
                if (nativeMaterials.TryGetValue(bundleMaterial.name.Replace(" (Instance)", ""), out string nativePrefab))
                {
                    GameObject surfaceSource = scene == null ? null : scene.GetPrefab(nativePrefab);
                    if (surfaceSource == null && ObjectDB.instance != null)
                    {
                        surfaceSource = ObjectDB.instance.GetItemPrefab(nativePrefab);
                    }
                    try
                    {
                        source = NativeBaseMaterial(surfaceSource);
                    }
                    catch
                    {
                        // The template is not cached yet, so a missing surface source destroys it
                        // here rather than leaving a hidden model behind on every retry.
                        UnityEngine.Object.Destroy(model);
                        throw;
                    }
                }
                // Copying the native material keeps the game's shader and settings; the bundle's
                // own values are written over it below.
                Material dressed = new(source)
                {
                    name = "MW_" + bundleMaterial.name
                };
                if (dressed.HasProperty("_MainTex"))
                {
                    dressed.SetTexture("_MainTex", bundleMaterial.mainTexture);
                }
                if (dressed.HasProperty("_Color"))
                {
                    dressed.SetColor("_Color", bundleMaterial.color);
                }
                // Tiling and offset are reset so the bundle albedo maps one-to-one onto the
                // model's UVs.
                dressed.mainTextureScale = Vector2.one;
                dressed.mainTextureOffset = Vector2.zero;
                // Normal, metallic, emission and style maps are cleared so none inherited from the
                // native item lies over the bundle albedo.
                if (dressed.HasProperty("_BumpMap"))
                {
                    dressed.SetTexture("_BumpMap", null);
                }
                foreach (string texture in new[] { "_MetallicGlossMap", "_EmissionMap", "_StyleTex" })
                {
                    if (dressed.HasProperty(texture))
                    {
                        dressed.SetTexture(texture, null);
                    }
                }
                // Styles are turned off both through the float property and the shader keyword.
                if (dressed.HasProperty("_UseStyles"))
                {
                    dressed.SetFloat("_UseStyles", 0f);
                }
                dressed.DisableKeyword("_USESTYLES_ON");
                if (dressed.HasProperty("_Glossiness"))
                {
                    // Gloss and metallic values are read from the bundle material, not kept from
                    // the native one.
                    dressed.SetFloat("_Glossiness", bundleMaterial.GetFloat("_Glossiness"));
                }
                if (dressed.HasProperty("_Metallic"))
                {
                    dressed.SetFloat("_Metallic", bundleMaterial.GetFloat("_Metallic"));
                }
                if (dressed.HasProperty("_MetalGloss"))
                {
                    dressed.SetFloat("_MetalGloss", 0f);
                }
                // Emission is carried over only when the bundle material has _EMISSION on;
                // otherwise it is switched off and set to black.
                if (dressed.HasProperty("_EmissionColor") && bundleMaterial.IsKeywordEnabled("_EMISSION"))
                {
                    dressed.EnableKeyword("_EMISSION");
                    dressed.SetColor("_EmissionColor", bundleMaterial.GetColor("_EmissionColor"));
                }
                else if (dressed.HasProperty("_EmissionColor"))
                {
                    dressed.DisableKeyword("_EMISSION");
                    dressed.SetColor("_EmissionColor", Color.black);
                }
                ownedMaterials.Add(dressed);
                dress.Add(bundleMaterial, dressed);
                return dressed;
            }).ToArray();
        }
        // Cached only after every renderer has been dressed.
        models[asset] = model;
        return model;
    }

    internal static GameObject Instantiate(ZNetScene scene, string prefab, Transform parent)
    {
        GameObject model = Model(scene, prefab);
        if (model == null)
        {
            return null;
        }
        // Cloned without keeping world position, so it sits at the parent's local origin, then
        // activated because the template is inactive.
        GameObject instance = UnityEngine.Object.Instantiate(model, parent, false);
        instance.name = "cyribex_original_model";
        instance.SetActive(true);
        return instance;
    }

    internal static GameObject Instantiate(
        GameObject nativeMaterialItem,
        string prefab,
        Transform parent)
    {
        GameObject model = Model(nativeMaterialItem, prefab);
        if (model == null)
        {
            return null;
        }
        GameObject instance = UnityEngine.Object.Instantiate(model, parent, false);
        instance.name = "cyribex_original_model";
        instance.SetActive(true);
        return instance;
    }

    /// <summary>
    /// Also called from a failed Load. Bundle.Unload(false) releases the bundle data while leaving
    /// loaded assets in place, and clearing the maps and bundle makes the next Icon or Model call
    /// reload from the embedded resources.
    /// </summary>
    internal static void Shutdown()
    {
        foreach (GameObject model in models.Values)
        {
            if (model != null)
            {
                UnityEngine.Object.Destroy(model);
            }
        }
        models.Clear();
        foreach (Material material in ownedMaterials)
        {
            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
            }
        }
        ownedMaterials.Clear();
        if (bundle != null)
        {
            bundle.Unload(false);
        }
        bundle = null;
        ids = null;
        nativeMaterials = null;
    }
}
