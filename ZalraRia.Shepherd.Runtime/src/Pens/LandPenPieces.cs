/*
 * Builds a buildable land-pen piece at runtime by cloning the native wood gate, adding pole and
 * beam fence geometry with colliders, and attaching a LandPenRegistration that carries the pen
 * box. Initialize stores the capacity and recipe readers, applies four Harmony patches and tries
 * Install. Install registers the prefab in the scene's prefab lists, applies the recipe and adds
 * the piece to the hammer's build table. Tick retries a missing build once a second, keeps the
 * piece enabled only while Active, and reapplies the recipe when its text changes. Shutdown
 * releases registered pens, unpatches and disables the piece.
 */
using System;
using System.Linq;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Shepherd.Pens;
using ZalraRia.Shepherd.Runtime.Feeding;
using ZalraRia.Shepherd.Runtime.Integration;
using ZalraRia.Shepherd.Runtime.Breeding;
using ZalraRia.Shepherd.Troughs;
using HarmonyLib;
using UnityEngine;
namespace ZalraRia.Shepherd.Runtime.Pens
{
    public static class LandPenPieces
    {
        private static Func<int> capacity;
        private static Func<string> recipe;
        private static Harmony harmony;
        private static GameObject holder;
        private static GameObject prefab;
        /// <summary>
        /// Set after the first logged failure so repeated errors in Install or Tick warn once; a
        /// successful Install clears it.
        /// </summary>
        private static bool failed;
        private static double retryAt;
        /// <summary>
        /// Recipe text last turned into requirements; ApplyRecipe skips work while this text is
        /// unchanged.
        /// </summary>
        private static string appliedRecipe = "";
        public static bool Active => harmony != null && Plugin.Ready && NativeFeeding.ProductActive;
        public static bool Ready => prefab != null;
        /// <summary>
        /// Uses the definition's default when no reader is set, then passes the value through
        /// LandPenDefinition.Capacity.
        /// </summary>
        internal static int Capacity => LandPenDefinition.Capacity(capacity?.Invoke() ?? LandPenDefinition.DefaultCapacity);
        public static void Initialize(Func<int> readCapacity, Func<string> readRecipe)
        {
            // Running Shutdown first lets Initialize be called again without stacking patches or
            // keeping stale readers.
            Shutdown();
            capacity = readCapacity ?? throw new ArgumentNullException(nameof(readCapacity));
            recipe = readRecipe ?? throw new ArgumentNullException(nameof(readRecipe));
            harmony = new Harmony("com.cyribex.shepherd.land_pen");
            foreach (Type type in new[] { typeof(SceneAwake), typeof(DatabaseAwake), typeof(GateHover), typeof(Requirements) })
                harmony.CreateClassProcessor(type).Patch();
            Install();
        }
        public static void Tick()
        {
            if (harmony == null)
                return;
            try
            {
                // While the prefab is missing, rebuild attempts are limited to one per second of
                // real time.
                if (prefab == null && Time.realtimeSinceStartupAsDouble >= retryAt)
                {
                    retryAt = Time.realtimeSinceStartupAsDouble + 1D;
                    Install();
                }
                if (prefab != null)
                {
                    prefab.GetComponent<Piece>().m_enabled = Active;
                    ApplyRecipe();
                }
            }
            catch (Exception error)
            {
                if (!failed)
                    Warn("land pen refresh", error);
                failed = true;
            }
        }
        public static void Shutdown()
        {
            LandPenRegistration.Clear();
            harmony?.UnpatchSelf();
            harmony = null;
            capacity = null;
            recipe = null;
            if (prefab != null)
                prefab.GetComponent<Piece>().m_enabled = false;
        }
        public static void Install()
        {
            if (harmony == null || ZNetScene.instance == null)
                return;
            try
            {
                if (prefab == null)
                    Build(ZNetScene.instance);
                if (prefab == null)
                    return;
                ZNetScene scene = ZNetScene.instance;
                // The scene's named lookup is keyed by the stable hash of the prefab name; a
                // different object already under that hash aborts installation instead of being
                // replaced.
                int hash = "shepherd_land_pen".GetStableHashCode();
                if (scene.m_namedPrefabs.TryGetValue(hash, out GameObject named) && named != prefab)
                    throw new InvalidOperationException("land pen prefab name already registered");
                if (!scene.m_prefabs.Contains(prefab))
                    scene.m_prefabs.Add(prefab);
                scene.m_namedPrefabs[hash] = prefab;
                // Without the object database, the recipe items and the hammer table cannot be
                // resolved; the ObjectDB Awake patch calls Install again later.
                if (ObjectDB.instance == null)
                    return;
                ApplyRecipe();
                PieceTable table = Item("Hammer")?.m_itemData.m_shared.m_buildPieces;
                if (table != null && !table.m_pieces.Contains(prefab))
                    table.m_pieces.Add(prefab);
                failed = false;
            }
            catch (Exception error)
            {
                if (!failed)
                    Warn("land pen installation", error);
                failed = true;
            }
        }
        private static void Build(ZNetScene scene)
        {
            GameObject gate = scene.GetPrefab("wood_gate");
            MeshFilter pole = scene.GetPrefab("wood_pole")?.GetComponentInChildren<MeshFilter>(true);
            MeshFilter beam = scene.GetPrefab("wood_beam")?.GetComponentInChildren<MeshFilter>(true);
            // Build needs the gate's door, network view, piece and wear components, plus pole and
            // beam meshes that have renderers and a positive, finite size.
            if (gate == null || gate.GetComponent<Door>() == null || gate.GetComponent<ZNetView>() == null || gate.GetComponent<Piece>() == null || gate.GetComponent<WearNTear>() == null || !Usable(pole) || !Usable(beam))
                throw new InvalidOperationException("native gate/wood parts missing or invalid");
            Bounds gateBox = GateBox(gate);
            // Rejects gates whose measured extent does not fit the layout below: width 1 to 5.5
            // along x, height 0.8 to 5, and depth at most 1.5 along z.
            if (gateBox.size.x < 1f || gateBox.size.x > 5.5f || gateBox.size.z > 1.5f || gateBox.size.y < .8f || gateBox.size.y > 5f)
                throw new InvalidOperationException("native gate orientation/extent is outside the measured construction bounds");
            const float width = LandPenDefinition.Width, depth = LandPenDefinition.Length, height = LandPenDefinition.RailHeight, halfX = 3f;
            // The gate sits in the front wall, and each front segment runs from the edge of the
            // opening to the side wall at halfX 3. Example: a 2-wide gate gives opening 1 and post
            // 2, so each front segment is centered 2 from the gate center.
            float opening = gateBox.size.x / 2f, post = halfX - opening, cx = gateBox.center.x, cz = gateBox.center.z, bottom = gateBox.min.y;
            // The holder is inactive and survives scene loads, so the template clone under it
            // stays inert and persistent.
            if (holder == null)
            {
                holder = new GameObject("Shepherd_LandPen_Prefabs");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            GameObject root = UnityEngine.Object.Instantiate(gate, holder.transform, false);
            root.name = "shepherd_land_pen";
            try
            {
                Piece piece = root.GetComponent<Piece>();
                piece.m_name = ShepherdText.Token("piece_land_pen");
                piece.m_description = ShepherdText.Token("piece_land_pen_description");
                piece.m_category = Piece.PieceCategory.Furniture;
                piece.m_craftingStation = scene.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>();
                root.GetComponent<Door>().m_name = piece.m_name;
                // For each side this adds corner poles at the front and back, a side fence along
                // z, and a front segment beside the gate.
                foreach (float sx in new[] { -1f, 1f })
                {
                    foreach (float sz in new[] { cz, cz + depth })
                    {
                        Member(root.transform, pole, new Vector3(cx + sx * halfX, bottom + height / 2f, sz), Vector3.up, height, .16f);
                    }
                    Fence(root.transform, beam, new Vector3(cx + sx * halfX, bottom + height / 2f, cz + depth / 2f), depth, height, true);
                    Fence(root.transform, beam, new Vector3(cx + sx * (opening + post / 2f), bottom + height / 2f, cz), post, height, false);
                }
                Fence(root.transform, beam, new Vector3(cx, bottom + height / 2f, cz + depth), width, height, false);
                var reg = root.AddComponent<LandPenRegistration>();
                // Pen volume in the gate's local space, centered 1.5 above the gate bottom and
                // halfway into the depth.
                reg.LocalBox = new Bounds(new Vector3(cx, bottom + 1.5f, cz + depth / 2f), new Vector3(width, LandPenDefinition.Height, depth));
                prefab = root;
            }
            catch
            {
                // A partly built clone is destroyed so prefab stays null and Tick can retry.
                UnityEngine.Object.Destroy(root);
                throw;
            }
        }
        /// <summary>
        /// Transforms the eight corners of each usable mesh's bounds into the gate root's space and
        /// grows a box around them. Throws when no mesh was usable or the result is not finite.
        /// </summary>
        private static Bounds GateBox(GameObject source)
        {
            Bounds box = new Bounds();
            bool first = true;
            foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!Usable(filter))
                    continue;
                Bounds mesh = filter.sharedMesh.bounds;
                foreach (float x in new[] { mesh.min.x, mesh.max.x })
                    foreach (float y in new[] { mesh.min.y, mesh.max.y })
                        foreach (float z in new[] { mesh.min.z, mesh.max.z })
                        {
                            Vector3 point = source.transform.InverseTransformPoint(filter.transform.TransformPoint(new Vector3(x, y, z)));
                            if (first)
                            {
                                box = new Bounds(point, Vector3.zero);
                                first = false;
                            }
                            else
                                box.Encapsulate(point);
                        }
            }
            if (first || !Finite(box.center) || !Finite(box.size))
                throw new InvalidOperationException("native gate geometry unavailable");
            return box;
        }
        private static bool Finite(Vector3 v) => !float.IsNaN(v.x) && !float.IsInfinity(v.x) && !float.IsNaN(v.y) && !float.IsInfinity(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.z);
        private static bool Usable(MeshFilter filter) => filter != null && filter.sharedMesh != null && filter.GetComponent<MeshRenderer>() != null && Finite(filter.sharedMesh.bounds.size) && filter.sharedMesh.bounds.size.x > 0f && filter.sharedMesh.bounds.size.y > 0f && filter.sharedMesh.bounds.size.z > 0f;
        internal static ItemDrop Item(string name) => ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>();
        private static void Member(Transform parent, MeshFilter source, Vector3 center, Vector3 direction, float length, float thickness)
        {
            Mesh mesh = source.sharedMesh;
            Bounds b = mesh.bounds;
            // The mesh's longest axis becomes the length axis; ties prefer x, then y.
            int axis = b.size.x >= b.size.y && b.size.x >= b.size.z ? 0 : (b.size.y >= b.size.z ? 1 : 2);
            Vector3 local = axis == 0 ? Vector3.right : (axis == 1 ? Vector3.up : Vector3.forward);
            // The cross-section is scaled to the thickness and the length axis to the requested
            // length. Example: a 0.2 x 4 x 0.2 pole mesh with length 2 and thickness 0.16 scales
            // to 0.8, 0.5, 0.8.
            Vector3 scale = new Vector3(thickness / b.size.x, thickness / b.size.y, thickness / b.size.z);
            scale[axis] = length / b.size[axis];
            GameObject child = new GameObject("Shepherd pen wood");
            child.transform.SetParent(parent, false);
            // The rotation turns the length axis onto direction, and the position subtracts the
            // scaled, rotated mesh center so the member is centered on center.
            child.transform.localRotation = Quaternion.FromToRotation(local, direction);
            child.transform.localScale = scale;
            child.transform.localPosition = center - child.transform.localRotation * Vector3.Scale(b.center, scale);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            child.AddComponent<MeshRenderer>().sharedMaterials = source.GetComponent<MeshRenderer>().sharedMaterials;
        }
        private static void Fence(Transform parent, MeshFilter mesh, Vector3 center, float length, float height, bool alongZ)
        {
            Vector3 direction = alongZ ? Vector3.forward : Vector3.right;
            // Two rails sit a quarter of the height above and below the center, and one box
            // collider on the piece layer spans the full height.
            Member(parent, mesh, center + Vector3.up * height * .25f, direction, length, .14f);
            Member(parent, mesh, center - Vector3.up * height * .25f, direction, length, .14f);
            GameObject collision = new GameObject("Shepherd pen collision");
            collision.transform.SetParent(parent, false);
            collision.layer = LayerMask.NameToLayer("piece");
            collision.transform.localPosition = center;
            collision.AddComponent<BoxCollider>().size = alongZ ? new Vector3(.14f, height, length) : new Vector3(length, height, .14f);
        }
        private static void ApplyRecipe()
        {
            if (prefab == null || ObjectDB.instance == null)
                return;
            string value = recipe?.Invoke() ?? "Wood:30, Resin:4";
            // Requirements are also rebuilt when the current list is empty, even if the text is
            // unchanged.
            if (appliedRecipe == value && prefab.GetComponent<Piece>().m_resources.Length != 0)
                return;
            // Parses with a known-item check, drops entries naming items the database lacks, and
            // builds recoverable requirements.
            Piece.Requirement[] resources = TroughRecipe.Parse(value, name => Item(name) != null)
                .Where(entry => Item(entry.Item) != null)
                .Select(entry => new Piece.Requirement { m_resItem = Item(entry.Item), m_amount = entry.Amount, m_recover = true })
                .ToArray();
            // An empty result leaves the old requirements and appliedRecipe unchanged, so the next
            // call tries again.
            if (resources.Length == 0)
                throw new InvalidOperationException("land pen recipe has no native materials");
            prefab.GetComponent<Piece>().m_resources = resources;
            appliedRecipe = value;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private sealed class SceneAwake
        {
            [HarmonyPostfix]
            private static void Postfix() => Install();
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private sealed class DatabaseAwake
        {
            [HarmonyPostfix]
            private static void Postfix() => Install();
        }

        [HarmonyPatch(typeof(Door), nameof(Door.GetHoverText))]
        private sealed class GateHover
        {
            [HarmonyPostfix]
            private static void Postfix(Door __instance, ref string __result)
            {
                // Capacity is appended only to doors that carry a pen registration, and only while
                // the feature is active.
                if (!Active || __instance.GetComponent<LandPenRegistration>() == null)
                    return;
                __result += "\n" + ShepherdLocalization.Format("land_pen_capacity", Capacity);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private sealed class Requirements
        {
            [HarmonyPostfix]
            private static void Postfix(Piece piece, ref bool __result)
            {
                // Makes the land pen unbuildable while inactive, whatever materials the player
                // carries.
                if (prefab != null && piece == prefab.GetComponent<Piece>() && !Active)
                    __result = false;
            }
        }

        internal static void Warn(string context, Exception error)
        {
            NativeFeeding.Warn(context + ": " + error.GetType().Name + ": " + error.Message);
        }
    }
}
