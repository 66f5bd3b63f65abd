using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TameableAnimals;

/// <summary>A network container that tame animals eat from and that shows its
/// contents as a pile of food models.</summary>
public class FeedBowl : MonoBehaviour
{
    private const string EatRpc = "TA_FeedBowlEat";

    private ZNetView m_nview = null!;
    private Container m_container = null!;
    private Transform m_food = null!;

    internal static readonly List<FeedBowl> s_instances = new();
    private string m_shownFood = ""; // signature of the displayed contents

    internal FeedBowlType Type { get; private set; } = null!;
    private Inventory? Inventory => m_container != null ? m_container.GetInventory() : null;
    private bool IsValid => m_nview != null && m_nview.IsValid() && Inventory != null;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
        m_food = transform.Find("food");
        Type = FeedBowlSetup.GetType(Utils.GetPrefabName(gameObject));
        FeedBowlSetup.EnsureModel(this);
        // A bowl without a view, ZDO or known type is never listed, so FindClosest and DebugSearch
        // only see registered bowls.
        if (m_nview == null || m_nview.GetZDO() == null || Type == null) return;

        s_instances.Add(this);
        // Removing any earlier handler first means a second Awake on the same view does not leave
        // two handlers for the name.
        m_nview.Unregister(EatRpc);
        m_nview.Register<string>(EatRpc, RPC_Eat);

        // The first refresh runs 0.1 s after spawn, then every 0.5 s. The signature check in
        // RefreshFood keeps most of these calls cheap.
        InvokeRepeating(nameof(RefreshFood), 0.1f, 0.5f);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    internal float Radius => Type.Diameter * 0.5f;

    /// <summary>Closest valid feed bowl that holds one of the foods,
    /// measured to the edge of the bowl. Used by the tame animal AI.</summary>
    internal static FeedBowl? FindClosest(Vector3 position, float maxRange, ICollection<string> foods,
        out string? food)
    {
        food = null;
        FeedBowl? closest = null;
        float closestRange = maxRange;
        foreach (FeedBowl bowl in s_instances)
        {
            if (bowl == null || !bowl.IsValid) continue;
            // Range is measured to the rim, not the centre. A bowl 3 m away with a 1 m diameter
            // counts as 2.5 m, and a point inside the rim gives a negative range.
            float range = Vector3.Distance(bowl.transform.position, position) - bowl.Radius;
            // Ties keep the later bowl in the list, because only a larger range is skipped.
            if (range > closestRange) continue;
            string? candidate = bowl.FindFood(foods);
            if (candidate == null) continue;
            closest = bowl;
            closestRange = range;
            food = candidate;
        }
        return closest;
    }

    /// <summary>Logs the food search of an animal together with the nearest bowl
    /// within 20 m, its range to the edge and its contents.</summary>
    internal static void DebugSearch(GameObject animal, bool hungry, ICollection<string> foods,
        FeedBowl? found, string? food, string extra = "")
    {
        if (!TameableAnimalsPlugin.DebugFeedBowlRender.Value) return;

        FeedBowl? nearest = null;
        float nearestRange = 20f;
        foreach (FeedBowl bowl in s_instances)
        {
            // Destroyed entries get float.MaxValue, so they never win against the 20 m start
            // value.
            float range = bowl != null ? Vector3.Distance(bowl.transform.position, animal.transform.position) : float.MaxValue;
            if (range >= nearestRange) continue;
            nearest = bowl;
            nearestRange = range;
        }
        if (nearest == null) return;

        StringBuilder contents = new();
        foreach (ItemDrop.ItemData item in nearest.Inventory?.GetAllItems() ?? new List<ItemDrop.ItemData>())
        {
            contents.Append(item.m_shared.m_name).Append('x').Append(item.m_stack).Append(' ');
        }
        TameableAnimalsPlugin.Log.LogInfo("[FeedBowl] " + Utils.GetPrefabName(animal) + " hungry=" + hungry +
            " nearestBowl=" + nearestRange.ToString("0.0") + "m (edge " +
            (nearestRange - nearest.Radius).ToString("0.0") + "m) contents=[" + contents +
            "] eats=[" + (foods != null ? string.Join(",", foods) : "") + "] -> " +
            (found != null ? "going for " + food : "nothing") + " " + extra);
    }

