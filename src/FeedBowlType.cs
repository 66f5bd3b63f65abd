/*
 * Holds the config entries, appearance values, icon settings, model geometry and item slots of one
 * feed bowl type, with defaults for tint, icon framing and bowl dimensions.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TameableAnimals;

/// <summary>
/// Settings and generated model data of one feed bowl type.
/// </summary>
internal class FeedBowlType
{
    public string PrefabName;
    public string NameToken;
    public string DescriptionToken;
    public int Width;
    public int Height;
    public ConfigEntry<float> Scale;
    public ConfigEntry<string> Recipe;
    public Color WoodTint = Color.white;
    public float BaseRimHeight;
    public string SampleFood;
    public bool BronzeBand;
    public float IconFrame = 1f;
    public float IconFill = 0.4f;
    public Material[] Materials;
    public Material[] BandMaterials;
    public GameObject Prefab;
    public float Diameter = 2f;
    public float MinWidth = 2f;
    public float RimHeight = 0.5f;
    public float FloorHeight = 0.1f;
    public float InnerRadius = 0.7f;
    public float ItemSize = 0.3f;
    public Vector3 ModelPosition;
    public Vector3 ModelScale;
    public Bounds ModelBounds;
    public List<FeedBowl.Slot> Slots;

    /// <summary>
    /// Number of food slots from the grid; for example a 4 × 2 bowl holds 8 stacks, and a zero
    /// width or height gives 0.
    /// </summary>
    public int Capacity => Width * Height;
}
