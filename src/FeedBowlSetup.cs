/*
 * Builds buildable feeding bowls by cloning the wooden chest prefab, stripping its children, root
 * colliders and LOD group, then adding new model, collider, food and optional band children and
 * reconfiguring its Container, WearNTear and Piece. Register and RegisterLate create or reuse each
 * type's prefab and put it on the hammer's piece table. Independently, LoadModel takes a bucket
 * mesh from a zone location and measures its floor and inner wall, and Reapply lays that model out
 * on every prefab and live bowl and renders icons. The static mesh, materials, measured fractions
 * and band-mesh cache are shared by all of these. IsAllowedFood lazily builds and caches a set of
 * food name tokens, which Register clears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace TameableAnimals
{
    // Buildable feeding bowls: storage pieces that hold food for tamed animals.
    internal static class FeedBowlSetup
    {
        /// <summary>
        /// Read from the config entry on every access, so a changed setting only matters the next
        /// time Register or another caller checks it.
        /// </summary>
        internal static bool Enabled => TameableAnimalsPlugin.FeedBowlEnabled.Value;

        /// <summary>
        /// Zone location searched by FindSourceModel; the first location with this exact prefab
        /// name is the only one examined.
        /// </summary>
        private const string SourceLocation = "Hildir_camp";
        /// <summary>
        /// Object inside that location whose mesh and materials become the bowl model.
        /// </summary>
        private const string SourceObject = "fi_vil_container_bucket01";
        /// <summary>
        /// Base prefab to clone; it must carry Container, Piece and WearNTear, all of which are
        /// reconfigured.
        /// </summary>
        private const string ChestPrefab = "piece_chest_wood";
        /// <summary>
        /// Item size is MinItemSize + MinWidth * ItemSizeFactor; a bowl 2.0 wide gives 0.15 + 0.16
        /// = 0.31.
        /// </summary>
        private const float ItemSizeFactor = 0.08f;
        private const float MinItemSize = 0.15f;
        private static FeedBowlType[] s_types;
        private static Mesh s_mesh;
        private static Material[] s_materials;
        /// <summary>
        /// Null means "not built yet"; GetAllowedFoods fills it and Register resets it.
        /// </summary>
        private static HashSet<string> s_allowedFoods;
        /// <summary>
        /// Set only when MeasureMesh found usable bounds; reported in the debug log.
        /// </summary>
        private static bool s_measured;

        internal static FeedBowlType[] Types
        {
            get
            {
                // Created once; Scale and Recipe hold config entries whose Value is read later, so
                // ComputeLayout picks up a changed scale without recreating these objects. Each
                // type's Prefab field survives between registrations. The small bowl is a 1x1
                // container, the large one 3x1 with a tint and a bronze band.
                s_types ??= new[]
                {
                    new FeedBowlType { PrefabName = "TA_FeedBowlSmall", NameToken = "$ta_piece_feedbowl_small",
                        DescriptionToken = "$ta_piece_feedbowl_desc",
                        Width = 1, Height = 1, Scale = TameableAnimalsPlugin.SmallBowlScale,
                        Recipe = TameableAnimalsPlugin.SmallBowlRecipe,
                        BaseRimHeight = 0.55f, SampleFood = "Carrot", IconFrame = 0.7f, IconFill = 0.15f },
                    new FeedBowlType { PrefabName = "TA_FeedBowl", NameToken = "$ta_piece_feedbowl_large",
                        DescriptionToken = "$ta_piece_feedbowl_desc",
                        Width = 3, Height = 1, Scale = TameableAnimalsPlugin.LargeBowlScale,
                        Recipe = TameableAnimalsPlugin.LargeBowlRecipe,
                        BaseRimHeight = 0.55f, SampleFood = "Turnip", IconFrame = 1f, IconFill = 0.8f,
                        WoodTint = new Color(0.72f, 0.50f, 0.38f),
                        BronzeBand = true },
                };
                return s_types;
            }
        }

        /// <summary>
        /// Linear search by prefab name; returns null for anything that is not a bowl type.
        /// </summary>
        internal static FeedBowlType GetType(string prefabName)
        {
            foreach (FeedBowlType type in Types)
            {
                if (type.PrefabName == prefabName)
                {
                    return type;
                }
            }
            return null;
        }

        internal static void Register(List<GameObject> prefabs)
        {
            // Cleared even when disabled, so the food set is rebuilt against the current scene and
            // settings on the next lookup.
            s_allowedFoods = null;
            if (!Enabled)
            {
                return;
            }
            foreach (FeedBowlType type in Types)
            {
                // Returns the prefab cached on the type when one exists; null when the chest
                // cannot be found, in which case the type is skipped.
                GameObject prefab = GetOrCreatePrefab(type, prefabs);
                if (prefab == null)
                {
                    continue;
                }
                // Guards against adding the same prefab twice when registration runs more than
                // once.
                if (!prefabs.Contains(prefab))
                {
                    prefabs.Add(prefab);
                }
                AddToHammer(prefabs, prefab);
            }
        }

        internal static void RegisterLate(ZNetScene scene)
        {
            // Register appends to the scene's prefab list; the named lookup is keyed by the stable
            // hash of the name, so each bowl is written there too, overwriting any older entry.
            Register(scene.m_prefabs);
            foreach (FeedBowlType type in Types)
            {
                if (type.Prefab != null)
                {
                    scene.m_namedPrefabs[type.PrefabName.GetStableHashCode()] = type.Prefab;
                }
            }
        }

        private static GameObject GetOrCreatePrefab(FeedBowlType type, List<GameObject> prefabs)
        {
            // Once created, a prefab is reused as is, so the container size, recipe and
            // placeholder icon set below are only applied the first time.
            if (type.Prefab != null)
            {
                return type.Prefab;
            }

            GameObject source = prefabs.Find(p => p != null && p.name == ChestPrefab);
            Container sourceContainer = source ? source.GetComponentInChildren<Container>(true) : null;
            // All three components are configured further down without null checks, so the chest
            // is rejected unless every one of them exists.
            if (sourceContainer == null || source.GetComponent<Piece>() == null || source.GetComponent<WearNTear>() == null)
            {
                TameableAnimalsPlugin.Log.LogWarning("Could not create the feeding bowl: " + ChestPrefab + " not found.");
                return null;
            }

            // Cloned under the prefab holder with local coordinates kept.
            GameObject bowl = UnityEngine.Object.Instantiate(source, CreatureSetup.GetPrefabHolder().transform, false);
            bowl.name = type.PrefabName;

            // Iterates backwards because destroying shifts child indices; DestroyImmediate removes
            // them now, so later transform.Find lookups only see the new children.
            for (int i = bowl.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(bowl.transform.GetChild(i).gameObject);
            }

            // The root colliders go; the box on the "collider" child replaces them.
            foreach (Collider collider in bowl.GetComponents<Collider>())
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            // The LOD group would still point at renderers of the deleted children.
            LODGroup lodGroup = bowl.GetComponent<LODGroup>();
            if (lodGroup != null)
            {
                UnityEngine.Object.DestroyImmediate(lodGroup);
            }

            // New children share the chest's layer.
            int layer = source.layer;
            // These child names are lookup keys: ApplyModel, EnsureModel and RenderPreview find
            // "model", "band" and "collider" with transform.Find.
            GameObject model = NewChild(bowl.transform, "model", layer);
            model.AddComponent<MeshFilter>();
            model.AddComponent<MeshRenderer>();
            NewChild(bowl.transform, "collider", layer).AddComponent<BoxCollider>();
            // Created empty as a holder for food objects.
            NewChild(bowl.transform, "food", layer);
            // Only types with BronzeBand get a band child; ApplyModel treats a missing band as "no
            // band".
            if (type.BronzeBand)
            {
                GameObject band = NewChild(bowl.transform, "band", layer);
                band.AddComponent<MeshFilter>();
                band.AddComponent<MeshRenderer>();
            }

            // The chest normally carries its Container on the root; if not, one is added and the
            // background and open/close effects are copied from the container found earlier on a
            // child.
            Container container = bowl.GetComponent<Container>();
            if (container == null)
            {
                container = bowl.AddComponent<Container>();
                container.m_bkg = sourceContainer.m_bkg;
                container.m_openEffects = sourceContainer.m_openEffects;
                container.m_closeEffects = sourceContainer.m_closeEffects;
            }
            // IsFeedBowlInventory recognises bowl inventories by comparing against NameToken, so
            // this name and that check must stay in step.
            container.m_name = type.NameToken;
            container.m_width = type.Width;
            container.m_height = type.Height;
            // The chest's lid objects were deleted with its children, so open and closed visuals
            // are cleared.
            container.m_open = null;
            container.m_closed = null;
            // An empty drop table makes new bowls start empty; bowls are kept when emptied and can
            // be opened by anyone.
            container.m_defaultItems = new DropTable();
            container.m_autoDestroyEmpty = false;
            container.m_privacy = Container.PrivacySetting.Public;

            // All damage states point at the single model, so wear never swaps visuals; the wet,
            // snow and fragment references belonged to the deleted children.
            WearNTear wnt = bowl.GetComponent<WearNTear>();
            wnt.m_new = model;
            wnt.m_worn = model;
            wnt.m_broken = model;
            wnt.m_wet = null;
            wnt.m_snow = null;
            wnt.m_snowWorn = null;
            wnt.m_snowBroken = null;
            wnt.m_fragmentRoots = null;
            wnt.m_autoCreateFragments = false;
            wnt.m_nonSolidRenderers = new List<Renderer>();

            // Built as furniture that gives no comfort.
            Piece piece = bowl.GetComponent<Piece>();
            piece.m_name = type.NameToken;
            piece.m_description = type.DescriptionToken;
            piece.m_category = Piece.PieceCategory.Furniture;
            piece.m_comfort = 0;
            piece.m_comfortGroup = Piece.ComfortGroup.None;
            piece.m_comfortObject = null;
            // Requirements come from the config string at creation time only.
            piece.m_resources = ParseRecipe(type, prefabs);
            // Placeholder icon taken from the sample food's first icon; RenderIcon replaces it
            // once the model is loaded.
            GameObject sample = prefabs.Find(p => p != null && p.name == type.SampleFood);
            ItemDrop sampleItem = sample ? sample.GetComponent<ItemDrop>() : null;
            if (sampleItem != null && sampleItem.m_itemData.m_shared.m_icons.Length > 0)
            {
                piece.m_icon = sampleItem.m_itemData.m_shared.m_icons[0];
            }

            bowl.AddComponent<FeedBowl>();
            // Stored before layout so Reapply can find and update this prefab later.
            type.Prefab = bowl;

            // When the model was already loaded before this prefab existed, the layout and model
            // are applied now; the icon is only rendered by Reapply.
            if (s_mesh != null)
            {
                ComputeLayout(type);
                ApplyModel(type, bowl);
            }

            return bowl;
        }

        /// <summary>
        /// Parenting without keeping world position leaves the child at the parent's origin with
        /// identity local rotation and unit scale.
        /// </summary>
        private static GameObject NewChild(Transform parent, string name, int layer)
        {
            GameObject child = new GameObject(name) { layer = layer };
            child.transform.SetParent(parent, false);
            return child;
        }

        /// <summary>
        /// Parses "Item:amount" pairs separated by commas, e.g. "Wood:10, Resin:2" gives two
        /// requirements. Entries without exactly one colon or with a non-integer amount are skipped
        /// silently; unknown items are logged and skipped. The cost does not rise with level, and
        /// m_recover is set on each requirement.
        /// </summary>
        private static Piece.Requirement[] ParseRecipe(FeedBowlType type, List<GameObject> prefabs)
        {
            List<Piece.Requirement> requirements = new List<Piece.Requirement>();
            // A null setting is treated as empty; an empty string splits into one empty entry,
            // which fails the pair check, giving an empty array.
            foreach (string entry in (type.Recipe.Value ?? "").Split(','))
            {
                string[] pair = entry.Split(':');
                if (pair.Length != 2 || !int.TryParse(pair[1].Trim(), out int amount))
                {
                    continue;
                }
                string itemName = pair[0].Trim();
                // Names are trimmed and matched exactly against prefab names.
                GameObject item = prefabs.Find(p => p != null && p.name == itemName);
                ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    TameableAnimalsPlugin.Log.LogWarning("Unknown feeding bowl ingredient: " + itemName);
                    continue;
                }
                requirements.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_amountPerLevel = 0, m_recover = true });
            }
            return requirements.ToArray();
        }

        private static void AddToHammer(List<GameObject> prefabs, GameObject bowl)
        {
            // The build table comes from the hammer's ItemDrop; a missing hammer or table only
            // logs a warning.
            GameObject hammer = prefabs.Find(p => p != null && p.name == "Hammer");
            PieceTable pieces = hammer
                ? hammer.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces
                : null;
            if (pieces == null)
            {
                TameableAnimalsPlugin.Log.LogWarning("Could not add the feeding bowl to the hammer.");
                return;
            }
            // Re-registering creates prefabs with the same name again; only the latest
            // copy stays in the table.
            pieces.m_pieces.RemoveAll(p => p == null || (p.name == bowl.name && p != bowl));
            // Added once, after stale same-name copies were removed.
            if (!pieces.m_pieces.Contains(bowl))
            {
                pieces.m_pieces.Add(bowl);
            }
        }

        /// <summary>
        /// The mesh search runs only until it succeeds; later calls skip straight to Reapply. On
        /// failure nothing is reapplied and the bowls keep an empty model.
        /// </summary>
        internal static void LoadModel(List<ZoneSystem.ZoneLocation> locations)
        {
            if (s_mesh == null && !FindSourceModel(locations))
            {
                TameableAnimalsPlugin.Log.LogWarning("Could not find the bowl model (" + SourceObject + " in " + SourceLocation + ").");
                return;
            }
            Reapply();
        }

        /// <summary>
        /// Returns false as soon as the first matching location lacks the mesh or renderer; other
        /// locations with the same name are not tried.
        /// </summary>
        private static bool FindSourceModel(List<ZoneSystem.ZoneLocation> locations)
        {
            foreach (ZoneSystem.ZoneLocation location in locations)
            {
                if (location.m_prefabName != SourceLocation)
                {
                    continue;
                }
                // The asset reference is loaded before Asset is read.
                location.m_prefab.Load();
                GameObject holder = location.m_prefab.Asset;
                Transform transform = holder ? BearSaddle.FindDeep(holder.transform, SourceObject) : null;
                MeshFilter filter = transform ? transform.GetComponent<MeshFilter>() : null;
                MeshRenderer renderer = transform ? transform.GetComponent<MeshRenderer>() : null;
                if (filter == null || filter.sharedMesh == null || renderer == null)
                {
                    return false;
                }
                s_mesh = filter.sharedMesh;
                s_materials = renderer.sharedMaterials;
                // Rotation of the object relative to the location root, snapped to multiples of 90
                // degrees on x and z with the yaw dropped, so the bowl stands upright facing a
                // fixed way. For example an x angle of 270.3 gives 270.3 / 90 = 3.003, which
                // rounds to 3, so x becomes 270.
                Vector3 euler = (Quaternion.Inverse(holder.transform.rotation) * transform.rotation).eulerAngles;
                s_sourceRotation = Quaternion.Euler(
                    Mathf.Round(euler.x / 90f) * 90f, 0f, Mathf.Round(euler.z / 90f) * 90f);
                // Sign dropped so a mirrored source does not flip the model.
                s_sourceScale = Abs(transform.lossyScale);
                // Measured right away so ComputeLayout can use the new fractions.
                MeasureMesh();
                return true;
            }
            return false;
        }

        // Works out where the bowl's floor and inner wall are in the mesh.
        private static void MeasureMesh()
        {
            // Reset first; an unreadable mesh leaves the previous fractions (initially the fixed
            // fallbacks) in place.
            s_measured = false;
            if (!s_mesh.isReadable)
            {
                return;
            }
            // The same rotation and scale the model gets before user scaling, so every measurement
            // is taken in upright space.
            Matrix4x4 upright = Matrix4x4.TRS(Vector3.zero, s_sourceRotation, s_sourceScale);
            Vector3[] vertices = s_mesh.vertices;
            Bounds bounds = GetBounds(s_mesh.bounds, upright);
            // Radius is half the narrower horizontal side of the upright bounds.
            float radius = Mathf.Min(bounds.size.x, bounds.size.z) * 0.5f;
            float height = bounds.size.y;
            // A flat, hairline or empty mesh leaves s_measured false.
            if (vertices.Length == 0 || height <= 0.0001f || radius <= 0.0001f)
            {
                return;
            }

            // Floor: the highest point below the center, near the axis.
            float floor = float.MinValue;
            // Vertices within 45% of the radius from the vertical axis and below the center count;
            // if none qualify, floor stays at MinValue and the floor fraction is not changed.
            foreach (Vector3 vertex in vertices)
            {
                Vector3 p = upright.MultiplyPoint3x4(vertex) - bounds.center;
                if (new Vector2(p.x, p.z).magnitude < radius * 0.45f && p.y < 0f)
                {
                    floor = Mathf.Max(floor, p.y);
                }
            }

            // Inner wall: the smallest distance from the axis between a point above
            // the floor and a point below the rim.
            float innerRadius = float.MaxValue;
            // Only vertices between 15% of the height above the floor and 10% of the height below
            // the top count, which skips the floor and the rim.
            foreach (Vector3 vertex in vertices)
            {
                Vector3 p = upright.MultiplyPoint3x4(vertex) - bounds.center;
                if (p.y > floor + height * 0.15f && p.y < bounds.extents.y - height * 0.10f)
                {
                    innerRadius = Mathf.Min(innerRadius, new Vector2(p.x, p.z).magnitude);
                }
            }

            if (floor > float.MinValue)
            {
                // Converts a center-relative height to a fraction from the bottom: with extents.y
                // 0.5, height 1 and floor -0.3, the fraction is (-0.3 + 0.5) / 1 = 0.2.
                s_floorFraction = Mathf.Clamp01((floor + bounds.extents.y) / height);
            }
            // An inner radius under 30% of the outer radius is ignored; radius 0.5 and inner
            // radius 0.42 give 0.84.
            if (innerRadius < float.MaxValue && innerRadius > radius * 0.3f)
            {
                s_innerRadiusFraction = Mathf.Clamp01(innerRadius / radius);
            }
            // Set even when one or both fractions kept their previous values.
            s_measured = true;
        }

        // Computes the scale and position of the bowl model and the measurements
        // used to place the food.
        private static void ComputeLayout(FeedBowlType type)
        {
            // User scale is clamped to 0.2..5.
            float userScale = Mathf.Clamp(type.Scale.Value, 0.2f, 5f);

            // Upright bounds at the source scale; their height feeds the upright-axis scale below.
            Bounds upright = GetBounds(s_mesh.bounds,
                Matrix4x4.TRS(Vector3.zero, s_sourceRotation, s_sourceScale));

            // Height grows with the square root of the user scale, so wider bowls stay low: scale
            // 4 gives a rim of 0.55 * 2 = 1.1 while the width grows fourfold.
            float rimHeight = type.BaseRimHeight * Mathf.Sqrt(userScale);

            // Start from uniform scaling on every axis.
            Vector3 modelScale = s_sourceScale * userScale;
            // Replaces the scale of the local axis that stands upright so the upright height equals
            // rimHeight exactly, independent of the source mesh's height; the 0.0001 floor avoids
            // dividing by zero on a flat mesh.
            modelScale = Vector3.Scale(modelScale, Vector3.one - SourceUp) +
                Vector3.Scale(s_sourceScale, SourceUp) * (rimHeight / Mathf.Max(0.0001f, upright.size.y));

            // Bounds with the final scale, used for placement and all food measurements.
            Bounds scaled = GetBounds(s_mesh.bounds,
                Matrix4x4.TRS(Vector3.zero, s_sourceRotation, modelScale));

            type.ModelScale = modelScale;
            // Centered on x/z and placed on the ground on its bottom face.
            type.ModelPosition = new Vector3(-scaled.center.x, -scaled.min.y, -scaled.center.z);
            type.ModelBounds = new Bounds(scaled.center + type.ModelPosition, scaled.size);
            // Diameter uses the wider horizontal side, MinWidth the narrower one.
            type.Diameter = Mathf.Max(scaled.size.x, scaled.size.z);
            type.MinWidth = Mathf.Min(scaled.size.x, scaled.size.z);
            type.RimHeight = scaled.size.y;
            // Floor height and inner radius scale the measured fractions; MinWidth 1.2 with
            // fraction 0.8 gives an inner radius of 0.48.
            type.FloorHeight = type.RimHeight * s_floorFraction;
            type.InnerRadius = type.MinWidth * 0.5f * s_innerRadiusFraction;
            type.ItemSize = MinItemSize + type.MinWidth * ItemSizeFactor;
            // Cleared so no slots from the previous layout remain.
            type.Slots = null;
            // New material copies are made on every layout call; an untinted, non-metallic type
            // gets the shared originals back.
            type.Materials = TintMaterials(s_materials, type.WoodTint, type.PrefabName);
            type.BandMaterials = type.BronzeBand
                ? TintMaterials(s_materials, BronzeColor, type.PrefabName + "_band", metallic: true)
                : null;
        }

        // The band: the outer wall of the model's largest connected piece, clipped
        // at BandHeight of the bowl's height.
        private static Mesh GetBandMesh()
        {
            // Computed at most once; the flag is set before any work, so a null result is cached
            // too. The band does not depend on bowl type, only on the shared mesh.
            if (s_bandMeshTried)
            {
                return s_bandMesh;
            }
            s_bandMeshTried = true;
            if (s_mesh == null || !s_mesh.isReadable)
            {
                return null;
            }

            Vector3[] vertices = s_mesh.vertices;
            Vector3[] normals = s_mesh.normals;
            Vector2[] uvs = s_mesh.uv;
            // Normals and UVs are optional; missing ones become up and zero for every output
            // vertex.
            bool hasNormals = normals.Length == vertices.Length;
            bool hasUvs = uvs.Length == vertices.Length;
            int[] triangles = s_mesh.triangles;

            // Vertices are welded by position so the connected pieces can be found.
            Dictionary<Vector3Int, int> weldIndex = new Dictionary<Vector3Int, int>();
            // Positions are rounded to 1/10000 of a mesh unit, so seam vertices that share a
            // position but differ in normal or UV map to one welded index; 0.12344 and 0.12341
            // both round to 1234.
            int[] weld = new int[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3Int key = Vector3Int.RoundToInt(vertices[i] * 10000f);
                if (!weldIndex.TryGetValue(key, out int component))
                {
                    component = weldIndex.Count;
                    weldIndex[key] = component;
                }
                weld[i] = component;
            }
            // Union-find forest over the welded indices; each starts as its own root.
            int[] parent = new int[weldIndex.Count];
            for (int i = 0; i < parent.Length; i++)
            {
                parent[i] = i;
            }
            // Path halving: every step points a node at its grandparent, shortening later lookups.
            int Find(int value)
            {
                while (parent[value] != value)
                {
                    parent[value] = parent[parent[value]];
                    value = parent[value];
                }
                return value;
            }
            // Joins each triangle's second and third corners under the first corner's root.
            for (int t = 0; t < triangles.Length; t += 3)
            {
                int a = Find(weld[triangles[t]]);
                parent[Find(weld[triangles[t + 1]])] = a;
                parent[Find(weld[triangles[t + 2]])] = a;
            }

            // The wall is the largest connected piece.
            Dictionary<int, int> componentSizes = new Dictionary<int, int>();
            // Component size is counted in triangles.
            for (int t = 0; t < triangles.Length; t += 3)
            {
                int component = Find(weld[triangles[t]]);
                componentSizes.TryGetValue(component, out int count);
                componentSizes[component] = count + 1;
            }
            // Ties keep the first component seen; with no triangles, wall stays -1, nothing
            // matches below and null is returned.
            int wall = -1;
            int wallSize = 0;
            foreach (KeyValuePair<int, int> pair in componentSizes)
            {
                if (pair.Value > wallSize)
                {
                    wall = pair.Key;
                    wallSize = pair.Value;
                }
            }

            Matrix4x4 upright = Matrix4x4.TRS(Vector3.zero, s_sourceRotation, s_sourceScale);
            float minHeight = float.MaxValue;
            float maxHeight = float.MinValue;
            foreach (Vector3 vertex in vertices)
            {
                float y = upright.MultiplyPoint3x4(vertex).y;
                minHeight = Mathf.Min(minHeight, y);
                maxHeight = Mathf.Max(maxHeight, y);
            }
            // With heights 0 to 0.5 and BandHeight 0.4, the cut is 0.2.
            float cut = minHeight + (maxHeight - minHeight) * BandHeight;

            List<Vector3> outVertices = new List<Vector3>();
            List<Vector3> outNormals = new List<Vector3>();
            List<Vector2> outUvs = new List<Vector2>();
            List<int> outTriangles = new List<int>();
            // Clipping a triangle with a horizontal plane yields at most four corners.
            List<(Vector3 position, Vector3 normal, Vector2 uv)> corners = new List<(Vector3, Vector3, Vector2)>(4);
            for (int t = 0; t < triangles.Length; t += 3)
            {
                if (Find(weld[triangles[t]]) != wall ||
                    !IsOuterWall(upright, vertices[triangles[t]], vertices[triangles[t + 1]], vertices[triangles[t + 2]]))
                {
                    continue;
                }

                // Where a triangle straddles the cut, only the part below it is kept.
                corners.Clear();
                // Each edge is walked in order, keeping the start corner if at or below the cut
                // and adding the crossing point when the edge crosses. For ha 0.1, hb 0.3 and cut
                // 0.2, u is 0.5. A crossing means ha differs from hb, so the division is safe.
                for (int corner = 0; corner < 3; corner++)
                {
                    int va = triangles[t + corner];
                    int vb = triangles[t + (corner + 1) % 3];
                    float ha = upright.MultiplyPoint3x4(vertices[va]).y;
                    float hb = upright.MultiplyPoint3x4(vertices[vb]).y;
                    bool aInside = ha <= cut;
                    bool bInside = hb <= cut;
                    if (aInside)
                    {
                        corners.Add((vertices[va], hasNormals ? normals[va] : Vector3.up, hasUvs ? uvs[va] : Vector2.zero));
                    }
                    if (aInside != bInside)
                    {
                        float u = (cut - ha) / (hb - ha);
                        corners.Add((
                            Vector3.Lerp(vertices[va], vertices[vb], u),
                            hasNormals ? Vector3.Lerp(normals[va], normals[vb], u).normalized : Vector3.up,
                            hasUvs ? Vector2.Lerp(uvs[va], uvs[vb], u) : Vector2.zero));
                    }
                }
                // Triangles wholly above the cut produce no corners.
                if (corners.Count < 3)
                {
                    continue;
                }

                // Corners are not shared between triangles; a fan from the first corner keeps the
                // original winding, so four corners give (0,1,2) and (0,2,3).
                int first = outVertices.Count;
                foreach ((Vector3 position, Vector3 normal, Vector2 uv) in corners)
                {
                    outVertices.Add(position);
                    outNormals.Add(normal);
                    outUvs.Add(uv);
                }
                for (int corner = 1; corner < corners.Count - 1; corner++)
                {
                    outTriangles.Add(first);
                    outTriangles.Add(first + corner);
                    outTriangles.Add(first + corner + 1);
                }
            }

            if (outTriangles.Count == 0)
            {
                return null;
            }
            // Positions stay in mesh space, so the band takes the model's rotation and a widened
            // scale.
            Mesh band = new Mesh { name = "TA_FeedBowlBand" };
            band.SetVertices(outVertices);
            band.SetNormals(outNormals);
            band.SetUVs(0, outUvs);
            band.SetTriangles(outTriangles, 0);
            band.RecalculateBounds();
            s_bandMesh = band;
            return band;
        }

        // A triangle that faces sideways and away from the center.
        private static bool IsOuterWall(Matrix4x4 upright, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 pa = upright.MultiplyPoint3x4(a);
            Vector3 pb = upright.MultiplyPoint3x4(b);
            Vector3 pc = upright.MultiplyPoint3x4(c);
            // The normal follows winding order, so outward-facing triangles point away from the
            // center.
            Vector3 normal = Vector3.Cross(pb - pa, pc - pa);
            // Degenerate triangles are never part of the band.
            if (normal.sqrMagnitude < 1e-12f)
            {
                return false;
            }
            normal.Normalize();
            // Outward is the horizontal vector from the mesh center to the centroid; the inner
            // wall faces the center, giving a negative dot product, and faces with |normal.y| of
            // 0.7 or more count as floor or rim tops.
            Vector3 center = upright.MultiplyPoint3x4(s_mesh.bounds.center);
            Vector3 outward = (pa + pb + pc) / 3f - center;
            outward.y = 0f;
            return Mathf.Abs(normal.y) < 0.7f && Vector3.Dot(new Vector3(normal.x, 0f, normal.z), outward) > 0f;
        }

        private static readonly string[] s_colorProperties = { "_Color", "_BaseColor", "_MainColor", "_TintColor" };

        // A fresh set of materials for the tint, so the other bowl is never colored
        // along with this one.
        private static Material[] TintMaterials(Material[] originals, Color tint, string suffix, bool metallic = false)
        {
            // A white, non-metallic tint returns the shared originals without copying.
            if (tint == Color.white && !metallic)
            {
                return originals;
            }
            // Null material slots stay null in the copy.
            Material[] copies = new Material[originals.Length];
            for (int i = 0; i < originals.Length; i++)
            {
                if (originals[i] == null)
                {
                    continue;
                }
                Material copy = new Material(originals[i]) { name = originals[i].name + "_" + suffix };
                foreach (string property in s_colorProperties)
                {
                    if (copy.HasProperty(property))
                    {
                        // Colors multiply channel by channel; white times (0.72, 0.50, 0.38) gives
                        // the tint itself.
                        copy.SetColor(property, copy.GetColor(property) * tint);
                    }
                }
                if (metallic)
                {
                    // For metal, the texture is swapped for plain white so the bronze tint alone
                    // sets the color.
                    if (copy.HasProperty("_MainTex"))
                    {
                        copy.SetTexture("_MainTex", Texture2D.whiteTexture);
                    }
                    if (copy.HasProperty("_Metallic"))
                    {
                        copy.SetFloat("_Metallic", Metalness);
                    }
                    if (copy.HasProperty("_Glossiness"))
                    {
                        copy.SetFloat("_Glossiness", Smoothness);
                    }
                }
                copies[i] = copy;
            }
            return copies;
        }

        // Places the model, the band and the collider of a bowl.
        private static void ApplyModel(FeedBowlType type, GameObject bowl)
        {
            // Expects the children made by GetOrCreatePrefab; it is used for prefabs, live bowls
            // and preview clones alike.
            Transform model = bowl.transform.Find("model");
            model.localPosition = type.ModelPosition;
            model.localRotation = s_sourceRotation;
            model.localScale = type.ModelScale;
            model.GetComponent<MeshFilter>().sharedMesh = s_mesh;
            // Falls back to the shared materials while the type has none yet.
            model.GetComponent<MeshRenderer>().sharedMaterials = type.Materials ?? s_materials;

            // The band uses the model's rotation and a slightly wider scale on the horizontal axes.
            Transform band = bowl.transform.Find("band");
            Mesh bandMesh = GetBandMesh();
            if (band != null)
            {
                // The band is hidden when there is no band mesh or no band materials; bowl types
                // without BronzeBand have no band child at all.
                band.gameObject.SetActive(bandMesh != null && type.BandMaterials != null);
            }
            if (band != null && bandMesh != null && type.BandMaterials != null)
            {
                // Widened 4% on the two local axes that lie flat so the band sits just outside the
                // bowl wall instead of cutting through it.
                Vector3 bandScale = Vector3.Scale(type.ModelScale, Vector3.one * 1.04f - SourceUp * 0.04f);
                // The band's bounds are recomputed at the wider scale to re-center it on x and z;
                // it keeps the model's vertical offset so both share a base.
                Bounds bounds = GetBounds(s_mesh.bounds, Matrix4x4.TRS(Vector3.zero, s_sourceRotation, bandScale));
                band.localPosition = new Vector3(-bounds.center.x, type.ModelPosition.y, -bounds.center.z);
                band.localRotation = s_sourceRotation;
                band.localScale = bandScale;
                band.GetComponent<MeshFilter>().sharedMesh = bandMesh;
                // Only the first band material is used because the band mesh has a single submesh.
                band.GetComponent<MeshRenderer>().sharedMaterials = new[] { type.BandMaterials[0] };
            }

            // The box collider matches the model's laid-out bounds exactly.
            BoxCollider collider = bowl.transform.Find("collider").GetComponent<BoxCollider>();
            collider.center = type.ModelBounds.center;
            collider.size = type.ModelBounds.size;
        }

        internal static void Reapply()
        {
            // Nothing happens until LoadModel has found a mesh.
            if (s_mesh == null)
            {
                return;
            }
            foreach (FeedBowlType type in Types)
            {
                if (type.Prefab == null)
                {
                    continue;
                }
                // Layout is recomputed from current settings, so a scale change reaches both the
                // prefab and the rendered icon.
                ComputeLayout(type);
                ApplyModel(type, type.Prefab);
                RenderIcon(type);
            }
            // Bowls that already exist are updated too.
            foreach (FeedBowl existing in FeedBowl.s_instances)
            {
                // Destroyed or untyped bowls in the instance list are skipped.
                if (existing != null && existing.Type != null)
                {
                    ApplyModel(existing.Type, existing.gameObject);
                    existing.ForceRefresh();
                }
            }
            // Debug renders follow the re-layout so they show the current state.
            if (TameableAnimalsPlugin.DebugFeedBowlRender.Value)
            {
                SaveDebugRenders();
            }
        }

        // Bowls created before the model was loaded get it here.
        internal static void EnsureModel(FeedBowl bowl)
        {
            // Only a model without a mesh is filled; bowls that already show one are left
            // unchanged.
            MeshFilter filter = bowl.transform.Find("model")?.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh == null && s_mesh != null && bowl.Type != null)
            {
                ApplyModel(bowl.Type, bowl.gameObject);
            }
        }

        private static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }

        /// <summary>
        /// Transforms all eight corners of the box and grows an axis-aligned box around them; bit 0
        /// picks x, bit 1 y and bit 2 z, so i = 5 is (max.x, min.y, max.z). Corner 0 (min) seeds
        /// the result.
        /// </summary>
        internal static Bounds GetBounds(Bounds bounds, Matrix4x4 matrix)
        {
            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            Bounds result = new Bounds(matrix.MultiplyPoint3x4(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                Vector3 corner = new Vector3(
                    (i & 1) == 0 ? min.x : max.x,
                    (i & 2) == 0 ? min.y : max.y,
                    (i & 4) == 0 ? min.z : max.z);
                result.Encapsulate(matrix.MultiplyPoint3x4(corner));
            }
            return result;
        }

        // Food for the previews: the bowl's sample food, or a mix for larger bowls,
        // filled to the given fraction of the bowl's capacity.
        private static List<KeyValuePair<GameObject, int>> SampleFood(FeedBowlType type, float fill)
        {
            List<KeyValuePair<GameObject, int>> food = new List<KeyValuePair<GameObject, int>>();
            // A capacity of 1 shows the type's sample food; any other capacity splits evenly among
            // three foods.
            string[] names = type.Capacity == 1 ? new[] { type.SampleFood } : new[] { "Turnip", "Carrot", "Raspberry" };
            foreach (string name in names)
            {
                GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null)
                {
                    // Amount is max stack x fill x capacity / food count, rounded up: stack 50,
                    // fill 0.8, capacity 3 with three foods gives 40 each. Missing prefabs or a
                    // missing scene just yield fewer entries.
                    int amount = Mathf.CeilToInt(drop.m_itemData.m_shared.m_maxStackSize * fill * type.Capacity / names.Length);
                    food.Add(new KeyValuePair<GameObject, int>(prefab, amount));
                }
            }
            return food;
        }

        private static void RenderIcon(FeedBowlType type)
        {
            // Rendered at 384 pixels, then fitted down to a 128-pixel texture using the type's
            // frame factor.
            Texture2D render = RenderPreview(type, SampleFood(type, type.IconFill), 384, false, 1f);
            Texture2D icon = render != null ? IconRenderer.FitToContent(render, 128, type.IconFrame) : null;
            if (icon != null && TameableAnimalsPlugin.DebugFeedBowlRender.Value)
            {
                File.WriteAllBytes(Path.Combine(Paths.CachePath, "TA_" + type.PrefabName + "_icon.png"), icon.EncodeToPNG());
            }
            // A failed render leaves the previous icon in place.
            if (icon != null)
            {
                // Sprite covers the whole 128x128 texture with a centered pivot and 100 pixels per
                // unit.
                type.Prefab.GetComponent<Piece>().m_icon = Sprite.Create(icon, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 100f);
            }
        }

        private static void SaveDebugRenders()
        {
            StringBuilder log = new StringBuilder("Feeding bowl layout: mesh readable=" + s_mesh.isReadable
                + " measured=" + s_measured
                + " floorFraction=" + s_floorFraction.ToString("0.000")
                + " innerRadiusFraction=" + s_innerRadiusFraction.ToString("0.000"));
            foreach (FeedBowlType type in Types)
            {
                if (type.Prefab == null)
                {
                    continue;
                }
                log.Append("\n  " + type.PrefabName
                    + ": diameter=" + type.Diameter.ToString("0.00")
                    + " minWidth=" + type.MinWidth.ToString("0.00")
                    + " rim=" + type.RimHeight.ToString("0.00")
                    + " floor=" + type.FloorHeight.ToString("0.00")
                    + " innerRadius=" + type.InnerRadius.ToString("0.00")
                    + " itemSize=" + type.ItemSize.ToString("0.00")
                    + " slots=" + FeedBowl.GetSlots(type).Count);
                // Fills 0, 5, 30 and 100 percent are rendered; side views are skipped only at 30,
                // giving seven images per type.
                foreach (float fill in new[] { 0f, 0.05f, 0.3f, 1f })
                {
                    foreach (bool side in new[] { false, true })
                    {
                        if (side && fill > 0.05f && fill < 1f)
                        {
                            continue;
                        }
                        // Files are named from the prefab name and rounded fill, e.g.
                        // "TA_TA_FeedBowl_30.png".
                        Texture2D render = RenderPreview(type, SampleFood(type, fill), 512, side, 1f);
                        string path = Path.Combine(Paths.CachePath,
                            "TA_" + type.PrefabName + "_" + Mathf.RoundToInt(fill * 100f) + (side ? "_side" : "") + ".png");
                        try
                        {
                            File.WriteAllBytes(path, render.EncodeToPNG());
                        }
                        catch (Exception e)
                        {
                            // A failed save is added to the log instead of stopping the remaining
                            // renders.
                            log.Append("\n    could not save " + path + ": " + e.Message);
                        }
                    }
                }
            }
            TameableAnimalsPlugin.Log.LogInfo(log.ToString());
        }

        private static Texture2D RenderPreview(FeedBowlType type, List<KeyValuePair<GameObject, int>> food, int size, bool side, float frame)
        {
            GameObject root = new GameObject("TA_FeedBowlPreview");
            try
            {
                // Only the visible model and band are copied into a temporary root; the container
                // and collider stay on the prefab.
                foreach (string part in new[] { "model", "band" })
                {
                    Transform source = type.Prefab.transform.Find(part);
                    if (source != null)
                    {
                        UnityEngine.Object.Instantiate(source.gameObject, root.transform, false).name = part;
                    }
                }
                Transform foodRoot = new GameObject("food").transform;
                foodRoot.SetParent(root.transform, false);
                FeedBowl.BuildFood(type, foodRoot, food);
                // Children whose names start with the foliage prefix are hidden in the preview.
                foreach (Transform child in foodRoot.GetComponentsInChildren<Transform>(true))
                {
                    if (child.name.StartsWith(FeedBowl.FoliagePrefix, StringComparison.Ordinal))
                    {
                        child.gameObject.SetActive(false);
                    }
                }
                if (side)
                {
                    // A thin slab for the side view, 1.3 diameters wide and 0.3 deep, spanning z
                    // from 0.5 to 0.8 diameters with its top at y 0.
                    GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    UnityEngine.Object.DestroyImmediate(ground.GetComponent<Collider>());
                    ground.transform.SetParent(root.transform, false);
                    ground.transform.localScale = new Vector3(type.Diameter * 1.3f, 0.01f, type.Diameter * 0.3f);
                    ground.transform.localPosition = new Vector3(0f, -0.005f, type.Diameter * 0.65f);
                }
                // The icon view is tilted 48 degrees and turned 20; the side view is tilted only
                // 8.
                return IconRenderer.Render(root, size,
                    side ? Quaternion.Euler(8f, 0f, 0f) : Quaternion.Euler(48f, 20f, 0f), frame);
            }
            catch (Exception e)
            {
                TameableAnimalsPlugin.Log.LogWarning("Could not render the feeding bowl icon: " + e);
                return null;
            }
            finally
            {
                // The temporary root is destroyed whether the render succeeded or threw; on an
                // exception null is returned.
                UnityEngine.Object.DestroyImmediate(root);
            }
        }

        internal static bool IsAllowedFood(ItemDrop.ItemData item)
        {
            HashSet<string> foods = GetAllowedFoods();
            // Matching uses the shared item name token, not the prefab name; a null item or an
            // unbuilt set gives false.
            return item != null && foods != null && foods.Contains(item.m_shared.m_name);
        }

        // Everything a tameable creature eats, plus the foods of the enabled species
        // and the extra foods from the settings.
        private static HashSet<string> GetAllowedFoods()
        {
            // Without a scene, null is returned and nothing is cached, so a later call retries.
            if (s_allowedFoods != null || ZNetScene.instance == null)
            {
                return s_allowedFoods;
            }
            HashSet<string> foods = new HashSet<string>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                MonsterAI ai = prefab ? prefab.GetComponent<MonsterAI>() : null;
                // Only prefabs with both MonsterAI and Tameable contribute their consume lists.
                if (ai == null || ai.m_consumeItems == null || prefab.GetComponent<Tameable>() == null)
                {
                    continue;
                }
                foreach (ItemDrop item in ai.m_consumeItems)
                {
                    if (item != null)
                    {
                        foods.Add(item.m_itemData.m_shared.m_name);
                    }
                }
            }
            // Foods of disabled species are added only if some other source already lists them.
            foreach (SpeciesSettings species in TameableAnimalsPlugin.AllSpecies)
            {
                if (species.Enabled.Value)
                {
                    AddPrefabNames(foods, species.Foods.Value);
                }
            }
            AddPrefabNames(foods, TameableAnimalsPlugin.FeedBowlExtraFoods.Value);
            s_allowedFoods = foods;
            return foods;
        }

        private static void AddPrefabNames(HashSet<string> names, string prefabList)
        {
            // Prefab names from the list are turned into shared item names; names that are not
            // item prefabs are dropped silently.
            foreach (string prefabName in TameableAnimalsPlugin.ParseList(prefabList))
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null)
                {
                    names.Add(drop.m_itemData.m_shared.m_name);
                }
            }
        }

        internal static bool IsFeedBowlInventory(Inventory inventory)
        {
            if (inventory == null)
            {
                return false;
            }
            foreach (FeedBowlType type in Types)
            {
                // Any inventory whose name equals a bowl's name token is treated as a bowl.
                if (inventory.m_name == type.NameToken)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Identity until FindSourceModel snaps the source rotation.
        /// </summary>
        private static Quaternion s_sourceRotation = Quaternion.identity;
        private static Vector3 s_sourceScale = Vector3.one;
        // The local axis that s_sourceRotation turns upright: 1 on that axis, 0 on the others.
        private static Vector3 SourceUp => Abs(Quaternion.Inverse(s_sourceRotation) * Vector3.up);
        // Fractions of the bowl height / inner radius where its floor and inner wall
        // are in the mesh. Fixed fallbacks until the mesh is readable and measured.
        private static float s_floorFraction = 0.30f;
        /// <summary>
        /// Used when the mesh cannot be measured; a measured value replaces each one only if its
        /// check passes.
        /// </summary>
        private static float s_innerRadiusFraction = 0.8f;

        /// <summary>
        /// Multiplied into the band materials' color properties.
        /// </summary>
        private static readonly Color BronzeColor = new Color(0.72f, 0.45f, 0.2f);
        private const float Metalness = 0.3f;
        private const float Smoothness = 0.5f;

        // The band's cut as a fraction of the bowl's height, from the bottom.
        private const float BandHeight = 0.4f;
        /// <summary>
        /// Cached result of GetBandMesh; null both before the first attempt and after a failed one.
        /// </summary>
        private static Mesh s_bandMesh;
        private static bool s_bandMeshTried;
    }
}