    /// <summary>First food the bowl holds that the animal also eats.</summary>
    internal string? FindFood(ICollection<string> foods)
    {
        foreach (ItemDrop.ItemData item in Inventory!.GetAllItems())
        {
            if (item.m_stack > 0 && foods.Contains(item.m_shared.m_name)) return item.m_shared.m_name;
        }
        return null;
    }

    /// <summary>Where an animal should stand to eat from the bowl: against the rim,
    /// on the side it is approaching from.</summary>
    internal Vector3 GetApproachPoint(Vector3 from)
    {
        Vector3 center = transform.position;
        Vector3 direction = from - center;
        direction.y = 0f;
        // An animal standing on the centre has no horizontal direction, so the bowl's forward axis
        // is used instead of normalizing a zero vector.
        if (direction.sqrMagnitude < 0.0001f) direction = transform.forward;
        // The point lies 0.2 m outside the rim. For a 1 m bowl it is 0.7 m from the centre.
        return center + direction.normalized * (Radius + 0.2f);
    }

    /// <summary>One item of the given food is taken from the bowl. Returns the
    /// item drop of the eaten food. The owner removes it directly, everyone else
    /// asks the owner through an RPC.</summary>
    internal ItemDrop? EatOne(string food)
    {
        if (!IsValid) return null;
        // FindItem returns the slot before removal, so the logged count is the stack minus the
        // item about to be eaten.
        ItemDrop.ItemData? item = FindItem(food);
        if (item == null) return null;
        ItemDrop? itemDrop = item.m_dropPrefab
            ? item.m_dropPrefab.GetComponent<ItemDrop>()
            : null;

        if (TameableAnimalsPlugin.DebugFeedBowlRender.Value)
        {
            TameableAnimalsPlugin.Log.LogInfo("[FeedBowl] Something ate " + food + " from " +
                Type.PrefabName + " (" + (item.m_stack - 1) + " left)");
        }

        // A non-owner returns the drop at once, before the owner has removed anything. If the
        // owner's bowl is empty by then, RPC_Eat removes nothing.
        if (m_nview.IsOwner()) Inventory!.RemoveOneItem(item);
        else m_nview.InvokeRPC(EatRpc, food);

        return itemDrop;
    }

    private void RPC_Eat(long sender, string food)
    {
        // Only the owner changes the inventory, so concurrent eaters cannot each remove from a
        // stale copy.
        if (!m_nview.IsOwner() || Inventory == null) return;
        ItemDrop.ItemData? item = FindItem(food);
        if (item != null) Inventory.RemoveOneItem(item);
    }

    private ItemDrop.ItemData? FindItem(string food)
    {
        foreach (ItemDrop.ItemData item in Inventory!.GetAllItems())
        {
            if (item.m_stack > 0 && item.m_shared.m_name == food) return item;
        }
        return null;
    }

    /// <summary>Reset the displayed content so the pile is rebuilt.</summary>
    internal void ForceRefresh()
    {
        // Null never equals a built signature, so the next comparison always rebuilds, even for an
        // empty bowl whose signature is "".
        m_shownFood = null!;
        RefreshFood();
    }

    internal void RefreshFood()
    {
        if (!IsValid || m_food == null) return;

        // Combined contents, keyed by item prefab.
        List<KeyValuePair<GameObject, int>> amounts = new();
        foreach (ItemDrop.ItemData item in Inventory!.GetAllItemsInGridOrder())
        {
            if (item.m_dropPrefab == null || item.m_stack <= 0) continue;
            // Stacks of the same prefab in different slots are summed, so the pile depends on
            // totals and not on how items are split across slots.
            int index = amounts.FindIndex(a => a.Key == item.m_dropPrefab);
            if (index >= 0) amounts[index] = new KeyValuePair<GameObject, int>(item.m_dropPrefab, amounts[index].Value + item.m_stack);
            else amounts.Add(new KeyValuePair<GameObject, int>(item.m_dropPrefab, item.m_stack));
        }

        StringBuilder signature = new();
        foreach (KeyValuePair<GameObject, int> amount in amounts)
        {
            signature.Append(amount.Key.name).Append(':').Append(amount.Value).Append(';');
        }
        string shown = signature.ToString();
        // The pile is only torn down and rebuilt when the prefab names, amounts or grid order have
        // changed.
        if (shown == m_shownFood) return;
        m_shownFood = shown;

        // Children are destroyed back to front, so removing one does not shift the index of the
        // ones still to visit.
        for (int i = m_food.childCount - 1; i >= 0; i--)
        {
            Destroy(m_food.GetChild(i).gameObject);
        }
        BuildFood(Type, m_food, amounts);
    }

