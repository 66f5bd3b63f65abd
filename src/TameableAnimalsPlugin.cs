/*
 * Sets up the mod: it binds every option into two BepInEx config files, creates a config section
 * for each creature on first use, applies the Harmony patches and brings tamed followers along
 * through portals. Awake has to run first, because it fills the static config entries, the log and
 * the files that GetSpecies and the portal code read. Per-species settings are cached in a static
 * dictionary that GetSpecies, AllSpecies and IsBabyModel share. Portal travel takes two steps. A
 * postfix on Player.TeleportTo picks the followers to bring and stores their network ids in a
 * static list. A postfix on Player.UpdateTeleport places them behind the player once the teleport
 * has finished, and then empties the list.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace TameableAnimals
{
    /// <summary>
    /// The attribute takes the three constants below, so BepInEx identifies the plugin by ModGuid.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public class TameableAnimalsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// ModGuid has three uses: the plugin id, the Harmony id (so UnpatchSelf removes only this
        /// mod's patches), and the base of the old file names that MigrateOldFiles renames.
        /// </summary>
        public const string ModGuid = "ixrizo.TameableAnimals";
        public const string ModName = "TameableAnimals";
        public const string ModVersion = "1.2.0";

        // Prefix of the config and setup file names.
        internal const string FilePrefix = "TameableAnimals.ixrizo";

        /// <summary>
        /// Instance and Log are assigned at the very start of Awake. Log is used by MigrateOldFiles
        /// and ParseTint, so neither can run before Awake.
        /// </summary>
        internal static TameableAnimalsPlugin Instance;
        internal static ManualLogSource Log;

        // ---------- config -------------------------------------------------

        internal static ConfigFile MainConfig;             // everything except the animals list
        /// <summary>
        /// This stays null until Awake builds it. GetSpecies binds into it, so calling GetSpecies
        /// before Awake would throw a NullReferenceException.
        /// </summary>
        internal static ConfigFile AnimalsConfig;          // the animals list + each creature's own options

        // animals
        internal static ConfigEntry<bool> AutoDetectAnimals;
        internal static ConfigEntry<string> ExtraCreatures;

        // ---- Per-species entries --------------------------------------------

        // 2 - Taming
        internal static ConfigEntry<float> TamingTime;
        internal static ConfigEntry<float> FedDuration;
        internal static ConfigEntry<float> FoodSearchRange;
        internal static ConfigEntry<bool> TamedFleeFromMonsters;
        internal static ConfigEntry<float> TamedFearRange;
        internal static ConfigEntry<bool> DebugScareLog;

        internal static ConfigEntry<bool> FollowCommandEnabled;

        // 3 - Breeding
        internal static ConfigEntry<float> PregnancyDuration;
        internal static ConfigEntry<float> PregnancyChance;
        internal static ConfigEntry<int> RequiredLovePoints;
        internal static ConfigEntry<int> MaxCreatures;
        internal static ConfigEntry<float> TotalCheckRange;
        internal static ConfigEntry<float> PartnerCheckRange;

        // 4 - Offspring
        internal static ConfigEntry<float> GrowTime;
        internal static ConfigEntry<float> BabyScale;
        internal static ConfigEntry<float> BabyHealthFactor;

        // 5 - Portals
        internal static ConfigEntry<bool> PortalTravelEnabled;
        internal static ConfigEntry<float> PortalTravelRadius;
        internal static ConfigEntry<int> PortalTravelMaxAnimals;
        internal static ConfigEntry<bool> PortalTravelVanillaTames;

        // 6 - Saddles
        internal static ConfigEntry<bool> SaddleColorsEnabled;
        internal static ConfigEntry<bool> BearSaddleEnabled;
        internal static ConfigEntry<string> BearSaddleRecipe;
        internal static ConfigEntry<string> BearSaddleStation;
        internal static ConfigEntry<int> BearSaddleStationLevel;
        internal static ConfigEntry<string> BearSaddleOffset;
        internal static ConfigEntry<float> BearSaddleScale;
        internal static ConfigEntry<string> BearSaddleAttachOffset;

        // 8 - Feeding bowl
        internal static ConfigEntry<bool> FeedBowlEnabled;
        internal static ConfigEntry<string> SmallBowlRecipe;
        internal static ConfigEntry<float> SmallBowlScale;
        internal static ConfigEntry<string> LargeBowlRecipe;
        internal static ConfigEntry<float> LargeBowlScale;
        internal static ConfigEntry<string> FeedBowlExtraFoods;
        internal static ConfigEntry<bool> DebugFeedBowlRender;

        /// <summary>
        /// The instance is kept so that OnDestroy can undo exactly these patches, and so that it
        /// can be passed to DebugProfiler.Install.
        /// </summary>
        private Harmony m_harmony;

        /// <summary>
        /// Built-in prefab names. Awake registers a config section for each of them. IsKnownAnimal
        /// matches them exactly and case-sensitively, because Array.IndexOf uses default string
        /// equality.
        /// </summary>
        private static readonly string[] s_knownAnimals = { "Deer", "Hare", "Seal", "Bjorn", "Unbjorn", "Bat" };
        /// <summary>
        /// IsBlocked matches these names the same exact, case-sensitive way.
        /// </summary>
        private static readonly string[] s_blockedCreatures = { "Goblin_Gem", "Deer_White" };
        /// <summary>
        /// Cache of bound settings, keyed by prefab name with the default ordinal, case-sensitive
        /// comparer. "Deer" and "deer" would therefore get separate sections.
        /// </summary>
        private static readonly Dictionary<string, SpeciesSettings> s_species = new Dictionary<string, SpeciesSettings>();

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // This must run before the ConfigFile constructors below. They are created with
            // saveOnInit set to true and write the new file at once. If migration ran after them,
            // the new file would already exist and the old settings would be deleted instead of
            // moved.
            MigrateOldFiles();

            // The second argument is saveOnInit, which creates the file on disk straight away when
            // it is missing. Values already in the file override the defaults given to Bind.
            MainConfig   = new ConfigFile(Path.Combine(Paths.ConfigPath, FilePrefix + ".cfg"), true, Info.Metadata);
            AnimalsConfig = new ConfigFile(Path.Combine(Paths.ConfigPath, FilePrefix + ".Animals.cfg"), true, Info.Metadata);

            // ---- animals (2 things: auto-detect others, plus a list) ----
            AutoDetectAnimals = AnimalsConfig.Bind("0 - General", "AutoDetectOtherAnimals", true,
                "Also make tameable any other passive animals (animal AI, the ones that flee) found " +
                "in the game, besides the ones listed below. When detected, a [Creature X] section is " +
                "added here so they can be disabled. Animals that are tameable in vanilla (boar, wolf, " +
                "lox, hen, asksvin...) are never modified and are always tameable.");

            ExtraCreatures = AnimalsConfig.Bind("0 - General", "ExtraCreatures", "",
                "Comma-separated list of additional prefabs to make tameable. Bosses are not allowed. " +
                "The full list of creatures that can be added is in " +
                FilePrefix + ".AvailableCreatures.txt (generated when entering a world). " +
                "Creatures that are already tameable in vanilla are ignored.");

            // ---- Per-species config: each creature gets its own [Creature X] section in the Animals
            // config file — Enabled / Foods / CanUsePortals plus the offspring (name, model, tint).

            foreach (string knownAnimal in s_knownAnimals)
                GetSpecies(knownAnimal); // register the built-in animals' sections even if not enabled yet

            // ---- 2 - Taming ----
            TamingTime = MainConfig.Bind("2 - Taming", "TamingTime", 900f,
                "Seconds of taming (while fed and calm) needed to tame the animal. Vanilla boar: 1800.");
            FedDuration = MainConfig.Bind("2 - Taming", "FedDuration", 600f, "Seconds the animal stays fed after eating.");
            FoodSearchRange = MainConfig.Bind("2 - Taming", "FoodSearchRange", 10f, "Distance at which the animal notices food dropped on the ground.");
            TamedFleeFromMonsters = MainConfig.Bind("2 - Taming", "TamedFleeFromMonsters", true,
                "true = tamed passive animals (deer, hare, seal...) still flee from nearby monsters and predators; false = once tamed they are never scared. They are never scared of other passive animals or other pets.");
            TamedFearRange = MainConfig.Bind("2 - Taming", "TamedFearRange", 10f,
                "Distance (m) a monster must be within to scare a tamed animal. Wild animals use the normal vanilla sight and hearing.");

            // ---- followers ----
            FollowCommandEnabled = MainConfig.Bind("7 - Follow", "EnableFollowCommand", true,
                "Follow / stay command for ALL tamed animals (this mod's and vanilla ones: boar, lox, hen, moose, asksvin...).\n" +
                "true = press Use (E) to pet, HOLD Use (E) to make the animal follow you or stay.\n" +
                "false = disabled: animals can only be petted and never follow you (so they don't travel through portals with you either). " +
                "Wolves keep their vanilla behaviour (a single press of E) either way.");

            // ---- 3 - Breeding ----
            PregnancyDuration = MainConfig.Bind("3 - Breeding", "PregnancyDuration", 600f, "Seconds the pregnancy lasts before the offspring is born.");
            PregnancyChance = MainConfig.Bind("3 - Breeding", "PregnancyChance", 0.5f,
                "Chance (0-1) that each attempt to gain 'love' is SKIPPED (same as vanilla: higher = slower).");
            RequiredLovePoints = MainConfig.Bind("3 - Breeding", "RequiredLovePoints", 4, "Love points needed to become pregnant (one every ~10 s on success).");
            MaxCreatures = MainConfig.Bind("3 - Breeding", "MaxCreatures", 6, "Maximum adults + offspring of the same species within range for breeding to continue.");
            TotalCheckRange = MainConfig.Bind("3 - Breeding", "TotalCheckRange", 10f, "Radius in which the population is counted for MaxCreatures.");
            PartnerCheckRange = MainConfig.Bind("3 - Breeding", "PartnerCheckRange", 3f, "Maximum distance to the partner.");

            // ---- 4 - Offspring ----
            GrowTime = MainConfig.Bind("4 - Offspring", "GrowTime", 1800f, "Seconds it takes for offspring to grow into an adult.");
            BabyScale = MainConfig.Bind("4 - Offspring", "BabyScale", 0.5f, "Offspring size relative to the adult (0.5 = half size).");
            BabyHealthFactor = MainConfig.Bind("4 - Offspring", "BabyHealthFactor", 0.5f, "Offspring health multiplier relative to the adult.");

            // ---- 5 - Portals ----
            PortalTravelEnabled = MainConfig.Bind("5 - Portals", "AnimalsCanUsePortals", true,
                "true = tamed animals following you travel through portals with you; false = no animal travels through portals (vanilla behaviour: they stay behind). " +
                "Each of this mod's animals can also be set with CanUsePortals in " + FilePrefix + ".Animals.cfg.");
            PortalTravelRadius = MainConfig.Bind("5 - Portals", "Radius", 20f, "Maximum distance from you for an animal to travel with you when you enter the portal.");
            PortalTravelMaxAnimals = MainConfig.Bind("5 - Portals", "MaxAnimals", 10, "Maximum animals that travel with you per teleport (the closest ones are chosen).");
            PortalTravelVanillaTames = MainConfig.Bind("5 - Portals", "IncludeVanillaTames", true,
                "Also include vanilla tameables (wolves, boars, lox...), not only this mod's animals.");

            // ---- 6 - Saddles ----
            SaddleColorsEnabled = MainConfig.Bind("6 - Saddles", "SaddleColors", true,
                "true = saddles (lox, moose, asksvin and bear) can be crafted in blue, red, green, black, white, yellow or orange using the style button at the crafting station, like capes and shields.");
            BearSaddleEnabled = MainConfig.Bind("6 - Saddles", "BearSaddle", true, "true = adds a bear saddle that lets you ride tamed Bjorn like a lox.");
            BearSaddleRecipe = MainConfig.Bind("6 - Saddles", "BearSaddleRecipe", "BjornHide:4,LeatherScraps:8,Bronze:2", "Bear saddle ingredients, as Item:Amount separated by commas (item prefab names).");
            BearSaddleStation = MainConfig.Bind("6 - Saddles", "BearSaddleStation", "piece_workbench", "Crafting station prefab for the bear saddle (e.g. piece_workbench, forge).");
            BearSaddleStationLevel = MainConfig.Bind("6 - Saddles", "BearSaddleStationLevel", 2, "Minimum crafting station level for the bear saddle.");
            BearSaddleOffset = MainConfig.Bind("6 - Saddles", "BearSaddleOffset", "0,0,0",
                "Extra position (x,y,z in metres) of the saddle on the bear, added to the automatic fit. Easiest to tune in game with the console command ta_bearsaddle.");
            BearSaddleScale = MainConfig.Bind("6 - Saddles", "BearSaddleScale", 1f, "Size multiplier of the saddle on the bear, applied to the automatic fit.");
            BearSaddleAttachOffset = MainConfig.Bind("6 - Saddles", "BearSaddleAttachOffset", "0,0,0", "Extra position (x,y,z in metres) of the rider on the bear saddle.");

            // ---- 9 - Debug ----
            DebugScareLog = MainConfig.Bind("9 - Debug", "DebugScareLog", false,
                "true = writes to BepInEx/LogOutput.log what scares each tamed animal ([Scare] lines).");
            DebugFeedBowlRender = MainConfig.Bind("9 - Debug", "DebugFeedBowlRender", false,
                "true = when entering a world, saves preview images of the feeding bowl (empty and with food) to BepInEx/cache.");

            // ---- 8 - Feeding bowl ----
            FeedBowlEnabled = MainConfig.Bind("8 - Feeding bowl", "FeedingBowls", true,
                "true = adds a small and a large feeding bowl to the hammer (Furniture). Open them with Use (E) like a chest and put animal food in them: nearby animals eat from them as if the food were on the ground. Small = 1 slot, large = 3 slots.");
            SmallBowlRecipe = MainConfig.Bind("8 - Feeding bowl", "SmallBowlRecipe", "Wood:6",
                "Small feeding bowl build cost, as Item:Amount separated by commas (item prefab names). Needs a workbench nearby.");
            SmallBowlScale = MainConfig.Bind("8 - Feeding bowl", "SmallBowlScale", 0.6f,
                "Width of the small feeding bowl (and the food in it). 1 = as wide as the bowl at Hildir's camp (about 2.6 m). Changes apply at once, also to bowls already built.");
            LargeBowlRecipe = MainConfig.Bind("8 - Feeding bowl", "LargeBowlRecipe", "FineWood:10,Bronze:4",
                "Large feeding bowl build cost, as Item:Amount separated by commas (item prefab names). Needs a workbench nearby.");
            LargeBowlScale = MainConfig.Bind("8 - Feeding bowl", "LargeBowlScale", 1.25f,
                "Width of the large feeding bowl (and the food in it). 1 = as wide as the bowl at Hildir's camp (about 2.6 m). Changes apply at once, also to bowls already built.");
            // Both bowl scales are hooked to FeedBowlSetup.Reapply. A change made while the game
            // is running is acted on at once, without a restart.
            SmallBowlScale.SettingChanged += (sender, args) => FeedBowlSetup.Reapply();
            LargeBowlScale.SettingChanged += (sender, args) => FeedBowlSetup.Reapply();
            FeedBowlExtraFoods = MainConfig.Bind("8 - Feeding bowl", "ExtraFoods", "",
                "Comma-separated item prefabs that can also go in the feeding bowl. By default it only accepts food that some tameable animal eats (the Foods lists in " + FilePrefix + ".Animals.cfg and the vanilla tameables' food).");

            // PatchAll scans this assembly for [HarmonyPatch] classes, including the two Player
            // postfixes at the end of this file. The config entries must already be bound, because
            // those patches read them.
            m_harmony = new Harmony(ModGuid);
            m_harmony.PatchAll();

            // The flag is checked only here, so turning it on later has no effect until the next
            // start.
            if (DebugFeedBowlRender.Value)
                DebugProfiler.Install(m_harmony, gameObject);

            // Translations are registered for whatever language is selected at load time.
            Translations.Register(Localization.instance, Localization.instance.GetSelectedLanguage());
            HotReload.OnPluginLoaded();

            Log.LogInfo(ModName + " " + ModVersion + " loaded.");
        }

        /// <summary>
        /// The null check covers a plugin destroyed before Awake reached the Harmony creation.
        /// </summary>
        private void OnDestroy()
        {
            if (m_harmony != null)
                m_harmony.UnpatchSelf();
        }

        /// <summary>
        /// One-time rename of the files from the old GUID-style names to the new prefix-style names.
        /// If both old and new exist, the old one is just removed.
        /// </summary>
        private static void MigrateOldFiles()
        {
            // Each ending is migrated on its own, so a failure on one file does not stop the
            // others.
            string[] endings = { ".cfg", ".Animals.cfg", ".AvailableCreatures.txt" };
            foreach (string ending in endings)
            {
                string oldFile = Path.Combine(Paths.ConfigPath, ModGuid + ending);
                string newFile = Path.Combine(Paths.ConfigPath, FilePrefix + ending);
                try
                {
                    // Inside the try, continue moves on to the next ending. A missing old file is
                    // the usual case once migration has happened.
                    if (!File.Exists(oldFile)) continue;
                    // When both files exist, the new one wins and the old one's values are thrown
                    // away. Otherwise the old file is renamed and keeps its settings.
                    if (File.Exists(newFile))
                        File.Delete(oldFile);
                    else
                        File.Move(oldFile, newFile);
                }
                catch (Exception e)
                {
                    // The error is logged and not rethrown, so a locked or read-only file does not
                    // stop the plugin from loading. The old file stays where it is and is tried
                    // again on the next start.
                    Log.LogWarning("Could not migrate " + oldFile + ": " + e.Message);
                }
            }
        }

        // ============================ per-species config ============================

        /// <summary>Returns (and creates the config entries for, if needed) the settings of a creature.</summary>
        internal static SpeciesSettings GetSpecies(string prefabName)
        {
            SpeciesSettings settings;
            // Repeat calls return the cached object, so each section is bound only once per
            // session.
            if (s_species.TryGetValue(prefabName, out settings))
                return settings;

            // Names without their own case in SpeciesDefaults.For get the generic defaults. Those
            // defaults apply only when a key is missing from the file.
            SpeciesDefaults defaults = SpeciesDefaults.For(prefabName);
            // For example, "Seal" produces a [Creature Seal] section whose BabyModel default is
            // "Seal_Pup".
            string section = "Creature " + prefabName;
            ConfigFile f = AnimalsConfig;
            // Six entries are bound. CanUsePortals and BabyName have fixed defaults (true and
            // empty), and the rest come from SpeciesDefaults.
            settings = new SpeciesSettings
            {
                Enabled = f.Bind(section, "Enabled", defaults.Enabled,
                    "true = " + prefabName + " can be tamed and bred; false = it stays wild as in vanilla."),
                Foods = f.Bind(section, "Foods", defaults.Foods,
                    "Food prefabs (comma-separated) to drop on the ground to feed it."),
                CanUsePortals = f.Bind(section, "CanUsePortals", true,
                    "true = a tamed " + prefabName + " travels through portals with you while following you; false = it stays behind."),
                BabyName = f.Bind(section, "BabyName", "",
                    "Name shown for the offspring. Empty = automatic name in the game's language (e.g. Fawn / Cervatillo)."),
                BabyModel = f.Bind(section, "BabyModel", defaults.BabyModel,
                    "Prefab whose model the offspring uses. Empty = the adult's own model, scaled down (BabyScale). If a vanilla baby prefab is given (e.g. Seal_Pup) its model is used at normal size."),
                BabyTint = f.Bind(section, "BabyTint", defaults.BabyTint,
                    "Colour multiplied over the offspring texture, format R,G,B (1,1,1 = no change; values >1 brighten)."),
            };
            s_species[prefabName] = settings;
            return settings;
        }

        /// <summary>
        /// This is a live view of the cache and includes disabled species. If GetSpecies adds a new
        /// name while the view is being enumerated, the enumeration throws
        /// InvalidOperationException.
        /// </summary>
        internal static IEnumerable<SpeciesSettings> AllSpecies { get { return s_species.Values; } }

        internal static bool IsKnownAnimal(string prefabName)
        {
            return Array.IndexOf(s_knownAnimals, prefabName) >= 0;
        }

        internal static bool IsBlocked(string prefabName)
        {
            return Array.IndexOf(s_blockedCreatures, prefabName) >= 0;
        }

        /// <summary>
        /// Only enabled species count, and the comparison trims and ignores case. For example, with
        /// Seal enabled and BabyModel "Seal_Pup", IsBabyModel("seal_pup") is true. Disabling Seal
        /// makes it false.
        /// </summary>
        internal static bool IsBabyModel(string prefabName)
        {
            foreach (SpeciesSettings sp in s_species.Values)
                if (sp.Enabled.Value && string.Equals(sp.BabyModel.Value.Trim(), prefabName, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        // ---------------------------------------------------------- helpers

        internal static HashSet<string> ParseList(string value)
        {
            // The set ignores case, so duplicates collapse and the first spelling is kept. For
            // example, " Carrot, carrot,,Turnip " gives {Carrot, Turnip}. Null or empty input
            // gives an empty set.
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(value)) return set;
            foreach (string p in value.Split(','))
            {
                string v = p.Trim();
                if (v.Length > 0) set.Add(v);
            }
            return set;
        }

        internal static Vector3 ParseVector3(string value)
        {
            // Null is treated as empty. At least three parts are needed, and any parts after the
            // third are ignored. The invariant culture requires a dot as the decimal mark, so
            // "0,5" counts as two parts. For example, "0.1, 0.5,-0.2" gives (0.1, 0.5, -0.2).
            // Anything unparsable gives zero, with no warning.
            string[] p = (value ?? "").Split(',');
            float x, y, z;
            if (p.Length >= 3
                && float.TryParse(p[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && float.TryParse(p[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                && float.TryParse(p[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                return new Vector3(x, y, z);
            return Vector3.zero;
        }

        internal static string FormatVector3(Vector3 v)
        {
            // The output has at most three decimals, uses the invariant culture and is joined with
            // commas, so ParseVector3 can read it back, rounded. For example, (0.12345, 1, -2.5)
            // becomes "0.123,1,-2.5".
            return v.x.ToString("0.###", CultureInfo.InvariantCulture) + "," +
                   v.y.ToString("0.###", CultureInfo.InvariantCulture) + "," +
                   v.z.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The parsing rules match ParseVector3. Alpha is always 1, and values are not clamped, so
        /// 1.3 stays 1.3. Input that cannot be parsed logs a warning and gives white, which is
        /// 1,1,1.
        /// </summary>
        internal static Color ParseTint(string value)
        {
            string[] p = (value ?? "").Split(',');
            float r, g, b;
            if (p.Length >= 3
                && float.TryParse(p[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out r)
                && float.TryParse(p[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out g)
                && float.TryParse(p[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out b))
                return new Color(r, g, b, 1f);
            Log.LogWarning("Invalid BabyTint '" + value + "', using 1,1,1.");
            return Color.white;
        }
    }

    /// <summary>The settings of one creature: which one defines the section in the Animals config file.</summary>
    internal class SpeciesSettings
    {
        /// <summary>
        /// Only GetSpecies' object initializer fills these fields. Because they hold the config
        /// entries rather than copied values, readers always get the current setting through
        /// .Value.
        /// </summary>
        public ConfigEntry<bool> Enabled;
        public ConfigEntry<string> Foods;
        public ConfigEntry<bool> CanUsePortals;
        public ConfigEntry<string> BabyName;
        public ConfigEntry<string> BabyModel;
        public ConfigEntry<string> BabyTint;
    }

    /// <summary>Built-in values for the animals this mod adds — used for new config sections.</summary>
    internal struct SpeciesDefaults
    {
        public bool Enabled;
        public string Foods;
        public string BabyModel;
        public string BabyTint;

        /// <summary>
        /// Every species starts from the generic defaults, and only the exact, case-sensitive names
        /// below override them.
        /// </summary>
        public static SpeciesDefaults For(string prefabName)
        {
            SpeciesDefaults d = new SpeciesDefaults
            {
                Enabled = true,
                Foods = "Raspberry,Blueberries,Carrot,Turnip,RawMeat",
                BabyModel = "",
                BabyTint = "1.25,1.05,0.8",
            };
            // Fields a case leaves out keep the generic value. Bat, for example, keeps the generic
            // BabyTint.
            switch (prefabName)
            {
                case "Deer":
                    d.Foods = "Raspberry,Blueberries,Carrot,Turnip,Cloudberry";
                    d.BabyTint = "1.3,1.05,0.7";
                    break;
                case "Hare":
                    d.Foods = "Carrot,Turnip,Onion,Cloudberry,Raspberry,Blueberries";
                    d.BabyTint = "1.25,1.0,0.75";
                    break;
                case "Seal":
                    d.Foods = "FishRaw,Fish1,Fish2,Fish3,Fish6,Fish7,Fish10";
                    // Seal is the only built-in species with a default baby model, so its
                    // offspring use that prefab's model.
                    d.BabyModel = "Seal_Pup";
                    d.BabyTint = "1.1,1.1,1.15";
                    break;
                case "Bjorn":
                    d.Foods = "RawMeat,DeerMeat,FishRaw,Honey,Raspberry,Blueberries";
                    d.BabyTint = "1.3,1.1,0.8";
                    break;
                case "Unbjorn":
                    // Unbjorn is the only built-in species that is disabled by default. Its
                    // section is still written, so players can turn it on.
                    d.Enabled = false;
                    d.Foods = "Entrails,RawMeat,DeerMeat";
                    d.BabyTint = "1.2,1.2,1.25";
                    break;
                case "Bat":
                    d.Foods = "Raspberry,Blueberries,Cloudberry,Entrails";
                    break;
            }
            return d;
        }
    }

    /// <summary>Moves the player's tameables along when they travel through a portal.</summary>
    internal static class PortalTravel
    {
        /// <summary>
        /// Network ids picked at teleport start and used up after arrival. They are looked up again
        /// through ZDOMan and ZNetScene when the animals are placed.
        /// </summary>
        private static readonly List<ZDOID> s_pending = new List<ZDOID>();

        internal static void OnTeleportStarted(Player player)
        {
            // Clearing happens before the enabled check, so a list left over from an earlier
            // teleport never carries into this one, even when portal travel is off.
            s_pending.Clear();
            if (!TameableAnimalsPlugin.PortalTravelEnabled.Value)
                return;

            // The follow target is stored as a player name, so an animal qualifies only when its
            // ZDO follow string equals this name exactly.
            string playerName = player.GetPlayerName();
            float radius = TameableAnimalsPlugin.PortalTravelRadius.Value;
            List<KeyValuePair<float, ZDOID>> candidates = new List<KeyValuePair<float, ZDOID>>();

            foreach (Character ch in Character.GetAllCharacters())
            {
                // Players, dead characters and untamed characters are skipped first, because those
                // checks are cheap.
                if (ch.IsPlayer() || ch.IsDead() || !ch.IsTamed())
                    continue;
                Tameable t = ch.GetComponent<Tameable>();
                // Ridden animals are skipped, so a mount is never moved from under its rider.
                if (t == null || t.HaveRider())
                    continue;

                // this mod's animals only when allowed for the species, vanilla ones when PortalTravelVanillaTames is on
                if (ch.GetComponent<TameableAnimal>() == null)
                {
                    // A character without a TameableAnimal component counts as a vanilla tame, and
                    // IncludeVanillaTames decides for it. A character with one uses its own
                    // species' CanUsePortals.
                    if (!TameableAnimalsPlugin.PortalTravelVanillaTames.Value)
                        continue;
                }
                else if (!TameableAnimalsPlugin.GetSpecies(TameableAnimal.GetSpeciesName(ch.gameObject)).CanUsePortals.Value)
                    continue;

                ZNetView view = ch.GetComponent<ZNetView>();
                // Characters without a valid network view have no ZDO to read the follow target
                // from or to move, so they are skipped.
                if (view == null || !view.IsValid())
                    continue;
                if (view.GetZDO().GetString(ZDOVars.s_follow, "") != playerName)
                    continue; // not following the player triggering the teleport

                // The distance is measured in 3D, so an animal far above or below the player can
                // fall outside Radius.
                float dist = Vector3.Distance(ch.transform.position, player.transform.position);
                if (dist > radius)
                    continue;

                candidates.Add(new KeyValuePair<float, ZDOID>(dist, view.GetZDO().m_uid));
            }

            // The sort is ascending, so the closest animals are kept. For example, with Radius 20,
            // MaxAnimals 2 and distances 4, 12 and 7, the animals at 4 and 7 travel. MaxAnimals 0
            // or below takes none.
            candidates.Sort((a, b) => a.Key.CompareTo(b.Key));
            int max = TameableAnimalsPlugin.PortalTravelMaxAnimals.Value;
            for (int i = 0; i < candidates.Count && i < max; i++)
                s_pending.Add(candidates[i].Value);
        }

        internal static void OnTeleportUpdated(Player player)
        {
            // This runs on every UpdateTeleport call. It does nothing until teleporting has
            // finished, then places everything once and clears the list, so later calls do
            // nothing.
            if (s_pending.Count == 0 || player.IsTeleporting())
                return;

            Vector3 target = player.transform.position;
            Vector3 behind = -player.transform.forward;
            // The session id becomes the new owner of animals whose objects are not loaded here.
            long session = ZDOMan.GetSessionID();

            for (int i = 0; i < s_pending.Count; i++)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(s_pending[i]);
                // Ids that no longer resolve to a ZDO are skipped, and the rest are still placed.
                if (zdo == null)
                    continue;

                // spread them out a little behind the player so they don't stack on top of each other
                float side = (i - (s_pending.Count - 1) * 0.5f) * 35f;
                // The animals fan out behind the player. With n animals, animal i is turned (i −
                // (n−1)/2)·35 degrees and placed 2.5 + 0.3·i metres away. For n = 3 that gives
                // angles −35, 0 and 35 at 2.5, 2.8 and 3.1 m.
                Vector3 pos = target + Quaternion.Euler(0f, side, 0f) * behind * (2.5f + i * 0.3f);
                // The height is set to the ground height at that spot plus 0.2, so animals are not
                // placed inside the terrain.
                pos.y = ZoneSystem.instance.GetSolidHeight(pos) + 0.2f;

                GameObject instance = ZNetScene.instance.FindInstance(s_pending[i]);
                if (instance != null)
                {
                    // Ownership is claimed before moving the transform, so this client's position
                    // is the one that gets synchronised.
                    instance.GetComponent<ZNetView>().ClaimOwnership();
                    instance.transform.position = pos;
                    Rigidbody body = instance.GetComponent<Rigidbody>();
                    // Zeroing the velocity keeps momentum from the old location from carrying the
                    // animal away after the jump.
                    if (body != null) body.linearVelocity = Vector3.zero;
                }
                else
                {
                    zdo.SetOwner(session);
                }
                // The ZDO position is written in both branches, so the network data matches even
                // when no object is loaded.
                zdo.SetPosition(pos);
            }
            s_pending.Clear();
        }
    }

    [HarmonyPatch(typeof(Player), "TeleportTo")]
    internal static class Player_TeleportTo_Patch
    {
        /// <summary>
        /// Only a teleport that succeeded, is distant and belongs to the local player starts the
        /// selection. Short teleports and other players' teleports bring no animals along.
        /// </summary>
        private static void Postfix(Player __instance, bool distantTeleport, bool __result)
        {
            if (__result && distantTeleport && __instance == Player.m_localPlayer)
                PortalTravel.OnTeleportStarted(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    internal static class Player_UpdateTeleport_Patch
    {
        /// <summary>
        /// Limited to the local player, because the pending list belongs to the teleport this
        /// client started.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
                PortalTravel.OnTeleportUpdated(__instance);
        }
    }
}
