/*
 * Creates, registers and gates the trough and feed barrel build pieces. Install runs after both
 * ZNetScene.Awake and ObjectDB.Awake. It builds any missing template under a hidden holder,
 * registers the templates in the scene by stable name hash, and, once ObjectDB exists, writes each
 * piece's requirements from its recipe text and adds it to the hammer. The Prefabs dictionary is
 * the state the other members read: IsTroughPiece, the menu gate and the requirements gate all
 * match against the templates stored there, and MayBuild decides whether a player may see or place
 * them.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using ZalraRia.Cyribex.OriginalArt;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;
using ZalraRia.Shepherd.Troughs;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Shepherd.Runtime.Feeding
{
    // Makes the trough pieces and the feed barrel exist. Each is a copy of a vanilla chest with its own
    // name, size, recipe and art; if no usable chest is found, a minimal container is built instead.
    public static class TroughPieces
    {
        public const string HammerItem = "Hammer";
        // When Grindstones is installed, its own feeder keeps the feeder name.
        public const string GrindstoneGuid = "com.GrindstoneSkills";

        /// <summary>
        /// Keyed by the catalog prefab name, holding inactive templates under Holder; an entry can
        /// point at a destroyed Unity object, which is why every reader checks for null.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// The recipe text last written into each template, so ApplyRecipes can skip rebuilding
        /// requirements when the config text has not changed.
        /// </summary>
        private static readonly Dictionary<string, string> AppliedRecipes = new Dictionary<string, string>();
        /// <summary>
        /// Filled once in the static constructor from the catalog names, so trough checks on saved
        /// objects work before Install has built anything.
        /// </summary>
        private static readonly HashSet<int> Hashes = new HashSet<int>();
        private static GameObject holder;

        static TroughPieces()
        {
            foreach (TroughPiece piece in TroughCatalog.Pieces)
            {
                Hashes.Add(piece.Prefab.GetStableHashCode());
            }

            // A saved feeder under the Grindstones name counts as a trough too.
            Hashes.Add("grindstone_feeder".GetStableHashCode());
        }

        /// <summary>
        /// Works on ZDO prefab hashes, so it recognises saved troughs, including ones saved under
        /// the feeder name, without loading their objects.
        /// </summary>
        public static bool IsTroughHash(int prefabHash)
        {
            return Hashes.Contains(prefabHash);
        }

        /// <summary>
        /// A null container or a view that is not valid gives false; the hash comes from the
        /// network data, not from the object's name.
        /// </summary>
        public static bool IsTrough(Container container)
        {
            ZNetView view = container != null ? container.m_nview : null;
            return view != null && view.IsValid() && IsTroughHash(view.GetZDO().GetPrefab());
        }

        /// <summary>
        /// Matches by reference against the Piece on each built template, which is what the build
        /// menu and HaveRequirements hand around; a placed copy has its own Piece component and
        /// does not match.
        /// </summary>
        public static bool IsTroughPiece(Piece piece)
        {
            if (piece == null)
            {
                return false;
            }

            foreach (GameObject prefab in Prefabs.Values)
            {
                if (prefab != null && piece == prefab.GetComponent<Piece>())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Can run several times, once per Awake patch; templates that already exist are kept,
        /// while registration runs again on every call.
        /// </summary>
        public static void Install()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return;
            }

            // One line per piece that could not come from its usual chest, gathered so they are
            // reported in a single warning.
            List<string> fallbacks = new List<string>();
            foreach (TroughPiece definition in TroughCatalog.Pieces)
            {
                // Makes the second call cheap and keeps Prefabs from holding two copies under one
                // name; a template destroyed with its holder is built again.
                if (!Prefabs.TryGetValue(definition.Prefab, out GameObject built) || built == null)
                {
                    Build(scene, definition, fallbacks);
                }
            }

            if (fallbacks.Count > 0)
            {
                NativeFeeding.Warn("A vanilla chest is missing or changed by another mod; "
                    + string.Join("; ", fallbacks) + ". Saved troughs and their food still load.");
            }

            // Runs even when nothing new was built, so a scene that woke again gets the existing
            // templates put back into its lists.
            Register(scene);

            // Recipes and the hammer both need ObjectDB; when it is not up yet, its own Awake
            // patch calls Install again and finishes these steps.
            if (ObjectDB.instance == null)
            {
                return;
            }

            // Forced so requirements are resolved again against the item prefabs that exist now,
            // even when the recipe text is unchanged.
            ApplyRecipes(true);
            AddToHammer(ObjectDB.instance);
        }

        /// <summary>
        /// TroughSource.Choose picks a chest name that passes Usable, or null when none does. The
        /// copy goes under the inactive Holder, so its components do not wake and it never becomes
        /// a live object in the world.
        /// </summary>
        private static void Build(ZNetScene scene, TroughPiece definition, List<string> fallbacks)
        {
            string source = TroughSource.Choose(definition.SourcePrefab,
                name => Usable(scene.GetPrefab(name)));

            GameObject copy = source != null
                ? UnityEngine.Object.Instantiate(scene.GetPrefab(source), Holder.transform, false)
                : SelfMade();

            // A null source never equals the definition's source, so a minimal container always
            // adds a line such as "the X (normally from Y) is built from a minimal container".
            if (!string.Equals(source, definition.SourcePrefab, StringComparison.Ordinal))
            {
                fallbacks.Add("the " + definition.DisplayName + " (normally from " + definition.SourcePrefab + ") is built from "
                    + (source ?? "a minimal container"));
            }

            // The name matters: Register keys the scene lookup by this name's stable hash, and
            // saved pieces refer to that hash.
            copy.name = definition.Prefab;
            // Usable guarantees a Piece and a Container on a copied chest, and SelfMade adds both,
            // so neither lookup comes back null here.
            Piece piece = copy.GetComponent<Piece>();
            Container container = copy.GetComponentInChildren<Container>(true);

            piece.m_name = definition.NameToken;
            piece.m_description = definition.DescriptionToken;
            piece.m_category = Piece.PieceCategory.Furniture;
            piece.m_enabled = true;
            // Station yields null when the scene has no prefab of that name or the prefab has no
            // CraftingStation.
            piece.m_craftingStation = Station(scene, definition.Station);

            container.m_name = definition.NameToken;
            container.m_width = definition.Width;
            container.m_height = definition.Height;
            container.m_privacy = Container.PrivacySetting.Public;

            // The stone trough takes stone's material.
            if (definition.Prefab == "shepherd_trough_stone")
            {
                WearNTear wear = copy.GetComponent<WearNTear>();
                if (wear != null)
                {
                    wear.m_materialType = WearNTear.MaterialType.Stone;
                }
            }

            // Art is skipped on a headless host. The icon is assigned only after Reskin returns,
            // so a failure keeps the chest's own icon.
            if (!ZalraRia.Cyribex.Crucible.CyribexHeadless.IsHeadless)
            {
                try
                {
                    Sprite icon = OriginalItemArt.Icon(definition.Prefab);
                    Reskin(copy, scene, definition.Prefab);
                    piece.m_icon = icon;
                }
                catch (Exception error)
                {
                    NativeFeeding.Warn("The " + definition.DisplayName + " art did not load (" + error.Message + "); it keeps a plain look.");
                }
            }

            // Stored only after every step above has finished, so a Build that throws leaves no
            // entry and the next Install tries again.
            Prefabs[definition.Prefab] = copy;
        }

        /// <summary>
        /// These are exactly the components Build and Register rely on; the Container may sit on an
        /// inactive child.
        /// </summary>
        internal static bool Usable(GameObject source)
        {
            return source != null
                && source.GetComponent<ZNetView>() != null
                && source.GetComponent<Piece>() != null
                && source.GetComponentInChildren<Container>(true) != null;
        }

        /// <summary>
        /// A bare networked container. The ZNetView is persistent so placed troughs are saved, and
        /// Build then fills in the Piece and Container fields. NameToLayer returns -1 for an
        /// unknown layer, in which case the default layer stays.
        /// </summary>
        private static GameObject SelfMade()
        {
            GameObject thing = new GameObject("shepherd_trough_minimal");
            thing.transform.SetParent(Holder.transform, false);
            int pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer >= 0)
            {
                thing.layer = pieceLayer;
            }

            thing.AddComponent<ZNetView>().m_persistent = true;
            thing.AddComponent<Piece>();
            thing.AddComponent<Container>();
            return thing;
        }

        private static void Reskin(GameObject copy, ZNetScene scene, string prefab)
        {
            // Renderers and colliders are collected before the art is added, so the passes below
            // hide and remove only the chest's own ones.
            Renderer[] renderers = copy.GetComponentsInChildren<Renderer>(true);
            Collider[] colliders = copy.GetComponentsInChildren<Collider>(true);
            int layer = copy.layer;
            // The art takes the layer of the first solid collider, or the copy's own layer when
            // every collider is a trigger or there are none.
            foreach (Collider collider in colliders)
            {
                if (!collider.isTrigger)
                {
                    layer = collider.gameObject.layer;
                    break;
                }
            }

            GameObject art = OriginalItemArt.Instantiate(scene, prefab, copy.transform);
            foreach (Transform tip in art.GetComponentsInChildren<Transform>(true))
            {
                tip.gameObject.layer = layer;
            }

            // LOD groups outside the art are turned off so they stop switching the hidden chest
            // renderers back on.
            foreach (LODGroup group in copy.GetComponentsInChildren<LODGroup>(true))
            {
                if (!group.transform.IsChildOf(art.transform))
                {
                    group.enabled = false;
                }
            }

            foreach (Renderer renderer in renderers)
            {
                renderer.enabled = false;
            }

            // Trigger colliders are removed as well. DestroyImmediate takes them off the template
            // at once, so copies made from it afterwards do not carry them.
            foreach (Collider collider in colliders)
            {
                collider.enabled = false;
                UnityEngine.Object.DestroyImmediate(collider);
            }
        }

        private static CraftingStation Station(ZNetScene scene, string prefab)
        {
            GameObject station = scene.GetPrefab(prefab);
            return station != null ? station.GetComponent<CraftingStation>() : null;
        }

        private static void Register(ZNetScene scene)
        {
            // The Contains check keeps a repeated Install from adding a template twice, while the
            // hash entry is simply overwritten.
            foreach (GameObject prefab in Prefabs.Values)
            {
                if (!scene.m_prefabs.Contains(prefab))
                {
                    scene.m_prefabs.Add(prefab);
                }

                scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }

            // Without Grindstones, and with nothing else under its feeder name, that name resolves
            // to the feed barrel so saved feeders still load.
            int feederHash = "grindstone_feeder".GetStableHashCode();
            // Once the alias is set, ContainsKey is true and it is left alone. A feeder prefab
            // that another mod registered first is also left alone.
            if (!Chainloader.PluginInfos.ContainsKey(GrindstoneGuid) && !scene.m_namedPrefabs.ContainsKey(feederHash)
                && Prefabs.TryGetValue("shepherd_feed_barrel", out GameObject barrel))
            {
                scene.m_namedPrefabs[feederHash] = barrel;
            }
        }

        /// <summary>
        /// A call without force only rewrites pieces whose recipe text changed; for example, an
        /// unchanged plank recipe is skipped. Missing or destroyed templates are skipped in either
        /// case.
        /// </summary>
        public static void ApplyRecipes(bool force = false)
        {
            foreach (TroughPiece definition in TroughCatalog.Pieces)
            {
                if (!Prefabs.TryGetValue(definition.Prefab, out GameObject prefab) || prefab == null)
                {
                    continue;
                }

                string text = RecipeText(definition);
                if (!force && AppliedRecipes.TryGetValue(definition.Prefab, out string applied) && applied == text)
                {
                    continue;
                }

                prefab.GetComponent<Piece>().m_resources = Requirements(text);
                AppliedRecipes[definition.Prefab] = text;
            }
        }

        /// <summary>
        /// The feed barrel reads the companion feeder setting, the plank trough reads the plank
        /// setting, and any other piece reads the stone setting; an unbound setting falls back to
        /// the catalog default.
        /// </summary>
        private static string RecipeText(TroughPiece definition)
        {
            if (definition.Prefab == "shepherd_feed_barrel")
            {
                return HusbandryCompanionSettings.FeederRecipe?.Value ?? definition.DefaultRecipe;
            }

            return definition.Prefab == "shepherd_trough_plank"
                ? (ShepherdSettings.PlankRecipe?.Value ?? definition.DefaultRecipe)
                : (ShepherdSettings.StoneRecipe?.Value ?? definition.DefaultRecipe);
        }

        /// <summary>
        /// The parser is told which item names resolve, and each entry is resolved again here. Each
        /// requirement costs entry.Amount, adds nothing per level, and is refunded when the piece
        /// is taken down.
        /// </summary>
        private static Piece.Requirement[] Requirements(string text)
        {
            List<Piece.Requirement> result = new List<Piece.Requirement>();
            foreach (RecipeEntry entry in TroughRecipe.Parse(text, name => Item(name) != null))
            {
                ItemDrop drop = Item(entry.Item);
                if (drop == null)
                {
                    continue;
                }

                result.Add(new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = entry.Amount,
                    m_amountPerLevel = 0,
                    m_recover = true
                });
            }

            return result.ToArray();
        }

        /// <summary>
        /// ObjectDB items are checked first, then scene prefabs; a prefab without an ItemDrop
        /// counts as not found.
        /// </summary>
        private static ItemDrop Item(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return null;
            }

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (prefab == null && ZNetScene.instance != null)
            {
                prefab = ZNetScene.instance.GetPrefab(prefabName);
            }

            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        /// <summary>
        /// Does nothing when the hammer or its piece table is missing; the Contains check keeps
        /// repeated installs from adding duplicates.
        /// </summary>
        private static void AddToHammer(ObjectDB database)
        {
            GameObject hammerPrefab = database.GetItemPrefab(HammerItem);
            ItemDrop hammerItem = hammerPrefab != null ? hammerPrefab.GetComponent<ItemDrop>() : null;
            PieceTable table = hammerItem != null ? hammerItem.m_itemData.m_shared.m_buildPieces : null;
            if (table == null)
            {
                return;
            }

            foreach (GameObject prefab in Prefabs.Values)
            {
                if (!table.m_pieces.Contains(prefab))
                {
                    table.m_pieces.Add(prefab);
                }
            }
        }

        /// <summary>
        /// Created on first use, inactive, and kept across scene loads; Unity's null check means a
        /// destroyed holder is made again.
        /// </summary>
        private static GameObject Holder
        {
            get
            {
                if (holder != null)
                {
                    return holder;
                }

                holder = new GameObject("Shepherd_Prefabs");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                return holder;
            }
        }

        /// <summary>
        /// A missing level setting counts as 0, and a missing player or an inactive skill counts as
        /// skill 0; TroughGate makes the final decision.
        /// </summary>
        public static bool MayBuild(Player player)
        {
            if (!NativeFeeding.ProductActive)
            {
                return false;
            }

            float level = HusbandryCompanionSettings.FeederLevel?.Value ?? 0f;
            float skill = player != null && HusbandrySkill.Active ? HusbandrySkill.Of(player) : 0;
            return TroughGate.MayBuild(level, skill, HusbandrySkill.Active);
        }

        /// <summary>
        /// Either database may wake first, so both Awake patches run Install and the second one
        /// completes it.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class SceneAwake
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                NativeFeeding.Run("trough pieces", Install);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class DatabaseAwake
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                NativeFeeding.Run("trough pieces", Install);
            }
        }

        /// <summary>
        /// Only ever turns true into false, and only for trough templates the player may not build
        /// yet.
        /// </summary>
        [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class RequirementsGate
        {
            [HarmonyPostfix]
            private static void Postfix(Player __instance, Piece piece, ref bool __result)
            {
                if (__result && IsTroughPiece(piece)
                    && !NativeFeeding.Run("trough gate", p => MayBuild(p), __instance, true))
                {
                    __result = false;
                }
            }
        }

        [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
        private static class MenuGate
        {
            [HarmonyPostfix]
            private static void Postfix(PieceTable __instance, Player player)
            {
                if (NativeFeeding.Run("trough gate", p => MayBuild(p), player, true))
                {
                    return;
                }

                foreach (GameObject prefab in Prefabs.Values)
                {
                    Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                    if (piece == null)
                    {
                        continue;
                    }

                    __instance.m_availablePieces.Remove(piece);
                    foreach (List<Piece> group in __instance.m_availablePiecesByCategory)
                    {
                        group.Remove(piece);
                    }
                }
            }
        }
    }
}