    /// <summary>How many items are actually drawn for the given contents: the share of
    /// the slots that matches how full the bowl is, at least one per item up to
    /// MinVisibleOneToOne, and never more than there are slots.</summary>
    internal static int VisualCount(FeedBowlType type, List<KeyValuePair<GameObject, int>> amounts)
    {
        int total = 0;
        float fullness = 0f;
        foreach (KeyValuePair<GameObject, int> amount in amounts)
        {
            total += amount.Value;
            // A prefab without an ItemDrop, or with a max stack below 1, counts as a stack of 1.
            int capacity = Mathf.Max(1, amount.Key.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_maxStackSize ?? 1);
            // Fullness is counted in full stacks, for example 25 of a 50 stack plus 10 of a 10
            // stack gives 1.5.
            fullness += (float)amount.Value / capacity;
        }
        if (total <= 0) return 0;

        int slots = GetSlots(type).Count;
        // Example: fullness 1.5, capacity 6, 40 slots gives ceil(0.25 * 40) = 10. A bowl with 2
        // items gives max(ceil(...), 2). The result always stays between 1 and the slot count.
        return Mathf.Clamp(Mathf.Max(Mathf.CeilToInt(Mathf.Clamp01(fullness / type.Capacity) * slots), Mathf.Min(total, MinVisibleOneToOne)), 1, slots);
    }

    // A pile of up to MinVisibleOneToOne items is always drawn one for one.
    private const int MinVisibleOneToOne = 3;

    /// <summary>Appearance of the food is generated from the same item models the game
    /// uses, taken straight off the item prefab.</summary>
    private class Template
    {
        public GameObject Root = null!;
        public float HalfHeight;
    }
    private static readonly Dictionary<string, Template?> s_templates = new();

    /// <summary>Visible renderers of the item: the first level of a LODGroup when there
    /// is one, otherwise every enabled and active MeshRenderer and SkinnedMeshRenderer.</summary>
    private static IEnumerable<Renderer> GetVisibleRenderers(GameObject itemPrefab)
    {
        LODGroup? lodGroup = itemPrefab.GetComponentInChildren<LODGroup>(true);
        if (lodGroup != null && lodGroup.lodCount > 0)
        {
            foreach (Renderer renderer in lodGroup.GetLODs()[0].renderers)
            {
                if (renderer != null) yield return renderer;
            }
            yield break;
        }

        foreach (Renderer renderer in itemPrefab.GetComponentsInChildren<Renderer>(true))
        {
            if (!(renderer is MeshRenderer or SkinnedMeshRenderer)) continue;
            if (!renderer.enabled) continue;
            if (!IsActiveInPrefab(renderer.transform, itemPrefab.transform)) continue;
            yield return renderer;
        }
    }

    private static bool IsActiveInPrefab(Transform transform, Transform root)
    {
        for (Transform current = transform; current != null && current != root; current = current.parent)
        {
            if (!current.gameObject.activeSelf) return false;
        }
        return true;
    }

    /// <summary>Name prefix given to the foliage parts of a food template.</summary>
    internal const string FoliagePrefix = "foliage_";

    /// <summary>Leaves and fronds of an item model. They only size the food when the
    /// item has nothing else.</summary>
    private static bool IsFoliage(Renderer renderer, Mesh mesh)
    {
        return mesh.name.StartsWith("Fern", StringComparison.OrdinalIgnoreCase) ||
            renderer.name.StartsWith("blast", StringComparison.OrdinalIgnoreCase) ||
            renderer.name.StartsWith("leaves", StringComparison.OrdinalIgnoreCase);
    }

