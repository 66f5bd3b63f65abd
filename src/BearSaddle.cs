/*
 * Creates a bear saddle item by cloning the lox saddle item, registers it with a crafting recipe,
 * and builds a static saddle mesh on each bear instance. AttachToBear runs ComputeLayout once.
 * ComputeLayout bakes the lox saddle's skinned mesh, keeping only triangles whose vertices are
 * mainly weighted to the mount bones, and recenters it. From the two animals' body bounds it then
 * derives a base position, scale, attach point and trigger box, all held in static fields shared
 * by every bear. BuildOnInstance later copies the lox saddle object onto a bear, swaps its skinned
 * renderer for the baked mesh and calls ApplyLayout, which adds the configured scale and offsets.
 * ReapplyLayoutEverywhere repeats ApplyLayout on loaded bears after the config changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TameableAnimals
{
    // Builds a bear saddle at runtime from the lox saddle: its mesh is baked into a static mesh and fitted to the
    // bear's body. Only the parts of the mesh weighted to the saddle bones are kept.
    internal static class BearSaddle
    {
        /// <summary>
        /// AttachToBear also looks this name up in the prefab dictionary, so an item built earlier
        /// is reused rather than cloned again.
        /// </summary>
        internal const string ItemPrefabName = "SaddleBjorn";
        /// <summary>
        /// ReapplyLayoutEverywhere finds the saddle and attach objects again by these two names, so
        /// they must not clash with other objects in a bear hierarchy.
        /// </summary>
        private const string SaddleObjectName = "TA_BearSaddle";
        private const string AttachObjectName = "TA_BearSaddleAttach";

        /// <summary>
        /// Created once by GetOrCreateItem; every later call returns this same clone.
        /// </summary>
        private static GameObject s_itemPrefab;

        // Position, scale and attach offset that fit the bear at a configured scale of 1.
        private static Vector3 s_basePosition;
        private static Vector3 s_baseScale;
        private static Vector3 s_baseAttach;
        /// <summary>
        /// Set only at the end of a successful ComputeLayout. Until then ApplyLayout does nothing;
        /// afterwards ComputeLayout returns true at once without recomputing.
        /// </summary>
        private static bool s_haveLayout;

        // Follow the body animation through the spine bone.
        private const string BoneName = "Spine_01";
        /// <summary>
        /// The bone's rest pose from the bear prefab, mapping bone-local space into the Visual
        /// space. ApplyLayout multiplies by its inverse to move Visual-space poses into bone space.
        /// </summary>
        private static Matrix4x4 s_boneRestInVisual;
        /// <summary>
        /// False when the bone was not found at layout time; saddles are then parented to Visual
        /// directly.
        /// </summary>
        private static bool s_haveBone;

        /// <summary>
        /// Holds the bear trophy's first icon, or the saddle item's first icon when there is no
        /// trophy icon.
        /// </summary>
        private static Sprite s_mountIcon;
        /// <summary>
        /// Captured only after a successful layout; BuildOnInstance copies this object onto every
        /// bear and does nothing while it is null.
        /// </summary>
        private static GameObject s_loxSaddleSource;
        /// <summary>
        /// One mesh assigned as sharedMesh to every bear saddle, so all instances reference it.
        /// </summary>
        private static Mesh s_bakedMesh;
        /// <summary>
        /// Both values are in the saddle's own local space: ComputeLayout divides them by the base
        /// scale, so the box grows with the saddle transform.
        /// </summary>
        private static Vector3 s_colliderCenter;
        private static Vector3 s_colliderSize;

        internal static bool Enabled => TameableAnimalsPlugin.BearSaddleEnabled.Value;

        /// <summary>
        /// Returns the existing clone whenever there is one, ignoring the argument. Returns null
        /// only when no clone exists yet and the source is null. The clone is parented under the
        /// holder object from CreatureSetup and gets its own name and text keys.
        /// </summary>
        internal static GameObject GetOrCreateItem(GameObject loxSaddleItem)
        {
            if (s_itemPrefab != null || loxSaddleItem == null)
            {
                return s_itemPrefab;
            }

            GameObject item = UnityEngine.Object.Instantiate(loxSaddleItem, CreatureSetup.GetPrefabHolder().transform, false);
            item.name = ItemPrefabName;
            ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$ta_item_saddlebjorn";
            shared.m_description = "$ta_item_saddlebjorn_desc";
            s_itemPrefab = item;
            return item;
        }

        /// <summary>
        /// Adds the item at most once, and only when the feature is enabled and the item already
        /// exists.
        /// </summary>
        internal static void EnsureItemRegistered(List<GameObject> prefabs)
        {
            if (Enabled && s_itemPrefab != null && !prefabs.Contains(s_itemPrefab))
            {
                prefabs.Add(s_itemPrefab);
            }
        }

        /// <summary>
        /// The Contains check and AddRecipe's own check let this run again on a later database
        /// without duplicates. UpdateRegisters runs last so the database's lookups include the new
        /// item.
        /// </summary>
        internal static void RegisterInObjectDB(ObjectDB db)
        {
            if (!Enabled)
            {
                return;
            }

            // If the item was already built, the lox saddle passed here is ignored.
            GameObject item = GetOrCreateItem(db.GetItemPrefab("SaddleLox"));
            if (item == null)
            {
                return;
            }
            if (!db.m_items.Contains(item))
            {
                db.m_items.Add(item);
            }
            AddRecipe(db, item.GetComponent<ItemDrop>());
            db.UpdateRegisters();
        }

        /// <summary>
        /// The station is found by name among the crafting stations of existing recipes, so only a
        /// station already used by some recipe can be chosen. If none matches, nothing is added and
        /// nothing is logged.
        /// </summary>
        private static void AddRecipe(ObjectDB db, ItemDrop item)
        {
            // Returns early when any recipe already produces this item.
            foreach (Recipe recipe in db.m_recipes)
            {
                if (recipe != null && recipe.m_item == item)
                {
                    return; // already registered on a previous instance
                }
            }

            // Compared with the station's GameObject name. The trim keeps stray spaces in the
            // config from breaking the match.
            string stationName = TameableAnimalsPlugin.BearSaddleStation.Value.Trim();
            CraftingStation station = null;
            foreach (Recipe recipe in db.m_recipes)
            {
                if (recipe != null && recipe.m_craftingStation != null && recipe.m_craftingStation.name == stationName)
                {
                    station = recipe.m_craftingStation;
                    break;
                }
            }
            if (station == null)
            {
                return; // the configured station isn't in this game's recipes
            }

            List<Piece.Requirement> requirements = new List<Piece.Requirement>();
            // The config is a comma-separated list of name:amount pairs. For example, "A:3, B:2"
            // yields two requirements. An entry without exactly one colon or with a non-integer
            // amount is skipped silently. A null or empty value yields a recipe with no
            // requirements.
            foreach (string part in (TameableAnimalsPlugin.BearSaddleRecipe.Value ?? "").Split(','))
            {
                string[] pair = part.Split(':');
                if (pair.Length != 2 || !int.TryParse(pair[1].Trim(), out int amount))
                {
                    continue;
                }
                GameObject prefab = db.GetItemPrefab(pair[0].Trim());
                // The Unity bool conversion treats a destroyed prefab the same as null.
                ItemDrop resource = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (resource == null)
                {
                    TameableAnimalsPlugin.Log.LogWarning("Unknown bear saddle ingredient: " + pair[0].Trim());
                    continue;
                }
                requirements.Add(new Piece.Requirement { m_resItem = resource, m_amount = amount, m_amountPerLevel = 0, m_recover = true });
            }

            Recipe saddleRecipe = ScriptableObject.CreateInstance<Recipe>();
            saddleRecipe.name = "Recipe_SaddleBjorn";
            saddleRecipe.m_item = item;
            saddleRecipe.m_amount = 1;
            saddleRecipe.m_craftingStation = station;
            saddleRecipe.m_repairStation = station;
            // Clamped so a config value of 0 or below still requires the station at level 1.
            saddleRecipe.m_minStationLevel = Mathf.Max(1, TameableAnimalsPlugin.BearSaddleStationLevel.Value);
            saddleRecipe.m_resources = requirements.ToArray();
            db.m_recipes.Add(saddleRecipe);
        }

        // Called once the creature prefab list exists: capture a lox saddle, build the saddle item and
        // attach it to the bear's Tameable.
        internal static void AttachToBear(GameObject bear, Dictionary<string, GameObject> byName, List<GameObject> prefabs)
        {
            // A marked bear is skipped only while the captured lox saddle is still present; if
            // that object is gone (Unity null), the setup runs again.
            if (!Enabled || (bear.GetComponent<BearSaddleMarker>() != null && s_loxSaddleSource != null))
            {
                return;
            }
            // Reuses an item with the same name already in the prefab list instead of making a
            // second clone.
            if (s_itemPrefab == null && byName.TryGetValue(ItemPrefabName, out GameObject preBuilt))
            {
                s_itemPrefab = preBuilt;
            }
            byName.TryGetValue("Lox", out GameObject loxPrefab);
            byName.TryGetValue("SaddleLox", out GameObject loxSaddlePrefab);
            Tameable loxTameable = loxPrefab ? loxPrefab.GetComponent<Tameable>() : null;
            Tameable bearTameable = bear.GetComponent<Tameable>();
            // The item is created before the checks below, so it can exist even when the layout
            // fails.
            GameObject saddleItem = GetOrCreateItem(loxSaddlePrefab);
            // Any missing piece logs one warning and leaves the bear untouched. ComputeLayout
            // comes last in the condition, so it runs only when all other pieces are present.
            if (loxTameable == null || loxTameable.m_saddle == null || bearTameable == null || saddleItem == null ||
                !ComputeLayout(loxPrefab, loxTameable.m_saddle, bear))
            {
                TameableAnimalsPlugin.Log.LogWarning("Could not create the bear saddle.");
                return;
            }
            if (!prefabs.Contains(saddleItem))
            {
                prefabs.Add(saddleItem);
            }
            s_loxSaddleSource = loxTameable.m_saddle.gameObject;
            byName.TryGetValue("TrophyBjorn", out GameObject bearTrophy);
            ItemDrop bearTrophyItem = bearTrophy ? bearTrophy.GetComponent<ItemDrop>() : null;
            // Falls back to the saddle item's icon when the trophy is missing or has no icons.
            s_mountIcon = bearTrophyItem != null && bearTrophyItem.m_itemData.m_shared.m_icons.Length > 0
                ? bearTrophyItem.m_itemData.m_shared.m_icons[0]
                : saddleItem.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0];
            bearTameable.m_saddleItem = saddleItem.GetComponent<ItemDrop>();
            bearTameable.m_dropSaddleOnDeath = true;
            // Components on a prefab are copied to every instance Unity creates from it.
            // Tameable_Awake_Patch uses this marker to choose which Tameables get a saddle.
            if (bear.GetComponent<BearSaddleMarker>() == null)
            {
                bear.AddComponent<BearSaddleMarker>();
            }
        }

        // Instantiates the saddle on a bear when its Tameable wakes up.
        internal static void BuildOnInstance(Tameable bearTameable)
        {
            // Needs a successful AttachToBear and ComputeLayout first. Skips a Tameable that
            // already has a saddle, so a repeated call does not add a second one.
            if (s_loxSaddleSource == null || s_bakedMesh == null || bearTameable.m_saddle != null)
            {
                return;
            }

            Transform visual = bearTameable.transform.Find("Visual") ?? bearTameable.transform;
            // Uses the spine bone when the layout found it and this instance has it; otherwise
            // falls back to Visual. ApplyLayout checks the parent's name, so bone space is used
            // only when the saddle really hangs under the bone.
            Transform parent = (s_haveBone ? FindDeep(visual, BoneName) : null) ?? visual;
            GameObject saddle = UnityEngine.Object.Instantiate(s_loxSaddleSource, parent, false);
            saddle.name = SaddleObjectName;
            saddle.SetActive(false);

            Material[] materials = null;
            // A GameObject can hold only one Renderer. The copied skinned renderer must therefore
            // be destroyed immediately, not deferred, before the MeshRenderer is added; its
            // materials are carried over first.
            SkinnedMeshRenderer skinned = saddle.GetComponent<SkinnedMeshRenderer>();
            if (skinned != null)
            {
                materials = skinned.sharedMaterials;
                UnityEngine.Object.DestroyImmediate(skinned);
            }
            saddle.AddComponent<MeshFilter>().sharedMesh = s_bakedMesh;
            MeshRenderer renderer = saddle.AddComponent<MeshRenderer>();
            if (materials != null)
            {
                renderer.sharedMaterials = materials;
            }
            // The copied colliders are replaced by one trigger box sized in ComputeLayout.
            foreach (Collider leftover in saddle.GetComponents<Collider>())
            {
                UnityEngine.Object.DestroyImmediate(leftover);
            }
            BoxCollider collider = saddle.AddComponent<BoxCollider>();
            collider.center = s_colliderCenter;
            collider.size = s_colliderSize;
            collider.isTrigger = true;

            // The attach point is a sibling of the saddle under the same parent, not a child, so
            // the saddle's scale does not scale its position.
            Transform attachPoint = new GameObject(AttachObjectName).transform;
            attachPoint.SetParent(parent, false);
            // Must run after both objects are parented, because ApplyLayout chooses bone space
            // from the saddle's parent name.
            ApplyLayout(saddle.transform, attachPoint);

            // The Sadle component comes from the copied lox saddle. It is pointed at the new
            // attach point and given the bear's icon and hover text.
            Sadle sadle = saddle.GetComponent<Sadle>();
            sadle.m_attachPoint = attachPoint;
            if (s_mountIcon != null)
            {
                sadle.m_mountIcon = s_mountIcon;
            }
            sadle.m_hoverText = "$ta_item_saddlebjorn";
            bearTameable.m_saddle = sadle;
        }

        /// <summary>
        /// Depth-first search that checks the node before its children and returns the first match,
        /// including root itself. Returns null when nothing matches.
        /// </summary>
        internal static Transform FindDeep(Transform root, string name)
        {
            if (root.name == name)
            {
                return root;
            }
            foreach (Transform child in root)
            {
                Transform found = FindDeep(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Computed once from the lox and bear prefabs. Any early false return leaves s_haveLayout
        /// unset, so a later call tries again.
        /// </summary>
        private static bool ComputeLayout(GameObject lox, Sadle loxSaddle, GameObject bear)
        {
            if (s_haveLayout)
            {
                return true;
            }

            Transform loxVisual = lox.transform.Find("Visual") ?? lox.transform;
            Transform bearVisual = bear.transform.Find("Visual") ?? bear.transform;
            SkinnedMeshRenderer loxSkinned = loxSaddle.GetComponent<SkinnedMeshRenderer>();
            if (loxSkinned == null || loxSkinned.sharedMesh == null)
            {
                return false;
            }

            // Keeps only the vertices whose strongest bone is one of these two mount bones. The
            // result is in the lox's Visual space.
            Mesh baked = SkinToSpace(loxSkinned, loxVisual, new HashSet<string> { "Mount", "Mount.001" });
            if (baked == null)
            {
                return false;
            }

            Vector3[] vertices = baked.vertices;
            Vector3[] normals = baked.normals;
            // Center the baked saddle at its origin.
            Bounds bounds = new Bounds(vertices[0], Vector3.zero);
            // Bounds start at the first vertex with zero size; SkinToSpace never returns a mesh
            // without vertices.
            foreach (Vector3 v in vertices)
            {
                bounds.Encapsulate(v);
            }
            // Both choices are in the lox Visual space, like the baked vertices. Without an attach
            // point, the top centre of the saddle bounds is used.
            Vector3 attachLocal = loxSaddle.m_attachPoint != null
                ? loxVisual.InverseTransformPoint(loxSaddle.m_attachPoint.position)
                : new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
            // The mesh is shifted so its bounds centre sits at the origin. The attach point keeps
            // the same shift through attachLocal minus bakeOffset below.
            Vector3 bakeOffset = bounds.center;
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] -= bakeOffset;
            }
            baked.vertices = vertices;
            if (normals.Length == vertices.Length)
            {
                baked.normals = normals;
            }
            // Bounds are recalculated after the vertices moved, so culling uses the recentered
            // mesh.
            baked.RecalculateBounds();
            baked.name = "TA_BearSaddle_Mesh";
            s_bakedMesh = baked;

            // The saddle's own renderer is excluded, so it cannot be picked as the lox body.
            Bounds loxBody = GetBodyBounds(loxVisual, loxSkinned);
            Bounds bearBody = GetBodyBounds(bearVisual, null);
            // Saddle width over lox width gives the share of the body the saddle covers.
            float scaleToLox = bounds.size.x / Mathf.Max(0.01f, loxBody.size.x);
            // This equals bear width over lox width when both widths exceed 0.01. Example: lox 2.0
            // wide, saddle 1.5, bear 1.0 gives scaleToLox 0.75 and a scale of 1.0 * 0.75 / 1.5 =
            // 0.5.
            float scaleUpForBear = bearBody.size.x * scaleToLox / Mathf.Max(0.01f, bounds.size.x);
            float saddleHeight = bounds.size.y * scaleUpForBear;
            // The saddle top sits 5% of the body height below the bear's highest point.
            float bodyTopExposed = bearBody.max.y - 0.05f * bearBody.size.y;
            // Centred on x. The saddle's vertical centre is half its height below that top, and it
            // is moved 10% of the body length toward -z. Example: top 1.54 and saddle height 0.4
            // give y = 1.34.
            s_basePosition = new Vector3(0f, bodyTopExposed - saddleHeight * 0.5f, bearBody.center.z - 0.1f * bearBody.size.z);
            s_baseScale = Vector3.one * scaleUpForBear;
            // The mesh-relative attach offset is scaled by the same factor as the mesh.
            s_baseAttach = s_basePosition + (attachLocal - bakeOffset) * scaleUpForBear;

            // The trigger box reaches from 0.1 above the saddle top down to 45% of the body height
            // below the body top. It is at least 0.3 tall, 90% of the body width, and 1.2 times
            // the scaled saddle depth.
            float exposedTop = s_basePosition.y + saddleHeight * 0.5f + 0.1f;
            float exposedBottom = bearBody.max.y - 0.45f * bearBody.size.y;
            Vector3 maskCenter = new Vector3(0f, (exposedTop + exposedBottom) * 0.5f, s_basePosition.z);
            Vector3 maskSize = new Vector3(bearBody.size.x * 0.9f, Mathf.Max(0.3f, exposedTop - exposedBottom), bounds.size.z * scaleUpForBear * 1.2f);
            // Converted into the saddle's unscaled local space, since the box sits on the scaled
            // saddle transform.
            s_colliderCenter = (maskCenter - s_basePosition) / scaleUpForBear;
            s_colliderSize = maskSize / scaleUpForBear;

            Transform boneInBear = FindDeep(bearVisual, BoneName);
            if (boneInBear != null)
            {
                // Maps bone-local space into bear Visual space using the prefab's rest pose.
                s_boneRestInVisual = bearVisual.worldToLocalMatrix * boneInBear.localToWorldMatrix;
                s_haveBone = true;
            }
            else
            {
                TameableAnimalsPlugin.Log.LogWarning("Bear saddle: bone " + BoneName + " not found; the saddle will not follow the body animation.");
            }

            s_haveLayout = true;
            TameableAnimalsPlugin.Log.LogInfo("Bear saddle layout: loxBody=" + loxBody + " saddle=" + bounds + " bearBody=" + bearBody +
                " scale=" + scaleUpForBear.ToString("0.###") + " position=" + s_basePosition + " attach=" + s_baseAttach);
            return true;
        }

        // Bakes a skinned mesh into a single mesh in the given space, using the renderer's current pose, and
        // drops every vertex that is not weighted to one of keepBones (when given).
        private static Mesh SkinToSpace(SkinnedMeshRenderer skinned, Transform space, HashSet<string> keepBones)
        {
            // Vertex data can only be read from a mesh marked readable; otherwise null is
            // returned.
            Mesh shared = skinned.sharedMesh;
            if (shared == null || !shared.isReadable)
            {
                TameableAnimalsPlugin.Log.LogWarning("Bear saddle: the lox saddle mesh is not readable.");
                return null;
            }
            Transform[] transforms = skinned.bones;
            Matrix4x4[] bindPoses = shared.bindposes;
            BoneWeight[] weights = shared.boneWeights;
            Vector3[] srcVertices = shared.vertices;
            Vector3[] srcNormals = shared.normals;
            Vector4[] srcTangents = shared.tangents;
            // Requires one bone weight per vertex and at least one bone.
            if (srcVertices.Length == 0 || weights.Length != srcVertices.Length || transforms.Length == 0)
            {
                TameableAnimalsPlugin.Log.LogWarning("Bear saddle: unexpected lox saddle mesh (no bone weights).");
                return null;
            }

            // Each matrix maps the mesh's bind space into the target space through the bone's
            // current pose: world to target, times bone to world, times bind pose. A missing bone
            // or bind pose falls back to the renderer's own transform, without skinning.
            Matrix4x4 worldToSpace = space.worldToLocalMatrix;
            Matrix4x4[] boneToSpace = new Matrix4x4[transforms.Length];
            for (int i = 0; i < transforms.Length; i++)
            {
                boneToSpace[i] = transforms[i] != null && i < bindPoses.Length
                    ? worldToSpace * transforms[i].localToWorldMatrix * bindPoses[i]
                    : worldToSpace * skinned.transform.localToWorldMatrix;
            }

            Vector3[] vertices = new Vector3[srcVertices.Length];
            Vector3[] normals = new Vector3[srcNormals.Length];
            Vector4[] tangents = new Vector4[srcTangents.Length];
            // Vertices use the blended matrix as a point transform; normals and tangents use it as
            // a direction transform and are renormalised. Tangent w, the handedness, is kept.
            for (int i = 0; i < srcVertices.Length; i++)
            {
                BoneWeight w = weights[i];
                Matrix4x4 m = Blend(boneToSpace, w);
                vertices[i] = m.MultiplyPoint3x4(srcVertices[i]);
                if (i < srcNormals.Length)
                {
                    normals[i] = m.MultiplyVector(srcNormals[i]).normalized;
                }
                if (i < srcTangents.Length)
                {
                    Vector3 t = m.MultiplyVector(new Vector3(srcTangents[i].x, srcTangents[i].y, srcTangents[i].z)).normalized;
                    tangents[i] = new Vector4(t.x, t.y, t.z, srcTangents[i].w);
                }
            }

            // Keep only the vertices that belong to the kept bones; drop the rest.
            bool[] usableVertex = new bool[srcVertices.Length];
            // The dominant bone is the slot with the highest weight; on a tie the earlier slot
            // wins. A null keepBones keeps everything, and an out-of-range or missing bone is
            // never kept.
            for (int i = 0; i < srcVertices.Length; i++)
            {
                BoneWeight w = weights[i];
                int dominantBone = w.boneIndex0;
                float dominantWeight = w.weight0;
                if (w.weight1 > dominantWeight) { dominantWeight = w.weight1; dominantBone = w.boneIndex1; }
                if (w.weight2 > dominantWeight) { dominantWeight = w.weight2; dominantBone = w.boneIndex2; }
                if (w.weight3 > dominantWeight) { dominantBone = w.boneIndex3; }
                Transform bone = dominantBone < transforms.Length ? transforms[dominantBone] : null;
                usableVertex[i] = keepBones == null || (bone != null && keepBones.Contains(bone.name));
            }

            // A value of -1 means the vertex has not been copied yet. Vertices are appended in
            // order of first use by a kept triangle, so vertices used by no kept triangle are
            // dropped.
            int[] remap = new int[srcVertices.Length];
            for (int i = 0; i < remap.Length; i++)
            {
                remap[i] = -1;
            }
            List<Vector3> newVertices = new List<Vector3>();
            List<Vector3> newNormals = new List<Vector3>();
            List<Vector4> newTangents = new List<Vector4>();
            List<Vector2> newUvs = new List<Vector2>();
            List<Color32> newColors = new List<Color32>();
            Vector2[] srcUvs = shared.uv;
            Color32[] srcColors = shared.colors32;
            List<int>[] newTriangles = new List<int>[shared.subMeshCount];
            for (int sub = 0; sub < shared.subMeshCount; sub++)
            {
                newTriangles[sub] = new List<int>();
                int[] tris = shared.GetTriangles(sub);
                // Stepping by three while i + 2 is in range ignores an incomplete trailing triple.
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    // A triangle survives only if all three of its vertices belong to kept bones.
                    if (!usableVertex[a] || !usableVertex[b] || !usableVertex[c])
                    {
                        continue;
                    }
                    for (int k = 0; k < 3; k++)
                    {
                        int index = tris[i + k];
                        if (remap[index] < 0)
                        {
                            remap[index] = newVertices.Count;
                            newVertices.Add(vertices[index]);
                            // Each attribute is copied only when its source has one entry per
                            // vertex. Otherwise it is left out entirely, so the lists stay
                            // parallel to newVertices.
                            if (normals.Length == srcVertices.Length)
                            {
                                newNormals.Add(normals[index]);
                            }
                            if (tangents.Length == srcVertices.Length)
                            {
                                newTangents.Add(tangents[index]);
                            }
                            if (srcUvs.Length == srcVertices.Length)
                            {
                                newUvs.Add(srcUvs[index]);
                            }
                            if (srcColors.Length == srcVertices.Length)
                            {
                                newColors.Add(srcColors[index]);
                            }
                        }
                        newTriangles[sub].Add(remap[index]);
                    }
                }
            }
            // Empty when no triangle lies wholly on the kept bones.
            if (newVertices.Count == 0)
            {
                TameableAnimalsPlugin.Log.LogWarning("Bear saddle: no saddle triangles found in the lox saddle mesh.");
                return null;
            }

            Mesh baked = new Mesh();
            baked.name = "TA_BearSaddle_Mesh";
            // 16-bit indices can address at most 65535 vertices; above 65000, 32-bit indices are
            // used.
            baked.indexFormat = newVertices.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            baked.SetVertices(newVertices);
            if (newNormals.Count == newVertices.Count)
            {
                baked.SetNormals(newNormals);
            }
            if (newTangents.Count == newVertices.Count)
            {
                baked.SetTangents(newTangents);
            }
            if (newUvs.Count == newVertices.Count)
            {
                baked.SetUVs(0, newUvs);
            }
            if (newColors.Count == newVertices.Count)
            {
                baked.SetColors(newColors);
            }
            // The submesh count is kept, even for submeshes left empty, so submesh i still matches
            // material i copied in BuildOnInstance.
            baked.subMeshCount = shared.subMeshCount;
            for (int sub = 0; sub < shared.subMeshCount; sub++)
            {
                baked.SetTriangles(newTriangles[sub], sub);
            }
            return baked;
        }

        /// <summary>
        /// Linear blend: an element-wise weighted sum of up to four bone matrices, starting from
        /// the all-zero default matrix. For example, weights 0.75 and 0.25 give 0.75·A + 0.25·B;
        /// slots with zero weight after the first are skipped.
        /// </summary>
        private static Matrix4x4 Blend(Matrix4x4[] m, BoneWeight w)
        {
            Matrix4x4 result = default;
            AddScaled(ref result, m[w.boneIndex0], w.weight0);
            if (w.weight1 > 0f) { AddScaled(ref result, m[w.boneIndex1], w.weight1); }
            if (w.weight2 > 0f) { AddScaled(ref result, m[w.boneIndex2], w.weight2); }
            if (w.weight3 > 0f) { AddScaled(ref result, m[w.boneIndex3], w.weight3); }
            return result;
        }

        private static void AddScaled(ref Matrix4x4 r, Matrix4x4 m, float f)
        {
            // Matrix4x4's single indexer covers all 16 elements, 0 to 15.
            for (int i = 0; i < 16; i++)
            {
                r[i] += m[i] * f;
            }
        }

        /// <summary>
        /// The saddle pose is the base position plus the configured offset, with the base scale
        /// times a factor clamped to at least 0.05. The attach point keeps its base offset from the
        /// saddle scaled by the same factor, then adds the attach offset unscaled. Example: a base
        /// attach 0.3 above the saddle with factor 2 ends 0.6 above.
        /// </summary>
        internal static void ApplyLayout(Transform saddle, Transform attach)
        {
            if (!s_haveLayout)
            {
                return;
            }
            float factor = Mathf.Max(0.05f, TameableAnimalsPlugin.BearSaddleScale.Value);
            Vector3 offset = TameableAnimalsPlugin.ParseVector3(TameableAnimalsPlugin.BearSaddleOffset.Value);
            Matrix4x4 saddleMatrix = Matrix4x4.TRS(s_basePosition + offset, Quaternion.identity, s_baseScale * factor);
            Matrix4x4 attachMatrix = Matrix4x4.TRS(
                s_basePosition + offset + (s_baseAttach - s_basePosition) * factor + TameableAnimalsPlugin.ParseVector3(TameableAnimalsPlugin.BearSaddleAttachOffset.Value),
                Quaternion.identity, Vector3.one);
            // Detects bone parenting by the parent's name, as BuildOnInstance does when choosing
            // the parent.
            if (s_haveBone && saddle.parent != null && saddle.parent.name == BoneName)
            {
                // Written relative to the bone so the saddle stays put when the body animation moves the spine.
                Matrix4x4 toBoneSpace = s_boneRestInVisual.inverse;
                saddleMatrix = toBoneSpace * saddleMatrix;
                attachMatrix = toBoneSpace * attachMatrix;
            }
            SetLocalPose(saddle, saddleMatrix);
            SetLocalPose(attach, attachMatrix);
        }

        /// <summary>
        /// Decomposes the matrix into the local position, rotation and scale of the transform.
        /// </summary>
        private static void SetLocalPose(Transform t, Matrix4x4 m)
        {
            t.localPosition = m.GetColumn(3);
            t.localRotation = m.rotation;
            t.localScale = m.lossyScale;
        }

        /// <summary>
        /// Returns the largest-volume box among the skinned renderers, as an axis-aligned box in
        /// the Visual space. When none qualifies, the default box centred at (0, 1, 0) with size
        /// (1, 1, 1.5) is returned.
        /// </summary>
        private static Bounds GetBodyBounds(Transform visual, SkinnedMeshRenderer exclude)
        {
            Bounds best = new Bounds(new Vector3(0f, 1f, 0f), new Vector3(1f, 1f, 1.5f));
            float bestVolume = 0f;
            foreach (SkinnedMeshRenderer renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer == exclude || renderer.sharedMesh == null || !renderer.gameObject.activeSelf)
                {
                    continue;
                }
                // localBounds is relative to the root bone, or to the renderer's transform when
                // there is no root bone. All eight corners are carried into Visual space, so the
                // result encloses the rotated box.
                Transform rootBone = renderer.rootBone != null ? renderer.rootBone : renderer.transform;
                Bounds local = renderer.localBounds;
                Vector3 lc = local.center;
                Vector3 ex = local.extents;
                Bounds inRig = new Bounds(visual.InverseTransformPoint(rootBone.TransformPoint(lc)), Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of the corner index pick the sign on x, y and z. For
                    // example, corner 5 (binary 101) gives +x, -y and +z.
                    Vector3 p = lc + new Vector3((corner & 1) == 0 ? -ex.x : ex.x, (corner & 2) == 0 ? -ex.y : ex.y, (corner & 4) == 0 ? -ex.z : ex.z);
                    inRig.Encapsulate(visual.InverseTransformPoint(rootBone.TransformPoint(p)));
                }
                float volume = inRig.size.x * inRig.size.y * inRig.size.z;
                if (volume > bestVolume)
                {
                    best = inRig;
                    bestVolume = volume;
                }
            }
            return best;
        }

        // Refits the attached saddle in every loaded bear (used after editing the config by hand).
        internal static int ReapplyLayoutEverywhere()
        {
            // Matches characters by prefab name and finds the saddle and attach objects by name.
            // Only bears that have both are refitted and counted, and the count is returned.
            int count = 0;
            List<Transform> roots = new List<Transform>();
            foreach (Character character in Character.GetAllCharacters())
            {
                if (Utils.GetPrefabName(character.gameObject) == "Bjorn")
                {
                    roots.Add(character.transform);
                }
            }
            foreach (Transform root in roots)
            {
                Transform saddle = FindDeep(root, SaddleObjectName);
                Transform attach = FindDeep(root, AttachObjectName);
                if (saddle != null && attach != null)
                {
                    ApplyLayout(saddle, attach);
                    count++;
                }
            }
            return count;
        }
    }
}