    private static Template? GetTemplate(GameObject itemPrefab)
    {
        // A cached null means the item has no usable mesh and is not retried. A template whose
        // root was destroyed is rebuilt.
        if (s_templates.TryGetValue(itemPrefab.name, out Template? cached))
        {
            if (cached == null || cached.Root != null) return cached;
        }

        GameObject root = new("TA_Food_" + itemPrefab.name);
        // Parenting under the prefab holder keeps the template out of the scene, so it is only a
        // source for Instantiate.
        root.transform.SetParent(CreatureSetup.GetPrefabHolder().transform, false);

        GameObject pivot = new("pivot");
        pivot.transform.SetParent(root.transform, false);

        Matrix4x4 itemSpace = itemPrefab.transform.worldToLocalMatrix;
        Bounds body = new();
        bool hasBody = false;
        Bounds foliage = new();
        bool hasFoliage = false;
        List<GameObject> foliageParts = new();
        foreach (Renderer renderer in GetVisibleRenderers(itemPrefab))
        {
            Mesh? mesh = renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh :
                renderer.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) continue;

            // Everything lands in item space rather than local space of its own renderer,
            // so scale and mirroring of any parenting survive.
            Matrix4x4 toPivot = itemSpace * renderer.transform.localToWorldMatrix;
            GameObject part = new GameObject(renderer.name);
            part.transform.SetParent(pivot.transform, false);
            // Column 3 of the matrix is the translation.
            part.transform.localPosition = toPivot.GetColumn(3);
            part.transform.localRotation = toPivot.rotation;
            part.transform.localScale = toPivot.lossyScale;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;

            Bounds bounds = FeedBowlSetup.GetBounds(mesh.bounds, toPivot);
            if (IsFoliage(renderer, mesh))
            {
                foliageParts.Add(part);
                if (hasFoliage) foliage.Encapsulate(bounds);
                else { foliage = bounds; hasFoliage = true; }
                continue;
            }

            if (hasBody) body.Encapsulate(bounds);
            else
            {
                body = bounds;
                hasBody = true;
            }
        }

        // Names are prefixed after the loop so IsFoliage, which reads renderer names, is not
        // affected.
        foliageParts.ForEach(part => part.name = FoliagePrefix + part.name);

        // Foliage only sets the size when the item has no other mesh.
        if (!hasBody)
        {
            body = foliage;
            hasBody = hasFoliage;
        }
        if (!hasBody)
        {
            Destroy(root);
            s_templates[itemPrefab.name] = null;
            return null;
        }

        // Thin and flat items are turned so their shortest side points straight up,
        // so they lie flat in the bowl.
        Vector3 size = Vector3.Max(body.size, Vector3.one * 0.001f);
        Quaternion turn = Quaternion.identity;
        float stand = size.y;
        // Only a side strictly shorter than the height is turned to point up. When all three sides
        // are equal, nothing is turned.
        if (size.x < size.y && size.x <= size.z)
        {
            turn = Quaternion.Euler(0f, 0f, 90f);
            stand = size.x;
        }
        else if (size.z < size.y && size.z < size.x)
        {
            turn = Quaternion.Euler(90f, 0f, 0f);
            stand = size.z;
        }
        float naturalSize = Mathf.Pow(size.x * size.y * size.z, 1f / 3f);
        float longest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
        // Scaling makes the geometric mean size 1 but caps the longest side at 2. For 0.1 x 0.1 x
        // 1.0 the mean is about 0.215, which would give 4.64, so the cap gives 2 instead.
        float scale = Mathf.Min(1f / naturalSize, 2f / longest);

        pivot.transform.localRotation = turn;
        pivot.transform.localScale = Vector3.one * scale;
        // The offset is rotated with the pivot so the body centre ends up on the root origin.
        pivot.transform.localPosition = turn * (-body.center * scale);

        if (TameableAnimalsPlugin.DebugFeedBowlRender.Value)
        {
            StringBuilder parts = new StringBuilder();
            foreach (Transform part in pivot.transform)
            {
                parts.Append(" [" + part.name + " pos=" + part.localPosition.ToString("F2") + " scale=" + part.localScale.ToString("F2") +
                    " mesh=" + part.GetComponent<MeshFilter>().sharedMesh.name + " " + part.GetComponent<MeshFilter>().sharedMesh.bounds.size.ToString("F2") + "]");
            }
            TameableAnimalsPlugin.Log.LogInfo("Food template " + itemPrefab.name + ": size=" + size.ToString("F3") +
                " scale=" + scale.ToString("F2") + parts);
        }

        // HalfHeight is the upright extent after the turn, so the placed model rests its base on
        // the slot.
        Template template = new Template { Root = root, HalfHeight = stand * scale * 0.5f };
        s_templates[itemPrefab.name] = template;
        return template;
    }

    /// <summary>Spreads the shown pieces over the foods: every food gets at least one,
    /// the rest in proportion to its amount. The pieces are then placed on the slots.</summary>
    internal static void BuildFood(FeedBowlType type, Transform parent, List<KeyValuePair<GameObject, int>> amounts)
    {
        int visual = VisualCount(type, amounts);
        if (visual <= 0) return;
        int total = 0;
        foreach (KeyValuePair<GameObject, int> amount in amounts) total += amount.Value;

        // Largest remainder method, so the pieces add up to exactly the visual count.
        int[] shownCount = new int[amounts.Count];
        int assigned = 0;
        // Every food gets one piece while pieces remain. If there are more foods than the visual
        // count, the foods late in grid order get none.
        for (int i = 0; i < amounts.Count && assigned < visual; i++)
        {
            shownCount[i] = 1;
            assigned++;
        }
        while (assigned < visual)
        {
            int best = 0;
            float bestDeficit = float.MinValue;
            for (int i = 0; i < amounts.Count; i++)
            {
                // The deficit is the proportional share minus what has been given. Example: 30 and
                // 10 of 4 pieces gives shares 3 and 1, so the first food gets the two extra
                // pieces.
                float deficit = amounts[i].Value / (float)total * visual - shownCount[i];
                if (deficit > bestDeficit)
                {
                    best = i;
                    bestDeficit = deficit;
                }
            }
            shownCount[best]++;
            assigned++;
        }

        // Round robin over the foods.
        List<GameObject> foods = new();
        // The loop ends because the shown counts add up to the visual count.
        for (int round = 0; foods.Count < visual; round++)
        {
            for (int i = 0; i < amounts.Count; i++)
            {
                if (shownCount[i] > round) foods.Add(amounts[i].Key);
            }
        }

        List<Slot> slots = GetSlots(type);
        for (int i = 0; i < foods.Count && i < slots.Count; i++)
        {
            Template? template = GetTemplate(foods[i]);
            if (template == null) continue;
            Slot slot = slots[i];

            GameObject placed = UnityEngine.Object.Instantiate(template.Root, parent, false);
            placed.name = foods[i].name;
            placed.transform.localScale = Vector3.one * type.ItemSize;
            // Tilt.x turns around X and Tilt.y around Z, with yaw between them.
            placed.transform.localRotation = Quaternion.Euler(slot.Tilt.x, slot.Yaw, slot.Tilt.y);
            placed.transform.localPosition = slot.Position + Vector3.up * (template.HalfHeight * type.ItemSize);
        }
    }

    internal struct Slot
    {
        public Vector3 Position;
        public float Yaw;
        public Vector2 Tilt;
    }

    /// <summary>Where the bowl's food can go: five levels, each narrower than the one
    /// below. Built once per type with a fixed seed, so the layout is always the same.</summary>
    internal static List<Slot> GetSlots(FeedBowlType type)
    {
        if (type.Slots != null) return type.Slots;

        List<Slot> slots = new List<Slot>();
        // The fixed seed gives every client the same layout.
        System.Random random = new System.Random(7);
        float itemSize = type.ItemSize;
        for (int level = 0; level < 5; level++)
        {
            float widthFactor = 1f - 0.18f * level;
            float maxDistance = Mathf.Max(0f, type.InnerRadius * widthFactor - itemSize * 0.3f);
            // The count is about 1.4 pieces per piece-sized square of the level's disc area, and
            // at least 1 even when the radius shrinks to 0.
            int count = Mathf.Max(1, Mathf.RoundToInt(Mathf.PI * maxDistance * maxDistance / (itemSize * itemSize) * 1.4f));
            for (int i = 0; i < count; i++)
            {
                // The square root spreads pieces evenly over the area. Together with the golden
                // angle of about 2.4 rad this makes a sunflower pattern.
                float distance = maxDistance * Mathf.Sqrt((i + 0.5f) / count);
                float angle = i * 2.39996f + level * 1.1f;
                float t = type.InnerRadius > 0 ? distance / type.InnerRadius : 0f;

                slots.Add(new Slot
                {
                    Position = new Vector3(Mathf.Cos(angle) * distance, type.FloorHeight + level * itemSize * 0.38f + t * t * itemSize * 0.15f, Mathf.Sin(angle) * distance),
                    Yaw = (float)random.NextDouble() * 360f,
                    Tilt = new Vector2(((float)random.NextDouble() * 2 - 1) * (level == 0 ? 8f : 22f), ((float)random.NextDouble() * 2 - 1) * (level == 0 ? 8f : 22f)),
                });
            }
        }
        type.Slots = slots;
        return slots;
    }
}
